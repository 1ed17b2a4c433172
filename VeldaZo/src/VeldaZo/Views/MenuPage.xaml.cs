/*
 * Builds the side menu of a master-detail app. It binds eight fixed entries to lvMenuItems and
 * highlights the entry named by the active server's StartPage. When the user selects an entry, the
 * handler checks logon and a per-feature permission before asking the root page to navigate. State
 * is shared through the static Main (ActiveServer, MainUser) and the application's MainPage cast
 * to MyMasterPage.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using VeldaZo.Models;

namespace VeldaZo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuPage : ContentPage
    {     
        List<HomeMenuItem> menuItems;

        /// <summary>
        /// Evaluated on every access rather than cached, so it uses whatever MainPage is current at
        /// navigation time; the as cast yields null if MainPage is a different page type.
        /// </summary>
        MyMasterPage RootPage => Application.Current.MainPage as MyMasterPage;

        public MenuPage()
        {
            InitializeComponent();

            // Order matters: the StartPage switch below picks entries by position, so Info is
            // index 0 through Vault at index 4.
            menuItems = new List<HomeMenuItem>()
            {
                new HomeMenuItem {Id = MenuItemType.Info, Title = "Info" },
                new HomeMenuItem {Id = MenuItemType.Daemons, Title = "Daemons" },
                new HomeMenuItem {Id = MenuItemType.Monitor, Title = "Monitor" },
                new HomeMenuItem {Id = MenuItemType.Tickets, Title = "Tickets" },
                new HomeMenuItem {Id = MenuItemType.Vault, Title = "Vault" },
                new HomeMenuItem {Id = MenuItemType.Servers, Title = "Servers" },
                new HomeMenuItem {Id = MenuItemType.About, Title = "About" },
                new HomeMenuItem {Id = MenuItemType.Exit, Title = "Exit" }
            };

            lvMenuItems.ItemsSource = menuItems;

            // Only the first five titles can be preselected; any other value, including Servers,
            // About or Exit, leaves nothing selected. This runs before the handler is attached, so
            // the preselection neither navigates nor runs the permission checks.
            switch (Main.ActiveServer.StartPage)
            {
                case "Info":
                    lvMenuItems.SelectedItem = menuItems[0];
                    break;
                case "Daemons":
                    lvMenuItems.SelectedItem = menuItems[1];
                    break;
                case "Monitor":
                    lvMenuItems.SelectedItem = menuItems[2];
                    break;
                case "Tickets":
                    lvMenuItems.SelectedItem = menuItems[3];
                    break;
                case "Vault":
                    lvMenuItems.SelectedItem = menuItems[4];
                    break;
            }	

            lvMenuItems.ItemSelected += async (sender, e) =>
            {
                // Ignore a cleared selection, which also raises ItemSelected.
                if (e.SelectedItem == null)
                    return;

                // The enum's integer value is what NavigateFromMenu receives.
                var id = (int)((HomeMenuItem)e.SelectedItem).Id;

                // Dispatch uses Title, not Id. Daemons, Monitor and Tickets need logon plus their
                // own permission flag; every other entry navigates without checks.
                switch (((HomeMenuItem)e.SelectedItem).Title)
                {
                    case "Daemons":
                        if(!Main.MainUser.LoggedOn)
                        {
                            await DisplayAlert("Error", "Not logged on!", "Ok");
                            return;
                        }
                        // Breaking out of the switch continues to navigation.
                        if (Main.MainUser.AllowDaemonStatus)
                            break;
                        await DisplayAlert("Error", "Not Authorized!", "Ok");
                        return;
                    case "Monitor":
                        if(!Main.MainUser.LoggedOn)
                        {
                            await DisplayAlert("Error", "Not logged on!", "Ok");
                            return;
                        }
                        if (Main.MainUser.AllowProcesMonitor)
                            break;
                        await DisplayAlert("Error", "Not Authorized!", "Ok");
                        return;
                    case "Tickets":
                        if(!Main.MainUser.LoggedOn)
                        {
                            await DisplayAlert("Error", "Not logged on!", "Ok");
                            return;
                        }
                        if (!Main.MainUser.AllowTickets)
                        {
                            await DisplayAlert("Error", "Not Authorized!", "Ok");
                            return;
                        }
                        break;
                    default:
                        break;
                }

                await RootPage.NavigateFromMenu(id);
            };
        }
    }
}
