// Stand-in for the support framework's service: always running, writes warranty values to the
// registry, and names the gateway that the HPSF_GATEWAY_URL and HPSF_GATEWAY_KEY environment
// variables give.
using System;
using System.Collections.Generic;
using System.Security;
using Microsoft.Win32;

namespace HP.SupportFramework.ServiceManager.Interfaces
{
    /// <summary>
    /// The framework service, as the warranty tool calls it by name.
    /// </summary>
    public class ServiceInterface
    {
        private const string WarrantyKey = @"Software\Hewlett-Packard\HPActiveSupport\HPSF\Warranty";

        private static readonly ServiceInterface instance = new ServiceInterface();

        public static ServiceInterface Instance
        {
            get { return instance; }
        }

        public bool IsServiceStarted()
        {
            return true;
        }

        /// <summary>
        /// Ends the caller's session; the stand-in holds nothing open.
        /// </summary>
        public void Close()
        {
        }

        public void saveWarrantyKey(string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(WarrantyKey))
            {
                key.SetValue(name, value);
            }
        }

        public void saveWarrantyKeyToChild(string name, string value, string sn)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(WarrantyKey + "\\" + sn))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// The gateway's base URL and API key.
        /// </summary>
        public KeyValuePair<string, SecureString> GetSpecificHostAndKey(string hostName)
        {
            string url = Environment.GetEnvironmentVariable("HPSF_GATEWAY_URL");
            if (string.IsNullOrEmpty(url))
            {
                throw new InvalidOperationException("HPSF_GATEWAY_URL is not set");
            }
            SecureString key = new SecureString();
            foreach (char c in Environment.GetEnvironmentVariable("HPSF_GATEWAY_KEY") ?? "")
            {
                key.AppendChar(c);
            }
            return new KeyValuePair<string, SecureString>(url.TrimEnd('/'), key);
        }
    }
}
