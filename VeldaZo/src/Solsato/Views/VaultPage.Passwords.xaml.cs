/*
 * Implements a PIN-protected password vault kept in SecureStorage, with optional sync to a cloud
 * server. The PIN's SHA-512 hash is stored as "vaultkey" and serves as the key for encrypting the
 * JSON-serialized VaultPasswordList into "vaultpasswordlist". CreateVault sets up these entries,
 * and UnlockVault checks them before it shows the group and password pickers. Adding or editing an
 * entry goes through VaultPasswordPage, with Main.EditVaultPassword and Main.EditVaultGroup as
 * shared hand-off objects that are read back when that page disappears. Each saved change ends in
 * SavePasswords, which re-encrypts the list, advances "vaultbackupversion" and, when "vaultbackup"
 * is "1", calls CheckRestoreCloudBackup to pull or push the list based on that version.
 */
using Newtonsoft.Json;
using Solsato.Models;
using Solsato.Views;
using VeldaZo.API;
using VeldaZo.Models;
using Refit;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.CommunityToolkit.UI.Views.Options;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Solsato.Views
{
    public partial class VaultPage : ContentPage
    {
        /// <summary>
        /// Logs in to the server named in "vaultbackupserver" and then pulls, pushes or compares
        /// the encrypted list according to the local "vaultbackupversion". It returns false when
        /// login fails, when either step of the "0" case fails, or when an exception is thrown.
        /// Otherwise it returns true, which includes the cases where the cloud is offline, no
        /// matching server exists, or a later step reports an error. With startup true, a push that
        /// the server asks for is only done after the user confirms it.
        /// </summary>
        private async Task<bool> CheckRestoreCloudBackup(bool startup)
        {
            try
            {
                // The overlay is hidden again in the finally block, so every exit path, including
                // the early returns, clears it.
                overlay.IsVisible = true;

                if (CloudOnline)
                {
                    // The stored server name is matched against Main.userServers by Name. If
                    // nothing matches, Find returns null, the whole sync is skipped and the method
                    // returns true.
                    var backupServerName = await SecureStorage.GetAsync("vaultbackupserver");
                    string backupversion = await SecureStorage.GetAsync("vaultbackupversion");

                    Server backupServer = Main.userServers.Find(x => x.Name == backupServerName);
                    if (backupServer != null)
                    {
                        // Replaces the shared myAPI client, so later calls in this class use the
                        // backup server's address.
                        myAPI = RestService.For<ICloudServerAPI>(backupServer.ServerAddress);
                        string reply = "";

                        UserTask task;
                        LoginUser user = new LoginUser();
                        user.Username = backupServer.Username;
                        user.Password = backupServer.Password;
                        user.DeviceID = "silent";
                        var loginReply = await myAPI.LoginUser(user);
                        // The login reply carries tagged values such as LOGIN{...} and TOKEN{...}.
                        // GetSetting extracts them, and each later task re-reads TOKEN from this
                        // same reply.
                        var loginResult = GetSetting(loginReply, "LOGIN");

                        if (loginResult == "OK")
                        {
                            // "0" forces a pull from the cloud, "1" forces a push (CreateVault
                            // stores "1"), and any other value is a running version number that
                            // the server compares with its own copy.
                            switch (backupversion)
                            {
                                case "0":
                                    task = new UserTask { Token = GetSetting(loginReply, "TOKEN"), Task = "VaultSyncFrom", DeviceID = Main.DeviceID, Param1 = new string[] { user.Username } };
                                    reply = await myAPI.UserTask(task);
                                    // Strips the first and last character of the raw reply, for
                                    // example the quotes around a JSON string, so a 10-character
                                    // reply leaves its 8 inner characters. It then Base64-decodes
                                    // these as ASCII. A reply shorter than two characters throws,
                                    // and the catch block handles it.
                                    reply = System.Text.Encoding.ASCII.GetString(System.Convert.FromBase64String(reply.Substring(1, reply.Length - 2)));
                                    if (reply.StartsWith("ERROR"))
                                    {
                                        overlay.IsVisible = false;
                                        await DisplayAlert("Sync Cloud", "There was an error synchronising with the cloud!\n\n" + reply, "Ok");
                                        return false;
                                    }
                                    // The decoded reply is stored unchanged as the local list, so
                                    // it must already be in the encrypted form that UnlockVault
                                    // decrypts with the stored key.
                                    await SecureStorage.SetAsync("vaultpasswordlist", reply);
                                    task = new UserTask { Token = GetSetting(loginReply, "TOKEN"), Task = "VaultGetVersion", DeviceID = Main.DeviceID, Param1 = new string[] { user.Username } };
                                    reply = await myAPI.UserTask(task);
                                    reply = System.Text.Encoding.ASCII.GetString(System.Convert.FromBase64String(reply.Substring(1, reply.Length - 2)));
                                    if (reply.StartsWith("ERROR"))
                                    {
                                        overlay.IsVisible = false;
                                        await DisplayAlert("Sync Cloud", "There was an error synchronising with the cloud!\n\n" + reply, "Ok");
                                        return false;
                                    }
                                    // Adopts the cloud's version number, so later saves continue
                                    // counting from it.
                                    await SecureStorage.SetAsync("vaultbackupversion", reply);
                                    await VisualElementExtension.DisplayToastAsync(this, new ToastOptions { MessageOptions = new MessageOptions { Message = "Passwords Successfully Synced From Cloud" }, BackgroundColor = Color.Green, CornerRadius = 10 });
                                    break;
                                case "1":
                                    // Param1 carries, in order, the username, the locally stored
                                    // encrypted list and the local version.
                                    task = new UserTask { Token = GetSetting(loginReply, "TOKEN"), Task = "VaultSyncTo", DeviceID = Main.DeviceID, Param1 = new string[] { user.Username, await SecureStorage.GetAsync("vaultpasswordlist"), backupversion } };
                                    reply = await myAPI.UserTask(task);
                                    reply = System.Text.Encoding.ASCII.GetString(System.Convert.FromBase64String(reply.Substring(1, reply.Length - 2)));
                                    if (reply.StartsWith("ERROR"))
                                    {
                                        overlay.IsVisible = false;
                                        await DisplayAlert("Sync Cloud", "There was an error synchronising with the cloud!\n\n" + reply, "Ok");
                                        // Unlike in case "0", this error path only leaves the
                                        // switch, so the method still returns true.
                                        break;
                                    }
                                    // After the first push the version becomes "2". From then on
                                    // SavePasswords increments it (2 to 3, and so on) and syncs
                                    // through the default branch.
                                    await SecureStorage.SetAsync("vaultbackupversion", "2");
                                    await VisualElementExtension.DisplayToastAsync(this, new ToastOptions { MessageOptions = new MessageOptions { Message = "Passwords Successfully Synced To Cloud" }, BackgroundColor = Color.Green, CornerRadius = 10 });
                                    break;
                                default:
                                    // Sends the local version and lets the server decide the
                                    // direction. Only the replies "SYNCFROM" and "SYNCTO" trigger
                                    // any action; any other reply leaves both sides as they are.
                                    task = new UserTask { Token = GetSetting(loginReply, "TOKEN"), Task = "VaultCheckSync", DeviceID = Main.DeviceID, Param1 = new string[] { user.Username, backupversion } };
                                    reply = await myAPI.UserTask(task);
                                    reply = System.Text.Encoding.ASCII.GetString(System.Convert.FromBase64String(reply.Substring(1, reply.Length - 2)));
                                    switch (reply)
                                    {
                                        case "SYNCFROM":
                                            task = new UserTask { Token = GetSetting(loginReply, "TOKEN"), Task = "VaultSyncFrom", DeviceID = Main.DeviceID, Param1 = new string[] { user.Username } };
                                            reply = await myAPI.UserTask(task);
                                            reply = System.Text.Encoding.ASCII.GetString(System.Convert.FromBase64String(reply.Substring(1, reply.Length - 2)));
                                            if (reply.StartsWith("ERROR"))
                                            {
                                                overlay.IsVisible = false;
                                                await DisplayAlert("Sync Cloud", "There was an error synchronising with the cloud!\n\n" + reply, "Ok");
                                                break;
                                            }
                                            await SecureStorage.SetAsync("vaultpasswordlist", reply);
                                            task = new UserTask { Token = GetSetting(loginReply, "TOKEN"), Task = "VaultGetVersion", DeviceID = Main.DeviceID, Param1 = new string[] { user.Username } };
                                            reply = await myAPI.UserTask(task);
                                            reply = System.Text.Encoding.ASCII.GetString(System.Convert.FromBase64String(reply.Substring(1, reply.Length - 2)));
                                            if (reply.StartsWith("ERROR"))
                                            {
                                                overlay.IsVisible = false;
                                                await DisplayAlert("Sync Cloud", "There was an error synchronising with the cloud!\n\n" + reply, "Ok");
                                                break;
                                            }
                                            await SecureStorage.SetAsync("vaultbackupversion", reply);
                                            await VisualElementExtension.DisplayToastAsync(this, new ToastOptions { MessageOptions = new MessageOptions { Message = "Passwords Successfully Synced From Cloud" }, BackgroundColor = Color.Green, CornerRadius = 10 });
                                            break;
                                        // Reads the cloud version first, so that at startup it can
                                        // be compared with the local one before anything is
                                        // uploaded.
                                        case "SYNCTO":
                                            task = new UserTask { Token = GetSetting(loginReply, "TOKEN"), Task = "VaultGetVersion", DeviceID = Main.DeviceID, Param1 = new string[] { user.Username } };
                                            reply = await myAPI.UserTask(task);
                                            reply = System.Text.Encoding.ASCII.GetString(System.Convert.FromBase64String(reply.Substring(1, reply.Length - 2)));
                                            if (reply.StartsWith("ERROR"))
                                            {
                                                overlay.IsVisible = false;
                                                await DisplayAlert("Sync Cloud", "There was an error synchronising with the cloud!\n\n" + reply, "Ok");
                                                break;
                                            }
                                            if (startup)
                                            {
                                                string cloudversion = reply;
                                                // A numeric comparison, so for example local "12"
                                                // against cloud "9" counts as higher. A non-numeric
                                                // version throws in int.Parse and ends in the catch
                                                // block. If the local version is equal or lower,
                                                // nothing is pushed and the local version is left as
                                                // it was.
                                                if (int.Parse(backupversion) > int.Parse(cloudversion))
                                                {
                                                    if (await DisplayAlert("Sync to Cloud", "Local-version is higher than cloud-version!\n\nDo you want to sync TO the cloud?", "Yes", "No"))
                                                    {
                                                        task = new UserTask { Token = GetSetting(loginReply, "TOKEN"), Task = "VaultSyncTo", DeviceID = Main.DeviceID, Param1 = new string[] { user.Username, await SecureStorage.GetAsync("vaultpasswordlist"), backupversion } };
                                                        reply = await myAPI.UserTask(task);
                                                        reply = System.Text.Encoding.ASCII.GetString(System.Convert.FromBase64String(reply.Substring(1, reply.Length - 2)));
                                                        if (reply.StartsWith("ERROR"))
                                                        {
                                                            overlay.IsVisible = false;
                                                            await DisplayAlert("Sync Cloud", "There was an error synchronising with the cloud!\n\n" + reply, "Ok");
                                                            break;
                                                        }
                                                        // Keeps the local version after the push, so both
                                                        // sides now hold the same number.
                                                        await SecureStorage.SetAsync("vaultbackupversion", backupversion);
                                                        await VisualElementExtension.DisplayToastAsync(this, new ToastOptions { MessageOptions = new MessageOptions { Message = "Passwords Successfully Synced To Cloud" }, BackgroundColor = Color.Green, CornerRadius = 10 });
                                                    }
                                                    else
                                                    {
                                                        // If the user declines, the local version drops to
                                                        // the cloud's. The local list stays as it is, and
                                                        // the next comparison treats both as equal.
                                                        await SecureStorage.SetAsync("vaultbackupversion", cloudversion);
                                                    }
                                                }
                                                break;
                                            }
                                            // Outside startup the push happens without asking.
                                            // This is the path SavePasswords takes after each
                                            // change.
                                            task = new UserTask { Token = GetSetting(loginReply, "TOKEN"), Task = "VaultSyncTo", DeviceID = Main.DeviceID, Param1 = new string[] { user.Username, await SecureStorage.GetAsync("vaultpasswordlist"), backupversion } };
                                            reply = await myAPI.UserTask(task);
                                            reply = System.Text.Encoding.ASCII.GetString(System.Convert.FromBase64String(reply.Substring(1, reply.Length - 2)));
                                            if (reply.StartsWith("ERROR"))
                                            {
                                                overlay.IsVisible = false;
                                                await DisplayAlert("Sync Cloud", "There was an error synchronising with the cloud!\n\n" + reply, "Ok");
                                                break;
                                            }
                                            await SecureStorage.SetAsync("vaultbackupversion", backupversion);
                                            await VisualElementExtension.DisplayToastAsync(this, new ToastOptions { MessageOptions = new MessageOptions { Message = "Passwords Successfully Synced To Cloud" }, BackgroundColor = Color.Green, CornerRadius = 10 });
                                            break;
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            overlay.IsVisible = false;
                            await DisplayAlert("Sync Cloud", "There was an error synchronising with the cloud!\n\n" + loginResult, "Ok");
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (Exception err)
            {
                await DisplayAlert("CheckRestoreCloudBackup", err.Message, "Ok");
                CloudOnline = false;
            }
            finally
            {
                // Runs on every exit. Besides hiding the overlay, it restores the unlock button,
                // because this method can also run during the unlock flow.
                overlay.IsVisible = false;
                unlockBusy.IsVisible = false;
                cmdUnlock.IsVisible = true;
            }

            return false;
        }
        /// <summary>
        /// Returns the text inside KEY{...}. For example, reply "LOGIN{OK}TOKEN{abc}" with key
        /// "TOKEN" gives "abc". If the key is absent, the pattern does not match and the whole
        /// reply is returned unchanged. Because "." does not match newlines here, a reply that
        /// spans several lines is only rewritten on the line holding the key.
        /// </summary>
        string GetSetting(string reply, string key)
        {
            return System.Text.RegularExpressions.Regex.Replace(reply, ".*" + key + @"\{([^\}]+)\}.*", "$1");
        }

        /// <summary>
        /// Checks the entered PIN against the stored hash, test-decrypts the stored list with that
        /// hash, and switches the page from the lock screen to the vault view.
        /// </summary>
        private async void UnlockVault()
        {
            userPinUnlock.Unfocus();

            // When the stored key is empty, the hash of the entered PIN is stored first, so the
            // comparison below succeeds for whatever PIN is typed.
            if (await SecureStorage.GetAsync("vaultkey") == "")
            {
                await SecureStorage.SetAsync("vaultkey", MyEncryption.HashSHA512(userPinUnlock.Text));
            }

            // Only hashes are compared; the PIN itself is never stored.
            if (MyEncryption.HashSHA512(userPinUnlock.Text) == await SecureStorage.GetAsync("vaultkey"))
            {
                try
                {
                    // The decrypted text is not used here. The call acts as a check: if the stored
                    // key cannot decrypt the list, the exception jumps to the catch block before
                    // the vault view is shown.
                    MyEncryption.Decrypt(await SecureStorage.GetAsync("vaultpasswordlist"), await SecureStorage.GetAsync("vaultkey"));

                    stackNewVault.IsVisible = false;
                    stackUnlockVault.IsVisible = false;
                    stackBackupToCloud.IsVisible = false;
                    stackCreateRestoreOptions.IsVisible = false;
                    stackGroups.IsVisible = true;
                    LoadPasswords();
                    LoadGroups();

                    // Always opens on the "Private" group, which CreateVault creates and
                    // DeleteGroup refuses to remove.
                    pickGroups.SelectedItem = "Private";
                    stackPasswords.IsVisible = true;
                    stackBottom.IsVisible = true;
                    group.Update();

                    await VisualElementExtension.DisplayToastAsync(this, new ToastOptions { MessageOptions = new MessageOptions { Message = VaultPasswordList.Count.ToString() + " Passwords Loaded" }, BackgroundColor = Color.Green, CornerRadius = 10 });

                    unlockBusy.IsVisible = false;
                    cmdUnlock.IsVisible = true;
                }
                catch (Exception err)
                {
                    await DisplayAlert("Error", err.Message, "Ok");
                    // On a failed decrypt the stored key is cleared. Per the empty-key step above,
                    // the next unlock attempt will then store the typed PIN's hash as the new key.
                    await SecureStorage.SetAsync("vaultkey", "");
                    userPinUnlock.Text = "";
                }
            }
            else
            {
                await DisplayAlert("Access Denied", "Incorrect pincode!", "Ok");
                userPinUnlock.Text = "";
            }
        }
        /// <summary>
        /// Starts a new empty vault. It requires two matching PIN entries of at least four
        /// characters, and it overwrites any existing key, list, backup version and backup server.
        /// </summary>
        private async void CreateVault()
        {
            if (userPin.Text == userPinConfirm.Text)
            {
                // Only the length is checked, so any four or more characters are accepted, not
                // just digits.
                if (userPin.Text.Length < 4)
                {
                    await DisplayAlert("Create Vault", "Your pincode must be at least 4 digits long!", "Ok");
                    userPin.Text = "";
                    userPinConfirm.Text = "";
                }
                else
                {
                    await SecureStorage.SetAsync("vaultkey", MyEncryption.HashSHA512(userPin.Text));
                    await SecureStorage.SetAsync("vaultpasswordlist", "");
                    // Version "1" makes the first cloud sync a forced push, handled by case "1" in
                    // CheckRestoreCloudBackup.
                    await SecureStorage.SetAsync("vaultbackupversion", "1");
                    await SecureStorage.SetAsync("vaultbackupserver", "");

                    // Resets the in-memory groups and the picker to only "Private", keeping both
                    // in step with the empty stored list.
                    groups = new List<string>();
                    groups.Add("Private");
                    stackNewVault.IsVisible = false;
                    stackUnlockVault.IsVisible = false;
                    stackBackupToCloud.IsVisible = false;
                    stackCreateRestoreOptions.IsVisible = false;
                    stackGroups.IsVisible = true;
                    pickGroups.Items.Clear();
                    pickGroups.Items.Add("Private");
                    pickGroups.SelectedItem = "Private";
                    stackPasswords.IsVisible = true;
                    stackBottom.IsVisible = true;
                    group.Update();
                }
            }
            else
            {
                await DisplayAlert("Create Vault", "Your pincodes don't match!", "Ok");
                userPin.Text = "";
                userPinConfirm.Text = "";
            }
        }
        /// <summary>
        /// Removes the selected group together with every password in it, after the user confirms.
        /// "Private" is protected.
        /// </summary>
        private async void DeleteGroup()
        {
            if (pickGroups.SelectedItem.ToString() == "Private")
            {
                await DisplayAlert("Delete Group", "You can't delete the Private group!", "Ok");
                return;
            }
            if (await DisplayAlert("Delete Group", "Are you sure you want to delete this group (including all it's passwords)?", "Yes", "Cancel"))
            {
                // Each pass calls Find from the start of the list and removes one match, so n
                // passwords in the group take n passes. The loop ends when Find returns null.
                while (VaultPasswordList.Find(x => x.Group == pickGroups.SelectedItem.ToString()) != null)
                {
                    VaultPasswordList.Remove(VaultPasswordList.Find(x => x.Group == pickGroups.SelectedItem.ToString()));
                }
                // The list is saved before the group name is removed from groups and the picker.
                // SavePasswords is async void, so it carries on in the background after its first
                // await.
                SavePasswords();
                groups.Remove(pickGroups.SelectedItem.ToString());
                pickGroups.Items.Remove(pickGroups.SelectedItem.ToString());


            }
        }

        /// <summary>
        /// Toggles the label between the literal placeholder "{hidden}" and the selected entry's
        /// real password.
        /// </summary>
        private void ViewPassword()
        {
            if (lblPassword.Text == "{hidden}")
            {
                lblPassword.Text = SelectedPassword.Password;
            }
            else
            {
                lblPassword.Text = "{hidden}";
            }
        }
        private async void CopyPassword()
        {
            // Copies from SelectedPassword rather than from the label, so it works while the
            // password is shown as "{hidden}".
            await Clipboard.SetTextAsync(SelectedPassword.Password);
            await VisualElementExtension.DisplayToastAsync(this, new ToastOptions { MessageOptions = new MessageOptions { Message = "The Password Has Been Copied To The Clipboard!" }, BackgroundColor = Color.Green, CornerRadius = 10 });
        }
        private async void CopyLogin()
        {
            await Clipboard.SetTextAsync(lblLogin.Text);
            await VisualElementExtension.DisplayToastAsync(this, new ToastOptions { MessageOptions = new MessageOptions { Message = "The Login Has Been Copied To The Clipboard!" }, BackgroundColor = Color.Green, CornerRadius = 10 });
        }
        private async void OpenWeb()
        {
            string weburl = lblWeb.Text;
            if (!weburl.ToUpper().StartsWith("HTTP"))
            {
                weburl = "https://" + weburl;
            }
            await Launcher.OpenAsync(weburl);
        }
        private async void CopyNotes()
        {
            await Clipboard.SetTextAsync(lblNotes.Text);
            await VisualElementExtension.DisplayToastAsync(this, new ToastOptions { MessageOptions = new MessageOptions { Message = "The Notes Have Been Copied To The Clipboard!" }, BackgroundColor = Color.Green, CornerRadius = 10 });
        }

        /// <summary>
        /// Prepares a blank entry in the shared Main.EditVaultPassword, preset to the current
        /// group, for VaultPasswordPage to fill in. The Disappearing handler picks up the result.
        /// </summary>
        private async void AddPassword()
        {
            Main.EditVaultPassword = new VaultPassword();
            Main.EditVaultPassword.Group = pickGroups.SelectedItem.ToString();
            var page = new VaultPasswordPage(groups, VaultPasswordList);
            page.Disappearing += PasswordSettingsPage_Disappearing;
            await Navigation.PushAsync(page);
        }
        /// <summary>
        /// Copies the selected entry's fields into a fresh object flagged isEdit, so the edit page
        /// works on a copy and SelectedPassword is only replaced when the handler sees isSaved.
        /// </summary>
        private async void EditPassword()
        {
            Main.EditVaultPassword = new VaultPassword();
            Main.EditVaultPassword.isEdit = true;
            Main.EditVaultPassword.Group = SelectedPassword.Group;
            Main.EditVaultPassword.Name = SelectedPassword.Name;
            Main.EditVaultPassword.Web = SelectedPassword.Web;
            Main.EditVaultPassword.Login = SelectedPassword.Login;
            Main.EditVaultPassword.Password = SelectedPassword.Password;
            Main.EditVaultPassword.Notes = SelectedPassword.Notes;
            var page = new VaultPasswordPage(groups, VaultPasswordList);
            page.Disappearing += PasswordSettingsPage_Disappearing;
            await Navigation.PushAsync(page);
        }
        /// <summary>
        /// Runs when VaultPasswordPage closes and applies whatever it marked as saved in
        /// Main.EditVaultGroup and Main.EditVaultPassword.
        /// </summary>
        private void PasswordSettingsPage_Disappearing(object sender, System.EventArgs e)
        {
            if (Main.EditVaultGroup.isSaved)
            {
                // A group that was saved on that page is added to the picker, selected and added
                // to groups, but only if the picker does not already contain it, which avoids
                // duplicates.
                if (!pickGroups.Items.Contains(Main.EditVaultGroup.Name))
                {
                    pickGroups.Items.Add(Main.EditVaultGroup.Name);
                    pickGroups.SelectedItem = Main.EditVaultGroup.Name;
                    groups.Add(Main.EditVaultGroup.Name);
                }
            }
            if (Main.EditVaultPassword.isSaved)
            {
                if (Main.EditVaultPassword.isEdit)
                {
                    // Looks up the entry by the copy's current Name and Group. Only when such an
                    // entry exists is it removed and replaced by the copy, which moves it to the
                    // end of the list.
                    var existingpassword = VaultPasswordList.Find(x => x.Name == Main.EditVaultPassword.Name && x.Group == Main.EditVaultPassword.Group);
                    if (existingpassword != null)
                    {
                        VaultPasswordList.Remove(existingpassword);
                        VaultPasswordList.Add(Main.EditVaultPassword);
                        LoadPassword();
                    }
                }
                else
                {
                    // For a new entry only the picker is updated here; VaultPasswordPage was given
                    // the same VaultPasswordList instance.
                    pickPasswords.Items.Add(Main.EditVaultPassword.Name);
                    pickPasswords.SelectedItem = Main.EditVaultPassword.Name;
                    LoadPassword();
                }
                // Every saved add or edit is persisted, which can also trigger a cloud sync.
                SavePasswords();
            }
        }

        /// <summary>
        /// Searches all groups for a text and then shows a result list, jumps straight to a single
        /// hit, or reports that nothing was found.
        /// </summary>
        private async void FindPassword()
        {
            try
            {
                var searchstring = await DisplayPromptAsync("Find Passwords", "Search String");
                // DisplayPromptAsync returns null when the prompt is cancelled, and in that case
                // nothing happens.
                if (searchstring != null)
                {
                    Picker _pick = new Picker();
                    foreach (var item in VaultPasswordList)
                    {
                        // Case-insensitive substring match on Name, Notes and Login, with a null
                        // field treated as empty. An empty search string matches every entry,
                        // because IndexOf of "" is 0.
                        if ((item.Name ?? "").IndexOf(searchstring, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (item.Notes ?? "").IndexOf(searchstring, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (item.Login ?? "").IndexOf(searchstring, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Each hit is listed as "Name (Group)", and this format is parsed back
                            // by the regex below.
                            _pick.Items.Add(item.Name + " (" + item.Group + ")");
                        }
                    }

                    // With more than one hit, a page is built in code that holds the results
                    // picker. Choosing an item in it runs FoundPasswords_SelectedIndexChanged.
                    if (_pick.Items.Count > 1)
                    {
                        ContentPage _page = new ContentPage();
                        Label _lbl = new Label();
                        Label _lblsub = new Label();
                        StackLayout _stack = new StackLayout();
                        _page.Title = "Find Passwords";
                        _stack.VerticalOptions = LayoutOptions.FillAndExpand;
                        _stack.Margin = new Thickness(10);
                        _lbl.Text = "Search Result :";
                        _lbl.FontSize = 20;
                        _lbl.FontAttributes = FontAttributes.Bold;
                        _stack.Children.Add(_lbl);
                        _stack.Children.Add(_pick);
                        _lblsub.Text = _pick.Items.Count.ToString() + " password(s) found";
                        _stack.Children.Add(_lblsub);
                        _pick.SelectedIndexChanged += FoundPasswords_SelectedIndexChanged;
                        _page.Content = _stack;
                        await Navigation.PushAsync(_page);
                    }
                    if (_pick.Items.Count == 1)
                    {
                        // The greedy first group splits on the last " (" before the closing ")".
                        // For example, "Mail (old) (Work)" gives the name "Mail (old)" and the
                        // group "Work".
                        var passwordName = System.Text.RegularExpressions.Regex.Replace(_pick.Items[0].ToString(), @"(.+) \((.+)\)", "$1");
                        var groupName = System.Text.RegularExpressions.Regex.Replace(_pick.Items[0].ToString(), @"(.+) \((.+)\)", "$2");
                        // The group is selected before the password, the same order the
                        // results-page handler uses.
                        pickGroups.SelectedItem = groupName;
                        pickPasswords.SelectedItem = passwordName;
                        LoadPassword();
                        password.Update();
                    }
                    if (_pick.Items.Count == 0)
                    {
                        await DisplayAlert("Find Passwords", "No passwords found!", "Ok");
                    }
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Find Passwords", ex.Message, "Ok");
            }

        }
        /// <summary>
        /// Splits the chosen "Name (Group)" item like the single-hit path does, selects that entry,
        /// and pops the results page to return to the vault.
        /// </summary>
        private async void FoundPasswords_SelectedIndexChanged(object sender, EventArgs e)
        {
            Picker _pick = (Picker)sender;
            var passwordName = System.Text.RegularExpressions.Regex.Replace(_pick.SelectedItem.ToString(), @"(.+) \((.+)\)", "$1");
            var groupName = System.Text.RegularExpressions.Regex.Replace(_pick.SelectedItem.ToString(), @"(.+) \((.+)\)", "$2");
            pickGroups.SelectedItem = groupName;
            pickPasswords.SelectedItem = passwordName;
            LoadPassword();
            password.Update();
            await Navigation.PopAsync();
        }
        private async void DeletePassword()
        {
            if (await DisplayAlert("Delete Password", "Are you sure you want to delete this password?", "Yes", "Cancel"))
            {
                // The entry to delete is identified by the selected password name together with
                // the selected group, so entries with the same name in other groups are kept.
                var existingpassword = VaultPasswordList.Find(x => x.Name == pickPasswords.SelectedItem.ToString() && x.Group == pickGroups.SelectedItem.ToString());
                if (existingpassword != null)
                {
                    VaultPasswordList.Remove(existingpassword);
                    pickPasswords.Items.Remove(existingpassword.Name);
                    // Clears the selection once the name is gone from the picker, then saves and
                    // reloads the list.
                    pickPasswords.SelectedItem = null;
                    SavePasswords();
                    LoadPasswords();
                }
            }
        }
        /// <summary>
        /// Encrypts and stores the whole list, then advances the backup version and syncs when
        /// cloud backup is on. As an async void method, callers continue without waiting for it,
        /// and its errors appear only as an alert.
        /// </summary>
        private async void SavePasswords()
        {
            try
            {
                string jsonpasslist = JsonConvert.SerializeObject(VaultPasswordList);
                string key = await SecureStorage.GetAsync("vaultkey");
                // The key is the stored PIN hash, the same value UnlockVault passes to Decrypt.
                await SecureStorage.SetAsync("vaultpasswordlist", MyEncryption.Encrypt(jsonpasslist, key));

                var backupversion = await SecureStorage.GetAsync("vaultbackupversion");
                // The version is only incremented when backup is enabled and it is not "1". A "1"
                // is kept so the next sync still takes the forced-push branch. For example, "4"
                // becomes "5".
                if ((backupversion != "1") && (await SecureStorage.GetAsync("vaultbackup") == "1"))
                {
                    int version = int.Parse(backupversion);
                    version++;
                    await SecureStorage.SetAsync("vaultbackupversion", version.ToString());

                }
                if (await SecureStorage.GetAsync("vaultbackup") == "1")
                {
                    // Passes startup false, so a "SYNCTO" answer pushes at once without asking the
                    // user.
                    await CheckRestoreCloudBackup(false);
                }
            }
            catch (Exception err)
            {
                await DisplayAlert("Save Passwords", err.Message, "Ok");
            }
        }
    }
}
