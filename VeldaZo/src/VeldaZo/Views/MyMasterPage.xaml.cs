/*
 * Builds the app's master-detail shell. The constructor starts reading the stored device ID, then
 * picks the first detail page from the active server's StartPage setting. It falls back to
 * InfoPage when the setting is unknown or the user lacks the matching permission. NavigateFromMenu
 * later swaps the detail page for a menu item id, and shows Info, Daemons, Monitor and Tickets
 * only to a logged-on user. Both paths apply the user's bar colours from Main to the new
 * NavigationPage and close the menu. Main.ActiveServer and Main.MainUser are read in the
 * constructor, so they must be set before it runs.
 */
using Solsato.Views;
using VeldaZo.Models;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VeldaZo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyMasterPage : MasterDetailPage
    {
        public MyMasterPage()
        {
            this.InitializeComponent();

            // This call is not awaited, so the constructor goes on choosing the start page while
            // the ID is still being read, and Main.DeviceID may stay unset until the read
            // finishes.
            LoadDeviceID();

            NavigationPage StartPage;
            // Daemons, Monitor and Tickets each check their own permission flag; for example,
            // StartPage "Daemons" with AllowDaemonStatus false opens InfoPage instead, while Info,
            // Vault and Servers need no flag.
            switch (Main.ActiveServer.StartPage)
            {
                case "Info":
                    StartPage = new NavigationPage(new InfoPage());
                    break;

                case "Daemons":
                    if (!Main.MainUser.AllowDaemonStatus)
                    {
                        StartPage = new NavigationPage(new InfoPage());
                    }
                    else { StartPage = new NavigationPage(new DaemonsPage()); }
                    break;

                case "Monitor":
                    if (!Main.MainUser.AllowProcesMonitor)
                    {
                         StartPage = new NavigationPage(new InfoPage());
                    }
                    else { StartPage = new NavigationPage(new MonitorPage()); }
                    break;

                case "Tickets":
                    if (!Main.MainUser.AllowTickets)
                    {
                        StartPage = new NavigationPage(new InfoPage());
                    }
                    else { StartPage = new NavigationPage(new TicketsPage()); }
                    break;

                case "Vault":
                    StartPage = new NavigationPage(new VaultPage());
                    break;

                case "Servers":
                    StartPage = new NavigationPage(new ServersPage());
                    break;

                // Any other value, such as an empty or unrecognised name, leaves StartPage null so
                // the check below supplies InfoPage.
                default:
                    StartPage = null;
                    break;
            }

            if(StartPage == null)
            {
                StartPage = new NavigationPage(new InfoPage());
            }

            StartPage.BarBackgroundColor = Main.userBarBackgroundColor;
            StartPage.BarTextColor = Main.userBarTextColor;

            Detail = StartPage;
            // Starts with the menu hidden so the chosen page is what the user sees first.
            IsPresented = false;       

        }

        /// <summary>
        /// Reuses the GUID kept in secure storage under "deviceid"; when none is stored (null or
        /// empty) a new one is made and saved, so later launches get the same ID.
        /// </summary>
        async void LoadDeviceID()
        {
            Main.DeviceID = await SecureStorage.GetAsync("deviceid");
            if (Main.DeviceID == "" || Main.DeviceID == null)
            {
                Main.DeviceID = Guid.NewGuid().ToString();
                await SecureStorage.SetAsync("deviceid", Main.DeviceID);
            }
        }

        /// <summary>
        /// id is compared with MenuItemType values; an id that matches no case leaves page null,
        /// and nothing changes.
        /// </summary>
        public async System.Threading.Tasks.Task NavigateFromMenu(int id)
        { 
            NavigationPage page = null;

            switch (id)
            {
                // When the user is not logged on, these four items leave page null, so the current
                // detail page and the open menu stay as they are.
                case (int)MenuItemType.Info:
                    if (Main.MainUser.LoggedOn)
                    {
                        page = new NavigationPage(new InfoPage());
                    }
                    break;

                case (int)MenuItemType.Daemons:
                    if (Main.MainUser.LoggedOn)
                    {
                        page = new NavigationPage(new DaemonsPage());
                    }
                    break;

                case (int)MenuItemType.Monitor:
                    if (Main.MainUser.LoggedOn)
                    {
                        page = new NavigationPage(new MonitorPage());
                    }
                    break;

                case (int)MenuItemType.Tickets:
                    if (Main.MainUser.LoggedOn)
                    {
                        page = new NavigationPage(new TicketsPage());
                    }
                    break;

                // Vault, Servers, Exit and About open without checking LoggedOn.
                case (int)MenuItemType.Vault:
                    page = new NavigationPage(new VaultPage());
                    break;

                case (int)MenuItemType.Servers:
                    page = new NavigationPage(new ServersPage());
                    break;

                case (int)MenuItemType.Exit:
                    page = new NavigationPage(new LoginPage("logout"));
                    break;

                case (int)MenuItemType.About:
                    page = new NavigationPage(new AboutPage());
                    break;
            }

            if (page != null && Detail != page)
            {
                // The colours are set on every selection because a fresh NavigationPage is built
                // each time.
                page.BarBackgroundColor = Main.userBarBackgroundColor;
                page.BarTextColor = Main.userBarTextColor;

                Detail = page;
                // On Android the menu closes only after a 100 ms pause following the detail swap;
                // other platforms close it at once.
                if (Device.RuntimePlatform == Device.Android)
                    await System.Threading.Tasks.Task.Delay(100);

                IsPresented = false;
            }
        }
    }
}
