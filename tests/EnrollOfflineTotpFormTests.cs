/*
 * Drives the offline TOTP enrollment dialog for the user dave from end to end. Each test opens the
 * form, decodes its QR code into the otpauth URL and takes the Base32 secret from it. It then
 * computes codes with OtpNet and submits them through the form's private text box and button,
 * which it reaches by reflection. The constructor seeds the per-user registry values the dialog
 * reads and writes, so each test starts with a failure count of 2, no enrolled device and a time
 * offset of 0. The assertions then read the registry to see what a submit stored.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using OtpNet;
using SydeRio.OfflineTOTP;
using Xunit;
using ZXing;

namespace SydeRio.Tests
{
    /// <summary>
    /// The enrollment dialog as a user meets it: the QR code is scanned like a phone would, and the
    /// code is typed into the box and submitted with the button.
    /// </summary>
    public class EnrollOfflineTotpFormTests : RegistryTest
    {
        private const string User = "dave";
        private const string UserKey = @"Software\Lorvetec\dave";

        /// <summary>
        /// Two earlier failures are seeded so that a success can be seen to reset the count to 0
        /// and a failure to raise it to 3.
        /// </summary>
        public EnrollOfflineTotpFormTests()
        {
            CalbeTorConfig.SetStringRegistryValue("tenantName", "Example Tenant", null);
            CalbeTorConfig.SetIntRegistryValue("timeOffset", 0, UserKey);
            CalbeTorConfig.SetIntRegistryValue("consecutiveFailureCount", 2, UserKey);
            CalbeTorConfig.SetBoolRegistryValue("isofflineDeviceEnrolled", false, UserKey);
        }

        /// <summary>
        /// Reads a private field of the form by name. A name the form does not declare gets null
        /// from GetField, so the test fails here with a NullReferenceException rather than a failed
        /// assertion.
        /// </summary>
        private static T Control<T>(Form form, string name)
        {
            return (T)typeof(EnrollOfflineTotpForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>Shows the dialog and reads its QR code back into the otpauth:// URL.</summary>
        private static EnrollOfflineTotpForm Open(out Uri url)
        {
            var form = new EnrollOfflineTotpForm(User);
            form.Show();
            var image = (Bitmap)Control<PictureBox>(form, "totpQrCode").Image;
            Assert.True(image.Width <= 224 && image.Height <= 224);
            // ZXing returns null when it finds no code, which also ends in a
            // NullReferenceException here.
            url = new Uri(new BarcodeReader().Decode(image).Text);
            return form;
        }

        /// <summary>
        /// Keeps only Base32 letters (A to Z, 2 to 7). A URL with no secret parameter gives the
        /// empty string.
        /// </summary>
        private static string Secret(Uri url) => Regex.Match(url.Query, "secret=([A-Z2-7]+)").Groups[1].Value;

        /// <summary>Types the code and clicks submit, closing any message box that it opens.</summary>
        private static void Submit(EnrollOfflineTotpForm form, string code)
        {
            Control<TextBox>(form, "totpCodeInputBox").Text = code;
            // A Windows Forms timer ticks on this thread only while a message loop runs. During
            // PerformClick that means a modal window the click opened, and closing every other
            // open form lets the click return.
            using (var closer = new Timer { Interval = 100 })
            {
                closer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f != form).ToList().ForEach(f => f.Close());
                closer.Start();
                Control<Button>(form, "totpCodeSubmitButton").PerformClick();
            }
        }

        [Fact]
        public void CodeFromTheScannedSecretEnrollsTheDevice()
        {
            var form = Open(out Uri url);
            string secret = Secret(url);
            string deviceName = CalbeTorConfig.GetStringRegistryValue("offlineDeviceName", UserKey);
            Assert.Equal("otpauth://totp/dave", url.GetLeftPart(UriPartial.Path));
            Assert.Matches("^Win-[A-Za-z0-9]{4} \\(Offline\\)$", deviceName);
            // The issuer is the device name that was read from the registry right after the dialog
            // opened, compared in the escaped form the URL carries.
            Assert.Contains("issuer=" + Uri.EscapeDataString(deviceName), url.Query);

            Submit(form, new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp());

            Assert.True(form.IsDisposed);
            Assert.Equal(secret, CalbeTorConfig.GetStringRegistryValue("secretKeyTotp", UserKey));
            Assert.Equal(1, CalbeTorConfig.GetIntRegistryValue("isofflineDeviceEnrolled", UserKey));
            Assert.Equal(0, CalbeTorConfig.GetIntRegistryValue("consecutiveFailureCount", UserKey));
            Assert.Equal("totp", CalbeTorConfig.GetStringRegistryValue("offlineDeviceType", UserKey));
        }

        [Fact]
        public void WrongCodeCountsAFailureAndKeepsTheDialogOpen()
        {
            var form = Open(out Uri url);
            var totp = new Totp(Base32Encoding.ToBytes(Secret(url)));
            // OtpNet's default step is 30 seconds, so five minutes ahead is ten steps from now,
            // far outside any window the dialog should accept.
            string wrong = totp.ComputeTotp(DateTime.UtcNow.AddMinutes(5));

            Submit(form, wrong);

            Assert.False(form.IsDisposed);
            Assert.Equal(3, CalbeTorConfig.GetIntRegistryValue("consecutiveFailureCount", UserKey));
            Assert.Equal(0, CalbeTorConfig.GetIntRegistryValue("isofflineDeviceEnrolled", UserKey));
            form.Dispose();
        }

        [Fact]
        public void DialogOpensWithoutATenantName()
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Constants.RegistryPath, true))
            {
                // DeleteValue throws if the value is missing, so this relies on the constructor
                // having just written tenantName.
                key.DeleteValue("tenantName");
            }

            var form = Open(out Uri url);

            Assert.Equal("otpauth://totp/dave", url.GetLeftPart(UriPartial.Path));
            form.Dispose();
        }

        [Theory]
        [InlineData(95)]
        [InlineData(-95)]
        public void TimeOffsetWidensTheWindowOnItsSide(int timeOffset)
        {
            CalbeTorConfig.SetIntRegistryValue("timeOffset", timeOffset, UserKey);
            var form = Open(out Uri url);

            // Three steps away on the side of the offset: outside the usual window of one.
            Submit(form, new Totp(Base32Encoding.ToBytes(Secret(url))).ComputeTotp(DateTime.UtcNow.AddSeconds(Math.Sign(timeOffset) * 90)));

            Assert.True(form.IsDisposed);
            Assert.Equal(1, CalbeTorConfig.GetIntRegistryValue("isofflineDeviceEnrolled", UserKey));
        }
    }
}
