/*
 * Shows the active server's tickets in a picker and, for the chosen ticket, builds a preview of
 * labels and divider lines from the server's layout data. The Run button then opens TicketItemPage
 * for that ticket. Every request goes through one Refit client as a UserTask carrying the user's
 * token and device ID. Each reply is a base64 string wrapped in one character at each end and is
 * decoded as ASCII. The ticket list is fetched once, when the page is built, and tickets are
 * matched back to picker entries by Name. An "invalid access" reply sends the user back to
 * ServersPage.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Solsato.Models;
using VeldaZo.Models;
using Refit;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VeldaZo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TicketsPage : ContentPage
    {
        /// <summary>
        /// Bound once to the address of the server that is active when the page is created, so a
        /// later change of Main.ActiveServer does not affect this page.
        /// </summary>
        private readonly API.ICloudServerAPI myAPI;
        /// <summary>
        /// Kept in step with pickTickets: each ticket added here also adds its Name to the picker.
        /// Lookups match by Name, so when two tickets share a name the first one is always used.
        /// </summary>
        private readonly List<Ticket> TicketList;

        public TicketsPage()
        {
            InitializeComponent();
            Title = "Tickets - " + Main.ActiveServer.Name;

            myAPI = RestService.For<API.ICloudServerAPI>(Main.ActiveServer.ServerAddress);

            TicketList = new List<Ticket>();
            // The call is async void, so the constructor returns before the list arrives; the
            // finally block reveals the picker once loading ends.
            LoadTickets();
        }

        /// <summary>
        /// Being async void, no caller can observe a failure, so every exception is caught here and
        /// shown in an alert.
        /// </summary>
        private async void LoadTickets()
        {
            try
            {
                pickTickets.Items.Clear();

                var request = new UserTask
                {
                    Token = Main.MainUser.Token,
                    DeviceID = Main.DeviceID,
                    Param1 = new string[] { Main.MainUser.WEB_USER, Main.MainUser.Group },
                    Task = "GetTicketList",
                };

                var Status = await myAPI.UserTask(request);
                // Drops the first and last characters, then decodes. For example, "\"QUJD\""
                // becomes "QUJD" and then "ABC". A reply shorter than two characters throws and
                // ends up in the catch block.
                Status = Encoding.ASCII.GetString(Convert.FromBase64String(Status.Substring(1, Status.Length - 2)));

                if (Status == @"ERROR:INVALID ACCESS")
                {
                    await DisplayAlert("Error", @"Invalid Access!", "Ok");
                    // Replaces the whole navigation root. The return skips parsing, but the
                    // finally block still runs.
                    Application.Current.MainPage = new ServersPage();
                    return;
                }

                // Records are split on "]#[" and their fields on "]@[". For example,
                // "A]@[d]@[1]#[" yields "A]@[d]@[1" and a trailing "", which is skipped. A record
                // with fewer than three fields throws, and tickets added before it are kept.
                foreach (var item in Status.Split(new string[] { @"]#[" }, StringSplitOptions.None))
                {
                    if (item.Equals(""))
                        continue;

                    var ticket = new Ticket()
                    {
                        Name = item.Split(new string[] { @"]@[" }, StringSplitOptions.None)[0],
                        Description = item.Split(new string[] { @"]@[" }, StringSplitOptions.None)[1],
                        Interactive = item.Split(new string[] { @"]@[" }, StringSplitOptions.None)[2]
                    };

                    TicketList.Add(ticket);
                    pickTickets.Items.Add(ticket.Name);
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Load Tickets", ex.Message, "Ok");
            }
            finally
            {
                // Runs after success, failure and the invalid-access return alike.
                aiBusy.IsVisible = false;
                lblSelect.IsVisible = true;
                pickTickets.IsVisible = true;
            }
        }

        private async void CmdRun_Clicked(object sender, EventArgs e)
        {
            var selTicket = TicketList.Find(x => x.Name == pickTickets.Items[pickTickets.SelectedIndex]);

            await Navigation.PushAsync(new TicketItemPage(selTicket));
        }

        /// <summary>
        /// Rebuilds the description and the content preview for each new selection. cmdRun is
        /// enabled only after every entry has been processed without error.
        /// </summary>
        private async void PickTickets_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                var selTicket = TicketList.Find(x => x.Name == pickTickets.Items[pickTickets.SelectedIndex]);

                lblDescription.Text = selTicket.Description;

                // Cleared before the request so that content from the previous selection is never
                // mixed with the new content.
                slContent.Children.Clear();

                var request = new UserTask
                {
                    Token = Main.MainUser.Token,
                    DeviceID = Main.DeviceID,
                    Param1 = new string[] { selTicket.Name },
                    Task = "GetTicketData",
                };

                var Status = await myAPI.UserTask(request);
                // A later selection owns the content now; this one stops after each request.
                if (pickTickets.SelectedItem?.ToString() != selTicket.Name) return;
                Status = Encoding.ASCII.GetString(Convert.FromBase64String(Status.Substring(1, Status.Length - 2)));

                if (Status == @"ERROR:INVALID ACCESS")
                {
                    await DisplayAlert("Error", @"Invalid Access!", "Ok");
                    Application.Current.MainPage = new ServersPage();
                    return;
                }

                // Entries are split on "]:[" and fields on "]#[". Field 0 is the type, with any
                // "]@[" suffix dropped, and field 4 must be "1" for the entry to show. For
                // example, "Info]@[x]#[a]#[b]#[c]#[1]#[Hi" gives type "Info" and a label reading
                // "Hi". Types other than Info and Line are ignored.
                foreach (var item in Status.Split(new string[] { @"]:[" }, StringSplitOptions.None))
                {
                    var type = item.Split(new string[] { @"]#[" }, StringSplitOptions.None)[0];

                    if (type.Contains(@"]@["))
                        type = type.Split(new string[] { @"]@[" }, StringSplitOptions.None)[0];

                    switch (type)
                    {
                        case @"Info":
                            if (item.Split(new string[] { @"]#[" }, StringSplitOptions.None)[4] != @"1")
                                continue;

                            var newLabel = new Label();
                            var parsedText = await GetDefaultText(item.Split(new string[] { @"]#[" }, StringSplitOptions.None)[5]);
                            // Checked again after this await, because the selection may have
                            // changed while the text was loading.
                            if (pickTickets.SelectedItem?.ToString() != selTicket.Name) return;

                            newLabel.Text = parsedText;
                            slContent.Children.Add(newLabel);
                            break;
                        case @"Line":
                            if (item.Split(new string[] { @"]#[" }, StringSplitOptions.None)[4] != @"1")
                                continue;

                            // A full-width BoxView one unit tall, which draws as a horizontal
                            // divider.
                            var newLine = new BoxView();
                            newLine.HorizontalOptions = LayoutOptions.FillAndExpand;
                            newLine.HeightRequest = 1;
                            newLine.Color = Color.DarkGray;
                            slContent.Children.Add(newLine);
                            break;
                    }
                }

                lblDescription.IsVisible = true;
                cmdRun.IsEnabled = true;
            }
            catch (Exception ex)
            {
                await DisplayAlert("Load Ticket Info", ex.Message, "Ok");
            }
        }

        /// <summary>
        /// Text starting with "loadfromtable:" or "loadfromquery:" (in any case) is replaced by the
        /// server's reply; other text is returned unchanged. An error reply is shown and becomes
        /// "", and an exception also yields "".
        /// </summary>
        private async Task<string> GetDefaultText(string data)
        {
            try
            {
                // The first group is greedy, so "loadfromtable:T:C:D" sends "T:C" and "D" as the
                // two parameters.
                if (System.Text.RegularExpressions.Regex.IsMatch(data, @"(?i:loadfromtable:).+:.+"))
                {
                    var LoadFromTable = new UserTask
                    {
                        Token = Main.MainUser.Token,
                        DeviceID = Main.DeviceID,
                        Param1 = new string[] { System.Text.RegularExpressions.Regex.Replace(data, @"(?i:loadfromtable:)(.+):(.+)", @"$1"), System.Text.RegularExpressions.Regex.Replace(data, @"(?i:loadfromtable:)(.+):(.+)", @"$2") },
                        Task = "TicketLoadFromTable",
                    };

                    var result = await myAPI.UserTask(LoadFromTable);
                    data = Encoding.ASCII.GetString(Convert.FromBase64String(result.Substring(1, result.Length - 2)));

                    if (data.StartsWith("ERROR"))
                    {
                        await DisplayAlert("ERROR", data, "Ok");
                        data = "";
                    }
                }
                else if (System.Text.RegularExpressions.Regex.IsMatch(data, @"(?i:loadfromquery:).+"))
                {
                    var LoadFromQuery = new UserTask
                    {
                        Token = Main.MainUser.Token,
                        DeviceID = Main.DeviceID,
                        Param1 = new string[] { System.Text.RegularExpressions.Regex.Replace(data, @"(?i:loadfromquery:)(.+)", @"$1") },
                        Task = "TicketLoadFromQuery",
                    };

                    var result = await myAPI.UserTask(LoadFromQuery);
                    data = Encoding.ASCII.GetString(Convert.FromBase64String(result.Substring(1, result.Length - 2)));

                    if (data.StartsWith("ERROR"))
                    {
                        await DisplayAlert("ERROR", data, "Ok");
                        data = "";
                    }
                }

                // Removes the "{CRLF}" markers rather than turning them into line breaks, so
                // "a{CRLF}b" becomes "ab".
                return data.Replace("{CRLF}", "");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Get Default Text", ex.Message, "Ok");
            }

            return "";
        }
    }
}
