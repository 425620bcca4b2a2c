using System;
using System.Linq;

using HP.SupportFramework.Common.Utilities;

namespace BRIVAZA
{
    /// <summary>
    /// The collection of all IXVEVO Warranty Data
    /// </summary>
    internal class WarrantyData
    {
        public WarrantyData()
        {
        }

        /// <summary>
        /// Enum ESErrorType. Store the error type of Entitlement Service result
        /// </summary>
        public enum ESErrorType
        {
            /// <summary>
            /// There is no limit to ES
            /// </summary>
            Success = 0,

            /// <summary>
            /// Please recheck the Serial/Warranty info and try again
            /// </summary>
            Recheck = 1,

            /// <summary>
            /// Your Warranty may have been voided
            /// </summary>
            Severe = 2
        }

        /// <summary>
        /// Starts empty, so a new instance reports Success until codes are assigned.
        /// </summary>
        private string _msgCodes = string.Empty;

        /// <summary>
        /// Comma-separated status codes from the lookup; ESReplyState parses this string on every
        /// read.
        /// </summary>
        public string MsgCodes
        {
            get
            {
                return _msgCodes;
            }
            set
            {
                // A null value here would make ESReplyState throw on Trim, because the empty
                // default is replaced.
                _msgCodes = value;
            }
        }

        public DateTime WarrantyEndDate { get; set; }
        public DateTime ContractEndDate { get; set; }

        /// <summary>
        /// The later of the two end dates; when both are equal the warranty date is returned, which
        /// is the same value.
        /// </summary>
        public DateTime OverallWarrantyEndDate
        {
            get
            {
                if (ContractEndDate > WarrantyEndDate)
                {
                    return ContractEndDate;
                }
                else
                {
                    return WarrantyEndDate;
                }
            }
        }

        /// <summary>
        /// True only when ESReplyState is Success, so it reparses MsgCodes on each call.
        /// </summary>
        public bool HasNoError
        {
            get
            {
                return (ESReplyState == ESErrorType.Success);
            }
        }

