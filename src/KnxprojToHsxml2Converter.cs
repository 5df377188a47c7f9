/*
 * Converts an extracted KNX project into an hsxml document. It first reads the project's 0.xml
 * installation file to get group ranges, group addresses and device instances, and writes device
 * and group-address elements that still carry raw reference ids. It then resolves those ids
 * against knx_master.xml, each manufacturer's Hardware.xml and the application program files in
 * the temp folder. All intermediate state lives in instance fields: lists of referenced ids, maps
 * from id to resolved data, and a map from group address to object length. The steps therefore
 * only work in the order ExecuteConversionKnxprojToHsxml2 calls them. Errors are gathered in one
 * field and reported in a result XML document next to the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace Selsatia.HomeServer.Ets4Xml2Hsxml2
{
    /// <summary>
    /// Nothing in this class clears its collections, so a second run on the same instance would
    /// start with the first run's entries still in place.
    /// </summary>
    internal class KnxprojToHsxml2Converter : ExtractorBase
    {
        /// <summary>
        /// projectPath, resultFile and extendedLog go to the base class. A non-empty password makes
        /// ExtractPasswordProtectedProject unzip the project archive with it.
        /// </summary>
        internal KnxprojToHsxml2Converter(string projectPath, string hsxmlPath, string resultFile, string projectId, string password, bool extendedLog = false) : base(projectPath, resultFile, extendedLog)
        {
            _hsxmlPath = hsxmlPath;
            _projectId = projectId;
            _password = password;
        }

        /// <summary>
        /// Passes string.Empty as the password, so ExtractPasswordProtectedProject does nothing for
        /// instances built this way.
        /// </summary>
        internal KnxprojToHsxml2Converter(string projectPath, string hsxmlPath, string resultFile, string projectId, bool extendedLog = false) : this(projectPath, hsxmlPath, resultFile, projectId, string.Empty, extendedLog)
        {
        }

        /// <summary>
        /// Shared error state for the whole run. Each failing step overwrites it, so after a run it
        /// holds the last error set, not the first. Steps that only log and set it do not stop the
        /// steps after them.
        /// </summary>
        private ErrorCode _lastEncounteredError;

        private readonly string _hsxmlPath;
        private readonly string _projectId;
        /// <summary>
        /// Maps a group address (the decimal number written in addr attributes) to the object
        /// length string of the first communication object associated with it.
        /// AddGroupAddressesToObjectLengthMap fills it during PatchDevices, and
        /// UpdateObjectLengthInGroupAddresses reads it.
        /// </summary>
        private readonly Dictionary<ushort, string> _mapOfGroupAddressToObjectLength = new Dictionary<ushort, string> (500);
        /// <summary>
        /// Holds each distinct ProductRefId once, with a matching key in
        /// _mapOfProductRefIdsToProductInfo. ParseHardwareFiles sorts it so that ids of one
        /// manufacturer sit next to each other.
        /// </summary>
        private readonly List<string> _listOfProductRefIds = new List<string>();
        /// <summary>
        /// Holds each distinct Hardware2ProgramRefId once, with a matching key in
        /// _mapOfHw2ProgRefIdsToHw2ProgInfo. It is sorted before it is grouped by manufacturer.
        /// </summary>
        private readonly List<string> _listOfHardware2ProgramRefIds = new List<string>();
        /// <summary>
        /// Starts with default Product entries added while devices are read. ParseHardwareFiles
        /// replaces them with hardware-file data, and PatchProductRelatedData then looks up every
        /// device here.
        /// </summary>
        private readonly Dictionary<string, Product> _mapOfProductRefIdsToProductInfo = new Dictionary<string, Product>();
        /// <summary>
        /// Starts with default Hardware2Program entries per referenced id. ParseHardwareFiles
        /// replaces them, and PatchHardwareRelatedData reads them for every device.
        /// </summary>
        private readonly Dictionary<string, Hardware2Program> _mapOfHw2ProgRefIdsToHw2ProgInfo = new Dictionary<string, Hardware2Program>();
        /// <summary>
        /// Keys are the RefIds of active com object instances. Values stay null until
        /// ParseManufacturerFiles resolves them, and PatchDevices reads the value for each id it
        /// finds in the output.
        /// </summary>
        private readonly SortedDictionary<string, ComObject> _mapOfComObjectRefIdToComObject = new SortedDictionary<string, ComObject>();
        /// <summary>
        /// Group addresses in installation-file order, each naming its enclosing range by id.
        /// Connectors look them up here by Id and update Sending and Unused on these shared
        /// objects.
        /// </summary>
        private readonly List<GroupAddress> _listOfGroupAddresses = new List<GroupAddress>(1000);
        /// <summary>
        /// Distinct com object RefIds. ParseManufacturerFiles sorts them so that ids of the same
        /// application program form one contiguous run.
        /// </summary>
        private readonly List<string> _listOfComObjectRefIds = new List<string>();
        /// <summary>
        /// Ranges in pre-order: a parent range is always added before its nested ranges.
        /// WriteGroupAddressesToOutput relies on this when it attaches each range to its parent's
        /// node, which must already be written.
        /// </summary>
        private readonly List<GroupRange> _listOfGroupRanges = new List<GroupRange>(1000);
        /// <summary>
        /// This initializer is overwritten by whichever constructor runs.
        /// </summary>
        private readonly string _password = "";

        /// <summary>
        /// These getters return the live collections rather than copies, so anything added through
        /// them becomes part of the conversion state.
        /// </summary>
        internal Dictionary<ushort, string> MapOfGroupAddressToObjectLength
        {
            get { return _mapOfGroupAddressToObjectLength; }
        }

        internal List<GroupRange> ListOfGroupRanges
        {
            get { return _listOfGroupRanges; }
        }

        internal List<string> ListOfProductRefIds
        {
            get { return _listOfProductRefIds; }
        }

        internal List<string> ListOfHardware2ProgramRefIds
        {
            get { return _listOfHardware2ProgramRefIds; }
        }

        internal Dictionary<string, Product> MapOfProductRefIdsToProductInfo
        {
            get { return _mapOfProductRefIdsToProductInfo; }
        }

        internal Dictionary<string, Hardware2Program> MapOfHw2ProgRefIdsToHw2ProgInfo
        {
            get { return _mapOfHw2ProgRefIdsToHw2ProgInfo; }
        }

        internal SortedDictionary<string, ComObject> MapOfComObjectRefIdToComObject
        {
            get { return _mapOfComObjectRefIdToComObject; }
        }

        internal List<string> ListOfComObjectRefIds
        {
            get { return _listOfComObjectRefIds; }
        }

        internal List<GroupAddress> ListOfGroupAddresses
        {
            get { return _listOfGroupAddresses; }
        }

        internal string HsxmlPath
        {
            get { return _hsxmlPath; }
        }

        internal string ProjectId
        {
            get { return _projectId; }
        }

        internal string Password
        {
            get { return _password; }
        }

        /// <summary>
        /// Executes the conversion of a .knxproj file to a .hsxml file.
        /// </summary>
        /// <returns>Returns the error code that was encountered or Ok if it was successful.</returns>
        internal ErrorCode ExecuteConversionKnxprojToHsxml2()
        {
            // If the result file cannot be written, nothing else runs: no temp folder is created,
            // and the field's current value is returned.
            if (ValidateResultFileCanBeWritten())
            {
                ResultDoc = PrepareResultFile();
                // The outcome of the existence check is only stored here. The extraction steps
                // still run, and the check on _lastEncounteredError after them decides whether
                // parsing starts.
                _lastEncounteredError = ProjectFileExists();
                CreateTempFolder();
                // An exception in any step is reported as Unexpected, so the result file is still
                // saved and the temp folder removed below.
                try
                {
                    ExtractProjectContainer();
                    // Acts only when a password was given. A missing archive or a wrong password
                    // sets the error that skips the parsing below.
                    ExtractPasswordProtectedProject();

                    if (_lastEncounteredError == ErrorCode.Ok)
                    {
                        // The installation data is read from TempFolder/<project id>/0.xml; for
                        // project id P-0123 that is TempFolder/P-0123/0.xml.
                        string installationXmlPath = Path.Combine(Path.Combine(TempFolder, ProjectId), "0.xml");
                        if (InstallationCanBeFound(installationXmlPath))
                        {
                            // The output skeleton must exist before devices are added under its
                            // devices element. Manufacturer names must be loaded before
                            // ParseManufacturerFiles, whose hardware program lookups index
                            // MapOfManufacturerData.
                            XmlDocument groupAddressDocument = CreateGroupAddressDocument();
                            CreateMapOfManufacturerNames();
                            WriteLog("Starting to parse the installation file.");
                            // Fills the group range and address lists, writes dev elements with
                            // raw reference ids, and collects the ids that ParseManufacturerFiles
                            // then resolves.
                            ParseInstallationFileAndAddDeviceInfoToOutputDocument(installationXmlPath, groupAddressDocument);
                            WriteLog("Starting to collect information from manufacturer folder.");
                            ParseManufacturerFiles();
                            // Group addresses are written before PatchDevices so that
                            // UpdateObjectLengthInGroupAddresses can find a ga element for every
                            // address PatchDevices records.
                            WriteGroupAddressesToOutput(groupAddressDocument);
                            PatchDevices(groupAddressDocument);
                            // Must come after PatchDevices, the only step that fills
                            // MapOfGroupAddressToObjectLength.
                            UpdateObjectLengthInGroupAddresses(groupAddressDocument);
                            WriteLog("Conversion finished, persisting the output file.");
                            // The output is saved even when a step has only logged and set an
                            // error without throwing. Only an exception, a failed extraction or a
                            // missing 0.xml keeps it from being written.
                            PersistOutputDocument(groupAddressDocument);
                        }
                        else
                        {
                            WriteLog("the installation file is missing from the project.");
                            _lastEncounteredError = ErrorCode.InstallationFileMissing;
                        }
                    }
                }
                catch (Exception)
                {
                    // The exception itself is discarded; only the generic code reaches the result
                    // file.
                    _lastEncounteredError = ErrorCode.Unexpected;
                }

                // On success the return code node is left exactly as PrepareResultFile created it.
                if (_lastEncounteredError != ErrorCode.Ok)
                {
                    WriteLog("An error has occurred, for more information, see the result file.");
                    XmlNode returnCodeNode = ResultDoc.SelectSingleNode("result/returnCode");
                    WriteReturnCodeToNode(returnCodeNode, _lastEncounteredError);
                }
                // Both calls run whether or not a step failed, so an attempt that passed the
                // writability check always saves its result and removes the temp folder.
                SaveResultFile();
                RemoveTempFolder();
                WriteLog("Operation finished.");
            }
            return _lastEncounteredError;
        }

        /// <summary>
        /// Adds an errorText attribute and overwrites the errorCode attribute. It relies on the
        /// node and its errorCode attribute already existing in ResultDoc.
        /// </summary>
        private void WriteReturnCodeToNode(XmlNode returnCodeNode, ErrorCode errorCode)
        {
            XmlAttribute xmlAttribute = ResultDoc.CreateAttribute("errorText");
            xmlAttribute.Value = GetTextForErrorCode(errorCode);
            returnCodeNode.Attributes.Append(xmlAttribute);
            returnCodeNode.Attributes["errorCode"].Value = GetNumberForErrorCode(errorCode).ToString();
        }

        private void UpdateObjectLengthInGroupAddresses(XmlDocument doc)
        {
            foreach (KeyValuePair<ushort, string> pair in MapOfGroupAddressToObjectLength)
            {
                XmlNode addressNode = doc.SelectSingleNode(string.Format("project/group-addresses//ga[@addr='{0}']", pair.Key));
                if (addressNode.Attributes["objectlength"] == null)
                {
                    var attribute = doc.CreateAttribute("objectlength");
                    addressNode.Attributes.Append(attribute);
                }
                addressNode.Attributes["objectlength"].Value = pair.Value;
                if (addressNode.Attributes["sizeinbit"] == null)
                {
                    var attribute = doc.CreateAttribute("sizeinbit");
                    addressNode.Attributes.Append(attribute);
                }
                // sizeinbit is derived from the same length string through
                // ConvertValue.ObjectTypeToSizeInBit, so the two attributes describe the same
                // value.
                addressNode.Attributes["sizeinbit"].Value = ConvertValue.ObjectTypeToSizeInBit(pair.Value).ToString();
            }
        }

        /// <summary>
        /// Keyed by the manufacturer Id attribute from knx_master.xml. FillHardware2ProgramWithData
        /// looks up the uppercased six-character prefix of each hardware program ref id here.
        /// </summary>
        private readonly Dictionary<string, ManufacturerMasterData> _mapOfManufacturerData = new Dictionary<string, ManufacturerMasterData>();

        internal Dictionary<string, ManufacturerMasterData> MapOfManufacturerData
        {
            get { return _mapOfManufacturerData; }
        }

        /// <summary>
        /// Holds the KNX numeric manufacturer id and the display name read from one Manufacturer
        /// element of the master data. Both are copied into every Hardware2Program of that
        /// manufacturer.
        /// </summary>
        internal struct ManufacturerMasterData
        {
            internal readonly ushort KnxManufacturerId;

            internal readonly string Name;

            internal ManufacturerMasterData(ushort knxManufacturerId, string name)
            {
                KnxManufacturerId = knxManufacturerId;
                Name = name;
            }
        }

        /// <summary>
        /// Reads knx_master.xml from the temp folder root. Every child of Manufacturers must carry
        /// Id, KnxManufacturerId and Name. A duplicate Id makes Add throw, which the caller reports
        /// as Unexpected.
        /// </summary>
        private void CreateMapOfManufacturerNames()
        {
            // With XmlResolver set to null, Load does not fetch external DTDs or entities; every
            // loader in this class uses the same setting.
            var masterDoc = new XmlDocument { XmlResolver = null };
            var knxMasterPath = Path.Combine(TempFolder, "knx_master.xml");
            masterDoc.Load(knxMasterPath);

            var namespaceManager = new XmlNamespaceManager(masterDoc.NameTable);
            // XPath can only address namespaced elements through a prefix, so knx is bound to the
            // namespace GetNamespaceFromDocument returns for this document.
            namespaceManager.AddNamespace("knx", GetNamespaceFromDocument(masterDoc));

           var manufacturersNode = masterDoc.SelectSingleNode("knx:KNX/knx:MasterData/knx:Manufacturers", namespaceManager);

            foreach (XmlNode manufacturerNode in manufacturersNode.ChildNodes)
            {
                var key = manufacturerNode.Attributes["Id"].Value;
                // Convert.ToUInt16 throws for non-numeric values and for values outside 0–65535.
                var knxManId = Convert.ToUInt16(manufacturerNode.Attributes["KnxManufacturerId"].Value);
                var name = manufacturerNode.Attributes["Name"].Value;
                MapOfManufacturerData.Add(key, new ManufacturerMasterData(knxManId, name));
            }
        }

        /// <summary>
        /// Opens &lt;projectId&gt;.zip in the temp folder with the password and extracts it into a
        /// folder named after the project id, overwriting files already there. The two caught cases
        /// map to specific error codes; any other exception goes to the caller's generic handler.
        /// </summary>
        private void ExtractPasswordProtectedProject()
        {
            if (string.IsNullOrEmpty(_password) == false)
            {
                try
                {
                    using (var zip = new Ionic.Zip.ZipFile(Path.Combine(TempFolder, _projectId + ".zip")))
                    {
                        zip.Password = _password;
                        zip.ExtractAll(Path.Combine(TempFolder, _projectId), Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                    }
                }
                catch (FileNotFoundException)
                {
                    WriteLog("The specified project does not exist.");
                    _lastEncounteredError = ErrorCode.ProjectWithSpecifiedIdNotExist;
                }
                catch (Ionic.Zip.BadPasswordException)
                {
                    WriteLog("The specified password is incorrect.");
                    _lastEncounteredError = ErrorCode.PasswordIncorrect;
                }
            }
        }

        /// <summary>
        /// Replaces each co element written while reading devices, which carries only RefId and
        /// possibly associations, with a full co element built from the resolved ComObject. It then
        /// turns each device's reference-id attributes into readable ones. One template node is
        /// built per RefId and cloned for each occurrence, because a node can have only one parent.
        /// Replacements are appended at the end, and RefIds are processed in the order
        /// ParseManufacturerFiles sorted them, so each device's co elements end up in that order.
        /// </summary>
        private void PatchDevices(XmlDocument doc)
        {
            foreach (string comObjId in ListOfComObjectRefIds)
            {
                // The XPath searches all devices, so a RefId shared by several devices is patched
                // in each of them.
                XmlNodeList nodes = doc.SelectNodes(string.Format("project/devices/dev/communication-objects/co[@RefId='{0}']", comObjId));
                if (nodes != null && nodes.Count > 0)
                {
                    XmlNode node = InitializeCoNodeFromComObject(doc, MapOfComObjectRefIdToComObject[comObjId]);
                    foreach (XmlNode oldComObj in nodes)
                    {
                        XmlNode newComObj = node.Clone();
                        oldComObj.ParentNode.AppendChild(newComObj);
                        if (oldComObj.HasChildNodes)
                        {
                            // Moves the associations element, the only child these co elements are
                            // given, into the new node. The object length map is therefore only
                            // updated for objects that have associations.
                            newComObj.AppendChild(oldComObj.ChildNodes[0]);
                            AddGroupAddressesToObjectLengthMap(newComObj);
                        }
                        oldComObj.ParentNode.RemoveChild(oldComObj);
                    }
                }
            }

            // At this point every dev element still carries ProductRefId and
            // Hardware2ProgramRefId; the two patch methods below remove them.
            XmlNodeList devices = doc.SelectNodes("project/devices/dev");

            foreach (XmlNode device in devices)
            {
                PatchProductRelatedData(device);
                PatchHardwareRelatedData(device);
            }
        }

        /// <summary>
        /// Replaces Hardware2ProgramRefId with manufacturer and manufacturer-id. It adds
        /// appprg-name, appprg-devtype and appprg-version only when an application program
        /// reference was found. All five attributes are created up front, but the last three are
        /// simply dropped when HasProgram is false.
        /// </summary>
        private void PatchHardwareRelatedData(XmlNode deviceNode)
        {
            string hw2ProgRefId = deviceNode.Attributes["Hardware2ProgramRefId"].Value;
            Hardware2Program hw2Prog = MapOfHw2ProgRefIdsToHw2ProgInfo[hw2ProgRefId];

            var manNameAttrib = deviceNode.OwnerDocument.CreateAttribute("manufacturer");
            manNameAttrib.Value = hw2Prog.ManufacturerName;

            var manKnxAttrib = deviceNode.OwnerDocument.CreateAttribute("manufacturer-id");
            manKnxAttrib.Value = hw2Prog.ManufacturerKnxId.ToString();

            var versionAttrib = deviceNode.OwnerDocument.CreateAttribute("appprg-version");
            versionAttrib.Value = hw2Prog.AppPrgVersion.ToString();

            var deviceTypeAttrib = deviceNode.OwnerDocument.CreateAttribute("appprg-devtype");
            deviceTypeAttrib.Value = hw2Prog.AppPrgDeviceType.ToString();

            var nameAttrib = deviceNode.OwnerDocument.CreateAttribute("appprg-name");
            nameAttrib.Value = hw2Prog.AppPrgName;

            deviceNode.Attributes.Append(manNameAttrib);
            deviceNode.Attributes.Append(manKnxAttrib);

            if(hw2Prog.HasProgram)
            {
                deviceNode.Attributes.Append(nameAttrib);
                deviceNode.Attributes.Append(deviceTypeAttrib);
                deviceNode.Attributes.Append(versionAttrib);
            }

            XmlAttribute att = deviceNode.Attributes["Hardware2ProgramRefId"];
            deviceNode.Attributes.Remove(att);

        }

        /// <summary>
        /// Uses the product text as the device name only when the project gave none. The name
        /// attribute is always present, because WriteDeviceInfoToOutputDoc appends it even when
        /// empty. It adds ordernumber, which is empty if the product was not found, and removes
        /// ProductRefId.
        /// </summary>
        private void PatchProductRelatedData(XmlNode deviceNode)
        {
            string productRefId = deviceNode.Attributes["ProductRefId"].Value;
            Product product = MapOfProductRefIdsToProductInfo[productRefId];

            if (string.IsNullOrEmpty(deviceNode.Attributes["name"].Value))
            {
                deviceNode.Attributes["name"].Value = product.Name;
            }
                

            var ordernrAttrib = deviceNode.OwnerDocument.CreateAttribute("ordernumber");
            ordernrAttrib.Value = product.OrderNumber;

            deviceNode.Attributes.Append(ordernrAttrib);

            XmlAttribute att = deviceNode.Attributes["ProductRefId"];
            deviceNode.Attributes.Remove(att);
        }

        /// <summary>
        /// Builds a co element. nr, sizeinbit and objectlength are always written. description and
        /// name are written only when non-null. Each flag is written only when true, with
        /// XmlConvert's "true", so a false flag is expressed by the attribute's absence. Attributes
        /// appear in the order they are appended below.
        /// </summary>
        private static XmlNode InitializeCoNodeFromComObject(XmlDocument doc, ComObject comObject)
        {
            XmlNode objectNode = doc.CreateNode(XmlNodeType.Element, "co", "");
            if (objectNode.Attributes == null)
            {
                throw new XmlException("No attributes collection beneath XmlNode");
            }

            XmlAttribute number = doc.CreateAttribute("nr");
            number.Value = comObject.Number.ToString();
            objectNode.Attributes.Append(number);

            XmlAttribute description = doc.CreateAttribute("description");
            if (comObject.Description != null)
            {
                description.Value = comObject.Description;
                objectNode.Attributes.Append(description);
            }

            XmlAttribute write = doc.CreateAttribute("write-flag");
            if (comObject.WriteFlag)
            {
                write.Value = XmlConvert.ToString(true);
                objectNode.Attributes.Append(write);
            }

            XmlAttribute update = doc.CreateAttribute("update-flag");
            if (comObject.UpdateFlag)
            {
                update.Value = XmlConvert.ToString(true);
                objectNode.Attributes.Append(update);
            }

            XmlAttribute sizeInBit = doc.CreateAttribute("sizeinbit");
            sizeInBit.Value = comObject.SizeInBit.ToString();
            objectNode.Attributes.Append(sizeInBit);

            XmlAttribute readOnInit = doc.CreateAttribute("readoninit-flag");
            if (comObject.ReadOnInitFlag)
            {
                readOnInit.Value = XmlConvert.ToString(true);
                objectNode.Attributes.Append(readOnInit);
            }

            XmlAttribute read = doc.CreateAttribute("read-flag");
            if (comObject.ReadFlag)
            {
                read.Value = XmlConvert.ToString(true);
                objectNode.Attributes.Append(read);
            }

            XmlAttribute objectLength = doc.CreateAttribute("objectlength");
            objectLength.Value = comObject.ObjectLength.ToString();
            objectNode.Attributes.Append(objectLength);

            XmlAttribute name = doc.CreateAttribute("name");
            if (comObject.Name != null)
            {
                name.Value = comObject.Name;
                objectNode.Attributes.Append(name);
            }

            XmlAttribute comFlag = doc.CreateAttribute("com-flag");
            if (comObject.ComFlag)
            {
                comFlag.Value = XmlConvert.ToString(true);
                objectNode.Attributes.Append(comFlag);
            }

            XmlAttribute transmitFlag = doc.CreateAttribute("transmit-flag");
            if (comObject.TransmitFlag)
            {
                transmitFlag.Value = XmlConvert.ToString(true);
                objectNode.Attributes.Append(transmitFlag);
            }
            return objectNode;
        }

        /// <summary>
        /// Reads the element's objectlength (an empty string if absent) and records it for every
        /// associated address. The first object seen for an address wins. For example, objects with
        /// lengths X and then Y on address 2049 leave 2049→X in the map and set the run's error to
        /// Unexpected.
        /// </summary>
        private void AddGroupAddressesToObjectLengthMap(XmlNode node)
        {
            string objectLength = "";
            if (node.Attributes["objectlength"] != null)
                objectLength = node.Attributes["objectlength"].Value;

            string xPath = "./associations/assoc";
            XmlNodeList assocs = node.SelectNodes(xPath);
            if (assocs != null)
            {
                foreach (XmlNode assoc in assocs)
                {
                    // WriteDeviceInfoToOutputDoc wrote addr as a decimal ushort, so XmlConvert
                    // parses it back without loss.
                    ushort addr = XmlConvert.ToUInt16(assoc.Attributes["addr"].Value);
                    if (MapOfGroupAddressToObjectLength.ContainsKey(addr))
                    {
                        if (MapOfGroupAddressToObjectLength[addr] != objectLength)
                        {
                            WriteLog("GroupAddress is connected to ComObjects with differing Size. This is not allowed.");
                            _lastEncounteredError = ErrorCode.Unexpected;
                        }
                    }
                    else
                    {
                        MapOfGroupAddressToObjectLength.Add(addr,objectLength);
                    }
                }
            }

        }

        /// <summary>
        /// Resolves hardware first, then resolves each com object RefId against its application
        /// program file. Sorting brings the ids of one program together, so each program document
        /// is loaded once per run of ids rather than once per id. If the first ids yield an empty
        /// program id, that matches the initial currentApplicationProgramId, nothing is loaded, and
        /// the else branch logs the defect.
        /// </summary>
        private void ParseManufacturerFiles()
        {
            ParseHardwareFiles();

            XmlDocument currentAppProg = null;
            string currentApplicationProgramId = "";
            ListOfComObjectRefIds.Sort();

            foreach (string comObjectId in ListOfComObjectRefIds)
            {
                string appProgId = GetApplicationProgramIdFromComObjectId(comObjectId);
                if (currentApplicationProgramId != appProgId)
                {
                    // A missing program file yields an empty document rather than null, so the
                    // null check below only catches the case where nothing has been loaded yet.
                    currentAppProg = LoadApplicationProgramDocument(appProgId);
                    currentApplicationProgramId = appProgId;
                }

                if (currentAppProg != null)
                {
                    MapOfComObjectRefIdToComObject[comObjectId] = FillComObjectWithData(currentAppProg, comObjectId);
                }
                else
                {
                    WriteLog("The ApplicationProgram cannot be found. The project is defect."); _lastEncounteredError = ErrorCode.Unexpected;
                }
            }
        }

        /// <summary>
        /// Groups the sorted product and hardware program ids by manufacturer prefix and loads each
        /// manufacturer's Hardware.xml once to fill both maps. Only the number of manufacturers is
        /// compared. When the counts match, every product manufacturer must also appear for
        /// hardware programs, or the indexer below throws and the caller reports Unexpected. On a
        /// count mismatch both maps keep their default entries.
        /// </summary>
        private void ParseHardwareFiles()
        {
            // The grouping helpers start a new group whenever the prefix changes, so they only
            // work if the ids of one manufacturer are adjacent, which this sort ensures.
            ListOfProductRefIds.Sort();
            ListOfHardware2ProgramRefIds.Sort();
            Dictionary<string,List<string>> hw2ProgsByManufacturer = CreateDictionaryOfHw2ProgToManufacturer(ListOfHardware2ProgramRefIds);
            Dictionary<string, List<string>> productsByManufacturer = CreateDictionaryOfProductToManufacturer(ListOfProductRefIds);

            if (productsByManufacturer.Keys.Count != hw2ProgsByManufacturer.Keys.Count)
            {
                WriteLog("At least one device has Product and Hardware2Program differing manufacturers. This is not allowed. The project is defect.");
                _lastEncounteredError = ErrorCode.Unexpected;
                return;
            }

            // Each manufacturer's Hardware.xml serves both its products and its hardware programs.
            foreach (string manufacturer in productsByManufacturer.Keys)
            {
                XmlDocument hardwareDoc = LoadHardwareDocument(manufacturer);

                List<string> productList =  productsByManufacturer[manufacturer];

                if (productList != null)
                {
                    foreach (string product in productList)
                    {
                        MapOfProductRefIdsToProductInfo[product] = FillProductInfoWithData(hardwareDoc, product);
                    }
                }

                List<string> hw2ProgsList =  hw2ProgsByManufacturer[manufacturer];

                if (hw2ProgsList != null)
                {
                    foreach (string hw2Prog in hw2ProgsList)
                    {
                        MapOfHw2ProgRefIdsToHw2ProgInfo[hw2Prog] = FillHardware2ProgramWithData(hardwareDoc, hw2Prog,manufacturer);
                    }
                }
            }
        }

        /// <summary>
        /// Combines master data for the manufacturer with the matching Hardware2Program element in
        /// its Hardware.xml. When that element has an ApplicationProgramRef, &lt;RefId&gt;.xml in
        /// the manufacturer's folder supplies the program name, version and number. Otherwise these
        /// stay empty and zero and HasProgram is false, so PatchHardwareRelatedData leaves out the
        /// program attributes. The first indexer throws if the manufacturer is missing from
        /// knx_master.xml.
        /// </summary>
        private Hardware2Program FillHardware2ProgramWithData(XmlDocument currentHardwareDocument, string hardware2ProgramRefId, string manufacturerRefId)
        {
            var manData = MapOfManufacturerData[manufacturerRefId];

            ushort manKnxId = manData.KnxManufacturerId;
            string name = manData.Name;

            string xPathForHw2Prog = string.Format("knx:KNX/knx:ManufacturerData/knx:Manufacturer" +
                "/knx:Hardware/knx:Hardware/knx:Hardware2Programs/knx:Hardware2Program[@Id='{0}']",
                    hardware2ProgramRefId);

            var namespaceManager = new XmlNamespaceManager(currentHardwareDocument.NameTable);
            namespaceManager.AddNamespace("knx", GetNamespaceFromDocument(currentHardwareDocument));

            XmlNode hardware2ProgramNode = currentHardwareDocument.SelectSingleNode(xPathForHw2Prog, namespaceManager);

            XmlNode appProgRefNode = hardware2ProgramNode.SelectSingleNode("./knx:ApplicationProgramRef", namespaceManager);

            string appPrgName = "";
            ushort appPrgVersion = 0;
            ushort appPrgNumber = 0;

            bool hasProgram = false;

            if (appProgRefNode != null)
            {
                hasProgram = true;
                string appPrgFilePath = string.Format("{0}.xml",appProgRefNode.Attributes["RefId"].Value);

                var appPrgDoc = new XmlDocument { XmlResolver = null };
                string filePath = Path.Combine(Path.Combine(TempFolder, manufacturerRefId), appPrgFilePath);
                appPrgDoc.Load(filePath);

                string xpathAppPrgNode = "knx:KNX/knx:ManufacturerData/" +
                                          "knx:Manufacturer/knx:ApplicationPrograms/knx:ApplicationProgram";

                // The namespace manager built for the hardware document is reused here, so knx
                // resolves to that document's namespace URI.
                XmlNode appPrgNode = appPrgDoc.SelectSingleNode(xpathAppPrgNode, namespaceManager);

                appPrgName = appPrgNode.Attributes["Name"].Value;
                // ApplicationVersion and ApplicationNumber must fit in 0–65535, or
                // XmlConvert.ToUInt16 throws.
                appPrgVersion = XmlConvert.ToUInt16(appPrgNode.Attributes["ApplicationVersion"].Value);
                appPrgNumber = XmlConvert.ToUInt16(appPrgNode.Attributes["ApplicationNumber"].Value);
            }

            return new Hardware2Program(manKnxId, name, appPrgVersion, appPrgName, appPrgNumber, hasProgram);
        }

        /// <summary>
        /// Splits a sorted id sequence into consecutive runs that share a manufacturer prefix. For
        /// example, M-0001_H-1, M-0001_H-2, M-0002_H-9 gives M-0001→[first two] and M-0002→[third].
        /// The first id starts a run without storing anything, because manuf is still empty. Each
        /// later prefix change stores the finished run, and the last run is stored after the loop.
        /// An empty input gives an empty dictionary, and a prefix that reappears after another
        /// makes Add throw.
        /// </summary>
        private Dictionary<string, List<string>> CreateDictionaryOfHw2ProgToManufacturer(IEnumerable<string> listOfHardware2ProgramRefIds)
        {
            var result = new Dictionary<string, List<string>>();

            string manuf = "";
            var list = new List<string>();
            foreach (string hw2Prog in listOfHardware2ProgramRefIds)
            {
                string manufKey = GetManufacturerRefIdFromHardware2Program(hw2Prog);
                if (manuf != manufKey)
                {
                    if (string.IsNullOrEmpty(manuf) == false)
                    {
                        result.Add(manuf, list);
                        list = new List<string>();
                    }

                    manuf = manufKey;
                    list.Add(hw2Prog);
                }
                else
                {
                    list.Add(hw2Prog);
                }
            }

            if( list.Count != 0 && string.IsNullOrEmpty(manuf) == false)
            {
                result.Add(manuf, list);
            }
            return result;
        }

        /// <summary>
        /// Same run splitting as CreateDictionaryOfHw2ProgToManufacturer, keyed by the prefix of
        /// each product id.
        /// </summary>
        private Dictionary<string, List<string>> CreateDictionaryOfProductToManufacturer(IEnumerable<string> listOfProductRefIds)
        {
            var result = new Dictionary<string, List<string>>();

            string manuf = "";
            var list = new List<string>();
            foreach (string product in listOfProductRefIds)
            {
                string manufKey = GetManufacturerRefIdFromProductRefId(product);
                if (manuf != manufKey)
                {
                    if (string.IsNullOrEmpty(manuf) == false)
                    {
                        result.Add(manuf, list);
                        list = new List<string>();
                    }

                    manuf = manufKey;
                    list.Add(product);
                }
                else
                {
                    list.Add(product);
                }
            }

            if (list.Count != 0 && string.IsNullOrEmpty(manuf) == false)
            {
                result.Add(manuf, list);
            }

            return result;
        }

        /// <summary>
        /// The manufacturer ref id is the first six characters, uppercased; m-0083_H-12 gives
        /// M-0083. An id shorter than six characters makes Substring throw.
        /// </summary>
        private static string GetManufacturerRefIdFromHardware2Program(string refId)
        {
            return refId.Substring(0, 6).ToUpper();
        }

        /// <summary>
        /// Looks up the Product element by Id. A missing element or attribute leaves the order
        /// number or name empty instead of failing.
        /// </summary>
        private Product FillProductInfoWithData(XmlDocument hardwareDoc, string productRefId)
        {
            var namespaceManager = new XmlNamespaceManager(hardwareDoc.NameTable);
            namespaceManager.AddNamespace("knx", GetNamespaceFromDocument(hardwareDoc));

            XmlNode productNode =
                hardwareDoc.SelectSingleNode(
                    string.Format("knx:KNX/knx:ManufacturerData/knx:Manufacturer/knx:Hardware/knx:Hardware" +
                                  "/knx:Products/knx:Product[@Id='{0}']",
                                  productRefId), namespaceManager);

            string orderNumber = "";
            string name = "";

            if (productNode != null)
            {
                if (productNode.Attributes["OrderNumber"] != null)
                {
                    orderNumber = productNode.Attributes["OrderNumber"].Value;
                }

                if(productNode.Attributes["Text"] != null)
                {
                    name = productNode.Attributes["Text"].Value;
                }
            }

            return new Product(orderNumber, name);
        }

        /// <summary>
        /// Each manufacturer's catalogue is TempFolder/&lt;manufacturer ref id&gt;/Hardware.xml;
        /// Load throws if it is missing.
        /// </summary>
        private XmlDocument LoadHardwareDocument(string manufacturerRefId)
        {

            string fullPath = Path.Combine(Path.Combine(TempFolder, manufacturerRefId), "Hardware.xml");
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(fullPath);

            return doc;
        }

        /// <summary>
        /// Same rule as GetManufacturerRefIdFromHardware2Program: the six-character prefix,
        /// uppercased.
        /// </summary>
        private static string GetManufacturerRefIdFromProductRefId(string productRefId)
        {
            return productRefId.Substring(0, 6).ToUpper();
        }

        /// <summary>
        /// Works in two steps. The ComObjectRef with this Id names, through its RefId, the
        /// ComObject in the program's ComObjectTable. The table entry supplies the base values, and
        /// any attribute present on the ref overrides them. For example, a ref carrying only Text
        /// keeps the table's Name, Number, size and flags but replaces the description.
        /// </summary>
        private ComObject FillComObjectWithData(XmlDocument progDoc, string comObjectRefId)
        {
            var namespaceManager = new XmlNamespaceManager(progDoc.NameTable);
            namespaceManager.AddNamespace("knx", GetNamespaceFromDocument(progDoc));

            XmlNode comRef = progDoc.SelectSingleNode(
                string.Format("knx:KNX/knx:ManufacturerData/knx:Manufacturer/knx:ApplicationPrograms" +
                "/knx:ApplicationProgram/knx:Static/knx:ComObjectRefs/knx:ComObjectRef[@Id='{0}']",
                comObjectRefId),
                namespaceManager);

            string refId = comRef.Attributes["RefId"].Value;
            XmlNode comObj = progDoc.SelectSingleNode(
                string.Format("knx:KNX/knx:ManufacturerData/knx:Manufacturer/knx:ApplicationPrograms" +
                "/knx:ApplicationProgram/knx:Static/knx:ComObjectTable/knx:ComObject[@Id='{0}']",
                refId),
                namespaceManager);

            ComObject comObject = InitializeComObjectFromBase(comObj);

            PatchComObjectWithRefValues(comRef, ref comObject);
            return comObject;
        }

        /// <summary>
        /// Overrides only the attributes present on the ref. ObjectSize updates SizeInBit and
        /// ObjectLength together, so both stay derived from the same value.
        /// </summary>
        private static void PatchComObjectWithRefValues(XmlNode comObjectRefNode, ref ComObject comObject)
        {
            if(comObjectRefNode.Attributes["Name"] != null)
            {
                comObject.Name = comObjectRefNode.Attributes["Name"].Value;
            }

            if(comObjectRefNode.Attributes["Number"] != null)
            {
                comObject.Number = XmlConvert.ToUInt64(comObjectRefNode.Attributes["Number"].Value);
            }

            if(comObjectRefNode.Attributes["Text"] != null)
            {
                comObject.Description = comObjectRefNode.Attributes["Text"].Value;
            }

            if(comObjectRefNode.Attributes["ObjectSize"] != null)
            {
                comObject.SizeInBit =  ConvertValue.ObjectSizeToSizeInBit(comObjectRefNode.Attributes["ObjectSize"].Value);
                comObject.ObjectLength = ConvertValue.ObjectSizeToObjectType(comObjectRefNode.Attributes["ObjectSize"].Value);
            }

            if(comObjectRefNode.Attributes["ReadFlag"] != null)
            {
                comObject.ReadFlag = ConvertValue.EnabledDisabledToBool(comObjectRefNode.Attributes["ReadFlag"].Value);
            }

            if(comObjectRefNode.Attributes["CommunicationFlag"] != null)
            {
                comObject.ComFlag = ConvertValue.EnabledDisabledToBool(comObjectRefNode.Attributes["CommunicationFlag"].Value);
            }

            if(comObjectRefNode.Attributes["TransmitFlag"] != null)
            {
                comObject.TransmitFlag = ConvertValue.EnabledDisabledToBool(comObjectRefNode.Attributes["TransmitFlag"].Value);
            }

            if(comObjectRefNode.Attributes["UpdateFlag"] != null)
            {
                comObject.UpdateFlag = ConvertValue.EnabledDisabledToBool(comObjectRefNode.Attributes["UpdateFlag"].Value);
            }

            if(comObjectRefNode.Attributes["ReadOnInitFlag"] != null)
            {
                comObject.ReadOnInitFlag = ConvertValue.EnabledDisabledToBool(comObjectRefNode.Attributes["ReadOnInitFlag"].Value);
            }

            if(comObjectRefNode.Attributes["WriteFlag"] != null)
            {
                comObject.WriteFlag = ConvertValue.EnabledDisabledToBool(comObjectRefNode.Attributes["WriteFlag"].Value);
            }
        }

        /// <summary>
        /// Starts from a default ComObject and copies each attribute that is present; absent
        /// attributes keep the type's defaults.
        /// </summary>
        private static ComObject InitializeComObjectFromBase(XmlNode node)
        {
            var comObject = new ComObject();
            if (node.Attributes["Name"] != null)
            {
                comObject.Name = node.Attributes["Name"].Value;
            }
            if (node.Attributes["Number"] != null)
            {
                comObject.Number = XmlConvert.ToUInt64(node.Attributes["Number"].Value);
            }
            if (node.Attributes["Text"] != null)
            {
                comObject.Description = node.Attributes["Text"].Value;
            }
            if (node.Attributes["ObjectSize"] != null)
            {
                comObject.SizeInBit = ConvertValue.ObjectSizeToSizeInBit(node.Attributes["ObjectSize"].Value);
                comObject.ObjectLength = ConvertValue.ObjectSizeToObjectType(node.Attributes["ObjectSize"].Value);
            }
            if (node.Attributes["ReadFlag"] != null)
            {
                comObject.ReadFlag = ConvertValue.EnabledDisabledToBool(node.Attributes["ReadFlag"].Value);
            }
            if (node.Attributes["CommunicationFlag"] != null)
            {
                comObject.ComFlag = ConvertValue.EnabledDisabledToBool(node.Attributes["CommunicationFlag"].Value);
            }
            if (node.Attributes["TransmitFlag"] != null)
            {
                comObject.TransmitFlag = ConvertValue.EnabledDisabledToBool(node.Attributes["TransmitFlag"].Value);
            }
            if (node.Attributes["UpdateFlag"] != null)
            {
                comObject.UpdateFlag = ConvertValue.EnabledDisabledToBool(node.Attributes["UpdateFlag"].Value);
            }
            if (node.Attributes["ReadOnInitFlag"] != null)
            {
                comObject.ReadOnInitFlag = ConvertValue.EnabledDisabledToBool(node.Attributes["ReadOnInitFlag"].Value);
            }
            if (node.Attributes["WriteFlag"] != null)
            {
                comObject.WriteFlag = ConvertValue.EnabledDisabledToBool(node.Attributes["WriteFlag"].Value);
            }
            return comObject;
        }

        /// <summary>
        /// The folder is the program id's first six characters, with their case unchanged;
        /// M-0083_A-0001-10-ABCD is read from TempFolder/M-0083/M-0083_A-0001-10-ABCD.xml. A
        /// missing file returns an empty document.
        /// </summary>
        private XmlDocument LoadApplicationProgramDocument(string applicationProgramId)
        {
            var manufacturerId = applicationProgramId.Substring(0, 6);
            var documentString = string.Format("{0}.xml",applicationProgramId);
            string fullPath = Path.Combine(Path.Combine(TempFolder, manufacturerId), documentString);
            var doc = new XmlDocument { XmlResolver = null };
            if (File.Exists(fullPath))
            {
                doc.Load(fullPath);
            }
            return doc;
        }

        /// <summary>
        /// Matches ids of the form M-hhhh_A-hhhh-hh-hhhh, with an optional -Ohhhh, followed by
        /// _O-&lt;object number&gt;_R-&lt;ref number&gt;, where h is a hex digit and each number
        /// has one to five digits. The programid group is everything before _O-;
        /// M-0083_A-0001-10-ABCD_O-3_R-1 yields M-0083_A-0001-10-ABCD.
        /// </summary>
        private static readonly Regex SRegExApplicationProgram = new Regex("(?<programid>M-[0-9a-fA-F]{4}_A-[0-9a-fA-F]{4}-[0-9a-fA-F]{2}-[0-9a-fA-F]{4}(-O[0-9a-fA-F]{4})?)_O-(?<objectnr>[0-9]{1,5})_R-(?<refnr>[0-9]{1,5})", RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// When the id does not match, the group value of the failed match is an empty string, and
        /// that is returned.
        /// </summary>
        private static string GetApplicationProgramIdFromComObjectId(string comObjectId)
        {
            return SRegExApplicationProgram.Match(comObjectId).Groups["programid"].Value;
        }

        private void PersistOutputDocument(XmlDocument outputDoc)
        {
            outputDoc.Save(HsxmlPath);
        }

        /// <summary>
        /// Creates the project root with name and ga-structure taken from the project info, plus
        /// empty devices and group-addresses elements that later steps fill. Any structure value
        /// other than the two- and three-level cases is written as free.
        /// </summary>
        private XmlDocument CreateGroupAddressDocument()
        {
            XmlDocument resultDoc = CreateXmlDocumentWithRootElement("project");

            ProjectInfo projectInfo;
            string projectFolder = Path.Combine(TempFolder, ProjectId);
            ProjectInfoCollector.CollectProjectInfo(projectFolder, out projectInfo, false);

            XmlNode projectNode = resultDoc.GetElementsByTagName("project")[0];

            XmlAttribute projectNameAttribute = resultDoc.CreateAttribute("name");
            projectNameAttribute.Value = projectInfo.Name;

            XmlAttribute projectGroupAddressStructureAttribute = resultDoc.CreateAttribute("ga-structure");
            switch (projectInfo.GaStructure)
            {
                case GroupAddressStructure.TwoLevelStructure:
                    projectGroupAddressStructureAttribute.Value = "two-level";
                    break;
                case GroupAddressStructure.ThreeLevelStructure:
                    projectGroupAddressStructureAttribute.Value = "three-level";
                    break;
                case GroupAddressStructure.FreeStructure:
                    projectGroupAddressStructureAttribute.Value = "free";
                    break;
                default:
                    projectGroupAddressStructureAttribute.Value = "free";
                    break;
            }
            projectNode.Attributes.Append(projectNameAttribute);
            projectNode.Attributes.Append(projectGroupAddressStructureAttribute);

            XmlNode devicesNode = resultDoc.CreateNode("element", "devices", "");
            projectNode.AppendChild(devicesNode);

            XmlNode groupAddressesNode = resultDoc.CreateNode("element", "group-addresses", "");
            projectNode.AppendChild(groupAddressesNode);

            return resultDoc;
        }

        /// <summary>
        /// Writes ranges first and addresses second, because each address is appended under its
        /// range's node, found through the temporary id attribute. Ranges with an empty parent id
        /// go directly under group-addresses. Other ranges are placed by id, which depends on
        /// ListOfGroupRanges listing parents first. Once everything is placed, the id attributes
        /// are removed.
        /// </summary>
        private void WriteGroupAddressesToOutput(XmlDocument document)
        {
            XmlNode groupAddressesNode = document.GetElementsByTagName("group-addresses")[0];
            foreach (GroupRange groupRange in ListOfGroupRanges)
            {
                XmlNode xmlNode = CreateRangeNodeFromGroupRange(document, groupRange);
                if (string.IsNullOrEmpty(groupRange.ParentRangeId))
                {
                    groupAddressesNode.AppendChild(xmlNode);
                }
                else
                {
                    string xPath = string.Format("//range[@id =\"{0}\"]",groupRange.ParentRangeId);
                    XmlNode parentNode = document.SelectSingleNode(xPath);
                    if (parentNode != null)
                    {
                        parentNode.AppendChild(xmlNode);
                    }
                    else
                    {
                        WriteLog("GroupRange with parent GroupRange that cannot be found. This project is defect.");
                        _lastEncounteredError = ErrorCode.Unexpected;
                    }
                }
            }

            // An address with an empty parent id is logged and left out of the output.
            foreach (GroupAddress groupAddress in ListOfGroupAddresses)
            {
                if(string.IsNullOrEmpty(groupAddress.ParentGroupRangeId))
                {
                    WriteLog("GroupAddress without a parent GroupRange. The project is defect."); _lastEncounteredError = ErrorCode.Unexpected;
                }
                else
                {
                    XmlNode addressNode = CreateAddressNodeFromGroupAddress(document, groupAddress);
                    string xPath = string.Format("//range[@id = \"{0}\"]", groupAddress.ParentGroupRangeId);
                    XmlNode parentNode = document.SelectSingleNode(xPath);
                    parentNode.AppendChild(addressNode);
                    // Linked addresses are already complete here, because they were collected
                    // while devices were read.
                    AppendLinkedAddressesToNode(document, addressNode, groupAddress);
                }
            }

            RemoveTemporaryIdentifierAttributes(document);
        }

        /// <summary>
        /// The id attributes exist only for the parent lookups above. They are stripped from every
        /// range and ga at any depth so they do not reach the saved file.
        /// </summary>
        private static void RemoveTemporaryIdentifierAttributes(XmlDocument document)
        {
            XmlNodeList ranges = document.SelectNodes("project/group-addresses//range");
            foreach (XmlNode range in ranges)
            {
                if(range.Attributes["id"] != null)
                    range.Attributes.RemoveNamedItem("id");
            }

            XmlNodeList addresses = document.SelectNodes("project/group-addresses//ga");
            foreach (XmlNode address in addresses)
            {
                if (address.Attributes["id"] != null)
                    address.Attributes.RemoveNamedItem("id");
            }
        }

        /// <summary>
        /// Writes a linked-gas element with one linked-ga per linked address, in ascending order;
        /// nothing is written for an address without links. The Sort reorders the GroupAddress's
        /// own list.
        /// </summary>
        private static void AppendLinkedAddressesToNode(XmlDocument document, XmlNode addressNode, GroupAddress groupAddress)
        {
            if (groupAddress.LinkedGroupAddresses.Count == 0)
            {
                return;
            }

            XmlNode xmlNode = document.CreateNode("element", "linked-gas", "");
            groupAddress.LinkedGroupAddresses.Sort();

            foreach (ushort address in groupAddress.LinkedGroupAddresses)
            {
                XmlNode linkedAddressNode = document.CreateNode("element", "linked-ga", "");
                XmlAttribute addressAttribute = document.CreateAttribute("addr");
                addressAttribute.Value = address.ToString();
                linkedAddressNode.Attributes.Append(addressAttribute);
                xmlNode.AppendChild(linkedAddressNode);
            }
            addressNode.AppendChild(xmlNode);
        }

        /// <summary>
        /// id, name, addr, description and comment are always written, the last two possibly empty;
        /// central, sending and unused only when true. sending reflects the connector type seen
        /// last for this address across all devices, and unused is true only if no connector
        /// referenced the address.
        /// </summary>
        private static XmlNode CreateAddressNodeFromGroupAddress(XmlDocument document, GroupAddress address)
        {
            XmlNode xmlNode = document.CreateNode("element", "ga", "");
            
            XmlAttribute idAttribute = document.CreateAttribute("id");
            idAttribute.Value = address.Id;
            xmlNode.Attributes.Append(idAttribute);
            

            XmlAttribute nameAttribute = document.CreateAttribute("name");
            nameAttribute.Value = address.Name;
            xmlNode.Attributes.Append(nameAttribute);
            

            XmlAttribute addressAttribute = document.CreateAttribute("addr");
            addressAttribute.Value = address.Address.ToString();
            xmlNode.Attributes.Append(addressAttribute);
            

            XmlAttribute centralAttribute = document.CreateAttribute("central");
            if (address.Central)
            {
                centralAttribute.Value = XmlConvert.ToString(true);
                xmlNode.Attributes.Append(centralAttribute);
                
            }

            XmlAttribute descriptionAttribute = document.CreateAttribute("description");
            descriptionAttribute.Value = address.Description;
            xmlNode.Attributes.Append(descriptionAttribute);
            

            XmlAttribute commentAttribute = document.CreateAttribute("comment");
            commentAttribute.Value = address.Comment;
            xmlNode.Attributes.Append(commentAttribute);
            

            XmlAttribute sendingAttribute = document.CreateAttribute("sending");
            if (address.Sending)
            {
                sendingAttribute.Value = XmlConvert.ToString(true);
                xmlNode.Attributes.Append(sendingAttribute);
            }

            XmlAttribute unusedAttribute = document.CreateAttribute("unused");
            if (address.Unused)
            {
                unusedAttribute.Value = XmlConvert.ToString(true);
                xmlNode.Attributes.Append(unusedAttribute);
                
            }

            return xmlNode;
        }

        /// <summary>
        /// The attributes are created first and appended together in the order id, name, start,
        /// end.
        /// </summary>
        private static XmlNode CreateRangeNodeFromGroupRange(XmlDocument document, GroupRange range)
        {
            XmlNode xmlNode = document.CreateNode("element", "range", "");

            // id
            XmlAttribute idAttribute = document.CreateAttribute("id");
            idAttribute.Value = range.Id;

            // name
            XmlAttribute nameAttribute = document.CreateAttribute("name");
            nameAttribute.Value = range.Name;

            // start
            XmlAttribute startAttribute = document.CreateAttribute("start");
            startAttribute.Value = range.Start.ToString();

            // end
            XmlAttribute endAttribute = document.CreateAttribute("end");
            endAttribute.Value = range.End.ToString();

            xmlNode.Attributes.Append(idAttribute);
            xmlNode.Attributes.Append(nameAttribute);
            xmlNode.Attributes.Append(startAttribute);
            xmlNode.Attributes.Append(endAttribute);

            return xmlNode;
        }

        /// <summary>
        /// The group lists must be built first, because while devices are written each connector is
        /// resolved against ListOfGroupAddresses by Id.
        /// </summary>
        private void ParseInstallationFileAndAddDeviceInfoToOutputDocument(string installationXmlPath, XmlDocument outputDoc)
        {
            var installationDoc = new XmlDocument { XmlResolver = null };
            installationDoc.Load(installationXmlPath);

            CreateListsOfGroupRangesAndGroupAddresses(installationDoc);

            WriteDeviceInfoToOutputDoc(installationDoc, outputDoc);
        }

        /// <summary>
        /// For every DeviceInstance, appends a dev element with addr, name, description and the two
        /// reference ids that PatchDevices later replaces. Each product, hardware program and com
        /// object id not seen before is registered with a default value, so the manufacturer files
        /// are read only once per id. Only com object instance refs with IsActive true are written;
        /// one without IsActive is skipped. Each written co keeps its RefId and, if it has
        /// connectors, gets an associations element.
        /// </summary>
        private void WriteDeviceInfoToOutputDoc(XmlDocument installationDoc, XmlDocument outputDoc)
        {
            var namespaceManager = new XmlNamespaceManager(installationDoc.NameTable);
            namespaceManager.AddNamespace("knx", GetNamespaceFromDocument(installationDoc));

            XmlNode devicesNode = outputDoc.GetElementsByTagName("devices")[0];

            // //knx:DeviceInstance finds devices at any depth, so a device outside an Area/Line
            // still gets a dev element, with '-' parts in its address.
            XmlNodeList deviceInstances = installationDoc.SelectNodes("//knx:DeviceInstance", namespaceManager);

            if (deviceInstances != null)
                foreach (XmlNode deviceInstance in deviceInstances)
                {
                    XmlNode devNode = outputDoc.CreateNode(XmlNodeType.Element, "dev", "");

                    XmlAttribute nameAttribute = outputDoc.CreateAttribute("name");
                    // name and description are appended even when empty; PatchProductRelatedData
                    // relies on name being present.
                    if (deviceInstance.Attributes["Name"] != null)
                        nameAttribute.Value = deviceInstance.Attributes["Name"].Value;

                    XmlAttribute addressAttribute = outputDoc.CreateAttribute("addr");
                    addressAttribute.Value = CreateIndividualAddress(deviceInstance);

                    XmlAttribute descriptionAttribute = outputDoc.CreateAttribute("description");
                    if (deviceInstance.Attributes["Description"] != null)
                        descriptionAttribute.Value = deviceInstance.Attributes["Description"].Value;

                    XmlAttribute productRefAttribute = outputDoc.CreateAttribute("ProductRefId");
                    // A DeviceInstance without ProductRefId or Hardware2ProgramRefId makes .Value
                    // throw, which ends the run as Unexpected.
                    string productRefId = deviceInstance.Attributes["ProductRefId"].Value;
                    productRefAttribute.Value = productRefId;
                    devNode.Attributes.Append(productRefAttribute);

                    if(_mapOfProductRefIdsToProductInfo.ContainsKey(productRefId) == false)
                    {
                        _mapOfProductRefIdsToProductInfo.Add(productRefId, new Product());                       
                        _listOfProductRefIds.Add(productRefId);
                    }

                    XmlAttribute hw2ProgRefAttribute = outputDoc.CreateAttribute("Hardware2ProgramRefId");
                    string hw2ProgRefId = deviceInstance.Attributes["Hardware2ProgramRefId"].Value;
                    hw2ProgRefAttribute.Value = hw2ProgRefId;

                    devNode.Attributes.Append(hw2ProgRefAttribute);

                    if (_mapOfHw2ProgRefIdsToHw2ProgInfo.ContainsKey(hw2ProgRefId) == false)
                    {
                        _mapOfHw2ProgRefIdsToHw2ProgInfo.Add(hw2ProgRefId, new Hardware2Program());
                        _listOfHardware2ProgramRefIds.Add(hw2ProgRefId);
                    }

                    devNode.Attributes.Append(addressAttribute);
                    devNode.Attributes.Append(nameAttribute);
                    devNode.Attributes.Append(descriptionAttribute);

                    XmlNode comObjInstNode = outputDoc.CreateNode(XmlNodeType.Element, "communication-objects", "");

                    foreach (XmlNode comObjInstanceRef in GetComObjectInstanceRefs(deviceInstance, namespaceManager))
                    {
                        // XmlConvert.ToBoolean accepts true, false, 1 and 0.
                        if (comObjInstanceRef.Attributes["IsActive"] != null && XmlConvert.ToBoolean(comObjInstanceRef.Attributes["IsActive"].Value))
                        {
                            XmlNode coNode = outputDoc.CreateNode(XmlNodeType.Element, "co", "");

                            string comObjectId = comObjInstanceRef.Attributes["RefId"].Value;

                            if (_mapOfComObjectRefIdToComObject.ContainsKey(comObjectId) == false)
                            {
                                // null marks the id as not yet resolved; ParseManufacturerFiles
                                // replaces it.
                                _mapOfComObjectRefIdToComObject.Add(comObjectId,null);
                                _listOfComObjectRefIds.Add(comObjectId);
                            }

                            // Ref Id
                            XmlAttribute refIdAttribute = outputDoc.CreateAttribute("RefId");
                            refIdAttribute.Value = comObjInstanceRef.Attributes["RefId"].Value;

                            coNode.Attributes.Append(refIdAttribute);

                            // Associations
                            Dictionary<GroupAddress, bool> connectors = GetConnectorsFromComObjectInstanceRef(comObjInstanceRef, namespaceManager);

                            if (connectors.Count > 0)
                            {
                                XmlNode assocsNode = outputDoc.CreateNode(XmlNodeType.Element, "associations", "");

                                // find all dependent associations
                                foreach (GroupAddress groupAddress in connectors.Keys)
                                {
                                    XmlNode assocNode = outputDoc.CreateNode(XmlNodeType.Element, "assoc", "");

                                    // Address
                                    XmlAttribute addrAttribute = outputDoc.CreateAttribute("addr");
                                    addrAttribute.Value = groupAddress.Address.ToString();
                                    assocNode.Attributes.Append(addrAttribute);

                                    // Sending
                                    if (connectors[groupAddress])
                                    {
                                        XmlAttribute sendAttribute = outputDoc.CreateAttribute("send");
                                        sendAttribute.Value = XmlConvert.ToString(true);
                                        assocNode.Attributes.Append(sendAttribute);
                                    }

                                    assocsNode.AppendChild(assocNode);

                                    // Runs once per address in the set, so every non-sending
                                    // partner becomes a link of every other address of this
                                    // object.
                                    AddLinkedGroupAddresses(groupAddress, connectors);
                                }

                                coNode.AppendChild(assocsNode);
                            }

                            comObjInstNode.AppendChild(coNode);
                        }
                    }

                    devNode.AppendChild(comObjInstNode);
                    devicesNode.AppendChild(devNode);
                }
        }

        private static string CreateIndividualAddress(XmlNode device)
        {
            string areaAddress = "-";
            string lineAddress = "-";
            string devAddress = "-";

            if (device.Attributes["Address"] != null)
            {
                devAddress = device.Attributes["Address"].Value;
            }

            if (device.ParentNode != null && device.ParentNode.Name.ToUpper() == "LINE")
            {
                if (device.ParentNode.Attributes["Address"] != null)
                    lineAddress = device.ParentNode.Attributes["Address"].Value;

                if (device.ParentNode.ParentNode != null &&
                    device.ParentNode.ParentNode.Name.ToUpper() == "AREA" &&
                    device.ParentNode.ParentNode.Attributes["Address"] != null)
                {
                    areaAddress = device.ParentNode.ParentNode.Attributes["Address"].Value;
                }
            }

            return string.Format("{0}.{1}.{2}", areaAddress, lineAddress, devAddress);
        }

        /// <summary>
        /// Adds to groupAddress every other address of the same object that is not sending, without
        /// duplicates. Sending is read as it stands now, after this object's connectors have been
        /// applied. For example, connectors A (send), B and C give A links to B and C, B a link to
        /// C, and C a link to B.
        /// </summary>
        private static void AddLinkedGroupAddresses(GroupAddress groupAddress, Dictionary<GroupAddress, bool> groupAddresses)
        {
            foreach (GroupAddress address in groupAddresses.Keys)
            {
                if (address != groupAddress && groupAddress.LinkedGroupAddresses.Contains(address.Address) == false && address.Sending == false)
                    groupAddress.LinkedGroupAddresses.Add(address.Address);
            }
        }

        private static XmlNodeList GetComObjectInstanceRefs(XmlNode device, XmlNamespaceManager manager)
        {
            // Only ComObjectInstanceRefs that are direct children of the device are considered.
            return device.SelectNodes("./knx:ComObjectInstanceRefs/knx:ComObjectInstanceRef", manager);
        }

        /// <summary>
        /// Maps each group address referenced by the object's connectors to whether that connector
        /// is a Send element; any other connector element counts as not sending. It also writes
        /// that value into the address's Sending and marks the address as used. Each lookup is a
        /// linear scan of ListOfGroupAddresses by Id. An unknown id is logged and sets Unexpected;
        /// an empty id is skipped.
        /// </summary>
        private Dictionary<GroupAddress, bool> GetConnectorsFromComObjectInstanceRef(XmlNode comObjectInstanceRef, XmlNamespaceManager manager)
        {
            var addressToSending = new Dictionary<GroupAddress, bool>();

            var xPath = "./knx:Connectors/knx:*";
            XmlNodeList connectors = comObjectInstanceRef.SelectNodes(xPath, manager);

            foreach (XmlNode connector in connectors)
            {
                string refId = connector.Attributes["GroupAddressRefId"].Value;

                if (!string.IsNullOrEmpty(refId))
                {
                    GroupAddress address = null;

                    foreach (GroupAddress addr in ListOfGroupAddresses)
                    {
                        if (refId == addr.Id)
                        {
                            address = addr;
                            break;
                        }
                    }

                    if (address != null)
                    {
                        address.Sending = connector.Name == "Send";
                        address.Unused = false;
                        addressToSending.Add(address, address.Sending);
                    }
                    else
                    {
                        WriteLog("A referenced GroupAddress cannot be found. The project is defect.");
                        _lastEncounteredError = ErrorCode.Unexpected;
                    }
                }
            }
            return addressToSending;
        }

        /// <summary>
        /// Finds the first GroupAddresses element. If its first child is a GroupRanges wrapper,
        /// children becomes GroupAddresses' child list, so children[0] is the wrapper and its
        /// children are used. Every child of the chosen element is treated as a top-level range: it
        /// is added with an empty parent id and then walked for nested ranges and addresses.
        /// </summary>
        private void CreateListsOfGroupRangesAndGroupAddresses(XmlDocument installationDoc)
        {
            XmlNodeList children = installationDoc.GetElementsByTagName("GroupAddresses");
            if (children[0].ChildNodes[0].Name == "GroupRanges")
            {
                children = children[0].ChildNodes;
            }

            foreach (XmlNode child in children[0].ChildNodes)
            {
                AddGroupRangeToList(child, string.Empty);
                ParseGroupRanges(child);
            }
        }

        /// <summary>
        /// RangeStart, RangeEnd, Name and Id are required, and start and end must parse as 0–65535.
        /// </summary>
        private void AddGroupRangeToList(XmlNode groupRange, string parentGroupRangeId)
        {
            var range = new GroupRange
                                {
                                    Start = Convert.ToUInt16(groupRange.Attributes["RangeStart"].Value),
                                    End = Convert.ToUInt16(groupRange.Attributes["RangeEnd"].Value),
                                    Name = groupRange.Attributes["Name"].Value,
                                    Id = groupRange.Attributes["Id"].Value,
                                    ParentRangeId = parentGroupRangeId
                                };

            ListOfGroupRanges.Add(range);
        }

        /// <summary>
        /// True only if 0.xml exists at the given path.
        /// </summary>
        private static bool InstallationCanBeFound(string installationXmlPath)
        {
            return File.Exists(installationXmlPath);
        }

        /// <summary>
        /// A depth-first walk that adds each nested range before descending into it, so parents
        /// precede their children in ListOfGroupRanges. Each address is attached to the range
        /// directly enclosing it, and elements with any other name are ignored.
        /// </summary>
        private void ParseGroupRanges(XmlNode parentGroupRange)
        {
            if (parentGroupRange.HasChildNodes == false)
            {
                return;
            }

            foreach (XmlNode node in parentGroupRange.ChildNodes)
            {
                if (node.Name == "GroupRange")
                {
                    if (parentGroupRange.Attributes != null) AddGroupRangeToList(node, parentGroupRange.Attributes["Id"].Value);

                    ParseGroupRanges(node);
                }
                else
                {
                    if (node.Name == "GroupAddress" && parentGroupRange.Attributes != null)
                        AddGroupAddressToList(node, parentGroupRange.Attributes["Id"].Value);
                }
            }
        }

        /// <summary>
        /// Address must parse as 0–65535. Central defaults to false, and Comment and Description
        /// default to empty. Sending starts false and Unused true until a connector referencing the
        /// address changes them.
        /// </summary>
        private void AddGroupAddressToList(XmlNode node, string parentGroupRangeId)
        {
            if (node.Attributes == null)
            {
                return;
            }

            var address = new GroupAddress
            {
                Address = Convert.ToUInt16(node.Attributes["Address"].Value),
                Central = node.Attributes["Central"] != null && XmlConvert.ToBoolean(node.Attributes["Central"].Value),
                Comment = node.Attributes["Comment"] != null ? node.Attributes["Comment"].Value : string.Empty,
                Description = node.Attributes["Description"] != null ? node.Attributes["Description"].Value : string.Empty,
                Id = node.Attributes["Id"].Value,
                Name = node.Attributes["Name"].Value,
                Sending = false,
                Unused = true,
                ParentGroupRangeId = parentGroupRangeId
            };

            ListOfGroupAddresses.Add(address);
        }
    }
}
