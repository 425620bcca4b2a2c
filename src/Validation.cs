using System.Text.RegularExpressions;

namespace BRIVAZA
{

    /// <summary>
    /// BRIVAZA Validation for value input
    /// </summary>
    internal static class Validation
    {
        /// <summary>
        /// Check Serial Number
        /// </summary>
        /// <param name="serialNum">Input serial number</param>
        /// <returns>Serial number is valid or invalid</returns>
        internal static bool IsValidSN(string serialNum)
        {
            // A null or empty serial number is rejected before the pattern is built, so
            // Regex.IsMatch never sees null.
            if (string.IsNullOrEmpty(serialNum))
            {
                return false;
            }

            // Accepts 10 to 14 characters of letters, digits, whitespace and commas over the whole
            // string; "ABC1234567" (10) passes, "ABC123456" (9) and "ABC-123456" fail.
            Regex rule = new Regex(@"^[a-zA-Z0-9\s,]{10,14}$");
            return rule.IsMatch(serialNum);
        }

        /// <summary>
        /// Check Product Number
        /// </summary>
        /// <param name="productNumber">Input product number</param>
        /// <returns>Product number is valid or invalid</returns>
        internal static bool IsValidPN(string productNumber)
        {
            // A null or empty product number is rejected up front, so Contains and IndexOf below
            // never run on null.
            if (string.IsNullOrEmpty(productNumber))
            {
                return false;
            }

            bool isPnValidFlag = false;
            try
            {
                // A "#" splits the input into a product part before it and a suffix after it; only
                // the part before the first "#" is pattern-checked.
                if (productNumber.Contains("#"))
                {
                    // product number # serial number
                    int currentIndex = productNumber.IndexOf("#");
                    string productNumberPart = productNumber.Substring(0, currentIndex);
                    // The product part before "#" must be 5 to 8 letters, digits or whitespace, so
                    // "#ABC" (empty part) fails.
                    Regex rule = new Regex(@"^[a-zA-Z0-9\s]{5,8}$");
                    isPnValidFlag = rule.IsMatch(productNumberPart);

                    if (isPnValidFlag)
                    {
                        // The whole string including "#" and suffix must be 9 to 12 characters;
                        // "ABCDE#XYZ" (9) passes, "ABCDE#X" (7) fails even though its product part
                        // is valid.
                        if (productNumber.Length < 9 || productNumber.Length > 12)
                        {
                            isPnValidFlag = false;
                        }
                    }
                }
                else
                {
                    // Without "#", the whole input must be 5 to 8 letters, digits or whitespace.
                    Regex rule = new Regex(@"^[a-zA-Z0-9\s]{5,8}$");
                    isPnValidFlag = rule.IsMatch(productNumber);
                }
            }
            catch
            {
                // Any exception during checking is reported as an invalid product number rather
                // than propagating.
                isPnValidFlag = false;
            }

            return isPnValidFlag;
        }
    }
}
