// Stand-in for the support framework's application properties that the warranty tool asks for by
// name: whether the network is up, and the framework's country setting (HPSF_COUNTRY).
using System;
using System.Net.NetworkInformation;

namespace HP.SupportFramework.Common.AppProperties
{
    /// <summary>
    /// Properties shared by the framework's applications.
    /// </summary>
    public static class SharedCommon
    {
        /// <summary>
        /// True when a network connection is available.
        /// </summary>
        public static bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }

    /// <summary>
    /// Properties of the support application.
    /// </summary>
    public static class SupportAssistantCommon
    {
        /// <summary>
        /// The country that the HPSF_COUNTRY environment variable gives; throws when it is not set.
        /// </summary>
        public static string HPSFCountry
        {
            get
            {
                string country = Environment.GetEnvironmentVariable("HPSF_COUNTRY");
                if (string.IsNullOrEmpty(country))
                {
                    throw new InvalidOperationException("HPSF_COUNTRY is not set");
                }
                return country;
            }
        }
    }
}
