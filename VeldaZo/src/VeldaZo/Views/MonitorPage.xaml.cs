/*
 * Shows the active server's monitored items as a grid of colored tiles and keeps the grid current
 * by polling the server every 15 seconds. Refresh sends the user's server list and the last
 * checksum through a Refit client and decodes the base64 reply. Unless the reply is NOCHANGE, it
 * rebuilds both MonitorList and the grid from the reply's records. The constructor, OnAppearing
 * and the detail page's Disappearing handler each start a timer only when polling is false, while
 * OnDisappearing clears restart so the running timer ends at its next tick. Tapping a tile finds
 * its item by AutomationId and pushes a detail page for it.
 */
using VeldaZo.API;
using VeldaZo.Models;
using Refit;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VeldaZo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MonitorPage : ContentPage
    {
        /// <summary>
        /// Only restart gets the initializer; shown starts false and becomes true at the end of the
        /// constructor. Every timer tick reads restart to decide whether to refresh and keep going.
        /// </summary>
        bool shown,restart = true;
        // True while a polling timer is alive: a page that comes back before its next tick keeps
        // that timer instead of starting another one.
        bool polling;
        private ICloudServerAPI myAPI;
        /// <summary>
        /// Last checksum from the server, sent with each request, so the first request sends an
        /// empty checksum.
        /// </summary>
        string checksum = "";
        /// <summary>
        /// One recognizer is shared by every tile, and the sender tells which tile was tapped.
        /// </summary>
        private TapGestureRecognizer tapGestureRecognizer;
        /// <summary>
        /// Rebuilt on each changed reply, in the same order as the grid tiles.
        /// </summary>
        private List<MonitorItem> MonitorList;
        /// <summary>
        /// Guards Refresh against overlap: a call made while another is running returns at once and
        /// is not queued.
        /// </summary>
        bool isBusy;

        public MonitorPage()
        {
            this.InitializeComponent();
            this.Title = "Monitor - " + Main.ActiveServer.Name;
            myAPI = RestService.For<ICloudServerAPI>(Main.ActiveServer.ServerAddress);
            MonitorList = new List<MonitorItem>();
            tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (s, e) => {
                // Only a sender whose exact type is Frame is handled, and every tile is a Frame.
                if (s.GetType() == typeof(Frame))
                {
                    var myItem = (Frame)s;
                    // A tile's AutomationId is its item's Id, so this finds the item the tile was
                    // built from. If the list was rebuilt and the item is gone, nothing happens.
                    var myMonitorItem = MonitorList.Find(x => x.Id == myItem.AutomationId);
                    if (myMonitorItem != null)
                    {
                        MonitorDetailPage detailPage = new MonitorDetailPage(myMonitorItem);
                        // Subscribing here lets the monitor resume polling and refresh once the
                        // detail page closes.
                        detailPage.Disappearing += DetailPage_Disappearing;
                        Navigation.PushAsync(detailPage);
                    }
                }
            };
            shown = true;
            // Not awaited: the constructor returns while the first load runs with the busy
            // indicator shown.
            _ = Refresh(true);
            // The timer keeps going while restart is true. Returning false stops it for good,
            // which is why a resume starts a new timer once the old one has stopped.
            if (!polling) Device.StartTimer(TimeSpan.FromSeconds(15), () =>
            {
                if (restart)
                    _ = Refresh(true);
                // Storing the result in polling records whether this timer goes on, so the next
                // start check sees it.
                return polling = restart;
            });
            polling = true;
        }

        protected override void OnDisappearing()
        {
            // The timer is not stopped here; its next tick sees restart false, skips the refresh
            // and returns false.
            restart = false;
        }

        protected override void OnAppearing()
        {
            // shown is set at the end of the constructor, so this branch runs on each appearance
            // after construction.
            if (shown)
            {
                restart = shown;
                if (!polling) Device.StartTimer(TimeSpan.FromSeconds(15), () =>
                {
                    if (restart)
                        _ = Refresh(false);
                    return polling = restart;
                });
                polling = true;
                // Refreshes at once without the spinner; if another Refresh is running, the isBusy
                // guard drops this one.
                _ = Refresh(false);
            }

        }

        private async void DetailPage_Disappearing(object sender, EventArgs e)
        {
            restart = true;
            if (!polling) Device.StartTimer(TimeSpan.FromSeconds(15), () =>
            {
                if (restart)
                    _ = Refresh(false);
                return polling = restart;
            });
            polling = true;
            // Awaited and with the spinner, unlike the timer refreshes. If OnAppearing also fires
            // on return, whichever Refresh starts second is dropped by isBusy.
            await Refresh(true);
        }

        /// <summary>
        /// Refresh list from server
        /// </summary>
        private async Task Refresh(bool showbusy) {
            if (!isBusy)
            {
                isBusy = true;
                // The spinner shows only for callers that ask for it; the finally block hides it
                // on every path.
                aiBusy.IsVisible = showbusy;
                try
                {
                    //Get info
                    if (Main.MainUser.ProcesMonitorServers != "")
                    {
                        UserTask utask = new UserTask
                        {
                            Token = Main.MainUser.Token,
                            DeviceID = Main.DeviceID,
                            Param1 = new string[] { Main.MainUser.ProcesMonitorServers, checksum },
                            Task = "MonitorStatus"
                        };
                        // A failure here, such as a network error, goes to the catch block and
                        // logs the user out.
                        var Status = await myAPI.UserTask(utask);
                        // The first and last characters are cut off before base64 decoding: for a
                        // 10-character reply, characters 1 through 8 are decoded. A reply shorter
                        // than 2 characters or one that is not valid base64 throws and ends in the
                        // catch block.
                        Status = Encoding.ASCII.GetString(Convert.FromBase64String(Status.Substring(1, Status.Length - 2)));
                        if (Status == "ERROR:INVALID ACCESS")
                        {
                            await DisplayAlert("Error", "Invalid Access!", "Ok");
                            // Returning inside try still runs finally, so the busy state is
                            // cleared.
                            Application.Current.MainPage = new ServersPage();
                            return;
                        }
                        // A NOCHANGE reply leaves the grid and the list as they are.
                        if (!Status.Equals("NOCHANGE"))
                        {

                            //found change in data in servers
                            //find checksum!
                            checksum = Regex.Replace(Status, ".+CHECKSUM:(.+)", "$1");
                            // Together with the line above, this splits the reply at its last
                            // CHECKSUM: marker, because the greedy .+ runs as far as it can. For
                            // 'R1]@[R2CHECKSUM:abc', checksum becomes 'abc' and Status becomes
                            // 'R1]@[R2'. If no marker matches, neither replace changes anything,
                            // so both hold the whole payload.
                            Status = Regex.Replace(Status, "(.+)CHECKSUM:.+", "$1");
                            // Items, tiles and row definitions are all cleared before rebuilding,
                            // so the grid shows only the newest reply.
                            MonitorList.Clear();
                            int y = 0;
                            int x = 0;
                            gridMonitor.Children.Clear();
                            gridMonitor.RowDefinitions.Clear();
                            // Records are separated by ]@[; an empty piece, such as one after a
                            // trailing separator, is skipped.
                            foreach (string record in Status.Split(new String[] { "]@[" }, StringSplitOptions.None))
                            {
                                if (record != "")
                                {
                                    //separate items

                                    string ID = record.Split(new String[] { "]#[" }, StringSplitOptions.None)[0];
                                    // Fields are separated by ]#[ in this order: ID, status,
                                    // description, info, last update, type, members, category. A
                                    // record with fewer than eight fields throws on the index and
                                    // ends in the catch block.
                                    string newStatus = record.Split(new String[] { "]#[" }, StringSplitOptions.None)[1];
                                    string Desc = record.Split(new String[] { "]#[" }, StringSplitOptions.None)[2];
                                    string Info = record.Split(new String[] { "]#[" }, StringSplitOptions.None)[3];
                                    string LastUpdate = record.Split(new String[] { "]#[" }, StringSplitOptions.None)[4];
                                    //add to list
                                    MonitorItem myMonitorItem = new MonitorItem();
                                    // The "id" prefix forms the Id that the tile's AutomationId
                                    // and the tap lookup share, while Name keeps the bare ID.
                                    myMonitorItem.Id = "id" + ID;
                                    myMonitorItem.Name = ID;
                                    myMonitorItem.Status = newStatus;
                                    myMonitorItem.Description = Desc;
                                    myMonitorItem.LastUpdate = LastUpdate;
                                    myMonitorItem.Info = Info;
                                    myMonitorItem.Type = record.Split(new String[] { "]#[" }, StringSplitOptions.None)[5];
                                    myMonitorItem.Members = record.Split(new String[] { "]#[" }, StringSplitOptions.None)[6];
                                    myMonitorItem.Category = record.Split(new String[] { "]#[" }, StringSplitOptions.None)[7];

                                    MonitorList.Add(myMonitorItem);

                                    //place in grid
                                    Frame tile = new Frame();
                                    tile.AutomationId = myMonitorItem.Id;
                                    tile.CornerRadius = 10;
                                    tile.HasShadow = true;
                                    tile.HorizontalOptions = LayoutOptions.FillAndExpand;
                                    tile.VerticalOptions = LayoutOptions.FillAndExpand;
                                    tile.IsClippedToBounds = false;
                                    tile.Padding = 0;
                                    tile.Margin = 0;

                                    StackLayout tileStack = new StackLayout();
                                    tileStack.HorizontalOptions = LayoutOptions.Center;
                                    tileStack.VerticalOptions = LayoutOptions.Center;
                                    Image myImage = new Image();
                                    // The icon file is the lowercased category plus .png, so
                                    // category 'Disk' gives 'disk.png'.
                                    myImage.Source = myMonitorItem.Category.ToLower() + ".png";
                                    myImage.HeightRequest = 32;
                                    myImage.Margin = new Thickness(0,5, 0, 0);
                                    Label tileLabel = new Label();
                                    tileLabel.Text = ID;
                                    tileLabel.TextColor = Color.White;
                                    tileLabel.HorizontalTextAlignment = TextAlignment.Center;
                                    tileLabel.VerticalTextAlignment = TextAlignment.Center;
                                    tileLabel.FontAttributes = FontAttributes.Bold;
                                    tile.GestureRecognizers.Add(tapGestureRecognizer);
                                    tileStack.Children.Add(myImage);
                                    tileStack.Children.Add(tileLabel);
                                    tile.Content = tileStack;

                                    // Matching is exact and case-sensitive, so any other status,
                                    // 'ok' included, colors the tile orange.
                                    switch (newStatus)
                                    {
                                        case "Ok":
                                            tile.BackgroundColor = Color.Green;
                                            break;
                                        case "Error":
                                            tile.BackgroundColor = Color.Red;
                                            break;
                                        case "Expired":
                                            tile.BackgroundColor = Color.Gray;
                                            break;
                                        default:
                                            tile.BackgroundColor = Color.Orange;
                                            break;
                                    }
                                    gridMonitor.Children.Add(tile, x, y);
                                    x++;
                                    // Wraps to a new row once x reaches the configured column
                                    // count: with 3 columns the tiles go to (0,0), (1,0), (2,0),
                                    // then (0,1).
                                    if (x.Equals(Main.ActiveServer.NumColumnsMonitor))
                                    {
                                        y++;
                                        x = 0;
                                    }
                                   
                                }
                            }
                        }
                    }
                    else
                    {
                        // The finally block also clears these, so the busy state is already off
                        // before the alert is awaited. Polling stops, so the alert is not shown
                        // again at every tick.
                        isBusy = false;
                        aiBusy.IsVisible = false;
                        restart = false;
                        await DisplayAlert("No Info", "There are no monitored items!\n", "Ok");
                    }
                }
                catch (Exception e)
                {
                    // Any exception in the try block lands here, including decode and parsing
                    // errors as well as network failures.
                    await DisplayAlert("Error", "Could not retrieve data from server!\n" + e.Message, "Ok");
                    // The user is marked logged out and the server disconnected, with Servers as
                    // the start page, before the app's main page is replaced.
                    Main.MainUser.LoggedOn = false;
                    Main.ActiveServer.Connected = false;
                    Main.ActiveServer.StartPage = "Servers";
                    Application.Current.MainPage = new MyMasterPage();
                }
                finally
                {
                    // Runs on every path, including the early return and the catch, so later calls
                    // are not shut out by isBusy.
                    isBusy = false;
                    aiBusy.IsVisible = false;

                }
            }
        }
    }
}
