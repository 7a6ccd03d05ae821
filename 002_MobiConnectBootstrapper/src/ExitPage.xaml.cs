/*
 * WPF page code-behind whose constructor only loads its markup; it adds no logic of its own.
 */
namespace MobiConnectBootstrapper
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Interop;
    using System.Windows.Threading;

    /// <summary>
    /// Interaction logic for ExitPage.xaml
    /// </summary>
    public partial class ExitPage : Page
    {
        public ExitPage()
        {
            // Builds the page's elements from its XAML; without this the page stays empty.
            this.InitializeComponent();
        }
    }
}
