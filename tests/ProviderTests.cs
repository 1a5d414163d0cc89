/*
 * Drives WindowsCredentialProvider and its tile through the COM interfaces in the order LogonUI
 * would. Each test sets a usage scenario, lists the field descriptors and fetches the single tile
 * to query its fields, then feeds it a remote serialization, a user name to qualify or a logon
 * result. The helpers assert S_OK at each step, so a failing call stops the test where it happens.
 * Private members of the tile are reached by reflection where no interface method exposes them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using CredProvider.NET.Interop2;
using Xunit;

namespace SydeRio.Tests
{
    /// <summary>
    /// The provider and its tile driven as LogonUI drives them.
    /// </summary>
    public class ProviderTests
    {
        private static WindowsCredentialProvider Provider(_CREDENTIAL_PROVIDER_USAGE_SCENARIO scenario)
        {
            var provider = new WindowsCredentialProvider();
            // The scenario has to be set first, because the field layout the tests assert differs
            // between logon and change password.
            Assert.Equal(NativeMethods.S_OK, provider.SetUsageScenario(scenario, 0));
            return provider;
        }

        private static List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR> Descriptors(ICredentialProvider provider)
        {
            Assert.Equal(NativeMethods.S_OK, provider.GetFieldDescriptorCount(out uint count));
            var descriptors = new List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>();
            for (uint i = 0; i < count; i++)
            {
                // Each descriptor is CoTaskMem memory that the caller owns, so it is copied into a
                // managed struct and then freed. PtrToStructure copies the label into a managed
                // string on the way.
                Assert.Equal(NativeMethods.S_OK, provider.GetFieldDescriptorAt(i, out IntPtr memory));
                descriptors.Add(Marshal.PtrToStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(memory));
                Marshal.FreeCoTaskMem(memory);
            }
            // The index equal to the count, one past the last, must be refused with E_INVALIDARG.
            Assert.Equal(NativeMethods.E_INVALIDARG, provider.GetFieldDescriptorAt(count, out _));
            return descriptors;
        }

        private static ICredentialProviderCredential Tile(ICredentialProvider provider)
        {
            Assert.Equal(NativeMethods.S_OK, provider.GetCredentialAt(0, out ICredentialProviderCredential tile));
            return tile;
        }

        [Fact]
        public void LogonTileShowsUserPasswordAndSubmitFields()
        {
            var provider = Provider(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON);

            Assert.Equal(
                new[] { "0 CPFT_TILE_IMAGE Icon", "1 CPFT_SMALL_TEXT Lorvetec MFA", "2 CPFT_EDIT_TEXT Username", "3 CPFT_PASSWORD_TEXT Password", "4 CPFT_SUBMIT_BUTTON Login" },
                Descriptors(provider).Select(d => $"{d.dwFieldID} {d.cpft} {d.pszLabel}"));

            Assert.Equal(NativeMethods.S_OK, provider.GetCredentialCount(out uint count, out uint defaultTile, out int autoLogon));
            // There is one tile, it is the default, and there is no automatic logon when no
            // serialization was given.
            Assert.Equal(new[] { 1u, 0u, 0u }, new[] { count, defaultTile, (uint)autoLogon });
            var tile = Tile(provider);
            Assert.Same(tile, Tile(provider));
            // Only index 0 exists, since the count is 1.
            Assert.Equal(NativeMethods.E_INVALIDARG, provider.GetCredentialAt(1, out _));

            // The user field takes the focus on the selected tile; the others show on both.
            tile.GetFieldState(2, out var userState, out var userInteractive);
            tile.GetFieldState(3, out var passwordState, out var passwordInteractive);
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE, userState);
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED, userInteractive);
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH, passwordState);
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE, passwordInteractive);

            // Text fields give their label, input fields start empty, and the others have no text.
            Assert.Equal(NativeMethods.S_OK, tile.GetStringValue(1, out string title));
            Assert.Equal("Lorvetec MFA", title);
            Assert.Equal(NativeMethods.S_OK, tile.GetStringValue(2, out string user));
            Assert.Null(user);
            Assert.Equal(NativeMethods.S_OK, tile.GetStringValue(3, out string password));
            Assert.Null(password);
            // Field 4 is the submit button, which has no string value.
            Assert.Equal(NativeMethods.E_NOTIMPL, tile.GetStringValue(4, out _));

            Assert.Equal(NativeMethods.S_OK, tile.GetSubmitButtonValue(4, out uint adjacentTo));
            // In the logon layout the button sits beside field 3, the password box.
            Assert.Equal(3u, adjacentTo);
            Assert.Equal(NativeMethods.E_NOTIMPL, tile.GetSubmitButtonValue(3, out _));
        }

        [Fact]
        public void ChangePasswordTileAsksForOldNewAndConfirmedPassword()
        {
            var provider = Provider(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD);

            // Descriptors are listed by index, not by field id. The submit button, id 4, stays at
            // index 3, and the password field, id 3, moves to index 4 as Old Password, with ids 5
            // and 6 after it, so an index must never be taken for an id.
            Assert.Equal(
                new[] { "0 Icon", "1 Lorvetec MFA", "2 Username", "4 Login", "3 Old Password", "5 New Password", "6 Confirm New Password" },
                Descriptors(provider).Select(d => $"{d.dwFieldID} {d.pszLabel}"));

            var tile = Tile(provider);
            Assert.Equal(NativeMethods.S_OK, tile.GetStringValue(5, out string newPassword));
            Assert.Null(newPassword);
            Assert.Equal(NativeMethods.S_OK, tile.GetSubmitButtonValue(4, out uint adjacentTo));
            // In this layout the button moves beside the last field, 6, Confirm New Password.
            Assert.Equal(6u, adjacentTo);
        }

        [Fact]
        public void OnlyLogonUnlockAndChangePasswordAreOffered()
        {
            var provider = new WindowsCredentialProvider();
            Assert.Equal(NativeMethods.S_OK, provider.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION, 0));
            Assert.Equal(NativeMethods.E_NOTIMPL, provider.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI, 0));
            Assert.Equal(NativeMethods.E_NOTIMPL, provider.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_PLAP, 0));
        }

        [Fact]
        public void TileImageIsTheEmbeddedBitmap()
        {
            var tile = Tile(Provider(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON));

            Assert.Equal(NativeMethods.S_OK, tile.GetBitmapValue(0, out IntPtr hbitmap));
            Assert.NotEqual(IntPtr.Zero, hbitmap);
            // FromHbitmap copies the GDI bitmap into a managed Image, whose size is then checked.
            using (var image = Image.FromHbitmap(hbitmap))
            {
                Assert.Equal(new Size(128, 128), image.Size);
            }
        }

        [Fact]
        public void RemoteSerializationGivesAnAutoLogonTileWithItsCredentials()
        {
            var provider = Provider(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON);
            var serialization = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
            var kiul = new PInvoke.KERB_INTERACTIVE_UNLOCK_LOGON();
            PInvoke.KerbInteractiveUnlockLogonInit(Marshal.StringToCoTaskMemUni("CORP"), Marshal.StringToCoTaskMemUni("erin"),
                Marshal.StringToCoTaskMemUni("s3cret!"), _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, ref kiul);
            // The pack helper allocates rgbSerialization and writes cbSerialization straight into
            // the struct that goes to the provider.
            PInvoke.KerbInteractiveUnlockLogonPack(kiul, ref serialization.rgbSerialization, ref serialization.cbSerialization);

            Assert.Equal(NativeMethods.S_OK, provider.SetSerialization(ref serialization));
            // The blob is freed right after SetSerialization, so the provider must copy the
            // domain, user and password during that call for the reads below to hold.
            Marshal.FreeCoTaskMem(serialization.rgbSerialization);

            provider.GetCredentialCount(out uint count, out uint defaultTile, out int autoLogon);
            // Once it holds credentials, the tile is the default and logs on automatically.
            Assert.Equal(new[] { 1u, 0u, 1u }, new[] { count, defaultTile, (uint)autoLogon });
            var tile = Tile(provider);
            // Reads the tile's private domPtr, userPtr and passPtr fields as UTF-16 strings.
            string Remote(string field) => Marshal.PtrToStringUni((IntPtr)typeof(WindowsCredentialProviderTile)
                .GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(tile));
            Assert.Equal(new[] { "CORP", "erin", "s3cret!" }, new[] { Remote("domPtr"), Remote("userPtr"), Remote("passPtr") });
        }

        [Fact]
        public void QualifiedUserNamesGetNoLookedUpDomain()
        {
            var tile = Tile(Provider(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON));
            string Qualified(string typed)
            {
                var input = new System.Security.SecureString();
                // SecureString has no constructor that takes text, so the characters are appended
                // one at a time.
                typed.ToList().ForEach(input.AppendChar);
                var result = (System.Security.SecureString)typeof(WindowsCredentialProviderTile)
                    .GetMethod("processUsernameWithDomain", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(tile, new object[] { input });
                return CryptoUtil.ToNormalString(result);
            }

            // A name holding @ comes back as typed, and .\bob gets this machine's name in place of
            // the dot; neither takes a domain from a lookup.
            Assert.Equal("bob@corp.example", Qualified("bob@corp.example"));
            Assert.Equal(Environment.MachineName + "\\bob", Qualified(".\\bob"));
        }

        /// <summary>
        /// Stands in for LogonUI's events sink and records each SetFieldString as "id:text". A null
        /// text formats as nothing, so "3:" covers both null and empty.
        /// </summary>
        private class RecordingEvents : ICredentialProviderCredentialEvents
        {
            public readonly List<string> Calls = new List<string>();

            /// <summary>
            /// Only SetFieldString is recorded; the other two answer E_NOTIMPL and leave no trace.
            /// </summary>
            public int SetFieldState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_STATE cpfs) => NativeMethods.E_NOTIMPL;

            public int SetFieldInteractiveState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis) => NativeMethods.E_NOTIMPL;

            public int SetFieldString(ICredentialProviderCredential pcpc, uint dwFieldID, string psz)
            {
                Calls.Add($"{dwFieldID}:{psz}");
                return NativeMethods.S_OK;
            }
        }

        [Fact]
        public void PasswordMustChangeSwitchesTheTileToChangePassword()
        {
            var tile = Tile(Provider(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON));
            var events = new RecordingEvents();
            Assert.Equal(NativeMethods.S_OK, tile.Advise(events));

            // Reports STATUS_PASSWORD_MUST_CHANGE as the logon's NTSTATUS, with a substatus of 0.
            Assert.Equal(NativeMethods.S_OK, tile.ReportResult(NativeMethods.STATUS_PASSWORD_MUST_CHANGE, 0, out _, out _));

            // The only host call expected is the one that clears field 3. After it the button sits
            // beside field 6, as in the change-password layout.
            Assert.Equal(new[] { "3:" }, events.Calls);
            tile.GetSubmitButtonValue(4, out uint adjacentTo);
            Assert.Equal(6u, adjacentTo);
        }
    }
}
