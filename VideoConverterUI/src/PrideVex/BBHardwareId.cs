/*
 * Builds a machine fingerprint from WMI data: the computer-system product UUID, the baseboard
 * manufacturer, product and serial number, and the serial of the physical drive that holds the
 * system directory. These are joined into one string and hashed. Value turns an MD5 digest of that
 * string into a Guid, and LongValue folds a SHA-256 digest into a long. Each is computed on first
 * read and cached in a static field. Each lookup returns an empty string on failure, so missing
 * data weakens the fingerprint instead of throwing.
 */
using System;
using System.Management;
using System.IO;

namespace PrideVex
{
    using System.Security.Cryptography;
    using System.Text;

    using BBLogLibraryCore;
    using System.Reflection;

    internal class BBHardwareId
    {
        private static Guid _value = System.Guid.Empty;
        internal static Guid Value
        {
            get
            {
                // Guid.Empty means "not yet computed"; after the first read the cached Guid is
                // returned.
                if (_value == System.Guid.Empty)
                {
                    _value = GenerateIdGuid();
                }

                return _value;
            }
        }
        private static Guid GenerateIdGuid()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // MD5 yields exactly 16 bytes, the length the Guid(byte[]) constructor requires, so
            // the digest maps straight onto a Guid.
            Guid newId = new Guid(GenerateId(new MD5CryptoServiceProvider()));
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return newId;
        }

        /// <summary>
        /// Zero means "not yet computed", so a fingerprint that folds to exactly 0 would be
        /// regenerated on every read.
        /// </summary>
        private static long _longValue = 0;
        internal static long LongValue
        {
            get
            {
                if (_longValue == 0)
                {
                    _longValue = GenerateIdLong();
                }
                return _longValue;
            }
        }
        private static long GenerateIdLong()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            byte[] ar = GenerateId(new SHA256CryptoServiceProvider());
            // Folds the 32-byte digest into 64 bits by XOR of bytes 0–7, 8–15 and 24–31, read in
            // machine byte order; bytes 16–23 do not contribute.
            long val1 = BitConverter.ToInt64(ar, 0);
            long val2 = BitConverter.ToInt64(ar, 8);
            long val4 = BitConverter.ToInt64(ar, 24);
            long finalVal = val1 ^ val2 ^ val4;
            
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return finalVal;
        }

        private static byte[] GenerateId(HashAlgorithm hash)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // The order of the three parts changes the hash. Any part may be empty, so a machine
            // with no readable WMI data still gets a fixed hash, the one for the empty string.
            string val = csUUID() + baseId() + diskId();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Got val");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Log1");

            ASCIIEncoding array1 = new ASCIIEncoding();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Log2");
            // ASCII encoding turns each non-ASCII character into '?', so values that differ only
            // in such characters hash the same.
            byte[] source = array1.GetBytes(val);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Log3");
            byte[] result = hash.ComputeHash(source);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return result;
        }

        /// <summary>
        /// Tries UniqueId, then ProcessorId. Only if both are empty does it use Name, or
        /// Manufacturer when Name is empty, with MaxClockSpeed appended; e.g. Name "CPU" and speed
        /// "3400" give "CPU3400".
        /// </summary>
        private static string cpuId()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            string retVal = identifier("Win32_Processor", "UniqueId");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Log1");

            if (retVal == "")
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Log2");

                retVal = identifier("Win32_Processor", "ProcessorId");

                if (retVal == "")
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Log3");

                    retVal = identifier("Win32_Processor", "Name");
                    if (retVal == "")
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Log4");

                        retVal = identifier("Win32_Processor", "Manufacturer");
                    }

                    BBLog.Info(MethodBase.GetCurrentMethod(), "Log5");

                    retVal += identifier("Win32_Processor", "MaxClockSpeed");
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");

            return retVal;
        }

        private static string csUUID()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var uuid = identifier("Win32_ComputerSystemProduct", "UUID");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return uuid;
        }

        //MachineIdentifier
        private static string baseId()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Uses the first baseboard instance whose three values are all non-null and together
            // non-empty; a null property makes ToString throw, so that instance is skipped.
            string val = identifier("Win32_BaseBoard", "Manufacturer", 
                                                               "Product", 
                                                               "SerialNumber");
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");

            return val;
        }

        private static string diskId()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            try
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Log1");
                using (ManagementClass mc = new ManagementClass("Win32_DiskDrive"))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Log2");

                    ManagementObjectCollection moc = mc.GetInstances();

                    BBLog.Info(MethodBase.GetCurrentMethod(), "Log3");

                    foreach (ManagementObject each in moc)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Log4");

                        foreach (ManagementObject partition in each.GetRelated("Win32_DiskPartition"))
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Log5");

                            foreach (ManagementObject disk in partition.GetRelated("Win32_LogicalDisk"))
                            {
                                BBLog.Info(MethodBase.GetCurrentMethod(), "Log6");

                                // Root of the system directory without its trailing backslash,
                                // e.g. "C:\" becomes "C:", the form used by a logical disk's
                                // DeviceId.
                                string systemWindowsDir = Path.GetPathRoot(Environment.SystemDirectory).Trim('\\');

                                BBLog.Info(MethodBase.GetCurrentMethod(), "Log7");

                                // Compared case-insensitively. A match marks the physical drive
                                // whose partition holds the system volume, and its trimmed
                                // SerialNumber is returned; a null SerialNumber throws, and the
                                // catch below returns "".
                                if (disk["DeviceId"].ToString().ToLower() == systemWindowsDir.ToLower())
                                {
                                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result");

                                    return each["SerialNumber"].ToString().Trim();
                                }

                                BBLog.Info(MethodBase.GetCurrentMethod(), "Log8");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with empty");
            return "";
        }

        /// <summary>
        /// Joins the trimmed values of wmiProperties, in the order given, from the first instance
        /// of wmiClass whose result is non-empty. Returns "" if no instance qualifies, if no
        /// property names are passed, or if the query fails.
        /// </summary>
        private static string identifier(string wmiClass, params string[] wmiProperties)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            try
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Log1");

                ManagementClass mc = new ManagementClass(wmiClass);

                BBLog.Info(MethodBase.GetCurrentMethod(), "Log2");

                ManagementObjectCollection moc = mc.GetInstances();

                BBLog.Info(MethodBase.GetCurrentMethod(), "Log3");

                foreach (ManagementObject each in moc)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Log4");

                    // A failure on one instance, such as a null property, is logged and the loop
                    // moves on to the next instance.
                    try
                    {
                        string ret = "";

                        foreach (string wmiProperty in wmiProperties)
                        {
                            ret += each[wmiProperty].ToString().Trim();
                        }

                        BBLog.Info(MethodBase.GetCurrentMethod(), "Log5");

                        if (ret != "")
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result");
                            return ret;
                        }
                    }
                    catch (Exception ex1)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "In foreach catch block");
                        BBLog.Exception(MethodBase.GetCurrentMethod(), ex1);
                    }
                }
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }


            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with empty");
            return "";
        }
    }
}
