using System;
using HP.SupportFramework.Common.Utilities;

namespace BRIVAZA
{
    /// <summary>
    /// Posts one usage record per device lookup to the gateway.
    /// </summary>
    internal static class IISLog
    {
        /// <summary>
        /// The API name of the usage record on the gateway.
        /// </summary>
        private const string ApiName = "usagelog";

        /// <summary>
        /// The first command-line argument, sent with every record.
        /// </summary>
        public static string Param;

        /// <summary>
        /// When set, nothing is posted.
        /// </summary>
        public static bool DisableIISLog = false;

        /// <summary>
        /// Posts the record of one device; a failure is logged, never thrown.
        /// </summary>
        public static void PostIISLog(string serialNumber, string productNumber, string countryCode, string msgCodes = "", string errorText = "", string elapsedTime = "")
        {
            if (DisableIISLog)
            {
                return;
            }
            try
            {
                AWSUtil.Timeout = OSInteraction.QueryTimeout;
                string errorMessage;
                AWSUtil.WebPost(SerializeUtil.Serialize(new
                {
                    SerialNumber = serialNumber,
                    ProductNumber = productNumber,
                    CountryCode = countryCode,
                    MessageCodes = msgCodes,
                    ErrorText = errorText,
                    ElapsedTime = elapsedTime,
                    Param = Param,
                    User = Utilities.getUser()
                }), ApiName, out errorMessage);
                if (!string.IsNullOrEmpty(errorMessage) && DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("PostIISLog failed: " + errorMessage);
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in PostIISLog: " + e.Message);
                }
            }
        }
    }
}
