using System;
using System.IO;
using System.Management;
using System.Globalization;
using HP.SupportFramework.Common.Utilities;


namespace BRIVAZA
{
    /// <summary>
    /// Date stored in PID.txt to control updates.  File must be read as latin1 to servce properly.
    /// </summary>
    internal class HPSFDate
    {
        #region Properties and Fields

        string fileLocation;
        DateTime dateValue;
        bool isReg = false;
        private bool ASLInstalled = true;

        /// <summary>
        /// A fixed en-US calendar, so dates are parsed and built the same way whatever the user's
        /// culture is.
        /// </summary>
        private static DateTimeFormatInfo normDate = new CultureInfo("en-US").DateTimeFormat;
        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new HPSFDate
        /// </summary>
        public HPSFDate()
        {
        }

        /// <summary>
        /// Creates new HPSFDate with a date
        /// </summary>
        /// <param name="date"></param>
        public HPSFDate(DateTime date)
        {
            // The time part is dropped, so compare() only matches on the calendar date.
            dateValue = new DateTime(date.Year, date.Month, date.Day, normDate.Calendar);
        }

        /// <summary>
        /// Creates new HPSFDate with a file location
        /// </summary>
        /// <param name="path"></param>
        public HPSFDate(String path)
        {
            fileLocation = path;
        }

        /// <summary>
        /// Creates new HPSFDate with is a registry entry
        /// </summary>
        /// <param name="isRegEntry"></param>
        public HPSFDate(bool isRegEntry)
        {
            // The argument is ignored; this constructor always marks the instance as a registry
            // entry.
            isReg = true;
        }

        /// <summary>
        /// Returns the file location
        /// </summary>
        public String FileLocation
        {
            get { return fileLocation; }
            set { fileLocation = value; }
        }

        public bool isRegistryEntry()
        {
            return isReg;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Reads a date from a file.
        /// </summary>
        public void readDate()
        {
            // Paths that contain the mount marker are read through a mount rather than directly;
            // GetDriveLetter creates such paths for volumes that have no letter.
            if (fileLocation.Contains("_mountBRIVAZA\\"))
            {
                try 
                {
                    // If the check fails, it is treated as not installed, so the local MountDrives
                    // path is used.
                    ASLInstalled = Utilities.isASLInstalled();
                }
                catch
                {
                    ASLInstalled = false;
                }
                
                if (ASLInstalled)
                {
                    readDateASLInstalled();
                    return;
                }
                else
                {
                    MountDrives mountTest = new MountDrives(extractMountFolder(fileLocation));
                    string smartMountText = mountTest.ReadFile(); 
                    setDate(smartMountText);
                    return;
                }
            }
            // A missing file leaves dateValue unchanged, which is default(DateTime) for a new
            // instance, so isValid() then returns false.
            if (File.Exists(fileLocation))
            {
                StreamReader reader = null;
                try
                {
                    // This reads in the system ANSI code page, which the class summary says is
                    // needed for these files.
                    reader = new StreamReader(fileLocation, System.Text.Encoding.Default);
                    String date = reader.ReadToEnd();
                    setDate(date);
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                }
            }
        }

        private void readDateASLInstalled()
        {
            try
            {
                // This passes the volume label part of the mount path to the service manager's
                // readMount.
                object[] parms = new object[] { extractMountFolder(fileLocation) };
                var date = DynamicInvoke.Invoke(Utilities.HPSupportFrameworkServiceManagerDll, Utilities.ServiceInterfaceClass, "readMount", parms, Utilities.ServiceInstance, true, false).ToString();
                setDate(date);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in readDateASLInstalled: " + e.Message);
                }
            }
        }

       /// <summary>
        /// Tells whether the drive holding the date file can be found.
        /// </summary>
        /// <returns></returns>
        public bool isWritable()
        {
            String label = stripLabel();
            // A label that already has a drive colon, such as "C:", counts as writable without a
            // WMI lookup.
            if (!label.Contains(":"))
            {
                // This has a side effect: GetDriveLetter may rewrite fileLocation to use the drive
                // letter or a mount path.
                label = GetDriveLetter(label);
            }
            else
            {
                return true;
            }
            if (label.Equals(""))
            {
                return false;
            }
            return true;
        }
        

        /// <summary>
        /// Sets the date by converting text to a date object
        /// </summary>
        /// <param name="text"></param>
        internal void setDate(String text)
        {
            try
            {
                if (isValidDate(text))
                {
                    // Expects yyyyMMdd. For example, "20190315" gives 2019-03-15.
                    int year = Convert.ToInt32(text.Substring(0, 4));
                    int month = Convert.ToInt32(text.Substring(4, 2));
                    int day = Convert.ToInt32(text.Substring(6, 2));
                    dateValue = new DateTime(year, month, day, normDate.Calendar);
                }
                else
                {
                    // Invalid or rejected text resets the date to DateTime.MinValue, which
                    // isValid() reports as invalid.
                    dateValue = new DateTime();
                }
            }
            catch
            {
                dateValue = new DateTime();
            }
        }

