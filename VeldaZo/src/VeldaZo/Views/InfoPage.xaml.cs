/*
 * Shows details for the active server: name, version and daemon count taken from Main, plus
 * uptime, license, daemon status and monitor status fetched from the server. Every request goes
 * through one Refit client built from the server address and sends a UserTask carrying the user's
 * token and device ID. The reply is a quoted Base64 string, which is unquoted and decoded as
 * ASCII; text starting with "ERROR" counts as a failure. The daemon and monitor sections appear
 * only when the user's flags allow them, and each re-fetches its status when the page it opens
 * disappears. Rebooting is limited to administrators and needs two confirmations.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.CommunityToolkit.UI.Views.Options;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using VeldaZo.API;
using VeldaZo.Models;
using static Xamarin.Forms.Application;

namespace VeldaZo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InfoPage : ContentPage

    {
        /// <summary>
        /// Created once in the constructor for the active server's address, and used by every
        /// request on this page.
        /// </summary>
        private ICloudServerAPI myAPI;
        /// <summary>
        /// Assigned only when the matching permission flag is set, so it stays null otherwise.
        /// </summary>
        private TapGestureRecognizer tapGestureRecognizerDaemon;
        private TapGestureRecognizer tapGestureRecognizerMonitor;

        public InfoPage()
        {
            InitializeComponent();
            Title = "Info - " + Main.ActiveServer.Name;
            myAPI = Refit.RestService.For<ICloudServerAPI>(Main.ActiveServer.ServerAddress);

            // These tasks are not awaited, so the constructor returns before any reply arrives.
            // Each method runs up to its network call, and its labels fill in later when that call
            // completes.
            GetSystemUptime();
            GetLicenseInfo();

            if (Main.MainUser.AllowDaemonStatus)
            {

                tapGestureRecognizerDaemon = new TapGestureRecognizer();
                // Each tap builds a new DaemonsPage and subscribes to its Disappearing event, so
                // the daemon status reloads when that page stops being shown.
                tapGestureRecognizerDaemon.Tapped += (s, e) =>
                {
                    DaemonsPage p = new DaemonsPage();
                    p.Disappearing += DaemonsPage_Disappearing;
                    Navigation.PushAsync(p);
                };

                slDaemonStatus.GestureRecognizers.Add(tapGestureRecognizerDaemon);
                slDaemonStatus.IsVisible = true;
                GetDaemonStatus();
            }


            if (Main.MainUser.AllowProcesMonitor)
            {

                tapGestureRecognizerMonitor = new TapGestureRecognizer();
                // Works the same way as the daemon section: a new MonitorPage on each tap, and a
                // status refresh when it disappears.
                tapGestureRecognizerMonitor.Tapped += (s, e) =>
                {
                    MonitorPage p = new MonitorPage();
                    p.Disappearing += MonitorPage_Disappearing;
                    Navigation.PushAsync(p);
                };

                slMonitorStatus.GestureRecognizers.Add(tapGestureRecognizerMonitor);
                slMonitorStatus.IsVisible = true;
                GetMonitorStatus();
            }

            // These header values are read from Main as they already are; this page sends no
            // request for them.
            lblComputerName.Text = Main.infoComputername;
            lblVersion.Text = Main.infoVersion;
            lblDaemons.Text = Main.infoNumDaemons;


            // Only the button's visibility depends on the Administrator flag. CmdReboot_Clicked
            // does not check the flag again.
            cmdReboot.IsVisible = Main.MainUser.Administrator;
        }

        /// <summary>
        /// Must be async void because it is an event handler. The refresh still runs after the
        /// child page has gone.
        /// </summary>
        private async void DaemonsPage_Disappearing(object sender, EventArgs e)
        {
            await GetDaemonStatus();
        }

        private async void MonitorPage_Disappearing(object sender, EventArgs e)
        {
            await GetMonitorStatus();
        }

        private async Task GetSystemUptime()
        {
            try
            {
                lblUptime.Text = "";

                UserTask myTask = new UserTask
                {
                    Token = Main.MainUser.Token,
                    DeviceID = Main.DeviceID,
                    Param1 = new string[] { },
                    Task = "SystemUptime"
                };

                string jsonRes = await myAPI.UserTask(myTask);

                // For a 10-character reply, Substring(1, 8) drops the quotes at index 0 and index
                // 9. A reply shorter than 2 characters, or one that is not valid Base64, throws,
                // and the catch below shows "??".
                var encData = jsonRes.Substring(1, jsonRes.Length - 2); // Remove the starting and ending quotes
                jsonRes = System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(encData)); // Convert back to a string

                // There are three outcomes: decoded text shown after a ">" prefix, "?" for a
                // server reply starting with "ERROR", and "??" for any exception.
                if (!jsonRes.StartsWith("ERROR"))
                {
                    lblUptime.Text = ">" + jsonRes;
                }
                else
                {
                    lblUptime.Text = "?";
                }
            }
            catch (Exception)
            {
                lblUptime.Text = "??";
            }
            finally
            {
                // Runs on every outcome, so the uptime spinner never stays visible.
                aiBusy.IsVisible = false;
            }
        }

        private async Task GetLicenseInfo()
        {
            try
            {
                lblLicense.Text = "";

                UserTask myTask = new UserTask
                {
                    Token = Main.MainUser.Token,
                    DeviceID = Main.DeviceID,
                    Param1 = new string[] { },
                    Task = "LicenseInfo"
                };

                string jsonRes = await myAPI.UserTask(myTask);

                var encData = jsonRes.Substring(1, jsonRes.Length - 2); // Remove the starting and ending quotes
                jsonRes = System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(encData)); // Convert back to a string

                // Same pattern as the uptime request, except the decoded text is shown without a
                // prefix.
                if (!jsonRes.StartsWith("ERROR"))
                {
                    lblLicense.Text = jsonRes;
                }
                else
                {
                    lblLicense.Text = "?";
                }
            }
            catch (Exception)
            {
                lblLicense.Text = "??";
            }
            finally
            {
                aiBusyLicense.IsVisible = false;
            }
        }

        private async Task GetDaemonStatus()
        {
            // The label is hidden and the spinner shown before the request. The outer finally
            // reverses both steps.
            lblDaemonStatus.IsVisible = false;
            aiBusyDaemons.IsVisible = true;

            try
            {
                // The inner catch reports the failure in an alert. The outer finally still
                // restores the label and spinner if awaiting that alert throws.
                try
                {
                    // Stays as the shown text if the request fails before a reply is decoded.
                    lblDaemonStatus.Text = "{unknown}";

                    UserTask myTask = new UserTask
                    {
                        Token = Main.MainUser.Token,
                        DeviceID = Main.DeviceID,
                        Param1 = new string[] { Main.MainUser.AuthorizedDaemons, "" },
                        Task = "DaemonStatusInfo"
                    };

                    string jsonRes = await myAPI.UserTask(myTask);

                    var encData = jsonRes.Substring(1, jsonRes.Length - 2); // Remove the starting and ending quotes
                    jsonRes = System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(encData)); // Convert back to a string

                    lblDaemonStatus.Text = jsonRes;

                    // A case-sensitive prefix check: "ERROR: x" turns dark red here, while the
                    // exact word "Error" is handled by the switch below.
                    if (jsonRes.StartsWith("ERROR"))
                    {
                        lblDaemonStatus.TextColor = Color.DarkRed;
                    }
                    else
                    {
                        // Only the exact replies "Ok", "Warning" and "Error" set a color. Any
                        // other text keeps whatever color the label had from an earlier refresh.
                        switch (jsonRes)
                        {
                            case "Ok":
                                lblDaemonStatus.TextColor = Color.DarkGreen;
                                break;
                            case "Warning":
                                lblDaemonStatus.TextColor = Color.Orange;
                                break;
                            case "Error":
                                lblDaemonStatus.TextColor = Color.DarkRed;
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Get Daemon Status", ex.Message, "Ok");
                }
            }
            finally
            {
                aiBusyDaemons.IsVisible = false;
                lblDaemonStatus.IsVisible = true;
            }
        }

        /// <summary>
        /// Unlike the daemon status, a failure here writes the exception message into the label
        /// instead of showing an alert.
        /// </summary>
        private async Task GetMonitorStatus()
        {
            lblMonitorStatus.IsVisible = false;
            aiBusyMonitor.IsVisible = true;


            try
            {
                UserTask myTask = new UserTask
                {
                    Token = Main.MainUser.Token,
                    DeviceID = Main.DeviceID,
                    Param1 = new string[] { Main.MainUser.ProcesMonitorServers, "" },
                    Task = "MonitorStatusInfo"
                };

                string jsonRes = await myAPI.UserTask(myTask);

                var encData = jsonRes.Substring(1, jsonRes.Length - 2); // Remove the starting and ending quotes
                jsonRes = System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(encData)); // Convert back to a string


                lblMonitorStatus.Text = jsonRes;

                if (jsonRes.StartsWith("ERROR"))
                {
                    lblMonitorStatus.TextColor = Color.DarkRed;
                }
                else
                {
                    switch (jsonRes)
                    {
                        case "Ok":
                            lblMonitorStatus.TextColor = Color.DarkGreen;
                            break;
                        case "Warning":
                            lblMonitorStatus.TextColor = Color.Orange;
                            break;
                        case "Error":
                            lblMonitorStatus.TextColor = Color.DarkRed;
                            break;
                    }
                }

            }
            catch (Exception ex)
            {
                lblMonitorStatus.Text = ex.Message;
            }
            finally
            {
                aiBusyMonitor.IsVisible = false;
                lblMonitorStatus.IsVisible = true;
            }
        }

        /// <summary>
        /// Cancelling either confirmation ends the handler with nothing sent. The request goes out
        /// only after both dialogs return true.
        /// </summary>
        private async void CmdReboot_Clicked(object sender, EventArgs e)
        {
            try
            {
                bool answer = await DisplayAlert("Reboot Server", "Are you sure you want to reboot the server?", "Yes", "Cancel");
                if (answer)
                {
                    bool answer2 = await DisplayAlert("Reboot Server", "Are you really sure you want to reboot the server?", "Yes", "Cancel");
                    if (answer2)
                    {
                        UserTask myTask = new UserTask
                        {
                            Token = Main.MainUser.Token,
                            DeviceID = Main.DeviceID,
                            Param1 = new string[] { },
                            Task = "RebootServer"
                        };

                        string jsonRes = await myAPI.UserTask(myTask);

                        var encData = jsonRes.Substring(1, jsonRes.Length - 2); // Remove the starting and ending quotes
                        jsonRes = System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(encData)); // Convert back to a string

                        // The decoded server reply is itself the toast text: a green toast unless
                        // the reply starts with "ERROR", then red.
                        if (!jsonRes.StartsWith("ERROR"))
                        {
                            await this.DisplayToastAsync(new ToastOptions { MessageOptions = new MessageOptions { Message = jsonRes }, BackgroundColor = Color.Green, CornerRadius = 10 });

                        }
                        else
                        {
                            await this.DisplayToastAsync(new ToastOptions { MessageOptions = new MessageOptions { Message = jsonRes }, BackgroundColor = Color.Red, CornerRadius = 10 });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This also covers malformed replies, since unquoting and Base64 decoding happen
                // inside the same try block.
                await DisplayAlert("Reboot", ex.Message, "Ok");
            }
        }
    }
}