        /// <summary>
        /// Analyze the last ES result and determine it.
        /// </summary>
        public ESErrorType ESReplyState
        {
            get
            {
                // Whitespace-only codes count as no error.
                string combinedMessages = MsgCodes.Trim();

                // have none error
                if (string.IsNullOrEmpty(combinedMessages))
                {
                    return ESErrorType.Success;
                }

                #region Error Message Table
                // Codes that mean the lookup failed for this device; any one of them yields
                // Severe.
                int[] esSevereMessageCodeList = new int[]
                {
                   200, //  The information you provided is not found in our database. Please use the Feedback link or the Support and Contact link at the top of this page to report any issues with the information entered.	Problem trying to match logic.  This means kanji in serial number, "-" in product number, etc. 
                   201, //  The product does not match the serial number provided.  Please double-check your product name and serial number and/or your product category selection (Services, Hardware, etc.), or call us for support.	It is likely that the SN and PN match each other, and no match in key tables.  This is the old VALIDATE ERROR again.
                   301, //  Cannot find warranty entitlement information for the serial number/product provided.  Please check that you have entered a valid and complete serial number (Do not include dashes or your warranty status cannot be displayed. If you need help locating the serial number, click the header button for more information. If your product warranty has expired, you may purchase an additional support contract. 	The product is either not in the warranty database, or incorrectly matched.
                   302, //  The B2B partner has not been granted access to this service. Please contact your reseller or B2B partner to obtain access.	Standard b2b partner message. Done on top level
                   305, //  Please contact the IXVEVO Services account team responsible for this channel partner about your Guest's ownership relationship and request for advance replacement of the affected product(s).	Added for the reseller requirement
                   319, //  New! <replacement in progress memo>
                   401, //  Related to systemPage. Warranty APIs return: commodity has no data.
                   403, //  We are unable to locate any information for your Service Agreement ID. Please verify this number by selecting the link below to locate it on the agreement itself.	Additional ES indications at product level.  Agreement Check.
                   404, //  Our records indicate that this agreement has expired. To renew, please contact the IXVEVO Channel Partner that sold you the product or contract. If you continue to have difficulty, please use the Feedback link at the top of this page.	Additional ES indications at product level.  Agreement Check.
                   405, //  Our records indicate that this agreement has expired. To renew, please contact the IXVEVO Channel Partner that sold you the product or contract. If you continue to have difficulty, please use the Feedback link at the top of this page.	Additional ES indications at serial number level (for HHS standalone contracts) Agreement Check.
                   452, //  Serial number and product number combination does not exist.	Additional ES indications at individual product/serial number level.
                   453, //  Cannot retrieve the service entitlements for this product.	Additional ES indications at product level.
                   454, //  We are unable to locate the warranty entitlements for the serial number provided.	Additional ES indications at product level.
                   455, //  Your support for this device has ended.	Additional ES indications at product level.
                   457, //  Provided product number && serial number is in RELO status and has limited warranty entitlements. Please verify the product number that produced this warranty result is the same product number on the physical product default tags.  If it is not the same, please search again using that product number used to populate the tags.	Additional ES indications at individual product/serial number level.
                   459, // Arena upgrade Product found without SLO/SPOT. Will be replaced by new ARENA ES.
                   460, //  Your product does not appear to be covered under a contract. Please search again using product number that produced this warranty result and verify the product number that produced this warranty result is the same product number on the physical product default tags.  If it is not the same, please search again using that product number used to populate the tags.	Additional ES indications at individual product/serial number level.
                   620,  //  We were unable to locate any information for your %1.	Additional ES indications at product level.
                   621,  //  %1 is invalid.	Additional ES indications at product level.
                   622,  //  "Unable to validate your %1. Please call for assistance.	Additional ES indications at product level.
                   623,  //  %1 does not match the serial number provided. Please try again. If you continue to have difficulty, please call for assistance.	Additional ES indications at individual product/serial number level.
                   624,  // Unable to process your %1 request. This %1 is not valid.	Additional ES indications at product level.
                   625,  //  We are unable to locate any information for the serial number entered. Please select Locate the Serial Number link below for more information.	Additional ES indications at serial number level.
                   630,  //  %1 for serial number %2 is invalid.	Additional ES indications at product level.
                   631,  //  %1 does not match the serial number provided. Please try again, select the Locate the Serial Number link below for assistance.	Additional ES indications at serial number level.
                   632,  //  %1 does not match the serial number provided. Please try again. If you continue to have difficulty, please call for assistance.	Additional ES indications at product level.
                   633,  //  Unable to process your %1 request. This service is not valid and/or does not match your serial number.	Additional ES indications at serial number level.
                   634,  //  Unable to locate any information for the serial number &1. This number could not be tied to any warranty or contract information. Please select the Locate the Serial Number link below for more information.	Additional ES indications at serial number level.
                   635,  //  Unable to process your %1 request. Serial number %2 was not found.	Additional ES indications at serial number level.
                   640,  //  The %1 information you entered is not correct and was not found in our database.		Additional ES indications at product level.
                   641,  //  Product number %1 is invalid.	Additional ES indications at product level.
                   642,  //  Unable to validate product number %1. Please call for assistance.	Additional ES indications at product level.
                   643,  //  %1 does not match the product number provided. Please try again. If you continue to have difficulty, please call for assistance.	Additional ES indications at product level.
                   644,  //  Unable to process your %1 request. The product number is not valid and/or does not match your serial number.	Additional ES indications at product level.
                   645,  //  Unable to locate any information for this product number. Please select the Locate the Serial Number link below or call for assistance.		Additional ES indications at product level.
                   650,  //  The product and/or option product number entered is not found in our database.	Additional ES indications at product level.
                   651,  //  Product and/or option product number %1 is invalid.	Additional ES indications at product level.
                   652,  //  Unable to validate the product and/or options numbers. Please call for assistance.	Additional ES indications at product level.
                   653,  //  The option number for product number %1 is not correct.	Additional ES indications at product level.
                   654,  //  Unable to process your %1 request. The product and/or option number is not valid and/or does not match your product number.	Additional ES indications at product level.
                   655,  //  Unable to locate any information for the product number %1. Please select the Locate the Serial Number link below for more information.	Additional ES indications at product level.
                   660,  // Please enter __a__ serial number.	Additional ES indications at serial number level (add SN(), sub ADD_SN()).
                   661,  //  %1 is invalid.	Additional ES indications at product level.
                   662,  //  Unable to validate your %1. Please call for assistance.	Additional ES indications at product level.
                   663,  //  %1 does not match the serial number provided. Please try again. If you continue to have difficulty, please call for assistance.	Additional ES indications at product level.
                   664,  //  Unable to process your %1 request. The event type is not valid and/or does not match your serial number information.	Additional ES indications at product level.
                   665,  //  Unable to locate any information for the serial number %1. Please select the Locate the Serial Number link below for more information.	Additional ES indications at product level.
                   666,  //  Unable to locate any information for the serial number %1. Please select the Locate the Serial Number link below for more information.	Additional ES indications at product level.
                   670,  //  Service Agreement ID: %1 for serial number %2 is invalid.	Additional ES indications at serial number level.
                   671,  //  %1 does not match the serial number: %2. Please try again. If you continue to have difficulty, please call for assistance.	Additional ES indications at serial number level.
                   672,  //  Sorry, we are unable to process your warranty request. This service agreement and serial number combination is not valid.	Additional ES indications at serial number level.
                   673,  //  %1 not found for serial # %2.	Additional ES indications at serial number level.
                   682,
                   683,  //  Unable to process your warranty request. This %1 is not valid and/or does not match your serial number.	Additional ES indications at product level.
                };

                // Codes that mean the lookup should be retried or rechecked; -1 and 1 are
                // included, so the sign and small values matter.
                int[] esRecheckMessageCodeList = new int[] 
                {
                    -1,  //  Lookup data exceeds ES limit
                    1,   //   Product have warranty, But agreement is not covered
                    // System Response Code
                    500, //  Data Fetch Error
                    501, //  Interface Error
                    503, //  Service Not Found
                    504, //  Server Condition: Service Unavailable
                    505, //  Operation Handler Exception
                };

                #endregion

                // check if contain a Severe error code
                string[] combinedMessageParts = combinedMessages.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // Parts are checked in order, and each part is tested against the severe list
                // before the recheck list; so "500,200" returns Recheck because the first part
                // decides, while a single part in both lists would return Severe.
                foreach (string messagePart in combinedMessageParts)
                {
                    foreach (int messageCode in esSevereMessageCodeList)
                    {
                        // severe
                        if (IsNumeric(messagePart) && Convert.ToInt32(messagePart) == messageCode)
                        {
                            // Returns on the first match, so later parts are not examined.
                            return ESErrorType.Severe;
                        }
                    }

                    foreach (int recheckCode in esRecheckMessageCodeList)
                    {
                        // Parsing uses Int32.TryParse, so " 500" with surrounding whitespace
                        // matches, while "abc" or values beyond Int32 range are skipped instead of
                        // throwing.
                        if (IsNumeric(messagePart) && Convert.ToInt32(messagePart) == recheckCode)
                        {
                            return ESErrorType.Recheck;
                        }                        
                    }
                }

                // Codes in neither list, and non-numeric parts, are treated as Success; "999" or
                // "OK" alone gives Success.
                return ESErrorType.Success;                
            }
        }

