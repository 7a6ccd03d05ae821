namespace MobiConnectBootstrapper
{
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Interop;

    /// <summary>
    /// Interaction logic for SetupNavigationWindow.xaml
    /// </summary>
    public partial class SetupNavigationWindow : System.Windows.Navigation.NavigationWindow
    {
        /// <summary>
        /// The window has no content of its own; pages are navigated into it.
        /// </summary>
        public SetupNavigationWindow()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Wired from the markup's Navigated attribute, so it must keep this signature.
        /// </summary>
        private void SetupNavigationWindow_OnNavigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // WPF doesn't pass the window's DataContext on to the pages navigated into it.
            ((FrameworkElement)e.Content).DataContext = this.DataContext;
        }
    }
}
