using AldeLin.ListAndCard.ActionProcessing;
using AldeLin.Pages;
using System;
using System.Collections.Generic;

namespace AldeLin.ListAndCard
{
    /// <summary>
    /// Interface that implements the methods the AldeLinViewAbstract action listener should, to listen for actions
    /// </summary>
    public interface IListAndCardActionListener : IMenuActionListener
    {
        void OnRefreshFinished();
        /// <summary>
        /// Each inner list holds the page infos for one page.
        /// </summary>
        void OnPageActionProcessed(Exception ex, IList<IList<PageInfo>> allPageInfos, PageActionResult res);
        PageActionStarter CreatePageActionStarter();
    }
}
