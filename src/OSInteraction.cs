using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using HP.SupportFramework.Common.Utilities;

namespace BRIVAZA
{
    /// <summary>
    /// Asks the entitlement service for the warranty of a list of devices through a signed
    /// AWSUtil.WebPost, and reads one OSReply per device from the GetOSResponse it answers.
    /// </summary>
    internal class OSInteraction
    {
        /// <summary>
        /// The API name of the entitlement query on the gateway.
        /// </summary>
        private const string ApiName = "entitlement";

        /// <summary>
        /// Timeout of one gateway request in milliseconds.
        /// </summary>
        internal const int QueryTimeout = 30000;

        private readonly string user;

        /// <summary>
        /// Creates the query for a client, which goes with every request.
        /// </summary>
        /// <param name="user">The client name, from Utilities.getUser().</param>
        public OSInteraction(string user)
        {
            this.user = user;
            ErrorText = string.Empty;
        }

        /// <summary>
        /// The error of the last query: the WebPost error or the fault texts of the reply; never
        /// null.
        /// </summary>
        public string ErrorText { get; private set; }

        /// <summary>
        /// Queries the service for the products and gives one reply per device it answered for;
        /// an empty list when the query failed.
        /// </summary>
        public List<OSReply> QueryOS(List<ProductInfo> products)
        {
            List<OSReply> replies = new List<OSReply>();
            AWSUtil.Timeout = QueryTimeout;
            string errorMessage;
            string answer = AWSUtil.WebPost(SerializeUtil.Serialize(new { User = user, Products = products }), ApiName, out errorMessage);
            ErrorText = errorMessage ?? string.Empty;
            GetOSResponse response = SerializeUtil.Deserialize<GetOSResponse>(answer);
            if (response == null)
            {
                return replies;
            }
            if (response.FaultItemList != null && response.FaultItemList.Count > 0)
            {
                ErrorText = string.Join("; ", response.FaultItemList.Select(f => f.ReturnCode + ": " + f.StatusText).ToArray());
            }
            if (string.IsNullOrEmpty(response.Response))
            {
                return replies;
            }
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(response.Response);
                foreach (XmlNode device in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                {
                    replies.Add(new OSReply(device));
                }
            }
            catch (Exception e)
            {
                ErrorText = e.Message;
                replies.Clear();
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception reading OS response: " + e.Message);
                }
            }
            return replies;
        }

        /// <summary>
        /// One device to query.
        /// </summary>
        internal class ProductInfo
        {
            public ProductInfo(string serial, string product, string country)
            {
                SerialNumber = serial;
                ProductNumber = product;
                CountryCode = country;
            }

            public string SerialNumber { get; set; }
            public string ProductNumber { get; set; }
            public string CountryCode { get; set; }
        }

        /// <summary>
        /// The service's answer for one device, read from its XML element.
        /// </summary>
        internal class OSReply
        {
            public OSReply(XmlNode device)
            {
                OSReplyXml = device;
                SerialNumber = Text(device, "SerialNumber");
                ProductNumber = Text(device, "ProductNumber");
                ErrorText = Text(device, "ErrorText");
                WSD = Date(device, "WSD");
                WED = Date(device, "WED");
                HSD = Date(device, "HSD");
                HED = Date(device, "HED");
                SSD = Date(device, "SSD");
                SED = Date(device, "SED");
                MessageCodesCSV = Text(device, "MessageCodes");
                CountriesCSV = Text(device, "Countries");
                ResellerCarepack = string.Compare(Text(device, "ResellerCarepack"), "true", true) == 0;
            }

            public string SerialNumber { get; set; }
            public string ProductNumber { get; set; }
            public string ErrorText { get; set; }
            public XmlNode OSReplyXml { get; set; }
            public DateTime WSD { get; set; }
            public DateTime WED { get; set; }
            public DateTime HSD { get; set; }
            public DateTime HED { get; set; }
            public DateTime SSD { get; set; }
            public DateTime SED { get; set; }
            public string MessageCodesCSV { get; set; }
            public string CountriesCSV { get; set; }
            public bool ResellerCarepack { get; set; }

            private static string Text(XmlNode device, string name)
            {
                XmlNode node = device.SelectSingleNode(name);
                return (node == null) ? string.Empty : node.InnerText.Trim();
            }

            /// <summary>
            /// A yyyy-MM-dd date; MinValue when the element is missing or empty.
            /// </summary>
            private static DateTime Date(XmlNode device, string name)
            {
                string text = Text(device, name);
                return (text == string.Empty) ? DateTime.MinValue : DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
        }
    }
}
