namespace MobiConnectBootstrapper
{
    using System.Windows.Controls;

    /// <summary>
    /// Note shown before upgrading a version earlier than 30.4.2.
    /// </summary>
    public partial class NoteFor_earlier_than_30_4_2 : Page
    {
        public NoteFor_earlier_than_30_4_2()
        {
            this.InitializeComponent();
        }
    }
}
