using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace BRIVAZA.Tests
{
    /// <summary>
    /// This PC's jobs: the scheduled check, /u, /i and /r, with this PC's WMI data from the
    /// stand-in.
    /// </summary>
    public class ThisPCTests
    {
        private const string Data = "5CD0000001|ABC12AA#ABA|US|2024-03-01|2027-02-28|2024-03-01|2028-02-29|2024-03-01|2025-02-28||US,CA|false\n";
        private const string SetupState = @"Software\Microsoft\Windows\CurrentVersion\Setup\State";
        /// <summary>
        /// When no other date source applies, the program writes the run day; those values are
        /// compared with this yyyyMMdd string.
        /// </summary>
        private static readonly string Today = DateTime.Now.ToString("yyyyMMdd");

        [Fact]
        public void ScheduledCheckLooksThisPCUp()
        {
            using (ProgramRun run = new ProgramRun(Data))
            {
                // Optin=1 lets the scheduled run query the gateway.
                run.SetValue(ProgramRun.WarrantyKey, "Optin", "1");
                Assert.Equal(0, run.Run());

                Assert.Equal("20240301", run.Value(ProgramRun.WarrantyKey, "WSD"));
                Assert.Equal("20270228", run.Value(ProgramRun.WarrantyKey, "WED"));
                Assert.Equal("US,CA", run.Value(ProgramRun.WarrantyKey, "Countries"));
                Assert.Equal(Today, run.Value(ProgramRun.WarrantyKey, "Born_On_Date"));
                Assert.True(File.Exists(run.AppData(@"Obligations/5CD0000001.xml")));
                // LastCheck is expected to be 3 after a successful lookup. Other tests expect 1
                // for a refused query and 4 after /i.
                Assert.Contains("name=\"LastCheck\" value=\"3\"", File.ReadAllText(run.AppData(@"Warranty/warLog.xml")));
                Assert.Single(run.Records());
            }
        }

        [Fact]
        public void ScheduledCheckNeedsSerialAndProductAndOptin()
        {
            // This WMI file has no MS_SystemInformation section and so gives no product number.
            // The run still exits 0 but writes no Born_On_Date and no warLog.xml.
            using (ProgramRun run = new ProgramRun(Data, "[Win32_BIOS]\nSerialNumber=5CD0000001\n"))
            {
                run.SetValue(ProgramRun.WarrantyKey, "Optin", "1");
                Assert.Equal(0, run.Run());
                Assert.Null(run.Value(ProgramRun.WarrantyKey, "Born_On_Date"));
                Assert.False(File.Exists(run.AppData(@"Warranty/warLog.xml")));
            }
            // Without Optin, no entitlement request appears in the log, yet WSD is still seeded
            // with today.
            using (ProgramRun run = new ProgramRun(Data))
            {
                Assert.Equal(0, run.Run());
                Assert.DoesNotContain("/entitlement", run.Log());
                Assert.Equal(Today, run.Value(ProgramRun.WarrantyKey, "WSD"));
            }
        }

        [Fact]
        public void RefusedQueryWithNetworkUpIsLastCheckOne()
        {
            using (ProgramRun run = new ProgramRun(Data))
            {
                run.SetValue(ProgramRun.WarrantyKey, "Optin", "1");
                run.Settings["HPSF_GATEWAY_KEY"] = "wrong-key";
                Assert.Equal(0, run.Run());
                Assert.Contains("name=\"LastCheck\" value=\"1\"", File.ReadAllText(run.AppData(@"Warranty/warLog.xml")));
            }
        }

        /// <summary>
        /// The year is written to the first two bytes of EndTimeStamp, low byte first. The expected
        /// results read this as 15 June of that year. The earlier of that date and the registry
        /// Born_On_Date wins: 20220301 against 20210615 gives 20210615, and 20200301 against
        /// 20210615 gives 20200301. With no opt-in, WSD takes the same date.
        /// </summary>
        [Theory]
        [InlineData("20220301", 2021, "20210615")]
        [InlineData("20200301", 2021, "20200301")]
        public void BornOnDateIsTheEarliestKnown(string registryBoD, int win8Year, string expected)
        {
            using (ProgramRun run = new ProgramRun(Data))
            {
                run.SetValue(ProgramRun.WarrantyKey, "Born_On_Date", registryBoD);
                run.SetValue(@"Software\Microsoft\Windows\CurrentVersion\OOBE\Stats", "EndTimeStamp", new byte[] { (byte)win8Year, (byte)(win8Year >> 8), 6, 0, 2, 0, 15, 0, 0, 0, 0, 0, 0, 0, 0, 0 });
                Assert.Equal(0, run.Run());
                Assert.Equal(expected, run.Value(ProgramRun.WarrantyKey, "Born_On_Date"));
                Assert.Equal(expected, run.Value(ProgramRun.WarrantyKey, "WSD"));
            }
        }

        [Fact]
        public void OptinOnceAllowsOneQuery()
        {
            using (ProgramRun run = new ProgramRun(Data))
            {
                // OptinOnce=1 allows the first /s query and is then set to "0". The second /s run
                // therefore makes no request, and the log holds a single entitlement URL.
                run.SetValue(ProgramRun.WarrantyKey, "OptinOnce", "1");
                Assert.Equal(0, run.Run("/s", "5CD1234567:ABC12AA"));
                Assert.Equal("0", run.Value(ProgramRun.WarrantyKey, "OptinOnce"));
                Assert.Equal(0, run.Run("/s", "5CD7654321:ABC12AA"));
                Assert.Single(Regex.Matches(run.Log(), "request URL=.*/entitlement"));
            }
        }

        [Fact]
        public void UpdateRunsAsTheClientAsked()
        {
            using (ProgramRun run = new ProgramRun(Data))
            {
                run.SetValue(ProgramRun.WarrantyKey, "Optin", "1");
                // The client name given after /u is recorded in upper case. With no name, the
                // record shows HPSF.
                Assert.Equal(0, run.Run("/u", "hpwc"));
                Assert.Equal("20240301", run.Value(ProgramRun.WarrantyKey, "WSD"));
                Assert.Equal(0, run.Run("/u"));

                Assert.Contains("\"User\":\"HPWC\"", run.Records()[0]);
                Assert.Contains("\"User\":\"HPSF\"", run.Records()[1]);
            }
        }

        [Fact]
        public void InstallWaitsForSetupThenSeedsTheDates()
        {
            using (ProgramRun run = new ProgramRun(Data))
            {
                // While the image state is undeployable, /i writes nothing. Once the state is
                // complete, /i seeds Born_On_Date and WSD with today and logs LastCheck 4.
                run.SetValue(SetupState, "ImageState", "IMAGE_STATE_UNDEPLOYABLE");
                Assert.Equal(0, run.Run("/i"));
                Assert.Null(run.Value(ProgramRun.WarrantyKey, "Born_On_Date"));
                Assert.False(File.Exists(run.AppData(@"Warranty/warLog.xml")));

                run.SetValue(SetupState, "ImageState", "IMAGE_STATE_COMPLETE");
                Assert.Equal(0, run.Run("/i"));
                Assert.Equal(Today, run.Value(ProgramRun.WarrantyKey, "Born_On_Date"));
                Assert.Equal(Today, run.Value(ProgramRun.WarrantyKey, "WSD"));
                string log = File.ReadAllText(run.AppData(@"Warranty/warLog.xml"));
                Assert.Contains("name=\"LastCheck\" value=\"4\"", log);
                Assert.Contains("name=\"BornOnDate\" value=\"" + Today + "\"", log);
            }
        }

        [Fact]
        public void ResetNeedsTheResetFile()
        {
            // The reset file lives at the root of the temp folder's drive.
            string resetFile = Path.Combine(Path.GetPathRoot(Path.GetTempPath()), "warrantyResetTest.txt");
            using (ProgramRun run = new ProgramRun(Data))
            {
                run.SetValue(ProgramRun.WarrantyKey, "Born_On_Date", "20220301");
                Assert.Equal(0, run.Run("/r"));
                // With file contents that do not match, the log notes the file but Born_On_Date
                // stays unchanged.
                File.WriteAllText(resetFile, "not the reset file");
                try
                {
                    Assert.Equal(0, run.Run("/r"));
                }
                finally
                {
                    // The file is deleted even if the run throws, so it cannot affect later tests.
                    File.Delete(resetFile);
                }
                Assert.Equal("20220301", run.Value(ProgramRun.WarrantyKey, "Born_On_Date"));
                Assert.Contains("Found reset file", run.Log());
            }
        }
    }
}
