/*
 * Shows the servers kept in secure storage as tappable cards and lets the user open one to log in
 * or open it for editing. The constructor builds two shared tap recognizers and starts
 * LoadServers, which decrypts the stored list into Main.userServers and then calls RefreshServers
 * to rebuild the grid. Tapping a card's run area sends a Logout task to any connected server, sets
 * Main.ActiveServer and replaces the main page with LoginPage. Tapping the edit icon, or the add
 * button, sets Main.EditServer and pushes SettingsPage, whose Disappearing event rebuilds the
 * cards. Each card stores its server id in AutomationId behind a "run_" or "edit_" prefix, which
 * the handlers strip to find the server.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using VeldaZo.API;
using VeldaZo.Models;
using Refit;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VeldaZo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServersPage : ContentPage
    {
        /// <summary>
        /// Replaced on each logout by a Refit client built for the active server's address.
        /// </summary>
        private ICloudServerAPI myAPI;
        /// <summary>
        /// A single instance serves every card's run area; the sender tells the handler which card
        /// was tapped.
        /// </summary>
        readonly TapGestureRecognizer tapGestureRecognizerRun;
        readonly TapGestureRecognizer tapGestureRecognizerEdit;
        public ServersPage()
        {
            InitializeComponent();
            tapGestureRecognizerRun = new TapGestureRecognizer();
            tapGestureRecognizerEdit = new TapGestureRecognizer();
            tapGestureRecognizerRun.Tapped += (s, e) =>
            {
                // Only StackLayouts get this recognizer, and this check protects the cast further
                // down.
                if (s.GetType() == typeof(StackLayout))
                {
                    // Before switching servers, the session on the currently connected server is
                    // ended with the current user's token and device id.
                    if (Main.ActiveServer != null && Main.ActiveServer.Connected)
                    {
                        //Logout
                        var logoutTask = new UserTask
                        {
                            Token = Main.MainUser.Token,
                            DeviceID = Main.DeviceID,
                            Param1 = new string[] { },
                            Task = "Logout"
                        }
                 ;
                        myAPI = RestService.For<ICloudServerAPI>(Main.ActiveServer.ServerAddress);
                        // The call is not awaited, so the switch below goes ahead without waiting
                        // for the logout result.
                        myAPI.UserTask(logoutTask);
                    }

                    StackLayout runStack = (StackLayout)s;
                    // AutomationId has the form "run_" + Id, so dropping four characters leaves
                    // the id, for example "run_7" becomes "7".
                    var Id = runStack.AutomationId.Substring(4, runStack.AutomationId.Length - 4);
                    // Find returns null when no id matches, so ActiveServer is overwritten with
                    // null and no navigation follows.
                    Main.ActiveServer = Main.userServers.Find(x => x.Id == Id);
                    // Setting MainPage replaces the root page instead of pushing, so this page is
                    // not kept on a back stack.
                    if (Main.ActiveServer != null) Application.Current.MainPage = new LoginPage("login");
                }
            };

            tapGestureRecognizerEdit.Tapped += (s, e) =>
            {
                if (s.GetType() == typeof(Image))
                {
                    Image imgEdit = (Image)s;
                    // The prefix here is "edit_", five characters long, so "edit_7" becomes "7".
                    var Id = imgEdit.AutomationId.Substring(5, imgEdit.AutomationId.Length - 5);
                    Main.EditServer = Main.userServers.Find(x => x.Id == Id);
                    if (Main.EditServer != null)
                    {
                        SettingsPage sp = new SettingsPage();
                        // The card list is rebuilt when the settings page goes away, so changes to
                        // the servers show up here.
                        sp.Disappearing += SettingsPage_Disappearing;
                        Navigation.PushAsync(sp);
                    }
                }
            };
            // LoadServers is async void, so the constructor returns before storage is read, and
            // the cards appear later.
            LoadServers();
        }


        private void SettingsPage_Disappearing(object sender, EventArgs e)
        {
            // Rebuilds from Main.userServers as it stands at that moment; nothing is read back
            // from storage.
            RefreshServers();
        }

        async void LoadServers()
        {
            // Any failure here, such as a missing entry, a failed decryption or bad JSON, is
            // swallowed and Main.userServers keeps its previous value.
            try
            {
                // The stored string is encrypted with Main.DeviceID, which the next line also uses
                // to decrypt it.
                var userServersStr = await Xamarin.Essentials.SecureStorage.GetAsync("serverslist");
                Main.userServers = JsonConvert.DeserializeObject<List<Server>>(Solsato.Models.MyEncryption.Decrypt(userServersStr, Main.DeviceID));
            }
            catch (Exception)
            {
            }
            // The cards are built once the stored list has been read.
            RefreshServers();
        }

        /// <summary>
        /// If Main.userServers is null the foreach throws, the catch shows an alert, and the
        /// finally block still updates the empty label.
        /// </summary>
        async void RefreshServers()
        {
            try
            {
                var row = 0;
                var column = 0;
                // Clearing first stops repeated refreshes from stacking duplicate cards.
                gridServers.Children.Clear();
                foreach (Server server in Main.userServers)
                {
                    var frame = new Frame
                    {
                        CornerRadius = 10,
                        HasShadow = true,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        IsClippedToBounds = false,
                        Padding = 10,
                        Margin = 0,
                        BackgroundColor = Color.WhiteSmoke
                    };
                    var cardStack = new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.CenterAndExpand
                    };

                    var runStack = new StackLayout()
                    {
                        AutomationId = "run_" + server.Id,
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.CenterAndExpand
                    };
                    var image = new Image
                    {
                        Source = "o_server.png",
                        HeightRequest = 48
                    };

                    var lblName = new Label
                    {
                        Text = server.Name,
                        FontSize = 18,
                        TextColor = Color.Black,
                        FontAttributes = FontAttributes.Bold
                    };
                    var lblDesc = new Label
                    {
                        Text = server.Description,
                        FontSize = 15,
                        TextColor = Color.DarkGray
                    };
                    var nameDescStack = new StackLayout()
                    {
                        Orientation = StackOrientation.Vertical,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand
                    };
                    var editStack = new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.EndAndExpand,
                        VerticalOptions = LayoutOptions.CenterAndExpand
                    };

                    var imgEdit = new Image()
                    {
                        AutomationId = "edit_" + server.Id,
                        Source = "o_edit.png",
                        HeightRequest = 32
                    };

                    // The run area holds the icon and the name and description, while the edit
                    // image sits apart, so the two taps trigger different actions.
                    runStack.GestureRecognizers.Add(tapGestureRecognizerRun);
                    imgEdit.GestureRecognizers.Add(tapGestureRecognizerEdit);
                    nameDescStack.Children.Add(lblName);
                    nameDescStack.Children.Add(lblDesc);
                    editStack.Children.Add(imgEdit);
                    runStack.Children.Add(image);
                    runStack.Children.Add(nameDescStack);
                    cardStack.Children.Add(runStack);
                    cardStack.Children.Add(editStack);
                    frame.Content = cardStack;
                    // Grid.Children.Add takes (view, left, top). column stays 0, so every card sits
                    // in column 0 and row puts each server on its own row.
                    gridServers.Children.Add(frame, column, row);
                    // One row per server, so three servers fill rows 0, 1 and 2.
                    row++;

                }
            }
            catch (Exception e)
            {
                await DisplayAlert("Refresh Servers", e.Message, "Ok");
            }
            finally
            {

                // Runs after success or error, so the label appears whenever the grid ends up
                // empty, including when an exception hit before the first card.
                lblNoServers.IsVisible = (gridServers.Children.Count <= 0);
            }
        }

        async void CmdAddServer_Clicked(object sender, EventArgs e)
        {
            // A fresh Server named "add_server" is not yet part of Main.userServers, unlike the
            // server chosen through the edit tap.
            Main.EditServer = new Server() { Name = "add_server" };
            SettingsPage sp = new SettingsPage();
            sp.Disappearing += SettingsPage_Disappearing;
            await Navigation.PushAsync(sp);
        }
    }
}
