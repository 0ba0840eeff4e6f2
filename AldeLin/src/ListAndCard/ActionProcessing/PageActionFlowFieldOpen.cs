/*
 * Opens the page that a flow-field item on an opened card points to: a card, a report or a list,
 * placed after that card. It also picks and opens a card's default drill-down on its own. Each
 * opener reads the card's page info, calls CheckOnlineCall, and closes every page after the card,
 * stopping if that close fails. It then runs the item's function through
 * PageActionFunctionExecution, downloads the target and registers the new page. Any
 * ModificationResult goes to HandleRefreshedCurrentCard, and field control runs unless the open is
 * a default drill-down. List filters come from CollectFlowFieldListFilters, which also keeps a
 * fallback filter without the saved default.
 */
using System.Collections.Generic;

using System.Linq;
using AldeLin.Card;
using AldeLin.List.Filter;
using System;
using AldeLin.Model;
using AldeLin.Utils;
using AldeLin.Offline;
using AldeLin.WebService.Exceptions;
using AldeLin.Resources.Strings;
using AldeLin.List;
using AldeLin.Model.Configuration;

using AldeLin.ViewModelController;
namespace AldeLin.ListAndCard.ActionProcessing
{
	internal class PageActionFlowFieldOpen : PageActionOpen
	{
		public PageActionFlowFieldOpen(PageActionParams actionParams) : base(actionParams)
		{

		}

		public PageActionFlowFieldOpen(IList<PageControllerBase> controllers, IProgressView progressView) : base(controllers, progressView)
		{

		}

		/// <summary>
		/// The report check comes before the flow-field check, so an item that is a flow-field
		/// report opens as a report. Only lists are opened with on-pressed execution turned on. The
		/// method returns false when the item is neither kind, so the caller can handle it some
		/// other way.
		/// </summary>
		public bool Open(int cardPageIndex, CardItem cardItem)
		{
			if (cardItem.IsFlowFieldReport)
			{
				OpenFlowFieldReport(cardPageIndex, cardItem, FlowFieldListOpenType.WithScroll, false);
				return true;
			}
			else if (cardItem.IsFlowField)
			{
				if (cardItem.IsFlowFieldCard)
				{
					OpenFlowFieldCard(cardPageIndex, cardItem, FlowFieldListOpenType.WithScroll, false);
				}
				else
				{
					OpenFlowFieldList(cardPageIndex, cardItem, FlowFieldListOpenType.WithScroll, true, false);
				}
				return true;
			}
			return false;
		}

		public void OpenFlowFieldCard(int cardPageIndex, CardItem cardItem, FlowFieldListOpenType openType, bool isDefaultDrillDown = false)
		{
			_ProgressView.ProgressMessage = Strings.PLEASE_WAIT;

			var cardPageInfo = PageInfosManager.GetOpenedCard(cardPageIndex);

			// The settings id combines the source card page, the field and the target page.
			CheckOnlineCall(cardItem.Relation.RelatedPage, DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallOpenFFCard, cardPageInfo.Card.Page, cardItem.Field, cardItem.Relation.RelatedPage));
		
			// Every page after the source card is closed first; if that close returns false,
			// nothing is opened.
			if (!new PageActionClose(InitParams).Close(cardPageIndex + 1, false)) return;

