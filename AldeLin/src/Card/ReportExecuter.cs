/*
 * Runs a named report on the server through the session's SOAP caller. The filters are first
 * converted into field-name and server-filter-string pairs. If no retrieve value is requested, it
 * returns the function's return value. Otherwise it moves the returned file into the temp
 * directory under a name from the server or "report" plus an extension, and returns that path. The
 * extension is pdf when requested; otherwise it is xlsx if the file starts with the zip signature,
 * else xls.
 */
using System;
using System.Collections.Generic;

using AldeLin.Card.Exceptions;
using AldeLin.List;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Utils;

namespace AldeLin.Card
{
    public class ReportExecuter
    {
        public static string ExecuteReport(Page listPage, string reportName, bool isPdf, Card card, bool hasRetrieveValue)
        {
            return ExecuteReport(listPage, reportName, isPdf, card.GetFiltersForReport(), hasRetrieveValue);
        }

        public static string ExecuteReport(Page listPage, string reportName, bool isPdf, IList<FilterCriteria> filters, bool hasRetrieveValue)
        {

            // A page counts as online only if it is neither offline nor an offline page used in
            // online mode; this flag shapes the server filter strings.
            bool isOnline = !listPage.OfflineUsedInOnline && !listPage.IsOffline;

            IList<FilterCriteriaCommon> commonFilters = new List<FilterCriteriaCommon>();
            foreach (var filter in filters)
            {
                commonFilters.Add(new FilterCriteriaCommon(filter.Field.Name, DataDownloader.GetServerFilter(listPage, filter, isOnline)));
            }

            FunctionResult result;
            try
            {
                result = SessionManager.Instance.SOAPCaller.ExecuteReport(reportName, commonFilters, hasRetrieveValue);
            }
            catch (NoFunctionResultException)
            {
                // A report that yields no function result gives null instead of an error.
                return null;
            }

            // Without a retrieve value there is no file to handle, so only the returned string
            // comes back.
            if (!hasRetrieveValue)
            {
                return result.ReturnValue;
            }

            string reportFilePath = null;
            string extension;
            if (isPdf)
            {
                extension = "pdf";
            }
            else
            {
                extension = "xls";

                // Check the first two bytes whether it is a zip or not. The format of xlsx files is zip.
                try
                {
                    using (var resultFile = MNPlatform.Inst.SystemFileHelper.OpenFile(result.FilePath))
                    {
                        var firstTwoBytes = new byte[FunctionExecuter.PKZIP_IDENTIFIER_ARRAY.Length];
                        // A file shorter than the signature, or one that cannot be read, keeps the
                        // "xls" extension. Read errors are logged, not rethrown.
                        if (resultFile.Read(firstTwoBytes, 0, firstTwoBytes.Length) == firstTwoBytes.Length)
                        {
                            if (firstTwoBytes[0] == FunctionExecuter.PKZIP_IDENTIFIER_ARRAY[0] &&
                                firstTwoBytes[1] == FunctionExecuter.PKZIP_IDENTIFIER_ARRAY[1])
                            {
                                extension = "xlsx";
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    Trace.LogError(exc);
                }
            }

            reportFilePath = "report." + extension;
            if (!string.IsNullOrEmpty(result.FileName))
            {
                // Drops any directory part. With no separator, LastIndexOfAny returns -1 and the
                // whole name is kept. For example, "a/b/r.pdf" gives "r.pdf". A server name keeps
                // its own extension, not the computed one.
                var reportFileName = result.FileName.Substring(result.FileName.LastIndexOfAny(new[] { '/', '\\' }) + 1);
                // An empty name, ".", or ".." keeps the default "report." plus the extension.
                if (!string.IsNullOrEmpty(reportFileName) && reportFileName != "." && reportFileName != "..")
                {
                    reportFilePath = reportFileName;
                }
            }
            reportFilePath = MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetTempDirectory(), reportFilePath);

            // The server's result file is moved, not copied, to the new path.
            MNPlatform.Inst.SystemFileHelper.MoveFile(result.FilePath, reportFilePath);

            return reportFilePath;
        }

        public static bool IsPdfReport(string fileName)
        {
            // The check is case-sensitive and does not look for a dot, so "x.PDF" is false.
            return fileName.EndsWith("pdf");
        }

    }
}
