/*
 * Declares the Windows API structs and imports used for LSA, Terminal Services sessions,
 * workstation info, password change and credential protection, with helpers around them.
 * KerbInteractiveUnlockLogonInit builds a logon whose strings still point at the caller's memory.
 * KerbInteractiveUnlockLogonPack then copies those strings after the struct in one buffer and
 * turns each pointer into an offset, and WindowsCredentialProvider.SetSerialization reads that
 * layout back. ProtectIfNecessaryAndCopyPassword returns a CoTaskMem password copy that the caller
 * frees.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using CredProvider.NET.Interop2;

namespace SydeRio
{
    /// <summary>
    /// Windows API declarations, and the helpers that pack a KERB_INTERACTIVE_UNLOCK_LOGON.
    /// </summary>
    internal static class PInvoke
    {
        /// <summary>
        /// Length and MaximumLength are byte counts; Buffer points at ANSI text.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LSA_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        /// <summary>
        /// Holds an ANSI copy of a string as an LSA_STRING until disposed.
        /// </summary>
        public sealed class LsaStringWrapper : IDisposable
        {
            public LSA_STRING _string;

            /// <summary>
            /// MaximumLength leaves room for the terminating NUL that StringToHGlobalAnsi writes,
            /// so "abc" gives Length 3 and MaximumLength 4.
            /// </summary>
            public LsaStringWrapper(string value)
            {
                _string.Length = (ushort)value.Length;
                _string.MaximumLength = (ushort)(value.Length + 1);
                _string.Buffer = Marshal.StringToHGlobalAnsi(value);
            }

            public void Dispose()
            {
                // The buffer is zeroed after freeing, so a second Dispose does nothing.
                if (_string.Buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(_string.Buffer);
                    _string.Buffer = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// The LSA functions return NTSTATUS values, held here as uint; 0 is success.
        /// </summary>
        [DllImport("secur32.dll")]
        public static extern uint LsaConnectUntrusted(out IntPtr LsaHandle);

        [DllImport("secur32.dll")]
        public static extern uint LsaLookupAuthenticationPackage(IntPtr LsaHandle, ref LSA_STRING PackageName, out uint AuthenticationPackage);

        [DllImport("secur32.dll")]
        public static extern uint LsaDeregisterLogonProcess(IntPtr LsaHandle);

        /// <summary>
        /// Only the members that this code passes are declared, with their native numeric values.
        /// </summary>
        public enum WTS_INFO_CLASS
        {
            WTSUserName = 5
        }

        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive = 0
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WTS_SESSION_INFO
        {
            public uint SessionID;
            /// <summary>
            /// The station name is marshalled as an ANSI string pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        [DllImport("kernel32.dll")]
        public static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// On success, ppBuffer holds memory that WTSFreeMemory releases.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQuerySessionInformation(IntPtr hServer, uint sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern int WTSEnumerateSessions(IntPtr hServer, int Reserved, int Version, ref IntPtr ppSessionInfo, ref int pCount);

        [DllImport("wtsapi32.dll")]
        public static extern IntPtr WTSOpenServer(string pServerName);

        [DllImport("wtsapi32.dll")]
        public static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Native strings are UTF-16 pointers, marshalled into managed strings by the Unicode
        /// CharSet.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WKSTA_INFO_100
        {
            public int platform_id;
            public string computer_name;
            public string lan_group;
            public int ver_major;
            public int ver_minor;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WKSTA_USER_INFO_1
        {
            public string wkui1_username;
            public string wkui1_logon_domain;
            public string wkui1_oth_domains;
            public string wkui1_logon_server;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetWkstaGetInfo(string servername, int level, out IntPtr bufptr);

        /// <summary>
        /// Buffers returned by the Net functions are released with NetApiBufferFree.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetWkstaUserGetInfo(string reserved, int level, out IntPtr bufptr);

        [DllImport("netapi32.dll")]
        public static extern int NetApiBufferFree(IntPtr Buffer);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetUserChangePassword(string domainname, string username, string oldpassword, string newpassword);

        /// <summary>
        /// pcbPackedCredentials carries the buffer size in and the needed size out.
        /// </summary>
        [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CredPackAuthenticationBuffer(int dwFlags, IntPtr pszUserName, IntPtr pszPassword, IntPtr pPackedCredentials, ref int pcbPackedCredentials);

        public enum COMPUTER_NAME_FORMAT
        {
            ComputerNameDnsDomain = 2
        }

        /// <summary>
        /// lpnSize carries the StringBuilder capacity in characters in and the length written out.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetComputerNameEx(COMPUTER_NAME_FORMAT NameType, StringBuilder lpBuffer, ref uint lpnSize);

        // CRED_PROTECTION_TYPE CredUnprotected
        private const int CredUnprotected = 0;

        /// <summary>
        /// Only ProtectIfNecessaryAndCopyPassword calls the two credential protection functions
        /// below.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredIsProtected(IntPtr pszProtectedCredentials, out int pProtectionType);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredProtect(bool fAsSelf, IntPtr pszCredentials, uint cchCredentials, IntPtr pszProtectedCredentials, ref uint pcchMaxChars, IntPtr ProtectionType);

        /// <summary>
        /// The system's message for a Win32 error code.
        /// </summary>
        public static string LastError(int errorCode)
        {
            // Win32Exception looks up the system message text for the code.
            return new Win32Exception(errorCode).Message;
        }

        /// <summary>
        /// Puts in protectedPassword a CoTaskMem copy of the password, protected with CredProtect
        /// unless the scenario is CredUI or the password is protected already.
        /// </summary>
        public static int ProtectIfNecessaryAndCopyPassword(IntPtr password, _CREDENTIAL_PROVIDER_USAGE_SCENARIO usageScenario, ref IntPtr protectedPassword)
        {
            // A null pointer reads as an empty string.
            string plain = Marshal.PtrToStringUni(password) ?? string.Empty;
            // An empty password is copied as an empty string without calling CredProtect.
            if (plain.Length == 0)
            {
                protectedPassword = Marshal.StringToCoTaskMemUni(string.Empty);
                return NativeMethods.S_OK;
            }

            // If CredIsProtected itself fails, the short circuit leaves alreadyProtected false and
            // the password goes on to CredProtect.
            bool alreadyProtected = CredIsProtected(password, out int protectionType) && protectionType != CredUnprotected;
            if (usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI || alreadyProtected)
            {
                protectedPassword = Marshal.StringToCoTaskMemUni(plain);
                return NativeMethods.S_OK;
            }

            // The first call fails and reports the size in characters that the second one needs.
            uint characters = 0;
            // The character count includes the terminating NUL, so "abc" passes 4.
            CredProtect(false, password, (uint)plain.Length + 1, IntPtr.Zero, ref characters, IntPtr.Zero);
            // The count is in characters, so the byte size doubles it for UTF-16.
            IntPtr buffer = Marshal.AllocCoTaskMem((int)characters * sizeof(char));
            // On failure the HRESULT comes from the last Win32 error, the buffer is freed, and
            // protectedPassword keeps its old value.
            if (!CredProtect(false, password, (uint)plain.Length + 1, buffer, ref characters, IntPtr.Zero))
            {
                int hr = Marshal.GetHRForLastWin32Error();
                Marshal.FreeCoTaskMem(buffer);
                return hr;
            }
            protectedPassword = buffer;
            return NativeMethods.S_OK;
        }

        /// <summary>
        /// Length and MaximumLength count bytes, not characters, and exclude any terminating NUL.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        /// <summary>
        /// Field order follows the native layout, because the packed buffer is this struct's
        /// marshalled bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct KERB_INTERACTIVE_LOGON
        {
            public Constants.KERB_LOGON_SUBMIT_TYPE MessageType;
            public UNICODE_STRING LogonDomainName;
            public UNICODE_STRING UserName;
            public UNICODE_STRING Password;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct KERB_INTERACTIVE_UNLOCK_LOGON
        {
            public KERB_INTERACTIVE_LOGON Logon;
            public LUID LogonId;
        }

        /// <summary>
        /// Points the logon's strings at the given NUL-terminated UTF-16 domain, user and password,
        /// and sets its message type for logon or unlock; other scenarios fail.
        /// </summary>
        public static int KerbInteractiveUnlockLogonInit(IntPtr domain, IntPtr username, IntPtr password, _CREDENTIAL_PROVIDER_USAGE_SCENARIO usageScenario, ref KERB_INTERACTIVE_UNLOCK_LOGON kiul)
        {
            // Starting from a fresh struct leaves LogonId as zero.
            kiul = new KERB_INTERACTIVE_UNLOCK_LOGON();
            switch (usageScenario)
            {
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON:
                    kiul.Logon.MessageType = Constants.KERB_LOGON_SUBMIT_TYPE.KerbInteractiveLogon;
                    break;
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION:
                    kiul.Logon.MessageType = Constants.KERB_LOGON_SUBMIT_TYPE.KerbWorkstationUnlockLogon;
                    break;
                default:
                    return NativeMethods.E_FAIL;
            }
            // The strings are borrowed, not copied, so the domain, user and password memory must
            // outlive packing.
            kiul.Logon.LogonDomainName = UnicodeString(domain);
            kiul.Logon.UserName = UnicodeString(username);
            kiul.Logon.Password = UnicodeString(password);
            return NativeMethods.S_OK;
        }

        private static UNICODE_STRING UnicodeString(IntPtr text)
        {
            // The byte length is the character count times two: "alice" gives 10. MaximumLength
            // equals Length, so no NUL is counted.
            ushort bytes = (ushort)((Marshal.PtrToStringUni(text) ?? string.Empty).Length * sizeof(char));
            return new UNICODE_STRING { Length = bytes, MaximumLength = bytes, Buffer = text };
        }

        /// <summary>
        /// Packs the logon into one CoTaskMem buffer: the struct, then its three strings, each
        /// Buffer rewritten as the string's offset from the start of the buffer.
        /// </summary>
        public static int KerbInteractiveUnlockLogonPack(KERB_INTERACTIVE_UNLOCK_LOGON kiul, ref IntPtr packed, ref uint packedSize)
        {
            // The strings start right after the struct, so the first offset equals the struct's
            // marshalled size.
            int offset = Marshal.SizeOf(typeof(KERB_INTERACTIVE_UNLOCK_LOGON));
            // With a 4-character domain, a 5-character user and a 6-character password, the
            // strings add 8, 10 and 12 bytes. The domain lands at S, the user at S+8, the password
            // at S+18, and the total is S+30, where S is the struct size.
            int size = offset + kiul.Logon.LogonDomainName.Length + kiul.Logon.UserName.Length + kiul.Logon.Password.Length;
            IntPtr buffer = Marshal.AllocCoTaskMem(size);

            kiul.Logon.LogonDomainName = PackString(kiul.Logon.LogonDomainName, buffer, ref offset);
            kiul.Logon.UserName = PackString(kiul.Logon.UserName, buffer, ref offset);
            kiul.Logon.Password = PackString(kiul.Logon.Password, buffer, ref offset);
            // The struct is written last, after the Buffer fields hold offsets, so the header in
            // the buffer carries offsets rather than pointers.
            Marshal.StructureToPtr(kiul, buffer, false);

            // The caller owns the CoTaskMem buffer; packedSize counts both the struct and the
            // strings.
            packed = buffer;
            packedSize = (uint)size;
            return NativeMethods.S_OK;
        }

        private static UNICODE_STRING PackString(UNICODE_STRING text, IntPtr buffer, ref int offset)
        {
            byte[] bytes = new byte[text.Length];
            // Exactly Length bytes are read from the source pointer, so no terminating NUL is
            // packed.
            Marshal.Copy(text.Buffer, bytes, 0, bytes.Length);
            Marshal.Copy(bytes, 0, IntPtr.Add(buffer, offset), bytes.Length);
            // From here on, Buffer carries the byte offset from the start of the packed buffer.
            text.Buffer = new IntPtr(offset);
            offset += bytes.Length;
            return text;
        }
    }
}