        internal bool IsNumeric(string input)
        {
            int number;
            // True when the text parses as a 32-bit integer; leading or trailing whitespace and a
            // sign are allowed by the default number style.
            return Int32.TryParse(input, out number);
        }

        /// <summary>
        /// Returns true to pick the full-serial result, false to pick the ten-character one.
        /// Precedence is error state first, then the later overall end date. Both null arguments
        /// are dereferenced without checks.
        /// </summary>
        public static bool SelectFirst(WarrantyData DataFull, WarrantyData Data10)
        {
            // If the first query(SN is more than ten) has error, but second one(SN has only ten) is correct
            if (Data10.HasNoError && !DataFull.HasNoError)
            {
                // log
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Full serial OS errors", DebugLog.IndentType.None);
                }

                // The ten-character lookup succeeded where the full one did not, so it wins
                // regardless of dates.
                return false;
            }

            // If the first query(SN is more than ten) has no error, but the second one(SN has only ten) has error
            if (!Data10.HasNoError && DataFull.HasNoError)
            {
                //log
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Partial serial OS errors", DebugLog.IndentType.None);
                }
                // Only the full lookup succeeded, so it wins regardless of dates.
                return true;
            }


            // If both have no error, select the longer warranty one
            if (Data10.HasNoError && DataFull.HasNoError)
            {
                // A strict comparison, so equal end dates fall to the ten-character result.
                if (DataFull.OverallWarrantyEndDate > Data10.OverallWarrantyEndDate)
                { 
                    // longer
                    return true;
                }
                else
                {
                    // shorter
                    return false;
                }
            }


            // Reached when both lookups have errors; the ten-character result is chosen, whether
            // the errors are Recheck or Severe.
            return false;
        }
    }
}