			ModificationResult modificationResult = null;
			Card.Card flowFieldCard = null;
			try
			{
				new PageActionFunctionExecution(InitParams).ExecuteBeforeCardOpening(cardPageInfo, cardItem);
				// The relation's predefined filters are passed to the download, so the card that
				// is fetched is the one the relation selects.
				var filters = FilterHelper.GetCardPredefinedFilters(cardPageInfo.Card, cardItem.Relation);
				flowFieldCard = new CardDownloader().LoadOrDownload(new CardDownloadParam(cardItem.Relation.RelatedPage) { ProgressView = _ProgressView, Filters = filters, DownloadCacheableImages = true, CallOnOpenFunction = true, IsConnectedOffline = this.IsStartedInConnectedOfflineMode }).Current.Card;
				
       // On offline pages with JS support, button-pressed and on-open logic runs against the
       // freshly loaded card. If the result's Others holds the same card (same page name and same
       // offline id), that modified copy replaces the loaded one, so the new page shows the
       // script's changes.
       if (cardPageInfo.Page.IsOffline) {
         if (MNPlatform.Inst.PlatformBehavior.IsJSSupported) {
           modificationResult = new OfflineLogicExecutor(_ProgressView).HandleButtonPressedAndOnOpen(cardPageInfo.Card, GetParentCards(cardPageInfo.Index, cardPageInfo.HierarchyItem), cardPageInfo.HierarchyItem, cardItem.Field, flowFieldCard.Page, flowFieldCard.OfflineCardId);
         }
         if (modificationResult != null) {
           var foundIt = modificationResult.Others.FirstOrDefault(me => me.Card.Page.Name == flowFieldCard.Page.Name && me.Card.OfflineCardId.Value == flowFieldCard.OfflineCardId.Value);
           if (foundIt != null) {
             flowFieldCard = foundIt.Card;
           }
         }
       }
			}
			catch (CardNotFoundException ex)
			{
				// The source card is closed only when the missing card is the source card itself;
				// the exception is rethrown either way.
				if (ex.DoesBelongToCard(cardPageInfo.Card)) new PageActionClose(InitParams).Close(cardPageIndex, true);
				throw;
			}

			// The hierarchy item ties the new card to its parent card, relation and field.
			var hierarchyItem = HierarchyItemHelper.CreateCardHierarchyItem(cardPageInfo.Card, cardItem.Relation, cardItem.Field, cardPageInfo.HierarchyItem);
			AddCardPage(PageInfosManager.GetOpenedCount(), TagNameHelper.GetCardTagNameByCard(flowFieldCard), CardControllerType.Normal, flowFieldCard, hierarchyItem, null, AddType.AddedExisting, isDefaultDrillDown,
				openType: openType);

			HandleRefreshedCurrentCard(cardPageInfo, modificationResult);

			// Default drill-downs are opened as part of another action, so field control is left
			// to that action.
			if (!isDefaultDrillDown) new PageActionFieldControl(InitParams).Execute();
		}

		public void OpenFlowFieldReport(int cardPageIndex, CardItem cardItem, FlowFieldListOpenType openType, bool isDefaultDrillDown = false)
		{
			_ProgressView.ProgressMessage = Strings.PLEASE_WAIT;

			var cardPageInfo = PageInfosManager.GetOpenedCard(cardPageIndex);

			CheckOnlineCall(cardItem.Relation.RelatedPage, DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallOpenFFReport, cardPageInfo.Card.Page, cardItem.Field, cardItem.Relation.RelatedPage));

			if (!new PageActionClose(InitParams).Close(cardPageIndex + 1, false)) return;

			ModificationResult modificationResult = null;
			Card.Card flowFieldReport;
			try
			{
				new PageActionFunctionExecution(InitParams).ExecuteBeforeCardOpening(cardPageInfo, cardItem);

				// The report is loaded without filters; the relation's predefined filters are
				// instead written into the report's own fields below.
				flowFieldReport = new CardDownloader().LoadOrDownload(new CardDownloadParam(cardItem.Relation.RelatedPage) { ProgressView = _ProgressView, Filters = new List<FilterCriteria>(), DownloadCacheableImages = true, CallOnOpenFunction = true, IsConnectedOffline = this.IsStartedInConnectedOfflineMode }).Current.Card;

        foreach (var predefinedFilter in FilterHelper.GetCardPredefinedFilters(cardPageInfo.Card, cardItem.Relation))
				{
					// Each predefined filter is matched to the report field that has the same
					// name.
					var flowFieldCardItem = flowFieldReport.GetCardItemByField(predefinedFilter.Field.Name);
					var valueToSet = predefinedFilter.FieldValue.GetReal();

					//This workaround was introduced because of having filter values without quotes we have exception during execution of the url
					if (flowFieldCardItem.Field.IsFilter)
					{
						// For filter fields of code or text type, the value is wrapped in single
						// quotes. For example, ABC becomes 'ABC'.
						if (flowFieldCardItem.Field.IsCode || flowFieldCardItem.Field.IsText) //same bug was observed with a text field
						{
							valueToSet = string.Format("'{0}'", valueToSet);
						}
					}

					flowFieldCardItem.SetTextReal(valueToSet);
				}
			}
			catch (CardNotFoundException ex)
			{
				// Unlike the card and list openers, a missing card here never closes the source
				// card; it is logged and replaced by a generic error.
				Trace.LogError(ex);
				throw new Exception(Strings.ERROR_NO_CARD_IN_GETCARD);
			}

