/*
 * Reads the command text stored in a dedicated field of each opened card page and turns it into
 * list filter removal, page refreshes, workflow stage items, toasts and at most one navigation or
 * UI action per call. Execute parses each opened card's commands into a FieldsControl and picks
 * the first page whose commands imply an action. It then removes parent filters, cascades
 * refreshes through parent, child, drill-down and grandparent pages, and stores toasts and stage
 * manipulations in the shared Result. Refreshed pages are tracked in a RefreshedInfo list, so a
 * page is not refreshed twice in one run and cards reloaded along the way can still supply the
 * action. Commands already used are stripped from the card field, and from the local database for
 * offline pages, because close, parent-close and open steps call Execute again for the pages that
 * remain.
 */
using AldeLin.Card;
using AldeLin.List;
using AldeLin.List.Filter;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Resources;
using AldeLin.Utils;
using AldeLin.Utils.Modal;
using AldeLin.WebService.Exceptions;
using AldeLin.WebService.Parser;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AldeLin.ListAndCard.ActionProcessing
{
    /// <summary>
    /// Works on the opened-page stack by index through PageInfosManager and reports back through
    /// the inherited Result items and RefreshedInfos list; several steps re-enter Execute on this
    /// instance or on a new one after pages are closed or opened.
    /// </summary>
    public class PageActionFieldControl : PageActionBase
    {
        #region construct
        public PageActionFieldControl(PageActionParams actionParams)
            : base(actionParams)
        {
        }
        #endregion

        #region public methods / properties
        /// <summary>
        /// Runs with every page's commands read from its own field-control card item; no page gets
        /// a supplied value.
        /// </summary>
        public FieldControlResult Execute()
        {
            return Execute(null, null);
        }

        /// <summary>
        /// fieldControlValuePageIndex and fieldControlValue let the caller supply the command text
        /// for one page instead of reading it from that card's field. Returns the kind of action
        /// performed, or Nothing when no page asked for one or the chosen action did not take
        /// place.
        /// </summary>
        public FieldControlResult Execute(int? fieldControlValuePageIndex, string fieldControlValue)
        {
            // Collects the card pages that take part in this run; every entry ends up with a
            // non-null FieldControl, which HasStageManipulationFC, GetAction and RefreshPages rely
            // on.
            List<CardPageInfo> allCardPages = new List<CardPageInfo>();
            // Starts at index 1, so the page at index 0 is never inspected; the bound is read
            // again on each pass.
            for (int i = 1; i < PageInfosManager.GetOpenedCount(); i++)
            {
                CardPageInfo cardPageInfo;
                string fieldControlStringValue;

                // For the supplied page the given text is used as is, and the page is fetched with
                // GetOpenedCard rather than an as-cast, so it must be a card.
                if (fieldControlValuePageIndex.HasValue && i == fieldControlValuePageIndex.Value)
                {
                    fieldControlStringValue = fieldControlValue;
                    cardPageInfo = PageInfosManager.GetOpenedCard(i);
                }
                else
                {
                    // Pages that are not cards, such as lists, are skipped here.
                    cardPageInfo = PageInfosManager.GetOpened(i) as CardPageInfo;
                    if (cardPageInfo == null)
                    {
                        continue;
                    }

                    // A page without a field of mobile type FieldControl gets an empty
                    // FieldsControl so later code can read it without null checks. It still joins
                    // the run when it waits for a refresh or a close, because RefreshPages and
                    // GetAction also read the page's own IsRefreshNeeded and CloseNeeded flags.
                    Field fieldControlField = cardPageInfo.Card.Page.GetFieldByMobileType(MobileType.FieldControl);
                    if (fieldControlField == null)
                    {
                        cardPageInfo.FieldControl = new FieldsControl();
                        if (!cardPageInfo.IsRefreshNeeded && !cardPageInfo.CloseNeeded)
                        {
                            continue;
                        }

                        allCardPages.Add(cardPageInfo);
                        continue;
                    }
                    fieldControlStringValue = cardPageInfo.Card.GetCardItemByField(fieldControlField.Name).ValueModified.GetReal();
                }

                // Each page's FieldControl is replaced by a fresh parse, so nothing parsed in an
                // earlier run is carried over.
                FieldsControlParser parser = new FieldsControlParser();
                cardPageInfo.FieldControl = parser.Parse(fieldControlStringValue);
                allCardPages.Add(cardPageInfo);
            }

            // Each pair keeps the FieldsControl object as it was when the pair was added; later
            // refreshes and RemoveCommands assign new objects to the page rather than changing
            // this one.
            List<KeyValuePair<CardPageInfo, FieldsControl>> stageManipulationCardPageInfos = new List<KeyValuePair<CardPageInfo, FieldsControl>>();
            CardPageInfo actionCardPageInfo = null;
            FieldsControl actionFieldControl = null;
            // First pass: in page-index order, the first page whose commands imply an action wins.
            // The loop breaks there, so stage manipulations of pages later in the list are not
            // gathered in this pass.
            foreach (CardPageInfo cardPageInfo in allCardPages)
            {
                if (HasStageManipulationFC(cardPageInfo))
                {
                    stageManipulationCardPageInfos.Add(new KeyValuePair<CardPageInfo, FieldsControl>(cardPageInfo, cardPageInfo.FieldControl));
                }

                FieldControlResult possibleAction = GetAction(cardPageInfo);
                if (possibleAction != FieldControlResult.Nothing)
                {
                    actionCardPageInfo = cardPageInfo;
                    actionFieldControl = cardPageInfo.FieldControl;
                    break;
                }
            }

            // Filter removal runs for every collected page before any refresh, so a parent list
            // that loses filters is refreshed and recorded here, and RefreshList then skips it
            // during the cascade.
            List<RefreshedInfo> refreshedInfos = new List<RefreshedInfo>();
            foreach (CardPageInfo cardPageInfo in allCardPages)
            {
                ExecuteParentFilterRemoving(cardPageInfo, cardPageInfo.FieldControl, refreshedInfos);
            }

            // The refresh cascades: RefreshCard re-parses a reloaded card's commands and calls
            // RefreshPages for it, which can add more entries to refreshedInfos.
            foreach (CardPageInfo cardPageInfo in allCardPages)
            {
                RefreshPages(cardPageInfo, refreshedInfos);
            }

            // Toasts are read after the refresh pass, so for a page that was reloaded the toast
            // comes from its newly parsed commands.
            foreach (CardPageInfo cardPageInfo in allCardPages)
            {
               if (cardPageInfo.FieldControl != null)
               {
                  StoreToastMessageInResult(cardPageInfo, cardPageInfo.FieldControl);    
               }
            }

            // Cards reloaded during the cascade, including ones outside allCardPages, are visited
            // in page-index order; list entries and entries without a page are left out.
            var refreshedOrderedCardPageInfos = refreshedInfos.Where(ri => ri.PageInfo != null && ri.PageInfo is CardPageInfo).Select(ri => ri.PageInfo).Cast<CardPageInfo>().OrderBy(cpi => cpi.Index);
            foreach (CardPageInfo cardPageInfo in refreshedOrderedCardPageInfos)
            {
                if (HasStageManipulationFC(cardPageInfo))
                {
                    stageManipulationCardPageInfos.Add(new KeyValuePair<CardPageInfo, FieldsControl>(cardPageInfo, cardPageInfo.FieldControl));
                }

                // A reloaded card supplies the action only when no collected page did; the break
                // then also ends stage collection for later reloaded cards.
                if (actionCardPageInfo == null)
                {
                    var possibleAction = GetAction(cardPageInfo);
                    if (possibleAction != FieldControlResult.Nothing)
                    {
                        actionCardPageInfo = cardPageInfo;
                        actionFieldControl = cardPageInfo.FieldControl;
                        break;
                    }
                }
            }

            // Stage items are added to Result before the action runs, so they come before any
            // items the action adds.
            StoreStageManipulation(stageManipulationCardPageInfos);
            FieldControlResult result = FieldControlResult.Nothing;
            if (actionCardPageInfo != null)
            {
                // When the action's FieldsControl has its source text, a fresh copy is parsed from
                // it, and then the action commands are stripped from every collected and reloaded
                // card and from their stored fields. The nested Execute calls made by close,
                // parent-close and open steps then read command text without those actions.
                if (actionFieldControl.CommandText != null)
                {
                    actionFieldControl = new FieldsControlParser().Parse(actionFieldControl.CommandText);

                    foreach (CardPageInfo cardPageInfo in allCardPages)
                    {
                        RemoveCommands(cardPageInfo, false);
                    }


                    foreach (CardPageInfo cardPageInfo in refreshedInfos.Where(ri => ri.PageInfo != null && ri.PageInfo is CardPageInfo).Select(ri => ri.PageInfo))
                    {
                        RemoveCommands(cardPageInfo, false);
                    }

                }

                // ExecuteAction follows the same priority order as GetAction but can still return
                // Nothing, for example when parent close is requested on a page without a
                // hierarchy item and no later step applies.
                result = ExecuteAction(actionCardPageInfo, actionFieldControl);
                }

            // Merges this run's refreshed entries into the inherited RefreshedInfos. Entries
            // without a PageInfo are always appended, because reference matching would count any
            // two of them as the same page; other entries are appended only if that page object is
            // not already listed.
            foreach (var refreshedInfo in refreshedInfos)
            {
                if (refreshedInfo.PageInfo == null || !ContainsRefreshedPage(refreshedInfo.PageInfo, RefreshedInfos))
                {
                    RefreshedInfos.Add(refreshedInfo);
                }
            }

            return result;
        }

        /// <summary>
        /// Turns each page's workflow requests into StageManipulationResultItem entries, in the
        /// order GetStageManipulatonsFromFieldControl produces them.
        /// </summary>
        private void StoreStageManipulation(List<KeyValuePair<CardPageInfo, FieldsControl>> stageManipulationInfos)
        {
            foreach (var stageManipulationInfo in stageManipulationInfos)
            {
                FieldsControl fc = stageManipulationInfo.Value;
                CardPageInfo cardPageInfo = stageManipulationInfo.Key;
                List<KeyValuePair<StageManipulationType, string>> stageManipulations = GetStageManipulatonsFromFieldControl(fc);
                foreach (KeyValuePair<StageManipulationType, string> fcVal in stageManipulations)
                {
                    // Field-level kinds carry a field name, which is resolved here to the page's
                    // Field.
                    if (fcVal.Key == StageManipulationType.Validate || fcVal.Key == StageManipulationType.ResetField)
                    {
                        Field field = cardPageInfo.Page.GetFieldByName(fcVal.Value);
                        Result.Items.Add(new StageManipulationResultItem(cardPageInfo, field, fcVal.Key));
                    }
                    // Stage-level kinds pass the stage name on exactly as it appears in the
                    // commands.
                    if (fcVal.Key == StageManipulationType.FinishStage || fcVal.Key == StageManipulationType.ResetStage)
                    {
                        Result.Items.Add(new StageManipulationResultItem(cardPageInfo, fcVal.Value, fcVal.Key));
                    }
                    // Whole-workflow kinds have no parameter; the null in the list becomes an
                    // empty string in the result item.
                    if (fcVal.Key == StageManipulationType.Finish || fcVal.Key == StageManipulationType.Reset)
                    {
                        Result.Items.Add(new StageManipulationResultItem(cardPageInfo, string.Empty, fcVal.Key));
                    }
                }
            }
        }

        /// <summary>
        /// Lists a FieldsControl's workflow requests in a fixed order: one Validate and one
        /// ResetField pair per field key, then Finish, Reset, every ResetStage value and every
        /// FinishStage value. Example: a control marking fields A and B as validated and requesting
        /// Finish yields two Validate pairs keyed by A and B, followed by (Finish, null).
        /// </summary>
        public static List<KeyValuePair<StageManipulationType, string>> GetStageManipulatonsFromFieldControl(FieldsControl fc)
        {
            List<KeyValuePair<StageManipulationType, string>> resultList = new List<KeyValuePair<StageManipulationType, string>>();
            // Only the dictionary keys, taken as field names, are used; the values are ignored.
            Dictionary<string, string> valsSFV = fc.GetValues(FCItemType.WorkFlowSetFieldValidated);
            foreach (KeyValuePair<string, string> kv in valsSFV)
            {
                resultList.Add(new KeyValuePair<StageManipulationType, string>(StageManipulationType.Validate, kv.Key));
            }

            Dictionary<string, string> valsWRFV = fc.GetValues(FCItemType.WorkFlowResetFieldValidation);
            foreach (KeyValuePair<string, string> kv in valsWRFV)
            {
                resultList.Add(new KeyValuePair<StageManipulationType, string>(StageManipulationType.ResetField, kv.Key));
            }
            if (fc.StageManipulation.ContainsKey(StageActionType.Finish))
            {
                resultList.Add(new KeyValuePair<StageManipulationType, string>(StageManipulationType.Finish, null)); // tato operacia nema parameter
            }
            if (fc.StageManipulation.ContainsKey(StageActionType.Reset))
            {
                resultList.Add(new KeyValuePair<StageManipulationType, string>(StageManipulationType.Reset, null)); // tato operacia nema parameter
            }
            if (fc.StageManipulation.ContainsKey(StageActionType.ResetStage))
            {
                foreach (string fcVal in fc.StageManipulation[StageActionType.ResetStage])
                {
                    resultList.Add(new KeyValuePair<StageManipulationType, string>(StageManipulationType.ResetStage, fcVal));
                }
            }
            if (fc.StageManipulation.ContainsKey(StageActionType.FinishStage))
            {
                foreach (string fcVal in fc.StageManipulation[StageActionType.FinishStage])
                {
                    resultList.Add(new KeyValuePair<StageManipulationType, string>(StageManipulationType.FinishStage, fcVal));
                }
            }
            return resultList;
        }

        /// <summary>
        /// True when the page's commands contain field-validation or validation-reset entries or
        /// any stage-manipulation entry; the page's FieldControl must not be null.
        /// </summary>
        private static bool HasStageManipulationFC(CardPageInfo cardPageInfo)
        {

            if (cardPageInfo.FieldControl.GetValues(FCItemType.WorkFlowSetFieldValidated).Count > 0)
            {
                return true;
            }
            else if (cardPageInfo.FieldControl.GetValues(FCItemType.WorkFlowResetFieldValidation).Count > 0)
            {
                return true;
            }
            else if (cardPageInfo.FieldControl.StageManipulation.Count > 0)
            {
                return true;
            }
            return false;
        }
        #endregion

        #region private methods
        /// <summary>
        /// Maps a page's commands to the single action they imply, checked in this priority: close
        /// all and open, close parent, creation, next, close (from the commands or from the page's
        /// own CloseNeeded flag), open card, message box, edit field. Only the kind is decided
        /// here; ExecuteAction carries it out.
        /// </summary>
        private FieldControlResult GetAction(CardPageInfo cardPageInfo)
        {
            if (cardPageInfo.FieldControl.CloseAllAndOpenCard != null)
            {
                return FieldControlResult.CloseAndOpen;
            }

            if (cardPageInfo.FieldControl.CloseParentNeeded)
            {
                return FieldControlResult.CloseParent;
            }

            if (cardPageInfo.FieldControl.Creation)
            {
                return FieldControlResult.New;
            }

            if (cardPageInfo.FieldControl.NavigationNext)
            {
                return FieldControlResult.Next;
            }

            if (cardPageInfo.FieldControl.CloseNeeded || cardPageInfo.CloseNeeded)
            {
                return FieldControlResult.Close;
            }

            if (cardPageInfo.FieldControl.CardOpenInformation != null)
            {
                return FieldControlResult.OpenNext;
            }

            if (cardPageInfo.FieldControl.MessageBox != null)
            {
                return FieldControlResult.MessageBox;
            }


            if (cardPageInfo.FieldControl.GetValues(FCItemType.Edit).Count() > 0)
            {
                return FieldControlResult.EditField;
            }

            return FieldControlResult.Nothing;
        }

        /// <summary>
        /// Carries out the action in the same priority order as GetAction. Each step checks its own
        /// condition and returns false or Nothing when it does not apply, so the first step in the
        /// chain that applies is the one that runs.
        /// </summary>
        private FieldControlResult ExecuteAction(CardPageInfo cardPageInfo, FieldsControl fieldControl)
        {
            #region OpenCard
            // If the close-all open finds the target card already open, it yields Nothing and the
            // remaining steps are tried.
            if (fieldControl.CloseAllAndOpenCard != null)
            {
                FieldControlResult executeOpenRes = ExecuteOpen(cardPageInfo, fieldControl, true, true);
                if (executeOpenRes != FieldControlResult.Nothing)
                {
                    return executeOpenRes;
                }
            }
            #endregion


            #region ParentClose
            if (ExecuteParentClose(cardPageInfo, fieldControl))
            {
                return FieldControlResult.CloseParent;
            }
            #endregion

            #region Creation
            if (ExecuteCreation(cardPageInfo, fieldControl))
            {
                return FieldControlResult.New;
            }
            #endregion

            #region Next
            if (ExecuteNext(cardPageInfo, fieldControl))
            {
                return FieldControlResult.Next;
            }
            #endregion

            #region Close
            if (ExecuteClose(cardPageInfo, fieldControl))
            {
                return FieldControlResult.Close;
            }
            #endregion

            #region OpenedCard
            // Opens the card named by CardOpenInformation next to the current page or in its
            // place; ExecuteOpen still prefers CloseAllAndOpenCard whenever that is set.
            FieldControlResult executeOpenRes2 = ExecuteOpen(cardPageInfo, fieldControl, true, false);
            if (executeOpenRes2 != FieldControlResult.Nothing)
            {
                return executeOpenRes2;
            }
            #endregion

            #region MessageBox
            if (StoreMessageBoxInResult(cardPageInfo, fieldControl))
            {
                return FieldControlResult.MessageBox;
            }
            #endregion

            // Last step: an Edit request either selects an editable field for editing or presses
            // the matching toolbar entry.
            if (ExecuteToolbarPressedOrStoreEdit(cardPageInfo, fieldControl))
            {
                return FieldControlResult.EditField;
            }

            return FieldControlResult.Nothing;
        }

        /// <summary>
        /// Toasts do not depend on the chosen action; each collected page with a non-empty toast
        /// adds one item.
        /// </summary>
        private void StoreToastMessageInResult(CardPageInfo cardPageInfo, FieldsControl fieldControl)
        {
            if (String.IsNullOrEmpty(fieldControl.ToastMessage))
            {
                return;
            }

            Result.Items.Add(new ToastResultItem(cardPageInfo, fieldControl.ToastMessage, true));
        }

        /// <summary>
        /// Builds the dialog buttons from the message-box type; a type not covered by the switch
        /// gives an empty button list. Returns false when the commands hold no message box.
        /// </summary>
        private Boolean StoreMessageBoxInResult(CardPageInfo cardPageInfo, FieldsControl fieldControl)
        {
            if (fieldControl.MessageBox == null)
            {
                return false;
            }

            var buttons = new List<ModalDialogButton>();
            switch (fieldControl.MessageBox.Type)
            {
                case FCMessageBoxType.Ok:
                    buttons.Add(new ModalDialogButtonRound(ModalDialogButtonType.OK));
                    break;
                case FCMessageBoxType.OkCancel:
                    buttons.Add(new ModalDialogButtonRound(ModalDialogButtonType.OK));
                    buttons.Add(new ModalDialogButtonRound(ModalDialogButtonType.Cancel));
                    break;
                case FCMessageBoxType.YesNo:
                    buttons.Add(new ModalDialogButtonRound(ModalDialogButtonType.Yes));
                    buttons.Add(new ModalDialogButtonRound(ModalDialogButtonType.No));
                    break;
                case FCMessageBoxType.YesNoCancel:
                    buttons.Add(new ModalDialogButtonRound(ModalDialogButtonType.Yes));
                    buttons.Add(new ModalDialogButtonRound(ModalDialogButtonType.No));
                    buttons.Add(new ModalDialogButtonRound(ModalDialogButtonType.Cancel));
                    break;
            }

            FCMessageBoxResultItem fcRes = new FCMessageBoxResultItem(cardPageInfo)
                                                {
                                                    FCMsgBox = fieldControl.MessageBox,
                                                    Buttons = buttons
                                                };
            Result.Items.Add(fcRes);
            return true;
        }

        /// <summary>
        /// Maps a pressed dialog button back to a message-box answer; every button type other than
        /// OK, Yes and No, including Cancel, maps to Cancel.
        /// </summary>
        public static FCMessageBoxButton GetButtonType(ModalDialogButton button)
        {
            if (button.Type == ModalDialogButtonType.OK)
            {
                return FCMessageBoxButton.Ok;
            }
            else if (button.Type == ModalDialogButtonType.Yes)
            {
                return FCMessageBoxButton.Yes;
            }
            else if (button.Type == ModalDialogButtonType.No)
            {
                return FCMessageBoxButton.No;
            }
            return FCMessageBoxButton.Cancel;
        }

        /// <summary>
        /// Handles Edit requests in two passes. First, the first card item in card order that is
        /// visible by configuration, is editable or a text field, and is marked Edit produces an
        /// FCEditFieldResultItem. Otherwise the field toolbar entries are collected, and for the
        /// first page field marked Edit the matching entry is carried out as if pressed.
        /// </summary>
        private Boolean ExecuteToolbarPressedOrStoreEdit(CardPageInfo cardPageInfo, FieldsControl fieldControl)
        {
            foreach (CardItem ci in cardPageInfo.Card.Items.Where(it => CardController.IsCardItemRowVisibleByConfig(cardPageInfo.Card, it, fieldControl, null, cardPageInfo.Type) &&
                (CardController.IsCardItemEditable(cardPageInfo.Card, it, fieldControl, null) || it.Field.IsText)))
            {
                if (fieldControl.Is(ci.Field.Name, FCItemType.Edit))
                {
                    Result.Items.Add(new FCEditFieldResultItem(cardPageInfo, ci.Field));
                    return true;
                }
            }

            // Groups are flattened so entries nested in submenus are matched too.
            List<MNMenuItem> menuItems = new List<MNMenuItem>();
            new CardToolbarItemCollector(cardPageInfo.Card, fieldControl, null).CollectFieldToolbarItems(menuItems);
            IEnumerable<MNFieldMenuItem> simpleMenuItems = GetAllSimpleMenuItems(menuItems).Cast<MNFieldMenuItem>();

            foreach (Field field in cardPageInfo.Page.Fields)
            {
                // Only the first field marked Edit in page order is handled, because every branch
                // below returns.
                if (fieldControl.Is(field.Name, FCItemType.Edit))
                {
                    IEnumerable<MNMenuItem> mi = simpleMenuItems
                        .Where(m => m.Field.Name == field.Name)
                        .Cast<MNMenuItem>();
                    // With no toolbar entry for the field there is nothing to press, and later
                    // fields are not tried.
                    if (mi.Count() == 0)
                    {
                        return false;
                    }
                    else if (mi.Count() == 1)
                    {
                        // With exactly one entry, the prefix of its id selects the action.
                        MNFieldMenuItem fmi = (MNFieldMenuItem)mi.First();
                        CardItem cardItem = cardPageInfo.Card.GetCardItemByField(fmi.Field);
                        // Display-in-menu entries open the flow field's report, card or list, or
                        // run the field's on-pressed script or operation when the item is not a
                        // flow field.
                        if (fmi.Id.StartsWith("MENU_ID_PREFIX_DISPLAY_IN_MENU_", StringComparison.CurrentCulture))
                        {
                            if (cardItem.IsFlowFieldReport)
                            {
                                new PageActionFlowFieldOpen(InitParams).OpenFlowFieldReport(cardPageInfo.Index, cardItem, FlowFieldListOpenType.WithScroll, false);
                            }
                            else if (cardItem.IsFlowField)
                            {
                                if (cardItem.IsFlowFieldCard)
                                {
                                    new PageActionFlowFieldOpen(InitParams).OpenFlowFieldCard(cardPageInfo.Index, cardItem, FlowFieldListOpenType.WithScroll, false);
                                }
                                else
                                {
                                    new PageActionFlowFieldOpen(InitParams).OpenFlowFieldList(cardPageInfo.Index, cardItem, FlowFieldListOpenType.WithScroll, true, false);
                                }
                            }
                            else
                            {
                                new PageActionFunctionExecution(InitParams).ExecuteOnPressedScriptOrOperation(cardPageInfo, cardItem.Field, false, true);
                            }

                            return true;
                        }
                        else if (fmi.Id.StartsWith("MENU_ID_FUNCTION_", StringComparison.CurrentCulture))
                        {
                            // Function entries create a report when the page is opened as a report
                            // and otherwise execute the field's function.
                            if (cardPageInfo.Type == CardControllerType.Report)
                            {
                                new PageActionReport(InitParams).Create(cardPageInfo.Index, cardItem, true);
                            }
                            else
                            {
                                new PageActionFunctionExecution(InitParams).Execute(cardPageInfo.Index, cardItem, true, true);
                            }
                            return true;
                        }

                        else if (fmi.Id.StartsWith("MENU_ID_PREFIX_HTML_PRINTING", StringComparison.CurrentCulture))
                        {
                            new PageActionHtmlPrinting(InitParams).Print(cardPageInfo.Index, cardItem.Field, true);
                            return true;
                        }
                        else if (fmi.Id.StartsWith("MENU_ID_PREFIX_ZPL_PRINTING", StringComparison.CurrentCulture))
                        {
                            // ZPL printing uses the first configured printer; with no printer
                            // nothing prints, but the entry still counts as handled.
                            if (SessionManager.Instance.PrinterManager.Printers.Count() > 0)
                            {
                                new PageActionZplPrinting(InitParams).Print(cardPageInfo.Index, cardItem.Field, true, SessionManager.Instance.PrinterManager.Printers[0].Name);
                            }
                            return true;
                        }
                        else if (fmi.Id == "MENU_ID_CREATE_REPORT")
                        {
                            // MENU_ID_CREATE_REPORT starts report creation with no card item; this
                            // path, like an id matching no prefix, returns false.
                            new PageActionReport(InitParams).Create(cardPageInfo.Index, null, true);
                        }
                        return false;
                    }
                    else
                    {
                        // With several entries for one field, only upload entries are looked for,
                        // in this order: signature from gallery, blob from camera, blob from
                        // gallery. The flag passed to FileToUploadResultItem is true only for the
                        // camera case, and ids are matched by substring here rather than by
                        // prefix.
                        MNMenuItem signatureUploadFromGalleryMenuItem = mi.FirstOrDefault(mi1 => mi1.Id.Contains("MENU_ID_PREFIX_SIGNATURE_UPLOAD"));
                        if (signatureUploadFromGalleryMenuItem != null)
                        {
                            Result.Items.Add(new FileToUploadResultItem(cardPageInfo, ((MNFieldMenuItem)signatureUploadFromGalleryMenuItem).Field, false));
                            return true;
                        }

                        MNMenuItem blobUploadMenuItem = mi.FirstOrDefault(mi1 => mi1.Id.Contains("MENU_ID_PREFIX_BLOB_UPLOAD_CAMERA"));
                        if (blobUploadMenuItem != null)
                        {
                            Result.Items.Add(new FileToUploadResultItem(cardPageInfo, ((MNFieldMenuItem)blobUploadMenuItem).Field, true));
                            return true;
                        }

                        MNMenuItem blobUploadFromGalleryMenuItem = mi.FirstOrDefault(mi1 => mi1.Id.Contains("MENU_ID_PREFIX_BLOB_UPLOAD_GALLERY"));
                        if (blobUploadFromGalleryMenuItem != null)
                        {
                            Result.Items.Add(new FileToUploadResultItem(cardPageInfo, ((MNFieldMenuItem)blobUploadFromGalleryMenuItem).Field, false));
                            return true;
                        }
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Depth-first flattening: each group is replaced by its leaf items, in order, at any
        /// depth.
        /// </summary>
        private IList<MNMenuItem> GetAllSimpleMenuItems(IList<MNMenuItem> menuItems)
        {
            List<MNMenuItem> result = new List<MNMenuItem>();
            foreach (MNMenuItem menuItem in menuItems)
            {
                if (menuItem is MNMenuItemGroup)
                {
                    result.AddRange(GetAllSimpleMenuItems(((MNMenuItemGroup)menuItem).Items));
                }
                else
                {
                    result.Add(menuItem);
                }
            }
            return result;
        }

        /// <summary>
        /// Works out which neighbouring pages a card's commands or flags ask to refresh and
        /// refreshes them in the order parent, current, drill-down, child, grandparent; it then
        /// strips refresh commands from the card. Neighbours are found by stack position: Index - 1
        /// is the page below and Index + 1 the page above.
        /// </summary>
        private void RefreshPages(CardPageInfo cardPageInfo, List<RefreshedInfo> refreshedInfos)
        {
            bool refreshParent = cardPageInfo.FieldControl.RefreshParent;
            bool refreshCurrent = cardPageInfo.IsRefreshNeeded || cardPageInfo.FieldControl.RefreshCurrent;
            bool refreshChild = cardPageInfo.FieldControl.RefreshChild;
            bool refreshDrillDown = false;
            bool refreshGrandParent = cardPageInfo.FieldControl.RefreshGrandParent;
            bool parentOfParentCouldBeDeleted = false;
            Field drillDownField = null;
            CardItem drillDownCardItem = null;
            Relation drillDownRelation = null;

            // Drill-down refresh is only considered in auto online/offline mode. An unknown field
            // name raises KeyNotFoundException, which is caught so the drill-down is simply not
            // refreshed.
            if (ConnectionStateManager.Inst.IsAutoOnlineOfflineMode && !String.IsNullOrEmpty(cardPageInfo.FieldControl.RefreshDrillDownFieldName))
            {
                try
                {
                    drillDownField = cardPageInfo.Card.Page.GetFieldByName(cardPageInfo.FieldControl.RefreshDrillDownFieldName);
                }
                catch (KeyNotFoundException)
                {
                }
                if (drillDownField != null)
                {
                    drillDownCardItem = cardPageInfo.Card.GetCardItemByField(drillDownField);

                    // It applies only to flow fields that open a card or a list and have a
                    // relation.
                    if (drillDownCardItem.IsFlowFieldCard || drillDownCardItem.IsFlowFieldList)
                    {
                        drillDownRelation = drillDownCardItem.Relation;
                        if (drillDownRelation != null)
                        {
                            refreshDrillDown = true;
                        }
                    }
                }
            }


            // A parent list flagged IsRefreshNeeded also causes a parent refresh, and its
            // ParentCouldBeDeleted value later decides whether a missing card below it is
            // tolerated.
            if(!refreshParent)
            {
                ListPageInfo parentPageInfo = PageInfosManager.GetOpened(cardPageInfo.Index - 1) as ListPageInfo;
                if(parentPageInfo != null && parentPageInfo.IsRefreshNeeded)
                {
                    refreshParent = true;
                    parentOfParentCouldBeDeleted = parentPageInfo.ParentCouldBeDeleted;
                }
            }

            // With nothing to refresh, the method returns before RemoveCommands, so the command
            // text is left as it is.
            if(!refreshParent && !refreshCurrent && !refreshChild && !refreshDrillDown && !refreshGrandParent)
            {
                return;
            }
            if(refreshParent)
            {
                RefreshParent(cardPageInfo, refreshedInfos, parentOfParentCouldBeDeleted);
            }

            if(refreshCurrent)
            {
                RefreshCard(cardPageInfo, refreshedInfos);
                // The flag is cleared after the refresh so the card is not refreshed again for the
                // same reason in a later run.
                cardPageInfo.IsRefreshNeeded = false;
            }

            if (refreshDrillDown)
            {
                bool drillDownRefreshPerformed = false;
                // The test "count - 1 >= Index + 1" means a page exists directly above this card;
                // the cast below expects that page to be a list or a card.
                if (PageInfosManager.GetOpenedCount() - 1 >= cardPageInfo.Index + 1)
                {
                    ListAndCardPageInfo currentDrillDownListAndCardPageInfo = (ListAndCardPageInfo) PageInfosManager.GetOpened(cardPageInfo.Index + 1);
                    // The page above counts as this card's drill-down only if its hierarchy item
                    // names this page and the drill-down field.
                    if(currentDrillDownListAndCardPageInfo.HierarchyItem != null && 
                        cardPageInfo.Page.Name == currentDrillDownListAndCardPageInfo.HierarchyItem.PageName && 
                        cardPageInfo.FieldControl.RefreshDrillDownFieldName == currentDrillDownListAndCardPageInfo.HierarchyItem.FieldName)
                    {
                        drillDownRefreshPerformed = true;
                        var currentDrillDownListPageInfo = currentDrillDownListAndCardPageInfo as ListPageInfo;
                        if (currentDrillDownListPageInfo != null)
                        {
                            RefreshDrillDownList(cardPageInfo, currentDrillDownListPageInfo, refreshedInfos);
                        }
                        else
                        {
                            RefreshCard((CardPageInfo)currentDrillDownListAndCardPageInfo, refreshedInfos);
                        }
                    }
                }

                // When the drill-down page is not open and the session started in connected
                // offline mode, DownloadDrillDownList or DownloadDrillDownCard is called with
                // executeDownload false, so the drill-down is recorded in refreshedInfos but
                // nothing is downloaded here.
                if (!drillDownRefreshPerformed && IsStartedInConnectedOfflineMode)
                {
                    ChangeLogHierarchyItem currentCardHierarchyItem = HierarchyItemHelper.CreateCardHierarchyItem(cardPageInfo.Card, drillDownRelation, drillDownField, cardPageInfo.HierarchyItem);
                    if(drillDownCardItem.IsFlowFieldList)
                    {
                        DownloadDrillDownList(cardPageInfo.Card, drillDownField, drillDownRelation, currentCardHierarchyItem, false, refreshedInfos, _ProgressView);
                    }
                    else
                    {
                        DownloadDrillDownCard(cardPageInfo.Card, drillDownRelation, false, refreshedInfos, _ProgressView);
                    }
                }
            }
            
            // Child refresh: a list directly above is refreshed. A card two pages up is refreshed
            // too, unless it is closing, newly added, or its own commands are about to close it,
            // navigate, create a record or open another card.
            if(refreshChild && PageInfosManager.GetOpenedCount() - 1 >= cardPageInfo.Index + 1)
            {
                PageInfo childPageInfo = PageInfosManager.GetOpened(cardPageInfo.Index + 1);
                if(childPageInfo is ListPageInfo)
                {
                    RefreshList(PageInfosManager.GetOpenedList(cardPageInfo.Index + 1), refreshedInfos);
                }

                if(PageInfosManager.GetOpenedCount() - 1 >= cardPageInfo.Index + 2)
                {
                    CardPageInfo possibleNextRootCardPageInfo = PageInfosManager.GetOpenedCard(cardPageInfo.Index + 2);
                    if (!possibleNextRootCardPageInfo.CloseNeeded && possibleNextRootCardPageInfo.ModificationType != PageModificationType.Added)
                    {
                        if (possibleNextRootCardPageInfo.FieldControl == null || (!possibleNextRootCardPageInfo.FieldControl.CloseNeeded &&
                            possibleNextRootCardPageInfo.FieldControl.CardOpenInformation == null &&
                            !possibleNextRootCardPageInfo.FieldControl.NavigationNext &&
                            !possibleNextRootCardPageInfo.FieldControl.Creation &&
                            possibleNextRootCardPageInfo.FieldControl.CloseAllAndOpenCard == null))
                        {
                            RefreshCard(possibleNextRootCardPageInfo, refreshedInfos);
                        }
                    }
                }
            }

            // Grandparent refresh applies the RefreshParent rules to the parent card, which
            // GetParentCardPageInfo finds through any list in between.
            if(refreshGrandParent)
            {
                CardPageInfo parentCardPageInfo = GetParentCardPageInfo(cardPageInfo);
                if(parentCardPageInfo != null)
                {
                    RefreshParent(parentCardPageInfo, refreshedInfos, parentOfParentCouldBeDeleted);
                }
            }

            // Strips the refresh commands from the card's command text and stored field, so the
            // same refreshes are not repeated when Execute runs again.
            RemoveCommands(cardPageInfo, true);
        }

        /// <summary>
        /// Refreshes what lies directly below a card. With a hierarchy item that names a page, the
        /// page below is a card and is refreshed. Without a page name it is a list, refreshed
        /// together with the card two below when the hierarchy has a parent. A card without a
        /// hierarchy item refreshes the list below only when it has a list page.
        /// </summary>
        private void RefreshParent(CardPageInfo currentCardPageInfo, List<RefreshedInfo> refreshedInfos, bool parentCouldBeDeleted)
        {
            if (currentCardPageInfo.HierarchyItem != null)
            {
                if(!String.IsNullOrEmpty(currentCardPageInfo.HierarchyItem.PageName))
                {
                    RefreshCard(PageInfosManager.GetOpenedCard(currentCardPageInfo.Index - 1), refreshedInfos);
                }
                else
                {
                    RefreshList(PageInfosManager.GetOpenedList(currentCardPageInfo.Index - 1), refreshedInfos);
                    if (currentCardPageInfo.HierarchyItem.ParentHierarchy != null)
                    {
                        CardPageInfo parentCardPageInfo = PageInfosManager.GetOpenedCard(currentCardPageInfo.Index - 2);
                        // If that card no longer exists, it is marked closed when the list allowed
                        // its parent to be deleted; otherwise the CardNotFoundException reaches
                        // the caller of Execute.
                        try
                        {
                            RefreshCard(parentCardPageInfo, refreshedInfos);
                        }
                        catch (CardNotFoundException)
                        {
                            if (parentCouldBeDeleted)
                            {
                                parentCardPageInfo.SetModificationTypeToClosed();
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                }
            }
            else if(currentCardPageInfo.Card.ListPage != null)
            {
                RefreshList(PageInfosManager.GetOpenedList(currentCardPageInfo.Index - 1), refreshedInfos);
            }
        }

        /// <summary>
        /// Returns the nearest card below: two pages down when a list sits in between, one page
        /// down when the page below is a card. Returns null when the page below is neither a list
        /// nor a card, or when the page two down is not a card.
        /// </summary>
        private CardPageInfo GetParentCardPageInfo(CardPageInfo currentCardPageInfo)
        {
            PageInfo parentPageInfo = PageInfosManager.GetOpened(currentCardPageInfo.Index - 1);
            if(!(parentPageInfo is ListAndCardPageInfo))
            {
                return null;
            }
            if(parentPageInfo is ListPageInfo)
            {
                return PageInfosManager.GetOpened(currentCardPageInfo.Index - 2) as CardPageInfo;
            }
            return PageInfosManager.GetOpenedCard(currentCardPageInfo.Index - 1);
        }

        /// <summary>
        /// Strips refresh commands (refresh true) or action commands (refresh false) from the
        /// page's command text, replaces FieldControl with a parse of what remains and writes that
        /// text back into the field-control card item. With no FieldControl or empty command text
        /// nothing changes; with no field-control field only FieldControl is replaced.
        /// </summary>
        private static void RemoveCommands(CardPageInfo cardPageInfo, bool refresh)
        {
            if(cardPageInfo.FieldControl == null || String.IsNullOrEmpty(cardPageInfo.FieldControl.CommandText))
            {
                return;
            }

            string commandToStore;
            if(refresh)
            {
                commandToStore = new FieldsControlParser().RemoveRefreshCommands(cardPageInfo.FieldControl.CommandText);
            }
            else
            {
                commandToStore = new FieldsControlParser().RemoveActionCommands(cardPageInfo.FieldControl.CommandText);
            }

            cardPageInfo.FieldControl = new FieldsControlParser().Parse(commandToStore);

            Field fieldControlField = cardPageInfo.Card.Page.GetFieldByMobileType(MobileType.FieldControl);
            if(fieldControlField == null)
            {
                return;
            }

            CardItem fieldControlItem = cardPageInfo.Card.GetCardItemByField(fieldControlField);
            fieldControlItem.SetRestoredValues(commandToStore, commandToStore, false);

            // For offline pages the stripped text is also saved to the local database under the
            // card's OfflineCardId.
            if (cardPageInfo.Page.IsOffline)
            {
                List<ChangeLogModifiedValue> modifiedValues = new List<ChangeLogModifiedValue>();
                modifiedValues.Add(new ChangeLogModifiedValue {FieldName = fieldControlField.Name, NewValue = commandToStore});
                SessionManager.Instance.DatabaseManager.UpdateCard(cardPageInfo.Page, cardPageInfo.Card.OfflineCardId, modifiedValues);
            }
        }

        /// <summary>
        /// Refreshes a card at most once per run. The page is recorded before its commands are
        /// re-parsed and RefreshPages is called for it, which keeps the cascade from coming back to
        /// it.
        /// </summary>
        private void RefreshCard(CardPageInfo cardPageInfo, List<RefreshedInfo> refreshedInfos)
        {
            if(ContainsRefreshedPage(cardPageInfo, refreshedInfos))
            {
                return;
            }

            // In a session started in connected offline mode the server refresh is skipped, but
            // the page is still recorded and its commands are read again.
            if (!IsStartedInConnectedOfflineMode)
            {
                new PageActionRefresh(InitParams).RefreshCardSimple(cardPageInfo);
            }
            
            refreshedInfos.Add(new RefreshedInfo(cardPageInfo));

            Field fieldControlField = cardPageInfo.Card.Page.GetFieldByMobileType(MobileType.FieldControl);
            if(fieldControlField == null)
            {
                cardPageInfo.FieldControl = new FieldsControl();
                return;
            }

            FieldsControlParser parser = new FieldsControlParser();
            FieldsControl fieldControl = parser.Parse(cardPageInfo.Card.GetCardItemByField((fieldControlField).Name).ValueModified.GetReal());
            cardPageInfo.FieldControl = fieldControl;

            RefreshPages(cardPageInfo, refreshedInfos);
        }

        /// <summary>
        /// Refreshes a list unless it is already recorded, and returns whether it did.
        /// </summary>
        private bool RefreshList(ListPageInfo listPageInfo, List<RefreshedInfo> refreshedInfos)
        {
            if(ContainsRefreshedPage(listPageInfo, refreshedInfos))
            {
                return false;
            }

            if (!IsStartedInConnectedOfflineMode)
            {
                new PageActionRefresh(InitParams).RefreshListSimple(listPageInfo);
            }
            
            refreshedInfos.Add(new RefreshedInfo(listPageInfo));
            return true;
        }

        /// <summary>
        /// Unlike RefreshList, a drill-down list is refreshed even when it is already recorded;
        /// only the recording avoids duplicates.
        /// </summary>
        private void RefreshDrillDownList(CardPageInfo cardPageInfo, ListPageInfo drillDownListPageInfo, List<RefreshedInfo> refreshedInfos)
        {
            if (!IsStartedInConnectedOfflineMode)
            {
                new PageActionRefresh(InitParams).RefreshListSimple(drillDownListPageInfo, !IsStartedInConnectedOfflineMode);
            }

            if(!ContainsRefreshedPage(drillDownListPageInfo, refreshedInfos))
            {
                refreshedInfos.Add(new RefreshedInfo(drillDownListPageInfo));
            }
        }

        /// <summary>
        /// Compares by reference, so two PageInfo objects for the same page do not match, and a
        /// null pageInfo matches any entry whose PageInfo is null.
        /// </summary>
        public static bool ContainsRefreshedPage(PageInfo pageInfo, List<RefreshedInfo> refreshedInfos)
        {
            foreach(var refreshedInfo in refreshedInfos)
            {
                if(ReferenceEquals(pageInfo, refreshedInfo.PageInfo))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Records a drill-down list as refreshed when refreshedInfos is not null. When
        /// executeDownload is true it also fetches the list in connected offline mode, using
        /// filters copied from the flow field: the filterable set when there is one, otherwise the
        /// configured and predefined copies.
        /// </summary>
        public static void DownloadDrillDownList(Card.Card card, 
            Field field,
            Relation relation, 
            Card.ChangeLogHierarchyItem hierarchyItem, 
            bool executeDownload, 
            List<RefreshedInfo> refreshedInfos,
            IProgressView progressView)
        {
            if (executeDownload)
            {
                CardItem cardItem = card.GetCardItemByField(field);

                ListFilter listConfiguredPredefinedCopiedFilter, filterable;
                PageActionFlowFieldOpen.CollectFlowFieldListFilters(card, cardItem, relation.RelatedPage, out listConfiguredPredefinedCopiedFilter, out filterable);
                ListFilter listFilterSource = filterable ?? listConfiguredPredefinedCopiedFilter;
                var predefinedCopies = listFilterSource.RealPredefinedCopies;
                var configuredCopies = listFilterSource.RealConfiguredCopies;

                new ListDownloader().LoadOrDownload(
                    new ListDownloadParam(relation.RelatedPage)
                        {
                            ProgressView = progressView,
                            PredefinedFilters = predefinedCopies,
                            ConfiguredFilters = configuredCopies,
                            ParentCardHierarchyItem = hierarchyItem,
                            IsConnectedOffline = true
                        });
            }
            if(refreshedInfos != null)
            {
                refreshedInfos.Add(new RefreshedInfo(card, false, field, relation));
            }
        }

        /// <summary>
        /// Records a drill-down card, then downloads it with the card's predefined filters when
        /// executeDownload is true. A CardNotFoundException from either step is logged and
        /// swallowed; if it comes from building the filters, nothing is recorded.
        /// </summary>
        public static void DownloadDrillDownCard(Card.Card card, Relation relation, bool executeDownload, List<RefreshedInfo> refreshedInfos, IProgressView progressView)
        {
            try
            {
                IList<FilterCriteria> predefinedFilters = FilterHelper.GetCardPredefinedFilters(card, relation);
                if (refreshedInfos != null)
                {
                    refreshedInfos.Add(new RefreshedInfo(card, true, null, relation));
                }
                if (executeDownload)
                {
                    new CardDownloader().LoadOrDownload(new CardDownloadParam(relation.RelatedPage)
                                                            {
                                                                ProgressView = progressView,
                                                                Filters = predefinedFilters,
                                                                DownloadCacheableImages = true,
                                                                IsConnectedOffline = true
                                                            });
                }
            }
            catch (CardNotFoundException ex)
            {
                Trace.LogError(ex);
            }
        }

        /// <summary>
        /// Creates a new record through navigation from this page's index; returns false when the
        /// commands ask for no creation.
        /// </summary>
        private bool ExecuteCreation(CardPageInfo cardPageInfo, FieldsControl fieldControl)
        {
            if(fieldControl.Creation == false)
            {
                return false;
            }

            new PageActionNavigation(InitParams).Create(cardPageInfo.Index, true, true);
            return true;
        }

        private bool IsCreation(CardPageInfo cardPageInfo)
        {
            return cardPageInfo.FieldControl.Creation && 
                cardPageInfo.Card.InsertAllowed && 
                cardPageInfo.Card.InsertWithListAllowed &&
                !cardPageInfo.Card.IsInDelayedCreationPhase();
        }

        /// <summary>
        /// Moves from the current card to the next record. An empty parent list is refreshed first,
        /// so the move has the list's items to step through.
        /// </summary>
        private bool ExecuteNext(CardPageInfo cardPageInfo, FieldsControl fieldControl)
        {
            if (fieldControl.NavigationNext == false)
            {
                return false;
            }
            var parentList = PageInfosManager.GetOpened(cardPageInfo.Index - 1) as ListPageInfo;
            if (parentList != null && parentList.ListItems.Count == 0)
            {
                new PageActionRefresh(InitParams).RefreshListSimple(cardPageInfo.Index - 1);
            }
            new PageActionNavigation(InitParams).Move(cardPageInfo.Index, NavigationType.Next, true);
            
            return true;
        }

        /// <summary>
        /// Loads the card named by CloseAllAndOpenCard, or else by CardOpenInformation, and opens
        /// it on the stack. Returns Nothing when no card is named or it is already open; returns
        /// OpenNext when loading fails or the close is refused; otherwise returns CloseAndOpen,
        /// OpenReplaced or OpenNext.
        /// </summary>
        private FieldControlResult ExecuteOpen(CardPageInfo cardPageInfo, FieldsControl fieldControl, bool initial, bool closeAllPage)
        {
            CardOpenInfo coi = fieldControl.CardOpenInformation;
            if (fieldControl.CloseAllAndOpenCard != null)
            {
                coi = fieldControl.CloseAllAndOpenCard;
            }

            if (coi == null)
            {
                return FieldControlResult.Nothing;
            }

            ModificationResult modRes;
            try
            {
                modRes = new CardDownloader().LoadOrDownload(new CardDownloadParam(coi.Page)
                                                                {
                                                                    ProgressView = _ProgressView,
                                                                    Filters = coi.Filters,
                                                                    DownloadCacheableImages = true,
                                                                    CallOnOpenFunction = true,
                                                                    IsConnectedOffline = IsStartedInConnectedOfflineMode
                                                                });
            }
            catch (Exception ex)
            {
                // Any load failure is logged and still reported as OpenNext, with no page closed
                // or added.
                Trace.LogError(ex);
                return FieldControlResult.OpenNext;
            }

            if (IsCardOpened(modRes.Current.Card, cardPageInfo.Index))
            {
                return FieldControlResult.Nothing;
            }

            // The new card replaces the current one when it belongs to the same page and the list
            // below, which shows that page, contains it.
            bool replaced = false;
            if (coi.Page.Name == cardPageInfo.Page.Name)
            {
                PageInfo parentCardInfo = PageInfosManager.GetOpened(cardPageInfo.Index - 1);
                if (parentCardInfo is ListPageInfo)
                {
                    ListPageInfo lpi = (ListPageInfo)parentCardInfo;
                    if (lpi.Page.RelatedPage.Name == cardPageInfo.Page.Name)
                    {
                        if (new ListItemsManager(lpi, false).Contains(modRes.Current.Card))
                        {
                            replaced = true;
                        }
                    }
                }
            }

            // Example with the current card at index 3: a close-all open uses position 1, a
            // replacement uses 3, and a plain open uses 4, the position just above.
            var callerPageIndex = closeAllPage ? 1 : (replaced ? cardPageInfo.Index : cardPageInfo.Index + 1);

            ModificationResult modResClose;
            
            //close card
            if (!new PageActionClose(InitParams).Close(callerPageIndex, false, out modResClose))
            {
                // If PageActionClose refuses to close at that position, nothing is opened.
                return FieldControlResult.OpenNext;
            }

            // The close result is spread to the page below the opening position, and the open
            // result to the new page's own position.
            SpreadModificationResult(modResClose, callerPageIndex - 1);
            //open card
            AddCardPage(callerPageIndex, TagNameHelper.GetCardTagNameByCard(modRes.Current.Card), CardControllerType.Normal, modRes.Current.Card, null, null, AddType.AddedExisting, false, replaced, null, ListAndCardControllerBase.FavoriteMenu.Add, null, replaced);
            SpreadModificationResult(modRes, callerPageIndex);

            // initial is true at both call sites, so the commands of the newly opened card are
            // always run by a separate instance.
            if (initial)
            {
                //vykonanie vnoreneho field control
                new PageActionFieldControl(InitParams).Execute();
            }

            if (closeAllPage)
            {
                return FieldControlResult.CloseAndOpen;
            }

            return replaced ? FieldControlResult.OpenReplaced : FieldControlResult.OpenNext;
        }
        
        /// <summary>
        /// Closes the current card when its commands or its own flag ask for it, clears the flag
        /// and then runs Execute again for the pages left open. The nested result is discarded and
        /// true is returned.
        /// </summary>
        private bool ExecuteClose(CardPageInfo cardPageInfo, FieldsControl fieldControl)
        {
            if(fieldControl.CloseNeeded == false && cardPageInfo.CloseNeeded == false)
            {
                return false;
            }

            ModificationResult modRes;
            
            new PageActionClose(InitParams).Close(cardPageInfo.Index, false, out modRes);

            cardPageInfo.CloseNeeded = false;

            SpreadModificationResult(modRes, cardPageInfo.Index - 1);

            //vykonanie vnoreneho field control
            Execute();
            
            return true;
        }

        /// <summary>
        /// Removes filters from the list below the card. An empty ParentFilterFieldsToRemove means
        /// every configured field filter the list does not own. Example: configured filters A
        /// (own), B and C with names [B] and no barcode snapshot remove B, while an empty list
        /// removes B and C. Returns false only when no removal was requested; a page below that is
        /// not a list gives true with no change.
        /// </summary>
        private bool ExecuteParentFilterRemoving(CardPageInfo cardPageInfo, FieldsControl fieldControl, List<RefreshedInfo> refreshedInfos)
        {
            if (fieldControl.ParentFilterFieldsToRemove == null)
            {
                return false;
            }

            ListPageInfo parentPageInfo = PageInfosManager.GetOpened(cardPageInfo.Index - 1) as ListPageInfo;
            if (parentPageInfo == null)
            {
                return true;
            }

            var removedFieldNames = new List<string>();
            // Only field filters not owned by the list are candidates.
            foreach (var filterCriteria in parentPageInfo.Filter.Configured.Where(fc => fc.IsFieldFilter && !fc.IsOwn))
            {
                
                if(fieldControl.ParentFilterFieldsToRemove.Count() == 0 || 
                    fieldControl.ParentFilterFieldsToRemove.Any(fieldName => fieldName == filterCriteria.Field.Name))
                {
                    removedFieldNames.Add(filterCriteria.Field.Name);
                }
                else if(parentPageInfo.FilterBeforeBarcoding != null)
                {
                    if(!parentPageInfo.FilterBeforeBarcoding.Configured.Any(fcBb => fcBb.Field.Name == filterCriteria.Field.Name))
                    {
                        // Ak vymazavane pole nenajdeme v beforebarcoding poliach, odstranujeme ho tam tiez
                        removedFieldNames.Add(filterCriteria.Field.Name);
                    }
                }
            }

            // Before removal the filter is reset to the barcode-time state when one exists, so the
            // named fields are removed from that state too.
            if (removedFieldNames.Count > 0)
            {
                parentPageInfo.ResetFilterToFilterBeforeBarcoding();
            }

            foreach (string fieldNameToRemove in removedFieldNames)
            {
                parentPageInfo.Filter.RemoveConfigured(fieldNameToRemove, false);
            }

            // The list is marked changed, and it is recorded as refreshed so later steps skip it.
            if (removedFieldNames.Count > 0)
            {
                parentPageInfo.IsFilterChanged = true;
                if(!IsStartedInConnectedOfflineMode)
                {
                    // Pokial nie sme v connectedOffline mode, musime zrefreshovat nadradeny zoznam
                    new PageActionRefresh(InitParams).RefreshListSimple(parentPageInfo);
                }
                
                refreshedInfos.Add(new RefreshedInfo(parentPageInfo));
            }

            return true;
        }

        /// <summary>
        /// Closes the page holding this card's parent and then runs Execute again for the remaining
        /// pages. It needs a hierarchy item; without one nothing is closed and the later action
        /// steps are tried.
        /// </summary>
        private bool ExecuteParentClose(CardPageInfo cardPageInfo, FieldsControl fieldControl)
        {
            if(fieldControl.CloseParentNeeded == false || cardPageInfo.HierarchyItem == null)
            {
                return false;
            }

            PageInfo parentPageInfo = PageInfosManager.GetOpened(cardPageInfo.Index - 1);
            CardPageInfo parentCardPageInfo = parentPageInfo as CardPageInfo;
            int closePageIndex;

            if(parentCardPageInfo == null)
            {
                //parent is list
                if(cardPageInfo.HierarchyItem.ParentHierarchy == null)
                {
                    //parent below list is root card
                    closePageIndex = cardPageInfo.Index - 1;
                }
                else
                {
                    //parent below list is card
                    closePageIndex = cardPageInfo.Index - 2;
                    // Example: a current card at 4 with a list at 3 and a parent hierarchy closes
                    // the card at 2.
                    parentCardPageInfo = PageInfosManager.GetOpenedCard(closePageIndex);
                }
            }
            else
            {
                //parent is card
                closePageIndex = cardPageInfo.Index - 1;
            }

            ModificationResult res;

            new PageActionClose(InitParams).Close(closePageIndex, false, out res);

            // When the closed page is a card, its CloseNeeded flag is cleared.
            if(parentCardPageInfo != null)
            {
                parentCardPageInfo.CloseNeeded = false;
            }
            // Modifications are spread to the page below the closed one before Execute runs for
            // the remaining pages.
            SpreadModificationResult(res, closePageIndex - 1);
            Execute();

            return true;
        }
        #endregion
    }
}
