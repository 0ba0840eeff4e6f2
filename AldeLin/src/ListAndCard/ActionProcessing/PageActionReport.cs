/*
 * Runs reports from an opened card and opens report pages at index 1. Create maps either the whole
 * card or a pressed field to report settings and calls ReportExecuter, then shows a toast, a
 * message box or the resulting file. OpenList and OpenCard close pages from index 1 and add a
 * report list or report card there. Each public entry point checks the online-call setting first.
 */
using System;
using System.Collections.Generic;
using AldeLin.Card;
using AldeLin.Model.Configuration;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.ViewModelController;
using AldeLin.WebService.Exceptions;

namespace AldeLin.ListAndCard.ActionProcessing
{
    internal class PageActionReport : PageActionBase
    {
        public PageActionReport(PageActionParams actionParams)
            : base(actionParams)
        {
        }

        public PageActionReport(IList<PageControllerBase> controllers, IProgressView progressView)
            : base(controllers, progressView)
        {
        }

        /// <summary>
        /// With no card item, the report is named after the card page, treated as PDF with a
        /// returned value, and never closes the card. With a field, its function name and PDF flag
        /// are used, and a value is expected for PDF or Excel output. A Close mobile type asks for
        /// the card to be closed.
        /// </summary>
        public void Create(int cardPageIndex, CardItem cardItem, bool initial)
        {
            var cardPageInfo = PageInfosManager.GetOpenedCard(cardPageIndex);
            if (cardItem == null)
            {
                Create(cardPageIndex, cardPageInfo.Card.Page, cardPageInfo.Card.Page.Name, true, cardPageInfo.Card, true, cardPageInfo.Card.Page.LocalizedName, false, initial);
            }
            else
            {
                Create(cardPageIndex, cardPageInfo.Card.Page, cardItem.Field.FunctionName, cardItem.Field.IsPDF, cardPageInfo.Card, cardItem.Field.IsPDF || cardItem.Field.IsExcel, cardItem.Field.LocalizedName, cardItem.Field.MobileType == MobileType.Close, initial);
            }
        }

        /// <summary>
        /// The listPage argument is the card's own page in both calls above, and functionName
        /// carries a localized name used only in the toast.
        /// </summary>
        private void Create(int cardPageIndex, Page listPage, string reportName, bool isPdf, Card.Card card, bool hasRetrieveValue, string functionName, bool closeNeeded, bool initial)
        {
            CheckOnlineCall(listPage, DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallCreateReport, listPage));

            var cardPageInfo = PageInfosManager.GetOpenedCard(cardPageIndex);
            var reportResult = ReportExecuter.ExecuteReport(listPage, reportName, isPdf, card, hasRetrieveValue);

            // Without a returned value the card is only flagged with CloseNeeded; a non-empty
            // result goes to field control on the initial call.
            if (!hasRetrieveValue)
            {
                Result.Items.Add(new ToastResultItem(cardPageInfo, Strings.FUNCTION_EXECUTED + functionName));
                cardPageInfo.CloseNeeded = closeNeeded;
                if (initial && !String.IsNullOrEmpty(reportResult))
                {
                    new PageActionFieldControl(InitParams).Execute(cardPageIndex, reportResult);
                }
            }
            else
            {
                // With a returned value the card is closed at once, before the result is shown;
                // cardPageInfo was read before the close, so it is still used for the result
                // items.
                if (closeNeeded)
                {
                    PageInfosManager.Close(cardPageIndex);
                }
                if (String.IsNullOrEmpty(reportResult))
                {
                    ShowMessageBox(cardPageInfo, Strings.ERROR_CREATEREPORT_FAILED, Strings.WARNING_NO_REPORT_DATA);
                }
                else
                {
                    // ReportExecuter.IsPdfReport decides between PDF and HTML display, independent
                    // of the isPdf argument.
                    Result.Items.Add(new FileToDisplayResultItem(cardPageInfo, ReportExecuter.IsPdfReport(reportResult) ? FileToDisplayType.Pdf : FileToDisplayType.Html, reportResult, false));
                }
            }
        }

        public void OpenList(Page page)
        {
            CheckOnlineCall(page, DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallOpenReportList, page));

            var closeResult = new PageActionClose(InitParams).Close(1, false);
            if (!closeResult)
                return;
            
            // Loaded with no filters, then added at index 1 with an empty ListFilter.
            var list = new AldeLin.List.ListDownloader().LoadOrDownload(new List.ListDownloadParam(page)
            {
                ProgressView = _ProgressView,
                IsConnectedOffline = IsStartedInConnectedOfflineMode
            });
            PageInfosManager.Add(new ListPageInfo(1, TagNameHelper.GetListTagNameByPage(page), page, list,
                                        new List.Filter.ListFilter(), null,
                                        null, null, true, false, false, null, ListAndCardControllerBase.FavoriteMenu.Add, null, null));
        }

        public void OpenCard(Page page)
        {
            CheckOnlineCall(page, DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallOpenReportCard, page));
            _ProgressView.ProgressMessage = Strings.PLEASE_WAIT;

            var closeResult = new PageActionClose(InitParams).Close(1, false);
            if (!closeResult)
                return;
            
            Card.Card card;
            try
            {
                card = new CardDownloader().DownloadReport(_ProgressView, page, page, null).Current.Card;
            }
            catch (CardNotFoundException e)
            {
                Trace.LogError(e);
                throw new Exception(Strings.ERROR_NO_CARD_IN_GETCARD);
            }
            AddCardPage(1, TagNameHelper.GetCardTagNameByCard(card), CardControllerType.Report, card, null,
                        CardTitleHelper.GetTitle(card), AddType.AddedExisting, false, false, null, ListAndCardControllerBase.FavoriteMenu.Add, null, false);
        }

    }
}
