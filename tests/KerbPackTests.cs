/*
 * Checks the helpers that fill a KERB_INTERACTIVE_UNLOCK_LOGON from a domain, user and password
 * and pack it into one CoTaskMem buffer for a credential serialization. In that buffer the strings
 * follow the structure and are addressed by offsets from the buffer's start.
 */
using System;
using System.Runtime.InteropServices;
using CredProvider.NET.Interop2;
using Xunit;

namespace SydeRio.Tests
{
    public class KerbPackTests
    {
        [Fact]
        public void PackHoldsTheLogonThenItsStringsAtTheirOffsets()
        {
            var kiul = new PInvoke.KERB_INTERACTIVE_UNLOCK_LOGON();
            Assert.Equal(NativeMethods.S_OK, PInvoke.KerbInteractiveUnlockLogonInit(Marshal.StringToCoTaskMemUni("CORP"),
                Marshal.StringToCoTaskMemUni("erin"), Marshal.StringToCoTaskMemUni("pa55"), _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION, ref kiul));
            IntPtr buffer = IntPtr.Zero;
            uint size = 0;

            Assert.Equal(NativeMethods.S_OK, PInvoke.KerbInteractiveUnlockLogonPack(kiul, ref buffer, ref size));

            int header = Marshal.SizeOf<PInvoke.KERB_INTERACTIVE_UNLOCK_LOGON>();
            // Each four-letter name is four UTF-16 units, 8 bytes, with no terminator, so the
            // three of them add 24 bytes after the structure.
            Assert.Equal((uint)(header + 3 * 8), size);
            var packed = Marshal.PtrToStructure<PInvoke.KERB_INTERACTIVE_UNLOCK_LOGON>(buffer);
            Assert.Equal(Constants.KERB_LOGON_SUBMIT_TYPE.KerbWorkstationUnlockLogon, packed.Logon.MessageType);
            // The Buffer fields hold offsets from the start of the buffer, not addresses: header,
            // header + 8 and header + 16.
            Assert.Equal(new long[] { header, header + 8, header + 16 },
                new[] { packed.Logon.LogonDomainName.Buffer.ToInt64(), packed.Logon.UserName.Buffer.ToInt64(), packed.Logon.Password.Buffer.ToInt64() });
            Assert.Equal(8, packed.Logon.Password.Length);
            Assert.Equal("CORPerinpa55", Marshal.PtrToStringUni(IntPtr.Add(buffer, header), 12));
            Marshal.FreeCoTaskMem(buffer);
        }

        [Fact]
        public void InitPicksTheMessageTypeOfTheScenario()
        {
            var kiul = new PInvoke.KERB_INTERACTIVE_UNLOCK_LOGON();
            IntPtr text = Marshal.StringToCoTaskMemUni("x");

            Assert.Equal(NativeMethods.S_OK, PInvoke.KerbInteractiveUnlockLogonInit(text, text, text, _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, ref kiul));
            Assert.Equal(Constants.KERB_LOGON_SUBMIT_TYPE.KerbInteractiveLogon, kiul.Logon.MessageType);
            // Change password has no matching message type, so Init must fail with E_FAIL.
            Assert.Equal(NativeMethods.E_FAIL, PInvoke.KerbInteractiveUnlockLogonInit(text, text, text, _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD, ref kiul));
        }
    }
}
