/*
 * Shows one check box for sending logs only over Wi-Fi, fills it from CommToService.getALogConfig
 * once the form is on screen, and writes it back with setALogConfig on OK. A stored value of 1
 * checks the box and any other value leaves it unchecked. A setALogConfig result of 0 closes the
 * form; any other result keeps it open with an error message.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IviClientUi
{
    /// <summary>
    /// Log settings screen: whether logs are sent only over Wi-Fi.
    /// </summary>
    public class SettingFormALog : Form
    {
        private readonly CheckBox wifiOnlyBox = new CheckBox { Text = "Wi-Fi 接続時のみログを送信する", Bounds = new Rectangle(20, 20, 340, 24) };

        public SettingFormALog()
        {
            Text = "ログ設定";
            ClientSize = new Size(380, 110);
            Button okButton = new Button { Text = "OK", Bounds = new Rectangle(160, 65, 100, 28) };
            Button cancelButton = new Button { Text = "キャンセル", Bounds = new Rectangle(270, 65, 100, 28) };
            okButton.Click += (sender, e) => save();
            // Cancel closes without writing, so the service keeps its current value.
            cancelButton.Click += (sender, e) => Close();
            Controls.AddRange(new Control[] { wifiOnlyBox, okButton, cancelButton });
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Drawn before asking the service, which blocks until the service answers.
            Application.DoEvents();
            wifiOnlyBox.Checked = CommToService.getALogConfig() == 1;
        }

        private void save()
        {
            if (CommToService.setALogConfig(wifiOnlyBox.Checked) == 0)
            {
                Close();
            }
            else
            {
                MessageBox.Show("設定に失敗しました。", Text);
            }
        }
    }
}
