/*
 * Wraps JavaScriptSerializer so that JSON conversion never throws to the caller. A null object, an
 * empty string or any exception during conversion is logged when debug logging is on, and the call
 * returns an empty string or default(T) instead.
 */
using System;
using System.Web.Script.Serialization;
using HP.SupportFramework.Common.Utilities;

namespace BRIVAZA
{
    /// <summary>
    /// The Class defines the Serialize/Deserialize methods.
    /// </summary>
    internal static class SerializeUtil
    {
        /// <summary>
        /// Serializes the specified t.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="t">The t.</param>
        /// <returns>string</returns>
        internal static string Serialize<T>(T t)
        {
            try
            {
                // A null object gives an empty string, which is the same result as a failed
                // conversion, so callers can't tell the two apart.
                if (t == null)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Input object is null in Serialize");
                    }

                    return string.Empty;
                }

                // A new serializer is created on each call, so no serializer state is shared
                // between calls.
                var jsonSerializer = new JavaScriptSerializer();

                return jsonSerializer.Serialize(t);
            }
            catch (Exception e)
            {
                // Any exception is swallowed here; only its message is logged, and only when debug
                // logging is on.
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in Serialize: " + e.Message);
                }

                return String.Empty;
            }
        }

        /// <summary>
        /// Deserializes the specified input.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="input">The input.</param>
        /// <returns>Derived object from json string</returns>
        internal static T Deserialize<T>(string input) where T : class
        {
            try
            {
                // Null and empty input both give default(T), which is null because T is
                // constrained to class.
                if (string.IsNullOrEmpty(input))
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Input string is empty in Deserialize");
                    }

                    return default(T);
                }

                var jsonSerializer = new JavaScriptSerializer();

                // Input that isn't valid JSON for T throws here and falls to the catch, which also
                // returns null.
                return jsonSerializer.Deserialize<T>(input);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in Deserialize: " + e.Message);
                }

                return default(T);
            }
        }
    }
}
