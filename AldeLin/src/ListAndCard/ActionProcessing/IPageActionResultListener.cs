/*
 * Declares a callback that receives a page action's exception, page infos grouped in nested lists,
 * and the result.
 */
namespace AldeLin.ListAndCard.ActionProcessing
{

    public interface IPageActionResultListener
    {
        void OnPageActionProcessed(System.Exception ex, System.Collections.Generic.IList<System.Collections.Generic.IList<AldeLin.ListAndCard.ActionProcessing.PageInfo>> allPageInfos, PageActionResult res);
    }
}
