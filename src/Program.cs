using System;
using System.Linq;

namespace Selsatia.HomeServer.Ets4Xml2Hsxml2
{
    /// <summary>
    /// Runs the operation named on the command line; the exit code is the number of its error code.
    /// </summary>
    internal static class Program
    {
        private const string Usage =
            "Ets4Xml2Hsxml2 list    <file.knxproj> <result.xml> [-log]\n" +
            "Ets4Xml2Hsxml2 info    <file.knxproj> <result.xml> <projectId> <password> [-log]\n" +
            "Ets4Xml2Hsxml2 convert <file.knxproj> <output.hsxml> <result.xml> <projectId> [<password>] [-log]";

        internal static int Main(string[] args)
        {
            // -log may stand anywhere on the line; the other arguments keep their order.
            bool extendedLog = args.Contains("-log");
            // Positions are counted after -log is removed, so "-log list a b" parses the same as
            // "list a b -log".
            string[] arguments = args.Where(arg => arg != "-log").ToArray();
            string operation = arguments.Length > 0 ? arguments[0] : string.Empty;
            ErrorCode errorCode;

            // Every count includes the operation name, so list needs exactly two paths.
            if (operation == "list" && arguments.Length == 3)
            {
                errorCode = new ProjectInfoCollector(arguments[1], arguments[2], extendedLog).CollectProjectListAndWriteResultFile();
            }
            else if (operation == "info" && arguments.Length == 5)
            {
                errorCode = new ProjectInfoCollector(arguments[1], arguments[2], extendedLog).GetProjectInfoFromProtectedProject(arguments[3], arguments[4]);
            }
            else if (operation == "convert" && arguments.Length == 5)
            {
                // Five arguments means convert without a password.
                errorCode = new KnxprojToHsxml2Converter(arguments[1], arguments[2], arguments[3], arguments[4], extendedLog).ExecuteConversionKnxprojToHsxml2();
            }
            else if (operation == "convert" && arguments.Length == 6)
            {
                // The sixth argument is the password for a protected project.
                errorCode = new KnxprojToHsxml2Converter(arguments[1], arguments[2], arguments[3], arguments[4], arguments[5], extendedLog).ExecuteConversionKnxprojToHsxml2();
            }
            else
            {
                // Any unknown operation or wrong count ends here. This includes an empty line,
                // where the operation is an empty string. No result file is written on this path.
                errorCode = ErrorCode.InvalidNumberOfArguments;
                Console.WriteLine(ExtractorBase.GetTextForErrorCode(errorCode));
                Console.WriteLine(Usage);
            }

            // Ok maps to 0, so the process exits 0 only on success.
            return ExtractorBase.GetNumberForErrorCode(errorCode);
        }
    }
}
