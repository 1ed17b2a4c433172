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
        API.ICloudServerAPI myAPI;

        /// <summary>
        /// task is "login" or "logout"; any other value only builds the page.
        /// </summary>
        public LoginPage(string task)
        {
            InitializeComponent();
            if (task == "login")
            {
                //connecting on new Server
                lblInfo.Text = "Connecting ...";
                // An empty username means no server has been chosen yet.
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

                myAPI = RestService.For<API.ICloudServerAPI>(Main.ActiveServer.ServerAddress);
                Login();
            }
            else if (task == "logout")
            {
                lblInfo.Text = "";
                // Shows the spinner while the disconnect runs.
                overlay.IsVisible = true;
                //disconnect server
                Task logout = Task.CompletedTask;
                if(Main.ActiveServer != null && Main.ActiveServer.Connected ==true)
                {
                    lblInfo.Text = "Disconnecting ...";

                    var loginPage = new UserTask
                    {
                        Token = Main.MainUser.Token,
                        DeviceID = Main.DeviceID,
                        Param1 = new string[] { },
                        Task = "Logout"
                    };
                    var myAPIx = RestService.For<API.ICloudServerAPI>(Main.ActiveServer.ServerAddress);
                    logout = myAPIx.UserTask(loginPage);
                }
                //exit app once the server has answered the logout
                logout.ContinueWith(t => Process.KillProcess(Process.MyPid()));
            }
        }

        async Task Login()
        {
            overlay.IsVisible = true;
            var loginPage = new LoginUser
            {
                Username = Main.ActiveServer.Username,
                Password = Main.ActiveServer.Password,
                DeviceID = Main.DeviceID
            };
            try
            {
                var token = await myAPI.LoginUser(loginPage);
                // The reply is one string of KEY{value} pairs. LOGIN holds "OK" on success;
                // otherwise it holds the text shown to the user.
                string tokenVal = GetSetting(token, "LOGIN");
                if (tokenVal == "OK")
                {
                    Main.MainUser = new User();
                    Main.MainUser.WEB_USER = GetSetting(token, "WEBUSER");
                    Main.MainUser.Token = GetSetting(token, "TOKEN");
                    Main.UploadPath = GetSetting(token, "SYSTEMINFO_UPLOADPATH").Replace(@"\\", @"\");
                    Main.infoVersion = GetSetting(token, "SYSTEMINFO_VERSION");
                    Main.infoNumDaemons = GetSetting(token, "SYSTEMINFO_DAEMONS");
                    Main.infoComputername = GetSetting(token, "SYSTEMINFO_COMPUTERNAME");
                    //priviledges
                    Main.MainUser.Administrator = (GetSetting(token, "ADMIN") == "1" ? true : false);
                    if (Main.MainUser.Administrator)
                        Main.MainUser.Group = "Administrators";
                    else
                        Main.MainUser.Group = "Users";
                    Main.MainUser.AllowDaemonStatus = (GetSetting(token, "ALLOWSERVICES") == "1" ? true : false);
                    Main.MainUser.AllowControlDaemons = (GetSetting(token, "ALLOWCONTROLSERVICES") == "1" ? true : false);
                    Main.MainUser.AllowTickets = (GetSetting(token, "ALLOWTICKETS") == "1" ? true : false);
                    Main.MainUser.AllowLogging = (GetSetting(token, "ALLOWLOGGING") == "1" ? true : false);
                    Main.MainUser.AuthorizedDaemons = GetSetting(token, "SERVICESLIST");
                    Main.MainUser.AllowProcesMonitor = (GetSetting(token, "ALLOWPROCESMONITOR") == "1" ? true : false);
                    Main.MainUser.ProcesMonitorServers = GetSetting(token, "PROCESMONITORSERVERS");

                    Main.MainUser.LoggedOn = true;
                    // Logout only tells the server when this flag is set, so it is set only after
                    // a successful login.
                    Main.ActiveServer.Connected = true;


                    Application.Current.MainPage = new MyMasterPage();

                }
                else
                {
                    await DisplayAlert("Login Failed", tokenVal, "Ok");
                    // Failure still opens the master page, but StartPage "Servers" sends the user
                    // back to server selection.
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
                // Runs on success, failure and exception, so the spinner never stays up.
                overlay.IsVisible = false;
            }
           
        }
        string GetSetting(string token, string value)
        {
            string val = "";
            // Looks for KEY{value} in the reply and returns the text between the braces, e.g.
            // "LOGIN{OK}TOKEN{ab12}" with "TOKEN" gives "ab12". The leading greedy .* makes the
            // last match win. A missing key returns "".
            if (Regex.IsMatch(token, ".*" + value + @"\{([^\}]*)\}.*"))
            {
                val = Regex.Replace(token, ".*" + value + @"\{([^\}]*)\}.*", "$1");
            }
            return val;
        }
    }
}
