/*
 * Collects company ID, user ID, password and owner name, which InputDataHolder can prefill, and
 * posts them with the device's ID, MAC address, manufacturer and model to the registration server.
 * An unenroll stops after a 200 response. An enroll then fetches setup information for the device
 * ID, downloads the wap-provisioningdoc at its PADDR, loads it into the MO and writes device info.
 * The attempt's ErrorCode becomes Environment.ExitCode, and a result page is shown in
 * resultBrowser. The static hasResult flag is shared with the other forms through
 * cancelUnlessResult, so closing any of them before a result sets UserCanceled.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace MomClientS
{
    /// <summary>
    /// Enrolls the device (or removes its enrollment) with the company's credentials and shows the
    /// result page. The result is the process's exit code.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Set once an enroll or unenroll has a result; a form closed before it cancels.
        /// </summary>
        private static bool hasResult = false;

        /// <summary>
        /// True enrolls and false removes the enrollment; it is also sent as the enroll field, "1"
        /// or "0".
        /// </summary>
        private bool enrol = true;
        /// <summary>
        /// When set, the form closes itself as soon as a result is shown.
        /// </summary>
        private bool silent = false;

        private readonly TextBox companyIdBox = new TextBox();
        private readonly TextBox uidBox = new TextBox();
        private readonly TextBox passwordBox = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox ownerNameBox = new TextBox();
        private readonly Button enrollButton = new Button { Text = "登録" };
        private readonly WebBrowser resultBrowser = new WebBrowser();

        public Form1()
        {
            Text = "デバイス登録";
            ClientSize = new Size(480, 400);
            string[] labels = { "企業ID", "ユーザーID", "パスワード", "所有者名" };
            TextBox[] boxes = { companyIdBox, uidBox, passwordBox, ownerNameBox };
            for (int i = 0; i < boxes.Length; i++)
            {
                Controls.Add(new Label { Text = labels[i], Location = new Point(20, 23 + 30 * i), AutoSize = true });
                boxes[i].SetBounds(140, 20 + 30 * i, 320, 23);
                Controls.Add(boxes[i]);
            }
            enrollButton.SetBounds(360, 140, 100, 28);
            enrollButton.Click += (sender, e) => challengeEnroll();
            resultBrowser.SetBounds(20, 180, 440, 200);
            Controls.Add(enrollButton);
            Controls.Add(resultBrowser);
        }

        public void setEnrol(bool enrol)
        {
            this.enrol = enrol;
            enrollButton.Text = enrol ? "登録" : "登録解除";
        }

        public void setSilent(bool silent)
        {
            this.silent = silent;
        }

        /// <summary>
        /// Sets ErrorCode.UserCanceled as the exit code unless an enroll or unenroll has a result.
        /// </summary>
        public static void cancelUnlessResult()
        {
            if (!hasResult)
            {
                Environment.ExitCode = (int)Constants.ErrorCode.UserCanceled;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            InputData inputData = InputDataHolder.Instance;
            if (inputData != null)
            {
                companyIdBox.Text = inputData.enrollCompanyId;
                uidBox.Text = inputData.enrollUId;
                passwordBox.Text = inputData.enrollPassword;
                ownerNameBox.Text = inputData.enrollOwnerName;
                // autoChallengeEnroll submits the prefilled values without waiting for a click; if
                // silent is also set, the form then closes straight away.
                if (inputData.autoChallengeEnroll)
                {
                    challengeEnroll();
                }
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            cancelUnlessResult();
        }

        private void challengeEnroll()
        {
            Constants.ErrorCode result = enroll();
            // Set before the exit code is written, so the closing handler won't overwrite it with
            // UserCanceled.
            hasResult = true;
            Environment.ExitCode = (int)result;
            // In the error page, %d becomes the ErrorCode's integer value.
            resultBrowser.DocumentText = result == Constants.ErrorCode.Sucess ? Constants.MESSAGE.SUCCESS
                : Constants.MESSAGE.ERROR.Replace("%d", ((int)result).ToString());
            if (silent)
            {
                Close();
            }
        }

        private Constants.ErrorCode enroll()
        {
            try
            {
                MOSetting mo = new MOSetting();
                NameValueCollection registration = new NameValueCollection
                {
                    { "companyId", companyIdBox.Text },
                    { "uid", uidBox.Text },
                    { "password", passwordBox.Text },
                    { "ownerName", ownerNameBox.Text },
                    { "devId", mo.getGDID() },
                    { "macAddr", mo.getMacAddr() },
                    { "man", mo.getManufacturer() },
                    { "mod", mo.getModelName() },
                    { "enroll", enrol ? "1" : "0" },
                };
                // Any status other than 200 counts as rejected data; a WebException from any
                // request in this method is caught below and gives the same code.
                if (MomWebRequest.httpPostRequest(Constants.REGISTER_SERVER_URL, HttpRequest.createQuery(registration)) != HttpStatusCode.OK)
                {
                    return Constants.ErrorCode.InvalidEnrollData;
                }
                // An unenroll needs only the registration call.
                if (!enrol)
                {
                    return Constants.ErrorCode.Sucess;
                }

                NameValueCollection device = new NameValueCollection { { "devId", mo.getGDID() } };
                // The setup server is queried with the device ID alone; the PADDR value it returns
                // is the address of the provisioning document.
                NameValueCollection setupInformation = mo.ParseSetupInformation(
                    MomWebRequest.simpleHttpWebRequest(Constants.NOBRAIN_SERVER_URL + "?" + HttpRequest.createQuery(device)));
                // If the document fails to load, MOError is returned and writeDevInfo is skipped.
                if (!mo.LoadWapProvisioningdoc(MomWebRequest.simpleHttpWebRequest(setupInformation["PADDR"])))
                {
                    return Constants.ErrorCode.MOError;
                }
                mo.writeDevInfo();
                return Constants.ErrorCode.Sucess;
            }
            catch (WebException)
            {
                // Only WebException is caught here; any other exception leaves enroll and
                // challengeEnroll.
                return Constants.ErrorCode.InvalidEnrollData;
            }
        }
    }
}
