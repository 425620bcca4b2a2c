/*
 * Runs the warranty tool as a command-line process. Main installs an unhandled-exception handler
 * that logs and exits, starts debug logging, may start a thread for the service interface, clears
 * cached files in and beside the Warranty folder, and sets the TLS protocols. It then picks a mode
 * from args[0]: /r resets, /i checks setup state and the service, initializes WSD and appends a
 * record through writeLog, /f and /s run WSD on test or given serials, and /u or no argument runs
 * WSD for the PC's own numbers. At the end it closes the service interface under the same isHPSA7
 * and isHPSA6 test that started it and flushes the log. The static path field names the Warranty
 * folder that Main creates and writeLog fills.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using HP.SupportFramework.Common.Utilities;
using System.Diagnostics;
using System.Linq;

namespace BRIVAZA
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Registered before anything else so that an exception anywhere later, including
            // inside the mode handlers, is logged and ends the process through
            // Environment.Exit(0).
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            DebugLog.Init(System.Windows.Forms.Application.ProductName, false, false);
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("============Begin " + System.Windows.Forms.Application.ProductName + " v" + System.Windows.Forms.Application.ProductVersion.ToString() + "============", DebugLog.IndentType.None);
            }

            try
            {
                // The service interface thread starts only when neither isHPSA7 nor isHPSA6 is
                // set; Main never joins it and goes on at once, and the Close call near the end
                // uses the same test.
                if (!Utilities.isHPSA7 && !Utilities.isHPSA6)
                {
                    //Load service
                    Thread newThread = new Thread(InitServiceInterface);
                    newThread.Start();
                }
                    

                // The Warranty folder must exist before writeLog runs, because writeLog records
                // nothing when it is absent; a failure here lands in the catch below and the run
                // continues.
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // Files cached by earlier runs are removed before any mode runs, so WSD.readLog
                // sees no file at HPCASLpath unless something in this run writes it again.
                if (File.Exists(path + "HP_WSD.dat"))
                    File.Delete(path + "HP_WSD.dat");
                if (File.Exists(path + "HPCASL.dat"))
                    File.Delete(path + "HPCASL.dat");
                if (File.Exists(path + "WSLog.xml"))
                    File.Delete(path + "WSLog.xml");
                // This warLog.xml lies one level above the Warranty folder and is removed;
                // writeLog appends to the copy inside the Warranty folder, which is kept across
                // runs.
                string warLogPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\MellaDor\\HP Support Framework\\warLog.xml";
                if (File.Exists(warLogPath))
                    File.Delete(warLogPath);

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception creating Warranty folder: " + e.Message, DebugLog.IndentType.None);
                }
            }

            if (args.Length != 0)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Argument = " + args[0], DebugLog.IndentType.None);
                }
                // The first argument is stored in IISLog.Param for every mode, before dispatching.
                IISLog.Param = args[0];
                if (args.Length > 2)
                {
                    // A /u or -u in third place followed by hpwc sets Utilities.user; for example
                    // "/s SN:PN /u hpwc" runs the /s mode with that user.
                    if (args[2].ToLower() == "/u" || args[2].ToLower() == "-u")
                    {
                        if (args.Length > 3 && args[3].ToLower() == "hpwc")
                        {
                            Utilities.user = args[3].ToLower();
                        }
                    }
                }
                // Options match in any case with either a slash or a dash; an unknown first
                // argument runs no mode but still reaches the service close and log flush below.
                if (args[0].ToLower() == "/r" || args[0].ToLower() == "-r")
                {
                    // cause WSDReset process to run
                    WSD my = new WSD();
                    my.reset();
                }
                else if (args[0].ToLower() == "/i" || args[0].ToLower() == "-i")
                {
                    // IsPreinstall returning true ends the process with code 0 before any WSD
                    // work; otherwise CheckService may block while it waits for the service.
                    if (!IsPreinstall())
                    {
                        CheckService();
                    }
                    else
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("Machine still in setup(oobe)...exiting.", DebugLog.IndentType.None);
                        }
                        Environment.Exit(0);
                    }

                    // Order matters: resetBODs runs first, setRegWSD then stores the registry BoD
                    // as the start date, and getRegWSD reads the start date back after that write
                    // for the record.
                    WSD my = new WSD();
                    my.initialize();
                    my.resetBODs();
                    my.setRegWSD(Utilities.getRegBoD(), "");
                    // The value is passed on to writeLog and lands in the LastCheck attribute of
                    // the new record.
                    WSD.lastCheck = "4";
                    WSD.warrantyStartDate = Utilities.getRegWSD();
                    WSD.warrantyEndDate = Utilities.GetWarrantyDateString(WarrantyCategory.WED, null);
                    Program.writeLog(Utilities.PCSerialNumber, Utilities.PCProductNumber, WSD.lastCheck, WSD.warrantyStartDate, WSD.warrantyEndDate);

                }

                else if (args[0].ToLower() == "/f" || args[0].ToLower() == "-f")
                {
                    // readTestSNs ends the process itself when the file is missing, so this check
                    // only stops on a file with no non-blank lines; /f needs args[1] as the file
                    // name.
                    ArrayList testSNs = readTestSNs(args[1]);
                    if (testSNs == null || testSNs.Count == 0)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("Test SNs is empty from the file", DebugLog.IndentType.None);
                        }
                        return;
                    }
                    WSD my = new WSD(testSNs);
                    my.run();
                }
                else if (args[0].ToLower() == "/s" || args[0].ToLower() == "-s")
                {
                    // args[1] must have the form serial:product, so "ABC:123" gives serial "ABC"
                    // and product "123"; text after a second colon is dropped, and a value without
                    // a colon makes bios[1] throw, which the unhandled-exception handler turns
                    // into an exit.
                    string[] bios = args[1].Split(':');
                    string serialNumber = bios[0];
                    string productNumber = bios[1];
                    WSD my = new WSD(serialNumber, productNumber);
                    my.run();
                }
                else if (args[0].ToLower() == "/u" || args[0].ToLower() == "-u")
                {
                    // Update subcontract status

                    if (args.Length > 1 && args[1].ToLower() == "hpwc")
                        Utilities.user = args[1].ToLower();

                    WSD my = new WSD();
                    // A null or single-space serial or product number ends the process with code 0
                    // before run; the scheduled-task path below applies the same test.
                    if (Utilities.PCProductNumber == null ||
                        Utilities.PCSerialNumber == null ||
                        Utilities.PCProductNumber == " " ||
                        Utilities.PCSerialNumber == " ")
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("Serial number or Product number do not exist in Bios...exiting", DebugLog.IndentType.None);
                        }
                        Environment.Exit(0);
                    }

                    my.run();
                }

            }
            else
            {
                // Run as scheduled task

                WSD my = new WSD();
                if (Utilities.PCProductNumber == null ||
                    Utilities.PCSerialNumber == null ||
                    Utilities.PCProductNumber == " " ||
                    Utilities.PCSerialNumber == " ")
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Serial number or Product number do not exist in Bios...exiting", DebugLog.IndentType.None);
                    }
                    Environment.Exit(0);
                }

                my.run();
            }

            if (!Utilities.isHPSA7 && !Utilities.isHPSA6)
            {
                try
                {
                    // Close failures are ignored so that the session end is still logged and
                    // flushed.
                    DynamicInvoke.Invoke(Utilities.HPSupportFrameworkServiceManagerDll, Utilities.ServiceInterfaceClass, "Close", null, Utilities.ServiceInstance);
                }
                catch
                {
                }
            }
            
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("============End session============\r\n", DebugLog.IndentType.None);
            }

            if (DebugLog.IsDebug) 
            { 
                DebugLog.Flush(true); 
            }
        }
        /// <summary>
        /// Logs the message and the stack trace, and those of the inner exception, then exits with
        /// code 0. Non-Exception throw objects return without exiting.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = args.ExceptionObject as Exception;
            if (e == null)
            {
                return;
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(e.Message, DebugLog.IndentType.None);
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(e.StackTrace, DebugLog.IndentType.None);
            }
            if (e.InnerException != null)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(e.InnerException.Message, DebugLog.IndentType.None);
                }
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(e.InnerException.StackTrace, DebugLog.IndentType.None);
                }

            }
            if (HP.SupportFramework.Common.Utilities.DebugLog.IsDebug)
            {
                DebugLog.Flush(true);  
            }

            Environment.Exit(0);
        }
        /// <summary>
        /// Runs on the thread started in Main; it only reads Utilities.ServiceInstance and logs
        /// when that is null, and nothing waits for it to finish.
        /// </summary>
        private static void InitServiceInterface()
        {
            if (Utilities.ServiceInstance == null && HP.SupportFramework.Common.Utilities.DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Fail to create service instance when app start", DebugLog.IndentType.None);
            }
            
            
        }
        /// <summary>
        /// Reports false only when the Setup State key exists and its ImageState value is exactly
        /// IMAGE_STATE_COMPLETE; a missing key, any other value, a value that is not a string or
        /// any other exception counts as still in setup.
        /// </summary>
        private static bool IsPreinstall()
        {
            try
            {
                //the OOBE process for Windows8
                if (Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Setup\\State") != null)
                {
                    RegistryKey oobeUtil = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Setup\\State");
                    string oobeFlag = (string)oobeUtil.GetValue("ImageState", "");
                    if (!String.IsNullOrEmpty(oobeFlag) && oobeFlag == "IMAGE_STATE_COMPLETE")
                        return false;
                }
            }
            catch
            {
            }
            return true;
        }

        /*
         * absWin8Today() - Gets the days passed since the Win8 BoD.
         * If win8 BOD is 00000000, ie not set, we set it to be the day of Win8 release
         * */
        private static int absWin8Today()
        {
            string win8Bod = Utilities.getWin8BoD();
            if (win8Bod == "00000000")
            {
                win8Bod = "20121215";
            }
            DateTime bod = BRIVAZA.Utilities.convertToDate(win8Bod);
            return Math.Abs(DateTime.Now.Subtract(bod).Days);
        }

        // CheckService() - Checks to see if service is present
        //                 Starts it if it isn't
        private static void CheckService()
        {
            try
            {
                // An exception from IsServiceStarted reaches the outer catch and is only logged,
                // so /i goes on even when the service state is unknown.
                if (!Utilities.IsServiceStarted())
                {
                    try
                    {
                        StartService();
                    }
                    catch
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("Error starting service...exiting.", DebugLog.IndentType.None);
                        }
                        Environment.Exit(0);
                    }
                    // Polls with growing pauses: i goes 2, 4, ... 30, sleeping that many seconds
                    // after each failed check, and the loop stops when i reaches 32, so the wait
                    // is at most 2+4+...+30 = 240 seconds and /i carries on whether or not the
                    // service started.
                    int i = 0;
                    while (!Utilities.IsServiceStarted())
                    {
                        i = i + 2;


                        if (i > 30) break;
                        Thread.Sleep(i * 1000);
                    }
                }
            }
            catch
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in CheckService(): Service may not be running.", DebugLog.IndentType.None);
                }
            }
        }

        // Starts service
        private static void StartService()
        {
            try
            {
                // The executable path is the MainAppPath value from DynamicInvoke plus the tasks
                // file name; when the signature check, also called through DynamicInvoke, returns
                // false the method returns quietly, and CheckService then polls for a service this
                // call did not start.
                string fileName = DynamicInvoke.Invoke("HP.SupportFramework.Common", "HP.SupportFramework.Common.AppProperties.SupportAssistantCommon", "MainAppPath") + "HPSF_Tasks.exe";
                if (!(bool)DynamicInvoke.Invoke("HP.SupportFramework.Common", "HP.SupportFramework.Common.Security.Validation", "VerifyHPSignature", new object[] { fileName }))
                {
                    return;
                }
                Process prc = new Process();
                ProcessStartInfo psi = new ProcessStartInfo()
                {
                    FileName = fileName,
                    Arguments = "/Run",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                prc.StartInfo = psi;
                prc.Start();
                // WaitForExit blocks until the started process ends, so CheckService polls only
                // after it finishes; any exception here, including from the DynamicInvoke calls,
                // ends the whole process with code 0.
                prc.WaitForExit();
            }
            catch
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Error starting service...exiting.", DebugLog.IndentType.None);
                }
                Environment.Exit(0);
            }
        }

        // Read a test SN file
        public static ArrayList readTestSNs(string filename)
        {
            // Returns one entry per non-blank line, kept untrimmed; a missing file ends the
            // process with code 0 instead of returning, so a caller never gets null back.
            ArrayList testSNs = new ArrayList();
            if (System.IO.File.Exists(filename))
            {

                TextReader tr = new StreamReader(filename);
                string str = "";
                while ((str = tr.ReadLine()) != null)
                {
                    if (!string.IsNullOrEmpty(str.Trim()))
                    {
                        testSNs.Add(str);
                    }
                }
                tr.Close();
            }
            else
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Test File does not exist, exiting", DebugLog.IndentType.None);
                }
                System.Environment.Exit(0);
            }
            return testSNs;
        }

        // used to write warLog.xml during SP Installation
        public static void writeLog(string serialnumber, string productnumber, string lastcheck, string warrantystartdate, string warrantyenddate)
        {
            // The end date used for the status comes from WSD.warrantyEndDate, or from a WED
            // lookup when that is empty; the warrantyenddate argument is only written as the
            // WarrantyEndDate attribute and plays no part in the status.
            string warEndDate = string.IsNullOrEmpty(WSD.warrantyEndDate) ? Utilities.GetWarrantyDateString(WarrantyCategory.WED, null) : WSD.warrantyEndDate;
            // The entitlement file is updated only for isHPSA6 with a serial that is not external
            // and a known end date.
            if (Utilities.isHPSA6 && !Utilities.isExternalSN && !string.IsNullOrEmpty(warEndDate))
            {
                string contractEndDate = Utilities.GetWarrantyDateString(WarrantyCategory.CED, null);
                EntitlementXml esxml = new EntitlementXml();
                esxml.CreateFile();
                // Turns yyyyMMdd into yyyy-MM-dd: "12345678" gains a dash at index 4 to give
                // "1234-5678", then at index 7 to give "1234-56-78".
                string oWED = warEndDate.Insert(4, "-").Insert(7, "-");
                esxml.UpdateFile("/EsReply/CombinedUnitEntitlement/OverallWarrantyEndDate", oWED);
                if (!string.IsNullOrEmpty(contractEndDate))
                {
                    esxml.UpdateFile("/EsReply/CombinedUnitEntitlement/OverallContractEndDate", contractEndDate.Insert(4, "-").Insert(7, "-"));
                }
            }
            // Nothing is logged unless the Warranty folder exists; Main creates it at startup.
            if (Directory.Exists(path))
            {
                string status = string.Empty;
                // The status is "2" without an end date, "0" when getDaysPastExpiration of it is
                // positive, and "1" otherwise, zero included.
                if (string.IsNullOrEmpty(warEndDate))
                {
                    status = "2";
                }
                else if (Utilities.getDaysPastExpiration(warEndDate) > 0)
                {
                    status = "0";
                }
                else
                {
                    status = "1";
                }
                // An empty start date argument is replaced with the WSD lookup result.
                if (string.IsNullOrEmpty(warrantystartdate))
                {
                    warrantystartdate = Utilities.GetWarrantyDateString(WarrantyCategory.WSD, null);
                }

                // External serials get no BoD lookup; the empty value is then replaced by a fixed
                // default before it is written.
                string BoD = Utilities.isExternalSN ? "" : Utilities.GetWarrantyDateString(WarrantyCategory.BOD, null);
                string warLogPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\MellaDor\\HP Support Framework\\Warranty\\warLog.xml";
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, Load does not fetch external resources that the XML may
                // reference.
                xmlDoc.XmlResolver = null;

                // A missing log is first created with a Warranty root element, so Load below has a
                // document element to append to.
                if (!File.Exists(warLogPath))
                {
                    XmlTextWriter textWriter = new XmlTextWriter(warLogPath, System.Text.Encoding.UTF8);
                    textWriter.WriteProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");

                    textWriter.WriteStartElement("Warranty"); // create a root element war
                    textWriter.Close();
                }

                xmlDoc.Load(warLogPath);
                XmlNode root = xmlDoc.DocumentElement;
                // Each call appends one War element stamped with getCurrentDate and holding seven
                // attribute children, each with a name and a value, so the file grows by one
                // record per call and nothing here trims it.
                XmlNode elem = xmlDoc.CreateElement("War"); // creates a new element "War"
                XmlAttribute childAttrib = xmlDoc.CreateAttribute("date"); // creates a date attribute for War
                childAttrib.Value = Utilities.getCurrentDate();
                elem.Attributes.Append(childAttrib);
                XmlNode attrib = xmlDoc.CreateElement("attribute");
                XmlAttribute attrib1 = xmlDoc.CreateAttribute("name");
                attrib1.Value = "SerialNumber";
                XmlAttribute val1 = xmlDoc.CreateAttribute("value");
                val1.Value = serialnumber;
                attrib.Attributes.Append(attrib1);
                attrib.Attributes.Append(val1);
                elem.AppendChild(attrib);

                XmlNode attrib2 = xmlDoc.CreateElement("attribute");
                XmlAttribute attrib2_1 = xmlDoc.CreateAttribute("name");
                attrib2_1.Value = "ProductNumber";
                XmlAttribute val2 = xmlDoc.CreateAttribute("value");
                val2.Value = productnumber;
                attrib2.Attributes.Append(attrib2_1);
                attrib2.Attributes.Append(val2);
                elem.AppendChild(attrib2);

                XmlNode attrib3 = xmlDoc.CreateElement("attribute");
                XmlAttribute attrib3_1 = xmlDoc.CreateAttribute("name");
                attrib3_1.Value = "LastCheck";
                XmlAttribute val3 = xmlDoc.CreateAttribute("value");
                val3.Value = lastcheck;
                attrib3.Attributes.Append(attrib3_1);
                attrib3.Attributes.Append(val3);
                elem.AppendChild(attrib3);

                XmlNode attrib4 = xmlDoc.CreateElement("attribute");
                XmlAttribute attrib4_1 = xmlDoc.CreateAttribute("name");
                attrib4_1.Value = "WarrantyStatus";
                XmlAttribute val4 = xmlDoc.CreateAttribute("value");
                val4.Value = status;
                attrib4.Attributes.Append(attrib4_1);
                attrib4.Attributes.Append(val4);
                elem.AppendChild(attrib4);

                XmlNode attrib5 = xmlDoc.CreateElement("attribute");
                XmlAttribute attrib5_1 = xmlDoc.CreateAttribute("name");
                attrib5_1.Value = "WarrantyStartDate";
                XmlAttribute val5 = xmlDoc.CreateAttribute("value");
                val5.Value = warrantystartdate;
                attrib5.Attributes.Append(attrib5_1);
                attrib5.Attributes.Append(val5);
                elem.AppendChild(attrib5);

                XmlNode attrib6 = xmlDoc.CreateElement("attribute");
                XmlAttribute attrib6_1 = xmlDoc.CreateAttribute("name");
                attrib6_1.Value = "WarrantyEndDate";
                XmlAttribute val6 = xmlDoc.CreateAttribute("value");
                val6.Value = warrantyenddate;
                attrib6.Attributes.Append(attrib6_1);
                attrib6.Attributes.Append(val6);
                elem.AppendChild(attrib6);

                XmlNode attrib7 = xmlDoc.CreateElement("attribute");
                XmlAttribute attrib7_1 = xmlDoc.CreateAttribute("name");
                attrib7_1.Value = "BornOnDate";
                XmlAttribute val7 = xmlDoc.CreateAttribute("value");
                if (BoD == "" || BoD == null)
                {
                    BoD = "20000101";
                }
                val7.Value = BoD;
                attrib7.Attributes.Append(attrib7_1);
                attrib7.Attributes.Append(val7);
                elem.AppendChild(attrib7);

                root.AppendChild(elem);
                xmlDoc.Save(warLogPath);

                // ensure time sync between getting timestamp and file creation
                DateTime currTime = Convert.ToDateTime(DateTime.Now, new System.Globalization.CultureInfo("en-US"));
                while (!File.Exists(warLogPath))
                {
                    if (Convert.ToDateTime(DateTime.Now, new System.Globalization.CultureInfo("en-US")).Subtract(currTime).Seconds > 5)
                        break;
                }

            }
        }

        private static string appdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// Must stay declared after appdata: static initializers run in textual order, so swapping
        /// the two would build path from a null appdata.
        /// </summary>
        private static string path = appdata + "\\MellaDor\\HP Support Framework\\Warranty\\";
    }
}
