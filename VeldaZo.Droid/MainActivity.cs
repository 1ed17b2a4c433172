using Android.App;
using Android.OS;
using VeldaZo;
using Xamarin.CommunityToolkit.Initializer;
using Xamarin.Forms.Platform.Android;

namespace Solsato.Droid
{
    /// <summary>
    /// Started by SplashActivity: initialises Forms and the toolkit and shows the app.
    /// </summary>
    [Activity(Label = "Solsato")]
    public class MainActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Xamarin.Forms.Forms.Init(this, savedInstanceState);
            new XCTInitCaller().CallInit();
            LoadApplication(new App());
        }
    }
}
