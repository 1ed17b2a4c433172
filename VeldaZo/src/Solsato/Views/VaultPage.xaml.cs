/*
 * Code-behind for a Xamarin.Forms page that puts a password vault behind a PIN. The constructor
 * wires tap recognizers on images to handler methods, chains the PIN entries' Completed events,
 * and starts Startup. Startup fills the cloud server picker from Main.userServers and reconciles
 * the SecureStorage backup keys. It then shows either the unlock view or the new-vault view,
 * depending on whether a "vaultkey" entry exists. When the static Main.FromSleep flag is set,
 * OnAppearing hides the vault content and returns to the unlock or create view, then clears the
 * flag.
 */
using VeldaZo.API;
using Solsato.Models;
using VeldaZo.Models;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Refit;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;

namespace Solsato.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VaultPage : ContentPage
    {
        /// <summary>
        /// Read only in Startup, where it decides whether CheckRestoreCloudBackup is called; it
        /// starts true and nothing shown here changes it.
        /// </summary>
        private bool CloudOnline = true;
        private ICloudServerAPI myAPI;
        /// <summary>
        /// One recognizer per image action; the constructor creates each one and attaches it to its
        /// image, and its Tapped handler calls the matching method.
        /// </summary>
        TapGestureRecognizer tapGestureRecognizerAddPassword;
        TapGestureRecognizer tapGestureRecognizerDeletePassword;
        TapGestureRecognizer tapGestureRecognizerFindPassword;
        TapGestureRecognizer tapGestureRecognizerEditPassword;
        TapGestureRecognizer tapGestureRecognizerDeleteGroup;
        TapGestureRecognizer tapGestureRecognizerOpenWeb;
        TapGestureRecognizer tapGestureRecognizerCopyLogin;
        TapGestureRecognizer tapGestureRecognizerCopyPassword;
        TapGestureRecognizer tapGestureRecognizerViewPassword;
        TapGestureRecognizer tapGestureRecognizerCopyNotes;

        /// <summary>
        /// Starts empty; the constructor replaces it with a new list before any handler is wired.
        /// </summary>
        List<VaultPassword> VaultPasswordList;
        VaultPassword SelectedPassword = new VaultPassword();
        List<string> groups;

        public VaultPage()
        {
            InitializeComponent();
            // Clearing the flag here means the first OnAppearing after construction skips its
            // sleep reset and leaves the initial view to Startup.
            VeldaZo.Models.Main.FromSleep = false;

            // The busy indicator shows until Startup settles; Startup's local-only and error paths
            // reveal cmdUnlock, but the cloud-backup path leaves it hidden here.
            unlockBusy.IsVisible = true;
            cmdUnlock.IsVisible = false;

            VaultPasswordList = new List<VaultPassword>();
            tapGestureRecognizerAddPassword = new TapGestureRecognizer();
            tapGestureRecognizerAddPassword.Tapped += (s, e) => {
                AddPassword();
            };
            imgAddPassword.GestureRecognizers.Add(tapGestureRecognizerAddPassword);
            tapGestureRecognizerDeletePassword = new TapGestureRecognizer();
            tapGestureRecognizerDeletePassword.Tapped += (s, e) => {
                DeletePassword();
            };
            imgDeletePassword.GestureRecognizers.Add(tapGestureRecognizerDeletePassword);
            tapGestureRecognizerFindPassword = new TapGestureRecognizer();
            tapGestureRecognizerFindPassword.Tapped += (s, e) => {
                FindPassword();
            };
            imgFindPassword.GestureRecognizers.Add(tapGestureRecognizerFindPassword);
            tapGestureRecognizerEditPassword = new TapGestureRecognizer();
            tapGestureRecognizerEditPassword.Tapped += (s, e) => {
                EditPassword();
            };
            imgEditPassword.GestureRecognizers.Add(tapGestureRecognizerEditPassword);
            tapGestureRecognizerDeleteGroup = new TapGestureRecognizer();
            tapGestureRecognizerDeleteGroup.Tapped += (s, e) => {
                DeleteGroup();
            };
            imgDeleteGroup.GestureRecognizers.Add(tapGestureRecognizerDeleteGroup);
            tapGestureRecognizerOpenWeb = new TapGestureRecognizer();
            tapGestureRecognizerOpenWeb.Tapped += (s, e) => {
                OpenWeb();
            };
            imgOpenWeb.GestureRecognizers.Add(tapGestureRecognizerOpenWeb);
            tapGestureRecognizerCopyLogin = new TapGestureRecognizer();
            tapGestureRecognizerCopyLogin.Tapped += (s, e) => {
                CopyLogin();
            };
            imgCopyLogin.GestureRecognizers.Add(tapGestureRecognizerCopyLogin);
            tapGestureRecognizerCopyPassword = new TapGestureRecognizer();
            tapGestureRecognizerCopyPassword.Tapped += (s, e) => {
                CopyPassword();
            };
            imgCopyPassword.GestureRecognizers.Add(tapGestureRecognizerCopyPassword);
            tapGestureRecognizerViewPassword = new TapGestureRecognizer();
            tapGestureRecognizerViewPassword.Tapped += (s, e) => {
                ViewPassword();
            };
            imgViewPassword.GestureRecognizers.Add(tapGestureRecognizerViewPassword);
            tapGestureRecognizerCopyNotes = new TapGestureRecognizer();
            tapGestureRecognizerCopyNotes.Tapped += (s, e) => {
                CopyNotes();
            };
            imgCopyNotes.GestureRecognizers.Add(tapGestureRecognizerCopyNotes);
            // Enter in the first PIN moves to the confirmation, Enter in the confirmation calls
            // CreateVault, and Enter in the unlock PIN only moves focus to the unlock button.
            userPin.Completed += (s, e) => userPinConfirm.Focus();
            userPinConfirm.Completed += (s, e) => CreateVault();
            userPinUnlock.Completed += (s, e) => cmdUnlock.Focus();

            // Startup is async void, so the constructor does not wait for it; the overlay is
            // hidden at once, and Startup handles its own exceptions.
            Startup();
            overlay.IsVisible = false;
        }

        private async void Startup()
        {
            try
            {
                // Picker entries are server names, so the stored backup server is matched and
                // saved by name.
                picCloudServer.Items.Clear();
                foreach (Server srv in VeldaZo.Models.Main.userServers)
                {
                    picCloudServer.Items.Add(srv.Name);
                }
                if (picCloudServer.Items.Count > 0)
                {
                    // A stored server name is kept only while it is still among the picker's
                    // names. For example, with stored "A" and servers B and C, B is selected, the
                    // stored name is cleared, and backup is switched off.
                    var backupserver = await SecureStorage.GetAsync("vaultbackupserver");
                    if (backupserver != null && backupserver != "")
                    {
                        if (picCloudServer.Items.Contains(backupserver))
                        {
                            picCloudServer.SelectedItem = backupserver;
                        }
                        else
                        {
                            picCloudServer.SelectedItem = picCloudServer.Items[0].Trim();
                            await SecureStorage.SetAsync("vaultbackupserver", "");
                            await SecureStorage.SetAsync("vaultbackup", "0");
                            switchBackupToCloud.IsToggled = false;
                        }
                    }
                    else
                    {
                        // With no stored server name, the first server is selected, but backup is
                        // still forced off.
                        picCloudServer.SelectedItem = picCloudServer.Items[0].Trim();
                        await SecureStorage.SetAsync("vaultbackup", "0");
                        switchBackupToCloud.IsToggled = false;
                    }
                }

                // Only a null key counts as no vault here; OnAppearing also treats an empty key as
                // no vault.
                if (await SecureStorage.GetAsync("vaultkey") != null)
                {
                    stackUnlockVault.IsVisible = true;
                    cmdCreateNewVault.IsVisible = true;

                    var backupFlag = await SecureStorage.GetAsync("vaultbackup");
                    // A missing flag is treated as "0", meaning backup off.
                    if (backupFlag == null) { backupFlag = "0"; }

                    // With backup on, the unlock button and busy indicator are left for
                    // CheckRestoreCloudBackup; with backup off, the unlock button is shown at
                    // once.
                    if (backupFlag == "1")
                    {
                        switchBackupToCloud.IsToggled = true;
                        if (CloudOnline) { CheckRestoreCloudBackup(true); }
                    } else
                    {
                        unlockBusy.IsVisible = false;
                        cmdUnlock.IsVisible = true;
                    }
                }
                else
                {
                    // On the new-vault path, the picker is rebuilt and backup defaults to on with
                    // the first server whenever any server exists.
                    picCloudServer.Items.Clear();
                    foreach (Server srv in VeldaZo.Models.Main.userServers)
                    {
                        picCloudServer.Items.Add(srv.Name);
                    }
                    if (picCloudServer.Items.Count > 0)
                    {
                        picCloudServer.SelectedItem = picCloudServer.Items[0].Trim();
                        await SecureStorage.SetAsync("vaultbackupserver", picCloudServer.SelectedItem.ToString());
                        await SecureStorage.SetAsync("vaultbackup", "1");
                    }
                    else
                    {
                        // Without servers there is nowhere to back up to or restore from, so
                        // backup is stored as off and the restore button is disabled.
                        await SecureStorage.SetAsync("vaultbackupserver", "");
                        await SecureStorage.SetAsync("vaultbackup", "0");
                        cmdRestoreVault.IsEnabled = false;
                    }
                    await SecureStorage.SetAsync("vaultbackupversion", "1");

                    // The new-vault view shows the create and restore choices; cmdCreateNewVault
                    // is hidden because this view already creates a vault.
                    stackNewVault.IsVisible = true;
                    cmdCreateNewVault.IsVisible = false;
                    cmdRestoreVault.IsVisible = true;
                    stackCreateRestoreOptions.IsVisible = true;
                    stackBackupToCloud.IsVisible = true;
                }
            }
            catch (Exception ex)
            {
                // After the alert, the page falls back to the unlock view with its button showing,
                // whatever step failed.
                await DisplayAlert("Startup", ex.Message, "Ok");
                stackUnlockVault.IsVisible = true;
                unlockBusy.IsVisible = false;
                cmdUnlock.IsVisible = true;
            }
            finally
            {
                // The unlock entry is enabled even when any step above throws; the catch shows
                // the error and the unlock view.
                userPinUnlock.IsEnabled = true;
            }
        }

        /// <summary>on appear</summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // The reset runs only after the app returns from sleep, locking the vault by hiding
            // groups, passwords and the bottom bar and clearing the typed PIN.
            if (VeldaZo.Models.Main.FromSleep)
            {
                await Task.Delay(1);
                userPinUnlock.Text = "";
                stackGroups.IsVisible = false;
                stackPasswords.IsVisible = false;
                stackPassword.IsVisible = false;
                stackBottom.IsVisible = false;

                // Backup options reappear only if the backup switch is still on.
                stackBackupToCloud.IsVisible = switchBackupToCloud.IsToggled;
                stackCreateRestoreOptions.IsVisible = true;

                bool vaultExists = false;
                // A vault exists only when the stored key is neither null nor empty; storage is
                // read twice to check both cases.
                if (await SecureStorage.GetAsync("vaultkey") != null)
                {
                    if (await SecureStorage.GetAsync("vaultkey") != "")
                    {
                        vaultExists = true;
                    }
                }
                if (vaultExists)
                {
                    stackUnlockVault.IsVisible = true;
                }
                else 
                {
                    // With no vault, both PIN entries are cleared before the create view is shown
                    // again.
                    userPin.Text = "";
                    userPinConfirm.Text = "";
                    stackNewVault.IsVisible = true;
                }
                // Cleared so later appearances that do not follow sleep skip this reset.
                VeldaZo.Models.Main.FromSleep = false;
            }
            // Whenever the unlock view is showing, focus goes to the PIN entry after a
            // one-millisecond await.
            if (stackUnlockVault.IsVisible)
            {
                await Task.Delay(1);
                userPinUnlock.Focus();
            }
        }
    }
}
