/*
 * Builds and stores device-management settings in a structured-storage MO file, whose path is set
 * once in the constructor before any read or write. The constructor also loads the
 * manufacturer/model definition and derives a MAC string and device ID from the chosen network
 * adapter. Provisioning XML is walked as a forward-only stream: APPLICATION characteristics hand
 * their parm entries to writeApplicationInfo, and nested APPAUTH blocks are gathered into a
 * collection for writeAppAuthInfo. Every store write goes through writeToMOFile or
 * base64WriteToMoSettingFile, which count a zero return from the store as success.
 */
using System;
using System.Text;
using System.Net.NetworkInformation;
using System.IO;
using System.Xml;
using System.Collections.Specialized;

namespace MomClientS
{
    public class MOSetting
    {
        private ManModReaderFromMo m_ManModReaderFromMo;

        private string macAddr = "";
        private string gdid = "";
        public MOSetting()
        {
            // The store path must be set before the model definition is read or any value is
            // written, because every later MoStg call uses it.
            StructStorageInterface.MoStg.SetMoFilePath(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\lanvara\MomClient\MoRoot.stg");

            // set ManMod Reader

            m_ManModReaderFromMo = new ManModReaderFromMo();
            m_ManModReaderFromMo.readModelDefinition(true);

            // Get Network information.
            NetworkInterface myNic = NetworkInfo.getNetworkMacAddr();
            // With no suitable adapter, macAddr and gdid stay as empty strings, but the store path
            // and model reader are already set up.
            if (myNic == null)
                return;
            // Indexing bytes 0 to 5 holds because NetworkInfo only returns adapters whose address
            // is exactly 6 bytes.
            byte[] macBytes = myNic.GetPhysicalAddress().GetAddressBytes();
            // Each byte becomes two uppercase hex digits, so bytes {0,26,43,60,77,94} give
            // "00:1A:2B:3C:4D:5E".
            macAddr = string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", macBytes[0], macBytes[1], macBytes[2], macBytes[3], macBytes[4], macBytes[5]);
            // The same bytes as three-digit decimals give "WDID:000026043060077094", an 18-digit
            // ID after the prefix.
            gdid = string.Format("WDID:{0:D3}{1:D3}{2:D3}{3:D3}{4:D3}{5:D3}", macBytes[0], macBytes[1], macBytes[2], macBytes[3], macBytes[4], macBytes[5]);
        }
        public string getMacAddr()
        {
            return macAddr;
        }
        public string getGDID()
        {
            return gdid;
        }

        public string getManufacturer() { return m_ManModReaderFromMo.getManufacturer(); }
        public string getModelName() { return m_ManModReaderFromMo.getModelName(); }

        private void writeToMOSettingFile(string data, string path)
        {
            // StreamWriter replaces any existing file at path.
            using (StreamWriter sw = new StreamWriter(path))
            {
                sw.Write(data);
            }
        }

        public NameValueCollection readSetupInformationFromXML(XmlReader reader)
        {
            NameValueCollection dic = new NameValueCollection();
            // Consumes the SetupInformation start tag, so the loop begins at its first child.
            reader.ReadStartElement("SetupInformation");
            // ReadElementContentAsString moves past the whole element, so recognised cases need no
            // extra Read.
            while (reader.EOF == false)
            {
                switch (reader.Name)
                {
                    case "Contract":
                        // A repeated element overwrites the earlier value, because the indexer
                        // replaces rather than appends.
                        dic["Contract"] = reader.ReadElementContentAsString("Contract", "");
                        break;
                    case "W7URL":
                        dic["W7URL"] = reader.ReadElementContentAsString("W7URL", "");
                        break;
                    case "PADDR":
                        dic["PADDR"] = reader.ReadElementContentAsString("PADDR", "");
                        break;
                    case "Man":
                        dic["Man"] = reader.ReadElementContentAsString("Man", "");
                        break;
                    case "Mod":
                        dic["Mod"] = reader.ReadElementContentAsString("Mod", "");
                        break;
                    default:
                        // Any other node, including end tags, is stepped over one node at a time
                        // so the loop keeps moving.
                        reader.Read();
                        break;
                }
            }
            return dic;
        }


        public NameValueCollection ParseSetupInformation(string xmlString)
        {

            NameValueCollection myColl = new NameValueCollection();
            using (XmlReader reader = XmlReader.Create(new StringReader(xmlString)))
            {
                myColl.Add(readSetupInformationFromXML(reader));
                return myColl;
            }
        }




        private bool LoadCharacteristicChild(XmlReader reader)
        {
            // Reads the parm siblings that follow an APPAUTH start tag and stops at the first node
            // not named parm, normally the closing characteristic tag.
            NameValueCollection dic = new NameValueCollection();

            while (reader.Read())
            {
                if (reader.Name != "parm")
                    break;
                string name = reader.GetAttribute("name");
                if (String.IsNullOrEmpty(name) == false)
                {
                    dic[name] = reader.GetAttribute("value");
                }
            }
            return writeAppAuthInfo(dic);

        }
        private bool LoadCharacteristic(XmlReader reader)
        {
            bool ret = true;
            while (reader.Read() && ret == true)
            {
                if (reader.Name.Equals("parm"))
                {
                    string name = reader.GetAttribute("name");
                    string val = reader.GetAttribute("value");
                    ret = writeApplicationInfo(name, val);
                }
                else if (reader.Name.Equals("characteristic"))
                {
                    // The closing tag of the enclosing APPLICATION block ends this level and
                    // returns control to LoadWapProvisioningdoc.
                    if (!reader.IsStartElement())//<characteristic>....</charateristic>
                        break;
                    if (reader.GetAttribute("type").Equals("APPAUTH"))
                    {
                        // After this call the reader sits on the APPAUTH closing tag, so the next
                        // Read continues with the APPLICATION block's remaining content.
                        ret = LoadCharacteristicChild(reader);
                    }
                }
            }

            return ret;
        }
        public bool LoadWapProvisioningdoc(string xmlString)
        {
            bool ret = true;
            // Whitespace between elements is skipped, so an indented document reads as a compact
            // one.
            using (XmlReader reader = XmlReader.Create(new StringReader(xmlString), new XmlReaderSettings { IgnoreWhitespace = true }))
            {
                while (reader.Read() && ret == true)
                {
                    if (reader.Name.Equals("characteristic"))
                    {
                        // Any top-level characteristic whose type is not APPLICATION stops the
                        // walk and makes the whole load return false.
                        if (String.Compare(reader.GetAttribute("type"), "APPLICATION") == 0)
                        {
                            ret = LoadCharacteristic(reader);
                        }
                        else
                        {
                            Console.WriteLine("parse error");
                            ret = false;
                        }
                    }
                }
            }
            return ret;
        }



        private bool writeAppAuthInfo(NameValueCollection collection)
        {
            bool ret = true;
            string authlevel = collection["AAUTHLEVEL"];
            // Levels other than CLCRED and SRVCRED write nothing and return true.
            if (authlevel.Equals("CLCRED"))
            {
                ret = writeToMOFile(Constants.ACCESSPATH.CLCRED0_AAUTHNAME, collection["AAUTHNAME"]);
                if (ret)
                    ret = writeToMOFile(Constants.ACCESSPATH.CLCRED0_AAUTHSECRET, collection["AAUTHSECRET"]);
            }
            else if (authlevel.Equals("SRVCRED"))
            {
                // The server credential stores its secret as text and AAUTHDATA as raw bytes
                // decoded from base64.
                ret = writeToMOFile(Constants.ACCESSPATH.SERVCRED0_AAUTHSECRET, collection["AAUTHSECRET"]);
                if (ret)
                    ret = base64WriteToMoSettingFile(Constants.ACCESSPATH.SERVCRED0_AAUTHDATA, collection["AAUTHDATA"]);
            }
            return ret;
        }
        private bool writeApplicationInfo(string name, string value)
        {
            bool ret = true;
            switch (name)
            {
                case "PROVIDER-ID":
                    ret = writeToMOFile(Constants.ACCESSPATH.SERVERID, value);
                    if (!ret) break;
                    // PROVIDER-ID goes to both the server ID and the server credential name, and
                    // the second write happens only if the first succeeds.
                    ret = writeToMOFile(Constants.ACCESSPATH.SERVCRED0_AAUTHNAME, value);
                    break;
                case "ADDR":
                    ret = writeToMOFile(Constants.ACCESSPATH.APPADDR, value);
                    break;
            }

            return ret;
        }

        public bool writeDevInfo()
        {
            // The individual write results are not combined, so the method returns true whatever
            // the store reports.
            writeToMOFile(Constants.ACCESSPATH.DEVINFO_MACADDR, getMacAddr());
            writeToMOFile(Constants.ACCESSPATH.DEVINFO_DEVID, getGDID());
            writeToMOFile(Constants.ACCESSPATH.DEVINFO_MAN, getManufacturer());
            writeToMOFile(Constants.ACCESSPATH.DEVINFO_MOD, getModelName());
            return true;
        }
        public static String EncodeTo64(String toEncode)
        {
            // Encoding.Unicode is UTF-16 little-endian, so "A" gives bytes 41 00 and the result
            // "QQA=".
            byte[] toEncodeAsBytes = Encoding.Unicode.GetBytes(toEncode);
            return Convert.ToBase64String(toEncodeAsBytes);
        }

        /// <summary>
        /// Values sit in a "__Value__" child under the given node path.
        /// </summary>
        private bool writeToMOFile(string path, string value)
        {
            // Write MO with wirte MO 
            return StructStorageInterface.MoStg.WriteMoValue(path + "\\__Value__", value) == 0;
        }
        private bool base64WriteToMoSettingFile(string path, string value)
        {
            // Convert.FromBase64String throws FormatException on malformed input, and the
            // exception propagates out of the load.
            byte[] base64Bytes = Convert.FromBase64String(value);
            return StructStorageInterface.MoStg.WriteMoBinaryValue(path
                                             + "\\__Value__", base64Bytes, base64Bytes.GetLength(0)) == 0;
        }
    }
}
