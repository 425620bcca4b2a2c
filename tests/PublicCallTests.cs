/*
 * Calls class WSD's public methods from a separate csharp process through ProgramRun.Call and
 * compares what they print. Each call is a new process, so state between calls is kept only in the
 * registry value WED and in HPCASL.dat under the run's fake home.
 */
using System.IO;
using Xunit;

namespace BRIVAZA.Tests
{
    /// <summary>
    /// Class WSD's public calls, made from another program that loads BRIVAZA.exe.
    /// </summary>
    public class PublicCallTests
    {
        [Fact]
        public void WarrantyStatusFollowsTheEndDate()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // With no WED value the status is 2. A past WED gives 0 and a far-future WED gives
                // 1.
                Assert.Equal("2", run.Call("Console.Write(BRIVAZA.WSD.warrantyStatus());"));
                run.SetValue(ProgramRun.WarrantyKey, "WED", "20200101");
                Assert.Equal("0", run.Call("Console.Write(BRIVAZA.WSD.warrantyStatus());"));
                run.SetValue(ProgramRun.WarrantyKey, "WED", "20991231");
                Assert.Equal("1", run.Call("Console.Write(BRIVAZA.WSD.warrantyStatus());"));
            }
        }

        [Fact]
        public void HPCASLRecordOfTheDeviceIsFound()
        {
            using (ProgramRun run = new ProgramRun())
            {
                Directory.CreateDirectory(run.AppData("Warranty"));
                File.WriteAllText(run.AppData("Warranty/HPCASL.dat"),
                    "ps=1\nSerialNumber=5CD7654321\nProductNumber=ABC12AA\nWarrantyEndDate=20240103\n" +
                    "ps=2\nSerialNumber=5CD1234567\nProductNumber=ABC12AA\nWarrantyEndDate=20260509\n");
                // Both records are in the file. The lookup must pick the second, whose serial
                // matches, so readLog gives 20260509 and not 20240103.
                string lookup = "var w = new BRIVAZA.WSD(\"5CD1234567\", \"ABC12AA\"); Console.Write(w.searchLog() + \" \" + BRIVAZA.WSD.readLog(\"WarrantyEndDate\") + \";\");";

                Assert.Equal("6 20260509;", run.Call(lookup));
                // After resetHPCASL in the same process, searchLog gives -1 and readLog adds
                // nothing to the output.
                Assert.Equal("-1 ;", run.Call("BRIVAZA.WSD.resetHPCASL(); " + lookup));
                File.Delete(run.AppData("Warranty/HPCASL.dat"));
                // Once the file is deleted, readLog returns null.
                Assert.Equal("True", run.Call("Console.Write(BRIVAZA.WSD.readLog(\"WarrantyEndDate\") == null);"));
            }
        }
    }
}
