/*
 * Implements one COM-visible logon tile that the Windows logon UI drives through
 * ICredentialProviderCredential. The constructors build the list of field descriptors the UI
 * draws, and as the user types, SetStringValue stores each field's text as a SecureString keyed by
 * field ID. When the user submits, GetSerialization reads those values and packs a credential that
 * fits the current usage scenario: the remote pointers passed in, interactive logon, unlock, or
 * password change. Every success path also runs the MFA check, and it fails the submit when that
 * check fails. ReportResult moves the tile into change-password mode when logon reports that the
 * password must change, keeping the earlier scenario, which GetSerialization restores after a
 * successful change. On OS versions 6.2 and 6.3 the username field becomes a label, and the
 * password field carries "<username>:<password>" or the name comes from the active session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using System.Reflection;
using System.IO;
using System.Xml.Serialization;
using System.Windows;
using System.Drawing;
using System.Net.Http;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Management;
using CredProvider.NET.Interop2;
using SydeRio;
using SydeRio.Utils;

namespace SydeRio
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid(Constants.CredentialProviderTileUID)]
    [ComVisible(true)]
    public sealed class WindowsCredentialProviderTile : IWindowsCredentialProviderTile, ICredentialProviderCredential
    {
        /// <summary>
        /// Created on the first GetBitmapValue call by TryLoadUserIcon and reused after that; it
        /// stays null while loading fails, so each later call tries again.
        /// </summary>
        private Bitmap tileIcon = null;

        /// <summary>
        /// Static, so all tiles in the process share it. getUserNameLabel sets it on versions 6.2
        /// and 6.3, and no shown code resets it. It chooses the combined
        /// "&lt;username&gt;:&lt;password&gt;" label and the parsing branch in GetSerialization.
        /// </summary>
        static bool is_user_empty = false;
        /// <summary>
        /// Descriptors the UI asks about by field ID. Each Get* method finds entries through
        /// FieldSearchFunctionGenerator, which matches both the ID and the allowed field types.
        /// </summary>
        public List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR> CredentialProviderFieldDescriptorList;

        private readonly WindowsCredentialProvider credentialProvider;
        /// <summary>
        /// Changes at run time: ReportResult switches it to CPUS_CHANGE_PASSWORD, and
        /// GetSerialization sets it back from prevUsageScenario once a password change succeeds.
        /// </summary>
        public _CREDENTIAL_PROVIDER_USAGE_SCENARIO usageScenario;
        /// <summary>
        /// Scenario to return to after a password change; ReportResult saves it just before
        /// switching usageScenario.
        /// </summary>
        private _CREDENTIAL_PROVIDER_USAGE_SCENARIO prevUsageScenario;
        /// <summary>
        /// Event sink received in Advise. ReportResult uses it to clear field 3, and UnAdvise
        /// releases it and sets it to null.
        /// </summary>
        private ICredentialProviderCredentialEvents credentialProviderCredentialEvents;

        /// <summary>
        /// Text typed by the user, keyed by field ID: 2 is the username, 3 the password (or the old
        /// password when the tile was built for change password), and 5 and 6 the new and confirm
        /// passwords. UnAdvise disposes and clears every entry.
        /// </summary>
        private Dictionary<uint, SecureString> fields;
        /// <summary>
        /// Set only by the remote constructor. A non-zero userPtr sends GetSerialization down the
        /// remote branch, which reads these as UTF-16 strings. UnAdvise zeroes them but does not
        /// free them.
        /// </summary>
        private IntPtr domPtr, userPtr, passPtr;
        /// <summary>
        /// Copy of the password from the last logon or unlock attempt. In change-password mode, a
        /// non-null value means field 3 holds the new password and this copy is the old one.
        /// </summary>
        private SecureString oldPassword = null;

        /// <summary>
        /// On versions 6.2 and 6.3 the username field is a read-only large text, because the name
        /// comes from the password field or the active session; elsewhere it is an editable text
        /// box.
        /// </summary>
        private static _CREDENTIAL_PROVIDER_FIELD_TYPE getUserNameCpft()
        {
            if (IsWin2012())
            {
                return _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT;
            }
            else
            {
                return _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_EDIT_TEXT;
            }
        }

        /// <summary>
        /// Has a side effect: on versions 6.2 and 6.3 it sets is_user_empty, so it must run before
        /// any password label is chosen from that flag.
        /// </summary>
        private static string getUserNameLabel()
        {
            if (IsWin2012())
            {
                is_user_empty = true;
                return "";
            }
            else
            {
                return "Username";
            }
        }

        /// <summary>
        /// Builds five descriptors with IDs 0 to 4 in order: tile image, title text, username,
        /// password, and submit button. In the change-password scenario it replaces the password
        /// entry with three password fields.
        /// </summary>
        public WindowsCredentialProviderTile(WindowsCredentialProvider credentialProvider, _CREDENTIAL_PROVIDER_USAGE_SCENARIO usageScenario)
        {
            CredentialProviderFieldDescriptorList = new List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>();
            _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR credentialProviderFieldDescriptor;

            credentialProviderFieldDescriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR();
            credentialProviderFieldDescriptor.cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE;
            credentialProviderFieldDescriptor.pszLabel = "Icon";
            credentialProviderFieldDescriptor.dwFieldID = 0;
            // The image descriptor also carries a field-type GUID; the remote constructor sets the
            // same value.
            credentialProviderFieldDescriptor.guidFieldType = Guid.Parse("2d837775-f6cd-464e-a745-482fd0b47493");
            CredentialProviderFieldDescriptorList.Add(credentialProviderFieldDescriptor);

            credentialProviderFieldDescriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR();
            credentialProviderFieldDescriptor.cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT;
            credentialProviderFieldDescriptor.dwFieldID = 1;
            credentialProviderFieldDescriptor.pszLabel = "Lorvetec MFA";
            CredentialProviderFieldDescriptorList.Add(credentialProviderFieldDescriptor);

            credentialProviderFieldDescriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR();
            // getUserNameCpft and getUserNameLabel both call IsWin2012, which logs each time it
            // matches, so one constructor can write the version line more than once.
            credentialProviderFieldDescriptor.cpft = getUserNameCpft();
            credentialProviderFieldDescriptor.dwFieldID = 2;
            credentialProviderFieldDescriptor.pszLabel = getUserNameLabel();
            CredentialProviderFieldDescriptorList.Add(credentialProviderFieldDescriptor);

            credentialProviderFieldDescriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR();
            credentialProviderFieldDescriptor.cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT;
            credentialProviderFieldDescriptor.dwFieldID = 3;
            // Example: on version 6.3, getUserNameLabel has already set is_user_empty, so the
            // label reads "Enter in format <username>:<password>"; on other versions it reads
            // "Password".
            credentialProviderFieldDescriptor.pszLabel = is_user_empty ? "Enter in format <username>:<password>" : "Password";
            CredentialProviderFieldDescriptorList.Add(credentialProviderFieldDescriptor);

            credentialProviderFieldDescriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR();
            credentialProviderFieldDescriptor.cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON;
            credentialProviderFieldDescriptor.dwFieldID = 4;
            credentialProviderFieldDescriptor.pszLabel = "Login";
            CredentialProviderFieldDescriptorList.Add(credentialProviderFieldDescriptor);

            // Stays empty until the UI calls SetStringValue, so GetSerialization's TryGetValue
            // calls return null for untouched fields.
            fields = new Dictionary<uint, SecureString>();

            this.credentialProvider = credentialProvider;
            this.usageScenario = usageScenario;
            // Starts equal to usageScenario, so restoring it after a password change is a no-op
            // unless ReportResult switched the scenario first.
            this.prevUsageScenario = usageScenario;
            Log.Write(string.Format("Inside WindowsCredentialProviderTile const and usage scenario is {0}.", usageScenario));

            // For change password, the list ends up in the order 0, 1, 2, 4, 3, 5, 6: the password
            // entry is taken out, and the Old, New and Confirm entries are appended after the
            // submit button.
            if (this.usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD)
            {
                this.CredentialProviderFieldDescriptorList.Remove(
                    new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR()
                    {
                        cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT,
                        dwFieldID = 3,
                        pszLabel = is_user_empty ? "Enter in format <username>:<password>" : "Password"
                    }
                );

                // The old password keeps ID 3, so SetStringValue and GetSerialization still read
                // it from field 3.
                this.CredentialProviderFieldDescriptorList.Add
                        (new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR()
                        {
                            cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT,
                            dwFieldID = 3,
                            pszLabel = "Old Password"
                        });
                // The new password goes to ID 5, and GetSerialization compares it with ID 6 before
                // changing the password.
                this.CredentialProviderFieldDescriptorList.Add
                    (new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR()
                    {
                        cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT,
                        dwFieldID = 5,
                        pszLabel = "New Password"
                    });
                // The confirm field is ID 6; GetSubmitButtonValue places the button next to it in
                // this scenario.
                this.CredentialProviderFieldDescriptorList.Add
                    (new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR()
                    {
                        cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT,
                        dwFieldID = 6,
                        pszLabel = "Confirm New Password"
                    });
            }
        }

        /**
         * Constructor for Remote CPU_LOGON scenario
         */
        public WindowsCredentialProviderTile(WindowsCredentialProvider credentialProvider, _CREDENTIAL_PROVIDER_USAGE_SCENARIO usageScenario, IntPtr dPtr, IntPtr uPtr, IntPtr pPtr)
        {
            // Builds the same five descriptors as the other constructor, with no change-password
            // branch, and keeps the domain, user and password pointers for GetSerialization's
            // remote branch.
            CredentialProviderFieldDescriptorList = new List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>()
            {
                new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR(){
                    cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE,
                    pszLabel = "Icon",
                    dwFieldID = 0,
                    guidFieldType = Guid.Parse("2d837775-f6cd-464e-a745-482fd0b47493")
                },
                new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR(){
                    cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT,
                    dwFieldID = 1,
                    pszLabel = "Lorvetec MFA"
                },
                new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR(){
                    cpft = getUserNameCpft(),
                    dwFieldID = 2,
                    pszLabel = getUserNameLabel()
                } 
            };

            // The password label follows is_user_empty, which getUserNameLabel in the initializer
            // above has just set.
            CredentialProviderFieldDescriptorList.Add(
                new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR()
                {
                    cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT,
                    dwFieldID = 3,
                    pszLabel = is_user_empty ? "Enter in format <username>:<password>" : "Password"
                }
            );
            
            CredentialProviderFieldDescriptorList.Add(new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR()
            {
                cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON,
                dwFieldID = 4,
                pszLabel = "Login"
            });

            fields = new Dictionary<uint, SecureString>();
            this.credentialProvider = credentialProvider;
            this.usageScenario = usageScenario;
            // The pointers are stored as given and not copied. GetSerialization reads userPtr and
            // domPtr as UTF-16 strings and hands passPtr to the native protect-and-copy helper.
            this.domPtr = dPtr;
            this.userPtr = uPtr;
            this.passPtr = pPtr;
        }

        /// <summary>
        /// Stores the event sink so ReportResult can update fields later. A null sink is ignored,
        /// and S_OK is still returned.
        /// </summary>
        public int Advise(ICredentialProviderCredentialEvents pcpce)
        {
            Log.LogMethodCall();

            if (pcpce != null)
            {
                credentialProviderCredentialEvents = pcpce;
                // GetIUnknownForObject adds the reference that UnAdvise releases.
                Marshal.GetIUnknownForObject(pcpce);
            }

            return NativeMethods.S_OK;
        }

        /// <summary>
        /// Gives back both COM references on the sink, disposes every stored SecureString, and
        /// forgets the remote pointers. After this, GetSerialization finds no typed values and
        /// takes the local path.
        /// </summary>
        public int UnAdvise()
        {
            Log.LogMethodCall();

            if (credentialProviderCredentialEvents != null)
            {
                // Once for the reference taken here and once for the one taken in Advise.
                IntPtr unknown = Marshal.GetIUnknownForObject(credentialProviderCredentialEvents);
                Marshal.Release(unknown);
                Marshal.Release(unknown);
                credentialProviderCredentialEvents = null;
            }

            // Each value is disposed before Clear, so the typed secrets don't wait for
            // finalization.
            foreach (SecureString val in fields.Values)
            {
                val.Dispose();
            }
            fields.Clear();

            // A zero userPtr is what makes GetSerialization skip the remote branch.
            userPtr = IntPtr.Zero;
            domPtr = IntPtr.Zero;
            passPtr = IntPtr.Zero;
            return NativeMethods.S_OK;
        }

        /// <summary>
        /// When the tile is in change-password mode because ReportResult switched it after a logon
        /// attempt (oldPassword is set), a message box tells the user that the password field is
        /// now for the new password. pbAutoLogon is 0, so the UI waits for the user to submit.
        /// </summary>
        public int SetSelected(out int pbAutoLogon)
        {
            if (this.usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD && this.oldPassword != null)
            {
                System.Windows.MessageBox.Show(" Note - In the Password field, please enter your NEW PASSWORD here.");
            }
            Log.LogMethodCall();
            pbAutoLogon = 0;
            return NativeMethods.S_OK;
        }

        /// <summary>
        /// Returns E_NOTIMPL, and nothing is reset on deselection.
        /// </summary>
        public int SetDeselected()
        {
            Log.LogMethodCall();
            return NativeMethods.E_NOTIMPL;
        }

        /// <summary>
        /// By default every field shows in both the selected and unselected tile. The username
        /// field 2, and field 3 on versions 6.2 and 6.3, are shown only in the selected tile and
        /// marked focused.
        /// </summary>
        public int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
        {
            Log.LogMethodCall();
            pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE;
            pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH;

            if ((dwFieldID == 3 && IsWin2012()) || dwFieldID == 2)
            {
                pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED;
                pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE;
            }

            return NativeMethods.S_OK;
        }

        /// <summary>
        /// Answers only for text-type descriptors. Example: ID 1 returns the title label, and ID 4
        /// is a submit button, so it gets E_NOTIMPL with an empty string.
        /// </summary>
        public int GetStringValue(uint dwFieldID, out string ppsz)
        {
            Log.LogMethodCall();


            var fieldSearchFunction = FieldSearchFunctionGenerator(dwFieldID, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_EDIT_TEXT, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT);

            if (!CredentialProviderFieldDescriptorList.Any(fieldSearchFunction))
            {
                ppsz = string.Empty;
                return NativeMethods.E_NOTIMPL;
            }
            // Any has just found a match, so First cannot throw. If the list held two entries with
            // the same ID, the first one would win.
            _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR c = CredentialProviderFieldDescriptorList.First(fieldSearchFunction);

            // Password fields 3, 5 and 6 return null so their boxes start empty. The username
            // returns its label only on 6.2 and 6.3, where that label is "".
            ppsz = c.pszLabel;
            if (dwFieldID == 3 || dwFieldID == 5 || dwFieldID == 6)
                ppsz = null;
            if (!IsWin2012() && dwFieldID == 2)
                ppsz = null;

            return NativeMethods.S_OK;
        }

        /// <summary>
        /// The same bitmap is returned for any field ID. A load failure is logged and the method
        /// reports S_OK with a zero handle, so the tile shows no image instead of failing.
        /// </summary>
        public int GetBitmapValue(uint dwFieldID, out IntPtr phbmp)
        {
            Log.LogMethodCall();

            try
            {
                TryLoadUserIcon();
            }

            catch (Exception e)
            {
                SydeRio.Log.Write("Exception: " + e);
            }

            // GetHbitmap creates a new GDI bitmap handle from the cached Bitmap on each call.
            phbmp = this.tileIcon?.GetHbitmap() ?? IntPtr.Zero;
            return NativeMethods.S_OK;
        }

        /// <summary>
        /// Reads the embedded resource "SydeRio.tileimage.bmp" once. Any exception thrown while
        /// loading it reaches GetBitmapValue's catch, and tileIcon stays null.
        /// </summary>
        private void TryLoadUserIcon()
        {
            if (this.tileIcon == null)
            {
                string imageResourceName = "SydeRio.tileimage.bmp";
                Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(imageResourceName);
                this.tileIcon = (Bitmap) Bitmap.FromStream(manifestResourceStream);
            }
        }

        /// <summary>
        /// Neither constructor adds a checkbox descriptor, so the lookup finds nothing; both
        /// branches return E_NOTIMPL.
        /// </summary>
        public int GetCheckboxValue(uint dwFieldID, out int pbChecked, out string ppszLabel)
        {
            Log.LogMethodCall();

            var fieldSearchFunction = FieldSearchFunctionGenerator(dwFieldID, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_CHECKBOX);
            if (!CredentialProviderFieldDescriptorList.Any(fieldSearchFunction))
            {
                pbChecked = 0;
                ppszLabel = string.Empty;
                return NativeMethods.E_NOTIMPL;
            }
            var _cpfd = CredentialProviderFieldDescriptorList.First(fieldSearchFunction);

            pbChecked = 0;
            ppszLabel = _cpfd.pszLabel;

            return NativeMethods.E_NOTIMPL;
        }

        /// <summary>
        /// The submit button is field 4. It sits next to the password field 3, or next to the
        /// confirm field 6 while usageScenario is CPUS_CHANGE_PASSWORD, which follows the current
        /// scenario, not the one the tile was built with.
        /// </summary>
        public int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo)
        {
            Log.LogMethodCall();

            var fieldSearchFunction = FieldSearchFunctionGenerator(dwFieldID, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON);
            if (!CredentialProviderFieldDescriptorList.Any(fieldSearchFunction))
            {
                pdwAdjacentTo = 0;
                return NativeMethods.E_NOTIMPL;
            }
            pdwAdjacentTo = 3;
            if (usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD)
                pdwAdjacentTo = 6;

            return NativeMethods.S_OK;
        }

        /// <summary>
        /// No combo box descriptors exist in this tile, so both branches end with zero counts and
        /// E_NOTIMPL.
        /// </summary>
        public int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem)
        {
            Log.LogMethodCall();
            var fieldSearchFunction = FieldSearchFunctionGenerator(dwFieldID, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMBOBOX);
            if (!CredentialProviderFieldDescriptorList.Any(fieldSearchFunction))
            {
                pcItems = 0;
                pdwSelectedItem = 0;
                return NativeMethods.E_NOTIMPL;
            }
            pcItems = 0;
            pdwSelectedItem = 0;

            return NativeMethods.E_NOTIMPL;
        }

        /// <summary>
        /// Returns E_NOTIMPL with an empty item for any field and index.
        /// </summary>
        public int GetComboBoxValueAt(uint dwFieldID, uint dwItem, out string ppszItem)
        {
            Log.LogMethodCall();
            ppszItem = string.Empty;
            return NativeMethods.E_NOTIMPL;
        }

        /// <summary>
        /// The UI calls this with the whole current text of a field, not just the new characters,
        /// so each call builds a fresh SecureString one character at a time and replaces the stored
        /// value. Any field ID is accepted, including IDs with no descriptor.
        /// </summary>
        public int SetStringValue(uint dwFieldID, string psz)
        {
            if (fields.ContainsKey(dwFieldID))
            {
                SecureString secString = new SecureString();
                foreach (char c in psz)
                {
                    secString.AppendChar(c);
                }
                fields[dwFieldID] = secString;
            }
            else
            {
                SecureString secString = new SecureString();
                foreach (char c in psz)
                {
                    secString.AppendChar(c);
                }
                fields.Add(dwFieldID, secString);
            }

            return NativeMethods.S_OK;
        }

        /// <summary>
        /// Returns E_NOTIMPL, and field changes other than text are ignored.
        /// </summary>
        public int SetCheckboxValue(uint dwFieldID, int bChecked)
        {
            Log.LogMethodCall();
            return NativeMethods.E_NOTIMPL;
        }

        public int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem)
        {
            Log.LogMethodCall();
            return NativeMethods.E_NOTIMPL;
        }

        public int CommandLinkClicked(uint dwFieldID)
        {
            Log.LogMethodCall();
            return NativeMethods.E_NOTIMPL;
        }

        /// <summary>
        /// Builds the credential on submit. When remote pointers are present, it packs them as a
        /// Kerberos unlock logon. Otherwise it collects the username and password, rejects empty
        /// input, and branches on usageScenario. Logon is packed with CredPackAuthenticationBuffer
        /// under Negotiate; unlock is packed as a Kerberos unlock logon; change password calls
        /// NetUserChangePassword. A credential is reported only after runMfaAuthentication returns
        /// true.
        /// </summary>
        public int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            Log.LogMethodCall();
            // Starts true, so the check at 493 passes; only the logon and change-password branches
            // assign it later, from the MFA result.
            bool retVal = true;
            int nativeResult = NativeMethods.S_OK;

            try
            {
                // The default response is "return credential"; the change-password branch replaces
                // it with "no credential" once the change succeeds.
                pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();

                // The remote branch uses the stored pointers directly and ignores the typed
                // fields.
                if (userPtr != IntPtr.Zero)
                {
                    Log.Write("Initiating authentication with remote credential");
                    string remoteUsername = Marshal.PtrToStringUni(userPtr);
                    string remoteDomain = Marshal.PtrToStringUni(domPtr);
                    Log.Write("remote credential domain " + remoteDomain);
                    // continue CredSSP flow
                    try
                    {
                        IntPtr protectedPwd = IntPtr.Zero;
                        // Copies the password into protectedPwd, protected as the scenario
                        // requires. The copy is zeroed and freed once it has been packed.
                        nativeResult = PInvoke.ProtectIfNecessaryAndCopyPassword(passPtr, this.usageScenario, ref protectedPwd);

                        PInvoke.KERB_INTERACTIVE_UNLOCK_LOGON kiul = new PInvoke.KERB_INTERACTIVE_UNLOCK_LOGON();

                        // Fills the unlock-logon structure from the domain, user and protected
                        // password for the current scenario.
                        nativeResult = PInvoke.KerbInteractiveUnlockLogonInit(domPtr, userPtr, protectedPwd, this.usageScenario, ref kiul);

                        if (NativeMethods.SUCCESS == nativeResult)
                        {
                           
                            // Serializes the structure straight into the outgoing pcpcs buffer and
                            // size.
                            nativeResult = PInvoke.KerbInteractiveUnlockLogonPack(kiul,
                                ref pcpcs.rgbSerialization,
                                ref pcpcs.cbSerialization);
                            Marshal.ZeroFreeCoTaskMemUnicode(protectedPwd);

                            Log.Write("After KerbInteractiveUnlockLogonPack");

                            if (NativeMethods.SUCCESS == nativeResult)
                            {
                                uint authPackage;
                                // Remote credentials are labelled with the Kerberos package, as
                                // the unlock branch does.
                                nativeResult = Common.RetrieveKerberosAuthPackage(out authPackage);

                                if (NativeMethods.SUCCESS == nativeResult)
                                {
                                    pcpcs.ulAuthenticationPackage = authPackage;
                                    pcpcs.clsidCredentialProvider = Guid.Parse(Constants.CredentialProviderUID);
                                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                                    ppszOptionalStatusText = string.Empty;
                                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;

                                    // The MFA check runs only after packing succeeds, using the
                                    // user name the remote side supplied. On failure E_FAIL is
                                    // returned, even though pcpcs already holds a packed buffer.
                                    if (runMfaAuthentication(remoteUsername, usageScenario))
                                    {
                                        return NativeMethods.S_OK;
                                    }
                                    else
                                    {
                                        ppszOptionalStatusText = "Failed to pack credentials";
                                        pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                                        return NativeMethods.E_FAIL;
                                    }
                                }
                            }
                        }

                        // Reached when init, pack or the package lookup does not return SUCCESS.
                        ppszOptionalStatusText = "Failed to pack credentials";
                        pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                        return NativeMethods.E_FAIL;
                    } catch (Exception e)
                    {
                        Log.Write(String.Format("exception while remote CPU_LOGON: {0}", e));
                        ppszOptionalStatusText = "Failed to pack credentials";
                        pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                        return NativeMethods.E_FAIL;
                    }
                }
                if (retVal == false)
                {
                    ppszOptionalStatusText = "";
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                    return NativeMethods.E_FAIL;
                }

                // Starts as an empty SecureString so the 6.2/6.3 paths can append the name into
                // it. On other versions TryGetValue replaces it, and a missing field 2 leaves it
                // null.
                SecureString username = new SecureString();
                SecureString password;

                // get password
                fields.TryGetValue(3, out password);

                if (IsWin2012())
                {
                    // Example: "bob:pa:ss" splits at the first colon into user "bob" and password
                    // "pa:ss". With no colon, or an empty side, username stays empty, and the
                    // check at 565 then rejects the submit.
                    if (is_user_empty)
                    {
                        // user and password are in the password field.
                        string unlockString = password.ToNormalString();
                        // Locate the separator between user name and password.
                        int i = unlockString.IndexOf(':');
                        if (i != -1)
                        {
                            var _username = unlockString.Substring(0, i);
                            var _password = unlockString.Substring(i + 1);

                            if (_username.Length > 0 && _password.Length > 0)
                            {
                                var _unStr = _username.ToCharArray();
                                for (int c = 0; c < _unStr.Length; ++c)
                                {
                                    username.AppendChar(_unStr[c]);
                                }

                                // A new SecureString is created so the password holds only the
                                // part after the colon; the stored field 3 value is left as typed.
                                password = new SecureString();
                                var _psStr = _password.ToCharArray();
                                for (int c = 0; c < _psStr.Length; ++c)
                                {
                                    password.AppendChar(_psStr[c]);
                                }
                            }
                        }
                    }
                    else
                    {
                        // With no combined input, the name comes from the machine's sessions.
                        // NetWkstaGetInfo level 100 gives the computer name, WTSOpenServer opens
                        // it, and each session whose user name is non-empty and that
                        // IsUserLoggedOn reports as active has its name appended to username.
                        IntPtr pPointer;
                        PInvoke.NetWkstaGetInfo(null, 100, out pPointer);
                        PInvoke.WKSTA_INFO_100 wkSTA_INFO_100 = (PInvoke.WKSTA_INFO_100)Marshal.PtrToStructure(pPointer, typeof(PInvoke.WKSTA_INFO_100));
                        IntPtr serverPtr = PInvoke.WTSOpenServer(wkSTA_INFO_100.computer_name);

                        List<uint> sessionIds = GetSessionIDs(serverPtr);

                        foreach (uint id in sessionIds)
                        {
                            // GetUserName returns the name trimmed and upper-cased, and
                            // IsUserLoggedOn compares it without regard to case.
                            string name = GetUserName(id, serverPtr);

                            if (name.Trim().Length > 0 && IsUserLoggedOn(serverPtr, name))
                            {
                                var _unStr = name.ToCharArray();
                                for (int c = 0; c < _unStr.Length; ++c)
                                {
                                    username.AppendChar(_unStr[c]);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // On other versions the username is simply what was typed in field 2.
                    fields.TryGetValue(2, out username);
                }

                // Catches fields that were never typed, empty typed values, and a failed combined
                // parse, and returns E_INVALIDARG with a status text.
                if (username == null || username.Length == 0 || password == null || password.Length == 0)
                {
                    Log.Write("Invalid Credentials. Please try again.");
                    ppszOptionalStatusText = "Invalid Credentials";
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                    return NativeMethods.E_INVALIDARG;
                }

                Log.Write("Parsing username from input");

                if (this.usageScenario.Equals(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON))
                {
                    Log.Write(string.Format("Usage Scenario : {0}", this.usageScenario));

                    try
                    {
                        // Save Old password
                        this.oldPassword = password.Copy();

                        // Pack credentials inside KERB_INTERACTIVE_UNLOCK_LOGON
                        int size = 0;

                        // processUsernameWithDomain adds a domain prefix when the input has
                        // neither "\" nor "@", so CredPackAuthenticationBuffer gets a qualified
                        // name.
                        IntPtr unsafeUsernameWithDomainPtr = Marshal.SecureStringToCoTaskMemUnicode(processUsernameWithDomain(username));
                        IntPtr unsafePasswordPtr = Marshal.SecureStringToCoTaskMemUnicode(password);
                        // Two-call size probe: the first call, with a zero-byte buffer, is
                        // expected to fail and write the needed size into size, and the retry at
                        // 597 packs into a buffer of that size.
                        IntPtr outCredBuffer = Marshal.AllocCoTaskMem(0);


                        if (PInvoke.CredPackAuthenticationBuffer(0, unsafeUsernameWithDomainPtr, unsafePasswordPtr, outCredBuffer, ref size) == false)
                        {
                            Marshal.FreeCoTaskMem(outCredBuffer);
                            outCredBuffer = Marshal.AllocCoTaskMem(size);

                            bool packed = PInvoke.CredPackAuthenticationBuffer(0, unsafeUsernameWithDomainPtr, unsafePasswordPtr, outCredBuffer, ref size);
                            // The plaintext name and password copies are zeroed and freed right
                            // after the second pack attempt, whether or not it succeeded.
                            Marshal.ZeroFreeCoTaskMemUnicode(unsafeUsernameWithDomainPtr);
                            Marshal.ZeroFreeCoTaskMemUnicode(unsafePasswordPtr);

                            if (packed)
                            {
                                ppszOptionalStatusText = string.Empty;
                                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;

                                pcpcs.clsidCredentialProvider = Guid.Parse(Constants.CredentialProviderUID);
                                // The packed buffer is handed to the caller through pcpcs and is
                                // not freed here.
                                pcpcs.rgbSerialization = outCredBuffer;
                                pcpcs.cbSerialization = (uint)size;

                                uint authPackage;
                                // The logon branch labels its credential with the Negotiate
                                // package, while unlock and remote use Kerberos.
                                Common.RetrieveNegotiateAuthPackage(out authPackage);
                                pcpcs.ulAuthenticationPackage = authPackage;

                                // MFA gets the bare account name: "CORP\bob" becomes "bob", and
                                // input without a backslash passes through unchanged.
                                SecureString usernameAfterProcessing = this.getUsernameFromInput(username);
                                retVal = runMfaAuthentication(usernameAfterProcessing.ToNormalString(), this.usageScenario);
                                
                               

                                if (retVal)
                                {
                                    return NativeMethods.S_OK;
                                }
                                else
                                {
                                    ppszOptionalStatusText = "Failed to pack credentials";
                                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                                    return NativeMethods.E_FAIL;
                                }
                            }
                            else
                            {
                                ppszOptionalStatusText = "Failed to pack credentials";
                                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                                return NativeMethods.E_FAIL;
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        Log.Write(String.Format("exception while CPU_LOGON: {0}", e));
                        ppszOptionalStatusText = "Failed to pack credentials";
                        pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                        return NativeMethods.E_FAIL;
                    }
                }
                else if (this.usageScenario.Equals(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION))
                {
                    Log.Write(string.Format("Usage Scenario : {0}", this.usageScenario));
                    try
                    {
                        // Get Domain name
                        string domainName = getDomain(username);
                        Log.Write("Domain : " + domainName);

                        // On Windows StringToHGlobalAuto produces UTF-16, the encoding the
                        // unlock-logon init reads.
                        IntPtr unsafeDomainPtr = Marshal.StringToHGlobalAuto(domainName);
                        SecureString usernameAfterProcessing = this.getUsernameFromInput(username);
                        IntPtr unsafeUsername = Marshal.SecureStringToGlobalAllocUnicode(usernameAfterProcessing);
                        IntPtr unsafePassword = Marshal.SecureStringToGlobalAllocUnicode(password);
                        IntPtr protectedPassword = IntPtr.Zero;

                        // Save Old password
                        this.oldPassword = password.Copy();

                        // The scenario is fixed to unlock here, not taken from usageScenario.
                        nativeResult  = PInvoke.ProtectIfNecessaryAndCopyPassword(unsafePassword, _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION, ref protectedPassword);

                        // Pack credentials inside KERB_INTERACTIVE_UNLOCK_LOGON
                        PInvoke.KERB_INTERACTIVE_UNLOCK_LOGON kiul = new PInvoke.KERB_INTERACTIVE_UNLOCK_LOGON();
                        Log.Write("Before KerbInteractiveUnlockLogonInit");
                        nativeResult = PInvoke.KerbInteractiveUnlockLogonInit(unsafeDomainPtr, unsafeUsername, protectedPassword, _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION, ref kiul);

                        if (NativeMethods.SUCCESS == nativeResult)
                        {
                           
                            nativeResult = PInvoke.KerbInteractiveUnlockLogonPack(kiul,
                                ref pcpcs.rgbSerialization,
                                ref pcpcs.cbSerialization);
                            // All four native copies are released after packing, the two plaintext
                            // ones by zeroing.
                            Marshal.FreeHGlobal(unsafeDomainPtr);
                            Marshal.ZeroFreeGlobalAllocUnicode(unsafeUsername);
                            Marshal.ZeroFreeGlobalAllocUnicode(unsafePassword);
                            Marshal.ZeroFreeCoTaskMemUnicode(protectedPassword);

                            Log.Write("After KerbInteractiveUnlockLogonPack");

                            if (NativeMethods.SUCCESS == nativeResult)
                            {
                                uint authPackage;
                                nativeResult = Common.RetrieveKerberosAuthPackage(out authPackage);

                                if (NativeMethods.SUCCESS == nativeResult)
                                {
                                    pcpcs.ulAuthenticationPackage = authPackage;
                                    pcpcs.clsidCredentialProvider = Guid.Parse(Constants.CredentialProviderUID);
                                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                                    ppszOptionalStatusText = string.Empty;
                                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;

                                    // MFA runs on the user name without its domain, and E_FAIL is
                                    // returned if it does not pass.
                                    if (runMfaAuthentication(usernameAfterProcessing.ToNormalString(), this.usageScenario))
                                    {
                                        Log.Write("MFA success");
                                        return NativeMethods.S_OK;
                                    }
                                    else
                                    {
                                        ppszOptionalStatusText = "Failed to pack credentials";
                                        pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                                        return NativeMethods.E_FAIL;
                                    }
                                }
                            }
                        }

                        // Reached when init, pack or the Kerberos package lookup does not return
                        // SUCCESS.
                        ppszOptionalStatusText = "Failed to pack credentials";
                        pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                        return NativeMethods.E_FAIL;
                    }
                    catch (Exception e)
                    {
                        Log.Write(String.Format("exception while CPU_UNLOCK: {0}", e));
                        ppszOptionalStatusText = "Failed to pack credentials";
                        pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                        return NativeMethods.E_FAIL;
                    }
                }
                else if (this.usageScenario.Equals(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD))
                {
                    Log.Write(string.Format("Inside GetSerialization -> Usage Scenario : CPUS_CHANGE_PASSWORD"));
                    try
                    {
                        // Taken from the typed name before the backslash, or looked up when there
                        // is none, and passed as the domain to NetUserChangePassword.
                        string domain = getDomain(username);
                        SecureString usernameAfterProcessing = this.getUsernameFromInput(username);
                        retVal = runMfaAuthentication(usernameAfterProcessing.ToNormalString(), this.usageScenario);

                        if (retVal)
                        {
                            Log.Write("runMfaAuthentication success");

                            var res = -1;
                            // A null oldPassword means the tile was built for change password:
                            // field 3 is the old password, and fields 5 and 6 are the new one
                            // typed twice. Otherwise ReportResult switched the tile, oldPassword
                            // holds the password from the failed attempt, and field 3 holds the
                            // new one.
                            if (this.oldPassword == null)
                            {
                                SecureString newPassword1;
                                SecureString newPassword2;
                                fields.TryGetValue(5, out newPassword1);
                                fields.TryGetValue(6, out newPassword2);

                                // The values are compared as plain strings, case-sensitive.
                                // Example: "Pass1" and "pass1" do not match, so E_FAIL is returned
                                // before any network call.
                                if (newPassword1.ToNormalString() != newPassword2.ToNormalString())
                                {
                                    ppszOptionalStatusText = "Failed to pack credentials";
                                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                                    return NativeMethods.E_FAIL;
                                }
                                // NetUserChangePassword returns 0 on success and an error code
                                // otherwise, which the check below logs and shows.
                                res = PInvoke.NetUserChangePassword(domain, usernameAfterProcessing.ToNormalString(),
                                    password.ToNormalString(), newPassword1.ToNormalString());
                            }
                            else
                            {
                                res = PInvoke.NetUserChangePassword(domain, usernameAfterProcessing.ToNormalString(),
                                    this.oldPassword.ToNormalString(), password.ToNormalString());
                            }

                            // The user sees the numeric code and its text in a message box before
                            // the tile reports failure.
                            if (res != 0)
                            {
                                Log.Write(String.Format("Password change failed for user {0} with error {1}\n{2}",
                                    usernameAfterProcessing.ToNormalString(), res, PInvoke.LastError(res)));

                                MessageBox.Show(String.Format("Error({0}) - {1}", res, PInvoke.LastError(res)), "Error");
                                ppszOptionalStatusText = "Failed to pack credentials";
                                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                                return NativeMethods.E_FAIL;
                            }
                            Log.Write("password change success");

                            // The saved old password is wiped after a successful change, so the
                            // next change request reads its old password from field 3.
                            if (this.oldPassword != null)
                                this.oldPassword.Clear();

                            uint authPackage;
                            // The package is looked up only to fill in pcpcs. If the lookup fails,
                            // control reaches the E_FAIL at 808, even though the password was
                            // changed.
                            nativeResult = Common.RetrieveNegotiateAuthPackage(out authPackage);
                            if (nativeResult == NativeMethods.SUCCESS)
                            {
                                Log.Write("RetrieveNegotiateAuthPackage success");
                                pcpcs.clsidCredentialProvider = Guid.Parse(Constants.CredentialProviderUID);
                                pcpcs.ulAuthenticationPackage = authPackage;
                                pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_FINISHED;
                                ppszOptionalStatusText = string.Empty;
                                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;

                                Log.Write(string.Format("Setting usage scenario back to {0}", this.prevUsageScenario));
                                System.Windows.MessageBox.Show("Password succesfully reset. Please login with your new credentials.");
                                // The scenario goes back to the one saved in ReportResult, or to
                                // the one the tile was created for, so the next submit signs in
                                // with the new password. The password is changed already, so no
                                // credential is returned in this branch.
                                this.usageScenario = this.prevUsageScenario;

                                return NativeMethods.S_OK;
                            } else
                            {
                                // Falls through to the generic failure below.
                                Log.Write("RetrieveNegotiateAuthPackage fail");
                            }
                        }
                        else
                        {
                            ppszOptionalStatusText = "Failed to pack credentials";
                            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                            return NativeMethods.E_FAIL;
                        }

                        ppszOptionalStatusText = "Failed to pack credentials";
                        pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                        return NativeMethods.E_FAIL;
                    }
                    catch (Exception e)
                    {
                        Log.Write(String.Format("exception: {0}", e));
                        ppszOptionalStatusText = "Failed to pack credentials";
                        pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                        return NativeMethods.E_FAIL;
                    }
                }

            }
            catch (Exception e)
            {
                // Any exception outside the per-branch handlers reports "not finished", so the
                // logon UI stays on the tile with an error.
                Log.Write(String.Format("Exception {0}", e));
                pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
                ppszOptionalStatusText = "Failed to pack credentials";
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                return NativeMethods.E_FAIL;
            }

            // Default behaviour
            pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
            pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
            ppszOptionalStatusText = string.Empty;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;


            return nativeResult;
        }

        /// <summary>
        /// Reads the user name of one session as an ANSI string, then trims and upper-cases it.
        /// Example: " bob " gives "BOB". The WTS buffer is freed in finally, even when the read
        /// throws.
        /// </summary>
        public static string GetUserName(uint sessionId, IntPtr server)
        {
            IntPtr buffer = IntPtr.Zero;
            uint strLen = 0;
            string userName = string.Empty;

            try
            {
                PInvoke.WTSQuerySessionInformation(server, sessionId, PInvoke.WTS_INFO_CLASS.WTSUserName, out buffer, out strLen);
                userName = Marshal.PtrToStringAnsi(buffer).ToUpper().Trim();
            }
            finally
            {
                PInvoke.WTSFreeMemory(buffer);
            }

            return userName;
        }

        /// <summary>
        /// Returns true only if some session on the server has the same user name, compared without
        /// regard to case, and is in the active state. A blank name returns false without
        /// enumerating.
        /// </summary>
        public static bool IsUserLoggedOn(IntPtr server, string queryUserName)
        {
            IntPtr buf = IntPtr.Zero;
            int count = 0;
            bool retn = false;
            if (queryUserName.Trim().Length == 0)
            {
                return retn;
            }

            try
            {
                // Reserved is 0 and version is 1, as WTSEnumerateSessions expects; a zero result
                // means enumeration failed and the loop is skipped.
                int result = PInvoke.WTSEnumerateSessions(server, 0, 1, ref buf, ref count);

                int dataSize = Marshal.SizeOf(typeof(PInvoke.WTS_SESSION_INFO));
                // The sessions form a contiguous array: each step advances the address by the
                // marshalled size of one WTS_SESSION_INFO.
                long currentSession = (long)buf;

                if (result != 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        IntPtr buffer2 = IntPtr.Zero;
                        uint bytes = 0;
                        PInvoke.WTS_SESSION_INFO si = (PInvoke.WTS_SESSION_INFO)Marshal.PtrToStructure((System.IntPtr)currentSession, typeof(PInvoke.WTS_SESSION_INFO));
                        currentSession += dataSize;

                        try
                        {
                            string userName = string.Empty;

                            // If the query fails, userName stays empty and cannot match the
                            // non-blank query name.
                            if (PInvoke.WTSQuerySessionInformation(server, si.SessionID, PInvoke.WTS_INFO_CLASS.WTSUserName, out buffer2, out bytes))
                            {
                                userName = Marshal.PtrToStringAnsi(buffer2).Trim();
                            }

                            // Disconnected or idle sessions with the same name do not count; only
                            // the active state does.
                            if (userName.Equals(queryUserName, StringComparison.OrdinalIgnoreCase) && si.State.Equals(PInvoke.WTS_CONNECTSTATE_CLASS.WTSActive))
                            {
                                retn = true;
                                break;
                            }
                        }
                        finally
                        {
                            // Each per-session buffer is freed before moving to the next session,
                            // including when the loop breaks on a match.
                            PInvoke.WTSFreeMemory(buffer2);
                        }
                    }
                }
            }
            finally
            {
                PInvoke.WTSFreeMemory(buf);
            }

            return retn;
        }

        /// <summary>
        /// Collects every session ID on the server by walking the array that WTSEnumerateSessions
        /// returns. On failure it returns an empty list, and the buffer is freed only when
        /// enumeration succeeded.
        /// </summary>
        public static List<uint> GetSessionIDs(IntPtr server)
        {
            List<uint> sessionIds = new List<uint>();
            IntPtr serverSessionPointer = IntPtr.Zero;
            int sessionCount = 0;

            int result = PInvoke.WTSEnumerateSessions(server, 0, 1, ref serverSessionPointer, ref sessionCount);

            int dataSize = Marshal.SizeOf(typeof(PInvoke.WTS_SESSION_INFO));
            long currentSession = (long)serverSessionPointer;

            if (result != 0)
            {
                for (int i = 0; i < sessionCount; i++)
                {
                    PInvoke.WTS_SESSION_INFO si = (PInvoke.WTS_SESSION_INFO)Marshal.PtrToStructure((System.IntPtr)currentSession, typeof(PInvoke.WTS_SESSION_INFO));
                    currentSession += dataSize;
                    sessionIds.Add(si.SessionID);
                }

                PInvoke.WTSFreeMemory(serverSessionPointer);
            }

            return sessionIds;
        }

        /// <summary>
        /// The logon UI calls this with the NTSTATUS of the last attempt. "Password must change"
        /// saves the scenario, switches to change password, and empties field 3 so the user types
        /// the new password there. Success wipes oldPassword. Any other status leaves the state as
        /// it was.
        /// </summary>
        public int ReportResult(int ntsStatus, int ntsSubstatus, out string optionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON optionalStatusIcon)
        {
            Log.Write(string.Format("ReportResult {0} {1}", ntsStatus, ntsSubstatus));
            Log.LogMethodCall();

            optionalStatusText = string.Empty;
            optionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;

            if (ntsStatus == NativeMethods.STATUS_PASSWORD_MUST_CHANGE)
            {
                this.prevUsageScenario = this.usageScenario;
                this.usageScenario = _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD;
                // Clearing field 3 matches SetSelected's prompt: in this mode the password box
                // takes the new password, and oldPassword holds the old one.
                credentialProviderCredentialEvents.SetFieldString(this, 3, "");
            }
            else if (ntsStatus == NativeMethods.SUCCESS)
            {
                oldPassword?.Clear();
            }

            return NativeMethods.S_OK;
        }

        /// <summary>
        /// Copies the secret into a BSTR, builds a managed string from it, and frees the BSTR in
        /// finally, so the unmanaged copy does not outlive the call.
        /// </summary>
        private static string SecureStringToString(SecureString value)
        {
            IntPtr valuePtr = Marshal.SecureStringToBSTR(value);
            try
            {
                return Marshal.PtrToStringBSTR(valuePtr);
            }
            finally
            {
                Marshal.FreeBSTR(valuePtr);
            }
        }

        /// <summary>
        /// Returns a predicate for one field ID and a set of allowed types. Example: ID 4 with the
        /// text types matches nothing, because descriptor 4 is a submit button.
        /// </summary>
        private Func<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR, bool> FieldSearchFunctionGenerator(uint dwFieldID,
            params _CREDENTIAL_PROVIDER_FIELD_TYPE[] allowedFieldTypes)
        {
           return (_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR x) => x.dwFieldID == dwFieldID &&
                                                                     allowedFieldTypes.Contains(x.cpft);
        }

        /// <summary>
        /// Every success path in GetSerialization depends on this result; it passes the bare user
        /// name and the current scenario to MfaClient's shared instance.
        /// </summary>
        private bool runMfaAuthentication(string username, _CREDENTIAL_PROVIDER_USAGE_SCENARIO usageScenario)
        {
            return MfaClient.getInstance().runLorvetecMfaAuthentication(username, usageScenario);
        }

        /// <summary>
        /// Reads the logon domain of the current user with NetWkstaUserGetInfo level 1 and frees
        /// the buffer. It returns "" when the call fails.
        /// </summary>
        public static string GetDefaultDomain()
        {
            Log.Write("Retrieve the default domain for the currently logged in user");

            //Retrieve the local domain
            IntPtr PtrInfo;
            string domain = "";

            if (PInvoke.NetWkstaUserGetInfo(null, 1, out PtrInfo) == 0)
            {
                PInvoke.WKSTA_USER_INFO_1 Info = (PInvoke.WKSTA_USER_INFO_1)Marshal.PtrToStructure(PtrInfo,
                typeof(PInvoke.WKSTA_USER_INFO_1));

                domain = Info.wkui1_logon_domain;
                PInvoke.NetApiBufferFree(PtrInfo);
            }

            Log.Write("The name of the domain currently logged into is:  " + domain);
            return domain;
        }

        private SecureString processUsernameWithDomain(SecureString username)
        {
            string usernameNormalString = username.ToNormalString();

            // Input without a backslash or an "@" gets the looked-up domain prefixed, giving
            // "<domain>\bob"; "bob@corp" is kept as it is. If the lookup returns "", the input is
            // used alone.
            if (usernameNormalString.Contains("\\") || usernameNormalString.Contains("@"))
            {
                // domain + username is already provided by the user as input (ex: The predominant format is DomainName\UserName or UserName@DomainName.
                // Ref - https://msdn.microsoft.com/en-us/library/windows/desktop/bb736357(v=vs.85).aspx
                string[] splitNormalString = usernameNormalString.Split('\\');

                // CredSSP case, remote logins only (@ - https://docs.microsoft.com/en-us/windows/desktop/api/winbase/nf-winbase-getcomputernamea)
                // We will process username and domain as DomainName of the for Machine_Name\UserName by parsing out the dot
                if (splitNormalString[0] == ".")
                {
                    // Example: ".\bob" splits into "." and "bob", and the machine name takes the
                    // dot's place, giving "<machine>\bob".
                    StringBuilder domAndUsr = new StringBuilder();
                    domAndUsr.Append(Environment.MachineName);
                    domAndUsr.Append('\\');
                    domAndUsr.Append(splitNormalString[1]);
                    Log.Write("Local user and domain: " + domAndUsr.ToString());

                    SecureString resSecureDomainUsernameString = new SecureString();

                    foreach (char c in domAndUsr.ToString())
                    {
                        resSecureDomainUsernameString.AppendChar(c);
                    }

                    return resSecureDomainUsernameString;
                }
                else
                {
                    // Qualified input such as "CORP\bob" or "bob@corp" is returned as the same
                    // SecureString, not a copy.
                    return username;
                }
            }

            // Passing null skips the input parsing in getDomain and goes straight to the system
            // lookup.
            string domain = getDomain(null);
            SecureString resSecureDomainUsername = new SecureString();
            if (!String.IsNullOrEmpty(domain))
            {
                foreach (char c in domain)
                {
                    resSecureDomainUsername.AppendChar(c);
                }

                resSecureDomainUsername.AppendChar('\\');
            }

            foreach (char c in username.ToNormalString())
            {
                resSecureDomainUsername.AppendChar(c);
            }

            return resSecureDomainUsername;
        }

        /// <summary>
        /// Returns the text before the first backslash when the input has one. Otherwise it returns
        /// the machine's DNS domain, or the computer name if that is empty, or "" if both lookups
        /// fail. Input in the "bob@corp" form also goes to the lookup.
        /// </summary>
        private string getDomain(SecureString usernameWithDomain)
        {
            if (usernameWithDomain != null)
            {
                string usernameWithDomainNormalString = usernameWithDomain.ToNormalString();

                if (usernameWithDomainNormalString.Contains("\\"))
                {
                    string domain = usernameWithDomainNormalString.Split('\\')[0];
                    Log.Write("getDomain parsing user input for domain with input: " + usernameWithDomainNormalString
                        + " and result: " + domain);
                    return domain;
                }
            }

            var lookedUpDomain = "";

            // nSize is in characters and matches the builder's capacity of 260; if the call fails,
            // lookedUpDomain stays "".
            StringBuilder sb = new StringBuilder(260);
            uint nSize = 260;
            if (PInvoke.GetComputerNameEx(PInvoke.COMPUTER_NAME_FORMAT.ComputerNameDnsDomain, sb, ref nSize))
            {
                lookedUpDomain = sb.ToString();
                Log.Write("GetComputerNameEx with DnsDomain: " + lookedUpDomain);
            }

            IntPtr bufPtr;
            var wkiResult = PInvoke.NetWkstaGetInfo(null, 100, out bufPtr);
            if (wkiResult == 0)
            {
                PInvoke.WKSTA_INFO_100 wkSTA_INFO_100 = (PInvoke.WKSTA_INFO_100)Marshal.PtrToStructure(bufPtr, typeof(PInvoke.WKSTA_INFO_100));
                // The computer name is used only when no DNS domain was found, so on a workgroup
                // machine "bob" ends up as "<computer>\bob".
                if (!string.IsNullOrEmpty(wkSTA_INFO_100.computer_name) && string.IsNullOrEmpty(lookedUpDomain))
                {
                    lookedUpDomain = wkSTA_INFO_100.computer_name;
                }
                PInvoke.NetApiBufferFree(bufPtr);
                Log.Write("wksta_info local system lookup: " + lookedUpDomain);
            }

            Log.Write("getDomain by lookup: " + lookedUpDomain);

            // This value is only logged; lookedUpDomain is what is returned.
            var ipDomainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            Log.Write("getDomain by IPGlobalProperties lookup: " + ipDomainName);

            return lookedUpDomain;
        }

        private SecureString getUsernameFromInput(SecureString username)
        {
            // Example: "CORP\bob" gives "bob", and "a\b\c" gives "b", because only the second
            // piece of the split is kept.
            string usernamenormalString = username.ToNormalString();

            if (usernamenormalString.Contains("\\"))
            {
                string user = usernamenormalString.Split('\\')[1];
                Log.Write("getUsernameFromInput parsing user input for username: " + usernamenormalString + " " + user);

                SecureString resUsername = new SecureString();
                foreach (char c in user)
                {
                    resUsername.AppendChar(c);
                }

                return resUsername;
            }

            // Input without a backslash, including "bob@corp", is returned as the same instance.
            return username;
        }

        /// <summary>
        /// Compares the major and minor numbers reported by Environment.OSVersion; 6.2 and 6.3
        /// count as a match, and anything else does not.
        /// </summary>
        private static bool IsWin2012()
        {
            System.Version version = System.Environment.OSVersion.Version;
            if (version.Major == 6 && version.Minor == 2)
            {
                Log.Write("This is windows 2012 R1");
                return true;
            } else if (version.Major == 6 && version.Minor == 3)
            {
                Log.Write("This is windows 2012 R2");
                return true;
            } else
            {
                return false;
            }
        }
    }
}
