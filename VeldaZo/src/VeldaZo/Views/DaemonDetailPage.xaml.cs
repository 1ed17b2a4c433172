using VeldaZo.API;
using VeldaZo.Models;
using Refit;
using System;
using System.Text;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VeldaZo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DaemonDetailPage : ContentPage
    {
        readonly ICloudServerAPI myAPI;
        readonly string service = "";
        readonly string daemonid = "";


        public DaemonDetailPage(DaemonItem item)
        {
            InitializeComponent();

            // The server addresses the service by this prefixed name, while daemonid keeps the
            // bare name for logging requests and page titles.
            service = "solsato8d" + item.Name;
            daemonid = item.Name;
            // PadLeft(2, '0') turns "7" into "07" and leaves names of two or more characters
            // unchanged.
            this.Title = "Daemon#" + item.Name.PadLeft(2, '0');
            lblName.Text = "Daemon#" + item.Name.PadLeft(2, '0');
            lblDescription.Text = item.Description;
            lblStatus.Text = item.Status;

            // Visibility follows the user's rights. The buttons start disabled in the XAML and
            // only UpdateStatus enables them once the live status is known.
            cmdStart.IsVisible = Models.Main.MainUser.AllowControlDaemons;
            cmdStop.IsVisible = Models.Main.MainUser.AllowControlDaemons;
            cmdRestart.IsVisible = Models.Main.MainUser.AllowControlDaemons;
            cmdViewLogging.IsVisible = Models.Main.MainUser.AllowLogging;

            myAPI = RestService.For<ICloudServerAPI>(Models.Main.ActiveServer.ServerAddress);
            // The first status fetch runs without being awaited so the constructor can return.
            // UpdateStatus catches its own exceptions, so nothing escapes unobserved.
            _ = UpdateStatus();
        }

        private async void CmdStop_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (await DisplayAlert("Stop Service", "Are you sure you want to stop the service?", "Yes", "Cancel"))
                {
                    overlay.IsVisible = true;

                    UserTask task = new UserTask()
                    {
                        Token = Models.Main.MainUser.Token,
                        DeviceID = Models.Main.DeviceID,
                        Task = "StopService",
                        Param1 = new string[] { service, "" }
                    };
                    string result = await myAPI.UserTask(task);
                    // The reply is a quoted string wrapping Base64 text. Substring(1, Length - 2)
                    // drops the first and last character: a 10-character reply keeps characters 1
                    // to 8. A reply shorter than 2 characters throws and reaches the catch below.
                    result = Encoding.ASCII.GetString(Convert.FromBase64String(result.Substring(1, result.Length - 2)));
                    // An exact match is needed here, because other replies are compared by prefix
                    // or as plain text.
                    if (result == "ERROR:INVALID ACCESS")
                    {
                        await DisplayAlert("Error", "Invalid Access!", "Ok");
                        Application.Current.MainPage = new ServersPage();
                        return;
                    }

                    // The status is refreshed before the result is judged, so the buttons reflect
                    // the service state even if the later prompts are cancelled.
                    await UpdateStatus();
                    // The overlay is hidden while the user decides on forced termination. It is
                    // shown again only if they choose to terminate.
                    overlay.IsVisible = false;
                    // TIMEOUT must match exactly. Any other reply falls to the toast in the else
                    // branch, red for one starting with ERROR and green otherwise.
                    if (result.Equals("TIMEOUT"))
                    {
                        if (await DisplayAlert("Error", "Timeout stopping service.\n\nTerminate service?", "Yes", "Cancel"))
                        {
                            overlay.IsVisible = true;
                            // This is the same task as the plain stop, but the second parameter
                            // "force" asks for termination instead of the empty value.
                            task = new UserTask()
                            {
                                Token = Models.Main.MainUser.Token,
                                DeviceID = Models.Main.DeviceID,
                                Task = "StopService",
                                Param1 = new string[] { service, "force" }
                            };
                            result = await myAPI.UserTask(task);
                            result = Encoding.ASCII.GetString(Convert.FromBase64String(result.Substring(1, result.Length - 2)));
                            await UpdateStatus();
                            // Errors are detected by prefix, so any reply starting with ERROR
                            // shows in red and everything else shows in green.
                            if (result.StartsWith("ERROR"))
                            {
                                await this.DisplayToastAsync(new Xamarin.CommunityToolkit.UI.Views.Options.ToastOptions
                                {
                                    MessageOptions = new Xamarin.CommunityToolkit.UI.Views.Options.MessageOptions
                                    {
                                        Message = result
                                    },
                                    BackgroundColor = Color.Red,
                                    CornerRadius = 10
                                });
                            }
                            else
                            {
                                await this.DisplayToastAsync(new Xamarin.CommunityToolkit.UI.Views.Options.ToastOptions
                                {
                                    MessageOptions = new Xamarin.CommunityToolkit.UI.Views.Options.MessageOptions
                                    {
                                        Message = result
                                    },
                                    BackgroundColor = Color.Green,
                                    CornerRadius = 10
                                });
                            }

                        }
                    }
                    else
                    {
                        await this.DisplayToastAsync(new Xamarin.CommunityToolkit.UI.Views.Options.ToastOptions
                        {
                            MessageOptions = new Xamarin.CommunityToolkit.UI.Views.Options.MessageOptions
                            {
                                Message = result
                            },
                            BackgroundColor = result.StartsWith("ERROR") ? Color.Red : Color.Green,
                            CornerRadius = 10
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Stop", ex.Message, "Ok");
            }
            finally
            {
                // The finally block hides the overlay on every path, including cancel, early
                // errors and exceptions.
                overlay.IsVisible = false;
            }


        }

        private async void CmdStart_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (await DisplayAlert("Start Service", "Are you sure you want to start the service?", "Yes", "Cancel"))
                {
                    overlay.IsVisible = true;

                    UserTask task = new UserTask()
                    {
                        Token = Models.Main.MainUser.Token,
                        DeviceID = Models.Main.DeviceID,
                        Task = "StartService",
                        Param1 = new string[] { service }
                    };
                    string result = await myAPI.UserTask(task);
                    result = Encoding.ASCII.GetString(Convert.FromBase64String(result.Substring(1, result.Length - 2)));

                    await UpdateStatus();
                    // This checks the start reply, not the refreshed status. The toast colour
                    // reflects what the server answered for the command.
                    if (result.StartsWith("ERROR"))
                    {

                        await this.DisplayToastAsync(new Xamarin.CommunityToolkit.UI.Views.Options.ToastOptions
                        {
                            MessageOptions = new Xamarin.CommunityToolkit.UI.Views.Options.MessageOptions
                            {
                                Message = result
                            },
                            BackgroundColor = Color.Red,
                            CornerRadius = 10
                        });
                    }
                    else
                    {

                        await this.DisplayToastAsync(new Xamarin.CommunityToolkit.UI.Views.Options.ToastOptions
                        {
                            MessageOptions = new Xamarin.CommunityToolkit.UI.Views.Options.MessageOptions
                            {
                                Message = result
                            },
                            BackgroundColor = Color.Green,
                            CornerRadius = 10
                        });
                    }

                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Start", ex.Message, "Ok");
            }
            finally
            {
                overlay.IsVisible = false;
            }

        }

        /// <summary>
        /// This fetches the live status, shows it, and sets which control buttons are enabled. Any
        /// failure logs the user off and returns to the master page.
        /// </summary>
        private async Task UpdateStatus()
        {

            try
            {
                UserTask task = new UserTask()
                {
                    Token = Models.Main.MainUser.Token,
                    DeviceID = Models.Main.DeviceID,
                    Task = "ServiceStatus",
                    Param1 = new string[] { service }
                };
                string result = await myAPI.UserTask(task);
                result = Encoding.ASCII.GetString(Convert.FromBase64String(result.Substring(1, result.Length - 2)));
                if (result == "ERROR:INVALID ACCESS")
                {
                    await DisplayAlert("Error", "Invalid Access!", "Ok");
                    Application.Current.MainPage = new ServersPage();
                    return;
                }
                lblStatus.Text = result;

                // Without control rights the buttons stay hidden and disabled, so their enabled
                // state is left untouched.
                if (Main.MainUser.AllowControlDaemons)
                {

                    // Prefix matching lets the status carry extra text after Running or Stopped.
                    // Any other status disables all three buttons, so no command can be sent in an
                    // unknown state.
                    if (result.StartsWith("Running"))
                    {
                        cmdStart.IsEnabled = false;
                        cmdStop.IsEnabled = true;
                        cmdRestart.IsEnabled = true;
                    }
                    else if (result.StartsWith("Stopped"))
                    {
                        cmdStart.IsEnabled = true;
                        cmdStop.IsEnabled = false;
                        cmdRestart.IsEnabled = false;
                    }
                    else
                    {
                        cmdStart.IsEnabled = false;
                        cmdStop.IsEnabled = false;
                        cmdRestart.IsEnabled = false;
                    }
                    
                }

            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Could not retrieve data from server!\n" + ex.Message, "Ok");
                // Any exception, including a malformed reply, is treated as a lost connection. The
                // session is cleared so the master page opens on the server list.
                Main.MainUser.LoggedOn = false;
                Main.ActiveServer.Connected = false;
                Main.ActiveServer.StartPage = "Servers";
                Application.Current.MainPage = new MyMasterPage();
            }
        }

        /// <summary>
        /// This returns the log as HTML text. It returns "" after a failure, and the caller still
        /// opens an empty log page.
        /// </summary>
        private async Task<string> UpdateLogging()
        {

            try
            {
                UserTask task = new UserTask()
                {
                    Token = Models.Main.MainUser.Token,
                    DeviceID = Models.Main.DeviceID,
                    Task = "GetLogging",
                    Param1 = new string[] { daemonid, "All" }
                };
                string result = await myAPI.UserTask(task);
                result = Encoding.ASCII.GetString(Convert.FromBase64String(result.Substring(1, result.Length - 2)));
                if (result == "ERROR:INVALID ACCESS")
                {
                    await DisplayAlert("Error", "Invalid Access!", "Ok");
                    Application.Current.MainPage = new ServersPage();
                    return "";
                }
                // The log is wrapped twice. The outer Base64 decodes to ASCII Base64 text, whose
                // bytes are then read as code page 1250.
                result = Encoding.GetEncoding(1250).GetString(Convert.FromBase64String(result));
                return result;
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Could not retrieve data from server!\n" + ex.Message, "Ok");
                Main.MainUser.LoggedOn = false;
                Main.ActiveServer.Connected = false;
                Main.ActiveServer.StartPage = "Servers";
                Application.Current.MainPage = new MyMasterPage();
            }
            return "";
        }

        /// <summary>
        /// A restart is a stop followed by a start, with the same timeout and forced-termination
        /// handling as CmdStop_Clicked.
        /// </summary>
        private async void CmdRestart_Clicked(object sender, EventArgs e)
        {

            try
            {
                if (await DisplayAlert("Restart Service", "Are you sure you want to restart the service?", "Yes", "Cancel"))
                {
                    overlay.IsVisible = true;

                    UserTask task = new UserTask()
                    {
                        Token = Models.Main.MainUser.Token,
                        DeviceID = Models.Main.DeviceID,
                        Task = "StopService",
                        Param1 = new string[] { service, "" }
                    };
                    string result = await myAPI.UserTask(task);
                    result = Encoding.ASCII.GetString(Convert.FromBase64String(result.Substring(1, result.Length - 2)));
                    if (result == "ERROR:INVALID ACCESS")
                    {
                        await DisplayAlert("Error", "Invalid Access!", "Ok");
                        Application.Current.MainPage = new ServersPage();
                        return;
                    }

                    await UpdateStatus();
                    overlay.IsVisible = false;
                    // The start is skipped only when a forced stop replies with ERROR. Declining
                    // termination, or any other stop reply, still goes on to start the service.
                    bool bcontinue = true;
                    if (result.Equals("TIMEOUT"))
                    {
                        if (await DisplayAlert("Error", "Timeout stopping service.\n\nTerminate service?", "Yes", "Cancel"))
                        {
                            overlay.IsVisible = true;
                            task = new UserTask()
                            {
                                Token = Models.Main.MainUser.Token,
                                DeviceID = Models.Main.DeviceID,
                                Task = "StopService",
                                Param1 = new string[] { service, "force" }
                            };
                            result = await myAPI.UserTask(task);
                            result = Encoding.ASCII.GetString(Convert.FromBase64String(result.Substring(1, result.Length - 2)));
                            await UpdateStatus();
                            if (result.StartsWith("ERROR"))
                            {
                                bcontinue = false;
                            }

                        }
                    }

                    if (bcontinue)
                    {
                        // The overlay is shown again because it was hidden before the timeout
                        // prompt.
                        overlay.IsVisible = true;
                        task = new UserTask()
                        {
                            Token = Models.Main.MainUser.Token,
                            DeviceID = Models.Main.DeviceID,
                            Task = "StartService",
                            Param1 = new string[] { service }
                        };
                        result = await myAPI.UserTask(task);
                        result = Encoding.ASCII.GetString(Convert.FromBase64String(result.Substring(1, result.Length - 2)));

                        await UpdateStatus();
                        if (result.StartsWith("ERROR"))
                        {

                            await this.DisplayToastAsync(new Xamarin.CommunityToolkit.UI.Views.Options.ToastOptions
                            {
                                MessageOptions = new Xamarin.CommunityToolkit.UI.Views.Options.MessageOptions
                                {
                                    Message = result
                                },
                                BackgroundColor = Color.Red,
                                CornerRadius = 10
                            });
                        }
                        else
                        {

                            await this.DisplayToastAsync(new Xamarin.CommunityToolkit.UI.Views.Options.ToastOptions
                            {
                                MessageOptions = new Xamarin.CommunityToolkit.UI.Views.Options.MessageOptions
                                {
                                    Message = result
                                },
                                BackgroundColor = Color.Green,
                                CornerRadius = 10
                            });
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Restart", ex.Message, "Ok");
            }
            finally
            {
                overlay.IsVisible = false;
            }

        }

        private async void CmdViewLogging_Clicked(object sender, EventArgs e)
        {
            try
            {
                // The log opens on its own page with a WebView, so the HTML and styles below can
                // colour each line.
                WebView wb = new WebView() { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand };

                // The log HTML is expected to use these class names. The variants ending in 2 use
                // a slightly different shade, giving alternating row backgrounds.
                string stylesheet = "<style>body { font-family: monospace; } table { font-size:8pt; color:#000000; width:100%; } td { white-space: nowrap; }";
                stylesheet += ".logok { background-color: #ffffff; color: #008000; } .logok2 { background-color: #f0f0f0; color: #008000; }";
                stylesheet += ".logerror { background-color: #8f0000; color: #ffffff; } .logerror2 { background-color: #800000; color: #ffffff; }";
                stylesheet += ".logwarning { background-color: #8f8f00; color: #ffffff; } .logwarning2 { background-color: #808000; color: #ffffff; }";
                stylesheet += ".logsystem0 { color: #000080; } .logsystem1 { background-color: #8f8f00; color: #ffffff; } .logsystem2 { background-color: #8f0000; color: #ffffff; }";
                stylesheet += "</style>";

                string log = await UpdateLogging();
                // The log is inserted as raw HTML. The empty div after it is the target of the
                // onload scroll, so the page opens at the newest entries at the end.
                HtmlWebViewSource source = new HtmlWebViewSource() { Html = "<html><head>" + stylesheet + "</head><body onload='document.getElementById(\"myend\").scrollIntoView(true);'>" + log + "<div id=\"myend\"></div></body></html>" };
                wb.Source = source;
                // The title uses the same two-digit padding as the detail page so both pages name
                // the daemon the same way.
                await Navigation.PushAsync(new ContentPage() { Title = "Daemon#" + daemonid.PadLeft(2, '0') + " - Logging", Content = wb });
            }
            catch (Exception ex)
            {
                await DisplayAlert("View Logging", ex.Message, "Ok");
            }
        }
    }
}
