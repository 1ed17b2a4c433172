/*
 * Builds a page that either signs in to the active server or signs out and ends the app, chosen by
 * the task string passed to the constructor. For "login" it creates a Refit client for the server
 * address and calls Login, which posts the stored credentials and fills the shared Main user, path
 * and info fields from the reply text. Each reply value is pulled out with GetSetting. For
 * "logout" it sends a Logout user task when the server is connected, then kills the process.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using VeldaZo.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Refit;
using Android.OS;

namespace VeldaZo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// Refit client for the active server, set only on the login path before Login runs.
        /// </summary>
        API.ICloudServerAPI myAPI;

        public LoginPage(string task)
        {
            InitializeComponent();
            if (task == "login")
            {
                //connecting on new Server
                lblInfo.Text = "Connecting ...";
                // With no stored username the login cannot be built, so the server list replaces
                // this page.
                if (Main.ActiveServer.Username.Equals("")) //no username choose a server
                {
                    Application.Current.MainPage = new ServersPage();
                    return;
                }
                if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                {
                    DisplayAlert("ERROR", "No internet access!", "Ok");
                    return;
                }
                if (Main.ActiveServer.Username.Equals(""))
                {
                    Application.Current.MainPage = new ServersPage();
                    return;
                }

                // The client must exist before Login, which calls it straight away.
                myAPI = RestService.For<API.ICloudServerAPI>(Main.ActiveServer.ServerAddress);
                Login();
            }
            else if (task == "logout")
            {
                lblInfo.Text = "";
                // The overlay stays visible while the app shuts down.
                overlay.IsVisible = true;
                //disconnect server
                Task logout = Task.CompletedTask;
                if(Main.ActiveServer != null && Main.ActiveServer.Connected ==true)
                {
                    lblInfo.Text = "Disconnecting ...";

                    var logoutTask = new UserTask
                    {
                        Token = Main.MainUser.Token,
                        DeviceID = Main.DeviceID,
                        Param1 = new string[] { },
                        Task = "Logout"
                    };
                    var logoutAPI = RestService.For<API.ICloudServerAPI>(Main.ActiveServer.ServerAddress);
                    // The continuation below runs whether this call succeeds or fails.
                    logout = logoutAPI.UserTask(logoutTask);
                }
                //exit app once the server has answered the logout
                logout.ContinueWith(t => Process.KillProcess(Process.MyPid()));
            }
        }

        async Task Login()
        {
            overlay.IsVisible = true;
            // Credentials come from the active server entry, together with this device's ID.
            var loginUser = new LoginUser
            {
                Username = Main.ActiveServer.Username,
                Password = Main.ActiveServer.Password,
                DeviceID = Main.DeviceID
            };
            try
            {
                var reply = await myAPI.LoginUser(loginUser);
                // Any text other than "OK", including an empty string when the key is missing, is
                // treated as a failure and shown to the user.
                string loginResult = GetSetting(reply, "LOGIN");
                if (loginResult == "OK")
                {
                    Main.MainUser = new User();
                    Main.MainUser.WEB_USER = GetSetting(reply, "WEBUSER");
                    Main.MainUser.Token = GetSetting(reply, "TOKEN");
                    Main.UploadPath = GetSetting(reply, "SYSTEMINFO_UPLOADPATH").Replace(@"\\", @"\");
                    Main.infoVersion = GetSetting(reply, "SYSTEMINFO_VERSION");
                    Main.infoNumDaemons = GetSetting(reply, "SYSTEMINFO_DAEMONS");
                    Main.infoComputername = GetSetting(reply, "SYSTEMINFO_COMPUTERNAME");
                    //priviledges
                    Main.MainUser.Administrator = (GetSetting(reply, "ADMIN") == "1" ? true : false);
                    if (Main.MainUser.Administrator)
                        Main.MainUser.Group = "Administrators";
                    else
                        Main.MainUser.Group = "Users";
                    Main.MainUser.AllowDaemonStatus = (GetSetting(reply, "ALLOWSERVICES") == "1" ? true : false);
                    Main.MainUser.AllowControlDaemons = (GetSetting(reply, "ALLOWCONTROLSERVICES") == "1" ? true : false);
                    Main.MainUser.AllowTickets = (GetSetting(reply, "ALLOWTICKETS") == "1" ? true : false);
                    Main.MainUser.AllowLogging = (GetSetting(reply, "ALLOWLOGGING") == "1" ? true : false);
                    Main.MainUser.AuthorizedDaemons = GetSetting(reply, "SERVICESLIST");
                    Main.MainUser.AllowProcesMonitor = (GetSetting(reply, "ALLOWPROCESMONITOR") == "1" ? true : false);
                    Main.MainUser.ProcesMonitorServers = GetSetting(reply, "PROCESMONITORSERVERS");

                    Main.MainUser.LoggedOn = true;
                    Main.ActiveServer.Connected = true;


                    Application.Current.MainPage = new MyMasterPage();

                }
                else
                {
                    // StartPage is set to "Servers" before the master page is rebuilt, the same as
                    // in the exception branch.
                    await DisplayAlert("Login Failed", loginResult, "Ok");
                    Main.ActiveServer.StartPage = "Servers";
                    Application.Current.MainPage = new MyMasterPage();
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Login Failed", ex.Message, "Ok");
                Main.ActiveServer.StartPage = "Servers";
                Application.Current.MainPage = new MyMasterPage();
            }
            finally
            {
                // Runs after either outcome, including after the page has been replaced.
                overlay.IsVisible = false;
            }
           
        }
        /// <summary>
        /// Gets the text inside the braces after key. For example, with reply "LOGIN{OK}TOKEN{abc}"
        /// and key "TOKEN", the pattern matches the whole reply and the replace leaves "abc". The
        /// greedy leading .* picks the last occurrence of key. Returns "" when there is no match.
        /// </summary>
        string GetSetting(string reply, string key)
        {
            string val = "";
            if (Regex.IsMatch(reply, ".*" + key + @"\{([^\}]*)\}.*"))
            {
                val = Regex.Replace(reply, ".*" + key + @"\{([^\}]*)\}.*", "$1");
            }
            return val;
        }
    }
}
