/*
 * Shared base for project extraction: it keeps the project and result paths, unpacks the project
 * file as a zip archive into a fresh temporary folder, builds XML result documents, and maps
 * ErrorCode values to messages and numbers. A typical flow checks ProjectFileExists and
 * ValidateResultFileCanBeWritten, then calls CreateTempFolder before ExtractProjectContainer,
 * because TempFolder is null until the folder exists, and calls RemoveTempFolder at the end.
 * ResultDoc must be filled, for example by PrepareFileWithRootElement, before SaveResultFile
 * writes it. Log messages go to the console only when extended logging was requested.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using Ionic.Zip;

namespace Selsatia.HomeServer.Ets4Xml2Hsxml2
{
    class ExtractorBase
    {
        private readonly string _projectPath;
        /// <summary>
        /// Set only by CreateTempFolder, so it stays null until then.
        /// </summary>
        private string _tempFolder;
        private readonly string _resultFile;
        private XmlDocument _resultDoc;
        private string _knxNamespace;
        private bool _extendedLog;

        internal XmlDocument ResultDoc {
            get { return _resultDoc; }
            set { _resultDoc = value; }
        }

        internal string ProjectPath {
            get { return _projectPath; }
        }

        internal string ResultFile {
            get { return _resultFile; }
        }

        protected void SaveResultFile() {
            // Throws if ResultDoc is still null, and overwrites any file already at the result
            // path.
            ResultDoc.Save(_resultFile);
        }

        internal string TempFolder {
            get { return _tempFolder; }
        }

        internal ExtractorBase(string projectPath, string resultFile, bool extendedLog = false) {
            _projectPath = projectPath;
            _resultFile = resultFile;
            _extendedLog = extendedLog;
            // Printed only when extendedLog is true, so its appearance confirms that the flag is
            // on.
            WriteLog("Logging is on.");
        }

        /// <summary>
        /// Checks if a file can be created at the specified location for result file.
        /// If this is possible, the file is deleted.
        /// </summary>
        /// <returns>True if a new file was successfully created or overwritten that can
        /// then be used as result file for xml export.</returns>
        protected bool ValidateResultFileCanBeWritten() {
            bool canWrite = false;
            try {
                // An existing file is removed first, so an earlier result at this path is gone
                // even if the check then fails.
                if (File.Exists(_resultFile)) {
                    File.Delete(_resultFile);
                }

                // OpenOrCreate creates an empty file; a missing directory or denied access ends in
                // the catch and returns false.
                var testStream = new FileStream(_resultFile, FileMode.OpenOrCreate);
                canWrite = testStream.CanWrite;
                testStream.Close();
            }
            catch (Exception) {
                WriteLog("Result file cannot be written.");
                return false;
            }

            // The probe file is removed again, so no file is left at the path before the export.
            File.Delete(_resultFile);
            return canWrite;
        }

        protected ErrorCode ProjectFileExists() {
            // Only existence is checked, not whether the path holds a readable archive.
            if (!File.Exists(_projectPath)) {
                return ErrorCode.ProjectFileDoesNotExist;
            }
            return ErrorCode.Ok;
        }

        protected void RemoveTempFolder() {
            try {
                // Directory.Exists returns false for a null path, so nothing happens if
                // CreateTempFolder never ran.
                if (Directory.Exists(TempFolder)) {
                    Directory.Delete(TempFolder, true);
                }
            }
            catch (Exception) {
                WriteLog("Temp folder could not be deleted on first try.");
                try {
                    // A forced collection plus pending finalizers releases handles held by
                    // unreachable objects, such as undisposed streams, that can keep files in the
                    // folder locked.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    if (Directory.Exists(TempFolder)) {
                        Directory.Delete(TempFolder, true);
                    }
                }
                catch (Exception) {
                    // A second failure is only logged: the folder is left behind and no error
                    // reaches the caller.
                    WriteLog("Temp folder could not be deleted on second try.");
                }
            }
        }

        protected void CreateTempFolder() {
            // Each call yields a new GUID subfolder under the user temp path, so runs never share
            // a folder; an earlier folder is not removed. CreateDirectory also creates a missing
            // SelsatiaHomeServer parent.
            _tempFolder = Path.Combine(
                Path.Combine(Path.GetTempPath(), "SelsatiaHomeServer"),
                Guid.NewGuid().ToString());

            if (!Directory.Exists(_tempFolder)) {
                Directory.CreateDirectory(_tempFolder);
            }
        }

        protected void ExtractProjectContainer() {
            try {
                // Files already in the folder are overwritten without prompting.
                using (var zip = new ZipFile(_projectPath)) {
                    zip.ExtractAll(TempFolder, ExtractExistingFileAction.OverwriteSilently);
                }
                this.WriteLog("Project successfully extracted");
            }
            catch (Exception) {
                // Extraction errors, such as a missing or non-zip file, propagate to the caller
                // with their original stack trace.
                throw;
            }

        }

        internal void WriteLog(string messageText) {
            if (_extendedLog) {
                Console.WriteLine(messageText);
            }
        }

        internal static string GetTextForErrorCode(ErrorCode returnCode) {
            switch (returnCode) {
                case ErrorCode.Ok:
                    // Ok has no message, so callers get an empty string.
                    return "";
                case ErrorCode.ProjectFileDoesNotExist:
                    return "The specified project file does not exist.";
                case ErrorCode.ResultFileCannotBeCreated:
                    return "The specified result file cannot be created.";
                case ErrorCode.GroupAddressOutOfRange:
                    return "A group address was out of range. The project is corrupted.";
                case ErrorCode.ProjectFolderContainsNoProjectFile:
                    return "The project folder does not contain a project file.";
                case ErrorCode.NotExactlyOneProjectNodeInXml:
                    return "There is not exactly one project node in the project xml.";
                case ErrorCode.PasswordIncorrect:
                    return "The specified password for the project was incorrect.";
                case ErrorCode.ProjectWithSpecifiedIdNotExist:
                    return "A project with the specified ID doesn't exist in the knxproj container.";
                case ErrorCode.ProjectIsNotPasswordProtected:
                    return "The specified project is unexpectedly not protected by a password.";
                case ErrorCode.PasswordProtectedZipFileNotExist:
                    return "The zip file for the password protected project cannot be found.";
                case ErrorCode.InvalidNumberOfArguments:
                    return "The number of arguments is invalid for the selected operation.";
                case ErrorCode.InstallationFileMissing:
                    return "The installation file (0.xml) is missing.";

                default:
                    return "An unexpected error occured. For further use the log option.";
            }
        }

        protected XmlDocument PrepareResultFile() {
            var doc = CreateXmlDocumentWithRootElement("result");

            // The attribute is appended before its value is set, which works because the element
            // holds the same attr object.
            var returnCode = doc.CreateNode(XmlNodeType.Element, "returnCode", "");
            var attr = doc.CreateAttribute("errorCode");
            if (returnCode.Attributes != null) {
                 returnCode.Attributes.Append(attr);
            }
            attr.Value = "0";

            // This finds the root element created just above, the only result element in the new
            // document.
            XmlNode rootNode = doc.GetElementsByTagName("result")[0];
            rootNode.AppendChild(returnCode);

            return doc;
        }

        /// <summary>
        /// The order here differs from the text switch: PasswordProtectedZipFileNotExist is 8 and
        /// ProjectIsNotPasswordProtected is 9, and any unlisted code gives 15.
        /// </summary>
        internal static int GetNumberForErrorCode(ErrorCode returnCode) {
            switch (returnCode) {
                case ErrorCode.Ok:
                    return 0;
                case ErrorCode.ProjectFileDoesNotExist:
                    return 1;
                case ErrorCode.ResultFileCannotBeCreated:
                    return 2;
                case ErrorCode.GroupAddressOutOfRange:
                    return 3;
                case ErrorCode.ProjectFolderContainsNoProjectFile:
                    return 4;
                case ErrorCode.NotExactlyOneProjectNodeInXml:
                    return 5;
                case ErrorCode.PasswordIncorrect:
                    return 6;
                case ErrorCode.ProjectWithSpecifiedIdNotExist:
                    return 7;
                case ErrorCode.PasswordProtectedZipFileNotExist:
                    return 8;
                case ErrorCode.ProjectIsNotPasswordProtected:
                    return 9;
                case ErrorCode.InvalidNumberOfArguments:
                    return 10;
                case ErrorCode.InstallationFileMissing:
                    return 11;
                default:
                    return 15;
            }
        }

        protected void PrepareFileWithRootElement(string rootName) {
            // Replaces any earlier ResultDoc with a document that holds only the root element.
            _resultDoc = CreateXmlDocumentWithRootElement(rootName);
        }

        protected XmlDocument CreateXmlDocumentWithRootElement(string rootName) {
            var doc = CreateXmlDocumentWithStandardDeclaration();

            var root = doc.CreateNode(XmlNodeType.Element, rootName, "");

            // The xmlns:xsi declaration must use the reserved xmlns namespace URI so that
            // XmlDocument writes it as a namespace declaration.
            var attr = doc.CreateAttribute("xmlns", "xsi", "http://www.w3.org/2000/xmlns/");
            attr.Value = "http://www.w3.org/2001/XMLSchema-instance";
            root.Attributes.Append(attr);
            // The xsi prefix maps to the URI declared above, so this is written as
            // xsi:noNamespaceSchemaLocation on a root that has no namespace of its own.
            var schemaAttr = doc.CreateAttribute("xsi", "noNamespaceSchemaLocation",
                "http://www.w3.org/2001/XMLSchema-instance");
            root.Attributes.Append(schemaAttr);
            schemaAttr.Value = "http://schema.example/Homeserver/Ets4Xml2Hsxml2";

            doc.AppendChild(root);
            return doc;
        }

        private static XmlDocument CreateXmlDocumentWithStandardDeclaration() {
            var doc = new XmlDocument();
                        // An empty string for standalone leaves that attribute out of the
                        // declaration.
                        XmlDeclaration xmlDeclaration = doc.CreateXmlDeclaration("1.0", "UTF-8", String.Empty);
                    doc.AppendChild(xmlDeclaration);

            return doc;
        }

        protected string GetNamespaceFromDocument(XmlDocument installationDoc) {
            // The value is cached on the first call, so later calls return it even for a different
            // document.
            if (_knxNamespace == null) {
                // Expects at least one KNX element whose xmlns attribute is present; XmlDocument
                // exposes that default namespace declaration as an ordinary attribute.
                XmlNode knxNode = installationDoc.GetElementsByTagName("KNX")[0];
                if (knxNode.Attributes != null) {
                    _knxNamespace = knxNode.Attributes["xmlns"].Value;
                }
            }
            return _knxNamespace;
        }
    }
}
