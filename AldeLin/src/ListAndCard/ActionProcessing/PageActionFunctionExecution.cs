/*
 * Runs a card field's function or its on-pressed logic and turns the outcome into result items.
 * Online pages, and PDF, Excel, image or signature fields on any page, execute through
 * FunctionExecuter. Offline pages run OfflineLogicExecutor, whose ModificationResult is spread to
 * other pages and may delete or update the current card. Execute then adds toast or file items and
 * workflow validation, marks the card for close or refresh, and runs field control when initial is
 * true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Card;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Resources.Strings;
using AldeLin.WebService.Exceptions;
using AldeLin.Model;
using AldeLin.Utils;

using AldeLin.ViewModelController;
namespace AldeLin.ListAndCard.ActionProcessing
{
	internal class PageActionFunctionExecution : PageActionBase
	{
		public PageActionFunctionExecution(PageActionParams actionParams) : base(actionParams)
		{

		}

		public PageActionFunctionExecution(IList<PageControllerBase> controllers, IProgressView progressView) : base(controllers, progressView)
		{
			
		}

		/// <summary>
		/// Non-function fields are ignored. A function field of Refresh mobile type only flags the
		/// card for refresh here, leaving the reload to later steps.
		/// </summary>
		public void ExecuteBeforeCardOpening(CardPageInfo cardPageInfo, CardItem cardItem)
		{
			if (!cardItem.Field.IsFunction) return;

			new FunctionExecuter().Execute(cardPageInfo.Card.Page.Name, cardItem.Field.FunctionName, cardPageInfo.Card.Key);

			if (cardItem.Field.MobileType == MobileType.Refresh)
			{
				cardPageInfo.IsRefreshNeeded = true;
			}
		}

		public string Execute(int cardPageIndex, CardItem cardItem, bool initial = true, bool fromFieldControl = false)
		{
			var cardPageInfo = PageInfosManager.GetOpenedCard(cardPageIndex);

			ModificationResult modificationResult = null;
			string msg = null;
			string pdfFile = null;

			bool filesNeedImmediateExec;

			try
			{
				// File-producing fields always execute online, even on an offline page, because
				// their output is a file path.
				filesNeedImmediateExec = cardItem.Field.IsPDF || cardItem.Field.IsExcel || cardItem.Field.IsImageOrSignature;
				if (!cardPageInfo.Page.IsOffline || filesNeedImmediateExec)
				{
					CheckOnlineCall(null, DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallFunctionExecution, cardPageInfo.Card.Page));
					pdfFile = new FunctionExecuter().Execute(cardPageInfo.Card.Page.Name, cardItem.Field, cardPageInfo.Card.Key, null, out msg);
				}
				else
				{
					modificationResult = ExecuteOnPressedScriptOrOperation(cardPageInfo, cardItem.Field, true, fromFieldControl);
				}
			}
			catch (CardNotFoundException ex)
			{
				// The source card is closed only when the missing card is that card; the exception
				// is rethrown either way.
				if (ex.DoesBelongToCard(cardPageInfo.Card)) new PageActionClose(InitParams).Close(cardPageIndex, true);
				throw;
			}

			// The result is spread to other pages before the deletion check, so they update even
			// when the current card is gone.
			SpreadModificationResult(modificationResult);

			if (modificationResult != null && modificationResult.IsCurrentDeleted)
			{
				new PageActionDeletion(InitParams).HandleDeletedCard(cardPageInfo, modificationResult);
				Result.Items.Add(new ToastResultItem(cardPageInfo, Strings.DELETE_COMPLETED));
				if (initial) new PageActionFieldControl(InitParams).Execute();
				return null;
			}

			//show result
			if (cardItem.Field.IsPDF || cardItem.Field.IsExcel || cardItem.Field.IsImageOrSignature)
			{
				// An empty returned path yields an error toast instead of a file item.
				if (String.IsNullOrEmpty(pdfFile))
					Result.Items.Add(new ToastResultItem(cardPageInfo, Strings.ERROR_NO_FILE_SPECIFIED));
				else
				{
          FileToDisplayResultItem fileResultItem;
          if (cardItem.Field.IsPDF || cardItem.Field.IsExcel) {
            fileResultItem = new FileToDisplayResultItem(cardPageInfo, cardItem.Field.IsPDF ? FileToDisplayType.Pdf : FileToDisplayType.Excel, pdfFile);
          } else {
            // Images and signatures are shown as pictures captioned with the field's localized
            // name.
            fileResultItem = new FileToDisplayResultItem(cardPageInfo, FileToDisplayType.Picture, pdfFile, cardItem.Field.LocalizedName);
          }
					Result.Items.Add(fileResultItem);
				}
			}
			else
			{
				Result.Items.Add(new ToastResultItem(cardPageInfo, string.Format("{0} {1}", cardPageInfo.Page.IsOffline ? Strings.FUNCTION_EXECUTED_OFFLINE : Strings.FUNCTION_EXECUTED, cardPageInfo.GetItemCaption(cardItem))));
			}

			//wf mandatory
			if (cardItem.Field.IsWorkflowMandatory)
			{
				Result.Items.Add(new StageManipulationResultItem(cardPageInfo, cardItem.Field, StageManipulationType.Validate));
			}

			//finish
			bool contentUpdated = false;

			// Merging the update counts as content updated, which suppresses the separate refresh
			// below.
			if (modificationResult != null && modificationResult.IsCurrentUpdated)
			{
				SpreadCurrentCardUpdate(cardPageInfo, modificationResult, cardPageInfo.TagName, false, cardPageInfo.Card.Key);
				MergeModifiedCard(cardPageInfo, modificationResult.Current.Card);
				contentUpdated = true;
			}

			//close?
			if (cardItem.Field.MobileType == MobileType.Close)
			{
				cardPageInfo.CloseNeeded = true;

				// The parent is the page one index before the card and is used only when it is a
				// list. For example, a card at index 3 with 2 or more opened pages checks page 2.
				if (cardPageIndex > 1 && PageInfosManager.GetOpenedCount() >= cardPageIndex - 1)
				{
					var parent = PageInfosManager.GetOpened(cardPageIndex - 1) as ListPageInfo;
					if (parent != null)
					{
						parent.IsRefreshNeeded = true;
						parent.ParentCouldBeDeleted = true;
					}
				}

				if (initial)
				{
					if (!String.IsNullOrEmpty(msg))
						new PageActionFieldControl(InitParams).Execute(cardPageIndex, msg);
					else
						new PageActionFieldControl(InitParams).Execute();
				}
				return null;
			}

			//refresh?
			bool refreshNeeded = false;
			if (!contentUpdated)
			{
				// Refresh-type, PDF and Excel fields need a refresh unless the content was already
				// updated; image fields do not.
				if (cardItem.Field.MobileType == MobileType.Refresh || cardItem.Field.IsPDF || cardItem.Field.IsExcel)
				{
					refreshNeeded = true;
				}
			}

			// When initial is true, the refresh is only flagged and field control runs with any
			// message. Otherwise the card is refreshed at once.
			if (initial)
			{
				if (refreshNeeded) cardPageInfo.IsRefreshNeeded = true;
				if (!String.IsNullOrEmpty(msg))
					new PageActionFieldControl(InitParams).Execute(cardPageIndex, msg);
				else
					new PageActionFieldControl(InitParams).Execute();
			}
			else if (refreshNeeded)
			{
				new PageActionRefresh(InitParams).RefreshCard(cardPageIndex, initial);
			}

			return msg;
		}

		/// <summary>
		/// Returns null for online pages, and for template version 0 unless this is a function
		/// call. Function calls go to CallFunction; button presses also require JS support.
		/// </summary>
		public ModificationResult ExecuteOnPressedScriptOrOperation(CardPageInfo cardPageInfo, Field field, bool isFunctionCall, bool fromFieldControl)
		{
			_ProgressView.ProgressMessage = Strings.PLEASE_WAIT;

			if (!cardPageInfo.Page.IsOffline || (cardPageInfo.Page.TemplateVersion == 0 && !isFunctionCall))
			{
				return null;
			}
			if (isFunctionCall)
			{
				return new OfflineLogicExecutor(_ProgressView).CallFunction(cardPageInfo.Card, GetParentCards(cardPageInfo.Index, cardPageInfo.HierarchyItem), cardPageInfo.HierarchyItem, field, fromFieldControl);
			}
      //button pressed script or operation
      if (!MNPlatform.Inst.PlatformBehavior.IsJSSupported) {
        return null;
      }
			return new OfflineLogicExecutor(_ProgressView).HandleButtonPressed(cardPageInfo.Card, GetParentCards(cardPageInfo.Index, cardPageInfo.HierarchyItem), cardPageInfo.HierarchyItem, field, fromFieldControl);
		}

		public void ExecuteOnPressedScriptOrOperation(int cardPageIndex, Field field, bool isFunctionCall, bool initial = true, bool fromFieldControl = false)
		{
			var cardPageInfo = PageInfosManager.GetOpenedCard(cardPageIndex);
			var modificationResult = ExecuteOnPressedScriptOrOperation(cardPageInfo, field, isFunctionCall, fromFieldControl);

			// A null result returns before any toast or field control.
			if (modificationResult == null) return;

			var msg = String.Format("{0} {1}", Strings.FUNCTION_EXECUTED, field.LocalizedName);

			// Only the first matching outcome is reported: current card updated, then current card
			// deleted, then other cards changed.
			if (modificationResult.IsCurrentUpdated)
			{
				HandleRefreshedCurrentCard(cardPageInfo, modificationResult);
				Result.Items.Add(new ToastResultItem(cardPageInfo, msg));
			}
			else if (modificationResult.IsCurrentDeleted)
			{
				new PageActionDeletion(InitParams).HandleDeletedCard(cardPageInfo, modificationResult);
				Result.Items.Add(new ToastResultItem(cardPageInfo, Strings.DELETE_COMPLETED));
			}
			else if (modificationResult.Others.Count() > 0)
			{
				SpreadModificationResult(modificationResult);
				Result.Items.Add(new ToastResultItem(cardPageInfo, msg));
			}

			if (initial) new PageActionFieldControl(InitParams).Execute();
		}
	}
}
