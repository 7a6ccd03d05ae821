/*
 * WPF page code-behind that only loads its markup in the constructor and holds no state.
 */
namespace MobiConnectBootstrapper
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Interop;
    using System.Windows.Threading;

    /// <summary>
    /// Interaction logic for ProgressPage.xaml
    /// </summary>
    public partial class ProgressPage : Page
    {
        public ProgressPage()
        {
            // Creates the elements declared in the page's XAML; skipping it leaves the page blank.
            this.InitializeComponent();
        }
    }
}
