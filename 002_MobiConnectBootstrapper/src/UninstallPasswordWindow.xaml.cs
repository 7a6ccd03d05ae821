/*
 * Compares the typed password with the string given to the constructor, closing with DialogResult
 * true on a match or false on cancel; a wrong password shows a message and leaves the window open
 * for another try.
 */
namespace MobiConnectBootstrapper
{
    using System.Windows;

    /// <summary>
    /// Asks for the uninstall password when the machine has no uninstall flag.
    /// </summary>
    public partial class UninstallPasswordWindow : Window
    {
        private readonly string uninstallData;

        public UninstallPasswordWindow(string uninstallData)
        {
            this.InitializeComponent();
            this.uninstallData = uninstallData;
        }

        private void OnOK(object sender, RoutedEventArgs e)
        {
            if (this.passwordBox.Password == this.uninstallData)
            {
                this.DialogResult = true;
            }
            else
            {
                MessageBox.Show(this, "パスワードが正しくありません。", this.Title);
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
