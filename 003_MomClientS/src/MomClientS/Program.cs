/*
 * Starts the client installer by reading the command-line switches, stopping on an unsupported OS,
 * and loading the server URLs and disclaimer flag from an ini file under the common application
 * data folder. It then picks a path: silent runs go through runSilentInstall, which drives a
 * hidden Form1 with settings from InputDataHolder. Interactive runs open StartUpForm for
 * enrolment, or DisclaimerForm or Form1 for removal. Each early stop ends the process with its own
 * Constants.ErrorCode value, and WriteEventLog records start-up and silent-mode errors in the
 * Application event log.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;

namespace MomClientS
{
    static class Program
    {
        #region Constants
        private const string OptionUnenrol = "/unenrol";

        private const string OptionSilent = "/silent";
        private const string OptionEnrollFile = "/enroll";
        #endregion

        /// <summary>
        /// Set only by the [UI] SHOW_DISCLAIMER entry in setServerInfo, so it must be read after
        /// that call; only a value of exactly "1" turns it on.
        /// </summary>
        static private bool showDisclaimer = false;

        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main(String[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            
            bool needEnroll = true;
            bool isSilent = false;

            WriteEventLog(String.Join(" ", "Start:", String.Join(" ", args)), EventLogEntryType.Information);

            // Switches may come in any order and unknown arguments are ignored. /enroll consumes
            // the next argument as the file path, so "/enroll a.json /silent" stores a.json and
            // still sees /silent, and a repeated /enroll keeps the last path.
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case OptionUnenrol:
                        needEnroll = false;
                        break;
                    case OptionSilent:
                        isSilent = true;
                        break;
                    case OptionEnrollFile:
                        if (i + 1 < args.Length)
                        {
                            i++;
                            InputDataHolder.DataFilePath = args[i];
                        }
                        else
                        {
                            // A trailing /enroll with no path ends the process before the OS
                            // check.
                            Environment.Exit((int)Constants.ErrorCode.InvalidArgument);
                        }
                        break;
                }
            }

            #region OSCheck
            Version criteriaVersion = new Version("6.2");
            if (Environment.OSVersion.Version < criteriaVersion)
            {
                String message = "対応OSバージョンでないため、インストールできません。\r\n" + Environment.OSVersion.ToString();
                if(isSilent)
                {
                    WriteEventLog(message, EventLogEntryType.Error);
                }else
                {
                    MessageBox.Show(message, "インストールできません");
                }
                Environment.Exit((int)Constants.ErrorCode.InvalidOSVersion);
            }
            #endregion
            
            // A missing ini file or a missing URL ends the process here, before any form is
            // created.
            if (!setServerInfo())
            {
                Environment.Exit((int)Constants.ErrorCode.InvalidServerInfo);
            }

            Object inputData = InputDataHolder.Instance;

            if (isSilent)
            {
                runSilentInstall(needEnroll);
            }
            else
            {
                if (needEnroll)
                {
                    Application.Run(new StartUpForm(showDisclaimer));
                }
                else
                {
                    //not enroll but remove is required
                    if (showDisclaimer)
                    {
                        Application.Run(new DisclaimerForm(false));
                    }
                    else
                    {
                        // Without the disclaimer, its resource is removed directly and Form1 runs
                        // in removal mode.
                        DisclaimerForm.DeleteResource();
                        Form1 frm = new Form1();
                        frm.setEnrol(false);
                        Application.Run(frm);
                    }
                }
            }
        }

        /// <summary>
        /// Parses a small INI format line by line. A header such as [ServerInfo] sets the current
        /// section with its brackets, because Groups[0] is the whole match. Each later line with
        /// exactly one '=' is a key and value for that section, so "KEY=a=b" splits into three
        /// parts and is skipped. Returns true only when both server URLs end up non-empty.
        /// </summary>
        static private Boolean setServerInfo()
        {
            StructStorageInterface.MoStg.SetMoFilePath(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\lanvara\\MomClient\\MoRoot.stg");
            Regex section = new Regex(@"^\[(\w.+)\]$");
            String filePath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\lanvara\\MomClient\\MoRoot\\ServerInfo.ini";

            if (!System.IO.File.Exists(filePath))
            {
                return false;
            }
            String[] lines = File.ReadAllLines(filePath);
            String sectionNowReadingIn = "";
            for (var i = 0; i < lines.Length; i++)
            {
                var m = section.Match(lines[i]);
                if (m.Success)
                {
                    sectionNowReadingIn = m.Groups[0].Value;
                }
                else
                {
                    var keyValue = lines[i].Split('=');
                    if (keyValue.Length == 2)
                    {
                        switch (sectionNowReadingIn)
                        {
                            case "[ServerInfo]":
                                if (keyValue[0].CompareTo("REGISTER_SERVER_URL") == 0)
                                {
                                    Constants.REGISTER_SERVER_URL = keyValue[1];
                                }
                                else if (keyValue[0].CompareTo("NOBRAIN_SERVER_URL") == 0)
                                {
                                    Constants.NOBRAIN_SERVER_URL = keyValue[1];
                                }
                                break;

                            //Japanese need UTF8 while it can't use UTF16 :b, so create .ini is not easy
                            //And it haven't initial content, so InputDataHolder can't load file.
                            //For tempral, I add UI section in ini file to description if disclaimer will display or not.
                            case "[UI]":
                                if (keyValue[0].CompareTo("SHOW_DISCLAIMER") == 0)
                                {
                                    showDisclaimer = keyValue[1].Equals("1");
                                }
                                break;
                        }
                    }
                }
            }

            try
            {
                // The ini file is removed after this one read, whether or not it held valid URLs;
                // a failed delete is ignored and does not change the result.
                File.Delete(filePath);
            }
            catch (Exception) { }

            if (String.IsNullOrEmpty(Constants.REGISTER_SERVER_URL) || String.IsNullOrEmpty(Constants.NOBRAIN_SERVER_URL))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        static void runSilentInstall(bool needEnroll)
        {
            // A null Instance is logged as a missing settings file and ends the process.
            InputData inputData = InputDataHolder.Instance;
            if (inputData == null)
            {
                WriteEventLog("no enrollSetting file", EventLogEntryType.Error);
                Environment.Exit((int)Constants.ErrorCode.NoInputData);
                return;
            }

            // The stored analytics agreement is written as the disclaimer result instead of asking
            // the user, and both auto flags are set on the shared instance before Form1 is built.
            DisclaimerForm.WriteResultValue(inputData.analyticsAgreement);
            DisclaimerForm.DeleteResource();
            inputData.autoStartEnroll = true;
            inputData.autoChallengeEnroll = true;

            // All four enrolment credentials must be present, and this check runs for unenrol runs
            // too.
            if (String.IsNullOrEmpty(inputData.enrollCompanyId) ||
                String.IsNullOrEmpty(inputData.enrollUId) ||
                String.IsNullOrEmpty(inputData.enrollPassword) ||
                String.IsNullOrEmpty(inputData.enrollOwnerName))
            {
                Environment.Exit((int)Constants.ErrorCode.InvalidInputData);
            }

            // Zero size and opacity, no border, minimised and off the taskbar keep Form1 invisible
            // while its message loop runs.
            Form1 f1 = new Form1();
            f1.FormBorderStyle = FormBorderStyle.None;
            f1.WindowState = FormWindowState.Minimized;
            f1.ControlBox = false;
            f1.ShowInTaskbar = false;
            f1.Opacity = 0;
            f1.Width = 0;
            f1.Height = 0;
            f1.setEnrol(needEnroll);
            f1.setSilent(true);
            Application.Run(f1);
        }

        public static void WriteEventLog(string content, EventLogEntryType type)
        {
            try
            {
                // The source is registered under the Application log when it is missing. A
                // SecurityException from registering or writing is swallowed so logging cannot
                // stop the run, while other exceptions still propagate.
                if (!EventLog.SourceExists(Constants.EventLogSourceName))
                {
                    EventLog.CreateEventSource(Constants.EventLogSourceName, "Application");
                }
                EventLog.WriteEntry(Constants.EventLogSourceName, content, type);
            }
            catch (System.Security.SecurityException) { } // ignored
        }
    }
}
