// Stand-in for the signed web gateway. Listens on 127.0.0.1 and answers the entitlement query
// from an entitlement data file, and appends each usage record to a record file.
// Start: Gateway.exe PORT API_KEY DATA_FILE RECORD_FILE
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace Gateway
{
    /// <summary>
    /// The gateway: POST /entitlement and POST /usagelog, each with the x-api-key it was started
    /// with, else 403.
    /// </summary>
    public class GatewayServer
    {
        private static readonly Regex ServiceSerial = new Regex(@"^[A-Za-z0-9]{10,14}$");
        private static readonly Regex ServiceProduct = new Regex(@"^[A-Za-z0-9]{5,8}(#[A-Za-z0-9]+)?$");
        private readonly HttpListener listener = new HttpListener();
        private readonly string apiKey;
        private readonly string dataFile;
        private readonly string recordFile;

        public GatewayServer(int port, string apiKey, string dataFile, string recordFile)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            this.apiKey = apiKey;
            this.dataFile = dataFile;
            this.recordFile = recordFile;
        }

        public static void Main(string[] args)
        {
            new GatewayServer(int.Parse(args[0]), args[1], args[2], args[3]).Start();
            Console.WriteLine("Gateway listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts answering requests.
        /// </summary>
        public void Start()
        {
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        public void Stop()
        {
            listener.Close();
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return; // stopped
            }
            try
            {
                Answer(context);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                context.Response.StatusCode = 500;
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string path = context.Request.Url.AbsolutePath.Trim('/');
            int status = 200;
            string answer = "";
            if (context.Request.Headers["x-api-key"] != apiKey)
            {
                status = 403;
            }
            else if (context.Request.HttpMethod == "POST" && path == "entitlement")
            {
                answer = Entitlement(body);
            }
            else if (context.Request.HttpMethod == "POST" && path == "usagelog")
            {
                lock (this)
                {
                    File.AppendAllText(recordFile, body + Environment.NewLine);
                }
                answer = "{}";
            }
            else
            {
                status = 404;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Answers a query {User, Products: [{SerialNumber, ProductNumber, CountryCode}]} with a
        /// GetOSResponse: Response holds one Device element per product, or FaultItemList a
        /// FieldValidationError for a serial or product the service rejects.
        /// </summary>
        private string Entitlement(string body)
        {
            JavaScriptSerializer json = new JavaScriptSerializer();
            Dictionary<string, object> query = (Dictionary<string, object>)json.DeserializeObject(body);
            List<Dictionary<string, object>> faults = new List<Dictionary<string, object>>();
            XElement devices = new XElement("Devices");
            foreach (Dictionary<string, object> product in ((object[])query["Products"]).Cast<Dictionary<string, object>>())
            {
                string serial = (string)product["SerialNumber"];
                string productNumber = (string)product["ProductNumber"];
                if (!ServiceSerial.IsMatch(serial) || !ServiceProduct.IsMatch(productNumber))
                {
                    faults.Add(new Dictionary<string, object> { { "ReturnCode", "FieldValidationError" }, { "StatusText", "Invalid serial or product number: " + serial + " " + productNumber } });
                    continue;
                }
                devices.Add(Device(serial, productNumber));
            }
            return json.Serialize(new Dictionary<string, object>
            {
                { "Response", faults.Count > 0 ? null : devices.ToString(SaveOptions.DisableFormatting) },
                { "FaultItemList", faults }
            });
        }

        /// <summary>
        /// The Device element of one product from the data file: its dates and codes, code 200
        /// when the serial is unknown, 201 when the product is not the serial's.
        /// </summary>
        private XElement Device(string serial, string productNumber)
        {
            XElement device = new XElement("Device", new XElement("SerialNumber", serial), new XElement("ProductNumber", productNumber));
            string[] entry = File.ReadAllLines(dataFile)
                .Where(line => line.Trim() != "" && !line.StartsWith("#"))
                .Select(line => line.Split('|'))
                .FirstOrDefault(fields => string.Compare(fields[0], serial, true) == 0);
            if (entry == null)
            {
                device.Add(new XElement("MessageCodes", "200"), new XElement("ErrorText", "Serial number not found"));
            }
            else if (string.Compare(entry[1].Split('#')[0], productNumber.Split('#')[0], true) != 0)
            {
                device.Add(new XElement("MessageCodes", "201"), new XElement("ErrorText", "Product does not match the serial number"));
            }
            else
            {
                string[] names = { "SerialNumber", "ProductNumber", "CountryCode", "WSD", "WED", "HSD", "HED", "SSD", "SED", "MessageCodes", "Countries", "ResellerCarepack" };
                for (int i = 2; i < names.Length; i++)
                {
                    device.Add(new XElement(names[i], entry[i]));
                }
            }
            return device;
        }
    }
}
