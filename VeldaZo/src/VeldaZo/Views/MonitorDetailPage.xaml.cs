/*
 * Shows one monitored item's name, status, description and HTML info, and for an item of type
 * GROUP polls the server every 15 seconds for its members and draws them as colored tiles in a
 * grid. The constructor fills the fixed fields and, for groups, creates the Refit client, the
 * shared tap handler and the first timer. Refresh sends a MonitorStatus task with the member list
 * and the last checksum, decodes the base64 reply, and rebuilds MonitorList and the grid together
 * so that tapped tiles can be matched to items. The restart and polling flags are set when this
 * page appears or disappears and when a child page closes, and they decide whether the timer keeps
 * running or a new one starts. Tapping a tile opens a nested detail page for that member.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Text;
using Refit;
using VeldaZo.API;
using VeldaZo.Models;

namespace VeldaZo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MonitorDetailPage : ContentPage
    {
        /// <summary>
        /// Assigned only in the constructor's GROUP branch, which is the only path that leads to
        /// Refresh.
        /// </summary>
        private readonly ICloudServerAPI myAPI;
        /// <summary>
        /// One recognizer is shared by every tile, and the sender's AutomationId tells which tile
        /// was tapped.
        /// </summary>
        private TapGestureRecognizer tapGestureRecognizer;
        /// <summary>
        /// Rebuilt along with the grid on each full reply, so a tile's AutomationId ("id" plus
        /// name) can be looked up here.
        /// </summary>
        private List<MonitorItem> MonitorList;
        /// <summary>
        /// Keeps calls from the timer, OnAppearing and a closing child page from overlapping; a
        /// call made while one is running is dropped, not queued.
        /// </summary>
        private bool isBusy;

        /// <summary>
        /// Replaced by the passed item only for groups, and OnAppearing checks its name to decide
        /// whether this page polls.
        /// </summary>
        private MonitorItem group = new MonitorItem();
        /// <summary>
        /// Sent with each request and replaced from every full reply; it is empty on the first
        /// request.
        /// </summary>
        private string checksum = "";
        /// <summary>
        /// Cleared when this page disappears, and the timer reads it on each tick to decide whether
        /// to refresh and keep running.
        /// </summary>
        private bool restart = true;
        // True while a polling timer is alive: a page that comes back before its next tick keeps
        // that timer instead of starting another one.
        bool polling;
        public MonitorDetailPage(MonitorItem item)
        {
            InitializeComponent();

            this.Title = item.Name;
            lblName.Text = item.Name;
            lblDescription.Text = item.Description;
            lblLastUpdate.Text = item.LastUpdate;
            lblStatus.Text = item.Status;
            // A category of "Disk" gives "o_disk.png"; tiles use the same name without the "o_"
            // prefix.
            itemicon.Source = "o_" + item.Category.ToLower() + ".png";
            // An empty Info gets placeholder text so the web view is not blank.
            if (item.Info.Equals(""))
            {
                item.Info = "No extra information available.";
            }
            var html = new HtmlWebViewSource();
            html.Html = "<html><body bgcolor='WhiteSmoke'>" + item.Info + "</body></html>";
            wvInfo.Source = html;

            if (item.Type.Equals("GROUP"))
            {
                // The client is bound to the server address active at construction time.
                myAPI = RestService.For<ICloudServerAPI>(Main.ActiveServer.ServerAddress);
                MonitorList = new List<MonitorItem>();

                tapGestureRecognizer = new TapGestureRecognizer();
                lblHeader.Text = item.Description;
                tapGestureRecognizer.Tapped += (sender, e) =>
                {
                    if (sender.GetType() == typeof(Frame))
                    {
                        Frame myItem = (Frame)sender;
                        // If the list was rebuilt without this tile's item, Find returns null and
                        // nothing opens.
                        MonitorItem data = MonitorList.Find(x => x.Id == myItem.AutomationId);
                        if (data != null)
                        {
                            var dest = new MonitorDetailPage(data);
                            // This page's own OnDisappearing stops its timer when the child is
                            // pushed, so this handler restarts polling when the child goes away.
                            dest.Disappearing += DetailPage_Disappearing;
                            Navigation.PushAsync(dest);
                        }
                    }
                };

                group = item;
                stackItems.IsVisible = true;
                // Not awaited; the isBusy guard makes a later call that arrives during this one
                // return at once.
                Refresh();
                // Returning false stops the timer, and the callback also stores that value in
                // polling. After the page disappears, the next tick ends the timer and lets a
                // later appearance start a fresh one.
                if (!polling) Device.StartTimer(TimeSpan.FromSeconds(15), () =>
                {
                    if (restart)
                    {
                        Refresh();
                    }
                    return polling = restart;
                });
                // Set right after StartTimer so the same check elsewhere does not start a second
                // timer.
                polling = true;
            }
        }

        protected override void OnDisappearing()
        {
            // Only clears restart; the running timer stops itself on its next tick.
            restart = false;
        }

        protected override void OnAppearing()
        {
            // Only a page whose group has a non-empty name polls, and group is replaced only in
            // the constructor's GROUP branch.
            if(!group.Name.Equals(""))
            {
                restart = true;
                if (!polling) Device.StartTimer(TimeSpan.FromSeconds(15), () =>
                {
                    if (restart)
                    {
                        Refresh();
                    }
                    return polling = restart;
                });
                polling = true;

                // Refreshes at once so the grid is current without waiting up to 15 seconds.
                Refresh();
            }
        }

        private async void DetailPage_Disappearing(object sender, EventArgs e)
        {
            restart = true;
            if (!polling) Device.StartTimer(TimeSpan.FromSeconds(15), () =>
            {
                if (restart)
                {
                    Refresh();
                }
                return polling = restart;
            });
            polling = true;
            // Awaited here, but it still returns at once if a refresh from OnAppearing is already
            // running.
            await Refresh();
        }

        private async Task Refresh()
        {
            if (!isBusy)
            {
                try
                {
                    isBusy = true;
                    try
                    {
                        // Members are stored '|'-separated and re-joined with the field separator
                        // before sending, so "a|b" becomes "a]#[b".
                        UserTask task = new UserTask()
                        {
                            Token = Main.MainUser.Token,
                            DeviceID = Main.DeviceID,
                            Param1 = new string[] { group.Members.Replace("|", "]#["), checksum },
                            Task = "MonitorStatus"
                        };

                        var response = await myAPI.UserTask(task);

                        // The reply's first and last characters are dropped before base64
                        // decoding, so a 10-character reply decodes its middle 8. A shorter reply
                        // or invalid base64 throws into the catch below.
                        string Status = Encoding.ASCII.GetString(Convert.FromBase64String(response.Substring(1, response.Length - 2)));

                        if (Status == "ERROR:INVALID ACCESS")
                        {
                            await DisplayAlert("Error", "Invalid Access!", "Ok");
                            // Refused access goes straight to the server list instead of through
                            // the general error path.
                            Application.Current.MainPage = new ServersPage();
                            return;
                        }

                        // On NOCHANGE the grid, the list and the checksum are all kept as they
                        // are.
                        if (!Status.Equals("NOCHANGE"))
                        {
                            // With "A]@[B]@[CHECKSUM:xyz", checksum becomes "xyz" and Status
                            // becomes "A]@[B]@[". The greedy ".+" splits at the last "CHECKSUM:",
                            // and a reply without it is left unchanged.
                            checksum = Regex.Replace(Status, ".+CHECKSUM:(.+)", "$1");
                            Status = Regex.Replace(Status, "(.+)CHECKSUM:.+", "$1");
                            MonitorList.Clear();
                            int row = 0;
                            int col = 0;
                            gridMonitor.Children.Clear();
                            gridMonitor.RowDefinitions.Clear();
                            // Records are separated by "]@[", and an empty piece, such as the one
                            // after a trailing separator, is skipped.
                            foreach (string record in Status.Split(new[] { "]@[" }, StringSplitOptions.None))
                            {
                                if (record != "")
                                {
                                    // Each record needs at least eight "]#["-separated fields:
                                    // name, status, description, info, last update, type, members
                                    // and category. Fewer makes an index throw into the catch.
                                    string name = record.Split(new[] { "]#[" }, StringSplitOptions.None)[0];
                                    string status = record.Split(new[] { "]#[" }, StringSplitOptions.None)[1];
                                    string description = record.Split(new[] { "]#[" }, StringSplitOptions.None)[2];
                                    string info = record.Split(new[] { "]#[" }, StringSplitOptions.None)[3];
                                    string lastupdate = record.Split(new[] { "]#[" }, StringSplitOptions.None)[4];

                                    MonitorItem item = new MonitorItem();
                                    // Two records with the same name give tiles that all open the
                                    // first matching item.
                                    item.Id = "id" + name;
                                    item.Name = name;
                                    item.Status = status;
                                    item.Description = description;
                                    item.LastUpdate = lastupdate;
                                    item.Info = info;
                                    item.Type = record.Split(new[] { "]#[" }, StringSplitOptions.None)[5];
                                    item.Members = record.Split(new[] { "]#[" }, StringSplitOptions.None)[6];
                                    item.Category = record.Split(new[] { "]#[" }, StringSplitOptions.None)[7];
                                    MonitorList.Add(item);
                                    Frame cell = new Frame();
                                    cell.AutomationId = item.Id;
                                    cell.CornerRadius = 10;
                                    cell.HasShadow = true;
                                    cell.HorizontalOptions = LayoutOptions.FillAndExpand;
                                    cell.VerticalOptions = LayoutOptions.FillAndExpand;
                                    cell.IsClippedToBounds = false;
                                    cell.Padding = 0;
                                    cell.Margin = 0;
                                    var cellStack = new StackLayout();
                                    cellStack.Orientation = StackOrientation.Vertical;
                                    cellStack.HorizontalOptions = LayoutOptions.Center;
                                    cellStack.VerticalOptions = LayoutOptions.Center;
                                    Image icon = new Image();
                                    icon.Source = item.Category.ToLower() + ".png";
                                    icon.HeightRequest = 32;
                                    icon.Margin = new Thickness(0, 5, 0, 0);
                                    Label label = new Label();
                                    label.Text = name;
                                    label.TextColor = Color.White;
                                    label.FontAttributes = FontAttributes.Bold;

                                    cell.GestureRecognizers.Add(tapGestureRecognizer);
                                    cellStack.Children.Add(icon);
                                    cellStack.Children.Add(label);
                                    cell.Content = cellStack;
                                    // "Ok" is green, "Error" red and "Expired" gray; any other
                                    // status is orange.
                                    switch (status)
                                    {
                                        case "Ok":
                                            cell.BackgroundColor = Color.Green;
                                            break;
                                        case "Error":
                                            cell.BackgroundColor = Color.Red;
                                            break;
                                        case "Expired":
                                            cell.BackgroundColor = Color.Gray;
                                            break;
                                        default:
                                            cell.BackgroundColor = Color.Orange;
                                            break;
                                    }
                                    gridMonitor.Children.Add(cell, col, row);
                                    col++;
                                    // With NumColumnsMonitor set to 3, tiles 0–2 fill row 0 and
                                    // tile 3 starts row 1. A value below 1 never matches after the
                                    // increment, so every tile stays in row 0.
                                    if (col.Equals(Main.ActiveServer.NumColumnsMonitor))
                                    {
                                        row++;
                                        col = 0;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure, whether network, decoding or a malformed record, ends the
                        // session: the user is marked logged off, the server is marked
                        // disconnected with start page "Servers", and the app restarts at
                        // MyMasterPage. isBusy stays true while the alert is open, so timer ticks
                        // are skipped meanwhile.
                        await DisplayAlert("Error", "Could not retrieve data from server!\n" + ex.Message, "Ok");
                        Main.MainUser.LoggedOn = false;
                        Main.ActiveServer.Connected = false;
                        Main.ActiveServer.StartPage = "Servers";
                        Application.Current.MainPage = new MyMasterPage();
                    }
                }
                finally
                {
                    // Runs on every path, including the invalid-access return, so later refreshes
                    // can run again and the busy indicator is hidden.
                    isBusy = false;
                    aiBusy.IsVisible = false;
                }
            }
        }
    }
}
