/*
 * Collects the machine's serial and product numbers from WMI and keeps warranty values under the
 * HPActiveSupport\HPSF\Warranty registry key, or under a child key named by a device serial. Most
 * reads go straight to HKLM. Writes go through writeHPSF_Registry, which uses the service-manager
 * object from ServiceInstance when DynamicInvoke yields one and writes the registry itself
 * otherwise. It also reads and sets a "Diags.Warranty" date in an interop assembly loaded by
 * reflection, and converts between DateTime and yyyyMMdd strings. The static PCSerialNumber and
 * PCProductNumber are filled by getSysInformation, so it must run before the serial-based helpers
 * (getSNManufactureDate, getLastCheck, writeHPSF_Registry, GetCountryBySN). All registry paths get
 * a Wow6432Node segment when Is64BitSystem is true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Management;
using System.Security.Cryptography;
using System.Web.UI.WebControls;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Reflection;
using HP.SupportFramework.Common.Utilities;
using System.Diagnostics;


namespace BRIVAZA
{
    internal class Utilities
    {
        #region Members
        /// <summary>
        /// When false, writeHPSF_Registry drops any serial argument and writes to the base Warranty
        /// key. When true, a serial other than PCSerialNumber selects a child key.
        /// </summary>
        public static bool isExternalSN = false;
        public static string user = "hpsf";
        public static string HPSupportFrameworkServiceManagerDll = "HP.SupportFramework.ServiceManager";
        public static string ServiceInterfaceClass = "HP.SupportFramework.ServiceManager.Interfaces.ServiceInterface";
        public static bool CASLDoesNotExist = false;
        /// <summary>
        /// Set by getSysInformation from Win32_BIOS.SerialNumber. Compared against device serials
        /// so the machine's own serial maps to the base key rather than a child key.
        /// </summary>
        public static string PCSerialNumber;
        public static string PCProductNumber;
        /// <summary>
        /// Set to 1 only by getSNManufactureDate, when parsing the serial throws.
        /// </summary>
        public static int exitCode = 0;
        /// <summary>
        /// Set by GetESWarranty from whether the last query's error text names a protocol error.
        /// </summary>
        public static bool is403Error = false;
        public static bool isSNfound = false;
        public static bool IsWarrantyPaused = false;
        /// <summary>
        /// Its Calendar is the en-US Gregorian calendar. convertToDate and SystemTimeToDateTime
        /// pass it so that dates are built the same way whatever the current culture is.
        /// </summary>
        public static DateTimeFormatInfo normDate = new CultureInfo("en-US").DateTimeFormat;
        /// <summary>
        /// Holds at most 11 characters, because getSysInformation cuts longer values.
        /// </summary>
        private static string systemFamily = null;
        /// <summary>
        /// Lock object used only by the ServiceInstance getter.
        /// </summary>
        private static object syncRoot = new object();
        private static object serviceInstance = null;
        /// <summary>
        /// Day offset that getSNManufactureDate adds to the date derived from the serial number.
        /// </summary>
        private static int snDays;
        /// <summary>
        /// Cache for CurrentLocation. The empty string means not yet resolved.
        /// </summary>
        private static string _currentLocation = string.Empty;

        public static int SNDays
        {
            get { return snDays; }
            set { snDays = value; }
        }

        /// <summary>
        /// Runs two WMI queries and keeps the values from the last object each query returns. Any
        /// exception, including the one from enumerating a null collection when wmiCall fails, ends
        /// the whole process with exit code 0.
        /// </summary>
        public static void getSysInformation()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("++++++++++++Getting system information+++++++++++", DebugLog.IndentType.None);
            try
            {
                foreach (var obj in wmiCall("root\\wmi", "Select * from MS_SystemInformation"))
                {
                    PCProductNumber = (obj["SystemSKU"])?.ToString();
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("product: " + PCProductNumber, DebugLog.IndentType.None);
                    // SystemFamily is cut to its first 11 characters, e.g. "ABCDEFGHIJKLMN"
                    // becomes "ABCDEFGHIJK". Shorter values and null are kept as they are.
                    systemFamily = (obj["SystemFamily"])?.ToString();
                    if (systemFamily != null)
                    {
                        if (systemFamily.Length > 11)
                            systemFamily = systemFamily.Substring(0, 11);
                    }
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("SystemFamily: " + systemFamily, DebugLog.IndentType.None);
                }
                foreach (var obj2 in wmiCall("root\\cimv2", "Select * from Win32_BIOS"))
                {
                    PCSerialNumber = (obj2["SerialNumber"])?.ToString();
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("serial: " + PCSerialNumber, DebugLog.IndentType.None);
                }
            }
            catch
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Serial number or Product number do not exist in Bios...exiting", DebugLog.IndentType.None);
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Builds a local scope such as "\\localhost\root\wmi" and runs the query. It returns null
        /// if setting up or running the query throws, so callers must cope with null;
        /// getSysInformation does so only through its catch.
        /// </summary>
        private static ManagementObjectCollection wmiCall(string nSpace, string query)
        {
            try
            {
                ManagementScope scope = new ManagementScope("\\\\localhost\\" + nSpace);
                ObjectQuery objectQuery = new ObjectQuery(query);
                ManagementObjectSearcher mos = new ManagementObjectSearcher(scope, objectQuery);
                return mos.Get();
            }
            catch
            {
                return null;
            }
        }

        public static bool isHPSA7 => false;

        public static bool isHPSA6 => false;

        public static bool isDeviceAPIAvailable
        {
            get
            {
                bool isNewVersion = false;
                try
                {
                    Version checkSAVersion = new Version(DynamicInvoke.Invoke("HP.SupportFramework.Common", "HP.SupportFramework.Common.AppProperties.SupportAssistantCommon", "ApplicationVersion", null, true).ToString());
                    isNewVersion = checkSAVersion > new Version("8.3.0.0");
                }
                catch
                { }
                return isNewVersion;
            }
        }

        /// <summary>
        /// Stores setDate as the "Diags.Warranty" value. isHPSA6 and isHPSA7 both return false, so
        /// the reflection path runs. All exceptions are logged and swallowed, so callers get no
        /// failure signal.
        /// </summary>
        public static void setCASLdate(DateTime setDate)
        {
            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("++++++++++setCASLdate()++++++++++", DebugLog.IndentType.None);
            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Setting CASL Date: " + setDate.ToString(), DebugLog.IndentType.None);
            try
            {
                if (isHPSA6 || isHPSA7)
                {
                    object caslRetCode = DynamicInvoke.Invoke("hpCasl", "hpCasl.Command", "Set", new object[] { "Diags.Warranty", setDate });
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Set CASL return code = " + caslRetCode.ToString(), DebugLog.IndentType.None);
                }
                else
                {
                    // On 64-bit systems the 32-bit Program Files folder under the system drive
                    // root is searched instead of the process's Program Files folder.
                    string caslPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    if (Is64BitSystem)
                        caslPath = Path.GetPathRoot(Environment.SystemDirectory) + "Program Files (x86)";
                    // Two shared folders are tried in order. If neither holds the interop
                    // assembly, the method returns without setting anything.
                    if (File.Exists(caslPath + "\\HP\\Shared\\Net4.5\\Interop.hputilsLib.dll"))
                        caslPath += "\\HP\\Shared\\Net4.5\\Interop.hputilsLib.dll";
                    else if (File.Exists(caslPath + "\\Hewlett-Packard\\Shared\\Net4.5\\Interop.hputilsLib.dll"))
                        caslPath += "\\Hewlett-Packard\\Shared\\Net4.5\\Interop.hputilsLib.dll";
                    else
                    {
                        if (DebugLog.IsDebug) DebugLog.LogDebugMessage("CASL not found!", DebugLog.IndentType.None);
                        return;
                    }
                    Assembly DLL = System.Reflection.Assembly.LoadFrom(caslPath);
                    // GetType is called with throwOnError false, so a missing type yields null.
                    // CreateInstance then throws, and the outer catch logs it.
                    Type caslType = DLL.GetType("hputilsLib.CaslCommandClass", false);
                    object CASL = Activator.CreateInstance(caslType);
                    MethodInfo MethSet = caslType.GetMethod("Set");
                    object[] setParam = { "Diags.Warranty", setDate };
                    MethSet.Invoke(CASL, setParam);
                }
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage(exc.Message, DebugLog.IndentType.None);
            }
        }

        /// <summary>
        /// Returns the "Diags.Warranty" date as an HPSFDate. A parameterless HPSFDate is returned
        /// when the assembly is missing, the value is null or anything throws, including a returned
        /// value that is not a DateTime.
        /// </summary>
        public static HPSFDate getCASLdate()
        {
            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("++++++++++getCASLdate()++++++++++", DebugLog.IndentType.None);
            // Starts as a boxed default DateTime so the by-reference argument passed to Get has a
            // value of the right type.
            object caslDate = new DateTime();
            try
            {
                if (isHPSA6 || isHPSA7)
                {
                    try
                    {
                        object caslRetCode = DynamicInvoke.Invoke("hpCasl", "hpCasl.Command", "Get", new object[] { "Diags.Warranty", caslDate });
                        if (caslRetCode != null)
                        {
                            // On this path the date is read back from the argument array that
                            // DynamicInvoke last used, not from the return value. The "e_OK" code
                            // must also match.
                            caslDate = DynamicInvoke.LastParameterSet[1];
                            if (caslRetCode.ToString() == "e_OK" && caslDate != null)
                            {
                                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Get CASL returned data = " + caslDate.ToString(), DebugLog.IndentType.None);
                                return new HPSFDate((DateTime)caslDate);
                            }
                            else
                            {
                                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Get CASL returned code = " + caslRetCode, DebugLog.IndentType.None);
                            }
                        }
                    }
                    finally
                    {
                        caslDate = null;
                    }
                }
                else
                {
                    string caslPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    if (Is64BitSystem)
                        caslPath = Path.GetPathRoot(Environment.SystemDirectory) + "Program Files (x86)";
                    if (File.Exists(caslPath + "\\HP\\Shared\\Net4.5\\Interop.hputilsLib.dll"))
                        caslPath += "\\HP\\Shared\\Net4.5\\Interop.hputilsLib.dll";
                    else if (File.Exists(caslPath + "\\Hewlett-Packard\\Shared\\Net4.5\\Interop.hputilsLib.dll"))
                        caslPath += "\\Hewlett-Packard\\Shared\\Net4.5\\Interop.hputilsLib.dll";
                    else
                    {
                        if (DebugLog.IsDebug) DebugLog.LogDebugMessage("CASL not found!", DebugLog.IndentType.None);
                        return new HPSFDate();
                    }
                    Assembly DLL = System.Reflection.Assembly.LoadFrom(caslPath);
                    // Kept outside the try so that the finally block can clear it.
                    object[] getParam = null;
                    try
                    {
                        Type caslType = DLL.GetType("hputilsLib.CaslCommandClass", false);
                        object CASL = Activator.CreateInstance(caslType);
                        MethodInfo MethGet = caslType.GetMethod("Get");
                        // Reflection copies by-reference outputs back into the argument array, so
                        // after Invoke the fetched date sits in getParam[1], not in caslDate.
                        getParam = new object[] { "Diags.Warranty", caslDate };
                        MethGet.Invoke(CASL, getParam);
                        caslDate = getParam[1];
                        if (caslDate != null)
                        {
                            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Get CASL returned data = " + caslDate.ToString(), DebugLog.IndentType.None);
                            return new HPSFDate((DateTime)caslDate);
                        }
                        else
                        {
                            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Get CASL returned data is empty", DebugLog.IndentType.None);
                        }
                    }
                    finally
                    {
                        getParam = null;
                        caslDate = null;
                    }
                }
            }
            catch (System.Exception exc)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Exception in getCASLdate():" + exc.Message, DebugLog.IndentType.None);
                return new HPSFDate();
            }
            return new HPSFDate();
        }

        /// <summary>
        /// Returns the SHA-256 of the file as 64 uppercase hex characters with the dashes of
        /// BitConverter removed. It returns "" when the file is missing or cannot be read.
        /// </summary>
        public static string GetChecksum(string file)
        {
            try
            {
                // The file name is appended to the system drive root, e.g. "C:\" plus the name, or "/"
                // under Mono, where SystemDirectory is empty.
                using (FileStream stream = File.OpenRead(Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar) + file))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Found reset file", DebugLog.IndentType.None);
                    var sha = new SHA256Managed();
                    byte[] checksum = sha.ComputeHash(stream);
                    return BitConverter.ToString(checksum).Replace("-", String.Empty);
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in CheckSum: " + e.Message, DebugLog.IndentType.None);
                return "";
            }
        }

        /// <summary>
        /// Returns the string value "Optin", or "0" when it is absent. A missing key makes GetValue
        /// run on null, and a non-string value fails the cast; both throw and give "0" through the
        /// catch.
        /// </summary>
        public static string getOptin()
        {
            try
            {
                object opt = (isHPSA7 || isHPSA6 ? Registry.CurrentUser.OpenSubKey("software\\Hewlett-Packard\\HPSF\\Warranty") : Registry.LocalMachine.OpenSubKey(getHPActiveSupportRegPath() + "\\HPSF\\Warranty\\")).GetValue("Optin");
                return ((opt == null) ? "0" : (string)opt);
            }
            catch
            {
                return "0";
            }
        }

        /// <summary>
        /// Same lookup and fallback as getOptin, for the value "OptinOnce".
        /// </summary>
        public static string getOptinOnce()
        {
            try
            {
                object opt = (isHPSA7 || isHPSA6 ? Registry.CurrentUser.OpenSubKey("software\\Hewlett-Packard\\HPSF\\Warranty") : Registry.LocalMachine.OpenSubKey(getHPActiveSupportRegPath() + "\\HPSF\\Warranty\\")).GetValue("OptinOnce");
                return ((opt == null) ? "0" : (string)opt);
            }
            catch
            {
                return "0";
            }
        }

        /// <summary>
        /// readRegistryValueHKLM gives null for a missing key or value. Both null and "" become the
        /// placeholder "00000000", so callers always get an eight-character string.
        /// </summary>
        public static string getRegWSD()
        {
            string wsd = readRegistryValueHKLM(getHPActiveSupportRegPath() + "\\HPSF\\Warranty", "WSD");
            if (wsd != null)
            {
                if (wsd == "")
                    wsd = "00000000";
                return wsd;
            }
            else
                return "00000000";
        }

        /// <summary>
        /// Same placeholder rule as getRegWSD, for Born_On_Date. IsBoDRegistryMissing relies on it.
        /// </summary>
        public static string getRegBoD()
        {
            string bod = readRegistryValueHKLM(getHPActiveSupportRegPath() + "\\HPSF\\Warranty", "Born_On_Date");
            if (bod != null)
            {
                if (bod == "")
                    bod = "00000000";
                return bod;
            }
            else
                return "00000000";
        }

        /// <summary>
        /// Returns a yyyyMMdd born-on date, first asked for through DynamicInvoke. Only if that
        /// call throws is the OOBE EndTimeStamp read instead. A result that is empty or fails
        /// HPSFDate.isValidDate, a null result, or any exception yields "00000000".
        /// </summary>
        public static string getWin8BoD()
        {
            string win8Bod = "00000000";
            try
            {
                object bodDate = null;
                try
                {
                    bodDate = DynamicInvoke.Invoke("HP.SupportFramework.Common", "HP.SupportFramework.Common.AppProperties.SupportAssistantCommon", "GetMSBornOnDate");
                }
                catch
                {
                    // The timestamp is read as a SYSTEMTIME layout: year in bytes 0-1, month in
                    // 2-3, day in 6-7, with the day-of-week word skipped. A year of 2020, month 3
                    // and day 15 give "20200315", because only month and day are padded to two
                    // digits.
                    byte[] sysTime = (byte[])Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\OOBE\\Stats", false).GetValue("EndTimeStamp");
                    byte[] YYYY = { sysTime[0], sysTime[1] };
                    byte[] MM = { sysTime[2], sysTime[3] };
                    byte[] DD = { sysTime[6], sysTime[7] };
                    UInt16 day = BitConverter.ToUInt16(DD, 0);
                    UInt16 month = BitConverter.ToUInt16(MM, 0);
                    bodDate = BitConverter.ToUInt16(YYYY, 0).ToString() + month.ToString("D2") + day.ToString("D2");
                }
                if (bodDate != null)
                {
                    win8Bod = bodDate.ToString();
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Win8BoD from Common = " + win8Bod, DebugLog.IndentType.None);
                    // Only a non-empty, valid date is returned; otherwise the default is.
                    if (win8Bod != "" && new HPSFDate().isValidDate(win8Bod))
                        return win8Bod;
                    win8Bod = "00000000";
                }
                else
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("No Win8BoD found", DebugLog.IndentType.None);
                }
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in getWin8BoD: " + exc.Message, DebugLog.IndentType.None);
            }
            return win8Bod;
        }

        /// <summary>
        /// Uses the same SYSTEMTIME byte layout as the getWin8BoD fallback but returns a DateTime.
        /// Fewer than eight bytes throw IndexOutOfRangeException, and an impossible month or day
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public static DateTime SystemTimeToDateTime(byte[] sysTime)
        {
            byte[] YYYY = { sysTime[0], sysTime[1] };
            byte[] MM = { sysTime[2], sysTime[3] };
            byte[] DD = { sysTime[6], sysTime[7] };
            UInt16 day = BitConverter.ToUInt16(DD, 0);
            UInt16 month = BitConverter.ToUInt16(MM, 0);
            return new DateTime(BitConverter.ToUInt16(YYYY, 0), month, day, normDate.Calendar);
        }

        /// <summary>
        /// Expects yyyyMMdd: "20240305" splits into 2024, 03 and 05. Strings shorter than eight
        /// characters, non-digits or impossible dates throw, and this method does not catch them.
        /// </summary>
        public static DateTime convertToDate(string dateStr)
        {
            string year = dateStr.Substring(0, 4);
            string month = dateStr.Substring(4, 2);
            string day = dateStr.Substring(6, 2);
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Year: " + year + " Month: " + month + " Day: " + day, DebugLog.IndentType.None);
            return new DateTime(Convert.ToInt32(year), Convert.ToInt32(month), Convert.ToInt32(day), normDate.Calendar);
        }

        /// <summary>
        /// Overwrites the file with text. Errors are only logged, so the caller cannot tell whether
        /// the write happened.
        /// </summary>
        public static void write(string fileLocation, string text)
        {
            StreamWriter sw = null;
            try
            {
                sw = new StreamWriter(fileLocation);
                sw.Write(text);
                sw.Close();
                // After closing, it polls until the file is visible and stops after roughly five
                // seconds.
                DateTime start = Convert.ToDateTime(DateTime.Now, new CultureInfo("en-US"));
                while (!File.Exists(fileLocation))
                {
                    if (Convert.ToDateTime(DateTime.Now, new CultureInfo("en-US")).Subtract(start).Seconds > 5)
                        break;
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exceptoion in Write(): " + e.Message, DebugLog.IndentType.None);
            }
            finally
            {
                // Closing again after a successful Close has no effect. This also closes the
                // writer when Write throws.
                if (sw != null)
                    sw.Close();
            }
        }

        /// <summary>
        /// Returns the whole days since User_Check_Date, or 10000 when the value is missing. The
        /// machine's own serial or an empty argument reads the base key, and any other serial reads
        /// its child key. A check date ten days ago gives 10.
        /// </summary>
        public static int getLastCheck(string serialRegKey)
        {
            if (PCSerialNumber == serialRegKey)
                serialRegKey = "";
            else if (!string.IsNullOrEmpty(serialRegKey))
                serialRegKey = "\\" + serialRegKey;
            string check = readRegistryValueHKLM(getHPActiveSupportRegPath() + "\\HPSF\\Warranty" + serialRegKey, "User_Check_Date");
            if (check != null)
            {
                HPSFDate date = new HPSFDate();
                date.setDate(check);
                return Convert.ToDateTime(DateTime.Now, new CultureInfo("en-US")).Subtract(date.getDate()).Days;
            }
            else
                return 10000;

        }

        /// <summary>
        /// Seeds each listed value with "" when it is absent, but only when the Warranty key
        /// already exists; nothing is created otherwise. Existing values are never overwritten.
        /// </summary>
        public static void InitializeRegistry()
        {
            try
            {
                RegistryKey prodKey = Registry.LocalMachine.OpenSubKey(getHPActiveSupportRegPath() + "\\HPSF\\Warranty");
                if (prodKey != null)
                {
                    if (prodKey.GetValue("User_Check_Date") == null)
                        writeHPSF_Registry("User_Check_Date", "");
                    if (prodKey.GetValue("WSD") == null)
                        writeHPSF_Registry("WSD", "");
                    if (prodKey.GetValue("WSD_Source") == null)
                        writeHPSF_Registry("WSD_Source", "");
                    if (prodKey.GetValue("WSD_Check") == null)
                        writeHPSF_Registry("WSD_Check", "");
                    if (prodKey.GetValue("HPEWS_Status") == null)
                        writeHPSF_Registry("HPEWS_Status", "");
                    if (prodKey.GetValue("Born_On_Date") == null)
                        writeHPSF_Registry("Born_On_Date", "");
                    if (prodKey.GetValue("WED") == null)
                        writeHPSF_Registry("WED", "");
                    if (prodKey.GetValue("CED") == null)
                        writeHPSF_Registry("CED", "");
                }
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in InitializeRegistry(): " + exc.Message + "\r\n" + exc.StackTrace, DebugLog.IndentType.None);
            }
        }

        public static void writeHPSF_Registry(string name, string value, string serialRegKey = "")
        {
            // The child key is used only when isExternalSN is true and the serial differs from
            // PCSerialNumber. In every other case the base Warranty key is written.
            if (!isExternalSN || (!string.IsNullOrEmpty(PCSerialNumber) &&PCSerialNumber == serialRegKey))
                serialRegKey = "";

            // When the service-manager object exists, the write is handed to it and the direct
            // registry write below is skipped.
            if (isASLInstalled())
            {
                writeKeyASL(name, value, serialRegKey);
                return;
            }
            else
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("ASL not installed...", DebugLog.IndentType.None);
            }
            if (!string.IsNullOrEmpty(serialRegKey))
                serialRegKey = "\\" + serialRegKey;
            try
            {
                // CreateSubKey opens the key or creates it, so a first write also creates the
                // Warranty key or the serial's child key.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(getHPActiveSupportRegPath() + "\\HPSF\\Warranty" + serialRegKey))
                {
                    key.SetValue(name, value);
                }
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in writeHPSF_Registry(): " + exc.Message, DebugLog.IndentType.None);
            }
        }

        public static void deleteWarrantyFolder()
        {
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(getHPActiveSupportRegPath() + "\\HPSF\\Warranty");
            }
            catch (System.Exception exc)
            {
               if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception deleting warranty regkey: " + exc.Message, DebugLog.IndentType.None);
            }
        }

        /// <summary>
        /// Calls ServiceInstance each time. A null result is not cached, so every call while the
        /// object is missing tries DynamicInvoke again.
        /// </summary>
        public static bool isASLInstalled()
        {
            return ServiceInstance != null;
        }

        /// <summary>
        /// Double-checked lock: the null test outside the lock avoids locking once the instance
        /// exists, and the test inside keeps two threads from both creating it.
        /// </summary>
        public static object ServiceInstance
        {
            get
            {
                if (serviceInstance == null)
                {
                    lock (syncRoot)
                    {
                        if (serviceInstance == null)
                            serviceInstance = DynamicInvoke.Invoke(HPSupportFrameworkServiceManagerDll,
                                            ServiceInterfaceClass, "Instance", null, null, false, false);
                    }
                }
                return serviceInstance;
            }
        }

        /// <summary>
        /// Sends one name/value to the service-manager object, or to the serial's child key. A null
        /// value becomes "". Exceptions are logged and swallowed.
        /// </summary>
        public static void writeKeyASL(string name, string value, string serialRegKey)
        {
            try
            {
                if (value == null)
                    value = string.Empty;
                if (!string.IsNullOrEmpty(serialRegKey))
                {
                    // isHPSA6 and isHPSA7 both return false, so a serial always goes to
                    // "saveWarrantyKeyToChild" on ServiceInstance.
                    if (isHPSA6)
                    {
                        try
                        {
                            Registry.LocalMachine.CreateSubKey(getHPActiveSupportRegPath() + "\\HPSF\\Warranty\\" + serialRegKey).SetValue(name, value);
                        }
                        catch (Exception exc)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Exception in writeHPSF_Registry(): " + exc.Message, DebugLog.IndentType.None);
                        }
                    }
                    else if (isHPSA7)
                        DynamicInvoke.Invoke(HPSupportFrameworkServiceManagerDll, 
                            ServiceInterfaceClass, "saveWarrantyKey", new object[] { name, value, serialRegKey }, null, true, true);
                    else
                        DynamicInvoke.Invoke(HPSupportFrameworkServiceManagerDll, 
                            ServiceInterfaceClass, "saveWarrantyKeyToChild", new object[] { name, value, serialRegKey }, ServiceInstance);
                }
                else
                    DynamicInvoke.Invoke(HPSupportFrameworkServiceManagerDll,
                                                ServiceInterfaceClass, "saveWarrantyKey", new object[] { name, value }, ServiceInstance);
            }
            catch(Exception exc)
            { 
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in writeKeyASL: " + exc.Message, DebugLog.IndentType.None);
            }
        }

        /// <summary>
        /// Returns the value as a string, or null when the key is missing. A missing value also
        /// gives null: GetValue returns null, ToString then throws, and the catch returns null.
        /// </summary>
        public static string readRegistryValueHKLM(string key, string value)
        {
            try
            {
                using (RegistryKey prod_key = Registry.LocalMachine.OpenSubKey(key))
                {
                    if (prod_key != null)
                        return prod_key.GetValue(value).ToString();
                    else
                        return null;
                }
            }
            catch (Exception exc)
            {
                if(DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in readRegistryValueHKLM: " + exc.Message, DebugLog.IndentType.None);
                return null;
            }
        }

        /// <summary>
        /// Creates the subkey if needed and sets a string value. Every exception is discarded.
        /// </summary>
        public static void writeRegistryValueHKLM(string subkey, string key, string value)
        {
            try
            {
                RegistryKey regKey = Registry.LocalMachine.CreateSubKey(subkey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                regKey.SetValue(key, value);
            }
            catch
            { }
        }

        /// <summary>
        /// Maps the field user to the name passed to OSInteraction: "hpwc" gives "HPWC", and any
        /// other value, including the default "hpsf", gives "HPSF".
        /// </summary>
        internal static string getUser()
        {
            if (user == "hpwc")
                return "HPWC";
            else
                return "HPSF";
        }

        public static bool isValidDate(string text)
        {
            return new HPSFDate().isValidDate(text);
        }

        /// <summary>
        /// Derives a date from the serial's year digit and week number, shifts it by SNDays and
        /// returns HPSFDate's string form. A null serial gives "00000000". A serial too short or
        /// non-numeric in those places sets exitCode to 1 and also gives "00000000".
        /// </summary>
        public static string getSNManufactureDate()
        {
            try
            {
                if (PCSerialNumber != null)
                {
                    HPSFDate checkDate = new HPSFDate();
                    checkDate.setDate(HPSFDate.weeksToDate(extractYear(PCSerialNumber), extractWeeks(PCSerialNumber)));
                    checkDate.addDays(SNDays);
                    return checkDate.ToString();
                }
            }
            catch
            {
                exitCode = 1;
            }
            return "00000000";
        }

        /// <summary>
        /// The fourth character is a single year digit added to 2000. Results before 2003 move ten
        /// years later, so digit 5 gives 2005 and digit 1 gives 2011, giving a range of 2003 to
        /// 2012.
        /// </summary>
        public static int extractYear(string sn)
        {
            int year = Convert.ToInt32(sn.Substring(3, 1));
            year += 2000;
            if (year < 2003)
                year += 10;
            return year;
        }

        /// <summary>
        /// Characters five and six are the week number, e.g. "ABC512..." gives 12. A serial shorter
        /// than six characters throws.
        /// </summary>
        public static int extractWeeks(string sn)
        {
            return Convert.ToInt32(sn.Substring(4, 2));
        }

        /// <summary>
        /// On a 64-bit system this gives "Software\Wow6432Node\Hewlett-Packard\HPActiveSupport",
        /// and without the Wow6432Node segment otherwise.
        /// </summary>
        internal static string getHPActiveSupportRegPath()
        {
            return "Software\\" + set64BitPath() + "Hewlett-Packard\\HPActiveSupport";
        }

        internal static string set64BitPath()
        {
            if (!Is64BitSystem)
                return string.Empty;
            else
                return "Wow6432Node\\";
        }

        internal static bool Is64BitSystem
        {
            get
            {
                // A 64-bit OS is detected by the presence of the WOW64 notepad copy rather than by
                // a process or OS API. The separator keeps the root "/" under Mono, where
                // SystemDirectory is empty.
                return File.Exists(Path.GetPathRoot(System.Environment.SystemDirectory + Path.DirectorySeparatorChar) + "\\windows\\syswow64\\notepad.exe");
            }
        }

        /// <summary>
        /// Appends " (x86)" on 64-bit systems unless the Program Files path already ends with
        /// "(x86)", then appends the support-solutions subfolder. The result always ends with a
        /// separator so that file names can be appended directly.
        /// </summary>
        public static string FrameworkPath
        {
            get
            {
                string cPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                if (Is64BitSystem && !cPath.EndsWith("(x86)"))
                    cPath += " (x86)";
                cPath += @"\Hewlett-Packard\HP Support Solutions\";
                return cPath;
            }
        }

        /// <summary>
        /// Today's local date as yyyyMMdd. The en-US culture keeps the digits and calendar fixed.
        /// </summary>
        public static string getCurrentDate()
        {
            return Convert.ToDateTime(DateTime.Now, new CultureInfo("en-US")).ToString("yyyyMMdd", new CultureInfo("en-US"));
        }

        /// <summary>
        /// Maps the category to a value name and reads it from the base key, or from the child key
        /// of deviceSN. A category with no case leaves the name empty, which GetValue reads as the
        /// key's default value. A missing key or value, an empty value, the placeholder "00000000"
        /// and a non-string value all give "".
        /// </summary>
        public static string GetWarrantyDateString(WarrantyCategory category, string deviceSN = null)
        {
            string regKeyCategory = string.Empty;
            switch (category)
            {
                case WarrantyCategory.WSD:
                    regKeyCategory = "WSD";
                    break;
                case WarrantyCategory.WED:
                    regKeyCategory = "WED";
                    break;
                case WarrantyCategory.CED:
                    regKeyCategory = "CED";
                    break;
                case WarrantyCategory.BOD:
                    regKeyCategory = "Born_On_Date";
                    break;
                case WarrantyCategory.HSD:
                    regKeyCategory = "HSD";
                    break;
                case WarrantyCategory.HED:
                    regKeyCategory = "HED";
                    break;
                case WarrantyCategory.SSD:
                    regKeyCategory = "SSD";
                    break;
                case WarrantyCategory.SED:
                    regKeyCategory = "SED";
                    break;
                case WarrantyCategory.LastCheck:
                    regKeyCategory = "User_Check_Date";
                    break;
                case WarrantyCategory.HPEWS_Status:
                    regKeyCategory = "HPEWS_Status";
                    break;
                case WarrantyCategory.WSD_Check:
                    regKeyCategory = "WSD_Check";
                    break;
                case WarrantyCategory.WSD_Source:
                    regKeyCategory = "WSD_Source";
                    break;
            }

            try
            {
                RegistryKey key = string.IsNullOrEmpty(deviceSN) ? Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + Utilities.set64BitPath() + "Hewlett-Packard\\HPActiveSupport\\HPSF\\Warranty") : Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + Utilities.set64BitPath() + "Hewlett-Packard\\HPActiveSupport\\HPSF\\Warranty\\" + deviceSN);
                if (key != null)
                {
                    string regValue = (string)key.GetValue(regKeyCategory);
                    if (!string.IsNullOrEmpty(regValue))
                    {
                        if (regValue.ToLower() == "00000000")
                        {
                            return "";
                        }
                        else return regValue;
                    }
                }
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Whole days from the yyyyMMdd expiration to now, positive once it has passed. Yesterday
        /// gives 1 and a date ten days ahead gives -10. Null gives 0, but an empty or malformed
        /// string throws from convertToDate, uncaught here.
        /// </summary>
        public static int getDaysPastExpiration(string expiration)
        {
            if (expiration == null)
                return 0;
            DateTime date = convertToDate(expiration);
            return Convert.ToDateTime(DateTime.Now, new CultureInfo("en-US")).Subtract(date).Days;
        }

        /// <summary>
        /// A null or non-boolean result makes the cast throw, so any failure, including a missing
        /// service object, reports false.
        /// </summary>
        public static bool IsServiceStarted()
        {
            try
            {
                return (bool)DynamicInvoke.Invoke(HPSupportFrameworkServiceManagerDll, ServiceInterfaceClass, "IsServiceStarted", null, ServiceInstance);
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception calling IsServiceStarted: " + exc.Message, DebugLog.IndentType.None);
            }

            return false;
        }
        /// <summary>
        /// Reads a value of the Warranty key; a missing value gives "".
        /// </summary>
        private static string getRegWarrantyValue(string name)
        {
            string value = readRegistryValueHKLM(getHPActiveSupportRegPath() + "\\HPSF\\Warranty", name);
            return (value == null) ? "" : value;
        }

        /// <summary>
        /// Goes through writeHPSF_Registry, so it is written to the base key, through the service
        /// when one is available.
        /// </summary>
        public static void setRegBoD(string date)
        {
            writeHPSF_Registry("Born_On_Date", date);
        }

        /// <summary>
        /// Passes sn so that, with isExternalSN set, another device's start date lands in that
        /// device's child key.
        /// </summary>
        public static void setRegWSD(string date, string sn)
        {
            writeHPSF_Registry("WSD", date, sn);
        }

        public static void setRegWarrantyEndDate(string date)
        {
            writeHPSF_Registry("WED", date);
        }

        /// <summary>
        /// Writes the value named "LastCheck". getLastCheck and IsColdBoot read "User_Check_Date".
        /// </summary>
        public static void setRegLastCheck(string value)
        {
            writeHPSF_Registry("LastCheck", value);
        }

        public static void setRegLastCASLDate()
        {
            writeHPSF_Registry("LastCASLDate", getCurrentDate());
        }

        public static string getRegWBoD()
        {
            // Same placeholder rule as getRegBoD: missing or empty gives "00000000".
            string wbod = getRegWarrantyValue("WBoD");
            return (wbod == "") ? "00000000" : wbod;
        }

        public static string getRegInTimeMaintenance()
        {
            return getRegWarrantyValue("InTimeMaintenance");
        }

        public static string getRegWOBA()
        {
            return getRegWarrantyValue("WOBA");
        }

        public static void setRegWOBA(string value)
        {
            writeHPSF_Registry("WOBA", value);
        }

        /// <summary>
        /// An absent or empty State reads as "0". setRunState writes "1".
        /// </summary>
        public static string getRegState()
        {
            string state = getRegWarrantyValue("State");
            return (state == "") ? "0" : state;
        }

        public static void setRunState()
        {
            writeHPSF_Registry("State", "1");
        }

        public static void setRegHPCAStatus(string status)
        {
            writeHPSF_Registry("HPCAStatus", status);
        }

        public static void setWarrantyInstallFlag()
        {
            writeHPSF_Registry("WarrantyInstalled", "1");
        }

        public static string getRegEOL()
        {
            return getRegWarrantyValue("EOL");
        }

        public static string getRegNCCheck()
        {
            return getRegWarrantyValue("NextCheck");
        }

        /// <summary>
        /// True both when Born_On_Date is missing or empty and when it literally holds "00000000".
        /// </summary>
        public static bool IsBoDRegistryMissing()
        {
            return getRegBoD() == "00000000";
        }

        public static bool IsColdBoot()
        {
            // No User_Check_Date has been written yet (InitializeRegistry seeds it empty).
            return getRegWarrantyValue("User_Check_Date") == "";
        }

        public static bool shouldUseCalculation()
        {
            // "3" is the source HandleOSReply writes for a start date from the service.
            return getRegWarrantyValue("WSD_Source") != "3";
        }

        public static bool shouldReset()
        {
            return WSD.resetFileExists();
        }

        public static string convertToString(DateTime date)
        {
            return date.ToString("yyyyMMdd", new CultureInfo("en-US"));
        }

        /// <summary>
        /// Returns -1 when term does not occur. It compares in the current culture.
        /// </summary>
        public static int getIndex(string text, string term)
        {
            return text.IndexOf(term);
        }

        /// <summary>
        /// Removes surrounding blanks and upper-cases in the current culture, so " abc123 " becomes
        /// "ABC123". A null argument throws.
        /// </summary>
        public static string cleanUpProductNumber(string productNumber)
        {
            return productNumber.Trim().ToUpper();
        }

        public static string readWSD()
        {
            // The first line of HP_WSD.dat, trimmed; null when the file is missing.
            if (!File.Exists(WSD.HP_WSD))
                return null;
            using (StreamReader reader = new StreamReader(WSD.HP_WSD))
            {
                string line = reader.ReadLine();
                return (line == null) ? "" : line.Trim();
            }
        }

        public static void writeInfo(string name, string value)
        {
            // Sets the line name=value in configitem.txt, the file WSD.readInfo reads, and adds it
            // when no line has that name.
            string file = WSD.mypath + "configitem.txt";
            List<string> lines = new List<string>();
            if (File.Exists(file))
                lines.AddRange(File.ReadAllLines(file));
            int index = lines.FindIndex(line => line.StartsWith(name + "="));
            if (index < 0)
                lines.Add(name + "=" + value);
            else
                lines[index] = name + "=" + value;
            File.WriteAllLines(file, lines.ToArray());
        }

        public static string GetWarrantyInfo(WarrantyCategory category, string deviceSN, string source)
        {
            // configitem.txt keeps the BoD as its BornOnDate line; null when the file is missing.
            return WSD.readInfo(category == WarrantyCategory.BOD ? "BornOnDate" : category.ToString());
        }

        public static int searchLog()
        {
            // Finds the HPCASL.dat record of WSD.serialNumber and WSD.productNumber, matched the way
            // WSD.readLog matches them, and gives the line where the record matched, -1 for none.
            isSNfound = false;
            if (!File.Exists(WSD.HPCASLpath))
                return -1;
            string[] lines = File.ReadAllLines(WSD.HPCASLpath);
            bool foundSN = false, foundPN = false;
            for (int i = 0; i < lines.Length; i++)
            {
                // Any line containing "ps" starts a new record and clears both matches. Serial and
                // product must therefore match within one record, and a line holding "ps" counts
                // for the next record only through its own matches.
                if (lines[i].Contains("ps"))
                {
                    foundSN = false;
                    foundPN = false;
                }
                if (lines[i].Contains("SerialNumber") && lines[i].Contains(WSD.serialNumber))
                    foundSN = true;
                if (lines[i].Contains("ProductNumber") && lines[i].Contains(WSD.productNumber))
                    foundPN = true;
                if (foundSN && foundPN)
                {
                    isSNfound = true;
                    return i;
                }
            }
            return -1;
        }

        public static string warrantyStatus()
        {
            // The rule of Program.writeLog: "2" no WED, "0" past it, "1" otherwise.
            string wed = GetWarrantyDateString(WarrantyCategory.WED, null);
            if (string.IsNullOrEmpty(wed))
                return "2";
            return (getDaysPastExpiration(wed) > 0) ? "0" : "1";
        }

        public static string GetESWarranty(string sn, string pn, string dateRange)
        {
            // dateRange is "yyyyMMdd - yyyyMMdd". The start date of the one reply is given when it
            // falls in that range, "404" when outside or absent, "" when no reply came.
            OSInteraction osInteraction = new OSInteraction(getUser());
            List<OSInteraction.OSReply> replies = osInteraction.QueryOS(
                new List<OSInteraction.ProductInfo> { new OSInteraction.ProductInfo(sn, pn, GetCountryBySN(sn)) });
            // Set on every call, so it reflects only the latest query.
            is403Error = osInteraction.ErrorText.Contains(System.Net.WebExceptionStatus.ProtocolError.ToString());
            if (replies.Count == 0)
                return "";
            // "20200101 - 20221231" splits into "20200101" and "20221231". Each bound is
            // inclusive, and a reply date of DateTime.MinValue counts as absent.
            string[] range = dateRange.Split(new string[] { " - " }, StringSplitOptions.None);
            DateTime wsd = replies[0].WSD;
            if (wsd == DateTime.MinValue || wsd < convertToDate(range[0]) || wsd > convertToDate(range[1]))
                return "404";
            return convertToString(wsd);
        }

        #endregion Utilities

        /// <summary>
        /// The machine's own serial is treated like no serial, so the base key is read. When no
        /// two-character code is found, CurrentLocation is returned.
        /// </summary>
        internal static string GetCountryBySN(string deviceSN = null)
        {
            if (deviceSN != null && deviceSN == Utilities.PCSerialNumber)
            {
                deviceSN = null;
            }

            string countryCode;
            if (GetBaseCountryCode(deviceSN, out countryCode))
            {
                if (!string.IsNullOrEmpty(countryCode))
                {
                    return countryCode;
                }

                return CurrentLocation;
            }

            return CurrentLocation;
        }

        /// <summary>
        /// Returns true with the first two characters of "Countries", e.g. "USCA" gives "US". A
        /// missing key, a shorter value or an exception gives false with countryCode "".
        /// </summary>
        internal static bool GetBaseCountryCode(string deviceSN, out string countryCode)
        {
            RegistryKey key = null;
            countryCode = "";
            try
            {
                key = string.IsNullOrEmpty(deviceSN) ? Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + Utilities.set64BitPath() + "Hewlett-Packard\\HPActiveSupport\\HPSF\\Warranty") : Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + Utilities.set64BitPath() + "Hewlett-Packard\\HPActiveSupport\\HPSF\\Warranty\\" + deviceSN);                
                if (key != null)
                {
                    string regValueString = key.GetValue("Countries", string.Empty).ToString();
                    // Only the first two characters of Countries are used as the country code; a
                    // missing or shorter value falls through to the base-key retry.
                    if (regValueString.Length >= 2)
                    {
                        countryCode = regValueString.Substring(0, 2);
                        return true;
                    }
                }

                // A child key without a country retries once on the base key. The retry passes an
                // empty serial, so it cannot recurse again.
                if (string.IsNullOrEmpty(countryCode) && !string.IsNullOrEmpty(deviceSN) && deviceSN != PCSerialNumber)
                {
                    return GetBaseCountryCode(string.Empty, out countryCode);
                }
            }
            catch
            {
                // Do nothing, Default to return false below
            }
            finally
            {
                if (key != null)
                {
                    // Runs on every path, including the early returns above.
                    key.Close();
                }
            }

            return false;
        }

        #region HPSA7 Based Utilities

        private static string CurrentLocation
        {
            get
            {
                // Resolved once and cached. It starts at "US" so that failed lookups still give a
                // code. If the lookup returns an empty string the cache stays empty, and the next
                // access tries again.
                if (_currentLocation == string.Empty)
                {
                    _currentLocation = "US";

                    try
                    {
                        // isHPSA6 returns false, so the second assembly's "HPSFCountry" is asked.
                        // A null result makes ToString throw, which also leads to the registry
                        // fallback.
                        _currentLocation = isHPSA6 ? DynamicInvoke.Invoke("HP.SupportAssistant.Common", "HP.SupportAssistant.Common.AppProperties.SupportAssistantCommon", "HPSFCountry").ToString() : DynamicInvoke.Invoke("HP.SupportFramework.Common", "HP.SupportFramework.Common.AppProperties.SupportAssistantCommon", "HPSFCountry").ToString();
                    }
                    catch (Exception ex)
                    {
                        // Try Backup in Registry
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("Exception calling GetCurrentLocation: " + ex.Message + " Attempting to read it from HPSF/Country", DebugLog.IndentType.None);
                        }

                        try
                        {
                            RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Utilities.getHPActiveSupportRegPath() + "\\HPSF");
                            if (key != null)
                            {
                                // Uses "US" when the Country value is absent. A non-string value
                                // makes the cast throw, and the inner catch then keeps the earlier
                                // "US".
                                _currentLocation = (string)key.GetValue("Country", "US");
                            }
                        }
                        catch (Exception)
                        {
                            // Do nothing, continue returning default US
                        }
                    }
                }

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("CurrentLocation: " + _currentLocation, DebugLog.IndentType.None);
                }

                return _currentLocation;
            }
        }

        #endregion
    }
}
