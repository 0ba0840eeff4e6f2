using System.Collections.Generic;
using AldeLin.Model.Configuration;
using AldeLin.ViewModelController;

namespace AldeLin.ListAndCard.ActionProcessing
{
    /// <summary>
    /// Queues label printing from a "ZplPrinting.txt" template for the given card field.
    /// </summary>
    internal class PageActionZplPrinting : PageActionOfflinePrinting
    {
        /// <summary>
        /// Initializates a new instance of the <see cref="PageActionZplPrinting"/> class
        /// </summary>
        /// <param name="controllers">The list of controllers to scan through.</param>

        public PageActionZplPrinting(IList<PageControllerBase> controllers, IProgressView progressView)
            : base(controllers, progressView)
        { }

        /// <summary>
        /// Initializates a new instance of the <see cref="PageActionZplPrinting"/> class
        /// </summary>
        /// <param name="actionParams">The PageActionParams object containing the parameters used for printing.</param>

        public PageActionZplPrinting(PageActionParams actionParams)
            : base(actionParams)
        { }

        public void Print(int cardPageIndex, Field field, bool initial,string printerName)
        {
            CardPageInfo cardPageInfo;
            // A null content means nothing is queued and no result item is added.
            string printContent = Prepare(cardPageIndex, field, initial, "ZplPrinting.txt", out cardPageInfo);

            if (printContent != null)
            {
                Result.Items.Add(new ZplPrintingResultItem(cardPageInfo, printContent, printerName,true));
            }
        }
    }
}
