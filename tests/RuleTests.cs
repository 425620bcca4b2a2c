/*
 * In-process unit tests of three rules: how WarrantyData derives ESReplyState from its message
 * codes, how SelectFirst chooses between a full reply and a short one, and which serial and
 * product numbers Validation accepts.
 */
using System;
using Xunit;

namespace BRIVAZA.Tests
{
    public class WarrantyDataTests
    {
        /// <summary>
        /// The first recognised code decides the state. For example, "500,200" gives 1 because 500
        /// comes first, while "200,500" gives 2. Empty or unrecognised codes give 0.
        /// </summary>
        [Theory]
        [InlineData("", 0)]
        [InlineData("999,OK", 0)]
        [InlineData("200", 2)]
        [InlineData("500,200", 1)]
        [InlineData("200,500", 2)]
        public void ESReplyStateIsDecidedByTheFirstKnownPart(string codes, int expected)
        {
            Assert.Equal((WarrantyData.ESErrorType)expected, new WarrantyData { MsgCodes = codes }.ESReplyState);
        }

        /// <summary>
        /// Returns true when the full reply has no codes and the short one does. With both free of
        /// codes, a later full end date wins and an equal one does not. With codes "200" against
        /// "201", the full reply loses even though it ends later.
        /// </summary>
        [Theory]
        [InlineData("", "201", 2025, 2024, true)]
        [InlineData("201", "", 2027, 2024, false)]
        [InlineData("", "", 2027, 2026, true)]
        [InlineData("", "", 2026, 2026, false)]
        [InlineData("200", "201", 2027, 2024, false)]
        public void SelectFirstPrefersNoErrorThenTheLaterEnd(string fullCodes, string shortCodes, int fullYear, int shortYear, bool expected)
        {
            WarrantyData full = new WarrantyData { MsgCodes = fullCodes, WarrantyEndDate = new DateTime(fullYear, 1, 1) };
            WarrantyData ten = new WarrantyData { MsgCodes = shortCodes, WarrantyEndDate = new DateTime(shortYear, 1, 1) };
            Assert.Equal(expected, WarrantyData.SelectFirst(full, ten));
        }
    }

    public class ValidationTests
    {
        /// <summary>
        /// Ten and fourteen characters pass. Nine characters, a dash or an empty string fail.
        /// </summary>
        [Theory]
        [InlineData("5CD1234567", true)]
        [InlineData("5CD12345678901", true)]
        [InlineData("5CD123456", false)]
        [InlineData("5CD-123456", false)]
        [InlineData("", false)]
        public void SerialNumbers(string serial, bool valid)
        {
            Assert.Equal(valid, Validation.IsValidSN(serial));
        }

        /// <summary>
        /// A seven-character base passes with or without a three-letter "#" suffix. A short or
        /// empty base, or a six-letter suffix, fails.
        /// </summary>
        [Theory]
        [InlineData("ABC12AA", true)]
        [InlineData("ABC12AA#ABA", true)]
        [InlineData("ABCDE#X", false)]
        [InlineData("#ABC", false)]
        [InlineData("ABC1", false)]
        [InlineData("ABC12AA#ABCDEF", false)]
        public void ProductNumbers(string product, bool valid)
        {
            Assert.Equal(valid, Validation.IsValidPN(product));
        }
    }
}
