/*
 * Turns the device's manufacturer and model names, as reported by a subclass, into display names
 * using a JSON model definition. readModelDefinition must be called first to load the definition;
 * until it succeeds, getManufacturer and getModelName return the subclass's values unchanged. Both
 * getters re-read manufacturer and model on every call and scan the same manufacturer/model table.
 * A matched entry yields its alias, and no match yields the generic constants. getManufacturer
 * then passes its result through the separate manufacturer-alias table as well.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Management;

using MomClientS;

namespace ManModReaderJson
{
    /// <summary>
    /// Class to get a device information.
    /// </summary>
    abstract class ManModReader
    {
        public ManModReader()
        { 
            // Null means no definition is loaded, and every lookup below checks for that.
            m_modelDefinition = null;
        }

        /// <summary>
        /// Read manufacter and model definition.
        /// </summary>
        /// <returns>0: Get succeed</returns>
        public int readModelDefinition(bool doNotThrow = true)
        {
            // Stays -1 on any failure; only a non-null deserialized object turns it into 0.
            int ret = -1;

            try
            {
                // A null string from the subclass makes GetBytes throw ArgumentNullException, so a
                // missing definition ends in the catch block.
                string jsonString = readJsonString();

                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ModelDefinitionData));

                MemoryStream mem = new MemoryStream(UTF8Encoding.UTF8.GetBytes(jsonString));
                // Assigned before the null check; if ReadObject throws, the field keeps whatever
                // an earlier successful call stored.
                m_modelDefinition = (ModelDefinitionData)serializer.ReadObject(mem);
                if (m_modelDefinition != null)
                {
                    ret = 0;
                }
            }
            catch (System.Exception)
            {
                // With the default doNotThrow = true, parse and read errors are swallowed and
                // reported only as -1.
                if (!doNotThrow)
                {
                    throw;
                }
            }

            return ret;
        }

        /// <summary>
        /// Subclasses supply the raw values; these are invoked on every getManufacturer and
        /// getModelName call, not cached.
        /// </summary>
        protected abstract string readManFromWMI();
        protected abstract string readModFromWMI();
        protected abstract string readJsonString();

        /// <summary>
        /// Get the manufacturer from OS.
        /// (In consideration enterprise device, don't support internet read.)
        /// </summary>
        /// <returns>Manufacturer</returns>
        public string getManufacturer()
        {
            string man = readManFromWMI();
            string mod = readModFromWMI();
            bool find = false;

            // Without a loaded table, the WMI value is passed straight on, because
            // getManufacturerAlias then also has nothing to apply.
            if (m_modelDefinition != null && m_modelDefinition.m_manmod != null)
            {
                int length = m_modelDefinition.m_manmod.Count();
                for (int i = 0; i < length; i++)
                {
                    // The manufacturer is matched as a case-sensitive substring, while the model
                    // must be equal. Example: WMI "Maker-A Ltd." with model "M1" matches the entry
                    // Manufacturer "Maker-A", Model "M1".
                    if (isMatchManufacturer(man, m_modelDefinition.m_manmod[i].Manufacturer) && 
                        mod == m_modelDefinition.m_manmod[i].Model)
                    {   // Found!

                        find = true;
                        // A match without ManufacturerAlias still counts as found, but the scan
                        // continues and man keeps its WMI value unless a later match has an alias.
                        if (m_modelDefinition.m_manmod[i].ManufacturerAlias != null)
                        {
                            man = m_modelDefinition.m_manmod[i].ManufacturerAlias;
                            break;
                        }
                    }
                }

                if (!find)
                {   // Default manufacturer
                    // The fallback happens only when a table was loaded and nothing matched; the
                    // generic name still goes through the alias table below.
                    man = Generic_Manufacturer;
                }
            }

            man = getManufacturerAlias(man);

            return man;
        }

        public const string Generic_Model = "Windows Generic Agent";
        public const string Generic_Manufacturer = "Microsoft";

        /// <summary>
        /// Returns whether other occurs inside it; a null in either argument throws.
        /// </summary>
        private bool isMatchManufacturer(string it, string other)
        {
            bool match = false;
            if (it.Contains(other))
            {
                match = true;
            }
            return match;
        }

        /// <summary>
        /// Get the manufacturer alias
        /// </summary>
        /// <param name="manufacturer"></param>
        /// <returns>Manufacturer alias</returns>
        public string getManufacturerAlias(string manufacturer)
        {
            string man = manufacturer;

            if (m_modelDefinition != null && m_modelDefinition.m_manufacturerAlias != null)
            {
                int length = m_modelDefinition.m_manufacturerAlias.Count();
                for (int i = 0; i < length; i++)
                {
                    // The first entry whose Manufacturer is contained in the input and has a
                    // non-null alias wins. With no such entry, the input is returned unchanged.
                    if (isMatchManufacturer(manufacturer, m_modelDefinition.m_manufacturerAlias[i].Manufacturer) &&
                        m_modelDefinition.m_manufacturerAlias[i].ManufacturerAlias != null)
                    {
                        man = m_modelDefinition.m_manufacturerAlias[i].ManufacturerAlias;
                        break;
                    }
                }
            }

            return man;
        }

        /// <summary>
        /// Get the model name from OS.
        /// (In consideration enterprise device, don't support internet read.)
        /// </summary>
        /// <returns>Model name</returns>
        public string getModelName()
        {
            string man = readManFromWMI();
            string mod = readModFromWMI();
            bool find = false;

            if (m_modelDefinition != null && m_modelDefinition.m_manmod != null)
            {
                int length = m_modelDefinition.m_manmod.Count();
                for (int i = 0; i < length; i++)
                {
                    // Uses the same substring-plus-exact-model rule as getManufacturer, so both
                    // getters agree on which entry matched.
                    if (isMatchManufacturer(man, m_modelDefinition.m_manmod[i].Manufacturer) &&
                        mod == m_modelDefinition.m_manmod[i].Model)
                    {   // Found!

                        find = true;
                        if (m_modelDefinition.m_manmod[i].ModelAlias != null)
                        {
                            mod = m_modelDefinition.m_manmod[i].ModelAlias;
                            break;
                        }
                    }
                }

                if (!find)
                {   // Default model
                    // Unlike getManufacturer, the model result gets no second alias pass.
                    mod = Generic_Model;
                }
            }

            return mod;
        }

        /// <summary>
        /// ManMod information class.
        /// </summary>
        [DataContract]
        private class ManMod
        {
            // Manufacturer
            [DataMember]
            public string Manufacturer { get; set; }

            // Model name
            [DataMember]
            public string Model { get; set; }

            // Manufacturer display alias
            [DataMember]
            public string ManufacturerAlias { get; set; }

            // Model display alias
            [DataMember]
            public string ModelAlias { get; set; }
        };

        /// <summary>
        /// Alias information class.
        /// </summary>
        [DataContract]
        private class ManAlias
        {
            // Manufacturer
            [DataMember]
            public string Manufacturer { get; set; }

            // Manufacturer display alias
            [DataMember]
            public string ManufacturerAlias { get; set; }
        };

        /// <summary>
        /// The DataMember field names are the JSON keys; a key absent from the JSON leaves its
        /// field null.
        /// </summary>
        [DataContract]
        private class ModelDefinitionData
        {
            [DataMember]
            public ManAlias[] m_manufacturerAlias;
            [DataMember]
            public ManMod[] m_manmod;

            private ModelDefinitionData()
            {
                m_manmod = null;
                m_manufacturerAlias = null;
            }
        };

        /// <summary>
        /// Set only by readModelDefinition.
        /// </summary>
        private ModelDefinitionData m_modelDefinition;
    }
}
