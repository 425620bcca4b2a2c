/*
 * Computes the warranty start date, end date and BoD, and keeps them in static fields shared by
 * all instances and by Program. readInfoFiles gathers the serial number, product number and BoD
 * from the PC values, configitem.txt and the registry. calculate then settles the BoD from several
 * registry sources, walks forward one day at a time from it asking GetESWarranty or readWSD for a
 * start date, and writes the results to the registry. writeLog picks the end date from lookups,
 * getRegEOL or proposedSD, rewrites lastCheck, and reloads nextCheck and bornOnDate from the
 * registry. readInfo and readLog are static line scanners over configitem.txt and the file at
 * HPCASLpath.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using HP.SupportFramework.Common.Utilities;

namespace BRIVAZA
{
    public partial class WSD
    {
        static WSD()
        {
            // mypath is the same Warranty folder as Program.path, and Main deletes the HPCASLpath
            // and HP_WSD files there at startup.
            appdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            mypath = appdata + "\\MellaDor\\HP Support Framework\\Warranty\\";
            HPCASLpath = appdata + "\\MellaDor\\HP Support Framework\\Warranty\\HPCASL.dat";
            HP_WSD = (mypath + "HP_WSD.dat");
        }

        // interface for the reset thread
        public static void staticRun()
        {
            WSD my = new WSD();
            my.run();
        }

        // used instead of staticRun
        public static void runWarranty()
        {
            WSD my = new WSD();
            my.run();
        }

        // handles warranty calculation and further setup
        private void calculate(bool freshInstall)
        {
            // Relies on readInfoFiles having filled serialNumber, productNumber and bornOnDate;
            // freshInstall only decides whether registry values are written without the days test
            // and how the stored-data path takes the end date.
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("start", DebugLog.IndentType.Increase);
            }
            string boDfromReg = ""; // BOD retreieved from registry

            /*******************************************************
            **
            ** Depending on the stored last check after install
            **	0 = have a warranty end date from Environment API
            ** 1 = our calculated dates is good to go
            ** otherwise we need to lookup the warranty again.
            ***/

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("---------------nextLastCheck = " + nextLastCheck + "--------------------", DebugLog.IndentType.None);
            }

            // nextLastCheck starts as "--", so lastCheck becomes "0" here unless the field was set
            // to "0" beforehand.
            if (nextLastCheck == "0")
            {
                lastCheck = "4";
                // if ES version < 3, even if there is a valid warranty end date, we will retreive it again 
            }
            else
            {
                lastCheck = "0";
            }

            // first get BoD from registry 
            // we don't need to rely on WSLog.xml BoD as registry can be directly updated by ESInterface when
            // there is a new warranty coming from a strength. registry update is faster than writing to WSLog.xml BoD field
            boDfromReg = Utilities.getRegWBoD();
            /*******************************************************
            **
            ** Set the Registry BoD key to the existin ldate.
            ***/
            if (boDfromReg == null || boDfromReg == "00000000" || boDfromReg == "")
            {
                // The BoD falls back in order from getRegWBoD to getRegBoD to the bornOnDate read
                // by readInfoFiles; null, empty and "00000000" all count as unset at each step.
                boDfromReg = Utilities.getRegBoD();
            }
            if (boDfromReg == null || boDfromReg == "00000000" || boDfromReg == "")
            {
                boDfromReg = bornOnDate;
            }

            if ((bornOnDate == null || bornOnDate == "00000000" || bornOnDate == "") && (!string.IsNullOrEmpty(boDfromReg)))
            {
                // if BOD in WSLog.xml is invalid, update it from Reg. If Reg is also corrupted, set BOD to today
                bornOnDate = boDfromReg;
            }
            // When every source was unset, today's date in yyyyMMdd form becomes the BoD.
            if (bornOnDate == null || bornOnDate == "" || bornOnDate == "00000000")
            {
                bornOnDate = DateTime.Now.ToString("yyyyMMdd");
            }

            // On a reset that is not a cold boot the registry BoD becomes today, while bornOnDate
            // takes boDfromReg as it was gathered before this write.
            if (Utilities.shouldReset() && !Utilities.IsColdBoot())
            {
                Utilities.setRegBoD(Utilities.getCurrentDate());
                bornOnDate = boDfromReg;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("setRegBoD(Utilities.getCurrentDate())", DebugLog.IndentType.None);
                }
            }

            // A missing registry BoD is filled from the BOD lookup on a cold boot, and otherwise
            // only when shouldUseCalculation allows it.
            if (Utilities.IsColdBoot() == false &&
                Utilities.IsBoDRegistryMissing() == true &&
                Utilities.shouldUseCalculation())
            {
                Utilities.setRegBoD(Utilities.GetWarrantyDateString(WarrantyCategory.BOD, null));
            }

            if (Utilities.IsColdBoot() == true &&
                Utilities.IsBoDRegistryMissing() == true)
            {
                Utilities.setRegBoD(Utilities.GetWarrantyDateString(WarrantyCategory.BOD, null));
            }

            /*******************************************************
            **
            ** Check to see if are good to go with existin calculated
            ** data. If we are good, we dont need to do anything.
            ***/
            if (lastCheck == "1")
            {
                // Stored-data path: the start date comes from the registry and the end date from
                // the log's WarrantyEndDate, or from the WED lookup unless this is a fresh
                // install, subcontract, isSCCarepack or test run; the values are written back and
                // the method returns without the search below.
                try
                {
                    warrantyStartDate = Utilities.getRegWSD();
                    string wed = readLog("WarrantyEndDate");
                    DateTime date1 = Utilities.convertToDate(wed);
                    if (!freshInstall && !isSubcontract && !isSCCarepack && !isTesting)
                        warrantyEndDate = Utilities.GetWarrantyDateString(WarrantyCategory.WED, null);
                    else
                        warrantyEndDate = date1.ToString("yyyyMMdd");

                    // An empty registry start date gets a fixed default before it is converted.
                    if (warrantyStartDate == null || warrantyStartDate == "")
                        warrantyStartDate = "20000101";
                    DateTime date = Utilities.convertToDate(warrantyStartDate);
                    publishedDate = Utilities.convertToString(date);
                }
                catch (Exception e)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Exception on start date conversion: " + e.Message, DebugLog.IndentType.None);
                    }
                }

                // For isTesting the conversion of writeLog's result sits outside any try, so a
                // failure propagates out of calculate; otherwise a failed conversion leaves
                // nextCheck as writeLog returned it.
                if (isTesting)
                {
                    string tempNextCheck = writeLog();
                    DateTime nextCheckDt = Utilities.convertToDate(tempNextCheck);
                    nextCheck = Utilities.convertToString(nextCheckDt);
                }
                else
                {
                    nextCheck = writeLog();
                    try
                    {
                        DateTime nextCheckDt = Utilities.convertToDate(nextCheck);
                        nextCheck = Utilities.convertToString(nextCheckDt);
                    }
                    catch { }
                }
                // These writes use bornOnDate as writeLog left it, which is the registry BoD it
                // reloaded.
                Utilities.setRegWSD(warrantyStartDate, "");
                Utilities.setRegLastCheck(lastCheck);
                Utilities.setRegBoD(bornOnDate);
                Utilities.setRegWarrantyEndDate(warrantyEndDate);
                dumpInfoFiles();

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("end", DebugLog.IndentType.Reset);
                }
                return;
            }



            /*******************************************************
            **
            ** Calculate the start date and end date
            ***/

            bool setDateToday = false;

            // set start date first
            DateTime lastCheckDate = Utilities.convertToDate(bornOnDate);
            warrantyStartDate = Utilities.convertToString(lastCheckDate);
            // Steps forward from the BoD one day at a time, never past today, looking for a start
            // date. This loop is skipped when the serial fails Validation.IsValidSN.
            while ((lastCheckDate <= DateTime.Today) && (Validation.IsValidSN(serialNumber)))
            {
                 
                string outString = "";
                string returnString = "";
                // When Utilities.is403Error is set no request is made and returnString stays
                // empty, so the day goes straight to readWSD; the range passed names the same day
                // at both ends.
                if (!Utilities.is403Error)
                    returnString = Utilities.GetESWarranty(serialNumber, productNumber, Utilities.convertToString(lastCheckDate) + " - " + Utilities.convertToString(lastCheckDate));

                // "10", null and empty all fall back to readWSD; a null result, "exit" or a date
                // on or after today ends the search with the start date still at the BoD.
                if (returnString == null || returnString == "10" || returnString == "")
                {
                    outString = Utilities.readWSD();
                    if (outString == null)
                    {
                        break;
                    }
                    outString = outString.Trim();
                    if (outString.Length > 1)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage(outString, DebugLog.IndentType.None);
                        }
                    }
                    if (outString.ToLower().Trim() == "exit")
                    {
                        break;
                    }
                    else if (Utilities.convertToDate(outString).CompareTo(DateTime.Today) >= 0)
                    {
                        break;
                    }
                    else
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage(outString, DebugLog.IndentType.None);
                        }
                    }

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("By QS" + outString, DebugLog.IndentType.None);
                    }

                    // A readWSD date equal to the day being checked fixes the start date. Example:
                    // when that day is yesterday, adding one day reaches today, so setDateToday is
                    // set and the start date and BoD become today; for any earlier day the added
                    // day is taken back and the start date stays that day.
                    if (Utilities.convertToDate(outString).CompareTo(lastCheckDate) == 0)
                    {
                        lastCheckDate = lastCheckDate.AddDays(1);
                        if (lastCheckDate.Year == DateTime.Today.Year & lastCheckDate.Month == DateTime.Today.Month & lastCheckDate.Day == DateTime.Today.Day)
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("read setDateToday=true", DebugLog.IndentType.None);
                            }
                            setDateToday = true; // in case the BoD is today, we need to calculate WED at the bottom of the loop
                        }
                        else
                        {
                            lastCheckDate = lastCheckDate.AddDays(-1);
                        }
                        warrantyStartDate = Utilities.convertToString(lastCheckDate);


                        int j = Utilities.getDaysPastExpiration(outString);

                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("WarrantyStartDate= " + warrantyStartDate, DebugLog.IndentType.None);
                        }


                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("Days since last warranty= " + j, DebugLog.IndentType.None);
                        }
                        // The registry start date, lastCheck and BoD are written only when the
                        // absolute getDaysPastExpiration value is below 802 or equals 818, or the
                        // raw value is 1000; the BoD is written again just below in every case.
                        if (Math.Abs(j) < 802 || Math.Abs(j) == 818 || j == 1000)
                        {
                            Utilities.setRegWSD(warrantyStartDate, "");
                            Utilities.setRegLastCheck(lastCheck);
                            Utilities.setRegBoD(bornOnDate);
                        }
                        if (setDateToday)
                            bornOnDate = Utilities.convertToString(DateTime.Today);
                        Utilities.setRegBoD(bornOnDate);
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("setDateToday=" + setDateToday + ", BoD set to " + bornOnDate, DebugLog.IndentType.None);
                        }
                        break;
                    }
                    else // this mean the start date is in the future(feb 29 on 2013, for example) this better be error
                    {
                        warrantyStartDate = Utilities.convertToString(lastCheckDate);
                        Utilities.setRegWSD(warrantyStartDate, "");
                        break;
                    }
                }
                else if (returnString == "404")
                {
                    // lastCheckDate only moves toward today, so if the first 404 passes this test
                    // every later one does too: a BoD more than 730 days before now ends the
                    // search at the first 404, while a newer one makes one GetESWarranty call per
                    // day through today and leaves lastCheckDate one day past today.
                    if ((DateTime.Now - lastCheckDate).TotalDays > 365.0 * 2)
                    {
                        break;
                    }
                    lastCheckDate = lastCheckDate.AddDays(1);
                }
                else if (returnString == "401")
                {
                    break; // exit loop
                }
                else // start date 
                {
                    // Any other answer is taken as the start date itself, and the loop ends after
                    // it.
                    warrantyStartDate = returnString;

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("warrantyStartDate=" + warrantyStartDate, DebugLog.IndentType.None);
                    }

                    DateTime lasCheckDt = Utilities.convertToDate(warrantyStartDate);
                    if (setDateToday) // calculate WED
                    {
                        warrantyEndDate = Utilities.GetWarrantyDateString(WarrantyCategory.WED, null);
                        bornOnDate = Utilities.convertToString(DateTime.Today);
                        warrantyStartDate = Utilities.convertToString(Convert.ToDateTime(DateTime.Now.Date, new System.Globalization.CultureInfo("en-US")));

                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("warrantyEndDate=" + warrantyEndDate, DebugLog.IndentType.None);
                        }
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("bornOnDate=" + bornOnDate, DebugLog.IndentType.None);
                        }
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("warrantyStartDate=" + warrantyStartDate, DebugLog.IndentType.None);
                        }
                    }
                    else  // don't calculate WED just yet
                    {
                        // bornOnDate becomes the returned start date, round-tripped through an
                        // en-US string so the day is unchanged, and the end date is set to the day
                        // after it.
                        bornOnDate = Utilities.convertToString(Convert.ToDateTime(lasCheckDt.ToString(new System.Globalization.CultureInfo("en-US")), new System.Globalization.CultureInfo("en-US")));
                        warrantyEndDate = Utilities.convertToString(lasCheckDt.AddDays(1));

                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("warrantyEndDate=" + warrantyEndDate, DebugLog.IndentType.None);
                        }
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("bornOnDate=" + bornOnDate, DebugLog.IndentType.None);
                        }
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("warrantyStartDate=" + warrantyStartDate, DebugLog.IndentType.None);
                        }
                    }
                    break; // exit loop
                }

            }

            // Reached when the walk passed today, as after an all-404 walk: the start date becomes
            // today, the BoD becomes the day after today held in lastCheckDate, and the end date
            // comes from the WED lookup.
            if ((lastCheckDate > DateTime.Today) && (Validation.IsValidSN(serialNumber))) // Start Date calculated is in the future, so set everthing to today
            {
                warrantyStartDate = Utilities.convertToString(Convert.ToDateTime(DateTime.Now.Date, new System.Globalization.CultureInfo("en-US")));
                bornOnDate = Utilities.convertToString(lastCheckDate);
                warrantyEndDate = Utilities.GetWarrantyDateString(WarrantyCategory.WED, null);

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("warrantyEndDate=" + warrantyEndDate, DebugLog.IndentType.None);
                }
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("bornOnDate=" + bornOnDate, DebugLog.IndentType.None);
                }
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("calculation done", DebugLog.IndentType.None);
                }
            }


            // An invalid serial, which skipped the walk, or a walk that reached today comes here;
            // only when lastCheckDate equals today is the end date looked up again before
            // writeLog.
            if ((!Validation.IsValidSN(serialNumber)) || lastCheckDate >= DateTime.Today)
            {
                if (lastCheckDate == Convert.ToDateTime(DateTime.Today, new System.Globalization.CultureInfo("en-US")))
                    warrantyEndDate = Utilities.GetWarrantyDateString(WarrantyCategory.WED, null);
                DateTime lasCheckDt = Utilities.convertToDate(warrantyStartDate);
                publishedDate = Utilities.convertToString(lasCheckDt);
                nextCheck = writeLog();
            }
            else
            {
                try
                {

                    int j = Utilities.getDaysPastExpiration(warrantyEndDate);
                    // On a fresh install the registry values are always written; otherwise the
                    // same kind of days test applies, with 902 as the limit.
                    if (!freshInstall)
                    {
                        if (Math.Abs(j) < 902 || Math.Abs(j) == 818 || j == 1000)
                        {
                            Utilities.setRegWSD(warrantyStartDate, "");
                            Utilities.setRegLastCheck(lastCheck);
                            Utilities.setRegBoD(bornOnDate);
                        }
                    }
                    else
                    {
                        Utilities.setRegWSD(warrantyStartDate, "");
                        Utilities.setRegLastCheck(lastCheck);
                        Utilities.setRegBoD(bornOnDate);
                    }

                    nextCheck = writeLog();

                }
                catch (Exception e)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("exception: " + e.Message, DebugLog.IndentType.None);
                    }
                    // The exception is logged and then thrown on to calculate's caller.
                    throw e;
                }

            }

            // readLog("") serves only as an existence test: it returns null only when the
            // HPCASLpath file is missing, and then the start date comes from the registry and the
            // end date from the WED lookup.
            string testS = readLog("");
            if (testS == null)
            {
                warrantyStartDate = Utilities.getRegWSD();
                warrantyEndDate = Utilities.GetWarrantyDateString(WarrantyCategory.WED, null);
            }

            if (warrantyStartDate == null || warrantyStartDate == "")
                warrantyStartDate = "20000101";

            Utilities.setRegWSD(warrantyStartDate, "");

            // Round-trips the start date through convertToDate and convertToString, so the copy
            // kept in memory has the format convertToString produces.
            DateTime lastChkDt = Utilities.convertToDate(warrantyStartDate);
            warrantyStartDate = Utilities.convertToString(lastChkDt);

            // With no usable end date, the start date comes from the registry, the end date ends
            // up equal to that same date, and publishedDate becomes today.
            if (warrantyEndDate == null || warrantyEndDate == "19540101" || warrantyEndDate == "")
            {
                warrantyStartDate = Utilities.getRegWSD();
                warrantyEndDate = Utilities.GetWarrantyDateString(WarrantyCategory.WED, null);

                DateTime lasCheckDt = Utilities.convertToDate(warrantyStartDate);
                warrantyEndDate = Utilities.convertToString(lasCheckDt);

                Utilities.setRegWSD(warrantyStartDate, "");
                publishedDate = Utilities.convertToString(Convert.ToDateTime(DateTime.Today, new System.Globalization.CultureInfo("en-US")));
            }

            Utilities.setRegLastCheck(lastCheck);
            Utilities.setRegBoD(bornOnDate);
            Utilities.setRegWarrantyEndDate(warrantyEndDate);

            // When configuration item SN:Subcontract is "true" and the serial is valid, everything
            // from the first # on is cut from productNumber, so "ABC12#XYZ" becomes "ABC12"; a #
            // at index 0 stays in place.
            string foundSN = (string)DynamicInvoke.Invoke("BRIVAZA", "BRIVAZA.Util", "getConfigitem", new object[]{"SN:Subcontract"});
            if ((foundSN.ToLower() == "true") && Validation.IsValidSN(serialNumber))
            {
                if ((productNumber != "" || productNumber != null) && productNumber.IndexOf("#") > 0)
                {
                    productNumber = productNumber.Substring(0, productNumber.IndexOf("#"));
                }
            }

            dumpInfoFiles();

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("end", DebugLog.IndentType.Reset);
            }

        }

        // Reads the serial number, product number and BoD for a warranty status
        private void readInfoFiles()
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("start", DebugLog.IndentType.Increase);
            }

            // A getRegInTimeMaintenance value of "1" switches Utilities.user to influ for the rest
            // of the run.
            if (Utilities.getRegInTimeMaintenance() == "1")
                Utilities.user = "influ";


            serialNumber = Utilities.PCSerialNumber;
            // A missing serial or the text Not Available leaves serialNumber empty and the run
            // continues; Validation.IsValidSN later decides how that serial is treated.
            if (serialNumber == null || serialNumber == "" || serialNumber == "Not Available")
            {
                serialNumber = "";
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("No Serial Number in BIOS", DebugLog.IndentType.None);
                }
            }
            productNumber = Utilities.PCProductNumber;

            if (productNumber == null || productNumber.Trim() == "" || productNumber == "Not Available")
            {
                // we do nothing but log
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("No Product Number in BIOS", DebugLog.IndentType.None);
                }
                productNumber = "";
            }
            else
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("product (before):" + productNumber, DebugLog.IndentType.None);
                }

                // Only a present product number goes through cleanUpProductNumber; the empty case
                // stays empty.
                productNumber = Utilities.cleanUpProductNumber(productNumber);


                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("product (after): " + productNumber, DebugLog.IndentType.None);
                }
            }
            string bod = Utilities.GetWarrantyInfo(WarrantyCategory.BOD, null, null);
            // before B&O work, all avaialble BoD is external strength. Now with B&O work, BoD can be from Win32_Bios (if exists).
            // however, Win32_Bios BoD is not stored in configitem.txt. Win32_Bios BoD is only stored in Registry BoD value. Check Utilities.getBoD()
            if (bod != null && bod != "")
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Reading BoD from configitem.txt", DebugLog.IndentType.None);
                }
                // Only "0", "00010101" and "00000000" reach this reset, since the outer test
                // already excludes null and empty: today is written to configitem.txt and the
                // registry, then read back with readInfo.
                if ((bod == "0") || (bod == "") || (bod == "00010101") || (bod == "00000000") || (bod == null))
                {
                    Utilities.writeInfo("BornOnDate", Utilities.getCurrentDate());
                    Utilities.setRegBoD(Utilities.getCurrentDate());
                    bod = readInfo("BornOnDate");
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Setting BoD to today:" + bod, DebugLog.IndentType.None);
                    }
                }

                bornOnDate = bod;

                // A getRegWOBA value of "1" sets the install flag, sets the run state only when
                // getRegState is "0", records a status through setRegHPCAStatus, sets the flag
                // back to "0" so it is handled once, and sets rebootCaslNeeded.
                if (Utilities.getRegWOBA() == "1") // if wsd is called by WOBA, it is always  install
                {
                    Utilities.setWarrantyInstallFlag();
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("WOBA setting warranty install flag", DebugLog.IndentType.None);
                    }
                    if (Utilities.getRegState() == "0") // this is not set only when the flag is written before CASL
                    {
                        Utilities.setRunState();
                    }
                    Utilities.setRegHPCAStatus("FSCW version 2");
                    Utilities.setRegWOBA("0"); // reset to not-installing-Agent-on-WOBA state
                    rebootCaslNeeded = true;
                }


            }
            else
            {
                // Without a BoD from the lookup, getWin8BoD supplies it; an unset value is
                // replaced with today in configitem.txt and the registry and then read again.
                bornOnDate = Utilities.getWin8BoD();
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Reading BoD from registry: " + bornOnDate, DebugLog.IndentType.None);
                }
                if (bornOnDate == "" || bornOnDate == "00010101" || bornOnDate == "00000000" || bornOnDate == null)
                {
                    Utilities.writeInfo("BornOnDate", Utilities.getCurrentDate());
                    Utilities.setRegBoD(Utilities.getCurrentDate());
                    bornOnDate = Utilities.getWin8BoD();
                }


            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("WSD.readInfoFiles(): " + serialNumber + ", " + productNumber + ", " + bornOnDate, DebugLog.IndentType.None);
            }



            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("end", DebugLog.IndentType.Reset);
            }

        }

        // Reads from configitem.txt file
        public static string readInfo(string searchTerm)
        {
            try
            {
                // Returns null when configitem.txt is missing, "" when no line matches or reading
                // throws, and otherwise the text after the first = on the first line containing
                // searchTerm anywhere, case-sensitively; BornOnDate=12345678 gives 12345678, and a
                // matching line without = comes back whole.
                if (!File.Exists(mypath + "configitem.txt"))
                {
                    return null;
                }
                TextReader tr = new StreamReader(mypath + "configitem.txt");
                string str = "";
                string retString = "";
                while ((str = tr.ReadLine()) != null)
                {
                    if (str.Contains(searchTerm))
                    {
                        retString = str.Substring(str.IndexOf("=") + 1);
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage(str + ": " + searchTerm, DebugLog.IndentType.None);
                        }
                        break;
                    }

                    // The pause flag is tested only on lines before the match, because the
                    // matching line breaks out first; one line holding sn:warrantyinstalled,
                    // ispaused and true in any case sets it, and nothing here clears it.
                    if (str.ToLower().Contains("sn:warrantyinstalled") &&
                        str.ToLower().Contains("ispaused") &&
                        str.ToLower().Contains("true"))
                    {
                        Utilities.IsWarrantyPaused = true;
                    }

                }
                tr.Close();
                return retString;
            }
            catch { }

            return "";
        }

        private void dumpInfoFiles()
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("start", DebugLog.IndentType.Increase);
            }


            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("end", DebugLog.IndentType.Reset);
            }
        }

        /***************************************************
          ** proposedSD() 
          ** If we can calculate warranty through PN,
          ** assume the end strength date is the same as publication date.
          ** So our calculation is:
          ** (publishedDate + BoD) - today
          ** If publishedDate cannot be found, today is used.
          ***************************************************/
        public int proposedSD(int q)
        {
            DateTime temp;
            int difference;
            // The end date is cleared first, and both branches below set it again.
            warrantyEndDate = "";

            // Example with q of 0 and a start date ten days ago: Days truncates toward zero, so
            // difference is -10 and end is now minus 10 plus getDaysPastExpiration(publishedDate)
            // days; when that value is 0 the end date equals the start date.
            temp = Utilities.convertToDate(warrantyStartDate);
            temp = temp.AddYears(q);
            difference = temp.Subtract(DateTime.Now).Days;
            DateTime end = System.DateTime.Now.AddDays((double)(difference + Utilities.getDaysPastExpiration(publishedDate)));

            // An invalid serial gets a fixed end date in place of the computed one.
            if (!Validation.IsValidSN(serialNumber))
                warrantyEndDate = "20300101";
            else
                warrantyEndDate = Utilities.convertToString(end);
            // This fallback runs after the start date was already used above; it tries the log's
            // WarrantyStartDate before the computed date.
            if (warrantyStartDate == null || warrantyStartDate == "")
            {
                warrantyStartDate = readLog("WarrantyStartDate");
                if (warrantyStartDate == null || warrantyStartDate == "")
                    warrantyStartDate = Utilities.convertToString(temp);
            }

            // Returns the day difference, not the end date; the end date is left in
            // warrantyEndDate.
            return difference;
        }

        // Search for a matching entry in log
        public int searchLog()
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Called to search for SN/PN", DebugLog.IndentType.None);
            }

            return Utilities.searchLog();
        }

        // looks for a string in the HPCASL.dat file.
        public static string readLog(string searchTerm)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Reading HPCASL.dat for: " + searchTerm, DebugLog.IndentType.Increase);
            }
            // Returns null when the HPCASLpath file is missing, and for NextCheck also when
            // nothing was found; other terms give "" when nothing matched.
            if (!File.Exists(WSD.HPCASLpath))
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("HPCASL.dat not found, exiting", DebugLog.IndentType.Reset);
                }
                return null;
            }
            bool yesItFound = false;
            TextReader tr = new StreamReader(WSD.HPCASLpath);
            string str = "";
            string retString = "";
            // foundSN and foundPN record that the current record names this PC's serial and
            // product; a line containing ps starts a new record and clears both.
            bool foundSN = false, foundPN = false;
            try
            {
                while ((str = tr.ReadLine()) != null)
                {
                    // yesItFound comes from the previous line, so a term is searched only on lines
                    // after both numbers matched, and only while Utilities.isSNfound is true.
                    if (yesItFound)
                    {
                        // NextCheck takes the whole line right after the match; when getIndex
                        // reports HPCAStatus in it, only its first index - 1 characters are kept.
                        if (searchTerm == "NextCheck")
                        {
                            yesItFound = false; // Reset Found Var.
                            int index = Utilities.getIndex(str, "HPCAStatus");
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("HPCAStatus index=" + index, DebugLog.IndentType.None);
                            }
                            if (index != -1)
                            {
                                retString = str.Substring(0, index - 1);
                            }
                            else
                            {
                                retString = str;
                            }
                            break;
                        }
                        // For other terms, the first later line containing the term gives its text
                        // after the first =; an empty term matches the first such line.
                        if (str.Contains(searchTerm))
                        {
                            retString = str.Substring(str.IndexOf("=") + 1);
                            yesItFound = false; // Reset Found Var.
                            break;
                        }
                    }

                    if (str.Contains("ps"))
                    {
                        foundSN = false;
                        foundPN = false;
                    }
                    if (str.Contains("SerialNumber"))
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("Match serial? str=" + str + "---> " + serialNumber, DebugLog.IndentType.None);
                        }

                        if (str.Contains(serialNumber)) foundSN = true;
                    }
                    if (str.Contains("ProductNumber"))
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("Match product? str=" + str + "---> " + productNumber, DebugLog.IndentType.None);
                        }

                        if (str.Contains(productNumber)) foundPN = true;
                    }
                    if (foundSN && foundPN)
                    {
                        yesItFound = Utilities.isSNfound;
                    }
                    else
                    {
                        yesItFound = false;
                    }
                }

                tr.Close();

            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Excetion from HPCASL.dat=" + ex.Message, DebugLog.IndentType.None);
                }
                // After a read error the reader is closed and the result is whatever retString
                // held, normally empty.
                tr.Close();

            }
            try
            {
                if ((searchTerm == "NextCheck") && retString == "")
                {
                    return null;
                }
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Return value = " + retString, DebugLog.IndentType.Reset);
                }
                return retString;
            }
            catch { }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Return value is empty.", DebugLog.IndentType.Reset);
            }
            return "";
        }

        // returns a string connoting the state of warranty. Used by some apps
        // instead of using log
        static public string warrantyStatus()
        {
            return Utilities.warrantyStatus();
        }

        // Deletes contents of HPCASL.dat
        public static void resetHPCASL()
        {
            try
            {
                // FileMode.Create truncates an existing file or creates an empty one; any error is
                // ignored.
                FileStream file = new FileStream(WSD.HPCASLpath, FileMode.Create);
                StreamWriter writer1 = new StreamWriter(file);
                writer1.Close();
                file.Close();
            }
            catch { }

            return;
        }

        // write entry to HPCASL.dat
        private String writeLog()
        {
            DateTime temp;
            temp = DateTime.Now;
            // publishedDate is set to today before any end-date choice, so the proposedSD call
            // below works from today's value.
            publishedDate = Utilities.convertToString(temp);
            temp = temp.AddDays(Utilities.getDaysPastExpiration(publishedDate));
            // An empty start date, or the fixed value tested here, is replaced with today.
            if (warrantyStartDate == null || warrantyStartDate == "" || warrantyStartDate == "19540101")
            {
                warrantyStartDate = Utilities.convertToString(Convert.ToDateTime(DateTime.Now.Date, new System.Globalization.CultureInfo("en-US")));
            }
            if (!Validation.IsValidSN(serialNumber))
            {
                warrantyEndDate = "20300101";
            }
            else
            {
                // For lastCheck "0" or "4" the end date comes from the WED lookup: user clea takes
                // getRegEOL instead, an empty or "10" result falls to proposedSD(0), and a real
                // end date also resets the start date from the WSD lookup. Any other lastCheck
                // gets a fixed end date.
                if (lastCheck == "0" || lastCheck == "4")
                {
                    warrantyEndDate = Utilities.GetWarrantyDateString(WarrantyCategory.WED, null);

                    if (Utilities.user == "clea")
                    {
                        warrantyEndDate = Utilities.getRegEOL();
                    }
                    else if (warrantyEndDate == null || warrantyEndDate == "10" || warrantyEndDate == "")
                    {
                        proposedSD(0);
                    }
                    else
                    {
                        // we need to recalculate the start date as external strength gives WED only.
                        // calculated date needs to be correct if we want to use fingerprint when external strength
                        // is unavailalbe
                        string wsd = Utilities.GetWarrantyDateString(WarrantyCategory.WSD, null);
                        if (wsd == null || wsd == "")
                        {
                            DateTime wed = Utilities.convertToDate(warrantyEndDate);
                            // The fallback start is exactly 365 days before the end date, so when
                            // a leap day lies between them it lands one day after the same
                            // calendar date a year earlier.
                            int calendarOffset = 365;
                            wed = wed.AddDays(-calendarOffset);
                            warrantyStartDate = Utilities.convertToString(wed);
                        }
                        else
                        {
                            warrantyStartDate = wsd;
                        }


                    }
                }
                else
                {
                    warrantyEndDate = "20300101";
                }

            }

            // lastCheck is rewritten after the end date is chosen: users wsd and clea force "4",
            // otherwise "4" becomes "0" and other values are kept; calculate then stores the
            // result in the registry.
            if (Utilities.user == "wsd")
            {
                lastCheck = "4"; // we treate a WSD startup as new install, but if there is warranty data in external strength
                // we go by rule of >=3 meaning out of warranty and 2 for pending..
            }
            else if (Utilities.user == "clea")
            {
                lastCheck = "4";
            }
            else
            {
                if (lastCheck == "4")
                {
                    lastCheck = "0"; // for new warranty data, we compare it to install state and now set msgrequired to yes
                }
            }

            nextCheck = Utilities.getRegNCCheck();
            // bornOnDate is replaced with the registry BoD, so a BoD worked out by the caller
            // survives only if it was stored with setRegBoD before this call; calculate's later
            // setRegBoD(bornOnDate) writes this reloaded value back.
            bornOnDate = Utilities.getRegBoD();

            return nextCheck;
        }

        /// <summary>
        /// These statics are shared by every WSD instance and by Program, which sets lastCheck and
        /// the date fields directly, so values carry over between calls within one process.
        /// </summary>
        public static bool isSubcontract = false;
        public static string productNumber;  // product number read by BIOS
        public static string serialNumber; // serial number read by BIOS
        public static string publishedDate;
        public static string bornOnDate;  // birth date, same as serial number ship date
        public static string StarterKitCode;
        public static string nextCheck;

        internal static string mypath;
        public static string HPCASLpath;
        public static string HP_WSD;

        /* HPCA warranty data directory */
        public static string warrantyDatPath = null;

        /// <summary>
        /// The "--" default is not "0", so calculate starts with lastCheck "0" unless this field is
        /// changed first.
        /// </summary>
        public static string nextLastCheck = "--";
        /// <summary>
        /// Set by readInfoFiles when it handles the getRegWOBA flag.
        /// </summary>
        public static bool rebootCaslNeeded = false;
        public static string lastCASLDate;

        public static ArrayList testSerialNumbers;

        public static bool isSCCarepack = false;
        public static bool resellerCarepack = false;

        public static bool readFromConfigItem = true;
        public static bool isTesting = false;

        public static string testPN = null;
        public static string testSN = null;
    }
}
