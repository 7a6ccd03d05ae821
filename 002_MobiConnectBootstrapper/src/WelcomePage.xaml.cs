namespace MobiConnectBootstrapper
{
    using System.Windows.Controls;

    /// <summary>
    /// Start page of an install or upgrade.
    /// </summary>
    public partial class WelcomePage : Page
    {
        public WelcomePage()
        {
            this.InitializeComponent();
        }
    }
}
