/*
 * Enrolls a Windows user for offline TOTP login. A random secret is created with the form, shown
 * as an otpauth QR code, and saved only after the user types a matching code. The constructor
 * builds the QR and writes a random device name to the user's registry key. The submit handler
 * checks the typed code, widening the time window by any stored clock offset. It then either
 * records the secret and enrollment flags and closes, or raises a failure counter. The secret and
 * user are shared between these steps through instance fields.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using OtpNet;
using Zen.Barcode;

namespace SydeRio.OfflineTOTP
{
    public partial class EnrollOfflineTotpForm : Form
    {
        /// <summary>
        /// 20 random bytes Base32-encode to 32 characters. The same value feeds both the QR and the
        /// later verification, so each form instance has its own secret.
        /// </summary>
        private string secret = OtpNet.Base32Encoding.ToString(OtpNet.KeyGeneration.GenerateRandomKey(20));
        private string user;

        public EnrollOfflineTotpForm(string username)
        {
            InitializeComponent();
            this.TopMost = true;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;//shows close dialog button

            GenerateQRCode(username);

            user = username;
        }

        private void GenerateQRCode(string user)
        {
            Log.Write("generating qr code");

            string tenantName = CalbeTorConfig.GetStringRegistryValue("tenantName", null) ?? string.Empty;

            //max length for all these params
            int maxTenantLen = 50;
            int maxUserLen = 80;

            string tenant = tenantName.Substring(0, Math.Min(tenantName.Length, maxTenantLen));
            // Only the QR label is shortened (a 100-character name keeps its first 80); registry
            // paths use the full name.
            string username = user.Substring(0, Math.Min(user.Length, maxUserLen));
            // Four Base62 characters give 62^4 = 14,776,336 possible device ids.
            string deviceId = GenerateRandomBase62String(4);

            string deviceName = "Win-" + deviceId + " (Offline)";

            //save device name to registry folder - Lorvetec/{username}/offlineDeviceName
            CalbeTorConfig.SetStringRegistryValue("offlineDeviceName", deviceName, $"Software\\Lorvetec\\{user}");

            //form qrCodeUrl
            string qrCodeUrl = $"otpauth://totp/{Uri.EscapeDataString(username)}?secret={secret}&issuer={Uri.EscapeDataString(deviceName)}";

            CodeQrBarcodeDraw barcodeDraw = BarcodeDrawFactory.CodeQr;
            var metrics = (BarcodeMetricsQr)barcodeDraw.GetDefaultMetrics(0);
            metrics.ErrorCorrection = QrErrorCorrection.Medium;
            metrics.Scale = 4;//QR black/white pixel ratio to the output pixels ratio
            // Version 9 fixes the symbol at 53 by 53 modules.
            metrics.Version = 9;
            totpQrCode.Image = barcodeDraw.Draw(qrCodeUrl, metrics);
        }

        static string GenerateRandomBase62String(int length)
        {
            Random random = new Random();
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            StringBuilder result = new StringBuilder(length);
            for (int i = 0; i < length; i++)
            {
                result.Append(chars[random.Next(chars.Length)]);
            }
            return result.ToString();
        }

        private void EnrollOfflineTotpForm_Load(object sender, EventArgs e)
        {

        }

        private void totpCodeSubmitButton_Click(object sender, EventArgs e)
        {
            Log.Write("Verifying totp code");
            var otp = new Totp(Base32Encoding.ToBytes(secret));
            // The default check accepts the current 30-second step plus one step before and one
            // after.
            var isMatching = otp.VerifyTotp(totpCodeInputBox.Text, out long timeStepMatched, new VerificationWindow(1, 1));

            int timeOffset = CalbeTorConfig.GetIntRegistryValue("timeOffset", $"Software\\Lorvetec\\{user}");

            // An offset over 30 seconds replaces the first result with a window skewed toward it.
            // For example, 95 gives 1 step back and 95/30 = 3 ahead, and -95 gives 3 back and 1
            // ahead. An offset of exactly 30 keeps the default window.
            if (Math.Abs(timeOffset) > 30)
            {
                if (timeOffset > 0)
                {
                    isMatching = otp.VerifyTotp(totpCodeInputBox.Text, out long swTimeStepMatched, new VerificationWindow(1, Math.Abs(timeOffset) / 30));
                }
                else
                {
                    isMatching = otp.VerifyTotp(totpCodeInputBox.Text, out long swTimeStepMatched, new VerificationWindow(Math.Abs(timeOffset) / 30, 1));
                }
            }

            if (isMatching == true)
            {
                Log.Write("Valid totp code");

                // The secret reaches the registry only after a code verifies, so an unverified
                // secret is never stored.
                CalbeTorConfig.SetStringRegistryValue("secretKeyTotp", secret, $"Software\\Lorvetec\\{user}");
                CalbeTorConfig.SetBoolRegistryValue("isofflineDeviceEnrolled", true, $"Software\\Lorvetec\\{user}");
                CalbeTorConfig.SetIntRegistryValue("consecutiveFailureCount", 0, $"Software\\Lorvetec\\{user}");
                CalbeTorConfig.SetStringRegistryValue("offlineDeviceType", "totp", $"Software\\Lorvetec\\{user}");//totp or hotp

                Close();
            }
            else
            {
                Log.Write("Invalid totp code");

                // Failures accumulate across attempts; a successful submit above resets the count
                // to zero.
                int consecutiveFailureCount = CalbeTorConfig.GetIntRegistryValue("consecutiveFailureCount", $"Software\\Lorvetec\\{user}");
                CalbeTorConfig.SetIntRegistryValue("consecutiveFailureCount", consecutiveFailureCount + 1, $"Software\\Lorvetec\\{user}");// increase count for failure
                
                MessageBox.Show("Invalid code. Please try again.");
            }

        }

        private void totpQrDescription_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// With the title-bar controls hidden, this button closes the dialog without enrolling.
        /// </summary>
        private void closeDialog_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
