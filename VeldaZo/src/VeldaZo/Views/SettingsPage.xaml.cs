/*
 * Edits one server entry held in Main.EditServer, or builds a new one when its Name is
 * "add_server". The constructor chains the entry fields so that pressing Completed moves focus
 * onward, then loads the entry into the controls. Saving copies the controls back into
 * Main.EditServer, appends it to Main.userServers when adding, and writes the whole list to secure
 * storage encrypted with Main.DeviceID. Deleting removes the entry and writes the list the same
 * way. UpdateDataServerList asks the address in the URL field for its data servers and refills the
 * picker.
 */
using Newtonsoft.Json;
using Solsato.Models;
using VeldaZo.API;
using VeldaZo.Models;
using Refit;
using System;
using System.Text;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VeldaZo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        /// <summary>
        /// Set once in the constructor; it decides whether Save appends the entry and whether the
        /// delete button shows.
        /// </summary>
        bool isAdd = false;
        ICloudServerAPI myAPI;
        TapGestureRecognizer tapGestureRecognizer;

        public SettingsPage()
        {
            InitializeComponent();

            tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (s, e) =>
            {
                UpdateDataServerList();
            };
            imgRefresh.GestureRecognizers.Add(tapGestureRecognizer);

            // Next
            txtName.Completed += (s, e) => txtDescription.Focus();
            txtDescription.Completed += (s, e) => txtServerURL.Focus();
            txtServerURL.Completed += (s, e) =>
            {
                UpdateDataServerList();
                txtUsername.Focus();
            };
            txtUsername.Completed += (s, e) => txtPassword.Focus();
            txtPassword.Completed += (s, e) => pickDataServer.Focus();

            // The name "add_server" marks a new entry, so the name field starts blank.
            isAdd = Main.EditServer.Name.Equals("add_server");
            cmdDelete.IsVisible = !isAdd;

            if (!isAdd) { txtName.Text = Main.EditServer.Name; } else { txtName.Text = ""; }
            txtServerURL.Text = Main.EditServer.ServerAddress;
            // With a stored data server, the picker holds just that one item, so the SelectedItem
            // below can match it without a network call; the list is fetched only when an address
            // exists but no data server is stored.
            if (!txtServerURL.Text.Equals("")) { if (Main.EditServer.DataServer == "") { UpdateDataServerList(); } else { pickDataServer.Items.Clear(); pickDataServer.Items.Add(Main.EditServer.DataServer); } }
            txtDescription.Text = Main.EditServer.Description;
            txtUsername.Text = Main.EditServer.Username;
            txtPassword.Text = Main.EditServer.Password;
            pickDataServer.SelectedItem = Main.EditServer.DataServer;
            pickStartPage.SelectedItem = Main.EditServer.StartPage;
            pickDaemonColumns.SelectedItem = Main.EditServer.NumColumnsDaemons.ToString();
            pickMonitorColumns.SelectedItem = Main.EditServer.NumColumnsMonitor.ToString();
            form.Update();
        }

        async private void CmdSave_Clicked(object sender, EventArgs e)
        {
            if (txtName.Text.Equals("") || txtServerURL.Text.Equals(""))
            {
                await DisplayAlert("Attention", "Please enter a Name and a Server Address!", "Ok");
                return;
            }
            // Finds the lowest positive number not yet used as an Id. For example, Ids "1", "2"
            // and "4" give 3. An edited entry's own Id counts as used, so editing the entry with
            // Id "1" in the list {"1","2"} gives it "3".
            int newid = 1;
            while (Main.userServers.Find(x => x.Id == newid.ToString()) != null) { newid++; }

            Main.EditServer.Id = newid.ToString();
            Main.EditServer.Description = txtDescription.Text;
            Main.EditServer.Name = txtName.Text;
            Main.EditServer.Username = txtUsername.Text;
            Main.EditServer.Password = txtPassword.Text;
            Main.EditServer.StartPage = pickStartPage.Items[pickStartPage.SelectedIndex];
            Main.EditServer.ServerAddress = txtServerURL.Text;
            // Each picker needs a selection here, because an index of -1 makes the indexer throw.
            Main.EditServer.DataServer = pickDataServer.Items[pickDataServer.SelectedIndex];
            Main.EditServer.NumColumnsDaemons = Int32.Parse(pickDaemonColumns.Items[pickDaemonColumns.SelectedIndex]);
            Main.EditServer.NumColumnsMonitor = Int32.Parse(pickMonitorColumns.Items[pickMonitorColumns.SelectedIndex]);
            // Only new entries are appended; an edit changes Main.EditServer in place.
            if (isAdd)
            {
                Main.userServers.Add(Main.EditServer);
            }
            // SaveServers is async void and is not awaited, so the page can pop before the write
            // finishes.
            SaveServers();
            await Navigation.PopAsync();
        }

        async private void SaveServers()
        {
            try
            {
                // Replaces the whole stored "serverslist" value with the JSON of the full list,
                // encrypted with the device id.
                await SecureStorage.SetAsync("serverslist", MyEncryption.Encrypt(JsonConvert.SerializeObject(Main.userServers), Main.DeviceID));
            }
            catch (Exception ex)
            {
                await DisplayAlert("Save Servers", ex.Message, "Ok");
            }
        }

        async private void CmdDelete_Clicked(object sender, EventArgs e)
        {
            if (await DisplayAlert("Delete Server", "Are you sure you want to delete the server?", "Yes", "Cancel"))
            {
                Main.userServers.Remove(Main.EditServer);
                SaveServers();
                await Navigation.PopAsync();
            }
        }

        async private void UpdateDataServerList()
        {
            imgRefresh.IsVisible = false;
            aiBusy.IsVisible = true;
            try
            {
                // Keeps the current choice so it can be restored after the picker is rebuilt.
                string selected = "";
                if (pickDataServer.SelectedIndex >= 0) { selected = pickDataServer.Items[pickDataServer.SelectedIndex]; }
                // Builds a new client from whatever the URL field holds on every call; a bad
                // address throws into the catch below.
                myAPI = RestService.For<ICloudServerAPI>(txtServerURL.Text);
                pickDataServer.Items.Clear();
                UserTask task = new UserTask();
                task.Token = "";
                task.DeviceID = "";
                task.DataServer = "";
                task.Param1 = new String[0];
                task.Task = "GetServerList";
                string reply = await myAPI.UserTask(task);
                // Strips one wrapping character from each end and base64-decodes the rest as
                // ASCII. For example, a reply of length 10 keeps Substring(1, 8).
                reply = Encoding.ASCII.GetString(Convert.FromBase64String(reply.Substring(1, reply.Length - 2)));
                // Entries are split on "]#["; empty pieces are skipped below.
                string[] list = reply.Split(new string[] { "]#[" }, StringSplitOptions.None);
                foreach (string entry in list)
                {
                    if (!entry.Equals("")) { pickDataServer.Items.Add(entry); }
                }
                // Falls back to the first item when there was no choice or it is gone. An empty
                // list makes Items[0] throw, and the catch then shows the message.
                if (selected.Equals("")) { pickDataServer.SelectedItem = pickDataServer.Items[0]; } else
                {
                    if (pickDataServer.Items.Contains(selected))
                    {
                        pickDataServer.SelectedItem = selected;
                    }
                    else { pickDataServer.SelectedItem = pickDataServer.Items[0]; }
                }
                form.Update();
            }
            catch (Exception ex)
            {
                // The finally block resets the same two controls again after this.
                imgRefresh.IsVisible = true;
                aiBusy.IsVisible = false;
                await DisplayAlert("ERROR", ex.Message, "Ok");
            }
            finally
            {
                imgRefresh.IsVisible = true;
                aiBusy.IsVisible = false;
            }
        }

    }
}
