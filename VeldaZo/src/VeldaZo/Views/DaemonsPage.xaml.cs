/*
 * Shows the daemons of the active server as a grid of colored tiles and keeps the grid current by
 * polling. Refresh sends a DaemonStatus task carrying the user's token, the device ID, the
 * authorized daemons and the last checksum. Unless the decoded reply is NOCHANGE, it rebuilds
 * DaemonList and the grid from that reply. A five-second timer, governed by the restart and
 * polling flags, calls Refresh while the page is shown, and tapping a tile opens a detail page for
 * the matching item.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

using Refit;

using VeldaZo.API;
using VeldaZo.Models;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Internals;
using System.Linq;

namespace VeldaZo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DaemonsPage : ContentPage
    {
        /// <summary>
        /// Refit client bound to the active server's address; every status request goes through it.
        /// </summary>
        ICloudServerAPI myAPI;
        TapGestureRecognizer tapGestureRecognizer;

        /// <summary>
        /// Holds one item per tile currently in the grid, so a tapped tile can be mapped back to
        /// its item through the shared Id and AutomationId.
        /// </summary>
        List<DaemonItem> DaemonList;
        /// <summary>
        /// Last checksum received, sent back with each request so the server can answer NOCHANGE.
        /// It starts as null, so the first request carries no earlier checksum.
        /// </summary>
        string checksum;

        /// <summary>
        /// Guards Refresh so that a timer tick arriving during a request, or an appearing page,
        /// does not start a second overlapping request or grid rebuild.
        /// </summary>
        private bool isBusy = false;
        /// <summary>
        /// Read by each timer tick: while false, the tick skips the refresh and returns false,
        /// which ends the timer.
        /// </summary>
        bool restart = true;
        // True while a polling timer is alive: a page that comes back before its next tick keeps
        // that timer instead of starting another one.
        bool polling;
        public DaemonsPage()
        {
            this.InitializeComponent();
            Title = "Daemons - " + Main.ActiveServer.Name;
            myAPI = RestService.For<ICloudServerAPI>(Main.ActiveServer.ServerAddress);

            DaemonList = new List<DaemonItem>();
            tapGestureRecognizer = new TapGestureRecognizer();
            // One recognizer is shared by every tile, so the handler finds its daemon through the
            // sender's AutomationId rather than through a captured item.
            tapGestureRecognizer.Tapped += (s, e) =>
            {
                // The exact type is compared, so only a plain Frame sender is handled.
                if (s.GetType() == typeof(Frame))
                {
                    Frame tile = (Frame)s;
                    DaemonItem item = DaemonList.Find(x => x.Id == tile.AutomationId);
                    if (item != null)
                    {
                        DaemonDetailPage det = new DaemonDetailPage(item);
                        // Hooked so that returning from the detail page restarts polling and
                        // forces a refresh.
                        det.Disappearing += DetailPage_Disappearing;
                        Navigation.PushAsync(det);
                    }
                }
            };
            // The returned task is not awaited, so construction finishes while the first request
            // is still in flight.
            Refresh(true);

            // polling is still false during construction, so this always starts the first timer.
            // Returning false from the callback ends the timer, and that same value is stored in
            // polling.
            if (!polling) Device.StartTimer(TimeSpan.FromSeconds(5), () =>
            {
                if (restart)
                {
                    Refresh(false);
                }
                return polling = restart;
            });
            polling = true;

        }
        protected override void OnDisappearing()
        {
            // Only clears the flag; the running timer stops at its next tick, when it sees restart
            // false and stores false in polling.
            restart = false;
        }
        protected override void OnAppearing()
        {
            // If the page returns before that tick, polling is still true, so no second timer
            // starts and the old one simply carries on.
            restart = true;
            if (!polling) Device.StartTimer(TimeSpan.FromSeconds(5), () =>
            {
                if (restart)
                {
                    Refresh(false);
                }
                return polling = restart;
            });
            polling = true;
            // Refreshes at once instead of waiting up to five seconds for the next tick.
            Refresh(false);
        }
        async void DetailPage_Disappearing(object sender, EventArgs e)
        {
            // A timer is started again here when the flag has ended the earlier one while the
            // detail page was open.
            restart = true;
            if (!polling) Device.StartTimer(TimeSpan.FromSeconds(5), () =>
            {
                if (restart)
                {
                    Refresh(false);
                }
                return polling = restart;
            });
            polling = true;
            // If a timer-driven refresh is already running, isBusy makes this call return without
            // doing anything.
            await Refresh(true);
        }
        async Task Refresh(bool showbusy)
        {
            // Overlapping calls return immediately rather than queueing.
            if (isBusy == false)
            {
                isBusy = true;
                try
                {
                    UserTask UserParams;
                    var Status = "";
                    try
                    {
                        UserParams = new UserTask();
                        UserParams.Token = Main.MainUser.Token;
                        UserParams.DeviceID = Main.DeviceID;
                        // The previous checksum goes out with the authorized daemon list so the
                        // server can tell whether anything changed.
                        UserParams.Param1 = new string[] { Main.MainUser.AuthorizedDaemons, checksum };
                        UserParams.Task = "DaemonStatus";
                        Status = await myAPI.UserTask(UserParams);

                        // Drops the first and last character of the reply, decodes the rest as
                        // Base64 and reads the bytes as ASCII. A malformed reply throws and is
                        // handled by the catch below.
                        Status = Encoding.ASCII.GetString(Convert.FromBase64String(Status.Substring(1, Status.Length - 2)));
                        if (Status == "ERROR:INVALID ACCESS")
                        {
                            await DisplayAlert("Error", "Invalid Access!", "Ok");
                            // The return still runs the finally block, so isBusy and the indicator
                            // are reset before the page is left.
                            Application.Current.MainPage = new ServersPage();
                            return;
                        }
                        if (!(Status.Equals("NOCHANGE")))
                        {
                            //get checksum string from the status string
                            checksum = System.Text.RegularExpressions.Regex.Replace(Status, ".+CHECKSUM:(.+)", "$1");
                            // Regex.Replace returns its input unchanged when there is no match, so
                            // equality here means the reply had no CHECKSUM marker. The grid is
                            // then left as it was, though checksum now holds the whole reply.
                            // Because the leading .+ is greedy, the text after the last CHECKSUM:
                            // is taken.
                            if (checksum != Status)
                            {
                                //remove checksum from the status string
                                Status = System.Text.RegularExpressions.Regex.Replace(Status, "(.+)CHECKSUM:.+", "$1");
                                int col = 0;
                                int row = 0;
                                // The grid, its row definitions and DaemonList are cleared
                                // together so that tiles and items stay in step.
                                gridDaemons.Children.Clear();
                                gridDaemons.RowDefinitions.Clear();
                                DaemonList.Clear();

                                // Records are separated by "]@[", and a trailing separator yields
                                // an empty string, which is skipped. Inside a record, "]#["
                                // separates name, state, description and health, in that order. A
                                // record with fewer than four fields throws
                                // IndexOutOfRangeException, which the outer catch handles.
                                foreach (string record in Status.Split(new string[] { "]@[" }, StringSplitOptions.None))
                                {
                                    if (record != "")
                                    {
                                        string name = record.Split(new string[] { "]#[" }, StringSplitOptions.None)[0];
                                        string state = record.Split(new string[] { "]#[" }, StringSplitOptions.None)[1];
                                        string desc = record.Split(new string[] { "]#[" }, StringSplitOptions.None)[2];
                                        string health = record.Split(new string[] { "]#[" }, StringSplitOptions.None)[3];

                                        DaemonItem Item = new DaemonItem();
                                        // The same value becomes the tile's AutomationId, which is
                                        // how the tap handler finds this item.
                                        Item.Id = "id" + name;
                                        Item.Name = name;
                                        Item.Description = desc;
                                        Item.Status = state;
                                        // Responsive receives the same fourth field as health.
                                        Item.Responsive = record.Split(new string[] { "]#[" }, StringSplitOptions.None)[3];
                                        DaemonList.Add(Item);
                                                                                Frame tile = new Frame
                                        {
                                            AutomationId = Item.Id,
                                            CornerRadius = 10,
                                            HasShadow = true,
                                            HorizontalOptions = LayoutOptions.FillAndExpand,
                                            VerticalOptions = LayoutOptions.FillAndExpand,
                                            IsClippedToBounds = false,
                                            Padding = 0,
                                            Margin = 0
                                        };


                                        StackLayout sl = new StackLayout
                                        {
                                            HorizontalOptions = LayoutOptions.Center,
                                            VerticalOptions = LayoutOptions.Center
                                        };
                                        Image image = new Image { Source = "service.png", HeightRequest = 32, Margin = new Thickness(0, 5, 0, 0) };
                                        sl.Children.Add(image);

                                        Label lbl = new Label
                                        {
                                            Text = "Daemon#" + name.PadLeft(2, '0'),
                                            TextColor = Color.White,
                                            FontAttributes = FontAttributes.Bold,
                                            HorizontalTextAlignment = TextAlignment.Center,
                                            VerticalTextAlignment = TextAlignment.Center
                                        };
                                        sl.Children.Add(lbl);
                                        if (!desc.Equals(""))
                                        {
                                            Label lbl2 = new Label
                                            {
                                                FontSize = 12,
                                                HorizontalTextAlignment = TextAlignment.Center,
                                                VerticalTextAlignment = TextAlignment.Center,
                                                Text = desc,
                                                TextColor = Color.White,
                                                Margin = new Thickness(0, 3, 0, 3)
                                            };
                                            sl.Children.Add(lbl2);
                                        }
                                        tile.GestureRecognizers.Add(tapGestureRecognizer);

                                        tile.Content = sl;
                                        // Running tiles are colored by health: green for healthy,
                                        // a custom hex color for stale and DarkKhaki otherwise.
                                        // Stopped is red, and any other state is DarkKhaki.
                                        switch (state)
                                        {
                                            case "Running":
                                                switch (health)
                                                {
                                                    case "healthy": tile.BackgroundColor = Color.Green;
                                                        break;
                                                    case "stale": tile.BackgroundColor = Color.FromHex("#a0c30d");
                                                        break;
                                                    default: //"unknown"
                                                        tile.BackgroundColor = Color.DarkKhaki;
                                                        break;
                                                }
                                                break;
                                            case "Stopped":
                                                tile.BackgroundColor = Color.Red;
                                                break;
                                            default: //"unknown"
                                                tile.BackgroundColor = Color.DarkKhaki;
                                                break;
                                        }
                                        gridDaemons.Children.Add(tile, col, row);

                                        // Fills rows left to right and wraps when the column count
                                        // reaches NumColumnsDaemons. With 3 columns, five records
                                        // land at (0,0), (1,0), (2,0), (0,1) and (1,1).
                                        col++;
                                        if (col.Equals(Main.ActiveServer.NumColumnsDaemons))
                                        {
                                            row++;
                                            col = 0;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure, whether network, decoding or parsing, logs the user off,
                        // marks the server disconnected and replaces the whole main page, with
                        // Servers set as the start page.
                        await DisplayAlert("Error", "Could not retrieve data from server!\n" + ex.Message, "Ok");
                        Main.MainUser.LoggedOn = false;
                        Main.ActiveServer.Connected = false;
                        Main.ActiveServer.StartPage = "Servers";
                        Application.Current.MainPage = new MyMasterPage();
                    }
                }
                finally
                {
                    // Runs on every path, including the early return on invalid access, so a
                    // failed refresh never leaves later refreshes blocked or the busy indicator
                    // showing.
                    isBusy = false;
                    aiBusy.IsVisible = false;
                }
            }
        }
    }
}
