/*
 * Collects project details from a project container and writes them into an XML result document
 * held in ResultDoc. ProjectInfoCollector creates a temporary folder, calls
 * ExtractProjectContainer and adds a projectList element. It then appends a projectInfo element,
 * with a nested returnCode, for each project folder or protected zip, and removes the temporary
 * folder in a finally block. A second entry point handles one password-protected project,
 * decrypting its zip with the given password before reading its project.xml. Failures pass through
 * the _lastEncounteredError field and are copied onto result/returnCode before the result is
 * saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;

namespace Selsatia.HomeServer.Ets4Xml2Hsxml2
{
   /// <summary>
   /// Pairs an order number with a name; both fields are readonly and set only by the constructor,
   /// though default(Product) leaves them null.
   /// </summary>
   internal struct Product
   {
      internal readonly string OrderNumber;
      internal readonly string Name;

      internal Product(string orderNumber, string name)
      {
         OrderNumber = orderNumber; 
         Name = name;
      }
   }


   internal class ProjectInfo
   {
      private bool _passwordProtected;
      private string _name;
      private string _id;
      private GroupAddressStructure _gaStructure;

      internal ProjectInfo()
      {
         _passwordProtected = false;
         // Set explicitly because the enum's zero value is TwoLevelStructure, so a field left at
         // its default would not read as unknown.
         _gaStructure = GroupAddressStructure.UnknownStructure;
      }

      internal bool PasswordProtected { get { return _passwordProtected; } set { _passwordProtected = value; } }
      
      internal string Name { get { return _name; } set { _name = value; } }

      internal string Id { get { return _id; } set { _id = value; } }

      internal GroupAddressStructure GaStructure { get { return _gaStructure; } set { _gaStructure = value; } }
   }


   internal class GroupAddress
   {
      private string _id;
      private string _name;
      private ushort _address;
      private bool _unfiltered;
      private bool _central;
      private bool _global;
      private string _description;
      private string _comment;
      private bool _sending;
      private bool _unused;
      private string _parentGroupRangeId;
      /// <summary>
      /// Readonly reference with initial capacity 100; the getter hands out this same list, so
      /// callers add linked addresses to it directly.
      /// </summary>
      private readonly List<ushort> _linkedGroupAddresses = new List<ushort>(100);
      
      internal GroupAddress(string id, string name, ushort address, bool unfiltered, bool central, bool global, string description, string comment, string parentGroupRangeId)
      {
         _id = id;
         _name = name;
         _address = address;
         _unfiltered = unfiltered;
         _central = central;
         _global = global;
         _description = description;
         _comment = comment;
         // Regardless of the arguments, a new address starts as not sending and unused.
         _sending = false;
         _unused = true;
         _parentGroupRangeId = parentGroupRangeId;
      }

      /// <summary>
      /// Leaves every field at its default, so Unused is false here, unlike the other constructor,
      /// and all strings are null.
      /// </summary>
      internal GroupAddress() {}

      internal List<ushort> LinkedGroupAddresses { get { return _linkedGroupAddresses; } }

      internal bool Unused { get { return _unused; } set { _unused = value; } }

      internal bool Sending { get { return _sending; } set { _sending = value; } }

      internal string Id { get { return _id; } set { _id = value; } }

      internal string Name { get { return _name; } set { _name = value; } }

      internal bool Unfiltered { get { return _unfiltered; } set { _unfiltered = value; } }

      internal ushort Address { get { return _address; } set { _address = value; } }

      internal bool Global { get { return _global; } set { _global = value; } }

      internal bool Central { get { return _central; } set { _central = value; } }

      internal string Description { get { return _description; } set { _description = value; } }

      internal string Comment { get { return _comment; } set { _comment = value; } }

      internal string ParentGroupRangeId { get { return _parentGroupRangeId; } set { _parentGroupRangeId = value; } }
   }

   internal class ProjectInfoCollector : ExtractorBase
   {
      /// <summary>
      /// Starts at the enum default Ok and is overwritten, not accumulated: each project folder
      /// parsed replaces it, so after ParseProjects it holds the outcome of the last folder read.
      /// </summary>
      private ErrorCode _lastEncounteredError;

      internal ProjectInfoCollector(string projectPath, string resultFile, bool extendedLog = false) : base(projectPath, resultFile, extendedLog) {}

      /// <summary>
      /// If the result file cannot be written, nothing is written and the current
      /// _lastEncounteredError is returned. Otherwise the result file is saved whether or not the
      /// project file was found.
      /// </summary>
      internal ErrorCode CollectProjectListAndWriteResultFile()
      {
         if (ValidateResultFileCanBeWritten())
         {
            // ResultDoc must be assigned here first, because AddProjectListNodeToResultFile,
            // AppendProjectInfoToResults and WriteErrorCodeToNode all read it.
            ResultDoc = PrepareResultFile();
            if (ProjectFileExists() == ErrorCode.Ok)
            {
               CreateTempFolder();
               try
               {
                  ExtractProjectContainer();
                  // The projectList element must exist before ParseProjects runs, since each
                  // appended projectInfo looks up the first projectList element.
                  AddProjectListNodeToResultFile();
                  ParseProjects();
               }
               finally
               {
                  RemoveTempFolder();
               }
            }
            else
            {
               WriteLog("The specified project file does not exist.");
               _lastEncounteredError = ErrorCode.ProjectFileDoesNotExist;
            }

            // Only a failure changes the top-level returnCode; on success it stays as
            // PrepareResultFile produced it.
            if (_lastEncounteredError != ErrorCode.Ok)
            {
               XmlNode returnCode = ResultDoc.SelectSingleNode("result/returnCode");
               WriteErrorCodeToNode(returnCode, _lastEncounteredError);
            }

            SaveResultFile();
            WriteLog("Operation finished.");
         }
         return _lastEncounteredError;
      }

      /// <summary>
      /// Requires the node to already carry an errorCode attribute, whose value is overwritten;
      /// errorText is appended as a new attribute.
      /// </summary>
      private void WriteErrorCodeToNode(XmlNode returnCodeNode, ErrorCode errorCode)
      {
         XmlAttribute errorText = ResultDoc.CreateAttribute("errorText");
         errorText.Value = GetTextForErrorCode(errorCode);
         returnCodeNode.Attributes.Append(errorText);
         returnCodeNode.Attributes["errorCode"].Value = GetNumberForErrorCode(errorCode).ToString();
      }

      /// <summary>
      /// Follows the same flow as CollectProjectListAndWriteResultFile but parses only the project
      /// named by projectId. Unlike that method, it logs the finished message even when the result
      /// file cannot be written.
      /// </summary>
      internal ErrorCode GetProjectInfoFromProtectedProject(string projectId, string password)
      {
         WriteLog("Getting project info for password protected project.");
         if (ValidateResultFileCanBeWritten())
         {
            ResultDoc = PrepareResultFile();
            if (ProjectFileExists() == ErrorCode.Ok)
            {
               CreateTempFolder();
               try
               {
                  ExtractProjectContainer();
                  AddProjectListNodeToResultFile();
                  ParsePasswordProtectedProject(projectId, password);
               }
               finally
               {
                  RemoveTempFolder();
               }
            }
            else
            {
               WriteLog("The specified project file does not exist.");
               _lastEncounteredError = ErrorCode.ProjectFileDoesNotExist;
            }

            if (_lastEncounteredError != ErrorCode.Ok)
            {
               XmlNode returnCode = ResultDoc.SelectSingleNode("result/returnCode");
               WriteErrorCodeToNode(returnCode, _lastEncounteredError);
            }

            SaveResultFile();
         }
         WriteLog("Operation finished.");
         return _lastEncounteredError;
      }

      /// <summary>
      /// Each outcome adds exactly one projectInfo entry. A missing zip beside an unzipped folder
      /// with project.xml means not protected, and a missing zip without one means an unknown ID. A
      /// wrong password raises BadPasswordException, and anything else is reported as Unexpected.
      /// Example: projectId P-1 looks for TempFolder/P-1.zip, then TempFolder/P-1/project.xml.
      /// </summary>
      private void ParsePasswordProtectedProject(string projectId, string password)
      {
         var errorProjectInfo = new ProjectInfo();
         ErrorCode returnCode = ErrorCode.Unexpected;
         try
         {
            string expectedProjectFile = Path.Combine(TempFolder, projectId + ".zip");
            if (!File.Exists(expectedProjectFile))
            {
               if (File.Exists(Path.Combine(Path.Combine(TempFolder, projectId), "project.xml")))
                  throw new ProjectNotPasswordProtectedException();
               throw new FileNotFoundException();
            }
            
            using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile(expectedProjectFile))
            {
               zip.Password = password;
               string projectXmlFolder = Path.Combine(TempFolder, projectId);
               // Extracts into a folder named after the ID, overwriting existing files silently.
               // That folder is then parsed like an unprotected project, with the protected flag
               // set.
               zip.ExtractAll(projectXmlFolder, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
               CollectInformationFromProjectAndWriteToResults(projectXmlFolder, true);
            }
         }
         catch(ProjectNotPasswordProtectedException)
         {
            WriteLog("The project is not password protected.");
            returnCode = ErrorCode.ProjectIsNotPasswordProtected;
            _lastEncounteredError = returnCode;
            AppendProjectInfoToResults(errorProjectInfo, returnCode);
         }
         catch (FileNotFoundException)
         {
            WriteLog("Project with specified ID does not exist.");
            returnCode = ErrorCode.ProjectWithSpecifiedIdNotExist;
            _lastEncounteredError = returnCode;
            AppendProjectInfoToResults(errorProjectInfo, returnCode);
         }
         catch (Ionic.Zip.BadPasswordException)
         {
            WriteLog("Invalid project password.");
            returnCode = ErrorCode.PasswordIncorrect;
            _lastEncounteredError = returnCode;
            AppendProjectInfoToResults(errorProjectInfo, returnCode);
         }
         catch (Exception)
         {
            // This handler keeps returnCode at its initial Unexpected value and logs nothing.
            _lastEncounteredError = returnCode;
            AppendProjectInfoToResults(errorProjectInfo, returnCode);
         }
      }

      private void AddProjectListNodeToResultFile()
      {
         XmlNode resultNode = ResultDoc.GetElementsByTagName("result")[0];
         XmlNode projectListNode = ResultDoc.CreateNode(XmlNodeType.Element, "projectList", "");
         resultNode.AppendChild(projectListNode);
      }

      private void ParseProjects()
      {
         // Folders are handled before files, so unprotected projects precede protected ones in
         // projectList. Names are matched case-insensitively by upper-casing: a folder p-12
         // qualifies, and a file P-12.zip qualifies while P-12.xml does not.
         string[] projectFolders = Directory.GetDirectories(TempFolder);
         string filename;
         foreach (string projectFolder in projectFolders)
         {
            filename = Path.GetFileName(projectFolder);
            if (filename != null && filename.ToUpper().StartsWith("P-"))
               CollectInformationFromProjectAndWriteToResults(projectFolder);
         }

         string[] projectFiles = Directory.GetFiles(TempFolder);
         foreach (string projectFile in projectFiles)
         {
            filename = Path.GetFileName(projectFile);
            if (filename != null && filename.ToUpper().StartsWith("P-") && filename.ToUpper().EndsWith(".ZIP"))
               CollectInformationFromProtectedProjectAndWriteToResults(projectFile);
         }
      }

      /// <summary>
      /// Reads only the zip's metadata, without a password. The archive comment becomes the name,
      /// and the file name without extension becomes the ID, so P-12.zip gives P-12. GaStructure
      /// stays UnknownStructure, and _lastEncounteredError is not updated. Any failure other than a
      /// missing file yields Unexpected, possibly with only some fields set.
      /// </summary>
      private void CollectInformationFromProtectedProjectAndWriteToResults(string protectedProjectFile)
      {
         ProjectInfo projectInfo = new ProjectInfo();
         ErrorCode errorCode = ErrorCode.Unexpected;
         try
         {
            using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile(protectedProjectFile))
            {
               projectInfo.Name = zip.Comment;    // Contains the project name
               projectInfo.PasswordProtected = true;
               projectInfo.Id = Path.GetFileNameWithoutExtension(protectedProjectFile);
               errorCode = ErrorCode.Ok;
            }
         }
         catch (FileNotFoundException)
         {
            errorCode = ErrorCode.ProjectFileDoesNotExist;
         }
         catch (Exception)
         {
         }
         AppendProjectInfoToResults(projectInfo, errorCode);
      }

      private void CollectInformationFromProjectAndWriteToResults(string xmlProjectFilesFolder, bool pwProtected = false)
      {
         ProjectInfo projectInfo;
         // The same return code goes both to the shared error field and to the entry. On failure
         // the entry carries whatever CollectProjectInfo had set, such as a fresh default
         // ProjectInfo.
         ErrorCode returnCode = CollectProjectInfo(xmlProjectFilesFolder, out projectInfo, pwProtected);
         _lastEncounteredError = returnCode;
         AppendProjectInfoToResults(projectInfo, returnCode);
      }

      /// <summary>
      /// Each entry gets id, name, ga-structure and passwordProtected attributes plus a child
      /// returnCode element; XmlConvert writes the flag as lowercase true or false. This relies on
      /// a projectList element already existing in ResultDoc.
      /// </summary>
      private void AppendProjectInfoToResults(ProjectInfo projectInfo, ErrorCode returnCode)
      {
         // Add <projectInfo> element
         XmlNode projectInfoNode = ResultDoc.CreateNode(XmlNodeType.Element, "projectInfo", "");
         XmlAttribute id = ResultDoc.CreateAttribute("id");
         XmlAttribute name = ResultDoc.CreateAttribute("name");
         XmlAttribute gaStructure = ResultDoc.CreateAttribute("ga-structure");
         XmlAttribute pwProtected = ResultDoc.CreateAttribute("passwordProtected");
         id.Value = projectInfo.Id;
         name.Value = projectInfo.Name;
         gaStructure.Value = ConvertValue.GaStructureToString(projectInfo.GaStructure);
         pwProtected.Value = XmlConvert.ToString(projectInfo.PasswordProtected);
         projectInfoNode.Attributes.Append(id);
         projectInfoNode.Attributes.Append(name);
         projectInfoNode.Attributes.Append(gaStructure);
         projectInfoNode.Attributes.Append(pwProtected);
         XmlNode projectListNode = ResultDoc.GetElementsByTagName("projectList")[0];
         projectListNode.AppendChild(projectInfoNode);

         XmlNode returnCodeNode = ResultDoc.CreateNode(XmlNodeType.Element, "returnCode", "");
         XmlAttribute retNo = ResultDoc.CreateAttribute("errorCode");
         XmlAttribute retStr = ResultDoc.CreateAttribute("errorText");
         retNo.Value = GetNumberForErrorCode(returnCode).ToString();
         retStr.Value = GetTextForErrorCode(returnCode);
         returnCodeNode.Attributes.Append(retNo);
         if (retNo.Value != "0")            // Omit error text for successful operations
            returnCodeNode.Attributes.Append(retStr);
         projectInfoNode.AppendChild(returnCodeNode);
      }

      /// <summary>
      /// Returns ProjectFolderContainsNoProjectFile or NotExactlyOneProjectNodeInXml before reading
      /// any attributes, leaving projectInfo as a fresh default. A missing Id, Name or
      /// GroupAddressStyle attribute throws rather than returning a code.
      /// </summary>
      internal static ErrorCode CollectProjectInfo(string xmlProjectFilesFolder, out ProjectInfo projectInfo, bool pwProtected = false)
      {
         projectInfo = new ProjectInfo();
         string projectFile = Path.Combine(xmlProjectFilesFolder, "project.xml");
         if (!File.Exists(projectFile))
            return ErrorCode.ProjectFolderContainsNoProjectFile;

         XmlDocument projectXml = new XmlDocument();
         // A null resolver stops XmlDocument from fetching external resources, such as a DTD
         // referenced by the file.
         projectXml.XmlResolver = null;
         projectXml.Load(projectFile);
         // GetElementsByTagName searches the whole document, so a Project element nested anywhere
         // counts toward the single-node check.
         XmlNodeList projectNode = projectXml.GetElementsByTagName("Project");
         if (projectNode.Count != 1)
            return ErrorCode.NotExactlyOneProjectNodeInXml;

         projectInfo.Id = projectNode[0].Attributes["Id"].Value;
         // The first child node of Project is taken as the element carrying Name and
         // GroupAddressStyle, so child order in the file matters.
         XmlNode infoNode = projectNode[0].ChildNodes[0];
         projectInfo.Name = infoNode.Attributes["Name"].Value;
         // The match is case-insensitive via ToUpper: ThreeLevel maps to ThreeLevelStructure, and
         // any unrecognised style falls back to UnknownStructure.
         switch (infoNode.Attributes["GroupAddressStyle"].Value.ToUpper())
         {
            case "TWOLEVEL":
               projectInfo.GaStructure = GroupAddressStructure.TwoLevelStructure;
               break;
            case "THREELEVEL":
               projectInfo.GaStructure = GroupAddressStructure.ThreeLevelStructure;
               break;
            case "FREE":
               projectInfo.GaStructure = GroupAddressStructure.FreeStructure;
               break;
            default:
               projectInfo.GaStructure = GroupAddressStructure.UnknownStructure;
               break;
         }
         projectInfo.PasswordProtected = pwProtected;
         return ErrorCode.Ok;
      }
   }

   /// <summary>
   /// Raised inside ParsePasswordProtectedProject when the ID names an unzipped project rather than
   /// a protected zip; it is caught there and turned into ProjectIsNotPasswordProtected.
   /// </summary>
   internal class ProjectNotPasswordProtectedException : Exception
   {
      public ProjectNotPasswordProtectedException() { }
   }

}
