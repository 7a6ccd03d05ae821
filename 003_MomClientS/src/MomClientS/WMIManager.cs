/*
 * Reads a property of the first Win32_ComputerSystem instance WMI returns, as a string, and gives
 * an empty string when there is no instance.
 */
using System;
using System.Management;

namespace MomClientS
{
    /// <summary>
    /// Reads the computer's manufacturer and model from WMI's Win32_ComputerSystem.
    /// </summary>
    class WMIManager
    {
        public static string getManufacturer()
        {
            return readComputerSystem("Manufacturer");
        }

        public static string getModelName()
        {
            return readComputerSystem("Model");
        }

        private static string readComputerSystem(string property)
        {
            foreach (ManagementObject computerSystem in new ManagementClass("Win32_ComputerSystem").GetInstances())
            {
                // Convert.ToString turns a null property value into an empty string.
                return Convert.ToString(computerSystem[property]);
            }
            return "";
        }
    }
}
