/*
 * Asks the Windows location service for one position fix and prints it as a small JSON object with
 * latitude and longitude, or prints "Invalid" when no fix was obtained. Main blocks on
 * GetLocation, which stores the fix in a shared static field and returns a status code. Main
 * writes that code to standard error and returns it as the exit code on failure. When location
 * access is refused, a toast that opens the location privacy settings is shown first.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using Windows.Devices.Geolocation;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace MomGnssServiceCS
{
    class Program
    {
        const int GNSS_ERR_OK = 0;
        const int GNSS_ERR_GENERIC = -1;
        const int GNSS_ERR_CANCELED = -5;
        const int GNSS_ERR_ACCESS = -4;
        const string ToastMessageTitle = "Mobiconnect";
        const string ToastMessage = "位置情報設定をオンにしてください。";
        const string MSSettingUri = "ms-settings:privacy-location";
        const string NoAmountsString = "N/A";
        const string InvalidString = "Invalid";

        /// <summary>
        /// Set only by a successful GetGeopositionAsync call; Main treats null as no fix.
        /// </summary>
        private static Geoposition position;
        static int Main(string[] args)
        {

            // Result blocks the synchronous Main until the async lookup finishes.
            var retVal = GetLocation().Result;
			Console.Error.WriteLine("get_position():result={0}", retVal);

            if(position == null)
            {
                Console.WriteLine(InvalidString);
				return retVal;
            }

            var latitude = position.Coordinate.Point.Position.Latitude;
            var longitude = position.Coordinate.Point.Position.Longitude;
            // InvariantCulture keeps '.' as the decimal separator so the JSON stays valid under
            // comma locales; doubled braces emit literal braces.
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{{\"latitude\":{0},\"longitude\":{1}}}",latitude,longitude));
            return GNSS_ERR_OK;
        }

        private static void ShowSettingToast()
        {
            var content = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastText02);

            // Protocol activation with the settings URI makes a click on the toast open the
            // location privacy page.
            var root = (XmlElement)content.GetElementsByTagName("toast").First();
            root.SetAttribute("activationType", "protocol");
            root.SetAttribute("launch", MSSettingUri);
            var textnode1 = content.GetElementsByTagName("text").First();
            // The ToastText02 template holds two text elements: the first gets the title, the last
            // gets the message.
            var textnode2 = content.GetElementsByTagName("text").Last();
            textnode1.AppendChild( content.CreateTextNode(ToastMessageTitle) );
            textnode2.AppendChild(content.CreateTextNode(ToastMessage));

            var notifier = ToastNotificationManager.CreateToastNotifier(ToastMessageTitle);
            var toast = new ToastNotification(content);
            // A failure to show the toast is ignored, so GetLocation still returns the access
            // code.
            try {
                notifier.Show(toast);
            }catch{
            }
        }

        static async Task<int> GetLocation()
        {
            var retVal = GNSS_ERR_OK;
            // Only cancellations use up retries, allowing up to 100 attempts with a 30 second
            // timeout each.
            int retryCount = 100;

            var geolocator = new Geolocator();
            while (retryCount > 0)
            {
                try
                {
                    position = await geolocator.GetGeopositionAsync(
                      maximumAge: TimeSpan.FromSeconds(1),
                      timeout: TimeSpan.FromSeconds(30));
                    return GNSS_ERR_OK;
                }
                catch (UnauthorizedAccessException)
                {
                    ShowSettingToast ();
                    return GNSS_ERR_ACCESS;
                }
                catch (TaskCanceledException)
                {
                    --retryCount;
                }
                catch (Exception)
                {
					// Any other failure returns the same code as access denial, but without a
					// toast.
					return GNSS_ERR_ACCESS;
                }
            }
            // The loop only exits here once retryCount reaches zero, so this always yields the
            // canceled code.
            if (retryCount <= 0)
                retVal = GNSS_ERR_CANCELED;

            return retVal;
        }
    }
}