			// Report pages get no hierarchy item.
			AddCardPage(PageInfosManager.GetOpenedCount(), TagNameHelper.GetCardTagNameByCard(flowFieldReport), CardControllerType.Report, flowFieldReport, null, null, AddType.AddedExisting, isDefaultDrillDown,
				openType: openType);

			HandleRefreshedCurrentCard(cardPageInfo, modificationResult);

			if (!isDefaultDrillDown) new PageActionFieldControl(InitParams).Execute();
		}

		public void OpenFlowFieldList(int cardPageIndex, CardItem cardItem, FlowFieldListOpenType openType, bool executeOnPressedScriptOrOperation, bool isDefaultDrillDown = false)
		{
			var cardPageInfo = PageInfosManager.GetOpenedCard(cardPageIndex);

			Page page = cardItem.Relation.RelatedPage;

			//check if we already have an opened list page
			var openedPageInfo = PageInfosManager.GetOpened(TagNameHelper.GetListTagNameByPageAndCardItem(page, cardPageInfo.Card, cardItem));
			if (openedPageInfo != null) return;

			CheckOnlineCall(page, DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallOpenFFList, cardPageInfo.Card.Page, cardItem.Field, page));

			_ProgressView.ProgressMessage = Strings.PLEASE_WAIT;

			if (!new PageActionClose(InitParams).Close(cardPageIndex + 1, false)) return;

			ListFilter filter, filterWithoutDefault;
			CollectFlowFieldListFilters(cardPageInfo, cardItem, page, out filter, out filterWithoutDefault);

			//open with default filter (or create first)
			ModificationResult modificationResult = null;
			try
			{
				new PageActionFunctionExecution(InitParams).ExecuteBeforeCardOpening(cardPageInfo, cardItem);
				// On-pressed logic runs only when asked: Open passes true, and default drill-downs
				// pass false.
				if (executeOnPressedScriptOrOperation) modificationResult = new PageActionFunctionExecution(InitParams).ExecuteOnPressedScriptOrOperation(cardPageInfo, cardItem.Field, false, false);
			}
			catch (CardNotFoundException ex)
			{
				Trace.LogError(ex);
				// If the source card itself is missing, it is closed and a generic error is
				// thrown; a missing card other than the source is rethrown unchanged.
				if (ex.DoesBelongToCard(cardPageInfo.Card))
				{
					new PageActionClose(InitParams).Close(cardPageIndex, true);
					throw new Exception(Strings.ERROR_NO_CARD_IN_GETCARD);
				}
				throw;
			}

			IList<ListItem> list;
			ListFilter usedFilter;
			var hierarchyItem = HierarchyItemHelper.CreateCardHierarchyItem(cardPageInfo.Card, cardItem.Relation, cardItem.Field, cardPageInfo.HierarchyItem);
			try
			{
				// The first attempt uses the full filter, which may include the saved default.
				list = new ListDownloader().LoadOrDownload(new ListDownloadParam(page) { ProgressView = _ProgressView, PredefinedFilters = filter.Predefined.Cast<FilterCriteria>().ToList(), ConfiguredFilters = filter.Configured.Cast<FilterCriteria>().ToList(), ParentCardHierarchyItem = hierarchyItem, IsConnectedOffline = this.IsStartedInConnectedOfflineMode });
				usedFilter = filter;
			}
			catch (Exception ex)
			{
				Trace.LogError(ex);
				// If any exception occurs and a saved default exists, the download is retried once
				// without it; a second failure propagates. usedFilter records which filter
				// succeeded, and it feeds the page info and the creation filters.
				if (filterWithoutDefault != null)
				{
					list = new ListDownloader().LoadOrDownload(new ListDownloadParam(page) { ProgressView = _ProgressView, PredefinedFilters = filterWithoutDefault.Predefined.Cast<FilterCriteria>().ToList(), ConfiguredFilters = filterWithoutDefault.Configured.Cast<FilterCriteria>().ToList(), ParentCardHierarchyItem = hierarchyItem, IsConnectedOffline = this.IsStartedInConnectedOfflineMode });
					usedFilter = filterWithoutDefault;
				}
				else
				{
					throw;
				}
			}

			// The list page is registered at the index right after the card, under the same tag
			// name checked above, so a repeated open finds it.
			PageInfosManager.Add(new ListPageInfo(
				cardPageIndex + 1,
				TagNameHelper.GetListTagNameByPageAndCardItem(page, cardPageInfo.Card, cardItem),
				page,
				list,
				usedFilter,
				null,
				GetCreationFilters(page, usedFilter),
				hierarchyItem,
				true,
				isDefaultDrillDown,
				false,
				openType,
				ListAndCardControllerBase.FavoriteMenu.Add,
				null,
				cardPageInfo.GetItemCaption(cardItem)));
      HandleRefreshedCurrentCard(cardPageInfo, modificationResult);
      if (!isDefaultDrillDown) new PageActionFieldControl(InitParams).Execute();
		}

		public static void CollectFlowFieldListFilters(CardPageInfo cardPageInfo, CardItem cardItem, Page flowFieldListPage, out ListFilter filter, out ListFilter filterWithoutDefault)
		{
			CollectFlowFieldListFilters(cardPageInfo.Card, cardItem, flowFieldListPage, out filter, out filterWithoutDefault);
		}

		/// <summary>
		/// Both lookups are keyed by list page, card page and field. With a saved default, filter
		/// holds the relation filters plus the default's predefined and configured filters.
		/// filterWithoutDefault then holds the relation filters plus the page's predefined filters
		/// and own criteria. Without a saved default, filterWithoutDefault stays null.
		/// </summary>
		public static void CollectFlowFieldListFilters(Card.Card card, CardItem cardItem, Page flowFieldListPage, out ListFilter filter, out ListFilter filterWithoutDefault)
		{
			var defaultFilter = SessionManager.Instance.SavedFiltersManager.GetDefault(flowFieldListPage.Name, card.Page.Name, cardItem.Field.Name, false, null);
			var lastUsedFilterOption = SessionManager.Instance.LastUsedFilterOptionManager.GetDefault(flowFieldListPage.Name, card.Page.Name, cardItem.Field.Name, false, null);

			filterWithoutDefault = null;
			var predefinedFilters = FilterHelper.GetCardPredefinedFilters(card, cardItem.Relation)
				.Select(pf => new ListFilterCriteria(pf, ListFilterType.Predefined))
				.ToList();

			if (defaultFilter!= null)
			{
				var filterWithDefault = new List<ListFilterCriteria>();
				filterWithDefault.AddRange(predefinedFilters);

				filterWithoutDefault = new ListFilter(predefinedFilters);
				FilterHelper.AddPagePredefinedFilters(flowFieldListPage, filterWithoutDefault);
        OwnFilterHelper.AddOwnCriteria(filterWithoutDefault, flowFieldListPage);

				if (defaultFilter.PredefinedFilters != null)
				{
					filterWithDefault.AddRange(defaultFilter.PredefinedFilters);
				}

				filter = new ListFilter(filterWithDefault, defaultFilter.ConfiguredFilters);
			}
			else
			{
				var configuredFilters = new List<ListFilterCriteria>();
				// Own criteria are added when no last-used option exists, or when the last-used
				// configured filters include any own criterion.
				if (lastUsedFilterOption == null || lastUsedFilterOption.ConfiguredFilters.Any(f => f.IsOwn))
				{
					OwnFilterHelper.AddOwnCriteria(configuredFilters, flowFieldListPage, false);
				}
				filter = new ListFilter(predefinedFilters, configuredFilters);
			}

			// Page predefined filters are added to filter in both branches.
			FilterHelper.AddPagePredefinedFilters(flowFieldListPage, filter);
		}

		/// <summary>
		/// Uses this action's own Result, so field-control edits made during the action can
		/// suppress the drill-down.
		/// </summary>
		private DefaultDrillDownOpenType GetDefaultDrillDownOpenType(CardPageInfo cardPageInfo, out CardItem drillDownCardItem)
		{
			return GetDefaultDrillDownOpenType(cardPageInfo, Result, out drillDownCardItem);
		}

		/// <summary>
		/// Returns None for sync-failed cards, newly created cards, and cards with no flow-field
		/// item named by the page's DefaultDrillDown. It also returns None when field-control edit
		/// fields exist or the drill-down field is hidden, and on single paging when the drill-down
		/// is tablets-only. Otherwise it maps the target page type: Card or OfflineCard gives Card,
		/// Report gives Report, and any other type gives List. drillDownCardItem may be set even
		/// when None is returned.
		/// </summary>
		public static DefaultDrillDownOpenType GetDefaultDrillDownOpenType(CardPageInfo cardPageInfo, PageActionResult pageActionResult, out CardItem drillDownCardItem)
		{
			drillDownCardItem = null;

			if (cardPageInfo.Type == CardControllerType.SyncFailed || cardPageInfo.Type == CardControllerType.SyncFailedParent) return DefaultDrillDownOpenType.None;
			if (cardPageInfo.JustCreated) return DefaultDrillDownOpenType.None;

			drillDownCardItem = cardPageInfo.Card.Items.FirstOrDefault(cardItem => cardItem.Field.Name == cardPageInfo.Card.Page.DefaultDrillDown && cardItem.IsFlowField);
			if (drillDownCardItem == null) return DefaultDrillDownOpenType.None;
			if (pageActionResult != null)
			{
        bool hasFcEditFields = pageActionResult.FCEditFields.Count() > 0;
        bool hasInvisibleDddFc = cardPageInfo.FieldControl != null && cardPageInfo.FieldControl.Is(cardPageInfo.Card.Page.DefaultDrillDown, FCItemType.Hidden);
				if (hasFcEditFields || hasInvisibleDddFc) return DefaultDrillDownOpenType.None;
			}
			if (MNPlatform.Inst.PlatformBehavior.PagingType == PagingType.Single && cardPageInfo.Card.Page.Tablets_Only_DrillDown) return DefaultDrillDownOpenType.None;

			var drillDownPage = drillDownCardItem.Relation.RelatedPage;
			if (drillDownPage.Type == PageType.Card || drillDownPage.Type == PageType.OfflineCard) return DefaultDrillDownOpenType.Card;
			if (drillDownPage.Type == PageType.Report) return DefaultDrillDownOpenType.Report;
			return DefaultDrillDownOpenType.List;
		}

		public void OpenDefaultDrillDown(CardPageInfo cardPageInfo, bool replace)
		{
			CardItem cardItem;

			var openType = GetDefaultDrillDownOpenType(cardPageInfo, out cardItem);
			if (openType == DefaultDrillDownOpenType.None) return;

			// NoScroll is chosen only for tablets-only drill-downs when paging is not
			// MultiMoreVisible. replace upgrades WithScroll to WithScrollOrReplace but never
			// changes NoScroll. For example, with replace true on MultiMoreVisible paging, the
			// result is WithScrollOrReplace.
			var flowFieldListOpenType = (MNPlatform.Inst.PlatformBehavior.PagingType != PagingType.MultiMoreVisible && cardPageInfo.Card.Page.Tablets_Only_DrillDown) ? FlowFieldListOpenType.NoScroll : FlowFieldListOpenType.WithScroll;
			if (replace && flowFieldListOpenType == FlowFieldListOpenType.WithScroll) flowFieldListOpenType = FlowFieldListOpenType.WithScrollOrReplace;

			if (openType == DefaultDrillDownOpenType.Card)
			{
				// isDefaultDrillDown is true, so these opens skip field control; the list open
				// also skips on-pressed logic.
				new PageActionFlowFieldOpen(InitParams).OpenFlowFieldCard(cardPageInfo.Index, cardItem, flowFieldListOpenType, true);
			}
			else if (openType == DefaultDrillDownOpenType.Report)
			{
				new PageActionFlowFieldOpen(InitParams).OpenFlowFieldReport(cardPageInfo.Index, cardItem, flowFieldListOpenType, true);
			}
			else
			{
				new PageActionFlowFieldOpen(InitParams).OpenFlowFieldList(cardPageInfo.Index, cardItem, flowFieldListOpenType, false, true);
			}
			
		}

	}
}
