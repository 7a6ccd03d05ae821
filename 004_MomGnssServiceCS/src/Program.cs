/*
 * Gets the device's current position through the Windows Geolocator and prints it to standard
 * output as a small JSON object with latitude and longitude, or prints "Invalid" when no position
 * was obtained. Main blocks on GetLocation, which stores any position in the shared static
 * position field, while the returned code becomes the process exit code and is also written to
 * standard error. Failed or canceled requests are retried up to 100 times. Denied location access
 * is not retried: a toast is shown that opens the location privacy settings page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.Devices.Geolocation;
using Windows.UI.Notifications;

namespace MomGnssServiceCS
{
    class Program
    {
        // return code
        readonly private static int GNSS_ERR_OK = 0;
        readonly private static int GNSS_ERR_GENERIC = -1;
        readonly private static int GNSS_ERR_CANCELED = -5;
        /// <summary>
        /// GNSS_ERR_ACCESS is returned both when access is denied and when the final retry ends in
        /// an exception other than cancellation.
        /// </summary>
        readonly private static int GNSS_ERR_ACCESS = -4;

        // settings for ToastMessage
        readonly private static string ToastMessageTitle = "Mobiconnect";
        readonly private static string ToastMessage = "位置情報設定をオンにしてください。";
        readonly private static string MSSettingUri = "ms-settings:privacy-location";

        // for output
        readonly private static string NoAmountsString = "N/A";
        readonly private static string InvalidString = "Invalid";

        // for UWP API
        static Geoposition position;

        /// <summary>
        /// Main is synchronous, so it blocks on the task with .Result. A null position means every
        /// attempt failed or access was denied, and GetLocation's failure code is then returned as
        /// the exit code.
        /// </summary>
        static int Main(string[] args)
        {
            int result = GetLocation().Result;
            System.Console.Error.WriteLine("get_position():result={0}", result);

            if (position == null)
            {
                System.Console.WriteLine(InvalidString);
                return result;
            }

            double Latitude = position.Coordinate.Point.Position.Latitude;
            double Longitude = position.Coordinate.Point.Position.Longitude;

            // Doubled braces emit literal braces in the format string, giving
            // {"latitude":..,"longitude":..}; InvariantCulture keeps a dot as the decimal separator
            // under any locale.
            System.Console.WriteLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{{\"latitude\":{0},\"longitude\":{1}}}", Latitude, Longitude));

            return GNSS_ERR_OK;
        }

        static void ShowSettingToast()
        {
            // ToastText02 has two text elements: the first takes the title and the last takes the
            // message. The protocol activation type makes a click on the toast launch the settings
            // URI.
            Windows.Data.Xml.Dom.XmlDocument toastXml = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastText02);
            XmlElement root = (XmlElement)toastXml.GetElementsByTagName("toast").First();
            root.SetAttribute("activationType", "protocol");
            root.SetAttribute("launch", MSSettingUri);

            IXmlNode Title = toastXml.GetElementsByTagName("text").First();
            IXmlNode Message = toastXml.GetElementsByTagName("text").Last();

            Title.AppendChild(toastXml.CreateTextNode(ToastMessageTitle));
            Message.AppendChild(toastXml.CreateTextNode(ToastMessage));

            var manager = ToastNotificationManager.CreateToastNotifier(ToastMessageTitle);
            var toast = new ToastNotification(toastXml);
            // Errors from Show are swallowed, so a failed toast does not change the access-denied
            // result.
            try
            {
                manager.Show(toast);
            }
            catch { }
        }

        static async Task<int> GetLocation()
        {
            // Each attempt waits up to 30 seconds and accepts a cached position no more than 1
            // second old.
            int RetryCount = 100;
            int Result = GNSS_ERR_OK;

            Geolocator geolocator = new Geolocator();
            while (RetryCount > 0)
            {
                try
                {
                    position = await geolocator.GetGeopositionAsync(
                    maximumAge: TimeSpan.FromSeconds(1),
                    timeout: TimeSpan.FromSeconds(30)
                    );
                    return GNSS_ERR_OK;
                }
                catch (UnauthorizedAccessException)
                {
                    // Denial returns at once, because retrying cannot succeed until the user
                    // changes the setting.
                    ShowSettingToast();
                    return GNSS_ERR_ACCESS;
                }
                catch (TaskCanceledException)
                {
                    // Each failure uses up one attempt, and Result keeps the code from the latest
                    // one: if the 100th attempt is canceled, -5 is returned.
                    RetryCount--;
                    Result = GNSS_ERR_CANCELED;
                }
                catch (Exception)
                {
                    RetryCount--;
                    Result = GNSS_ERR_ACCESS;
                }
            }

            // Reached only after all 100 attempts have failed.
            return Result;
        }
    }
}
