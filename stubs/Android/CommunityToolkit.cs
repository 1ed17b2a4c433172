// Stand-in for Xamarin.CommunityToolkit: its init call and toasts, which the phone's screen prints.
using System.Threading.Tasks;
using Android.Host;
using Xamarin.CommunityToolkit.UI.Views.Options;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Helpers
{
    public static class XCT
    {
        public static void Init()
        {
        }
    }
}

namespace Xamarin.CommunityToolkit.UI.Views.Options
{
    public class MessageOptions
    {
        public string Message { get; set; }
    }

    public class ToastOptions
    {
        public MessageOptions MessageOptions { get; set; }
        public Color BackgroundColor { get; set; }
        public CornerRadius CornerRadius { get; set; }
    }
}

namespace Xamarin.CommunityToolkit.Extensions
{
    public static class VisualElementExtension
    {
        public static Task DisplayToastAsync(this VisualElement element, ToastOptions options)
        {
            Phone.Report("toast: " + options.MessageOptions.Message);
            return Task.CompletedTask;
        }
    }
}
