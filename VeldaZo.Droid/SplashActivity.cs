/*
 * Launcher activity that shows the splash theme, immediately opens MainActivity, then closes
 * itself.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Solsato.Droid;

namespace VeldaZo.Droid
{
    [Activity(Label = "Solsato", Icon = "@mipmap/icon", Theme = "@style/MyTheme.Splash", MainLauncher = true)]
    public class SplashActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            StartActivity(typeof(MainActivity));
            // Finishing removes the splash from the back stack, so pressing Back in MainActivity
            // does not return here.
            Finish();
        }

    }
}
