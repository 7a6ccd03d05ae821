[assembly: Microsoft.Tools.WindowsInstallerXml.Bootstrapper.BootstrapperApplication(typeof(MobiConnectBootstrapper.MobiConnectBootstrapperApplication))]

namespace MobiConnectBootstrapper
{
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Interop;
    using System.Windows.Threading;

    /// <summary>
    /// References:
    /// <see cref="https://github.com/sillsdev/FwInstaller/blob/master/src/SetupBAWixCS/SetupBA.cs"/>
    /// <see cref="https://github.com/sillsdev/FieldWorks/blob/develop/Build/Src/WixBalExtension/CustomBAWixMbaPrereqs.cs"/>
    /// </summary>
    class MobiConnectBootstrapperApplication : BootstrapperApplication
    {
        /// <summary>
        /// Event log source registered under the Application log on first write.
        /// </summary>
        private const string EventLogSourceName = "mobiconnect setup";
        private SetupViewModel viewModel;
        /// <summary>
        /// GWL_STYLE selects the window style word; WS_SYSMENU is the bit that shows the title bar
        /// menu and close button.
        /// </summary>
        private const int GWL_STYLE = -16; //Set window style
        private const int WS_SYSMENU = 0x80000; //System menu
        /// <summary>
        /// Static because the native console handler is static; set only between registering and
        /// removing that handler in Run.
        /// </summary>
        private static MobiConnectBootstrapperApplication.ConsoleCtrlHandlerLogger ConsoleCtrlHandlerLog = null;

        /// <summary>
        /// Gets the Navigation window.
        /// </summary>
        /// <value>The window.</value>
        public SetupNavigationWindow Window { get; private set; }

        /// <summary>
        /// Gets or sets the exit code for the application.
        /// </summary> 
        public int ExitCode { get; set; }

        /// <summary>
        /// Test mode, do not install anything
        /// </summary>
        public bool IsTest { get; set; }

        /// <summary>
        /// Gets of sets the value whether system is shutting down.
        /// </summary>
        public static bool IsSystemShuttingDown { get; set; }

        /// <summary>
        /// Never assigned here; the enroll path is instead passed on inside setupArgs.
        /// </summary>
        public string enrollSettingFilePath { get; private set; }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("kernel32.dll")]
        private static extern bool SetConsoleCtrlHandler(Callback handlerRoutine, bool add);

        private delegate bool Callback(int ctrlChar);

        /// <summary>
        /// Kept for the whole run so the native thunk is not collected while registered, and so
        /// removal passes the same instance that was added.
        /// </summary>
        private static readonly Callback ConsoleCtrlHandlerCallback = new Callback(ConsoleCtrlHandlerFunc);

        public string setupArgs;

        /// <summary>
        /// Windows Installer code for a user cancel.
        /// </summary>
        public const int UserCancelled = 1602;

        /// <summary>
        /// Values follow the Windows console control codes: 0, 1, 2, then 5 and 6, so LOGOFF is 5
        /// and SHUTDOWN is 6.
        /// </summary>
        private enum ConsoleEventType
        {
            CTRL_C_EVENT,
            CTRL_BREAK_EVENT,
            CTRL_CLOSE_EVENT,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT
        }
        /// <summary>
        /// Run reports InvalidArgument, value 1, when argument parsing fails.
        /// </summary>
        public enum ErrorCode
        {
            Success = 0,
            InvalidArgument,
            InvalidState,
            DowngradeError,
        }

        private delegate void ConsoleCtrlHandlerLogger(LogLevel level, string message);

        private static bool ConsoleCtrlHandlerFunc(int dwCtrlType)
        {

            // CTRL_SHUTTDOWN_EVENT check should be made/logged ASAP, especially   
            // if this is also CTRL_CLOSE_EVENT a we're running in a non-visible window.   
            // CloseMainWindow can exit the process before this handler returns.   
            if (dwCtrlType == (int)ConsoleEventType.CTRL_SHUTDOWN_EVENT)
            {
                IsSystemShuttingDown = true;
                ConsoleCtrlHandlerLog(LogLevel.Verbose, String.Format("[{0: HH:mm:ss.fff}] [Handler] CTRL_SHUTDOWN_EVENT", DateTime.Now));
            }

            // Returning false lets the next handler, and so the default behaviour, process the
            // event.
            return false;
        }

