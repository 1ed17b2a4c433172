/*
 * Sets up shared state on Main before showing MyMasterPage: an empty server list, and a new active
 * server whose StartPage is "Servers". OnSleep sets Main.FromSleep to true, and nothing shown here
 * resets it.
 */
using System.Collections.Generic;

using Xamarin.Forms;
using VeldaZo.Views;
using VeldaZo.Models;

namespace VeldaZo
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
            Main.userServers = new List<Server>();
            Main.ActiveServer = new Server();
            Main.ActiveServer.StartPage = "Servers";
            MainPage = new MyMasterPage();           
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
            Main.FromSleep = true;
        }

        protected override void OnResume()
        {
        }
    }
}
