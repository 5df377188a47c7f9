/*
 * Immutable value that pairs a manufacturer's KNX id and name with an application program's
 * version, name and device type, plus a HasProgram flag. Only the constructor sets the six
 * readonly fields. default(Hardware2Program) leaves the numbers zero, the strings null and
 * HasProgram false.
 */
namespace Selsatia.HomeServer.Ets4Xml2Hsxml2
{
    internal struct Hardware2Program
    {
        internal readonly ushort ManufacturerKnxId;
        internal readonly string ManufacturerName;
        internal readonly ushort AppPrgVersion;
        internal readonly string AppPrgName;
        internal readonly ushort AppPrgDeviceType;
        internal readonly bool HasProgram;

        internal Hardware2Program(
            ushort manufacturerKnxId, string manufacturerName, 
            ushort appPrgVersion, string appPrgName, 
            ushort appPrgDeviceType, bool hasProgram)
        {
            this.ManufacturerKnxId = manufacturerKnxId;
            this.ManufacturerName = manufacturerName;
            this.AppPrgVersion = appPrgVersion;
            this.AppPrgName = appPrgName;
            this.AppPrgDeviceType = appPrgDeviceType;
            this.HasProgram = hasProgram;
        }
    }
}