        /// <summary>
        /// Order matters: arguments are checked before anything is shown, the window handle exists
        /// before property changes can touch its style, and Quit runs only after the dispatcher
        /// loop ends when the window closes.
        /// </summary>
        protected override void Run()
        {

            this.Engine.Log(LogLevel.Verbose, "start: MobiConnect Setup." + this.Engine.StringVariables.ToString());

            // Bad arguments end setup before any window or console handler is created.
            if (!this.HandleArguments())
            {
                ExitCode = (int)ErrorCode.InvalidArgument;
                this.Engine.Quit(this.ExitCode);
                return;
            }

            // The logger must be set before the handler is registered, because the handler calls
            // it without a null check.
            ConsoleCtrlHandlerLog = new ConsoleCtrlHandlerLogger(this.Engine.Log);
            SetConsoleCtrlHandler(ConsoleCtrlHandlerCallback, true);

            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

            this.viewModel = new SetupViewModel(this);
            this.viewModel.Initialize();

            this.Window = new SetupNavigationWindow();
            // Forces the native handle now so the system menu bit can be changed even when the
            // window is never shown.
            this.viewModel.ViewWindowHandle = new WindowInteropHelper(this.Window).EnsureHandle();

            this.viewModel.PropertyChanged += OnViewModelPropertyChanged;

            this.Window.DataContext = viewModel;
            this.Window.Closing += OnWindowClosing;
            this.Window.Closed += delegate
            {
                // Ends Dispatcher.Run below, letting Run go on to call Quit.
                dispatcher.InvokeShutdown();
            };

            if (CanShowWindow())
            {
                this.Window.Show();
            }

            // Detection starts after the window exists so engine callbacks have a view model and
            // window to update.
            this.Engine.Detect();

            Dispatcher.Run();

            this.Engine.Quit(this.ExitCode);

            SetConsoleCtrlHandler(ConsoleCtrlHandlerCallback, false);
            ConsoleCtrlHandlerLog = null;

            this.Engine.Log(LogLevel.Verbose, "end: MobiConnect Setup.");
        }

