/*
 * Drives a WiX Burn bootstrapper UI through detect, plan and apply, and exposes the resulting
 * state to WPF views as bindable properties and commands. Initialize subscribes to the engine
 * events; OnDetectComplete then picks a page or starts planning, OnPlanComplete starts Apply, and
 * OnApplyComplete or a failed plan leads to ExitProgress. The detect handlers fill the installed
 * flag, the related-operation fields and the product version, which the upgrade, downgrade and
 * title properties later read. Uninstall is gated by a registry flag or by registry data,
 * decrypted here and passed to a password dialog. A cancel flag shared across handlers turns each
 * engine callback result into Cancel.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace MobiConnectBootstrapper
{
    // This class defines the set up/uninstallation sequence.
    class SetupViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised without a null check by the setters below, so Initialize must subscribe
        /// OnPropertyChanged before any property changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        // Store the bootstrapper application.
        private readonly MobiConnectBootstrapperApplication app;

        // Records the UI thread dispatcher.
        private Dispatcher dispatcher;

        /// <summary>
        /// Starts empty so a binding reads a non-null status before the first phase sets one.
        /// </summary>
        private string _installStatus = string.Empty;

        /// <summary>
        /// Version of the related MSI product from the most recent DetectRelatedMsiPackage event;
        /// null until one arrives.
        /// </summary>
        private Version currentProductVersion;
        /// <summary>
        /// Stays at its default until a related bundle is detected; only MajorUpgrade and Downgrade
        /// are compared against it.
        /// </summary>
        RelatedOperation bundleRelatedOperation;
        RelatedOperation msiRelatedOperation;

        /// <summary>
        /// Keep the status code of the Apply() method.
        /// </summary>
        int errorStatus;

        /// <summary>
        /// Keep the error message on failure.
        /// </summary>
        string errorMessage;

        // Keep isInstalled flag
        bool installed;

        // Keep cancel flag.
        bool canceled;

        // Keep progress status
        int cacheProgress;
        /// <summary>
        /// Overall percentages reported by the cache and execute phases, combined by
        /// UpdateProgress.
        /// </summary>
        int executeProgress;
        /// <summary>
        /// Zero until ApplyPhaseCount arrives, and UpdateProgress leaves GlobalProgress unchanged
        /// while it is zero.
        /// </summary>
        int phaseCount;

        bool _inProgress = false;

        public bool InProgress
        {
            set
            {
                _inProgress = value;
                // Marshalled to the UI thread because engine callbacks set this from another
                // thread; OnPropertyChanged reacts to this name by refreshing the command states.
                app.RunOnUIThread(() => PropertyChanged(this, new PropertyChangedEventArgs(nameof(InProgress))));
            }
            get { return _inProgress; }
        }

        public bool IsMajorUpgrade
        {
            get
            {
                // True when either the bundle or the MSI detect reported a major upgrade; the last
                // event of each kind wins.
                return bundleRelatedOperation == RelatedOperation.MajorUpgrade ||
                    msiRelatedOperation == RelatedOperation.MajorUpgrade;
            }
        }

        public bool IsDowngrade
        {
            get
            {
                // Also true when the same product is already installed (see
                // OnDetectRelatedBundle), so an install over an identical version is blocked like
                // a downgrade.
                return installed ||
                    bundleRelatedOperation == RelatedOperation.Downgrade ||
                    msiRelatedOperation == RelatedOperation.Downgrade;
            }
        }

        /// <summary>
        /// Reports whether a marker file was written within the last three minutes, which
        /// OnDetectComplete uses to refuse an upgrade.
        /// </summary>
        public bool IsEarlyUpgrade()
        {
            // Defaults to true, so any exception from reading the timestamp counts as an early
            // upgrade.
            bool ret = true;
            var commonPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            commonPath += @"\Lanvara\MomClient";

            try
            {
                var lastDetected = System.IO.File.GetLastWriteTime(commonPath + @"\2C2AE0DEFDA5.txt");
                // A missing file makes GetLastWriteTime return a 1601 timestamp rather than throw,
                // so the difference is huge and the result is false. Example: written 2 minutes
                // ago gives 2, which is not above 3, so ret stays true.
                if ((DateTime.Now - lastDetected).TotalMinutes > 3)
                {
                    ret = false;
                }
            }
            catch (Exception)
            { }
            return ret;
        }

        public bool CanInstall
        {
            get
            {
                // Install is offered only for an install launch and not while planning or
                // applying.
                return app.Command.Action == LaunchAction.Install && !InProgress;
            }
        }

        const string regSubKeyPath = @"SOFTWARE\Lanvara\MomClient";
        const string uninstallFlagValueName = @"DB0EABC5-8F81-4F5A-9278-8F6B4545209F";
        public bool HasUninstallableFlag
        {
            get
            {
                // The 64-bit view is searched first; the first view whose key holds the value
                // decides the result.
                var regViews = new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 };
                Object val = null;
                foreach (var view in regViews)
                {
                    using (RegistryKey localMachine = RegistryKey.OpenBaseKey(
                        RegistryHive.LocalMachine, view))
                    {
                        using (RegistryKey target = localMachine.OpenSubKey(regSubKeyPath))
                        {
                            // A missing key in one view moves on to the next view instead of
                            // failing.
                            if (target == null) continue;
                            val = target.GetValue(uninstallFlagValueName);
                            if (val != null) break;
                        }
                    }
                }
                if (val == null)
                {
                    return false;
                }
                // The value must be stored as a DWORD; only 1 means uninstall is allowed, and any
                // other number gives false.
                return (int)val == 1;
            }
            private set
            {
                // The 64-bit view, where getUninstallData found the key; a 32-bit system gives its
                // only view for it.
                using (RegistryKey localMachine = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64))
                {
                    using (RegistryKey target = localMachine.OpenSubKey(regSubKeyPath, true))
                    {
                        // The boxed int is written as a DWORD, matching the cast the getter
                        // performs.
                        target.SetValue(uninstallFlagValueName, value ? 1 : 0);
                    }
                }
            }
        }

        bool CanUninstall
        {
            get
            {
                // Uninstall is enabled either by the flag or by the presence of decryptable
                // uninstall data, which the password dialog will check.
                return HasUninstallableFlag || !string.IsNullOrEmpty(getUninstallData());
            }
        }

        public bool CanCancel
        {
            get
            {
                // Cancel and Exit are disabled only while a major upgrade is running; in every
                // other state they stay available.
                return !(IsMajorUpgrade && InProgress);
            }
        }

        public DelegateCommand InstallCommand { get; set; }
        public DelegateCommand UninstallCommand { get; set; }
        public DelegateCommand CancelCommand { get; set; }
        public DelegateCommand ExitCommand { get; set; }
        public DelegateCommand NoteOKCommand { get; set; }

        public IntPtr ViewWindowHandle { get; set; }

        int _globalProgress;
        public int GlobalProgress
        {
            set
            {
                _globalProgress = value;
                // Unlike InProgress and InstallStatus, this raises on the calling thread, which is
                // the engine thread when reached from UpdateProgress.
                PropertyChanged(this, new PropertyChangedEventArgs("GlobalProgress"));
            }
            get { return _globalProgress; }
        }

        public string InstalledVersion
        {
            get
            {
                // The installed version is shown only for a major upgrade with a detected MSI
                // version, otherwise an empty label.
                if (IsMajorUpgrade && currentProductVersion != null)
                {
                    return string.Format(Properties.Resources.LabelInstalledVersion, currentProductVersion.ToString());
                }
                return "";
            }
        }

        public string SetupTitle
        {
            get
            {
                return string.Format(Properties.Resources.TitleSetup,
                    IsMajorUpgrade ? Properties.Resources.LabelUpgrade : Properties.Resources.LabelSetup);
            }
        }

        public string UninstallMessage
        {
            get
            {
                if (CanUninstall)
                {
                    return Properties.Resources.MessageUninstallGuide;
                }
                else
                {
                    return Properties.Resources.MessageUninstallDisabled;
                }
            }
        }

        public string ProgressTitle
        {
            get
            {
                return string.Format(Properties.Resources.TitleProgress,
                    app.Command.Action == LaunchAction.Uninstall ? Properties.Resources.LabelUninstall : Properties.Resources.LabelInstall);
            }
        }

        public string ProgressMessage
        {
            get
            {
                return string.Format(Properties.Resources.MessageProgress,
                    app.Command.Action == LaunchAction.Uninstall ? Properties.Resources.LabelUninstall : Properties.Resources.LabelInstall);
            }
        }

        public string InstallStatus
        {
            set
            {
                _installStatus = value;
                app.RunOnUIThread(() => PropertyChanged(this, new PropertyChangedEventArgs(nameof(InstallStatus))));
            }
            get { return _installStatus; }
        }

        public string ExitTitle
        {
            get
            {
                var successfulTitle = Properties.Resources.TitleExit;
                var failureTitle = Properties.Resources.TitleErrorExit;
                var upgradeLbl = Properties.Resources.LabelSetup;
                // Upgrade wins over uninstall, so an uninstall launched during an upgrade still
                // gets the upgrade label.
                if (IsMajorUpgrade)
                {
                    upgradeLbl = Properties.Resources.LabelUpgrade;
                }
                else if (app.Command.Action == LaunchAction.Uninstall)
                {
                    upgradeLbl = Properties.Resources.LabelUninstall;
                }

                // errorStatus comes from ApplyComplete; zero selects the success title, any other
                // status the error title.
                var title = (errorStatus == 0) ? successfulTitle : failureTitle;
                return string.Format(title, upgradeLbl);
            }
        }

        public string ExitMessage
        {
            get
            {
                // An engine error message from OnError replaces the default exit text.
                return (errorMessage == null) ? Properties.Resources.MessageExit : errorMessage;
            }
        }

        public bool IsUpgrade
        {
            get
            {
                return IsMajorUpgrade;
            }
        }

        /// <summary>
        /// Only a non-empty result is reused, so a failed or empty read is retried on the next
        /// call.
        /// </summary>
        string cachedData = null;
        /// <summary>
        /// Reads the binary Data value from the product key, decrypts it in place and returns it as
        /// ASCII text, or an empty string when the key, value or decryption yields nothing.
        /// </summary>
        private string getUninstallData()
        {
            RegistryKey localMachine = null;
            RegistryKey target = null;
            if (!string.IsNullOrEmpty(cachedData))
            {
                return cachedData;
            }
            // Set before the read so every early exit, including the catch, returns an empty
            // string rather than null.
            cachedData = string.Empty;
            try
            {
                // A 32-bit process on 64-bit Windows would otherwise be redirected to the 32-bit
                // view, so the 64-bit view is opened explicitly.
                if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                {
                    localMachine = RegistryKey.OpenBaseKey(
                        RegistryHive.LocalMachine,
                        RegistryView.Registry64);
                }
                else
                {
                    localMachine = RegistryKey.OpenBaseKey(
                        RegistryHive.LocalMachine,
                        RegistryView.Default);
                }
                // If the key is missing, target is null and the next call throws into the catch,
                // which logs and returns empty.
                target = localMachine.OpenSubKey(regSubKeyPath, true);
                Object val = target.GetValue("Data");
                if (val is byte[])
                {
                    var encBuf = val as byte[];
                    // Buffers of zero or one byte are treated as absent data.
                    if (encBuf.Length > 1)
                    {
                        // The buffer is overwritten with the plaintext; the return value is always
                        // 0 and is ignored.
                        DM_dev_decryptBuffer(0, "<uninstall-data-key>".ToCharArray(), encBuf);
                        cachedData = System.Text.Encoding.ASCII.GetString(encBuf);
                        if (!string.IsNullOrEmpty(cachedData))
                        { // Succeeded in finding uninstall data. 
                            app.Engine.Log(LogLevel.Verbose, "getUninstallData : Succeeded in getting uninstall data");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                app.Engine.Log(LogLevel.Standard, "getUninstallData:Error:[" + ex.Message + "], " + ex.ToString());
                return cachedData;
            }
            finally
            {
                if (target != null)
                {
                    target.Close();
                }
                if (localMachine != null)
                {
                    localMachine.Close();
                }
            }
            return cachedData;
        }

        /// <summary>
        /// Decrypts buf in place: each byte is XORed with the key character at the running position
        /// modulo the key length, then rotated left by one bit within eight bits. Example: byte
        /// 0x81 with key char 0x01 gives 0x80; bit 7 is set, so shifting gives 0x100, OR 1 gives
        /// 0x101, and masking leaves 0x01.
        /// </summary>
        private static int DM_dev_decryptBuffer(long aPos, char[] key, byte[] buf)
        {
            int index = 0;
            ushort temp, holder;
            long position;
            int length = buf.Length;
            int keyLen = key.Length;

            while (length > 0)
            {
                // aPos offsets the key cycle, so decryption can start mid-stream; callers here
                // pass 0, so byte i uses key[i % keyLen].
                position = aPos % keyLen;
                temp = (ushort)(buf[index] & 0xFF);
                temp ^= key[position];
                // Captures bit 7 before the shift so it can wrap into bit 0, completing an 8-bit
                // left rotation.
                holder = (ushort)(0x80 & temp);
                temp <<= 1;
                temp = (ushort)(temp | ((holder == 0) ? 0 : 1));
                // Masking discards the shifted-out bit and any high bits a key character above
                // 0xFF contributed.
                buf[index] = (byte)(temp & 0xFF);

                index++;
                length--;
                aPos++;
            }
            return 0;
        }

        // Constructor
        public SetupViewModel(MobiConnectBootstrapperApplication app)
        {
            this.app = app;
            // Navigation happens before Plan so the progress page is showing when OnPlanBegin sets
            // InProgress.
            InstallCommand = new DelegateCommand(_ =>
            {
                this.app.Window.Navigate(new ProgressPage());
                this.app.Engine.Plan(LaunchAction.Install);
            },
            _ => CanInstall);

            UninstallCommand = new DelegateCommand(_ =>
            {
                bool okToUninstall = false;
                // A set flag skips the password dialog entirely.
                if (HasUninstallableFlag)
                {
                    okToUninstall = true;
                }
                else if (app.CanShowWindow())
                {
                    var uninstallData = getUninstallData();
                    if (!string.IsNullOrEmpty(uninstallData))
                    {
                        var dialog = new UninstallPasswordWindow(uninstallData);
                        dialog.Owner = app.Window;
                        var ret = dialog.ShowDialog();
                        if (ret.HasValue && ret.Value)
                        {
                            if (MessageBox.Show(app.Window, Properties.Resources.MessageForcibleUninstallConfirmation,
                                Properties.Resources.TitleForcibleUninstallConfirmation,
                                MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                            {
                                okToUninstall = true;
                                // Persisting the flag means later runs skip the password check; it
                                // is written only after both the password and the confirmation
                                // succeed.
                                HasUninstallableFlag = true;
                            }
                        }
                    }
                }
                if (okToUninstall)
                {
                    app.Window.Navigate(new ProgressPage());
                    app.Engine.Plan(LaunchAction.Uninstall);
                }
            },
            _ => CanUninstall);

            CancelCommand = new DelegateCommand(_ =>
            {
                // While busy, cancel only sets the flag that DetermineResult returns to the engine
                // as Cancel on its next callback; the window closes later via the exit path.
                if (InProgress)
                {
                    canceled = true;
                    InstallStatus = Properties.Resources.StateCanceling;
                }
                else
                {
                    app.Window.Close();
                }
                // Set on every cancel, even though a later OnError can still overwrite it.
                app.ExitCode = MobiConnectBootstrapperApplication.UserCancelled;
            },
            _ => CanCancel);

            ExitCommand = new DelegateCommand(_ =>
            {
                app.Window.Close();
            },
            _ => CanCancel);

            NoteOKCommand = new DelegateCommand(_ =>
            {
                this.app.Window.Navigate(new WelcomePage());
            },
            _ => true);
        }

        /// <summary>
        /// Must run before the engine starts Detect, or the detect events are missed and no page is
        /// ever chosen.
        /// </summary>
        public void Initialize()
        {
            // Set event receivers.
            app.DetectBegin += OnDetectBegin;
            app.DetectRelatedBundle += OnDetectRelatedBundle;
            app.DetectRelatedMsiPackage += OnDetectRelatedMsiPackage;
            app.DetectTargetMsiPackage += OnDetectTargetMsiPackage;
            app.DetectComplete += OnDetectComplete;

            app.PlanBegin += OnPlanBegin;
            app.PlanComplete += OnPlanComplete;

            app.ApplyBegin += OnApplyBegin;
            app.ApplyComplete += OnApplyComplete;

            app.CacheAcquireProgress += OnCacheAcquireProgress;

            app.ExecuteProgress += OnExecuteProgress;
            app.ApplyPhaseCount += OnApplyPhaseCount;

            app.Error += OnError;
            app.Progress += OnProgress;
            app.ExecuteBegin += OnExecuteBegin;
            // These callbacks only pass the engine's result through, except after a cancel
            // request, when each returns Cancel.
            app.ExecuteFilesInUse += (_, ea) =>
            {
                ea.Result = this.DetermineResult(ea.Result);
            };
            app.ExecuteMsiMessage += (_, ea) =>
            {
                ea.Result = this.DetermineResult(ea.Result);
            };
            app.ExecutePatchTarget += (_, ea) =>
            {
                ea.Result = this.DetermineResult(ea.Result);
            };
            app.LaunchApprovedExeBegin += (_, ea) =>
            {
                ea.Result = this.DetermineResult(ea.Result);
            };
            app.RegisterBegin += (_, ea) =>
            {
                ea.Result = this.DetermineResult(ea.Result);
            };
            app.ExecuteComplete += OnExecuteComplete;

            app.ExecutePackageBegin += OnExecutePackageBegin;
            app.ExecutePackageComplete += OnExecutePackageComplete;

            app.Shutdown += OnShutdown;

            // Captured from the calling thread, which therefore should be the UI thread.
            dispatcher = Dispatcher.CurrentDispatcher;

            PropertyChanged += OnPropertyChanged;
        }

        private void OnDetectBegin(object sender, DetectBeginEventArgs ea)
        {
            app.Engine.Log(LogLevel.Verbose, string.Format("[{0: HH:mm:ss.fff}] [Event] DetectBegin: Installed:[{1}], PackageCount:[{2}], Result:[{3}]",
                DateTime.Now, ea.Installed, ea.PackageCount, ea.Result));

            // Initial value of the installed flag; OnDetectRelatedBundle can also set it, and
            // IsDowngrade folds it in.
            this.installed = ea.Installed;
            app.Engine.Log(LogLevel.Verbose, "detect begin:" + ea.Installed.ToString());
        }

        // This event is fired when this product has found a related product.
        private void OnDetectRelatedBundle(object sender, DetectRelatedBundleEventArgs ea)
        {
            app.Engine.Log(LogLevel.Verbose, string.Format("[{0: HH:mm:ss.fff}] [Event] DetectRelatedBundle: ProductCode:[{1}], RelationType:[{2}], PerMachine:[{3}], BundleTag:[{4}], Version:[{5}], Operation:[{6}]. Result:[{7}]",
                DateTime.Now, ea.ProductCode, ea.RelationType, ea.PerMachine, ea.BundleTag, ea.Version, ea.Operation, ea.Result));

            this.bundleRelatedOperation = ea.Operation;
            app.Engine.Log(LogLevel.Verbose, "detect related bundle:" + ea.Version.ToString());
            // No operation on an upgrade-related bundle means the same version is already present,
            // which marks the product as installed.
            if (ea.Operation == RelatedOperation.None)
            {
                installed |= (ea.RelationType == RelationType.Upgrade);
            }
        }

        private void OnDetectRelatedMsiPackage(object sender, DetectRelatedMsiPackageEventArgs ea)
        {
            app.Engine.Log(LogLevel.Verbose, string.Format("[{0: HH:mm:ss.fff}] [Event] DetectRelatedMsiPackage: PackageId:[{1}], ProductCode:[{2}], PerMachine:[{3}], Version:[{4}], Operation:[{5}], Result:[{6}]",
                DateTime.Now, ea.PackageId, ea.ProductCode, ea.PerMachine, ea.Version, ea.Operation, ea.Result));

            this.msiRelatedOperation = ea.Operation;
            app.Engine.Log(LogLevel.Verbose, "detect related msi package:" + ea.Version.ToString());
            // Only the last related MSI event is kept if several arrive.
            currentProductVersion = ea.Version;
        }

        private void OnDetectTargetMsiPackage(object sender, DetectTargetMsiPackageEventArgs ea)
        {
            app.Engine.Log(LogLevel.Verbose, string.Format("[{0: HH:mm:ss.fff}] [Event] DetectTargetMsiPackage",
                DateTime.Now));
            app.Engine.Log(LogLevel.Verbose, "detect target msi package:" + ea.PackageId.ToString());
        }

        private void OnDetectComplete(object sender, DetectCompleteEventArgs ea)
        {
            // Called when the Detect() method has finished.
            app.Engine.Log(LogLevel.Verbose, string.Format("[{0: HH:mm:ss.fff}] [Event] DetectComplete: Status:[{1}]",
                DateTime.Now, ea.Status));

            app.Engine.Log(LogLevel.Verbose, "detect complete:status:[" + ea.Status.ToString()
                + "], display:[" + app.Command.Display.ToString() + "]");
            if (app.Command.Action == LaunchAction.Uninstall)
            {
                // An uninstall started by another bundle's upgrade, or a silent one, is planned at
                // once with no UI; returning skips the command refresh at the end.
                if (app.Command.Relation == RelationType.Upgrade
                    || !app.CanShowWindow())
                {
                    app.Engine.Log(LogLevel.Verbose, "major upgrade or silent uninstall");
                    app.Engine.Plan(LaunchAction.Uninstall);
                    return;
                }
                else
                {
                    app.RunOnUIThread(() => app.Window.Navigate(new UninstallPage()));
                }
            }
            else
            {
                // Each of these branches blocks the install: it sets a distinct exit code and
                // either shows a warning before exiting or shuts the dispatcher down when no
                // window may be shown.
                if (IsDowngrade || installed)
                {
                    app.ExitCode = (int)MobiConnectBootstrapperApplication.ErrorCode.DowngradeError;
                    if (app.CanShowWindow())
                    {
                        app.ShowWarningMessageBoxAndExit(Properties.Resources.MessageDowngradeError);
                    }
                    else
                    {
                        app.Window.Dispatcher.InvokeShutdown();
                    }
                    return;
                }
                else if (IsUpgrade && IsEarlyUpgrade())
                {
                    app.ExitCode = (int)MobiConnectBootstrapperApplication.ErrorCode.InvalidState;
                    if (app.CanShowWindow())
                    {
                        app.ShowWarningMessageBoxAndExit(Properties.Resources.MessageEarlyUpgrade);
                    }
                    else
                    {
                        app.Window.Dispatcher.InvokeShutdown();
                    }
                    return;
                }
                else if (!app.CanShowWindow())
                {
                    app.Engine.Plan(LaunchAction.Install);
                }
                else if (IsCurrentVersionEarlierThan30_4_2())
                {
                    app.RunOnUIThread(() => app.Window.Navigate(new NoteFor_earlier_than_30_4_2()));
                }
                else
                {
                    app.RunOnUIThread(() => app.Window.Navigate(new WelcomePage()));
                }
            }
            // Commands re-evaluate CanInstall and CanUninstall now that detection has filled in
            // the state.
            app.RunOnUIThread(() => DelegateCommand.RaiseCanExecuteChanged());
        }

        private void OnPlanBegin(object sender, PlanBeginEventArgs ea)
        {
            app.Engine.Log(LogLevel.Verbose, string.Format("[{0: HH:mm:ss.fff}] [Event] PlanBegin: PackageCount:[{1}], Result:[{2}]",
                DateTime.Now, ea.PackageCount, ea.Result));

            // Setting this disables Install and, during a major upgrade, Cancel and Exit.
            InProgress = true;
            // Copies the application's setup arguments into the engine variable; the same
            // assignment is repeated at plan complete, apply begin, execute progress and apply
            // complete.
            app.Engine.StringVariables["SetupArguments"] = app.setupArgs;
        }

        private void OnPlanComplete(object sender, PlanCompleteEventArgs ea)
        {
            app.Engine.Log(LogLevel.Verbose, string.Format("[{0: HH:mm:ss.fff}] [Event] PlanComplete: Status:[{1}]",
                DateTime.Now, ea.Status));

            // Stop when the user has cancelled or the package 
            // sequence of actions planning encountered an error.
            if (canceled || ea.Status < 0)
            {
                ExitProgress();
                return;
            }
            // A test run stops after planning and goes to the exit path without applying anything.
            if (app.IsTest)
            {
                app.Engine.Log(LogLevel.Verbose, string.Format("TestRun:ExitCode:{0}", app.ExitCode));
                ExitProgress();
            }
            else
            {
                app.Engine.StringVariables["SetupArguments"] = app.setupArgs;
                // The view's window handle is passed as the owner for any UI the engine shows
                // during Apply.
                app.Engine.Apply(ViewWindowHandle);
            }
        }

        private void OnApplyBegin(object sender, ApplyBeginEventArgs ea)
        {
            app.Engine.Log(LogLevel.Verbose, string.Format("[{0: HH:mm:ss.fff}] [Event] ApplyBegin: Result:[{1}]",
                DateTime.Now, ea.Result));
            InstallStatus = Properties.Resources.StateApplying;
            // Returning Cancel here stops Apply before any package runs if the user cancelled
            // during planning.
            ea.Result = this.DetermineResult(ea.Result);
            app.Engine.StringVariables["SetupArguments"] = app.setupArgs;
        }

        private void OnCacheAcquireProgress(object sender, CacheAcquireProgressEventArgs ea)
        {
            // Stored and combined with the execute percentage by UpdateProgress rather than shown
            // directly.
            cacheProgress = ea.OverallPercentage;
            UpdateProgress();
            ea.Result = this.DetermineResult(ea.Result);
        }

        private void OnExecuteProgress(object sender, ExecuteProgressEventArgs ea)
        {
            app.Engine.StringVariables["SetupArguments"] = app.setupArgs;
            InstallStatus = Properties.Resources.StateExecuting;
            executeProgress = ea.OverallPercentage;
            UpdateProgress();
            ea.Result = this.DetermineResult(ea.Result);
        }

        private void OnProgress(object sender, ProgressEventArgs ea)
        {
            app.Engine.Log(LogLevel.Verbose, string.Format("[{0: HH:mm:ss.fff}] [Event] Progress: ProgressPercentage:[{1}], OverallPercentage:[{2}], Result:[{3}]",
                DateTime.Now, ea.ProgressPercentage, ea.OverallPercentage, ea.Result));

            ea.Result = this.DetermineResult(ea.Result);
            // If the system is shutting down before completion, the engine's callback thread is
            // kept here indefinitely by WaitForKilled.
            if (ea.OverallPercentage < 100 && MobiConnectBootstrapperApplication.IsSystemShuttingDown)
            {
                WaitForKilled();
            }
        }

        private void OnApplyPhaseCount(object sender, ApplyPhaseCountArgs a)
        {
            app.Engine.Log(LogLevel.Verbose, string.Format("[{0: HH:mm:ss.fff}] [Event] ApplyPhaseCount: PhaseCount:[{1}]",
                DateTime.Now, a.PhaseCount));

            // Needed by UpdateProgress as the divisor; until this arrives progress is not updated.
            this.phaseCount = a.PhaseCount;
        }

        private void OnApplyComplete(object sender, ApplyCompleteEventArgs ea)
        {
            // Called when the Apply() method has finished.
            app.Engine.Log(LogLevel.Verbose, string.Format("[{0: HH:mm:ss.fff}] [Event] ApplyComplete: Restart:[{1}], Result:[{2}], Status:[{3}]",
                DateTime.Now, ea.Restart, ea.Result, ea.Status));

            app.Engine.StringVariables["SetupArguments"] = app.setupArgs;

            // Clearing InProgress re-enables Cancel and Exit before the exit page appears.
            this.InProgress = false;
            this.errorStatus = ea.Status;
            ExitProgress();
        }

        private void OnError(object sender, ErrorEventArgs ea)
        {
            // Detect an error.
            app.Engine.Log(LogLevel.Verbose, string.Format("[{0: HH:mm:ss.fff}] [Event] Error: ErrorType:[{1}], PackageId:[{2}], ErrorCode:[{3}], ErrorMessage:[{4}], UIHint:[{5}], Result:[{6}]",
                DateTime.Now, ea.ErrorType, ea.PackageId, ea.ErrorCode, ea.ErrorMessage, ea.UIHint, ea.Result));

            // The engine error code becomes the process exit code, replacing any earlier value
            // such as a user cancel.
            app.ExitCode = ea.ErrorCode;
            this.errorMessage = ea.ErrorMessage;
            this.InProgress = false;
        }


        private void OnExecuteBegin(object sender, ExecuteBeginEventArgs e)
        {
            app.Engine.Log(LogLevel.Verbose, string.Format("[{0: HH:mm:ss.fff}] [Event] ExecuteBegin: PackageCount:[{1}]",
                DateTime.Now, e.PackageCount));
            e.Result = this.DetermineResult(e.Result);
        }

        private void OnExecuteComplete(object sender, ExecuteCompleteEventArgs e)
        {
            app.Engine.Log(LogLevel.Verbose, string.Format("[{0: HH:mm:ss.fff}] [Event] ExecuteComplete: Status:[{1}]",
                DateTime.Now, e.Status));
        }


        private void OnExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
        {
            app.Engine.Log(LogLevel.Verbose, string.Format("[{0: HH:mm:ss.fff}] [Event] ExecutePackageBegin: PackageId:[{1}], ShouldExecute:[{2}], Result:[{3}]",
                DateTime.Now, e.PackageId, e.ShouldExecute, e.Result));
        }

        private void OnExecutePackageComplete(object sender, ExecutePackageCompleteEventArgs e)
        {
            app.Engine.Log(LogLevel.Verbose, string.Format("[{0: HH:mm:ss.fff}] [Event] ExecutePackageComplete: PackageId:[{1}], Restart:[{2}], Result:[{3}], Status:[{4}]",
                DateTime.Now, e.PackageId, e.Restart, e.Result, e.Status));
            // During an upgrade, a failed package whose failure the engine was told to ignore is
            // recorded, except for the two named packages.
            if (IsUpgrade && e.Status != 0 && !e.PackageId.Equals("Prerequisite")
                && !e.PackageId.Equals("MainProduct") && e.Result == Result.Ignore)
            {
                SetIgnoredUninstallErrorInfo(e.PackageId);
            }
        }

        private void OnShutdown(object sender, ShutdownEventArgs e)
        {
            app.Engine.Log(LogLevel.Verbose, string.Format("[{0: HH:mm:ss.fff}] [Event] Shutdown: Result:[{1}]",
                DateTime.Now, e.Result));
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs ea)
        {
            // Only InProgress triggers the refresh; the CanCancel and CanInstall notifications
            // raised here re-enter this handler but match no name, so there is no loop.
            if (ea.PropertyName.Equals(nameof(InProgress)))
            {
                app.RunOnUIThread(() =>
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(CanCancel)));
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(CanInstall)));
                    DelegateCommand.RaiseCanExecuteChanged();
                });
            }
        }

        /// <summary>
        /// False for anything but a major upgrade with a known version. Example: 30.4.1 compares
        /// below 30.4.2 and gives true; 30.4.2 gives false.
        /// </summary>
        private bool IsCurrentVersionEarlierThan30_4_2()
        {
            if (!IsMajorUpgrade || currentProductVersion == null)
            {
                return false;
            }

            // Version comparison is by component, so 30.10.0 counts as later than 30.4.2.
            return currentProductVersion.CompareTo(new Version(30, 4, 2)) < 0;
        }

        private void UpdateProgress()
        {
            if (phaseCount != 0)
            {
                // Averages the two phase percentages over the phase count. Example: cache 100,
                // execute 50, two phases gives (100 + 50) / 2 = 75; with one phase only that
                // phase's percentage is counted.
                GlobalProgress = (cacheProgress + executeProgress) / phaseCount;
            }
        }

        /// <summary>
        /// Every engine callback that hands back a result goes through here, so the cancel flag set
        /// by CancelCommand reaches the engine.
        /// </summary>
        private Result DetermineResult(Result r)
        {
            if (this.canceled)
            {
                return Result.Cancel;
            }
            else
            {
                return r;
            }
        }

        private void ExitProgress()
        {
            // Without a window, shutting down the dispatcher ends the UI loop instead of showing
            // the exit page.
            if (app.CanShowWindow())
            {
                app.RunOnUIThread(() => this.app.Window.Navigate(new ExitPage()));
            }
            else
            {
                app.Window.Dispatcher.InvokeShutdown();
            }
        }

        /// <summary>
        /// Sleeps in 100 ms steps and logs a counter indefinitely; the loop has no exit, so the
        /// process stays here until it is terminated.
        /// </summary>
        private void WaitForKilled()
        {
            var i = 0;
            while (true)
            {
                Thread.Sleep(100);
                app.Engine.Log(LogLevel.Verbose, string.Format("[{0: HH:mm:ss.fff}] still alive:{1}", DateTime.Now, i + 1));
                i += 1;
            }
        }

        /// <summary>
        /// Records the failed package ID and the bundle's provider key under an UpgradeRecovery
        /// subkey of the product key.
        /// </summary>
        private void SetIgnoredUninstallErrorInfo(string packageId)
        {
            RegistryKey localMachine = null;
            RegistryKey target = null;
            RegistryKey recovery = null;
            // Read before the try, so its value is logged even if the registry write fails.
            var providerKey = app.Engine.StringVariables["WixBundleProviderKey"];
            app.Engine.Log(LogLevel.Verbose, "SetIgnoredUninstallErrorInfo():providerKey:[" + providerKey + "], packageId:[" + packageId + "]");
            try
            {
                if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                {
                    localMachine = RegistryKey.OpenBaseKey(
                        RegistryHive.LocalMachine,
                        RegistryView.Registry64);
                }
                else
                {
                    localMachine = RegistryKey.OpenBaseKey(
                        RegistryHive.LocalMachine,
                        RegistryView.Default);
                }
                target = localMachine.OpenSubKey(regSubKeyPath, true);
                // CreateSubKey opens the subkey if it exists, so repeated failures overwrite the
                // same two values; a missing product key makes target null and ends in the catch.
                recovery = target.CreateSubKey("UpgradeRecovery");
                recovery.SetValue("FailedPackageId", packageId, RegistryValueKind.String);
                recovery.SetValue("ProviderKey", providerKey, RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                // Failures are only logged; the package result the engine already has is left
                // unchanged.
                app.Engine.Log(LogLevel.Standard, "SetIgnoredUninstallErrorInfo():Error:[" + ex.Message + "], " + ex.ToString());
            }
            finally
            {
                // Keys are closed child first, and only those that were actually opened.
                if (recovery != null)
                {
                    recovery.Close();
                }
                if (target != null)
                {
                    target.Close();
                }
                if (localMachine != null)
                {
                    localMachine.Close();
                }
            }
        }
    }
}
