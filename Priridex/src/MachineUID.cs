using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Management;

namespace Priridex
{
    /// <summary>
    /// The UID is an MD5 of WMI strings from the CPU, BIOS and baseboard. A change in any of those
    /// properties gives a different UID.
    /// </summary>
    public static class MachineUID
    {
        /// <summary>
        /// This method will calculate a UID based on the compiled hardware signature of the computer.
        /// An addition of different hardware components will be used to yield more uniqueness of the UID
        /// </summary>
        /// <returns>A string respresentaion of the hashed UID</returns>
        public static string GetMachineUID()
        {
            // The order and the property lists below are part of every UID already issued.
            // Changing either changes every machine's result.
            return GetMD5Hash(cpuId() + GetBiosID() + GetBaseID());
        }

        /// <summary>
        /// Verifies whether the elements of the current hardware configuration is consistent with the UID encapsulated by the program
        /// </summary>
        /// <param name="uid">Machine UID to check</param>
        /// <returns>True if the calculated UID matches the passed in UID, False otherwise</returns>
        public static bool IsValidUID(string uid)
        {
            // This is an exact, case-sensitive compare. GetMD5Hash emits uppercase hex, so a
            // lowercase copy of the same UID fails.
            if (uid != GetMachineUID())
                return false;
            return true;
        }

        /*************************************/
        /***  Private methods of the class ***/
        /*************************************/

        /// <summary>
        /// This function search WMI for existence of a particular hardware signature and then returns the identification component
        /// </summary>
        /// <param name="wmiClass">The hardware signature subject to look for</param>
        /// <param name="wmiProperty"> Parameter to look for in a particular hardware signature</param>
        /// <returns>A string of the hardware signature and the identification component or an empty string if not found</returns>
        private static string identifier(string wmiClass, string wmiProperty)
        {
            string result = string.Empty;

            // look into WMI for the hardware signature
            System.Management.ManagementClass managementClass = new System.Management.ManagementClass(wmiClass);
            System.Management.ManagementObjectCollection managementObjectCollection = managementClass.GetInstances();

            // only return the first instance of a hardware signature
            foreach (ManagementObject managementObject in managementObjectCollection)
            {
                // A read that throws, such as ToString on a null property, leaves result empty,
                // and the next instance is tried. If no instance is readable, the result is an
                // empty string.
                if (string.IsNullOrEmpty((string)result))
                {
                    try
                    {
                        result = managementObject[wmiProperty].ToString();
                        break;
                    }
                    catch
                    {
                        result = string.Empty;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Computes a hardware signature of the CPU
        /// </summary>
        /// <returns>A unique signature of the CPU</returns>
        private static string cpuId()
        {
            // Pieces are joined with no separator, so an unreadable property simply adds nothing
            // to the string.
            return identifier("Win32_Processor", "UniqueId") +
                   identifier("Win32_Processor", "ProcessorId") +
                   identifier("Win32_Processor", "Name") +
                   identifier("Win32_Processor", "Manufacturer");
        }

        /// <summary>
        /// Computes a hardware signature of the Motherboard BIOS
        /// </summary>
        /// <returns>A unique signature of the BIOS</returns>
        private static string GetBiosID()
        {
            return identifier("Win32_BIOS", "Manufacturer") +
                   identifier("Win32_BIOS", "SMBIOSBIOSVersion") +
                   identifier("Win32_BIOS", "IdentificationCode") +
                   identifier("Win32_BIOS", "SerialNumber") +
                   identifier("Win32_BIOS", "ReleaseDate") +
                   identifier("Win32_BIOS", "Version");
        }

        /// <summary>
        /// Computes a hardware signature of the motherboard
        /// </summary>
        /// <returns>A unique signature of the motherboard</returns>
        private static string GetBaseID()
        {
            return identifier("Win32_BaseBoard", "Model") +
                   identifier("Win32_BaseBoard", "Manufacturer") +
                   identifier("Win32_BaseBoard", "Name") +
                   identifier("Win32_BaseBoard", "SerialNumber");
        }

        /// <summary>
        /// Returns an MD5 hash of the input string
        /// </summary>
        /// <param name="input">The string to hash</param>
        /// <returns>The input string's MD5 hash</returns>
        private static string GetMD5Hash(string input)
        {
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            // ASCII encoding turns any non-ASCII character into '?' before hashing.
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // "X2" writes each byte as two uppercase hex digits (0x0A becomes "0A"), so the
                // 16-byte MD5 yields 32 characters.
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }
    } //end of class
} 
