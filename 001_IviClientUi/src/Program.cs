/*
 * Starts the settings UI as a single instance guarded by a named mutex, choosing the form from the
 * first command-line argument.
 */
using System;
using System.Windows.Forms;

namespace IviClientUi
{
    static class Program
    {
        static String strAppConstName = "IviClientUi8ab3ad9ef";
        /// <summary>
        /// Held in a static field so the mutex stays reachable while the form runs.
        /// </summary>
        static System.Threading.Mutex mutexObject;

        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string displayName = "";

            mutexObject = new System.Threading.Mutex(false, strAppConstName);
            bool isFirstInstance = false;
            
            // アプリケーションが既に起動しているかを検査
            // 二重起動防止のプログラム
            isFirstInstance = mutexObject.WaitOne(0, false);
            // WaitOne(0) tests ownership without waiting. A second launch gets false, and Main
            // returns without showing a window.
            if (isFirstInstance)
            {
                // メインメニュー以外の画面の場合
                if (args.Length != 0)
                {
                    displayName = args[0];
                }

                Application.EnableVisualStyles();

                // Must run before any window is created, so it comes before the form is built.
                Application.SetCompatibleTextRenderingDefault(false);

                Form f;

                // "alog" opens SettingFormALog; no argument or any other value opens SettingForm.
                switch (displayName)
                {
                    case "alog":
                        f = new SettingFormALog();
                        break;
                    default:
                        f = new SettingForm();
                        break;
                }

                // Blocks until the form closes.
                Application.Run(f);
            }
        }
    }
}
