/*
 * Runs the tool's /s and /f jobs end to end through ProgramRun, and each test disposes its own run
 * through using. A test first sets the Optin value when it needs a query and writes any device
 * list. It then calls Run and checks what the run left behind: warranty values under per-device
 * registry keys, the obligation and warranty log files, the debug log and the usage records.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace BRIVAZA.Tests
{
    /// <summary>
    /// The lookup jobs, /s and /f, run as README starts them against the gateway stand-in.
    /// </summary>
    public class LookupTests
    {
        /// <summary>
        /// Each line is
        /// serial|product|country|WSD|WED|HSD|HED|SSD|SED|MessageCodes|Countries|ResellerCarepack,
        /// and GatewayServer.Device copies fields 2 onward into the Device element in that order;
        /// an empty field becomes an empty element, which OSReply reads as DateTime.MinValue. The
        /// last two lines share the 10-character prefix 5CD1111111 and act as the short and full
        /// serials of one device.
        /// </summary>
        private const string Data =
            "5CD1234567|ABC12AA#ABA|US|2023-05-10|2026-05-09|2023-05-10|2026-06-30|2023-05-10|2024-05-09||US,CA|false\n" +
            "5CD7654321|XYZ34BB#ABU|GB|2021-01-04|2024-01-03||||||GB|false\n" +
            "5CD1111111|DEF56CC|DE|2025-06-01|2026-05-31||||||DE|false\n" +
            "5CD1111111ABC|DEF56CC|DE|2025-06-01|2028-05-31||||||DE|false\n";

        /// <summary>
        /// Builds the registry path that holds one device's values, with the serial as a subkey of
        /// ProgramRun.WarrantyKey; for example, "5CD1234567" gives WarrantyKey\5CD1234567.
        /// </summary>
        private static string Device(string sn)
        {
            return ProgramRun.WarrantyKey + "\\" + sn;
        }

        [Fact]
        public void SingleDeviceIsLookedUpOnceADay()
        {
            using (ProgramRun run = new ProgramRun(Data))
            {
                run.SetValue(ProgramRun.WarrantyKey, "Optin", "1");
                Assert.Equal(0, run.Run("/s", "5CD1234567:ABC12AA#ABA"));

                // The gateway sends dates as yyyy-MM-dd and they are kept as yyyyMMdd, so
                // 2023-05-10 becomes 20230510.
                Assert.Equal("20230510", run.Value(Device("5CD1234567"), "WSD"));
                Assert.Equal("20260509", run.Value(Device("5CD1234567"), "WED"));
                // Here CED equals the data's HED field, 2026-06-30, not its WED.
                Assert.Equal("20260630", run.Value(Device("5CD1234567"), "CED"));
                Assert.Equal("US,CA", run.Value(Device("5CD1234567"), "Countries"));
                Assert.Equal("3", run.Value(Device("5CD1234567"), "WSD_Source"));
                // The check date is today's, and the second run on the same day must then skip the
                // query, as the checks after it show.
                Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), run.Value(Device("5CD1234567"), "User_Check_Date"));
                Assert.Contains("<WSD>2023-05-10</WSD>", File.ReadAllText(run.AppData(@"Obligations/5CD1234567.xml")));
                Assert.Contains("value=\"5CD1234567\"", File.ReadAllText(run.AppData(@"Warranty/warLog.xml")));
                Assert.Single(run.Records());

                Assert.Equal(0, run.Run("/s", "5CD1234567:ABC12AA#ABA"));
                // The log shows one entitlement request, yet there are two usage records, so a
                // record is posted even when the lookup is skipped.
                Assert.Single(Regex.Matches(run.Log(), "request URL=.*/entitlement"));
                Assert.Equal(2, run.Records().Length);
            }
        }

        [Fact]
        public void SingleDeviceQueryIsSignedOverWhatItSends()
        {
            // Binding port 0 lets the system pick a free loopback port; the listener is stopped at
            // once so the HttpListener below can take the same port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            using (ProgramRun run = new ProgramRun(Data))
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                NameValueCollection headers = null;
                string path = null, body = null;
                // Keeps the headers, path and body of the first request only, and answers every
                // request with an empty response; GetContext throws once the using block disposes
                // the listener, which ends the loop.
                Thread answer = new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext context = listener.GetContext();
                            if (headers == null)
                            {
                                headers = context.Request.Headers;
                                path = context.Request.Url.AbsolutePath;
                                body = new StreamReader(context.Request.InputStream).ReadToEnd();
                            }
                            context.Response.Close();
                        }
                    }
                    catch (Exception)
                    {
                        // the listener is closed
                    }
                });
                answer.Start();
                run.SetValue(ProgramRun.WarrantyKey, "Optin", "1");
                // Points the program at this listener instead of the gateway, so the request is
                // seen exactly as the program sent it.
                run.Settings["HPSF_GATEWAY_URL"] = url;
                run.Run("/s", "5CD1234567:ABC12AA#ABA");

                // AWS4-HMAC-SHA256 over the path, the headers that SignedHeaders names and the body,
                // as the gateway received them, with the key derived from "AWS4" alone.
                Match auth = Regex.Match(headers["Authorization"], "Credential=/([^,]+), SignedHeaders=([^,]+), Signature=(\\w+)");
                string signed = auth.Groups[2].Value;
                // The canonical request is the method, the path, an empty query line, one
                // "name:value" line per signed header, a blank line, the header list and then the
                // SHA-256 hex of the body. NameValueCollection lookups ignore case, so the
                // lowercase names in SignedHeaders still find the received headers.
                string canonical = "POST\n" + path + "\n\n" + string.Concat(signed.Split(';').Select(h => h + ":" + headers[h] + "\n")) + "\n" + signed + "\n" + Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(body)));
                string toSign = "AWS4-HMAC-SHA256\n" + headers["X-Amz-Date"] + "\n" + auth.Groups[1].Value + "\n" + Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(canonical)));
                byte[] key = Encoding.UTF8.GetBytes("AWS4");
                // The key is chained through HMAC-SHA256 over each '/'-separated part of the scope
                // in order, and each result becomes the key for the next part.
                foreach (string part in auth.Groups[1].Value.Split('/'))
                {
                    key = new HMACSHA256(key).ComputeHash(Encoding.UTF8.GetBytes(part));
                }
                Assert.Equal(auth.Groups[3].Value, Hex(new HMACSHA256(key).ComputeHash(Encoding.UTF8.GetBytes(toSign))));
            }
        }

        /// <summary>
        /// Gives lowercase hex without separators; for example, the bytes 0xAB and 0x01 give
        /// "ab01".
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void SingleDeviceNeedsOptinAndAValidSerial()
        {
            using (ProgramRun run = new ProgramRun(Data))
            {
                // No Optin value is set here. The first call passes a valid pair, the second a
                // 9-character serial and the third a serial without a product, and every run must
                // still exit with 0.
                Assert.Equal(0, run.Run("/s", "5CD1234567:ABC12AA#ABA"));
                Assert.Equal(0, run.Run("/s", "5CD123456:ABC12AA#ABA"));
                Assert.Equal(0, run.Run("/s", "5CD1234567"));

                // None of the three runs may query the entitlement service or store dates.
                Assert.DoesNotContain("/entitlement", run.Log());
                Assert.Null(run.Value(Device("5CD1234567"), "WSD"));
                // The closing quote in 5CD123456" keeps records of 5CD1234567 from matching;
                // exactly one record must be for the short serial, and it must carry code 630.
                Assert.Contains("\"MessageCodes\":\"630\"", Assert.Single(run.Records(), r => r.Contains("5CD123456\"")));
            }
        }

        [Fact]
        public void TestFileLooksEachWellFormedLineUp()
        {
            using (ProgramRun run = new ProgramRun(Data))
            {
                run.SetValue(ProgramRun.WarrantyKey, "Optin", "1");
                // The file has four lines: two known pairs, MALFORMED with no second field, and
                // 5CD9999999, which is not in the data, so the gateway answers it with code 200.
                File.WriteAllText(run.Path("devices.txt"), "5CD1234567 ABC12AA#ABA\n5CD7654321 XYZ34BB#ABU\nMALFORMED\n5CD9999999 ABC12AA\n");
                Assert.Equal(0, run.Run("/f", run.Path("devices.txt")));

                Assert.Equal("20230510", run.Value(Device("5CD1234567"), "WSD"));
                Assert.Equal("20240103", run.Value(Device("5CD7654321"), "WED"));
                // For an unknown serial, the gateway's code is stored as MsgCodes and no dates are
                // written.
                Assert.Equal("200", run.Value(Device("5CD9999999"), "MsgCodes"));
                Assert.Null(run.Value(Device("5CD9999999"), "WSD"));
                // The file has three well-formed lines, and the run leaves three usage records.
                Assert.Equal(3, run.Records().Length);
            }
        }

        [Fact]
        public void TestFileIsQueriedTenAtATimeWithoutUsageLog()
        {
            using (ProgramRun run = new ProgramRun(Data))
            {
                run.SetValue(ProgramRun.WarrantyKey, "Optin", "1");
                // Range(10, 12) yields 10 to 21, which gives twelve 10-character serials from
                // 5CD0000010 to 5CD0000021, none of them in the data.
                File.WriteAllLines(run.Path("devices.txt"), Enumerable.Range(10, 12).Select(i => "5CD00000" + i + " ABC12AA").ToArray());
                Assert.Equal(0, run.Run("/f", run.Path("devices.txt")));

                // Each logged request body is one line starting with {"User"; counting
                // SerialNumber in each line gives the devices per request, here 10 and then 2.
                List<int> batches = Regex.Matches(run.Log(), "request data=\\{\"User\".*").Cast<Match>()
                    .Select(m => Regex.Matches(m.Value, "SerialNumber").Count).ToList();
                Assert.Equal(new[] { 10, 2 }, batches);
                // The last serial, which goes in the second batch, still gets its code 200.
                Assert.Equal("200", run.Value(Device("5CD0000021"), "MsgCodes"));
                // Unlike the three-line file above, this twelve-line run must leave no usage
                // records.
                Assert.Empty(run.Records());
            }
        }

        /// <summary>
        /// The cases fix the order of country sources: the HPSF_COUNTRY setting first, else the
        /// registry Country value, else US.
        /// </summary>
        [Theory]
        [InlineData("DE", null, "DE")]
        [InlineData(null, "FR", "FR")]
        [InlineData(null, null, "US")]
        public void QueryCarriesTheFrameworkCountry(string setting, string registry, string expected)
        {
            using (ProgramRun run = new ProgramRun(Data))
            {
                run.SetValue(ProgramRun.WarrantyKey, "Optin", "1");
                if (setting != null)
                {
                    // HPSF_COUNTRY is the variable that SupportAssistantCommon.HPSFCountry reads;
                    // when it is unset that property throws, and the run must still fall back to
                    // the next source.
                    run.Settings["HPSF_COUNTRY"] = setting;
                }
                if (registry != null)
                {
                    run.SetValue(@"Software\Hewlett-Packard\HPActiveSupport\HPSF", "Country", registry);
                }
                Assert.Equal(0, run.Run("/s", "5CD1111111:DEF56CC"));

                Assert.Contains("\"Products\":[{\"SerialNumber\":\"5CD1111111\",\"ProductNumber\":\"DEF56CC\",\"CountryCode\":\"" + expected + "\"}]", run.Log());
                Assert.DoesNotContain("Could not load type", run.Log());
            }
        }

        [Theory]
        [InlineData("DEF56CC", "5CD1111111ABC", "true")]
        [InlineData("GHI78DD", "5CD1111111", "false")]
        public void ShortSerialIsPairedWithItsFullSerial(string fullProduct, string chosen, string useFullSerial)
        {
            // Only the full serial's product changes. DEF56CC matches the product in devices.txt,
            // but GHI78DD does not, so in the second case the gateway answers the full serial with
            // code 201.
            string data = Data.Replace("5CD1111111ABC|DEF56CC|", "5CD1111111ABC|" + fullProduct + "|");
            using (ProgramRun run = new ProgramRun(data))
            {
                run.SetValue(ProgramRun.WarrantyKey, "Optin", "1");
                // Links the short serial to its 13-character full serial; UseFullSerial is read
                // back later from this same key.
                run.SetValue(@"Software\MellaDor\HPActiveSupport\Devices\5CD1111111", "FullSerialNumber", "5CD1111111ABC");
                File.WriteAllText(run.Path("devices.txt"), "5CD1111111 DEF56CC\n");
                Assert.Equal(0, run.Run("/f", run.Path("devices.txt")));

                // The log names the chosen serial: one longer than 10 characters, such as
                // 5CD1111111ABC, is logged as "full", and 5CD1111111 as "short".
                Assert.Contains("Select " + (chosen.Length > 10 ? "full" : "short") + " SN: " + chosen, run.Log());
                Assert.Equal(useFullSerial, run.Value(@"Software\MellaDor\HPActiveSupport\Devices\5CD1111111", "UseFullSerial"));
                // Both serials are queried, so each gets a MsgCodes value whichever one is chosen.
                Assert.NotNull(run.Value(Device("5CD1111111"), "MsgCodes"));
                Assert.NotNull(run.Value(Device("5CD1111111ABC"), "MsgCodes"));
            }
        }
    }
}
