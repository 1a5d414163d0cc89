/*
 * Helpers for Windows sign-in and request signing. Common opens an untrusted LSA connection to
 * look up authentication package ids, turns SID strings into account names, and reads the console
 * session's user name through WTS. CryptoUtil produces a lowercase hex HMAC-SHA256 over ASCII text
 * and copies a SecureString into an ordinary string. Each LSA lookup connects, looks up and
 * deregisters within one call, so no LSA handle outlives the method that opened it.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Linq;
using Microsoft.Win32;
using static SydeRio.PInvoke;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using System.Security.Principal;

namespace SydeRio
{
    class Delegateutil
    {
        public delegate void UpdateMessage(string message);
    }
    internal static class Common
    {
        /// <summary>
        /// Looks up the LSA id of the Negotiate package. The id comes back in authPackage, and the
        /// lookup's NTSTATUS is returned as an int, where 0 means success.
        /// </summary>
        public static int RetrieveNegotiateAuthPackage(out uint authPackage)
        {
            Log.Write();
            uint status;
            IntPtr lsaPolicyHandle;

            status = LsaConnectUntrusted(out lsaPolicyHandle);

            // The using block disposes the wrapper right after the lookup, which is the only call
            // that reads its string.
            using (var input = new LsaStringWrapper("Negotiate"))
            {
                status = LsaLookupAuthenticationPackage(lsaPolicyHandle, ref input._string,
                  out authPackage);

                Log.Write(String.Format("Common: {0}", (int)status));
            }

            // The handle is released before returning, so repeated calls do not pile up open LSA
            // connections.
            LsaDeregisterLogonProcess(lsaPolicyHandle);
            Log.Write(String.Format("Common: RetrieveNegotiateAuthPackage Using authentication package id: {0}", authPackage));
            return (int)status;
        }

        /// <summary>
        /// Same connect, look up and deregister sequence as the Negotiate lookup, with the package
        /// name given below.
        /// </summary>
        public static int RetrieveKerberosAuthPackage(out uint authPackage)
        {
            Log.Write();
            uint status;
            IntPtr lsaPolicyHandle;

            status = LsaConnectUntrusted(out lsaPolicyHandle);

            using (var input = new LsaStringWrapper("MICROSOFT_AUTHENTICATION_PACKAGE_V1_0"))
            {
                status = LsaLookupAuthenticationPackage(lsaPolicyHandle, ref input._string,
                  out authPackage);

                Log.Write(String.Format("Common: {0}", (int)status));
            }

            LsaDeregisterLogonProcess(lsaPolicyHandle);
            Log.Write(String.Format("Common: RetrieveNegotiateAuthPackage Using authentication package id: {0}", authPackage));
            return (int)status;
        }

        public static string GetNameFromSid(string value)
        {
            Log.Write();
            SecurityIdentifier id = new SecurityIdentifier(value);
            NTAccount account = (NTAccount)id.Translate(typeof(NTAccount));
            return account.ToString();
        }

        /// <summary>
        /// Reads the user name of the physical console session. The password output is always
        /// empty; on failure the user name is empty too and the method returns false.
        /// </summary>
        public static bool GetLoggedInUserDomain(out string username, out string password)
        {
            username = "";
            password = "";
            try
            {
                uint sessionId = WTSGetActiveConsoleSessionId();
                // WTSGetActiveConsoleSessionId returns 0xFFFFFFFF when no session is attached to
                // the console. The throw lands in the general catch below and becomes a false
                // return.
                if (sessionId == 0xFFFFFFFF)
                {
                    Log.Write($"Invalid session.");
                    throw new InvalidOperationException("No session attached to the physical console.");
                }

                IntPtr pUser = IntPtr.Zero;
                uint bytesReturned = 0;
                // IntPtr.Zero as the server handle selects the local server.
                if (!PInvoke.WTSQuerySessionInformation(IntPtr.Zero, sessionId, PInvoke.WTS_INFO_CLASS.WTSUserName, out pUser, out bytesReturned))
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                // The declaration binds the ANSI entry point, so the buffer holds ANSI text.
                username = Marshal.PtrToStringAnsi(pUser);
                // The buffer was allocated by WTS, so it goes back through WTSFreeMemory rather
                // than a Marshal free call.
                PInvoke.WTSFreeMemory(pUser);
            }
            catch (NullReferenceException)
            {
                Log.Write($"Null reference exception");
                return false;
            }
            catch (Exception E)
            {
                Log.Write($"Exception {E}");
                return false;
            }
            return true;
        }
    }

    internal static class CryptoUtil
    {
        /// <summary>
        /// Returns the raw 32-byte HMAC-SHA256 of the payload. Any failure is rethrown wrapped in
        /// CalbeTorException.
        /// </summary>
        private static byte[] SignPayload(byte[] payload, byte[] signingKey)
        {
            try
            {
                HMACSHA256 hashObject = new HMACSHA256(signingKey);
                return hashObject.ComputeHash(payload);
            }
            catch (Exception e)
            {
                throw new CalbeTorException("SignPayload", e);
            }
        }

        /// <summary>
        /// Encoding.ASCII turns any non-ASCII character into '?', so two inputs that differ only
        /// there sign the same. The 32-byte result becomes 64 hex characters.
        /// </summary>
        public static string SignPayload(string payload, string signingKey)
        {
            byte[] signature = SignPayload(Encoding.ASCII.GetBytes(payload), Encoding.ASCII.GetBytes(signingKey));
            return ByteArrayToHexString(signature);
        }

        private static string ByteArrayToHexString(byte[] array)
        {
            // Capacity is exact at two hex digits per byte; for example, 32 bytes give 64
            // characters.
            var hex = new StringBuilder(array.Length * 2);

            // The x2 format pads to two lowercase digits, so 0x0A becomes "0a" and the output
            // length is always twice the byte count.
            foreach (byte b in array)
                hex.Append(b.ToString("x2"));

            return hex.ToString();
        }

        /// <summary>
        /// Null input yields an empty string. Otherwise the secret is copied into a BSTR and read
        /// into a managed string, and the BSTR is zeroed before it is freed, so only the managed
        /// copy remains.
        /// </summary>
        public static string ToNormalString(System.Security.SecureString input)
        {
            string returnValue = string.Empty;
            if (input != null)
            {
                IntPtr stringPointer = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(input);
                returnValue = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(stringPointer);
                System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(stringPointer);
            }
            return returnValue;
        }
    }
}
