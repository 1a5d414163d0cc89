// Stand-in for the CredProvider.NET.Interop2 interop assembly: the Windows SDK's credential
// provider types (credentialprovider.idl) that SydeRio uses, implements or, as LogonUI, calls.
// Enum values, GUIDs and the order of each interface's methods follow the SDK.
using System;
using System.Runtime.InteropServices;

namespace CredProvider.NET.Interop2
{
    public enum _CREDENTIAL_PROVIDER_USAGE_SCENARIO
    {
        CPUS_INVALID = 0,
        CPUS_LOGON = 1,
        CPUS_UNLOCK_WORKSTATION = 2,
        CPUS_CHANGE_PASSWORD = 3,
        CPUS_CREDUI = 4,
        CPUS_PLAP = 5
    }

    public enum _CREDENTIAL_PROVIDER_FIELD_TYPE
    {
        CPFT_INVALID = 0,
        CPFT_LARGE_TEXT = 1,
        CPFT_SMALL_TEXT = 2,
        CPFT_COMMAND_LINK = 3,
        CPFT_EDIT_TEXT = 4,
        CPFT_PASSWORD_TEXT = 5,
        CPFT_TILE_IMAGE = 6,
        CPFT_CHECKBOX = 7,
        CPFT_COMBOBOX = 8,
        CPFT_SUBMIT_BUTTON = 9
    }

    public enum _CREDENTIAL_PROVIDER_FIELD_STATE
    {
        CPFS_HIDDEN = 0,
        CPFS_DISPLAY_IN_SELECTED_TILE = 1,
        CPFS_DISPLAY_IN_DESELECTED_TILE = 2,
        CPFS_DISPLAY_IN_BOTH = 3
    }

    public enum _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE
    {
        CPFIS_NONE = 0,
        CPFIS_READONLY = 1,
        CPFIS_DISABLED = 2,
        CPFIS_FOCUSED = 3
    }

    public enum _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE
    {
        CPGSR_NO_CREDENTIAL_NOT_FINISHED = 0,
        CPGSR_NO_CREDENTIAL_FINISHED = 1,
        CPGSR_RETURN_CREDENTIAL_FINISHED = 2,
        CPGSR_RETURN_NO_CREDENTIAL_FINISHED = 3
    }

    public enum _CREDENTIAL_PROVIDER_STATUS_ICON
    {
        CPSI_NONE = 0,
        CPSI_ERROR = 1,
        CPSI_WARNING = 2,
        CPSI_SUCCESS = 3
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
    {
        public uint dwFieldID;
        public _CREDENTIAL_PROVIDER_FIELD_TYPE cpft;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pszLabel;
        public Guid guidFieldType;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
    {
        public uint ulAuthenticationPackage;
        public Guid clsidCredentialProvider;
        public uint cbSerialization;
        public IntPtr rgbSerialization;
    }

    /// <summary>
    /// This stub declares no methods, while the SDK's ICredentialProviderEvents has one,
    /// CredentialsChanged, which takes the advise context.
    /// </summary>
    [ComImport, Guid("34201E5A-A787-41A3-A5A4-BD6DCF2A854E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderEvents
    {
    }

    [ComImport, Guid("D27C3481-5A1C-45B2-8AAA-C20EBBE8229E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProvider
    {
        [PreserveSig] int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags);
        [PreserveSig] int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs);
        [PreserveSig] int Advise([MarshalAs(UnmanagedType.Interface)] ICredentialProviderEvents pcpe, ulong upAdviseContext);
        [PreserveSig] int UnAdvise();
        [PreserveSig] int GetFieldDescriptorCount(out uint pdwCount);
        [PreserveSig] int GetFieldDescriptorAt(uint dwIndex, out IntPtr ppcpfd);
        [PreserveSig] int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault);
        [PreserveSig] int GetCredentialAt(uint dwIndex, [MarshalAs(UnmanagedType.Interface)] out ICredentialProviderCredential ppcpc);
    }

    [ComImport, Guid("63913A93-40C1-481A-818D-4072FF8C70CC"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderCredential
    {
        [PreserveSig] int Advise([MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredentialEvents pcpce);
        [PreserveSig] int UnAdvise();
        [PreserveSig] int SetSelected(out int pbAutoLogon);
        [PreserveSig] int SetDeselected();
        [PreserveSig] int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis);
        [PreserveSig] int GetStringValue(uint dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] out string ppsz);
        [PreserveSig] int GetBitmapValue(uint dwFieldID, out IntPtr phbmp);
        [PreserveSig] int GetCheckboxValue(uint dwFieldID, out int pbChecked, [MarshalAs(UnmanagedType.LPWStr)] out string ppszLabel);
        [PreserveSig] int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo);
        [PreserveSig] int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem);
        [PreserveSig] int GetComboBoxValueAt(uint dwFieldID, uint dwItem, [MarshalAs(UnmanagedType.LPWStr)] out string ppszItem);
        [PreserveSig] int SetStringValue(uint dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] string psz);
        [PreserveSig] int SetCheckboxValue(uint dwFieldID, int bChecked);
        [PreserveSig] int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem);
        [PreserveSig] int CommandLinkClicked(uint dwFieldID);
        [PreserveSig] int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);
        [PreserveSig] int ReportResult(int ntsStatus, int ntsSubstatus, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);
    }

    /// <summary>
    /// The host's side of a tile. SydeRio calls only SetFieldString; the two methods before it
    /// keep it in its slot of the SDK's method table.
    /// </summary>
    [ComImport, Guid("FA6FA76B-66B7-4B11-95F1-86171118E816"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderCredentialEvents
    {
        [PreserveSig] int SetFieldState([MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_STATE cpfs);
        [PreserveSig] int SetFieldInteractiveState([MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis);
        /// <summary>
        /// The SDK's interface goes on after SetFieldString with SetFieldCheckbox, SetFieldBitmap,
        /// the combo box and submit button setters and OnCreatingWindow, which this stub leaves
        /// out.
        /// </summary>
        [PreserveSig] int SetFieldString([MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, uint dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] string psz);
    }
}
