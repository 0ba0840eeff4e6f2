/*
 * Runs server-side page functions through the session's SOAP caller and handles the files they
 * return. Plain functions hand back a value through an out parameter. PDF, Excel and image or
 * signature fields instead get a result file, which is moved into a fresh temporary folder under a
 * name built by GetDownloadedTempFilePath. ExecuteBlob covers export, import and delete calls: it
 * reads input files as Base64 and picks a temporary output path when the caller gives none. The
 * two Create methods pack a change-log item and client identifiers into an UploadChangeLogInfo,
 * and the blob variant carries the file content as Base64.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Synchronization;
using AldeLin.Utils;
using AldeLin.WebService.Caller;

// ReSharper disable once CheckNamespace

namespace AldeLin.Card
{
    public class FunctionExecuter
    {
        public const string NO_FUNCTION_RESULT = "-1";
        /// <summary>
        /// Prefixes that GetDownloadedTempFilePath checks on Excel results. The first is matched
        /// against Base64 text and the second against the first bytes of a file; a match turns the
        /// .xls extension into .xlsx.
        /// </summary>
        public const string PKZIP_IDENTIFIER_BASE64 = "UEs";
        public static readonly byte[] PKZIP_IDENTIFIER_ARRAY = new byte[] {0x50, 0x4B};

        /// <summary>
        /// ExecuteBlob treats only EXP as an export that produces a result file; the mode is also
        /// passed through unchanged to the service call.
        /// </summary>
        public enum BlobFunctionMode
        {
            EXP,
            IMP,
            DEL
        }

        /// <summary>
        /// Runs a function with no parameters and without asking for a file result; whatever the
        /// caller returns is discarded.
        /// </summary>
        public void Execute(string pageName, string functionName, string key)
        {
            SessionManager.Instance.SOAPCaller.ExecuteFunction(pageName, functionName, key, null, false);
        }

        /// <summary>
        /// Returns the local path of the moved result file for blob-typed fields, or null
        /// otherwise. For non-blob fields the function's value comes back through returnValue
        /// instead, so callers must check both outputs depending on the field type.
        /// </summary>
        public string Execute(string pageName, Field field, string key, IList<FilterCriteriaCommon> parameters, out string returnValue)
        {
            returnValue = null;

            // This flag both tells the service to deliver a file and decides which of the two
            // result paths below is taken.
            bool isBlobFileResult = field.IsPDF || field.IsExcel || field.IsImageOrSignature;

            IList<FilterCriteriaCommon> convertedParameters = ConvertParameters(parameters);
            FunctionResult functionResult = SessionManager.Instance.SOAPCaller.ExecuteFunction(pageName, field.FunctionName, key, convertedParameters, isBlobFileResult);

            // Non-blob results never touch the file system; returnValue carries the answer and the
            // method returns null.
            if (!isBlobFileResult)
            {
                returnValue = functionResult.ReturnValue;
                return null;
            }

            string resultFilePath = null;
            // When the service gives no file path for a blob field, the method returns null and
            // nothing is moved.
            if (!String.IsNullOrEmpty(functionResult.FilePath))
            {
                resultFilePath = MoveFunctionResultToFile(field, functionResult.FilePath, functionResult.FileName);
            }

            return resultFilePath;
        }

        /// <summary>
        /// Builds a new list rather than editing the input, and returns an empty list, not null,
        /// when parameters is null. Each FieldName must be at least one character long, since
        /// Substring(0, 1) throws on an empty string.
        /// </summary>
        private static IList<FilterCriteriaCommon> ConvertParameters(IList<FilterCriteriaCommon> parameters)
        {
            IList<FilterCriteriaCommon> result = new List<FilterCriteriaCommon>();

            if (parameters != null)
            {
                foreach (FilterCriteriaCommon filterCriteria in parameters)
                {
                    // Lower-cases only the first character, e.g. "CustomerNo" becomes
                    // "customerNo"; the rest of the name and the value are copied as they are.
                    string fieldName = filterCriteria.FieldName.Substring(0, 1).ToLower() + filterCriteria.FieldName.Substring(1);
                    result.Add(new FilterCriteriaCommon(fieldName, filterCriteria.Value));
                }
            }

            return result;
        }

        /// <summary>
        /// Runs an export, import or delete function on a blob field. An input file, if given, is
        /// sent as Base64 together with its name. For exports, the result goes to outputFilePath
        /// when the caller supplies one. Otherwise it goes to a temporary path that is later
        /// renamed, and the returned FunctionResult.FilePath is updated to point at the renamed
        /// file.
        /// </summary>
        public FunctionResult ExecuteBlob(string pageName, Field field, string key, BlobFunctionMode mode, string inputFilePath, string inputFileName, string outputFilePath)
        {
            bool isExport = mode == BlobFunctionMode.EXP;

            string inputFileContent = null;
            if (inputFilePath != null)
            {
                inputFileContent = MNPlatform.Inst.SystemFileHelper.ReadFileContentInBase64(inputFilePath);
                // An explicit inputFileName wins; only when it is null is the name taken from the
                // path.
                if (inputFileName == null)
                {
                    inputFileName = MNPlatform.Inst.SystemFileHelper.GetFileName(inputFilePath);
                }
            }

            string resultFilePath = null;
            if (isExport)
            {
                resultFilePath = outputFilePath;
                // A GUID file name directly in the temp directory gives the service a unique place
                // to write to; the final, readable name is assigned afterwards.
                if (resultFilePath == null)
                {
                    resultFilePath = MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetTempDirectory(), Guid.NewGuid().ToString());
                }
            }

            FunctionResult functionResult = SessionManager.Instance.SOAPCaller.ExecuteBlobFunction(pageName, field.FunctionName, key, isExport, mode, inputFileContent, inputFileName, resultFilePath);
            // Only the self-chosen temp path is moved and renamed; a caller-supplied
            // outputFilePath is left where the caller asked for it.
            if (isExport && outputFilePath == null)
            {
                functionResult.FilePath = MoveFunctionResultToFile(field, functionResult.FilePath, functionResult.FileName);
            }
            return functionResult;
        }

        /// <summary>
        /// Copies the change-log item's identity, texts and error details together with the device
        /// and query ids into an upload record. The given key, status and modified values replace
        /// anything stored on the item itself.
        /// </summary>
        public UploadChangeLogInfo CreateFunctionUploadInfo(ClientInfo clientInfo, VisibleChangeLogItem changeLogItem, string key, CLStatus uploadedState, IList<ChangeLogModifiedValue> modifiedValues)
        {
            UploadChangeLogInfo uploadInfo = new UploadChangeLogInfo
            {
                DeviceId = clientInfo.DeviceId,
                QueryId = clientInfo.QueryId,
                ChangeLogId = changeLogItem.Id,
                CreationTime = changeLogItem.CreationTime,
                PageName = changeLogItem.PageName,
                Id = changeLogItem.CardId,
                Key = key,
                Type = changeLogItem.Type,
                Status = uploadedState,
                Parameters = modifiedValues,
                FirstLine = changeLogItem.FirstLine,
                SecondLine = changeLogItem.SecondLine,
                ErrorType = changeLogItem.ErrorType,
                ErrorMessage = changeLogItem.ErrorText
            };

            return uploadInfo;
        }

        /// <summary>
        /// Builds the upload record for a blob change. A deletion sends only the field name and
        /// reads no file. An upload reads filePath as Base64 into NewValue and shows fileName as
        /// the visible value. The record type is chosen from the deletion flag rather than taken
        /// from the change-log item.
        /// </summary>
        public UploadChangeLogInfo CreateUploadOrDeleteBlobUploadInfo(ClientInfo clientInfo, VisibleChangeLogItem changeLogItem, string key, CLStatus uploadedState, Field functionField, bool deletion, string filePath, string fileName)
        {
            string fileContent = null;
            // filePath is read only for uploads, so it may be null when deletion is true.
            if (!deletion)
            {
                fileContent = MNPlatform.Inst.SystemFileHelper.ReadFileContentInBase64(filePath);
            }

            UploadChangeLogInfo uploadInfo = new UploadChangeLogInfo
            {
                DeviceId = clientInfo.DeviceId,
                QueryId = clientInfo.QueryId,
                ChangeLogId = changeLogItem.Id,
                CreationTime = changeLogItem.CreationTime,
                PageName = changeLogItem.PageName,
                Id = changeLogItem.CardId,
                Key = key,
                Type = deletion ? CLType.BlobDeletion : CLType.BlobUpload,
                Status = uploadedState,
                Parameters = deletion
                                 ? new[] { new ChangeLogModifiedValue { FieldName = functionField.Name } }
                                 : new[]
                                       {
                                           new ChangeLogModifiedValue
                                               {
                                                   FieldName = functionField.Name,
                                                   NewValue = fileContent,
                                                   NewVisibleValue = fileName
                                               }
                                       },
                FirstLine = changeLogItem.FirstLine,
                SecondLine = changeLogItem.SecondLine,
                ErrorType = changeLogItem.ErrorType,
                ErrorMessage = changeLogItem.ErrorText
            };
            return uploadInfo;
        }

        /// <summary>
        /// Picks a unique destination via GetDownloadedTempFilePath, creates its folder if needed,
        /// then moves the file and returns the new path.
        /// </summary>
        private static string MoveFunctionResultToFile(Field field, string filePath, string fileName)
        {
            // The source filePath is passed along so an Excel result can be inspected for its
            // signature bytes; this must happen before MoveFile, while the file still sits at its
            // original path.
            string destinationPath = GetDownloadedTempFilePath(field, fileName, null, filePath);
            string destinationDirectory = MNPlatform.Inst.SystemFileHelper.GetDirectory(destinationPath);
            if (!MNPlatform.Inst.SystemFileHelper.IsDirecoryExists(destinationDirectory))
            {
                MNPlatform.Inst.SystemFileHelper.CreateDirectory(destinationDirectory);
            }
            MNPlatform.Inst.SystemFileHelper.MoveFile(filePath, destinationPath);

            return destinationPath;
        }

        public static string GetDownloadedTempFilePath(Field field, string name, string base64Result, string filePath)
        {
            ISystemFileHelper fileStore = MNPlatform.Inst.SystemFileHelper;
            var tempDir = MNPlatform.Inst.FileHelper.GetTempDirectory();
            // Every call creates a new GUID subfolder, so two results with the same file name
            // never collide. The folder itself is not created here; MoveFunctionResultToFile does
            // that.
            var directoryPath = fileStore.CombinePath(tempDir, Guid.NewGuid().ToString());

            bool fileNameIsEmpty = String.IsNullOrEmpty(name);
            bool fileExtensionIsEmpty = !fileNameIsEmpty && String.IsNullOrEmpty(MNPlatform.Inst.SystemFileHelper.GetFileExtension(name));
            string extension = null;
            // An extension is chosen only when the name is missing or has none; a name such as
            // "report.pdf" is kept as it is. For field types matched by no branch, extension stays
            // null and the name is left unchanged below.
            if (fileNameIsEmpty || fileExtensionIsEmpty)
            {
                if (field.IsPDF || field.IsCacheablePDF)
                {
                    extension = ".pdf";
                }
                else if (field.IsImage || field.IsCacheableImage || field.IsSignature)
                {
                    extension = ".jpg";
                }
                else if (field.IsExcel || field.IsCacheableExcel)
                {
                    extension = ".xls";
                    // Base64 content is checked first; the file on disk is opened only when no
                    // Base64 result is given.
                    if (base64Result != null)
                    {
                        if (base64Result.StartsWith(PKZIP_IDENTIFIER_BASE64))
                        {
                            extension = ".xlsx";
                        }
                    }
                    else if (filePath != null)
                    {
                        try
                        {
                            using (var stream = MNPlatform.Inst.SystemFileHelper.OpenFile(filePath))
                            {
                                var buffer = new byte[PKZIP_IDENTIFIER_ARRAY.Length];
                                int bytesRead = stream.Read(buffer, 0, buffer.Length);

                                // The length check stops a file shorter than two bytes from
                                // matching on leftover zeros in the buffer.
                                if (bytesRead == buffer.Length && buffer[0] == PKZIP_IDENTIFIER_ARRAY[0] && buffer[1] == PKZIP_IDENTIFIER_ARRAY[1])
                                {
                                    extension = ".xlsx";
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A file that cannot be opened or read is only logged, and the
                            // extension stays .xls.
                            Trace.LogError(ex);
                        }
                    }
                }
                else if (field.IsFile || field.IsCacheableFile)
                {
                    // No extension
                    extension = String.Empty;
                }

            }

            // Example: with no name and a PDF field named "Invoice", the result is "Invoice.pdf";
            // with name "report" and an Excel file whose first bytes match, it becomes
            // "report.xlsx".
            if (fileNameIsEmpty)
            {
                // Set file name by field
                name = field.Name + extension;
            }
            else if (fileExtensionIsEmpty)
            {
                name += extension;
            }

            // Characters the platform rejects in file names are replaced by '_' so that the
            // combined path stays usable.
            var invalidFileNameCharacters = MNPlatform.Inst.SystemFileHelper.GetInvalidFileNameChars();
            name = name.ReplaceCharacters(invalidFileNameCharacters, '_');

            var filePathNew = Path.Combine(directoryPath, name);
            return filePathNew;
        }
    }
}
