using System;
using System.Collections.Generic;
using Xunit;

namespace BRIVAZA.Tests
{
    /// <summary>
    /// OSInteraction's reading of the gateway's replies and faults, in this process.
    /// </summary>
    public class OSInteractionTests
    {
        [Fact]
        public void RepliesAndFaultsAreRead()
        {
            // As the asserts below read this line, its '|' fields give the start and end dates, an
            // empty field that becomes DateTime.MinValue, message codes "301,500", countries
            // "US,CA" and the reseller flag.
            using (ProgramRun run = new ProgramRun("5CD1234567|ABC12AA|US|2023-05-10|2026-05-09|||||301,500|US,CA|true\n"))
            {
                Environment.SetEnvironmentVariable("HPSF_GATEWAY_URL", run.GatewayUrl);
                Environment.SetEnvironmentVariable("HPSF_GATEWAY_KEY", "test-key");
                OSInteraction os = new OSInteraction("HPSF");

                // The first product carries a "#ABA" suffix and is still expected to match the
                // line for "ABC12AA". The second serial has no line but still gets a reply.
                List<OSInteraction.OSReply> replies = os.QueryOS(new List<OSInteraction.ProductInfo>
                {
                    new OSInteraction.ProductInfo("5CD1234567", "ABC12AA#ABA", "US"),
                    new OSInteraction.ProductInfo("5CD0000000", "ABC12AA", "US")
                });
                Assert.Equal("", os.ErrorText);
                Assert.Equal(2, replies.Count);
                Assert.Equal(new DateTime(2023, 5, 10), replies[0].WSD);
                Assert.Equal(new DateTime(2026, 5, 9), replies[0].WED);
                Assert.Equal(DateTime.MinValue, replies[0].HSD);
                Assert.Equal("301,500", replies[0].MessageCodesCSV);
                Assert.Equal("US,CA", replies[0].CountriesCSV);
                Assert.True(replies[0].ResellerCarepack);
                Assert.Equal("Device", replies[0].OSReplyXml.Name);
                Assert.Equal("5CD0000000", replies[1].SerialNumber);
                // A serial with no entitlement comes back with code "200" and no dates.
                Assert.Equal("200", replies[1].MessageCodesCSV);
                Assert.Equal(DateTime.MinValue, replies[1].WSD);

                // A comma in the serial yields no replies and a FieldValidationError in ErrorText.
                replies = os.QueryOS(new List<OSInteraction.ProductInfo> { new OSInteraction.ProductInfo("5CD,234567", "ABC12AA", "US") });
                Assert.Empty(replies);
                Assert.Contains("FieldValidationError", os.ErrorText);

                Environment.SetEnvironmentVariable("HPSF_GATEWAY_KEY", "another-key");
                replies = os.QueryOS(new List<OSInteraction.ProductInfo> { new OSInteraction.ProductInfo("5CD1234567", "ABC12AA", "US") });
                Assert.Empty(replies);
                Assert.Contains("ProtocolError", os.ErrorText);
            }
        }
    }
}
