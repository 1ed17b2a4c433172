/*
 * Drives the vault page's event handlers: reading the encrypted password list from secure storage,
 * filling the group and password pickers, showing one chosen entry, and turning cloud backup and
 * restore on or off. LoadPasswords decrypts and sorts VaultPasswordList, and LoadGroups and the
 * picker handlers read from that list, so they depend on it being filled. Backup and vault state
 * is kept in SecureStorage keys that several handlers write: "vaultbackupserver", "vaultbackup",
 * "vaultbackupversion", "vaultpasswordlist" and "vaultkey". Most handlers catch their own
 * exceptions and show them in an alert, since exceptions thrown from async void methods would
 * otherwise go unhandled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Solsato.Models;
using VeldaZo.Models;
using VeldaZo.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Solsato.Views
{
    public partial class VaultPage : ContentPage
    {
        #region UI Manipulation
        async void LoadGroups()
        {
            try
            {
                // The group list is rebuilt from scratch on each call, and "Private" is added
                // first so it is offered even when no entry uses it. The Contains check keeps each
                // name once: entries in groups Work, Private and Work give Private and Work.
                groups = new List<string>();
                groups.Add("Private");
                foreach (var p in VaultPasswordList)
                {
                    if (!groups.Contains(p.Group))
                    {
                        groups.Add(p.Group);
                    }
                }
                // Sorting after all groups are added means "Private" does not stay at the top but
                // takes its alphabetical place.
                groups.Sort();
                // The picker is cleared before it is refilled, so repeated calls do not add the
                // same groups again.
                pickGroups.Items.Clear();
                foreach (var x in groups)
                {
                    pickGroups.Items.Add(x);
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Load Groups", ex.Message, "Ok");
            }
        }

        async void LoadPasswords()
        {
            try
            {
                try
                {
                    // The list is stored encrypted and is decrypted with the key saved under
                    // "vaultkey", then deserialized from JSON.
                    var pwlist = await SecureStorage.GetAsync("vaultpasswordlist");
                    var key = await SecureStorage.GetAsync("vaultkey");
                    // A failure to read, decrypt or deserialize the stored list goes on to the
                    // outer catch, which handles it as an incorrect pin.
                    VaultPasswordList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<VaultPassword>>(MyEncryption.Decrypt(pwlist, key));
                }
                catch (Exception)
                {
                    throw;
                }
                // If deserialization gives null, an empty list is used instead, so later code can
                // loop over it without a null check.
                if (VaultPasswordList == null)
                {
                    VaultPasswordList = new List<VaultPassword>();
                }
                // Sorting by Name here means the password picker, which is filled by walking this
                // list in order, shows names alphabetically.
                VaultPasswordList = VaultPasswordList.OrderBy(x => x.Name).ToList();
                // No entry is selected after a load, so the details panel is hidden and its labels
                // are cleared.
                imgDeleteGroup.IsVisible = true;
                stackPassword.IsVisible = false;
                lblLogin.Text = "";
                lblPassword.Text = "";
                lblWeb.Text = "";
                password.Update();
            }
            catch (Exception)
            {
                // Every failure is treated as a wrong pin. The stored key is cleared, the pickers
                // are emptied, and the page returns to the unlock and create/restore sections.
                await DisplayAlert("ERROR", "Could not load passwords!\n\nIncorrect pin?", "Ok");
                await SecureStorage.SetAsync("vaultkey", "");
                userPinUnlock.Text = "";
                pickGroups.Items.Clear();
                pickPasswords.Items.Clear();
                stackGroups.IsVisible = false;
                stackPasswords.IsVisible = false;
                stackUnlockVault.IsVisible = true;
                // The backup section is shown only while the backup switch is on.
                stackBackupToCloud.IsVisible = switchBackupToCloud.IsToggled;
                stackCreateRestoreOptions.IsVisible = true;
                group.Update();
                password.Update();
            }
        }

        async void pickGroups_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // SelectedItem can be null, for example after the picker's items are cleared, and
                // then nothing is changed.
                if (pickGroups.SelectedItem != null)
                {
                    // Only entries whose Group equals the chosen group are listed, in the order of
                    // VaultPasswordList.
                    pickPasswords.Items.Clear();
                    foreach (var p in VaultPasswordList)
                    {
                        if (p.Group == pickGroups.SelectedItem.ToString())
                        {
                            pickPasswords.Items.Add(p.Name);
                        }
                    }
                    // Choosing a group shows the delete-group icon and hides the details of any
                    // entry shown before.
                    imgDeleteGroup.IsVisible = true;
                    stackPassword.IsVisible = false;
                    group.Update();
                    password.Update();
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Load Group Passwords", ex.Message, "Ok");
            }
        }

        void pickPasswords_SelectedIndexChanged(object sender, EventArgs e)
        {
            LoadPassword();
        }

        async void LoadPassword()
        {
            try
            {
                if (pickPasswords.SelectedItem != null)
                {
                    // Both name and group are matched, since the same name can appear in more than
                    // one group. Find returns the first match, or null when none matches.
                    SelectedPassword = VaultPasswordList.Find(x => x.Name == pickPasswords.SelectedItem.ToString() && x.Group == pickGroups.SelectedItem.ToString());
                    if (SelectedPassword != null)
                    {
                        lblWeb.Text = SelectedPassword.Web;
                        lblLogin.Text = SelectedPassword.Login;
                        // The real password is never put in the label. "{hidden}" only shows that
                        // one exists, and an empty or null password leaves the label blank.
                        if (SelectedPassword.Password != "" && SelectedPassword.Password != null)
                        {
                            lblPassword.Text = "{hidden}";
                        }
                        else
                        {
                            lblPassword.Text = "";
                        }
                        lblNotes.Text = SelectedPassword.Notes;

                        showlogin.Update();
                        showpassword.Update();
                        showweb.Update();
                        shownotes.Update();

                        stackPassword.IsVisible = true;
                        // The delete-group icon is hidden while a single entry's details are
                        // shown, and shown again when a group is picked.
                        imgDeleteGroup.IsVisible = false;
                    }
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Load Password", ex.Message, "Ok");
            }
        }
        #endregion

        #region Backup/Restore
        async void cmdCreateNewVault_Clicked(object sender, EventArgs e)
        {
            if (await DisplayAlert("New Vault", "Are you sure you want to create a new vault?\n\nThis will delete all your current groups and passwords!", "Yes", "Cancel"))
            {
                // Once the user confirms, backup settings are reset: no server, backup off,
                // version "1". The stored list and key are emptied too, and the new-vault section
                // replaces the unlock section.
                await SecureStorage.SetAsync("vaultbackupserver", "");
                await SecureStorage.SetAsync("vaultbackup", "0");
                await SecureStorage.SetAsync("vaultbackupversion", "1");
                await SecureStorage.SetAsync("vaultpasswordlist", "");
                await SecureStorage.SetAsync("vaultkey", "");
                switchBackupToCloud.IsToggled = false;
                stackCreateRestoreOptions.IsVisible = true;
                cmdCreateNewVault.IsVisible = false;
                cmdRestoreVault.IsVisible = true;
                stackUnlockVault.IsVisible = false;
                stackBackupToCloud.IsVisible = true;
                stackNewVault.IsVisible = true;
            }
        }

        /// <summary>
        /// Runs both when the switch is toggled and when the settings page closes, so it reads the
        /// switch and the server list again each time.
        /// </summary>
        async void BackupToCloud()
        {
            try
            {
                stackBackupToCloud.IsVisible = switchBackupToCloud.IsToggled;
                if (switchBackupToCloud.IsToggled)
                {
                    cmdRestoreVault.IsVisible = true;
                    var s = await SecureStorage.GetAsync("vaultbackupserver");
                    // GetAsync returns null when nothing is stored under the key, so null is
                    // turned into an empty string before the Contains check.
                    if (s == null) s = "";
                    picCloudServer.Items.Clear();
                    foreach (Server x in Main.userServers)
                    {
                        picCloudServer.Items.Add(x.Name);
                    }
                    if (picCloudServer.Items.Count > 0)
                    {
                        // A saved server is chosen again if it is still configured. Otherwise the
                        // first server is used, and that choice is saved with the backup flag set
                        // to "1".
                        if (picCloudServer.Items.Contains(s))
                        {
                            picCloudServer.SelectedItem = s;
                        }
                        else
                        {
                            picCloudServer.SelectedItem = picCloudServer.Items[0].Trim();
                        }
                        await SecureStorage.SetAsync("vaultbackupserver", picCloudServer.SelectedItem.ToString());
                        await SecureStorage.SetAsync("vaultbackup", "1");
                    }
                    else
                    {
                        // With no servers, restore is hidden and the user is offered the settings
                        // page. Its Disappearing handler runs this method again, so a newly added
                        // server is picked up.
                        cmdRestoreVault.IsVisible = false;
                        if (await DisplayAlert("Add Server", "There are no servers configured!\n\nDo You want to add a server?", "Yes", "Cancel"))
                        {
                            Main.EditServer = new Server { Name = "add_server" };
                            var p = new SettingsPage();
                            p.Disappearing += SettingsPage_Disappearing;
                            await Navigation.PushAsync(p);
                        }
                    }
                }
                else
                {
                    // Turning the switch off clears the saved server and sets the backup flag to
                    // "0".
                    cmdRestoreVault.IsVisible = false;
                    await SecureStorage.SetAsync("vaultbackupserver", "");
                    await SecureStorage.SetAsync("vaultbackup", "0");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("BackupToCloud", ex.Message, "Ok");
            }
        }
        private void SettingsPage_Disappearing(object sender, EventArgs e)
        {
            BackupToCloud();
        }

        void switchBackupToCloud_Toggled(object sender, ToggledEventArgs e)
        {
            BackupToCloud();
        }

        async void picCloudServer_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (picCloudServer.SelectedItem != null)
            {
                // Each server choice is saved at once, so the stored server always matches the
                // picker.
                await SecureStorage.SetAsync("vaultbackupserver", picCloudServer.SelectedItem.ToString());
            }
        }

        void cmdRestoreVault_Clicked(object sender, EventArgs e)
        {
            if (picCloudServer.SelectedItem != null)
            {
                // A restore only starts when a server is selected in the picker.
                RestoreFromCloud(picCloudServer.SelectedItem.ToString());
            }
        }

        async void RestoreFromCloud(string server)
        {
            try
            {
                if (await DisplayAlert("Restore From Cloud", "Are you sure you want to restore your vault from the Cloud?\n\nThis will remove your current vault, including all passwords!\n\nYou need the same pin as before to unlock the vault!", "Yes", "Cancel"))
                {
                    stackUnlockVault.IsVisible = false;
                    stackBackupToCloud.IsVisible = false;
                    stackCreateRestoreOptions.IsVisible = false;
                    // The server, backup flag and version "0" are saved before
                    // CheckRestoreCloudBackup is awaited, and the page's sections stay hidden
                    // behind the overlay while it runs.
                    await SecureStorage.SetAsync("vaultbackupserver", server);
                    await SecureStorage.SetAsync("vaultbackup", "1");
                    await SecureStorage.SetAsync("vaultbackupversion", "0");
                    // If the switch was off, setting it here fires its Toggled handler, which runs
                    // BackupToCloud.
                    switchBackupToCloud.IsToggled = true;
                    overlay.IsVisible = true;
                    if (await CheckRestoreCloudBackup(false))
                    {
                        overlay.IsVisible = false;
                        // After a successful restore the stored key is cleared, so the restored
                        // vault must be unlocked with its own pin.
                        await SecureStorage.SetAsync("vaultkey", "");
                        await DisplayAlert("Restore Vault", "Your vault has been restored!", "Ok");
                        stackUnlockVault.IsVisible = true;
                        stackBackupToCloud.IsVisible = switchBackupToCloud.IsToggled;
                        stackCreateRestoreOptions.IsVisible = true;
                        stackNewVault.IsVisible = false;
                    }
                    // The overlay is hidden and the sections shown again here as well, so the page
                    // stays usable when the check returns false.
                    overlay.IsVisible = false;
                    // The unlock section is shown unless the new-vault section is visible. After a
                    // successful restore stackNewVault is hidden, so unlock appears.
                    stackUnlockVault.IsVisible = !stackNewVault.IsVisible;
                    stackBackupToCloud.IsVisible = switchBackupToCloud.IsToggled;
                    stackCreateRestoreOptions.IsVisible = true;
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("RestoreFromCloud", ex.Message, "Ok");
            }
        }
        #endregion

        #region Create/Unlock Vault
        /// <summary>
        /// Both buttons pass straight on to one method each: CreateVault for create and UnlockVault
        /// for unlock.
        /// </summary>
        void cmdUnlockCreate_Clicked(object sender, EventArgs e)
        {
            CreateVault();
        }

        void cmdUnlock_Clicked(object sender, EventArgs e)
        {
            UnlockVault();
        }
        #endregion
    }
}
