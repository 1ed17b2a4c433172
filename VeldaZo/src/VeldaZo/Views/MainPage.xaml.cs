/*
 * Tabbed root page whose tabs are declared in its compiled XAML markup.
 */
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VeldaZo.Views
{
    [DesignTimeVisible(false)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : TabbedPage
    {
        public MainPage()
        {
            // Loads the XAML-declared tabs; they are unavailable before this call.
            InitializeComponent();
        }
    }
}
