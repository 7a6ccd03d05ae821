/*
 * Holds enrollment settings that are read once from an XML file in the user's Documents folder.
 * The holder loads them lazily on first access and then deletes the file.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace MomClientS
{
    public class InputData
    {
        public string enrollCompanyId { get; set; }
        public string enrollUId { get; set; }
        public string enrollPassword { get; set; }
        public string enrollOwnerName { get; set; }
        public bool autoStartEnroll { get; set; }
        public bool autoChallengeEnroll { get; set; }
        public bool analyticsAgreement { get; set; }
    }

    public static class InputDataHolder
    {
        private static InputData instance;
        public static InputData Instance
        {
            get
            {
                // The file is read only while no instance is cached, so after one successful load,
                // later file changes are ignored.
                if (instance == null && File.Exists(DataFilePath))
                {
                    try
                    {
                        XmlSerializer serializer = XmlSerializer.FromTypes(new Type[] { typeof(InputData) }).FirstOrDefault();
                        using (var reader = new StreamReader(DataFilePath))
                        {
                            instance = serializer.Deserialize(reader) as InputData;
                        }

                        // Deleting right after reading means the settings are consumed once. If
                        // deserialization throws, the file stays and the next access retries.
                        File.Delete(DataFilePath);
                    }
                    catch
                    {
                        // do nothing
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Can be reassigned, but this only takes effect before Instance has loaded a value.
        /// </summary>
        public static string DataFilePath { get; set; } = Path.Combine(Environment.GetEnvironmentVariable("userprofile"), "Documents", "mobi-enrollSetting.xml");
    }
}
