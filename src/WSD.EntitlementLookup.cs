/*
 * Gathers serial and product pairs, queries an entitlement service for them in batches of ten, and
 * stores the returned dates, message codes and reply XML per serial in the registry and on disk,
 * while keeping biosBoD, regBoD and win8BoD in step. A constructor picks the devices: the
 * machine's own pair, one given pair, or a list of "serial product" strings, and each skips pairs
 * that fail validation or for which esAlreadyAccessed is true. run() then works under a named
 * mutex: it loads and repairs the BoDs, checks opt-in, calls callEntitlementService, which hands
 * each reply to HandleOSReply, and finally fills in a default WSD. Short and full serials are
 * paired through a static map so that both are queried and their replies compared. Most state is
 * static, so values set by one instance or call, such as isExternalSN, lastCheck and the map,
 * carry over to later ones in the process.
 */
using System;
using System.IO;
using System.Xml;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using System.Globalization;
using System.Collections.Generic;
using HP.SupportFramework.Common.Utilities;

namespace BRIVAZA
{
    partial class WSD
    {
        /// <summary>
        /// HandleOSReply writes reply XML files under this folder, one per serial, and the trailing
        /// backslash lets the file name be appended directly.
        /// </summary>
        private static string appdata = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        private static string path = appdata + "\\MellaDor\\HP Support Framework\\Obligations\\";
        /// <summary>
        /// The BoDs are yyyyMMdd strings in which "00000000" marks a missing value that getMinBoD
        /// skips. getAllBoDs loads them, and it must run before isBiosBoDValid, compareBoDs or
        /// getMinBoD read them.
        /// </summary>
        private static string biosBoD;
        private static string regBoD;
        private static string win8BoD;
        /// <summary>
        /// run() reads this at its start, and setRegWSD updates it on every write, so the
        /// default-WSD check at the end of run() sees values written while replies were handled.
        /// </summary>
        private static string regWSD;
        /// <summary>
        /// setRegWSD sets warrantyStartDate and setRegDate("WED") sets warrantyEndDate, for
        /// whichever reply was handled last. Both are passed to Program.writeLog.
        /// </summary>
        public static string warrantyStartDate;
        public static string warrantyEndDate;
        /// <summary>
        /// Set by the code here to "4" when no query was made, "3" when a reply had a valid WSD,
        /// "2" when it did not, and "1" or "0" after a failed query, depending on whether the
        /// network was reported available.
        /// </summary>
        public static string lastCheck;
        /// <summary>
        /// setBiosBoD writes only while this is true. initializeBoD and reset() set it outright,
        /// and resetBODs sets it only when the minimum differs from biosBoD.
        /// </summary>
        private static bool updateBiosBoD = false;
        /// <summary>
        /// initialize() sets this so that run() does not call Utilities.InitializeRegistry a second
        /// time in the same process.
        /// </summary>
        private static bool regInitialized = false;
        /// <summary>
        /// Because the mutex is named, run() calls are serialized across processes that open
        /// "MutexWSD" as well as across threads.
        /// </summary>
        private static Mutex mut = new Mutex(false, "MutexWSD");
        //used to map short SN to full SN
        static SortedList<String, String> ShortSNToFullSN = new SortedList<String, String>();

        //List of product SN #’s and Product Number to query for WSD via Entitlement
        private List<OSInteraction.ProductInfo> products = new List<OSInteraction.ProductInfo>();

        /// <summary>
        /// System information is read only when the serial is not external and is still empty.
        /// Under isHPSA6, productInvalid is written as "1" when either the serial or the product
        /// number is empty, and as "0" otherwise.
        /// </summary>
        public WSD()
        {
            if (!Utilities.isExternalSN && string.IsNullOrEmpty(Utilities.PCSerialNumber))
            {
                Utilities.getSysInformation();
            }
            if (Utilities.isHPSA6)
            {
                if (string.IsNullOrEmpty(Utilities.PCSerialNumber) || string.IsNullOrEmpty(Utilities.PCProductNumber))
                {
                    Utilities.writeHPSF_Registry("productInvalid", "1", "");
                }
                else
                {
                    Utilities.writeHPSF_Registry("productInvalid", "0", "");
                }
            }

            string countryCode = Utilities.GetCountryBySN();
            bool validSNAndPN = Validation.IsValidSN(Utilities.PCSerialNumber) && Validation.IsValidPN(Utilities.PCProductNumber);
            // The validity result is kept in a variable so the else branch can tell a validation
            // failure, logged with code 630, from a device that esAlreadyAccessed reports. That
            // second case gets a plain log entry and nothing is queued.
            if (!esAlreadyAccessed() && validSNAndPN)
            {
                products.Add(new OSInteraction.ProductInfo(Utilities.PCSerialNumber, Utilities.PCProductNumber, countryCode));
            }
            else
            {
                if (!validSNAndPN)
                {
                    IISLog.PostIISLog(Utilities.PCSerialNumber, Utilities.PCProductNumber, countryCode, "630", "LocalFieldValidationError");
                }
                else
                {
                    IISLog.PostIISLog(Utilities.PCSerialNumber, Utilities.PCProductNumber, countryCode);
                }
            }

            if (DebugLog.IsDebug)
            {
                HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage(Utilities.PCSerialNumber + " " + Utilities.PCProductNumber + " " + countryCode + " " + Utilities.getUser());
            }
        }