        /// <summary>
        /// Handle setup arguments, normalize and set to setupArgs.
        /// </summary>
        /// <returns>
        /// ture : Continue to installation
        /// false: return before installation with error
        /// </returns>
        private bool HandleArguments()
        {
            bool accepted = true;
            // setupArgs begins empty and each String.Join adds a leading space, e.g. " /silent
            // /enroll "C:\a.json"".
            setupArgs = "";

            string[] args = Command.GetCommandLineArgs();
            WriteEventLog("Arguments: " + String.Join(" ", args), EventLogEntryType.Information);

            // Any display level other than Full is passed on as silent.
            if (!CanShowWindow())
            {
                setupArgs = String.Join(" ", setupArgs, "/silent");
            }

            for (int i = 0; i < args.Length; ++i)
            {
                Engine.Log(LogLevel.Verbose, String.Format("Args[{0}]:{1}", i, args[i]));
                // An empty argument is no switch and is ignored like other plain arguments.
                if (args[i].Length > 0 && (args[i][0] == '/' || args[i][0] == '-'))
                {
                    var switchName = args[i].Substring(1).ToLower();
                    switch (switchName)
                    {
                        case "enroll":
                            // The enroll switch consumes the next argument as its path; a missing
                            // path rejects the arguments.
                            if (++i < args.Length)
                            {
                                // Resolved against the current directory and quoted so that paths
                                // with spaces stay one argument.
                                var enrollSettingFilePath = Path.GetFullPath(args[i]);
                                if (File.Exists(enrollSettingFilePath))
                                {
                                    setupArgs = String.Join(" ", setupArgs, "/enroll", @"""" + enrollSettingFilePath + @"""");
                                }
                                else
                                {
                                    WriteEventLog("cound not find enroll file:" + enrollSettingFilePath, EventLogEntryType.Error);
                                    accepted = false;
                                }
                            }
                            else
                            {
                                accepted = false;
                            }
                            break;
                        // Other switches and plain arguments are ignored.
                        case "test":
                            IsTest = true;
                            break;
                    }
                }
                // Stops at the first rejected argument, so later arguments are not logged or
                // parsed.
                if (!accepted)
                {
                    break;
                }
            }

            Engine.Log(LogLevel.Verbose, "SetupArguments:" + setupArgs);
            // Published as an engine string variable so the installed packages can read the
            // normalized arguments.
            Engine.StringVariables["SetupArguments"] = setupArgs;
            return accepted;
        }

        /// <summary>
        /// write eventlog.
        /// </summary>
        /// <param name="content">content</param>
        /// <param name="type">event log type</param>
        public void WriteEventLog(string content, EventLogEntryType type)
        {
            this.Engine.Log(LogLevel.Verbose, string.Format("WriteEventLog:[{0}], type:[{1}]",
                content, type));

            // Creating an event source needs administrator rights; a SecurityException is logged
            // to the engine log only, and other exceptions propagate.
            try
            {
                if (!EventLog.SourceExists(EventLogSourceName))
                {
                    EventLog.CreateEventSource(EventLogSourceName, "Application");
                }

                EventLog.WriteEntry(EventLogSourceName, content, type);
            }
            catch (System.Security.SecurityException)
            {
                this.Engine.Log(LogLevel.Verbose, "SecurityException raised");
            }
        }

        /// <summary>
        /// show warning message box with message
        /// </summary>
        /// <param name="message">message body</param>
        public void ShowWarningMessageBoxAndExit(string message)
        {
            // In silent mode RunOnUIThread does nothing, so neither the message nor the close
            // happens.
            this.RunOnUIThread(() =>
            {
                MessageBox.Show(message, Properties.Resources.TitleWindow, MessageBoxButton.OK, MessageBoxImage.Warning);
                // Closing is still refused while CanCancel is false.
                Window.Close();
            });
        }

        /// <summary>
        /// Determines whether this instance [can show window].
        /// </summary>
        /// <returns><c>true</c> if this instance [can show window]; otherwise, <c>false</c>.</returns>
        public bool CanShowWindow()
        {
            return Command.Display == Display.Full;
        }

        /// <summary>
        /// Runs on UI thread.
        /// </summary>
        /// <param name="body">The body.</param>
        public void RunOnUIThread(Action body)
        {
            if (!CanShowWindow())
            {
                return;
            }

            // Queued without waiting, so the action runs later on the window's thread.
            Window.Dispatcher.BeginInvoke(body);
        }

        /// <summary>
        /// Called when [window closing].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="ea">The <see cref="System.ComponentModel.CancelEventArgs"/> instance containing the event data.</param>
        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs ea)
        {
            // Blocks every close, including from the close button, while cancelling is not
            // allowed.
            if (!this.viewModel.CanCancel)
            {
                ea.Cancel = true;
            }
        }

        /// <summary>
        /// Called when [view model property changed].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="ea">The <see cref="System.ComponentModel.PropertyChangedEventArgs"/> instance containing the event data.</param>
        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs ea)
        {
            if (!this.CanShowWindow())
            {
                return;
            }

            // The close button follows CanCancel by toggling WS_SYSMENU on the native window
            // style.
            if (ea.PropertyName.Equals("CanCancel"))
            {
                IntPtr hwnd = this.viewModel.ViewWindowHandle;

                if (this.viewModel.CanCancel)
                {
                    SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) | WS_SYSMENU);
                }
                else
                {
                    SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
                }
            }
        }
    }
}
