/*
 * Stands in for LogonUI on the command line. The first argument picks a scenario, and Run drives
 * WindowsCredentialProvider through the calls a host makes, in the order a host makes them,
 * printing each HRESULT. Run sets the scenario, and for remote a packed Kerberos serialization,
 * before anything asks for the tile, because the provider builds its one tile on first use. It
 * then reads the field descriptors, takes the default tile, types the given strings into fields by
 * ID, asks for a serialization and reports that answer back as the result. Events receives the
 * tile's callbacks and only prints them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CredProvider.NET.Interop2;
using SydeRio.OfflineTOTP;

namespace SydeRio.Example
{
    /// <summary>
    /// Does LogonUI's part and no more: creates the provider, shows its tile's fields, types the
    /// user's input into them, submits, and reports the result back.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The argument counts shown here match the args.Length checks in Main once the command
        /// word itself is counted.
        /// </summary>
        private const string Usage = @"usage: SydeRio.Example.exe logon USER PASSWORD
       SydeRio.Example.exe unlock USER PASSWORD
       SydeRio.Example.exe changepassword USER OLD NEW CONFIRM
       SydeRio.Example.exe remote DOMAIN USER PASSWORD
       SydeRio.Example.exe enroll USER";

        /// <summary>
        /// The enroll command runs a Windows Forms form, which needs a single-threaded apartment on
        /// this thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : string.Empty;
            // Each command must come with exactly its own argument count, the command included:
            // "logon alice pw" has Length 3. Any other shape falls through to the usage text and
            // exit code 2.
            if (command == "logon" && args.Length == 3)
            {
                // Keys are the field IDs handed to SetStringValue: field 2 gets USER and field 3
                // gets PASSWORD.
                Run(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, null, new Dictionary<uint, string> { [2] = args[1], [3] = args[2] });
            }
            else if (command == "unlock" && args.Length == 3)
            {
                Run(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION, null, new Dictionary<uint, string> { [2] = args[1], [3] = args[2] });
            }
            else if (command == "changepassword" && args.Length == 5)
            {
                // Fields 2, 3, 5 and 6 get USER, OLD, NEW and CONFIRM in that order.
                Run(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD, null,
                    new Dictionary<uint, string> { [2] = args[1], [3] = args[2], [5] = args[3], [6] = args[4] });
            }
            else if (command == "remote" && args.Length == 4)
            {
                // Nothing is typed. args[1], args[2] and args[3] become the serialized domain,
                // user and password. The scenario stays logon because
                // KerbInteractiveUnlockLogonInit accepts only logon and unlock.
                Run(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, args, new Dictionary<uint, string>());
            }
            else if (command == "enroll" && args.Length == 2)
            {
                // Application.Run blocks until the form closes, and the exit code is then 0.
                Application.Run(new EnrollOfflineTotpForm(args[1]));
            }
            else
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            return 0;
        }

        /// <summary>
        /// A null remote skips SetSerialization. Input is typed into the tile in dictionary order
        /// before GetSerialization is called.
        /// </summary>
        private static void Run(_CREDENTIAL_PROVIDER_USAGE_SCENARIO scenario, string[] remote, Dictionary<uint, string> input)
        {
            var provider = new WindowsCredentialProvider();
            // This must come before any call that builds the tile, since the provider hands the
            // tile the scenario stored here.
            Console.WriteLine("SetUsageScenario({0}): 0x{1:X8}", scenario, provider.SetUsageScenario(scenario, 0));
            if (remote != null)
            {
                // A remote sign-in hands in the credential packed as the Kerberos package takes it.
                var kiul = new PInvoke.KERB_INTERACTIVE_UNLOCK_LOGON();
                var serialization = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
                PInvoke.KerbInteractiveUnlockLogonInit(Marshal.StringToCoTaskMemUni(remote[1]), Marshal.StringToCoTaskMemUni(remote[2]),
                    Marshal.StringToCoTaskMemUni(remote[3]), scenario, ref kiul);
                PInvoke.KerbInteractiveUnlockLogonPack(kiul, ref serialization.rgbSerialization, ref serialization.cbSerialization);
                // Setting a remote user here makes the provider build its remote tile and report
                // auto-logon, so this must also come before the first field or tile call.
                Console.WriteLine("SetSerialization({0} bytes): 0x{1:X8}", serialization.cbSerialization, provider.SetSerialization(ref serialization));
            }
            var events = new Events();
            provider.Advise(events, 0);

            // This is the first call that makes the provider build its tile; from here on, the
            // scenario and serialization above are fixed.
            provider.GetFieldDescriptorCount(out uint fieldCount);
            var fields = new List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>();
            for (uint i = 0; i < fieldCount; i++)
            {
                // Each descriptor arrives in fresh CoTaskMem memory. It is copied into a managed
                // struct and the block is freed, as a host does.
                provider.GetFieldDescriptorAt(i, out IntPtr memory);
                fields.Add(Marshal.PtrToStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(memory));
                Marshal.FreeCoTaskMem(memory);
            }

            provider.GetCredentialCount(out uint count, out uint defaultTile, out int autoLogon);
            Console.WriteLine("Tiles: {0}, default {1}, auto-logon {2}", count, defaultTile, autoLogon);
            // With one tile, defaultTile is 0; the provider rejects any other index with
            // E_INVALIDARG.
            provider.GetCredentialAt(defaultTile, out ICredentialProviderCredential tile);
            // Without this, the tile's SetFieldState and similar requests would have no events
            // object to print through.
            tile.Advise(events);

            foreach (var field in fields)
            {
                tile.GetFieldState(field.dwFieldID, out var state, out var interactiveState);
                // A failed GetStringValue prints "none", and a null value prints "empty".
                int hr = tile.GetStringValue(field.dwFieldID, out string value);
                Console.WriteLine("Field {0} {1} \"{2}\": {3}, {4}, value {5}", field.dwFieldID, field.cpft, field.pszLabel, state, interactiveState,
                    hr == NativeMethods.S_OK ? (value == null ? "empty" : "\"" + value + "\"") : "none");
            }
            foreach (var typed in input)
            {
                Console.WriteLine("SetStringValue({0}): 0x{1:X8}", typed.Key, tile.SetStringValue(typed.Key, typed.Value));
            }

            int result;
            try
            {
                // An exception thrown by the tile is caught below and treated as E_FAIL, so
                // ReportResult is still called.
                result = tile.GetSerialization(out var response, out var serialization, out string statusText, out var statusIcon);
                Console.WriteLine("GetSerialization: 0x{0:X8}, {1}, status text \"{2}\", icon {3}, authentication package {4}, {5} bytes",
                    result, response, statusText, statusIcon, serialization.ulAuthenticationPackage, serialization.cbSerialization);
            }
            catch (Exception e)
            {
                result = NativeMethods.E_FAIL;
                Console.WriteLine("GetSerialization failed: {0}: {1}", e.GetType().Name, e.Message);
            }

            // No LSA here: the result handed back is the tile's own answer.
            int ntsStatus = result == NativeMethods.S_OK ? NativeMethods.SUCCESS : result;
            // Success is reported as 0; any other result goes in unchanged as the status.
            tile.ReportResult(ntsStatus, 0, out string reportText, out var reportIcon);
            Console.WriteLine("ReportResult(0x{0:X8}): status text \"{1}\", icon {2}", ntsStatus, reportText, reportIcon);

            // The tile is unadvised before the provider, the reverse of the advise order.
            tile.UnAdvise();
            provider.UnAdvise();
        }

        /// <summary>The host's events object: prints what the tile asks of it.</summary>
        private class Events : ICredentialProviderEvents, ICredentialProviderCredentialEvents
        {
            /// <summary>
            /// Each request is printed and answered S_OK, and no state changes, so the tile's
            /// fields only change through the calls that Run makes.
            /// </summary>
            public int SetFieldState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_STATE cpfs)
            {
                Console.WriteLine("Tile asks: SetFieldState({0}, {1})", dwFieldID, cpfs);
                return NativeMethods.S_OK;
            }

            public int SetFieldInteractiveState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis)
            {
                Console.WriteLine("Tile asks: SetFieldInteractiveState({0}, {1})", dwFieldID, cpfis);
                return NativeMethods.S_OK;
            }

            public int SetFieldString(ICredentialProviderCredential pcpc, uint dwFieldID, string psz)
            {
                Console.WriteLine("Tile asks: SetFieldString({0}, \"{1}\")", dwFieldID, psz);
                return NativeMethods.S_OK;
            }
        }
    }
}