        /// <summary>
        /// Queues one externally given pair. isExternalSN is static, so run() then skips the
        /// registry initialization, BoD and default WSD steps.
        /// </summary>
        public WSD(string serialNum, string productNum)
        {
            Utilities.isExternalSN = true;
            testSN = serialNum;
            // '#' is stripped from the product number before it is used as the test PN and also as
            // the working product number. The product number queued below keeps it.
            testPN = productNum.Replace("#", "");
            productNumber = testPN;
            serialNumber = serialNum;
            string countryCode = Utilities.GetCountryBySN(serialNum);
            // The unmodified productNum is validated and queued here, so a value containing '#' is
            // checked with the '#' in place.
            if (Validation.IsValidSN(serialNum) && Validation.IsValidPN(productNum))
            {
                if (!esAlreadyAccessed(serialNum))
                {
                    products.Add(new OSInteraction.ProductInfo(serialNum, productNum, countryCode));

                    //get the corresponding full SN if available and also add it to the product list
                    FullSNUtil fullSNUtil = new FullSNUtil(serialNum);
                    string fullSN;
                    // When FullSNUtil yields a full serial and SetUseFullSerial(false, true)
                    // returns true, the full serial is queued with the same product and country.
                    // Both serials can then be queried and their replies compared in
                    // callEntitlementService.
                    if (fullSNUtil.UseFullSN(out fullSN))
                    {
                        if (fullSNUtil.SetUseFullSerial(false, true))
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("Add full SN to product list: " + fullSN);
                            }

                            products.Add(new OSInteraction.ProductInfo(fullSN, productNum, countryCode));
                            // Add throws ArgumentException if this short serial is already a key,
                            // for example from an earlier instance in the same process, because
                            // the map is static. The list constructor uses the indexer instead and
                            // overwrites.
                            ShortSNToFullSN.Add(serialNum, fullSN);
                        }
                    }
                }
                else
                {
                    // For an already accessed serial nothing is queued, and only a log entry
                    // without a message code is posted.
                    IISLog.PostIISLog(serialNum, productNum, countryCode);
                }

