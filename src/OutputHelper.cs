/*
 * Defines the result codes reported by the project collector and the group address layouts a
 * project can declare.
 */
namespace Selsatia.HomeServer.Ets4Xml2Hsxml2
{
   enum ErrorCode             
      {
      Ok = 0,                                    
      ProjectFileDoesNotExist = 1,  
      ResultFileCannotBeCreated = 2,         
      GroupAddressOutOfRange = 3,
      ProjectFolderContainsNoProjectFile = 4,
      NotExactlyOneProjectNodeInXml = 5,
      PasswordIncorrect = 6,
      Unexpected = 7,
      ProjectWithSpecifiedIdNotExist = 8,
      PasswordProtectedZipFileNotExist = 9,
      ProjectIsNotPasswordProtected = 10,
      InvalidNumberOfArguments = 11,
      InstallationFileMissing = 12
   }

   /// <summary>
   /// Only UnknownStructure is numbered explicitly; the others take 0, 1 and 2, so
   /// default(GroupAddressStructure) is TwoLevelStructure.
   /// </summary>
   enum GroupAddressStructure
      {
      TwoLevelStructure,
      ThreeLevelStructure,
      FreeStructure,
      UnknownStructure = 3
      }
}
