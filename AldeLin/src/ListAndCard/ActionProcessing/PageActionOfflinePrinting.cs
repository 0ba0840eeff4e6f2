/*
 * Runs a field's on-press script or operation on an opened card, renders the card as printable
 * text with OfflinePrintingHelper, and writes that text as a UTF-8 file in a fresh temporary
 * folder. The base class does the work in Prepare; PageActionHtmlPrinting names the file
 * OfflinePrinting.html and asks for it to be displayed as HTML.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AldeLin.Card;
using AldeLin.Model.Configuration;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.ViewModelController;

namespace AldeLin.ListAndCard.ActionProcessing
{
    internal class PageActionOfflinePrinting: PageActionBase
    {
        protected PageActionOfflinePrinting(IList<PageControllerBase> controllers, IProgressView progressView)
            : base(controllers, progressView)
        {
        }

        protected PageActionOfflinePrinting(PageActionParams actionParams)
            : base(actionParams)
        {
        }

        /// <summary>
        /// Returns the written file's path, or null when the printing helper produced an empty or
        /// null text; cardPageInfo is set before any return, so the caller can always use it.
        /// </summary>
        protected string Prepare(int cardPageIndex, AldeLin.Model.Configuration.Field field, bool initial, string tempFileName, out CardPageInfo cardPageInfo)
        {
            _ProgressView.ProgressMessage = Strings.PLEASE_WAIT;

            cardPageInfo = PageInfosManager.GetOpenedCard(cardPageIndex);
            var res = new PageActionFunctionExecution(InitParams).ExecuteOnPressedScriptOrOperation(cardPageInfo, field, false, false);

            HandleRefreshedCurrentCard(cardPageInfo, res);

            // Prints the card as refreshed by the script when the script updated it, otherwise the
            // card already on the page; the last argument is true only for ZplTemplate fields.
            var printingResult = new OfflinePrintingHelper(_ProgressView).Prepare(res == null || !res.IsCurrentUpdated ? cardPageInfo.Card : res.Current.Card, field, cardPageInfo.HierarchyItem, field.MobileType == Model.Configuration.MobileType.ZplTemplate);

            // Field control runs before the empty check, so it happens even when nothing is
            // printed.
            if (initial)
            {
                new PageActionFieldControl(InitParams).Execute();
            }

            if (String.IsNullOrEmpty(printingResult))
            {
                return null;
            }

            // A new GUID folder per call keeps repeated prints with the same tempFileName from
            // colliding.
            var filePath = MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetTempDirectory(), Guid.NewGuid().ToString());
            MNPlatform.Inst.SystemFileHelper.CreateDirectory(filePath);
            filePath = MNPlatform.Inst.SystemFileHelper.CombinePath(filePath, tempFileName);

            if (MNPlatform.Inst.SystemFileHelper.IsFileExists(filePath))
            {
                MNPlatform.Inst.SystemFileHelper.DeleteFile(filePath);
            }

            MNPlatform.Inst.SystemFileHelper.Write(filePath, Encoding.UTF8.GetBytes(printingResult));
            return filePath;
        }
    }

    internal class PageActionHtmlPrinting : PageActionOfflinePrinting
    {
        public PageActionHtmlPrinting(IList<PageControllerBase> controllers, IProgressView progressView)
            : base(controllers, progressView)
        {
        }

        public PageActionHtmlPrinting(PageActionParams actionParams)
            : base(actionParams)
        {
        }

        public void Print(int cardPageIndex, AldeLin.Model.Configuration.Field field, bool initial)
        {
            CardPageInfo cardPageInfo;
            var filePath = Prepare(cardPageIndex, field, initial, "OfflinePrinting.html", out cardPageInfo);
            // Nothing is shown when Prepare returned null.
            if (filePath != null)
            {
                Result.Items.Add(new FileToDisplayResultItem(cardPageInfo, FileToDisplayType.Html, filePath, true));
            }
        }
    }
}
