/*
 * Shows the app version and, when a named server is connected and the user is logged on, the
 * server and login names; otherwise it shows "not connected". Tapping the logo opens a web page in
 * the browser.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Essentials;
using VeldaZo.Models;

namespace VeldaZo.Views
{
    [DesignTimeVisible(false)]
    public partial class AboutPage : ContentPage
    {
        private TapGestureRecognizer tapGestureRecognizer;

        public AboutPage()
        {
            InitializeComponent();

            lblVersion.Text = "v" + AppInfo.VersionString;

            // All three checks must pass, so an empty server name counts as not connected even
            // when Connected is true.
            if (!Main.ActiveServer.Name.Equals("") && Main.ActiveServer.Connected && Main.MainUser.LoggedOn)
            {
                lblServer.Text = "You are connected to " + Main.ActiveServer.Name;
                lblInfo.Text = "You are logged on as " + Main.ActiveServer.Username;
                // The web user is appended in parentheses only when it differs from the server
                // username.
                if (Main.MainUser.WEB_USER != Main.ActiveServer.Username)
                {
                    lblInfo.Text += " (" + Main.MainUser.WEB_USER + ")";
                }
            }
            else
            {
                lblServer.Text = "not connected";
                lblInfo.Text = "";
            }

            tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (s, e) => {
                // The handler acts only when the tapped sender is an Image.
                if (s.GetType() == typeof(Image))
                {
                    Launcher.OpenAsync("https://www.vendor.example");
                }
            };
            imgLogo.GestureRecognizers.Add(tapGestureRecognizer);
        }
    }
}