                if (DebugLog.IsDebug)
                {
                    HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage(serialNum + " " + productNum + " " + countryCode + " " + Utilities.getUser());
                }
            }
            else
            {
                IISLog.PostIISLog(serialNum, productNum, countryCode, "630", "LocalFieldValidationError");
            }
        }

        /// <summary>
        /// Queues a list of "serial product" strings split on single spaces. Entries with fewer
        /// than two parts are skipped without logging, and any parts after the second are ignored.
        /// More than ten entries switch IISLog off through its static DisableIISLog flag.
        /// </summary>
        public WSD(ArrayList testSNs)
        {
            Utilities.isExternalSN = true;
            testSerialNumbers = testSNs;
            if (testSNs.Count > 10)
            {
                BRIVAZA.IISLog.DisableIISLog = true; //to avoid sanity test fail for > 10 SN tests
            }
            for (int i = 0; i < testSNs.Count; i++)
            {               
                string[] parts = ((string)testSNs[i]).Split(' ');
                if (parts != null && parts.Length > 1)
                {
                    string serial = parts[0];
                    string product = parts[1];

                    // The five "_root" characters are cut off, so "ABC123_root" becomes "ABC123".
                    // That serial also becomes Utilities.PCSerialNumber, which the failure log
                    // entries in callEntitlementService use.
                    if (serial.EndsWith("_root"))
                    {
                        serial = serial.Substring(0, serial.Length - 5);
                        Utilities.PCSerialNumber = serial;
                    }
                    string countryCode = Utilities.GetCountryBySN(serial);

                    if (Validation.IsValidSN(serial) && Validation.IsValidPN(product))
                    {
                        if (DebugLog.IsDebug)
                        {
                            HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage(serial + " " + product + " " + countryCode + " " + Utilities.getUser());
                        }
                        if (!esAlreadyAccessed(serial))
                        {
                          // Skips an exact serial-and-product pair that an earlier entry already
                          // queued. The same serial with a different product is still queued.
                          bool exists = false;
                          foreach (OSInteraction.ProductInfo p in products)
                          {
                              if (p.SerialNumber.Equals(serial) && p.ProductNumber.Equals(product))
                              {
                                  exists = true; break;
                              }
                          }
                          if (!exists)
                          {
                              products.Add(new OSInteraction.ProductInfo(serial, product, countryCode));
                              //get the corresponding full SN if available and also add it to the product list
                              FullSNUtil fullSNUtil = new FullSNUtil(serial);
                              string fullSN;
                              if (fullSNUtil.UseFullSN(out fullSN))
                              {
                                  //if # device is input, usefullsn = 1 & fullserialnumber = 123XXXXXXXXX than also add full SN to the product list an this used to make sure customer receive correct WSD.
                                  if (fullSNUtil.SetUseFullSerial(false, true))
                                  {
                                      if (DebugLog.IsDebug)
                                      {
                                          DebugLog.LogDebugMessage("Add full SN to product list: " + fullSN);
                                      }

                                      products.Add(new OSInteraction.ProductInfo(fullSN, product, countryCode));
                                      // Assigning through the indexer overwrites an earlier
                                      // mapping for the same short serial instead of throwing.
                                      ShortSNToFullSN[serial] = fullSN;
                                  }
                              }
                          }
                        }
                        else
                        {
                            IISLog.PostIISLog(serial, product, countryCode);
                        }
                    }
                    else
                    {
                        IISLog.PostIISLog(serial, product, countryCode, "630", "LocalFieldValidationError");
                    }
                }
            }
        }

        /// <summary>
        /// Order matters here. The registry is initialized and the BoDs loaded before their
        /// validity is checked, regWSD is read before the query so replies can overwrite it, and
        /// the BoDs are compared only after the query. Any exception is logged and swallowed.
        /// </summary>
        public void run()
        {

            try
            {
                mut.WaitOne();
                if (DebugLog.IsDebug)
                {
                    HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Process: " + Process.GetCurrentProcess().Id.ToString() + " has entered the mutex.");
                    HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Devices count ready for query: " + products.Count);
                }  

                // regInitialized is set only by initialize(), so this covers instances that never
                // called it.
                if (!Utilities.isExternalSN && !regInitialized)
                {
                    Utilities.InitializeRegistry();
                }

                if (!Utilities.isExternalSN)
                {
                    getAllBoDs();
                }
                //get last WSD from registry
                regWSD = Utilities.getRegWSD();


                if (!Utilities.isExternalSN)
                {
                    // A biosBoD that Utilities.isValidDate rejects is replaced, in both the
                    // registry and the CASL date, by the earliest of today, win8BoD and regBoD.
                    if (!isBiosBoDValid())
                    {
                        //This shouldn't happen since the BIOS BOD is calculated at startup, however, just in case it does, we need to set all BODs to the current date.
                        if (DebugLog.IsDebug)
                        {
                            HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Bios BOD is invalid: should initialize BODs.");
                        }
                        initializeBoD();
                    }
                    else
                    {
                        if (DebugLog.IsDebug)
                        {
                            HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Bios BOD is valid.");
                        }
                    }
                }              
                // The opt-in check runs on every call. A one-time opt-in is consumed here even
                // when the product list is empty and no query follows.
                bool optin = canSendInfo();
                
                bool esResult = true;

                bool bQueried = false;
                if (DebugLog.IsDebug)
                {
                    HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("optin = " + optin );
                }
                if (optin)
                {
                    // If every device was invalid or already accessed, the list is empty. bQueried
                    // then stays false and lastCheck becomes "4" below.
                    if (products.Count > 0)
                    {
                      esResult = callEntitlementService();
                      if (DebugLog.IsDebug)
                      {
                          HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("esResult = " + esResult );
                      }
                      bQueried = true;
                    }
                    else
                    {
                        if (DebugLog.IsDebug)
                        {
                            HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Device list is empty, no need to ping OS service" );
                        }
                    }
                }

                // If biosBoD differs from regBoD, or regBoD is later than win8BoD, both regBoD and
                // biosBoD are reset to the earliest of the three.
                if (!Utilities.isExternalSN && !compareBoDs())
                {
                    resetBODs();
                }

                // When a query ran, lastCheck keeps the value left by callEntitlementService or
                // HandleOSReply.
                if (!bQueried)
                {
                    lastCheck = "4";
                }

                //write default WSD if reg value is empty.
                if (!Utilities.isExternalSN)
                {
                    // Null, empty, a single space or "00000000" counts as no WSD. regBoD is then
                    // written as the WSD under the default empty serial.
                    if (regWSD == "" || regWSD == null || regWSD == "00000000" || regWSD == " ")
                    {
                        setRegWSD(regBoD);
                        regWSD = regBoD;
                    }
                }

                // This picks up any value setRegWSD wrote during the query, since setRegWSD also
                // updates regWSD.
                warrantyStartDate = regWSD;
                if (DebugLog.IsDebug) 
                {
                    HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Process: " + Process.GetCurrentProcess().Id.ToString() + " is releasing the mutex.");
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Run: " + e.Message + "\r\n" + e.StackTrace);
                }
            }
            finally
            {   //Let go of the mutex
                // Releasing in finally means an exception thrown after WaitOne does not leave the
                // mutex held by this thread.
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Only when resetFileExists() matches does this force biosBoD to "20000101" and delete the
        /// warranty folder. In every case warrantyStartDate is then copied from the current regWSD
        /// and lastCheck is set to "4".
        /// </summary>
        public void reset()
        {
            try
            {
                if(DebugLog.IsDebug)
                {
                    HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Entered reset method" );
                }
                if (resetFileExists())
                {
                    if(DebugLog.IsDebug)
                    {
                        HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Reset file exists" );
                    }
                    // This must be set first, or setBiosBoD would return without writing.
                    updateBiosBoD = true;
                    setBiosBoD("20000101");
                    Utilities.deleteWarrantyFolder();
                }
                else
                {
                    if(DebugLog.IsDebug)
                    {
                        HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Reset file does not exist" );
                    }
                }

                warrantyStartDate = regWSD;
                lastCheck = "4";
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Reset: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Marks regInitialized so run() does not repeat the registry step.
        /// Utilities.setRegLastCASLDate sits after the try block, so it runs even when one of the
        /// earlier steps throws.
        /// </summary>
        public void initialize()
        {
            try
            {
                Utilities.InitializeRegistry();
                regInitialized = true;
                getAllBoDs();
                if(!isBiosBoDValid())
                {
                    initializeBoD();
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Initialize: " + e.Message);
                }
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Setting LastCASLDate from WSD.initialize()", DebugLog.IndentType.None);
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(lastCASLDate, DebugLog.IndentType.None);
            }
            Utilities.setRegLastCASLDate();
        }

        /// <summary>
        /// Example: biosBoD "20120505", regBoD "20120101" and win8BoD "00000000". The first minimum
        /// is "20120101", and the zero win8BoD is skipped, so both values become "20120101".
        /// Because that differs from biosBoD, the CASL date is rewritten too.
        /// </summary>
        public void resetBODs()
        {
            try
            {
                if (DebugLog.IsDebug)
                {
                HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("resetting BoDs...");
                }
                string minDate = getMinBoD(biosBoD, regBoD);
                minDate = getMinBoD(minDate, win8BoD);
                if (minDate != biosBoD)
                {
                    updateBiosBoD = true;
                }

                setRegBoD(minDate);
                setBiosBoD(minDate);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("ResetBODs: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Returns true only when the checksum Utilities.GetChecksum gives for
        /// warrantyResetTest.txt equals the fixed value. The == comparison is ordinal, so letter
        /// case must match as well.
        /// </summary>
        internal static bool resetFileExists()
        {
            string resetCheckSum = BRIVAZA.Utilities.GetChecksum(@"warrantyResetTest.txt");
            if (resetCheckSum == "9B579C3C1560CF4437BDA329A29BCDCF57167D9D4C3F4DA2CC06B782DB6F163F")
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Valid here means only that Utilities.isValidDate accepts biosBoD.
        /// </summary>
        private bool isBiosBoDValid()
        {
            if (Utilities.isValidDate(biosBoD))
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Today is formatted with the en-US culture, so the result is a Gregorian yyyyMMdd string
        /// whatever the user's culture. getMinBoD skips a "00000000" win8BoD or regBoD, so with
        /// both missing the result is today's date.
        /// </summary>
        private void initializeBoD()
        {
            string todaysDate = DateTime.Now.ToString("yyyyMMdd", new CultureInfo("en-US", true));
            if (DebugLog.IsDebug)
            {
                HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Today's date: " + todaysDate);
            }
            
            string minDate = getMinBoD(todaysDate, win8BoD);
            minDate = getMinBoD(minDate, regBoD);
            if (DebugLog.IsDebug)
            {
                HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("bod after getMin: " + minDate);
            }
            // Set unconditionally so that setBiosBoD writes even when biosBoD already equals the
            // result.
            updateBiosBoD = true;
            setRegBoD(minDate);
            setBiosBoD(minDate);
        }

        /// <summary>
        /// A standing opt-in of "1" returns true. A one-time opt-in of "1" also returns true, but
        /// is first reset to "0" so it allows only one pass. Under isHPSA7 or isHPSA6 the value
        /// goes straight to the current user's Warranty key. If that key cannot be opened or
        /// written, the exception is logged and true is still returned.
        /// </summary>
        private bool canSendInfo()
        {
            if (Utilities.getOptin() == "1")
            {
                return true;
            }
            if (Utilities.getOptinOnce() == "1")
            {
                if (Utilities.isHPSA7 || Utilities.isHPSA6)
                {
                    try
                    {
                        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"software\MellaDor\HPSF\Warranty", true))
                        {
                            key.SetValue("OptinOnce", "0");
                        }
                    }
                    catch (Exception e)
                    {
                        if (DebugLog.IsDebug)
                        {
                            HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Exception in canSendInfo(): " + e.Message);
                        }
                    }
                }
                else
                    Utilities.writeHPSF_Registry("OptinOnce", "0");
                return true;
            }
            return false;

        }

        /// <summary>
        /// True when Utilities.getLastCheck returns 0 for the serial. The machine-serial
        /// constructor relies on the empty default.
        /// </summary>
        private bool esAlreadyAccessed(string sn="")
        {
            return (Utilities.getLastCheck(sn) == 0);
        }

        /// <summary>
        /// A batch with no replies is logged, its code is stored as MsgCodes for its serials, and
        /// the loop moves on. An exception stops all remaining batches. After any failure lastCheck
        /// becomes "1" if the network is reported available and "0" otherwise, and false is
        /// returned.
        /// </summary>
        private bool callEntitlementService()
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            bool qSuccess = true;
            List<OSInteraction.ProductInfo> products10 = null;
            OSInteraction osInteraction = null;
            string elapsedTime = String.Empty;
            try
            {
                osInteraction = new OSInteraction(Utilities.getUser());

                // This is ceiling division: 23 products give (22 / 10) + 1 = 3 batches, and 10
                // give 1. An empty list still gives 1, and that empty batch is skipped below.
                int loopCount = ((products.Count - 1) / 10) + 1; //to make 10 products at a time
                for (int i = 0; i < loopCount; i++)
                {
                    products10 = new List<OSInteraction.ProductInfo>();
                    for (int j = 0; j < 10; j++)
                    {
                        if ((i * 10 + j) == products.Count) //processed all products
                        {
                            break;
                        }

                        if (!products10.Contains(products[i * 10 + j]))
                        {
                            products10.Add(products[i * 10 + j]);
                        }

                        // Example: a short serial at index 9 with its full serial at index 10
                        // gives an eleven-item first batch. The next batch still starts at index
                        // 10, so that entry is sent again there.
                        if (j == 9) //the last product
                        {
                            //if product list has corresponding full SN that inputed in short type, query the full type too
                            if ((i * 10 + j + 1) < products.Count && ShortSNToFullSN.Values.Contains(products[i * 10 + j + 1].SerialNumber))
                            {
                                products10.Add(products[i * 10 + j + 1]);
                            }
                        }
                    }

                    // This happens only for an empty list, because every other batch's first index
                    // is below products.Count.
                    if (products10.Count == 0)
                    {
                        continue;
                    }
                    stopwatch.Restart();
                    List<OSInteraction.OSReply> osReplies = osInteraction.QueryOS(products10);

                    // Each batch is timed on its own.
                    stopwatch.Stop();
                    TimeSpan ts;
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Time taken for OSQuery: " + stopwatch.Elapsed.ToString());
                    }
                    ts = stopwatch.Elapsed;
                    // The elapsed time is truncated to whole seconds, so 2.9 s becomes "2". The
                    // value goes with the log entries for this batch's replies.
                    int seconds = (int)ts.TotalSeconds;
                    elapsedTime = seconds.ToString();

                    if (!String.IsNullOrEmpty(osInteraction.ErrorText) && DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(String.Format("Error text in OSInteraction: " + osInteraction.ErrorText));
                    }
                    // The log entry uses the machine's serial and product after getSysInformation
                    // refreshes them. Its code is 630 when the error text mentions
                    // FieldValidationError and -1 otherwise, and the same code is stored as
                    // MsgCodes for each serial in the batch.
                    if (osReplies == null || osReplies.Count == 0)
                    {
                        if(DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("No OSReply");
                        qSuccess = false;
                        Utilities.getSysInformation();
                        string msgC = "-1";
                        if (osInteraction.ErrorText.Contains("FieldValidationError"))
                            msgC = "630";
                        IISLog.PostIISLog(Utilities.PCSerialNumber, Utilities.PCProductNumber, Utilities.GetCountryBySN(), msgC, osInteraction.ErrorText, elapsedTime);
                        foreach (OSInteraction.ProductInfo productInfo in products10)
                        {
                            Utilities.writeHPSF_Registry("MsgCodes", msgC, productInfo.SerialNumber);
                        }
                        // qSuccess stays false, so the method returns false even if later batches
                        // succeed.
                        continue;
                    }

                    //choose one of short and full SN to hanlde if both of them exist in OS reply
                    Dictionary<String, OSInteraction.OSReply> shortSNOSReplies = new Dictionary<String, OSInteraction.OSReply>();
                    foreach (OSInteraction.OSReply osReply in osReplies)
                    {
                        // Replies for a short SN or its full SN are held back so the two can be
                        // compared below. Every other reply is handled at once. When the same
                        // serial comes back twice in one reply list, the earlier reply is handled
                        // at once and the later one is held back.
                        if (ShortSNToFullSN.Keys.Contains(osReply.SerialNumber) || ShortSNToFullSN.Values.Contains(osReply.SerialNumber))
                        {
                            if (shortSNOSReplies.ContainsKey(osReply.SerialNumber))
                            {
                                HandleOSReply(elapsedTime, shortSNOSReplies[osReply.SerialNumber]);
                            }
                            shortSNOSReplies[osReply.SerialNumber] = osReply;

                            // The reseller carepack is always stored under the short serial. For a
                            // full serial, the map is searched for the short key that points to
                            // it.
                            if (ShortSNToFullSN.Keys.Contains(osReply.SerialNumber))
                            {
                                FullSNUtil tempFullSNUtil = new FullSNUtil(osReply.SerialNumber);
                                tempFullSNUtil.SetResellerCarepack(osReply.ResellerCarepack);
                            }
                            else
                            {
                                foreach (KeyValuePair<string, string> pair in ShortSNToFullSN)
                                {
                                    if (pair.Value == osReply.SerialNumber)
                                    {
                                        FullSNUtil tempFullSNUtil = new FullSNUtil(pair.Key);
                                        tempFullSNUtil.SetResellerCarepack(osReply.ResellerCarepack);
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A serial outside the map is written at once, and its reseller
                            // carepack is stored under its own serial.
                            HandleOSReply(elapsedTime, osReply);
                            FullSNUtil fullSNUtil = new FullSNUtil(osReply.SerialNumber);
                            fullSNUtil.SetResellerCarepack(osReply.ResellerCarepack);
                        }
                    }

                    // This loops over every mapping, not just this batch's, but acts only where
                    // shortSNOSReplies holds a reply. A pair whose replies arrive in different
                    // batches is handled one side at a time by the else branch.
                    foreach (KeyValuePair<string, string> pair in ShortSNToFullSN)
                    {
                        if (shortSNOSReplies.ContainsKey(pair.Key) && shortSNOSReplies.ContainsKey(pair.Value))
                        {
                            OSInteraction.OSReply shortSNOSReply = shortSNOSReplies[pair.Key];
                            OSInteraction.OSReply fullSNOSReply = shortSNOSReplies[pair.Value];
                            FullSNUtil fullSNUtil = new FullSNUtil(pair.Key);
                            // SelectFirst compares the full reply (first argument) with the short
                            // one using message codes and end dates. Both replies are still
                            // written, with the chosen one first, so the other one's values are
                            // what remain in lastCheck and, when it sets them, warrantyStartDate
                            // and warrantyEndDate. SetUseFullSerial gets true as its first
                            // argument only when the full serial was chosen.
                            if (WarrantyData.SelectFirst(new WarrantyData {MsgCodes = fullSNOSReply.MessageCodesCSV, WarrantyEndDate = fullSNOSReply.WED, ContractEndDate = fullSNOSReply.HED }, 
                                                     new WarrantyData {MsgCodes = shortSNOSReply.MessageCodesCSV, WarrantyEndDate = shortSNOSReply.WED, ContractEndDate = shortSNOSReply.HED} ))
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("Select full SN: " + pair.Value);
                                }
                                HandleOSReply(elapsedTime, fullSNOSReply);
                                HandleOSReply(elapsedTime, shortSNOSReply);
                                fullSNUtil.SetUseFullSerial(true, false);
                            }
                            else
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("Select short SN: " + pair.Key);
                                }
                                HandleOSReply(elapsedTime, shortSNOSReply);
                                HandleOSReply(elapsedTime, fullSNOSReply);
                                fullSNUtil.SetUseFullSerial(false, false);
                            }
                        }
                        else
                        {
                            if (shortSNOSReplies.ContainsKey(pair.Key))
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("Only short SN exist in OS reply: " + pair.Key);
                                }
                                HandleOSReply(elapsedTime, shortSNOSReplies[pair.Key]);
                            }
                            else if (shortSNOSReplies.ContainsKey(pair.Value))
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("Only full SN exist in OS reply: " + pair.Value);
                                }
                                HandleOSReply(elapsedTime, shortSNOSReplies[pair.Value]);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in performOSQuery(): " + e.Message);
                }
                // An exception abandons the remaining batches. It is logged against the machine's
                // serial with an empty message code and the last batch's elapsed time.
                qSuccess = false;
                Utilities.getSysInformation();
                IISLog.PostIISLog(Utilities.PCSerialNumber, Utilities.PCProductNumber, Utilities.GetCountryBySN(), "", e.Message, elapsedTime);
            }

            if (!qSuccess)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Fail to perform OS query");
                }
                
                //detect internet connection failure here
                 try
                {
                    // IsNetworkAvailable is called by reflection through DynamicInvoke, and a
                    // failed call counts as no network.
                    if ((bool)HP.SupportFramework.Common.Utilities.DynamicInvoke.Invoke("HP.SupportFramework.Common", "HP.SupportFramework.Common.AppProperties.SharedCommon", "IsNetworkAvailable", null, null, true))
                    {
                        lastCheck = "1";
                    }
                    else
                    {
                        lastCheck = "0";
                    }
                }
                catch
                {
                    lastCheck = "0";
                }                
                // The static warrantyStartDate and warrantyEndDate are logged as they stand, and
                // may come from replies handled before the failure.
                Program.writeLog(Utilities.PCSerialNumber, Utilities.PCProductNumber, lastCheck, warrantyStartDate, warrantyEndDate);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The reply XML goes to a file named after the serial under path, and the registry values
        /// go under that serial. MsgCodes, User_Check_Date, Program.writeLog and the log post
        /// happen for every reply, whether or not its WSD is valid.
        /// </summary>
        private void HandleOSReply(String elapsedTime, OSInteraction.OSReply osReply)
        {
            string serialNumber = osReply.SerialNumber;
            string productNumber = osReply.ProductNumber;

            if (!String.IsNullOrEmpty(osReply.ErrorText) && DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(String.Format("Error text for device {0}: {1}",serialNumber,osReply.ErrorText));
            }

            XmlDocument responseDoc = new XmlDocument();
            responseDoc.LoadXml(osReply.OSReplyXml.OuterXml);

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Write reg keys for device: " + serialNumber);
            }

            string esWSD = string.Empty;
            // A WSD equal to DateTime.MinValue counts as missing, so esWSD stays empty and
            // Utilities.isValidDate decides on that empty string.
            if(osReply.WSD!=DateTime.MinValue)
            {
                esWSD = osReply.WSD.ToString("yyyyMMdd", new CultureInfo("en-US", true));
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("esWSD = " + esWSD);
            }


            // The folder is created on first use, and Save replaces any earlier file for the same
            // serial.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            responseDoc.Save(path + serialNumber + ".xml");

            // A valid WSD sets lastCheck to "3", but the dates are written only when the message
            // codes give HasNoError. Otherwise only MsgCodes is stored below.
            if (Utilities.isValidDate(esWSD))
            {
                lastCheck = "3";
                WarrantyData warrData = new WarrantyData();
                warrData.MsgCodes = osReply.MessageCodesCSV;
                if (warrData.HasNoError)
                {
                   Utilities.writeHPSF_Registry("HPEWS_Status", "1",serialNumber);
                   Utilities.writeHPSF_Registry("WSD_Check", Utilities.getCurrentDate(),serialNumber);
                   Utilities.writeHPSF_Registry("WSD_Source", "3",serialNumber);
                   setRegWSD(esWSD,serialNumber);
                   // CED and HED are both written from osReply.HED, and the WED write also updates
                   // warrantyEndDate.
                   setRegDate("CED", osReply.HED, serialNumber);
                   setRegDate("WED", osReply.WED, serialNumber);
                   setRegDate("HSD", osReply.HSD, serialNumber);
                   setRegDate("SSD", osReply.SSD, serialNumber);
                   setRegDate("SED", osReply.SED, serialNumber);
                   setRegDate("HED", osReply.HED, serialNumber);
                   Utilities.writeHPSF_Registry("Countries", osReply.CountriesCSV, serialNumber);
                }
            }
            else
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Invalid WSD: " + esWSD);
                }
                // An invalid WSD leaves the stored WSD and dates as they were and only marks the
                // status and source as "0".
                lastCheck = "2";
                Utilities.writeHPSF_Registry("HPEWS_Status", "0", serialNumber);
                Utilities.writeHPSF_Registry("WSD_Source", "0", serialNumber);
            }
            Utilities.writeHPSF_Registry("MsgCodes", osReply.MessageCodesCSV, serialNumber);

            Program.writeLog(serialNumber, productNumber, lastCheck, warrantyStartDate,warrantyEndDate);

            Utilities.writeHPSF_Registry("User_Check_Date", Utilities.getCurrentDate(), serialNumber);
            IISLog.PostIISLog(serialNumber, productNumber, Utilities.GetCountryBySN(serialNumber), osReply.MessageCodesCSV, osReply.ErrorText, elapsedTime);
        }

        /// <summary>
        /// Writes the date as yyyyMMdd under regName for the serial, or an empty string when it is
        /// DateTime.MinValue. A regName equal to "WED" in any letter case also sets
        /// warrantyEndDate.
        /// </summary>
        public void setRegDate(string regName, DateTime dateTime,string sn="")
        {
            string strDateTime = string.Empty;
            if(dateTime!=DateTime.MinValue)
            {
                strDateTime = dateTime.ToString("yyyyMMdd", new CultureInfo("en-US", true));
            }
            Utilities.writeHPSF_Registry(regName, strDateTime, sn);
            if (string.Compare(regName, "WED", true) == 0)
            {
                warrantyEndDate = strDateTime;
            }
        }

        //overwrite warranty start date
        public void setRegWSD(string date,string sn="")
        {
            // The registry and both static copies are updated together, so run() and later reads
            // of warrantyStartDate see the new value. run() calls this with the default empty sn.
            Utilities.writeHPSF_Registry("WSD", date, sn);
            warrantyStartDate = date;
            regWSD = date;
        }

        /// <summary>
        /// The registry is written only when isExternalSN is false, but regBoD is updated either
        /// way so later comparisons use the new value.
        /// </summary>
        private void setRegBoD(string date)
        {
            if (!Utilities.isExternalSN)
            {
                Utilities.writeHPSF_Registry("Born_On_Date", date, "");
            }
            regBoD = date;
        }

        /// <summary>
        /// Both the CASL date and biosBoD change only while updateBiosBoD is true, and otherwise
        /// the call does nothing. BoD must be a string Utilities.convertToDate accepts.
        /// </summary>
        private void setBiosBoD(string BoD)
        {
            if (updateBiosBoD)
            {
                Utilities.setCASLdate(Utilities.convertToDate(BoD));
                biosBoD = BoD;
            }
        }

        /// <summary>
        /// A missing CASL date is stored as "00000000", which getMinBoD treats as absent.
        /// </summary>
        private void getAllBoDs()
        {
            HPSFDate caslDate = Utilities.getCASLdate();
            if (caslDate == null)
                biosBoD = "00000000";
            else
                biosBoD = caslDate.ToString();

            if(DebugLog.IsDebug)
            {
                HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("biosBoD = " + biosBoD);
            }

            regBoD = Utilities.getRegBoD();
            if(DebugLog.IsDebug)
            {
                HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("RegBoD = " + regBoD);
            }

            win8BoD = Utilities.getWin8BoD();
            if (DebugLog.IsDebug)
            {
                HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Win8BoD = " + win8BoD);
            }
        }

        /// <summary>
        /// True only when biosBoD and regBoD are the same string and regBoD is not after win8BoD. A
        /// "00000000" win8BoD passes because getMinBoD then returns regBoD, while a "00000000"
        /// regBoD against a real win8BoD fails.
        /// </summary>
        private bool compareBoDs()
        {
            if (biosBoD == regBoD && regLessThanWin8())
            {
                return true;
            }
            else
                return false;
        }

        private bool regLessThanWin8()
        {
            if (regBoD == getMinBoD(regBoD,win8BoD))
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Returns the earlier of two dates, reformatted as yyyyMMdd. A "00000000" on one side is
        /// skipped and the other string returned as is, so ("00000000", "20130704") gives
        /// "20130704". When both are "00000000", both go to Utilities.convertToDate. On equal dates
        /// the second is returned.
        /// </summary>
        private string getMinBoD(string date1, string date2)
        {
            if (date1 == "00000000" && date2 != "00000000")
                return date2;
            if (date2 == "00000000" && date1 != "00000000")
                return date1;

            DateTime day1 = Utilities.convertToDate(date1);
            DateTime day2 = Utilities.convertToDate(date2);
            if (DebugLog.IsDebug)
            {
                HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Date1: " + day1.ToString());
                HP.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Date2: " + day2.ToString());
            }       
            if (day1.CompareTo(day2) == -1)
                return day1.ToString("yyyyMMdd", new CultureInfo("en-US", true));
            else
                return day2.ToString("yyyyMMdd", new CultureInfo("en-US", true));
        }
    }
}
