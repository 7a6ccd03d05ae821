/*
 * Shows a start button that hides this form and opens, modally, either the disclaimer, which leads
 * on to an enroll, or an enrolling Form1. This form closes once that dialog ends. When InputData
 * has autoStartEnroll set, the start happens as soon as the form is shown. Closing before Form1
 * has a result sets the UserCanceled exit code.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MomClientS
{
    /// <summary>
    /// Start screen: its start button leads to the disclaimer, or straight to enrollment.
    /// </summary>
    public class StartUpForm : Form
    {
        private readonly bool showDisclaimer;

        public StartUpForm(bool showDisclaimer)
        {
            this.showDisclaimer = showDisclaimer;
            Text = "デバイス登録";
            ClientSize = new Size(400, 160);
            Controls.Add(new Label { Text = "このデバイスを管理サービスに登録します。", Location = new Point(20, 30), AutoSize = true });
            Button startButton = new Button { Text = "開始", Bounds = new Rectangle(280, 110, 100, 28) };
            startButton.Click += (sender, e) => start();
            Controls.Add(startButton);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            InputData inputData = InputDataHolder.Instance;
            if (inputData != null && inputData.autoStartEnroll)
            {
                start();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            Form1.cancelUnlessResult();
        }

        private void start()
        {
            // Hidden first, so only the next dialog is on screen while it runs modally.
            Hide();
            if (showDisclaimer)
            {
                new DisclaimerForm(true).ShowDialog();
            }
            else
            {
                Form1 frm = new Form1();
                frm.setEnrol(true);
                frm.ShowDialog();
            }
            Close();
        }
    }
}
