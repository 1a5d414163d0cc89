/*
 * Implements the ICredentialProvider side of LogonUI's protocol and hands out a single tile.
 * SetUsageScenario records the scenario, and SetSerialization optionally unpacks a remote
 * credential into owned NUL-terminated strings. Tile() builds the tile lazily from that state on
 * the first field or tile request and keeps it. A remote user switches the tile constructor and
 * turns on auto-logon. The events object from Advise is only stored here.
 */
using System;
using System.Runtime.InteropServices;
using CredProvider.NET.Interop2;

namespace SydeRio
{
    /// <summary>
    /// The credential provider that LogonUI creates by its CLSID. It offers one tile for sign-in,
    /// unlock and password change; after a remote (CredSSP) serialization that tile signs in with
    /// the serialized credential on its own.
    /// </summary>
    [ComVisible(true)]
    [Guid(Constants.CredentialProviderUID)]
    [ClassInterface(ClassInterfaceType.None)]
    public class WindowsCredentialProvider : ICredentialProvider
    {
        /// <summary>
        /// Stored by SetUsageScenario and passed to the tile when Tile() first builds it.
        /// </summary>
        private _CREDENTIAL_PROVIDER_USAGE_SCENARIO usageScenario;
        private ICredentialProviderEvents credentialProviderEvents;
        /// <summary>
        /// Built once by Tile() and returned by every later call.
        /// </summary>
        private WindowsCredentialProviderTile tile;
        /// <summary>
        /// CoTaskMem copies made by SetSerialization. A non-zero remoteUser is what marks the
        /// remote case.
        /// </summary>
        private IntPtr remoteDomain, remoteUser, remotePassword;

        /// <summary>
        /// dwFlags is only logged. Any other scenario returns E_NOTIMPL and leaves the stored
        /// scenario unchanged.
        /// </summary>
        public int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags)
        {
            Log.Write(string.Format("Usage scenario {0}, flags {1}", cpus, dwFlags));
            switch (cpus)
            {
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD:
                    usageScenario = cpus;
                    return NativeMethods.S_OK;
                default:
                    return NativeMethods.E_NOTIMPL;
            }
        }

        /// <summary>
        /// Takes a KERB_INTERACTIVE_UNLOCK_LOGON packed as PInvoke.KerbInteractiveUnlockLogonPack
        /// packs it, and keeps NUL-terminated copies of its domain, user and password.
        /// </summary>
        public int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs)
        {
            Log.LogMethodCall();
            IntPtr buffer = pcpcs.rgbSerialization;
            // The struct header sits at the start of the buffer, with each string's Buffer field
            // holding an offset from that start.
            var kiul = (PInvoke.KERB_INTERACTIVE_UNLOCK_LOGON)Marshal.PtrToStructure(buffer, typeof(PInvoke.KERB_INTERACTIVE_UNLOCK_LOGON));
            remoteDomain = CopyPackedString(buffer, kiul.Logon.LogonDomainName);
            remoteUser = CopyPackedString(buffer, kiul.Logon.UserName);
            remotePassword = CopyPackedString(buffer, kiul.Logon.Password);
            return NativeMethods.S_OK;
        }

        private static IntPtr CopyPackedString(IntPtr buffer, PInvoke.UNICODE_STRING text)
        {
            // An offset of S+8 with Length 10 reads 5 characters starting 8 bytes past the struct.
            // The copy gets its own terminating NUL, so the caller's buffer is no longer needed
            // afterwards.
            string value = Marshal.PtrToStringUni(IntPtr.Add(buffer, (int)text.Buffer), text.Length / sizeof(char));
            return Marshal.StringToCoTaskMemUni(value);
        }

        public int Advise(ICredentialProviderEvents pcpe, ulong upAdviseContext)
        {
            Log.LogMethodCall();
            credentialProviderEvents = pcpe;
            return NativeMethods.S_OK;
        }

        public int UnAdvise()
        {
            Log.LogMethodCall();
            credentialProviderEvents = null;
            return NativeMethods.S_OK;
        }

        public int GetFieldDescriptorCount(out uint pdwCount)
        {
            // This builds the tile if no earlier call has, which fixes the scenario and remote
            // credential it uses.
            pdwCount = (uint)Tile().CredentialProviderFieldDescriptorList.Count;
            return NativeMethods.S_OK;
        }

        /// <summary>
        /// Copies the descriptor into CoTaskMem memory, which the host frees.
        /// </summary>
        public int GetFieldDescriptorAt(uint dwIndex, out IntPtr ppcpfd)
        {
            var descriptors = Tile().CredentialProviderFieldDescriptorList;
            // An index past the end returns E_INVALIDARG with a null pointer.
            if (dwIndex >= descriptors.Count)
            {
                ppcpfd = IntPtr.Zero;
                return NativeMethods.E_INVALIDARG;
            }
            // Fresh CoTaskMem memory holds a marshalled copy of the descriptor, so the host can
            // free it without touching the tile's list.
            ppcpfd = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR)));
            Marshal.StructureToPtr(descriptors[(int)dwIndex], ppcpfd, false);
            return NativeMethods.S_OK;
        }

        public int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault)
        {
            // There is always one tile, and it is the default.
            pdwCount = 1;
            pdwDefault = 0;
            // Auto-logon is requested only when SetSerialization supplied a remote user.
            pbAutoLogonWithDefault = remoteUser != IntPtr.Zero ? 1 : 0;
            return NativeMethods.S_OK;
        }

        public int GetCredentialAt(uint dwIndex, out ICredentialProviderCredential ppcpc)
        {
            // Only index 0 exists; anything else returns E_INVALIDARG with a null tile.
            if (dwIndex != 0)
            {
                ppcpc = null;
                return NativeMethods.E_INVALIDARG;
            }
            ppcpc = Tile();
            return NativeMethods.S_OK;
        }

        private WindowsCredentialProviderTile Tile()
        {
            // SetUsageScenario or SetSerialization calls after the first build never reach the
            // existing tile.
            if (tile == null)
            {
                tile = remoteUser != IntPtr.Zero
                    ? new WindowsCredentialProviderTile(this, usageScenario, remoteDomain, remoteUser, remotePassword)
                    : new WindowsCredentialProviderTile(this, usageScenario);
            }
            return tile;
        }
    }
}
