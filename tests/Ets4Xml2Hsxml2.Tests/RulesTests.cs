using Xunit;

namespace Selsatia.HomeServer.Ets4Xml2Hsxml2.Tests
{
    /// <summary>
    /// The size and flag conversions and the error-code numbers the jobs rest on.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void ObjectSizeTextGivesBitCount()
        {
            Assert.Equal(1, ConvertValue.ObjectSizeToSizeInBit("1 Bit"));
            // The lowercase "byte" is accepted, so the unit match ignores case.
            Assert.Equal(8, ConvertValue.ObjectSizeToSizeInBit("1 byte"));
            Assert.Equal(16, ConvertValue.ObjectSizeToSizeInBit("2 Bytes"));
            // Sizes without a fixed bit count give 0 instead of throwing.
            Assert.Equal(0, ConvertValue.ObjectSizeToSizeInBit("LegacyVarData"));
            Assert.Equal(0, ConvertValue.ObjectSizeToSizeInBit("2 Words"));
        }

        [Fact]
        public void ObjectTypeCodesMatchTheirSizes()
        {
            // The array index is the object-type code, 0 to 15, so the order must not change.
            string[] sizes =
            {
                "1 Bit", "2 Bit", "3 Bit", "4 Bit", "5 Bit", "6 Bit", "7 Bit", "1 Byte", "2 Bytes",
                "3 Bytes", "4 Bytes", "6 Bytes", "8 Bytes", "10 Bytes", "14 Bytes", "LegacyVarData"
            };
            for (short code = 0; code < sizes.Length; code++)
            {
                Assert.Equal(code, ConvertValue.ObjectSizeToObjectType(sizes[code]));
                // Both ways to a bit count, from the size text or from the code, must agree for
                // every code.
                Assert.Equal((short)ConvertValue.ObjectSizeToSizeInBit(sizes[code]), ConvertValue.ObjectTypeToSizeInBit(code.ToString()));
            }

            // A size missing from the table gives 0, the same code as "1 Bit".
            Assert.Equal(0, ConvertValue.ObjectSizeToObjectType("5 Bytes"));
            // 16 is one past the last code and gives 0 bits.
            Assert.Equal(0, ConvertValue.ObjectTypeToSizeInBit("16"));
        }

        [Fact]
        public void OnlyEnabledIsTrue()
        {
            Assert.True(ConvertValue.EnabledDisabledToBool("Enabled"));
            Assert.True(ConvertValue.EnabledDisabledToBool("ENABLED"));
            Assert.False(ConvertValue.EnabledDisabledToBool("Disabled"));
            // Anything but "Enabled", in any case, is false, including empty.
            Assert.False(ConvertValue.EnabledDisabledToBool(string.Empty));
        }

        [Fact]
        public void ErrorCodesHaveTheirReportedNumbersAndTexts()
        {
            // These numbers are the exit codes, and they are not contiguous: Unexpected is 15.
            Assert.Equal(0, ExtractorBase.GetNumberForErrorCode(ErrorCode.Ok));
            Assert.Equal(1, ExtractorBase.GetNumberForErrorCode(ErrorCode.ProjectFileDoesNotExist));
            Assert.Equal(7, ExtractorBase.GetNumberForErrorCode(ErrorCode.ProjectWithSpecifiedIdNotExist));
            Assert.Equal(8, ExtractorBase.GetNumberForErrorCode(ErrorCode.PasswordProtectedZipFileNotExist));
            Assert.Equal(9, ExtractorBase.GetNumberForErrorCode(ErrorCode.ProjectIsNotPasswordProtected));
            Assert.Equal(10, ExtractorBase.GetNumberForErrorCode(ErrorCode.InvalidNumberOfArguments));
            Assert.Equal(11, ExtractorBase.GetNumberForErrorCode(ErrorCode.InstallationFileMissing));
            Assert.Equal(15, ExtractorBase.GetNumberForErrorCode(ErrorCode.Unexpected));

            // Ok has an empty text.
            Assert.Equal(string.Empty, ExtractorBase.GetTextForErrorCode(ErrorCode.Ok));
            Assert.Equal("The installation file (0.xml) is missing.", ExtractorBase.GetTextForErrorCode(ErrorCode.InstallationFileMissing));
            Assert.Equal("An unexpected error occured. For further use the log option.", ExtractorBase.GetTextForErrorCode(ErrorCode.Unexpected));
        }
    }
}
