namespace MobiConnectBootstrapper
{
    using System.Windows.Controls;

    /// <summary>
    /// Start page of an uninstall.
    /// </summary>
    public partial class UninstallPage : Page
    {
        public UninstallPage()
        {
            this.InitializeComponent();
        }
    }
}
