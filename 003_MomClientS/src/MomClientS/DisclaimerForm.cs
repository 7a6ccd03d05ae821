/*
 * Displays the logging disclaimer from LOGGING_DISCLAIMER_PATH, if that file exists, with agree
 * and disagree buttons. Either answer is written to the MO as "true" or "false" and the disclaimer
 * file is deleted. This form then hides while a modal Form1 runs an enroll or an unenroll as
 * needEnroll says, and closes once Form1 closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace MomClientS
{
    /// <summary>
    /// Shows the logging disclaimer; the answer goes into the MO, then enrollment (or its removal)
    /// follows.
    /// </summary>
    public class DisclaimerForm : Form
    {
        private readonly bool needEnroll;

        public DisclaimerForm(bool needEnroll)
        {
            this.needEnroll = needEnroll;
            Text = "ログ収集について";
            ClientSize = new Size(480, 360);
            RichTextBox disclaimerBox = new RichTextBox { ReadOnly = true, Bounds = new Rectangle(20, 20, 440, 280) };
            if (File.Exists(Constants.LOGGING_DISCLAIMER_PATH))
            {
                disclaimerBox.LoadFile(Constants.LOGGING_DISCLAIMER_PATH);
            }
            Button agreeButton = new Button { Text = "同意する", Bounds = new Rectangle(250, 315, 100, 28) };
            Button disagreeButton = new Button { Text = "同意しない", Bounds = new Rectangle(360, 315, 100, 28) };
            agreeButton.Click += (sender, e) => answer(true);
            disagreeButton.Click += (sender, e) => answer(false);
            Controls.AddRange(new Control[] { disclaimerBox, agreeButton, disagreeButton });
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // This runs however the form closes, including after Form1, but sets the cancel exit
            // code only when Form1 recorded no result.
            Form1.cancelUnlessResult();
        }

        private void answer(bool agreed)
        {
            WriteResultValue(agreed);
            DeleteResource();
            // Hidden rather than closed, so this form stays alive until Form1's modal dialog
            // returns.
            Hide();
            Form1 frm = new Form1();
            frm.setEnrol(needEnroll);
            frm.ShowDialog();
            Close();
        }

        public static void WriteResultValue(bool agreed)
        {
            StructStorageInterface.MoStg.WriteMoValue(Constants.ACCESSPATH.ACTIVITY_LOGGING_ACCEPTED + "\\__Value__", agreed ? "true" : "false");
        }

        public static void DeleteResource()
        {
            File.Delete(Constants.LOGGING_DISCLAIMER_PATH);
        }
    }
}
