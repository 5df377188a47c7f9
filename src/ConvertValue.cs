using System;

namespace Selsatia.HomeServer.Ets4Xml2Hsxml2
{
    static class ConvertValue
    {
        /// <summary>
        /// Only "enabled" in any letter case gives true; every other value gives false, and a null
        /// value throws.
        /// </summary>
        internal static bool EnabledDisabledToBool(string value)
        {
            if(value.ToUpper() == "ENABLED") {
                return true;
            }

            return false;
        }

        internal static string GaStructureToString(GroupAddressStructure structure)
        {
            switch (structure) {
                case GroupAddressStructure.FreeStructure:
                    return "free";
                case GroupAddressStructure.ThreeLevelStructure:
                    return "three-level";
                case GroupAddressStructure.TwoLevelStructure:
                    return "two-level";
                default:
                    return "unknown";
            }
            
        }

        /// <summary>
        /// Turns texts like "2 Bytes" into a bit count, e.g. 2 * 8 = 16. Expects "&lt;number&gt;
        /// &lt;unit&gt;"; input without a space throws IndexOutOfRangeException and a non-numeric
        /// first part throws FormatException.
        /// </summary>
        internal static ushort ObjectSizeToSizeInBit(string value) {
            // Variable-length data has no fixed size and maps to 0 bits.
            if (value.ToUpper() == "LEGACYVARDATA") {
                return 0;
            }
            var values = value.Split(' ');
            var number = Convert.ToUInt16(values[0]);
            // An unknown unit keeps the factor at 0, so the result is 0 rather than an error.
            ushort factor = 0;
            switch (values[1].ToUpper()) {
                case "BIT":
                    factor = 1;
                    break;
                case "BYTE":
                case "BYTES":
                    factor = 8;
                    break;
            }

            // The product is cast to ushort, so counts above 8191 bytes wrap silently.
            return (ushort)(number * factor);
        }

        /// <summary>
        /// Converts a object size saved as text to a numeric representation. For text
        /// representation see DataPointType.xsd enumeration.
        /// </summary>
        /// <param name="value">
        /// Object size in text representation as specified in DataPointType.xsd
        /// </param>
        /// <returns>
        /// Numeric representation according to the values defined in DataPointType.xsd
        /// </returns>
        public static short ObjectSizeToObjectType(string value) {
            // Codes 0 to 15 follow the listed order; ObjectTypeToSizeInBit reverses this mapping,
            // so both switches must change together.
            switch (value.ToUpperInvariant()) {
                case "1 BIT":
                    return 0;
                case "2 BIT":
                    return 1;
                case "3 BIT":
                    return 2;
                case "4 BIT":
                    return 3;
                case "5 BIT":
                    return 4;
                case "6 BIT":
                    return 5;
                case "7 BIT":
                    return 6;
                case "1 BYTE":
                    return 7;
                case "2 BYTES":
                    return 8;
                case "3 BYTES":
                    return 9;
                case "4 BYTES":
                    return 10;
                case "6 BYTES":
                    return 11;
                case "8 BYTES":
                    return 12;
                case "10 BYTES":
                    return 13;
                case "14 BYTES":
                    return 14;
                case "LEGACYVARDATA":
                    return 15;
                // Unknown texts fall back to 0, the same code as "1 Bit", so they cannot be told
                // apart from a real 1-bit object.
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Converts a object type that is specified as string value as defined
        /// in DataPointType.xsd into a numeric value of the size in bits.
        /// </summary>
        /// <param name="value">
        /// Value of the xml element that is defined as DataPointType in XSD.
        /// </param>
        /// <returns>
        /// Numeric value of the respective size in bits.
        /// </returns>
        public static short ObjectTypeToSizeInBit(string value) {
            // The comparison is exact, so a code with spaces or leading zeros falls to the
            // default.
            switch (value) {
                case "0":
                    return 1;
                case "1":
                    return 2;
                case "2":
                    return 3;
                case "3":
                    return 4;
                case "4":
                    return 5;
                case "5":
                    return 6;
                case "6":
                    return 7;
                case "7":
                    return 8;
                case "8":
                    return 16;
                case "9":
                    return 24;
                case "10":
                    return 32;
                case "11":
                    return 48;
                case "12":
                    return 64;
                case "13":
                    return 80;
                case "14":
                    return 112;
                // Code 15 is variable data and, like unknown codes, yields 0 bits.
                case "15":
                    return 0;
                default:
                    return 0;
            }
        }
    }
}