        /// <summary>
        /// Validates a string is a valid date, no more than eight numbers. Returns true if good.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public bool isValidDate(String text)
        {
            try
            {
                if (text.Length != 8)
                {
                    return false;
                }
                int year = Convert.ToInt32(text.Substring(0, 4));
                int month = Convert.ToInt32(text.Substring(4, 2));
                int day = Convert.ToInt32(text.Substring(6, 2));
                DateTime dat = new DateTime(year, month, day, normDate.Calendar);
                // A date after the current moment is rejected, so a date in the future can never
                // be stored through setDate.
                if (dat.CompareTo(Convert.ToDateTime(DateTime.Now, new CultureInfo("en-US"))) == 1)
                {
                    return false;
                }
                else if (dat.Year < 2000 || (dat.Year == 2000 && dat.Month == 1 && dat.Day == 1))
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// gets the date
        /// </summary>
        /// <returns></returns>
        public DateTime getDate()
        {
            return dateValue;
        }

        /// <summary>
        /// Converts the date to a string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return dateValue.ToString("yyyyMMdd", new CultureInfo("en-US"));
        }

        /// <summary>
        /// tells if the date is valid
        /// </summary>
        /// <returns></returns>
        public bool isValid()
        {
            if (dateValue.CompareTo(new DateTime(1, 1, 1, normDate.Calendar)) == 0 || dateValue.CompareTo( new DateTime(2000, 1, 1, normDate.Calendar)) == 0)
            {
                return false;
            }
            return true;

        }

        /// <summary>
        /// Sets up the variables for the file locations from label names
        /// </summary>
        /// <param name="volLabel"></param>
        public String GetDriveLetter(String volLabel)
        {
            string path = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
            ManagementObjectSearcher searcher =
                new ManagementObjectSearcher("Select * from Win32_Volume");

            var collection = searcher.Get();
            PropertyDataCollection properties;
            String Label = null;
            String DriveLetter = null;

            foreach (var queryObj in collection)
            {
                properties = queryObj.Properties;
                Label = properties["Label"].Value == null ? null : properties["Label"].Value.ToString();
                DriveLetter = properties["DriveLetter"].Value == null ? null : properties["DriveLetter"].Value.ToString() + "\\";

                if (Label != null && Label.Equals(volLabel, StringComparison.CurrentCultureIgnoreCase))
                {
                    if (DriveLetter != null)
                    {
                        // This replaces the "label\" prefix with the drive letter. For example,
                        // "DATA\x\PID.txt" becomes "E:\x\PID.txt".
                        fileLocation = DriveLetter + fileLocation.Substring(stripLabel().Length + 1, fileLocation.Length - stripLabel().Length - 1);
                    }
                    //try to mount the filesystem
                    else
                    {
                        // A volume with no letter is given a mount folder under the system drive
                        // root, for example "C:\DATA_mountBRIVAZA\"; readDate looks for this
                        // marker.
                        DriveLetter = path + volLabel + "_mountBRIVAZA\\";
                        fileLocation = path + volLabel + "_mountBRIVAZA\\" + fileLocation.Substring(stripLabel().Length + 1, fileLocation.Length - stripLabel().Length - 1); 
                    }
                    return DriveLetter;
                }
            }
            // No volume with a matching label gives "", which isWritable reports as false.
            return "";
        }

        /// <summary>
        /// removes label
        /// </summary>
        /// <returns></returns>
        public String stripLabel()
        {
            // This throws if fileLocation has no backslash, since IndexOf returns -1.
            return fileLocation.Substring(0, fileLocation.IndexOf("\\"));
        }
        #endregion

        #region Static Methods
        /// <summary>
        /// Gets a date from a year and week
        /// </summary>
        /// <param name="year"></param>
        /// <param name="weeks"></param>
        /// <returns></returns>
        public static String weeksToDate(int year, int weeks)
        {
            int days = weeks * 7;

            DateTime date = new DateTime(year, 1, 1, normDate.Calendar);
            date = date.AddDays(Convert.ToDouble(days));
            // This moves to the Friday on or before the date when it is Sat or Sun, and otherwise
            // to the next Friday. For example, a Monday gets 4 days added.
            date = date.AddDays(convertDay(date.DayOfWeek.ToString()));
            return (new HPSFDate(date)).ToString();
        }

        /// <summary>
        /// Converts a day of the week into a int number such that 
        /// the day of the week has friday set as the first day of the week.
        /// </summary>
        /// <param name="dayOfWeek"></param>
        /// <returns></returns>
        private static double convertDay(String dayOfWeek)
        {
            switch (dayOfWeek)
            {
                case "Sunday":
                    return -2;
                case "Saturday":
                    return -1;
                case "Monday":
                    return 4;
                case "Tuesday":
                    return 3;
                case "Wednesday":
                    return 2;
                case "Thursday":
                    return 1;
                case "Friday":
                    return 0;
            }
            return 0;
        }

        #endregion

        /// <summary>
        /// Adds days to the current date
        /// </summary>
        /// <param name="days"></param>
        public void addDays(int days)
        {
            dateValue = dateValue.AddDays(days);
        }

        /// <summary>
        /// Compares two dates
        /// </summary>
        /// <param name="compare"></param>
        /// <returns></returns>
        public bool compare(HPSFDate compare)
        {
            if (compare.getDate().Equals(dateValue))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Extracts the label
        /// On starting an image file, the theory of operation is that a mount point is created in the top folder
        /// path with volume name and mountBRIVAZA, and then the function mounts the appropriate system
        /// to that mount point.  Since it's unknown how many unmounts were done per call, they are all done in
        /// one place, after the operation finishes.  So bits is started with the assumption that mountBRIVAZA is
        /// in the path.
        /// </summary>
        /// <param name="folderName"></param>
        /// <returns></returns>
        private string extractMountFolder(string folderName)
        {
            int bits = 3;
            // This assumes the path starts with a 3-character root such as "C:\" and the marker
            // follows the label. For example, "C:\DATA_mountBRIVAZA\x" gives "DATA".
            return folderName.Substring(bits, folderName.IndexOf("_mountBRIVAZA") - bits);
        }


    }
}
