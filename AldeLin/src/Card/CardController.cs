/*
 * Drives one record card page. It turns the card's items into on-screen rows, applying
 * field-control settings, workflow wizard stages and the user's hidden-field list. It then routes
 * every user action (row taps, row extra actions, toolbar and menu items, keyboard shortcuts,
 * barcode scans, navigation panel buttons) to dialogs or to page actions obtained from the action
 * listener. Edits come back through the ICardItemEditedListener methods into StartUpdateIfNeeded,
 * which marks items busy and starts an update; the result arrives in UpdateCard, which swaps in
 * the new card and reloads. _Rows and _PresentedCardItems are rebuilt together and stay
 * index-aligned. _FocusedRowIndex and _CurrentBarcodeFocusFieldIndex index into them, so every
 * rebuild must re-check those indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Barcode;
using AldeLin.Card.Contact;
using AldeLin.Card.FieldValues;
using AldeLin.Controls.CheckList;
using AldeLin.Favorite;
using AldeLin.Help;
using AldeLin.List;
using AldeLin.List.Filter;
using AldeLin.ListAndCard;
using AldeLin.ListAndCard.ActionProcessing;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Printer;
using AldeLin.Resources.Strings;
using AldeLin.Settings;
using AldeLin.Shortcut;
using AldeLin.State;
using AldeLin.Utils;
using AldeLin.Utils.Modal;
using AldeLin.ViewModelController;
using AldeLin.WebService.Parser;

namespace AldeLin.Card
{
    /// <summary>
    /// Implements ICardItemEditedListener so CardItemModifyHelper can report finished, cancelled or
    /// reset edits back here. Implements ICardItemVisibility so other helpers get the same
    /// editability and visibility rules that CollectRows applies.
    /// </summary>
    public class CardController : ListAndCardControllerBase, CardItemModifyHelper.ICardItemEditedListener, ICardItemVisibility
    {
        #region Fields

        // extra actions
        private const string EXAC_ID_FLOW_FIELD_LIST = "EXAC_ID_FLOW_FIELD_LIST";
        /// <summary>
        /// Ids of the extra-action icons that CollectRows attaches to rows and OnExtraActionClicked
        /// dispatches on. The remaining extra-action ids (barcode, image, PDF, email, phone and so
        /// on) are written as string literals at both places.
        /// </summary>
        private const string EXAC_ID_FLOW_FIELD_CARD = "EXAC_ID_FLOW_FIELD_CARD";
        private const string EXAC_ID_LOOKUP_CARD = "EXAC_ID_LOOKUP_CARD";

        // navigation panel
        private const string NAV_PANEL_BUTTON_ID_FIRST = "NAV_PANEL_BUTTON_ID_FIRST";
        /// <summary>
        /// Navigation panel button ids. CreateNavigationPanelItems creates the buttons and
        /// OnNavigationPanelClicked maps them back. Any id other than add, first, prev or next is
        /// treated there as Last.
        /// </summary>
        private const string NAV_PANEL_BUTTON_ID_PREV = "NAV_PANEL_BUTTON_ID_PREV";
        private const string NAV_PANEL_BUTTON_ID_NEXT = "NAV_PANEL_BUTTON_ID_NEXT";
        private const string NAV_PANEL_BUTTON_ID_LAST = "NAV_PANEL_BUTTON_ID_LAST";
        private const string NAV_PANEL_BUTTON_ID_ADD = "NAV_PANEL_BUTTON_ID_ADD";

        private OfflineFileHelper _OfflineFileHelper = new OfflineFileHelper();

        private ICardView _View;
        private object _Frame;
        private Card _Card;
        private string _Title;
        private FieldsControl _FieldsControl = new FieldsControl();
        private bool _IsReloadNeeded;
        /// <summary>
        /// Change log entry whose upload failed. It is set only by the sync-repair constructor.
        /// CollectRows uses it to decide which fields stay editable, and HandleSynchRepairAction
        /// and GetState use it too.
        /// </summary>
        private ChangeLogItem _FailedChangeLogItem;
        private ISyncRepairActionListener _SyncRepairActionListener;
        /// <summary>
        /// List filters the card was opened with. In the SyncFailed view of a failed creation,
        /// fields that appear here are kept read-only.
        /// </summary>
        private IList<FilterCriteria> _PredefinedFilters;
        private ICardActionListener _ActionListener;
        private NavigationPanelSetting _NavigationPanelSetting;
        /// <summary>
        /// Card items that currently have a row, in the same order as _Rows. Row indexes from the
        /// view, _FocusedRowIndex and _CurrentBarcodeFocusFieldIndex all index this list.
        /// </summary>
        private List<CardItem> _PresentedCardItems = new List<CardItem>();
        /// <summary>
        /// Every visible cacheable-image item. All of them share a single image row in _Rows.
        /// </summary>
        private List<CardItem> _PresentedCacheableImageCardItems = new List<CardItem>();
        private IList<MNMenuItem> _ToolbarItems;
        private List<string> _MenuItemsEnabledWithoutKey;
        /// <summary>
        /// Fields changed with the +/- buttons whose batched update is still waiting on
        /// _IncreaseDecreaseTimer. While this list is non-empty, IsBackgroundOperationInProgress
        /// reports true.
        /// </summary>
        private List<Field> _QuantityChangeInProgressFields = new List<Field>();
        /// <summary>
        /// Created lazily by IncreaseDecrease. It is restarted on every click so that a burst of
        /// clicks leads to one update.
        /// </summary>
        private ITimer _IncreaseDecreaseTimer;
        private bool _Restored;
        private bool _JustCreated;
        /// <summary>
        /// Blob item whose upload was started through the page action starter. OnNavigatedToAgain
        /// uses it to upload a captured signature file when the user navigates back.
        /// </summary>
        private CardItem _SignatureItem;

        /// <summary>
        /// Item that a camera or device scan writes into. It is set before a scan starts, because
        /// the scan result arrives later through OnBarcodeScanned.
        /// </summary>
        private CardItem _BarcodeCardItem;
        private IList<CardItemRow> _Rows;
        /// <summary>
        /// Index into _PresentedCardItems of the row holding single-field barcode focus, or -1 when
        /// there is none.
        /// </summary>
        private int _CurrentBarcodeFocusFieldIndex;
        /// <summary>
        /// Set when the current edit came from a scan and passed to the update action.
        /// StartUpdateThread resets it after each use.
        /// </summary>
        private bool _EditedByBarcodeScan;
        private RelatedBarcodeHelper _RelatedBarcodeHelper;
        /// <summary>
        /// Rect of the row that started a camera scan. It is kept so the field-selection popup can
        /// be placed there when the camera result arrives.
        /// </summary>
        private MNRect _BarcodeRect;

        /// <summary>
        /// Whether the card may step through neighbouring records. When false, the navigation panel
        /// is never shown and navigation shortcuts are ignored.
        /// </summary>
        private bool _NavigationPossible;

        /// <summary>
        /// Position, within the shared image row, of the cacheable image to show. CollectRows
        /// corrects it to an image that has a downloaded file, or to -1 when no image has one.
        /// </summary>
        private int _SelectedCacheableImageIndex;
        private WorkflowWizardHelper _WorkflowWizardHelper;

        /// <summary>
        /// Selects how the card behaves: Normal and Report cards are editable and updatable, while
        /// SyncFailed and SyncFailedParent are read-mostly repair views.
        /// </summary>
        public CardControllerType Type { get; private set; }

        #endregion

        #region Ctor on back page

        /// <summary>
        /// Shorter constructor for the sync-repair entry points. It passes defaults for the rest:
        /// no selected image (-1), no stored workflow state (null, stage 0, counters -1), no
        /// barcode focus setter and not opened by default drill-down.
        /// </summary>
        protected CardController(ICardView view, object frame, IProgressView progressView, string tagName, int pageIndex, Card card, ChangeLogHierarchyItem parentHierarchyItem, CardControllerType type, ChangeLogItem failedChangeLogItem, FavoriteMenu hasFavoriteMenu, FavoriteId favoriteId, ICardActionListener actionListener, bool navigationPossible, IList<FilterCriteria> predefinedFilters, bool restored, bool justCreated) : this(view, frame, progressView, tagName, pageIndex, card, parentHierarchyItem, type, failedChangeLogItem, hasFavoriteMenu, favoriteId, actionListener, navigationPossible, predefinedFilters, restored, justCreated, -1, null, 0, -1, -1, null, false)

        {
        }

        /// <summary>
        /// Main constructor. The base receives FavoriteMenu.Add only when the card's key is filled
        /// and FavoriteMenu.No otherwise; every other favorite menu value is passed through
        /// unchanged.
        /// </summary>
        protected CardController(ICardView view, object frame, IProgressView progressView, string tagName, int pageIndex, Card card, ChangeLogHierarchyItem parentHierarchyItem, CardControllerType type, ChangeLogItem failedChangeLogItem, FavoriteMenu hasFavoriteMenu, FavoriteId favoriteId, ICardActionListener actionListener, bool navigationPossible, IList<FilterCriteria> predefinedFilters, bool restored, bool justCreated, int selectedCacheableImageIndex, Dictionary<string, Dictionary<uint, WorkflowWizardHelper.FieldState>> workFlowFieldStates, uint workFlowCurrentStage, int workFlowPreviousClickedCount, int workFlowStageRestarted, IBarcodeFocusSetter barcodeFocusSetter, bool openedByDefaultDrillDown) : base(view, hasFavoriteMenu == FavoriteMenu.Add ? (card.KeyFilled ? FavoriteMenu.Add : FavoriteMenu.No) : hasFavoriteMenu, favoriteId, card.Page, tagName, pageIndex, actionListener, parentHierarchyItem, barcodeFocusSetter, openedByDefaultDrillDown)

        {
            _View = view;
            _Frame = frame;
            _ProgressView = progressView;
            _Card = card;
            _Restored = restored;
            _JustCreated = justCreated;
            _NavigationPossible = navigationPossible;
            Type = type;
            _FailedChangeLogItem = failedChangeLogItem;
            _PredefinedFilters = predefinedFilters;

            // The callbacks are registered first, because the SetRows and SetToolBarItems calls
            // below can already cause the view to call back.
            _View.Init(OnItemClicked, OnExtraActionClicked, OnIncreaseDecreaseClicked, OnPrevNextCacheableImageClicked, GetBarcodeImageId(false), GetBarcodeImageId(true), IsShortcutEnabled);
            _View.JustCreated = _JustCreated;
            _View.IsEditable = card.Page.UpdateAllowed;
            _ActionListener = actionListener;

            // The fields control is parsed before anything that reads _FieldsControl: the workflow
            // helper's stage handling, the toolbar collection and CollectRows.
            SetFieldsControl();
            _HelpType = card.Page.Type == PageType.Report ? HelpType.Report : HelpType.Card;

            _NavigationPanelSetting = NavigationPanelSetting.NotPossible;

            if (_NavigationPossible)
            {
                // Panel visibility is remembered per page name by NavPanelVisibilityManager. Even
                // when that setting is Visible, the bar stays hidden while the card still waits
                // for its key fields (delayed creation phase).
                _NavigationPanelSetting = SessionManager.Instance.NavPanelVisibilityManager.IsVisible(card.Page.Name) ? NavigationPanelSetting.Visible : NavigationPanelSetting.Hidden;
                _View.SetNavigationBarItems(_NavigationPanelSetting == NavigationPanelSetting.Visible && !_Card.IsInDelayedCreationPhase(), CreateNavigationPanelItems());
                _View.SetNavigationToolBarClicked(OnNavigationPanelClicked);
            }
            else
            {
                _View.SetNavigationBarItems(false, new List<MNMenuItem>());
            }

            // Restores the wizard from saved stage and field states when they are given; otherwise
            // the helper receives nulls and defaults.
            _WorkflowWizardHelper = new WorkflowWizardHelper(card, this, workFlowFieldStates, workFlowCurrentStage, workFlowPreviousClickedCount, workFlowStageRestarted);

            if (type == CardControllerType.Normal)
            {
                // By selection, new, filter, choose from favorites main menu: WF wizard start
                _WorkflowWizardHelper.Start();
                // With a null list, HandleStageManipulation takes the stage manipulations from the
                // field control. A card opened in a Normal workflow therefore starts with those
                // validations applied.
                HandleStageManipulation(_FieldsControl, null);
            }
            else
            {
                // By lookup card of field or by background page to free some memory
                _WorkflowWizardHelper.Finish();
            }

            // The toolbar is collected once here and again by Reload, because the view needs items
            // before the first rows are built.
            ResetToolbarItems();
            _View.SetToolBarClicked(OnToolBarClicked);

            // Toolbar ids that still run while the card has no key yet. OnToolBarClicked and
            // CheckToolbarItemsCancelled reject every other id in that phase with a "fill keys"
            // warning.
            _MenuItemsEnabledWithoutKey = new List<string>()
                                              {
                                                  "MENU_ID_DELETE",
                                                  "MENU_ID_REFRESH",
                                                  "MENU_ID_WORKFLOW_PREV",
                                                  "MENU_ID_WORKFLOW_NEXT"
                                              };

            // always move barcode focus to first existing row
            _CurrentBarcodeFocusFieldIndex = GetNextBarcodeRowIndex(0);

            // Stored before Reload, because CollectRows reads it to choose which cacheable image
            // to show and may correct it.
            _SelectedCacheableImageIndex = selectedCacheableImageIndex;

            // The first build runs with init set to true. The focused row starts at the first
            // editable row, and barcode focus is placed without scrolling or taking focus from
            // other pages.
            Reload(true);
            // A barcode focus field named by the field control overrides the default. This runs
            // after Reload because it searches the rows just built.
            MoveBarcodeFocusByFieldControl();
        }

        #endregion

        #region Ctors on new page

        /// <summary>
        /// Entry point for new Normal or Report cards. Report is chosen from isReport. There is no
        /// failed change log entry and there are no predefined filters.
        /// </summary>
        public CardController(ICardView view, object frame, IProgressView progressView, string tagName, int pageIndex, Card card, ChangeLogHierarchyItem parentHierarchyItem, bool isReport, FavoriteMenu hasFavoriteMenu, FavoriteId favoriteId, ICardActionListener actionListener, bool navigationPossible, bool restored, bool justCreated, int selectedCacheableImageIndex, Dictionary<string, Dictionary<uint, WorkflowWizardHelper.FieldState>> workFlowFieldStates, uint workFlowCurrentStage, int workFlowPreviousClickedCount, int workFlowStageRestarted, IBarcodeFocusSetter barcodeFocusSetter, bool openedByDefaultDrillDown)

            : this(view, frame, progressView, tagName, pageIndex, card, parentHierarchyItem, isReport ? CardControllerType.Report : CardControllerType.Normal, null, hasFavoriteMenu, favoriteId, actionListener, navigationPossible, null, restored, justCreated, selectedCacheableImageIndex, workFlowFieldStates, workFlowCurrentStage, workFlowPreviousClickedCount, workFlowStageRestarted, barcodeFocusSetter, openedByDefaultDrillDown)

        {
        }

        /// <summary>
        /// Opens a card to repair a failed sync entry. The parent hierarchy comes from that entry,
        /// and favorites and navigation are disabled. The repair listener is stored after the
        /// chained constructor has run, so it is only available to later toolbar clicks.
        /// </summary>
        public CardController(ICardView view, object frame, IProgressView progressView, string tagName, int pageIndex, Card card, Synchronization.VisibleChangeLogItem failedChangeLogItem, ICardActionListener actionListener, ISyncRepairActionListener synchActionListener, IList<FilterCriteria> predefinedFilters, bool restored) : this(view, frame, progressView, tagName, pageIndex, card, failedChangeLogItem.ParentHierarchy, CardControllerType.SyncFailed, failedChangeLogItem, FavoriteMenu.No, null, actionListener, false, predefinedFilters, restored, false)
        {
            _SyncRepairActionListener = synchActionListener;
        }

        /// <summary>
        /// Opens the parent card of a failed entry for viewing, with no failed item, no favorites
        /// and no navigation.
        /// </summary>
        public CardController(ICardView view, object frame, IProgressView progressView, string tagName, int pageIndex, Card card, ChangeLogHierarchyItem parentHierarchyItem, ICardActionListener actionListener, bool restored) : this(view, frame, progressView, tagName, pageIndex, card, parentHierarchyItem, CardControllerType.SyncFailedParent, null, FavoriteMenu.No, null, actionListener, false, null, restored, false)
        {
        }

        #endregion

        #region Shortcut

        /// <summary>
        /// After page focus returns, the keyboard highlight is shown again on the remembered row
        /// when shortcuts are enabled.
        /// </summary>
        public override void SetPageFocus()
        {
            base.SetPageFocus();

            if (IsShortcutEnabled)
            {
                MoveHighlight(_FocusedRowIndex);
            }
        }

        /// <summary>
        /// Clears the keyboard highlight when the page loses focus, leaving _FocusedRowIndex
        /// unchanged so SetPageFocus can restore it.
        /// </summary>
        public override void RemovePageFocus()
        {
            base.RemovePageFocus();

            if (IsShortcutEnabled)
            {
                _View.RemoveRowFocus();
            }
        }
        #endregion

        #region Barcode

        /// <summary>
        /// Moves single-field barcode focus to the next barcodeable row, wrapping at the end.
        /// Because &amp;&amp; binds tighter than ||, the method stops if smart scanning is active,
        /// or if it was called after a scan (checkNextFieldAfterScanSetting) and the setting is not
        /// NextFieldAfterScan. The NextBarcodeField shortcut passes false and so moves whenever
        /// smart scanning is off.
        /// </summary>
        private void MoveBarcodeFocusToNext(bool checkNextFieldAfterScanSetting)
        {
            if (!BarcodeManager.IsInitialized || !BarcodeManager.IsEnabled || !BarcodeManager.IsFocusVisible || (checkNextFieldAfterScanSetting && BarcodeSettingsManager.Instance.Settings.FocusBehavior != BarcodeFocusBehavior.NextFieldAfterScan || BarcodeSettingsManager.Instance.Settings.FocusBehavior == BarcodeFocusBehavior.SmartScanning))
            {
                return;
            }

            if (!HasBarcodeableCardItem())
            {
                return;
            }

            _View.SetBarcodeFocus(_CurrentBarcodeFocusFieldIndex, BarcodeFocusState.Unfocused, BarcodeFocusScrollBehavior.DoNotScrollToFocus);
            // The search starts at the row after the current one, or at 0 when the current row is
            // the last one; GetNextBarcodeRowIndex also wraps. Example with 5 rows, barcodeable at
            // 1 and 3: current 3 searches from 4, finds nothing up to the end, wraps and returns
            // 1.
            _CurrentBarcodeFocusFieldIndex = GetNextBarcodeRowIndex(_CurrentBarcodeFocusFieldIndex < _PresentedCardItems.Count - 1 ? _CurrentBarcodeFocusFieldIndex + 1 : 0);
            SetBarcodeFocus(true, true);
        }

        /// <summary>
        /// Re-places single-field barcode focus after the rows were rebuilt and returns true when
        /// the focus row was set anew. The order is: a barcodeable field not present before; then
        /// the first barcodeable row if none was focused; then the same item at the same index,
        /// kept without scrolling (returns false); then the same field name at a new index; then
        /// the next barcodeable row. Otherwise, if this page held barcode focus, focus is handed to
        /// another page.
        /// </summary>
        private bool UpdateBarcodeFocus(
            bool byShowHideFieldSet, 
            List<CardItem> originalPresentedCardItems,
            bool init,
            out bool changedToNewField)
        {
            changedToNewField = false;

            // FOCUS AND New Field
            if (_HasBarcodeFocus || byShowHideFieldSet || init)
            {
                int newlyAppearedBarcodeCardItemIndex;

                CardItem newlyAppearedBarcodeCardItem = GetNewlyAppearedBarcodeCardItem(originalPresentedCardItems, out newlyAppearedBarcodeCardItemIndex);
                
                // A newly shown barcodeable field, for example one revealed by the hidden-fields
                // dialog or by a workflow stage, takes the focus ahead of the existing focus row.
                if (newlyAppearedBarcodeCardItem != null)
                {
                    if (_CurrentBarcodeFocusFieldIndex >= 0  
                        && _CurrentBarcodeFocusFieldIndex < _PresentedCardItems.Count
                        && IsCardItemBarcodeableAndEditable(_PresentedCardItems[_CurrentBarcodeFocusFieldIndex]))
                    {
                        _View.SetBarcodeFocus(_CurrentBarcodeFocusFieldIndex, BarcodeFocusState.Unfocused, BarcodeFocusScrollBehavior.DoNotScrollToFocus);
                    }

                    _CurrentBarcodeFocusFieldIndex = newlyAppearedBarcodeCardItemIndex;

                    // On the first build there is no scrolling, no highlight move and no notice to
                    // the focus setter, so opening a card does not take focus from other pages.
                    SetBarcodeFocus(!init, !init);

                    if (!init)
                    {
                        _BarcodeFocusSetter.SetBarcodeFocus(_TagName, BarcodeFocusSetType.SetWithFocus);
                    }

                    changedToNewField = true;

                    return true;
                }
            }

            // FOCUS, NO OLD FOCUS
            if (_CurrentBarcodeFocusFieldIndex == -1)
            {
                int ri = GetNextBarcodeRowIndex(0);

                if (ri == -1)
                {
                    return false;
                }

                _CurrentBarcodeFocusFieldIndex = ri;
                SetBarcodeFocus(true, true);

                return true;
            }

            // FOCUS, OLD FOCUS:
            // check if old barcode focus where at the same position and nothing changed | else continue
            if (_PresentedCardItems.Count > _CurrentBarcodeFocusFieldIndex && originalPresentedCardItems[_CurrentBarcodeFocusFieldIndex] == _PresentedCardItems[_CurrentBarcodeFocusFieldIndex] && IsCardItemBarcodeableAndEditable(_PresentedCardItems[_CurrentBarcodeFocusFieldIndex]))
            {
                SetBarcodeFocus(false, false);
                return false;
            }

            // try to find again the focused cardItem
            for (int i = 0; i < _PresentedCardItems.Count; i++)
            {
                CardItem cardItem = _PresentedCardItems[i];
                // The item moved, for example because rows above it were hidden. The same field is
                // found again by name, and only if it is still barcodeable and editable.
                if (cardItem.Field.Name == originalPresentedCardItems[_CurrentBarcodeFocusFieldIndex].Field.Name && IsCardItemBarcodeableAndEditable(cardItem))
                {
                    if (_CurrentBarcodeFocusFieldIndex < _PresentedCardItems.Count && IsCardItemBarcodeableAndEditable(_PresentedCardItems[_CurrentBarcodeFocusFieldIndex]))
                    {
                        _View.SetBarcodeFocus(_CurrentBarcodeFocusFieldIndex, BarcodeFocusState.Unfocused, BarcodeFocusScrollBehavior.DoNotScrollToFocus);
                    }

                    _CurrentBarcodeFocusFieldIndex = i;
                    // The keyboard highlight follows only when it was already on the row at that
                    // index.
                    SetBarcodeFocus(true, _CurrentBarcodeFocusFieldIndex == _FocusedRowIndex);

                    return true;
                }
            }

            // The focused field is gone, so the next barcodeable row from the old position takes
            // over, with wrap-around. changedToNewField tells callers that the focus landed on a
            // different field.
            _CurrentBarcodeFocusFieldIndex = GetNextBarcodeRowIndex(_CurrentBarcodeFocusFieldIndex);

            if (_CurrentBarcodeFocusFieldIndex >=0)
            {
                changedToNewField = true;
                SetBarcodeFocus(true, true);
                return true;
            }

            if (_HasBarcodeFocus)
            {
                _BarcodeFocusSetter.SetBarcodeFocus(_TagName, BarcodeFocusSetType.RemoveAndMoveFocus);
            }

            return false;
        }

        /// <summary>
        /// Returns the first presented barcodeable item whose field name did not occur in the
        /// earlier list, with its index, or null and -1. Example: earlier [A, B], now [A, C, B]
        /// with C barcodeable gives C at index 1.
        /// </summary>
        private CardItem GetNewlyAppearedBarcodeCardItem(IList<CardItem> originalPresentedCardItems, out int index)
        {
            for (int i = 0; i < _PresentedCardItems.Count; i++)
            {
                CardItem cardItem = _PresentedCardItems[i];
                if (!originalPresentedCardItems.Any(ci => ci.Field.Name == cardItem.Field.Name) && IsCardItemBarcodeableAndEditable(cardItem))
                {
                    index = i;
                    return cardItem;
                }
            }

            index = -1;
            return null;
        }

        /// <summary>
        /// Page-wide barcode focus mode, where all barcodeable rows are marked at once. It only
        /// reacts when the set of shown fields changed. A focused page that no longer has any
        /// barcodeable row passes focus on. An unfocused page that gained its first barcodeable
        /// field asks for focus.
        /// </summary>
        private void UpdatePageBarcodeFocus(bool byShowHideFieldSet, IList<CardItem> originalPresentedCardItems)
        {
            if (!byShowHideFieldSet)
            {
                return;
            }

            if (_HasBarcodeFocus)
            {
                if (!HasBarcodeableCardItem())
                {
                    _BarcodeFocusSetter.SetBarcodeFocus(_TagName, BarcodeFocusSetType.RemoveAndMoveFocus);
                }
                return;
            }

            int newlyAppearedBarcodeCardItemIndex;

            var haveBarcodedFields = HasBarcodeableCardItem(originalPresentedCardItems);

            if (!haveBarcodedFields && GetNewlyAppearedBarcodeCardItem(originalPresentedCardItems, out newlyAppearedBarcodeCardItemIndex)
                != null)
            {
                _BarcodeFocusSetter.SetBarcodeFocus(_TagName, BarcodeFocusSetType.SetWithFocus);
            }
        }

        /// <summary>
        /// Draws single-field focus only while this page holds barcode focus. moveHighlight makes
        /// the keyboard highlight follow the barcode row, and it is drawn only when shortcuts are
        /// on and the page has focus.
        /// </summary>
        private void SetBarcodeFocus(bool scrollToField, bool moveHighlight)
        {
            if (_HasBarcodeFocus)
            {
                _View.SetBarcodeFocus(_CurrentBarcodeFocusFieldIndex, BarcodeFocusState.Focused, scrollToField ? BarcodeFocusScrollBehavior.ScrollToFocus : BarcodeFocusScrollBehavior.DoNotScrollToFocus);
            }

            if (moveHighlight)
            {
                _FocusedRowIndex = _CurrentBarcodeFocusFieldIndex;

                if (IsShortcutEnabled && _HasPageFocus)
                {
                    _View.SetRowFocus(_FocusedRowIndex);
                }
            }
        }

        /// <summary>
        /// Returns the first barcodeable and editable row at or after beginIndex, else the first
        /// one before it, else -1. Example with barcodeable rows 1 and 3 of 5: begin 2 gives 3,
        /// begin 4 gives 1. It also returns -1 whenever CanBarcodeFocus is false, which includes
        /// single-field mode while no focus index is set.
        /// </summary>
        private int GetNextBarcodeRowIndex(int beginIndex)
        {
            if (!CanBarcodeFocus)
            {
                return -1;
            }

            for (int i = beginIndex; i < _PresentedCardItems.Count; i++)
            {
                if (IsCardItemBarcodeableAndEditable(_PresentedCardItems[i]))
                {
                    return i;
                }
            }

            // Math.Min keeps the wrap-around pass inside the list when beginIndex is past its end.
            for (int i = 0; i < Math.Min(beginIndex, _PresentedCardItems.Count); i++)
            {
                if (IsCardItemBarcodeableAndEditable(_PresentedCardItems[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// First row that can be edited under the current workflow state, or -1. It is used as the
        /// default keyboard highlight.
        /// </summary>
        private int GetFirstFocusedIndex()
        {
            for (int i = 0; i < _PresentedCardItems.Count; i++)
            {
                if (IsCardItemEditable(_PresentedCardItems[i], _WorkflowWizardHelper.IsInProgress))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Barcode focus needs a current focus row or page-wide mode, at least one barcodeable row
        /// on screen, and a card that is not a sync-repair view.
        /// </summary>
        public override bool CanBarcodeFocus
        {
            get
            {
                return (_CurrentBarcodeFocusFieldIndex >= 0 || BarcodeManager.IsPageFocusVisible) && HasBarcodeableCardItem() && IsNotSyncReOpen;
            }
        }

        /// <summary>
        /// Called by the barcode focus coordinator when this page gets scan focus. In page-wide
        /// mode every barcodeable row is marked; the loop runs over _Rows, whose indexes match the
        /// view's rows. In single mode only the current row is drawn, and justOpened also moves the
        /// keyboard highlight onto it.
        /// </summary>
        public override void SetBarcodeFocus(bool justOpened)
        {
            if (!CanBarcodeFocus)
            {
                return;
            }

            _HasBarcodeFocus = true;

            if (BarcodeManager.IsPageFocusVisible)
            {
                for (int i = 0; i < _Rows.Count; i++)
                {
                    CardItemRow cir = _Rows[i];

                    if (IsCardItemBarcodeableAndEditable(_Card.GetCardItemByField(cir.Field)))
                    {
                        _View.SetBarcodeFocus(i, BarcodeFocusState.Focused, BarcodeFocusScrollBehavior.DoNotScrollToFocus);
                    }
                }
            }
            else
            {
                SetBarcodeFocus(false, justOpened);
            }
        }

        /// <summary>
        /// Mirror of SetBarcodeFocus(bool): it unmarks the same rows and leaves
        /// _CurrentBarcodeFocusFieldIndex unchanged so focus can come back to that row later.
        /// </summary>
        public override void RemoveBarcodeFocus()
        {
            if (!CanBarcodeFocus)
            {
                return;
            }

            _HasBarcodeFocus = false;

            if (BarcodeManager.IsPageFocusVisible)
            {
                for (int i = 0; i < _Rows.Count; i++)
                {
                    CardItemRow cir = _Rows[i];
                    if (IsCardItemBarcodeableAndEditable(_Card.GetCardItemByField(cir.Field)))
                    {
                        _View.SetBarcodeFocus(i, BarcodeFocusState.Unfocused, BarcodeFocusScrollBehavior.DoNotScrollToFocus);
                    }
                }
            }
            else
            {
                _View.SetBarcodeFocus(_CurrentBarcodeFocusFieldIndex, BarcodeFocusState.Unfocused, BarcodeFocusScrollBehavior.DoNotScrollToFocus);
            }
        }

        /// <summary>
        /// Applies the field control's barcode focus field. It returns false and changes nothing
        /// when no such field is set or the field is not shown as barcodeable. Otherwise it moves
        /// focus there with scrolling and highlight.
        /// </summary>
        private bool MoveBarcodeFocusByFieldControl()
        {
            int? newFocusIndex = GetBarcodeFocusByFieldControl();

            if (!newFocusIndex.HasValue)
            {
                return false;
            }

            _View.SetBarcodeFocus(_CurrentBarcodeFocusFieldIndex, BarcodeFocusState.Unfocused, BarcodeFocusScrollBehavior.DoNotScrollToFocus);
            _CurrentBarcodeFocusFieldIndex = newFocusIndex.Value;
            SetBarcodeFocus(true, true);

            return true;
        }

        private int? GetBarcodeFocusByFieldControl()
        {
            // The field control's choice only applies in single-field focus mode with an
            // initialized and enabled scanner.
            if (!BarcodeManager.IsInitialized || !BarcodeManager.IsEnabled || !BarcodeManager.IsSingleFocusVisible)
            {
                return null;
            }

            if (string.IsNullOrEmpty(_FieldsControl.BarcodeFocusFieldName))
            {
                return null;
            }

            for (int i = 0; i < _PresentedCardItems.Count; i++)
            {
                CardItem cardItem = _PresentedCardItems[i];

                if (cardItem.Field.Name == _FieldsControl.BarcodeFocusFieldName && IsCardItemBarcodeableAndEditable(cardItem))
                {
                    return i;
                }
            }

            return null;
        }

        /// <summary>
        /// Barcode icon ids. The focused variant is shown in page-wide mode while this page holds
        /// barcode focus.
        /// </summary>
        private string GetBarcodeImageId(bool focused)
        {
            return ResourceHelper.CreateImageId(focused ? "barcode_focused" : "barcode");
        }

        #endregion

        #region Card Controller

        /// <summary>
        /// Builds the rows in _Card.Items order, skipping items hidden by configuration or by the
        /// user. It returns rows and their items in matching order. All visible cacheable images
        /// collapse into one row at the position of the first one, and every visible image also
        /// goes into cacheableImageCardItems for that row's image list.
        /// </summary>
        private void CollectRows(out IList<CardItemRow> rows, out List<CardItem> cardItems, out List<CardItem> cacheableImageCardItems)
        {
            rows = new List<CardItemRow>();
            cardItems = new List<CardItem>();
            cacheableImageCardItems = new List<CardItem>();

            bool firstCacheableImageCameToView = true;
            CardItemRow cacheableImageRow = null;
            // User-hidden field names, stored per page by OnHiddenFieldsSet.
            string[] hiddenFieldNames = LoadHiddenFieldNames();

            bool foundHiddenCacheableField = false;

            for (int i = 0; i < _Card.Items.Count; i++)
            {
                CardItem item = _Card.Items[i];

                if (item.Field.IsCacheableImage)
                {
                    // The hidden-fields dialog offers only the first cacheable image, as a switch
                    // for the whole image group. A hidden cacheable image met before any image row
                    // exists therefore hides every image after it. This check runs before the
                    // visibility filters below.
                    if (firstCacheableImageCameToView && hiddenFieldNames.Any(x => x == item.Field.Name))
                    {
                        foundHiddenCacheableField = true;
                    }
                }

                if (!IsCardItemRowVisibleByConfig(item))
                {
                    continue;
                }

                // User hiding is ignored in sync-repair views and during delayed creation, so
                // required key fields cannot stay hidden while they must be filled.
                if (IsNotSyncReOpen && !_Card.IsInDelayedCreationPhase() && hiddenFieldNames.Any(x => x == item.Field.Name))
                {
                    continue;
                }

                if (item.Field.IsCacheableImage)
                {
                    if (foundHiddenCacheableField)
                    {
                        continue;
                    }

                    cacheableImageCardItems.Add(item);

                    // Only the first visible image creates a row; later images were added to the
                    // image list above and get no row of their own.
                    if (!firstCacheableImageCameToView)
                    {
                        continue;
                    }

                    firstCacheableImageCameToView = false;
                }

                CardItemRow cardItemRow;

                if (item.Field.IsCacheableImage)
                {
                    // collect images in another loop
                    cardItemRow = new CardItemRow(item.Field, item.IsLookup);

                    cacheableImageRow = cardItemRow;
                }
                else
                {
                    // The visible value is requested in single-line form except for multiline text
                    // fields. The required-for-insert flag is set only in editable card types
                    // during delayed creation, which drives the required-name colour below.
                    cardItemRow = new CardItemRow(
                        GetItemCaption(item),
                        item.GetVisibleValue(!item.Field.IsMultilineText, _Card.IsInDelayedCreationPhase() || item.Field.IsFilter),
                        item.GetTextEdit(),
                        item.Field,
                        IsNotSyncReOpen && _Card.IsInDelayedCreationPhase() && item.Field.IsRequiredForInsert,
                        item.IsLookup,
                        item.ValueModified.IsNull,
                        CollectImageOrPdfContextMenuItems(item));

                    bool readOnly = false;

                    bool editable;
                    // Editability and action icons are worked out only for Normal and Report
                    // cards. Sync-repair views go to the else branch.
                    if (IsNotSyncReOpen)
                    {
                        editable = IsCardItemEditable(item, _WorkflowWizardHelper.IsInProgress);

                        // Flow field and lookup icons are mutually exclusive. A lookup-card icon
                        // shows the image of the page that the related page itself links to.
                        if (item.IsFlowFieldList)
                        {
                            cardItemRow.ExtraActions.Add(new ExtraActionItem(
                                                             EXAC_ID_FLOW_FIELD_LIST,
                                                             MNPlatform.Inst.FileHelper.GetPageImagePath(item.Relation.RelatedPage)));
                        }
                        else if (item.IsFlowFieldCard)
                        {
                            cardItemRow.ExtraActions.Add(new ExtraActionItem(
                                                             EXAC_ID_FLOW_FIELD_CARD,
                                                             MNPlatform.Inst.FileHelper.GetPageImagePath(item.Relation.RelatedPage)));
                        }
                        else if (item.IsLookupCard)
                        {
                            cardItemRow.ExtraActions.Add(new ExtraActionItem(EXAC_ID_LOOKUP_CARD, MNPlatform.Inst.FileHelper.GetPageImagePath(item.Relation.RelatedPage.RelatedPage)));
                        }

                        if (IsCardItemBarcodeableAndEditable(item))
                        {
                            cardItemRow.ExtraActions.Add(new ExtraActionItem("EXAC_ID_BARCODE", GetBarcodeImageId(_HasBarcodeFocus && BarcodeManager.IsPageFocusVisible)));
                        }

                        var isSignature = item.Field.IsSignature;
                        // View icons for images, PDFs and signatures appear only when HasBlob
                        // finds a stored blob for the field.
                        if (item.Field.IsBlob || isSignature)
                        {
                            if (CardToolbarItemCollector.HasBlob(_Card, item.Field, true))
                            {
                                if (isSignature)
                                {
                                    string id = CardToolbarItemCollector.GetSignatureImageId(true);
                                    cardItemRow.ExtraActions.Add(new ExtraActionItem("EXAC_ID_SIGNATURE", id));
                                }
                                else
                                {
                                    string id = CardToolbarItemCollector.GetBlobImageId(true, item.Field);

                                    if (item.Field.IsImage)
                                    {
                                        cardItemRow.ExtraActions.Add(new ExtraActionItem("EXAC_ID_IMAGE", id));
                                    }
                                    else if (item.Field.IsPDF || item.Field.IsCacheablePDF)
                                    {
                                        cardItemRow.ExtraActions.Add(new ExtraActionItem("EXAC_ID_PDF", id));
                                    }
                                }
                            }
                        }

                        // At most one contact-style icon per row, checked in order email, phone,
                        // hyperlink, address. The phone icon also needs the platform to allow
                        // dialing.
                        if (item.Field.MobileType == MobileType.Email)
                        {
                            cardItemRow.ExtraActions.Add(new ExtraActionItem("EXAC_ID_EMAIL", ResourceHelper.CreateImageId("ea_mail")));
                        }
                        else if (item.Field.MobileType == MobileType.PhoneNumber || item.Field.MobileType == MobileType.PhoneNumberMobile)
                        {
                            if (MNPlatform.Inst.PlatformBehavior.DialingEnabled)
                            {
                                cardItemRow.ExtraActions.Add(new ExtraActionItem("EXAC_ID_PHONE", ResourceHelper.CreateImageId("ea_call")));
                            }
                        }
                        else if (item.Field.MobileType == MobileType.Hyperlink)
                        {
                            cardItemRow.ExtraActions.Add(new ExtraActionItem("EXAC_ID_HYPERLINK", ResourceHelper.CreateImageId("ea_hyperlink")));
                        }
                        else if(item.Field.IsPartOfAddress)
                        {
                            cardItemRow.ExtraActions.Add(new ExtraActionItem("EXAC_ID_MAP", ResourceHelper.CreateImageId("ea_map")));
                        }
                    }
                    else
                    {
                        // Sync-repair views are read-only except in the SyncFailed view, where
                        // fields changed by the failed entry stay editable. For a failed creation,
                        // fields that came from the predefined list filters stay locked; for
                        // example, a line opened from a filtered list keeps the filtered field
                        // read-only.
                        editable = false;

                        if (Type == CardControllerType.SyncFailed && _FailedChangeLogItem != null)
                        {
                            var modifiedValues = _FailedChangeLogItem.ModifiedValues;
                            if (modifiedValues.Any(mv => mv.FieldName == item.Field.Name))
                            {
                                editable = !(_FailedChangeLogItem.Type == CLType.Creation && _PredefinedFilters != null &&
                                    _PredefinedFilters.Any(pf => pf.Field.Name == item.Field.Name));
                            }
                        }

                        readOnly = !editable;
                    }

                    cardItemRow.IsUpdateInProgress = item.IsUpdateInProgress;
                    cardItemRow.IsModified = item.IsModified;
                    cardItemRow.IsEditable = editable;
                    cardItemRow.IsReadOnly = readOnly;
                    cardItemRow.NameColor = new MNColor(MNColorType.FirstLine);

                    // Caption colour, first match wins: editable required-for-insert; non-editable
                    // workflow field that must be validated and is not read-only in the stage;
                    // other non-editable field (validated or disabled); editable field with any
                    // workflow validation. onDefaultColor becomes false only for the required and
                    // disabled cases.
                    bool onDefaultColor = true;

                    if (editable && cardItemRow.IsRequiredForInsert)
                    {
                        onDefaultColor = false;
                        cardItemRow.NameColor = new MNColor(MNColorType.RequiredName);
                    }
                    else if (_WorkflowWizardHelper.IsInProgress && !editable
                        && (item.Field.WorkflowValidationBehavior == ValidationBehavior.ScanToValidate ||
                            item.Field.WorkflowValidationBehavior == ValidationBehavior.MandatoryToValidate ||
                            item.Field.WorkflowValidationBehavior == ValidationBehavior.MandatoryWithChangeConfirm)
                        && !_WorkflowWizardHelper.IsFieldReadOnly(item.Field))
                    {
                        cardItemRow.NameColor = new MNColor(_WorkflowWizardHelper.IsFieldValidated(item.Field) ? MNColorType.WorkflowValidated : MNColorType.WorkflowNotValidated);
                    }
                    else if (!editable)
                    {
                        MNColorType nameColorType;
                        if (_WorkflowWizardHelper.IsInProgress && _WorkflowWizardHelper.IsFieldValidated(item.Field))
                        {
                            nameColorType = MNColorType.WorkflowValidated;
                        }
                        else
                        {
                            onDefaultColor = false;
                            nameColorType = MNColorType.DisabledName;
                        }

                        cardItemRow.NameColor = new MNColor(nameColorType);
                    }
                    else if (item.Field.WorkflowValidationBehavior != ValidationBehavior.None && _WorkflowWizardHelper.IsInProgress)
                    {
                        cardItemRow.NameColor = new MNColor(_WorkflowWizardHelper.IsFieldValidated(item.Field) ? MNColorType.WorkflowValidated : MNColorType.WorkflowNotValidated);
                    }

                    // A field-control caption colour replaces the computed one unless the row is
                    // read-only or got the required or disabled colour.
                    if (!readOnly && onDefaultColor)
                    {
                        string navColor = _FieldsControl.GetValue(item.Field.Name, FCItemType.CaptionColor);
                        if (navColor != null)
                        {
                            cardItemRow.NameColor = MNColor.Parse(navColor);
                        }
                    }

                    // Value colour comes only from the field control and does not depend on
                    // editability.
                    string singleColor = _FieldsControl.GetValue(item.Field.Name, FCItemType.ValueColor);
                    cardItemRow.ValueColor = singleColor == null ? null : MNColor.Parse(singleColor);
                }

                rows.Add(cardItemRow);
                cardItems.Add(item);
            }

            // process cacheble images
            if (cacheableImageRow != null)
            {
                cacheableImageRow.CurrentCacheableImageIndex = -1;

                for (int i = 0; i < cacheableImageCardItems.Count; i++)
                {
                    var cardItem = cacheableImageCardItems[i];
                    string localFilePath = null;

                    if (CardToolbarItemCollector.HasBlob(_Card, cardItem.Field, true))
                    {
                        localFilePath = SessionManager.Instance.CacheableFileDownloader.GetFilePath(_Card, cardItem.Field);
                    }

                    cacheableImageRow.CacheableImages.Add(new CacheableImageInfo()
                    {
                        ImagePath = localFilePath,
                        Title = cardItem.Field.LocalizedName,
                        FieldName = cardItem.Field.Name
                    });

                    if (i == _SelectedCacheableImageIndex && !string.IsNullOrEmpty(localFilePath))
                    {
                        cacheableImageRow.CurrentCacheableImageIndex = _SelectedCacheableImageIndex;
                    }

                    if (cacheableImageRow.CurrentCacheableImageIndex == -1 && !string.IsNullOrEmpty(localFilePath))
                    {
                        cacheableImageRow.CurrentCacheableImageIndex = i;
                    }
                }

                // Writes the chosen image back so the stored selection and GetState match what is
                // displayed, including -1 when no image has a file.
                if (cacheableImageRow.CurrentCacheableImageIndex != _SelectedCacheableImageIndex)
                {
                    _SelectedCacheableImageIndex = cacheableImageRow.CurrentCacheableImageIndex;
                }
            }
        }

        bool ICardItemVisibility.IsCardItemEditable(Field field, bool forWorkflow)
        {
            // Interface form for callers that only have a Field. The item is looked up on the
            // current card and checked with this card's settings.
            return IsCardItemEditable(_Card, _Card.GetCardItemByField(field), _FieldsControl, _WorkflowWizardHelper, forWorkflow);
        }

        private bool IsCardItemEditable(CardItem item, bool forWorkFlow)
        {
            return IsCardItemEditable(_Card, item, _FieldsControl, _WorkflowWizardHelper, forWorkFlow);
        }

        public static bool IsCardItemEditable(Card card, CardItem item, FieldsControl fieldsControl, WorkflowWizardHelper workflowWizardHelper)
        {
            return IsCardItemEditable(card, item, fieldsControl, workflowWizardHelper, false);
        }

        /// <summary>
        /// Editable means: the field is editable, or the check is for the workflow and the field is
        /// ScanToValidate or MandatoryToValidate. In addition, the page allows updates, the wizard
        /// does not make it read-only, and the field control does not mark it ReadOnly. A null
        /// helper or fields control skips that check.
        /// </summary>
        public static bool IsCardItemEditable(Card card, CardItem item, FieldsControl fieldsControl, WorkflowWizardHelper workflowWizardHelper, bool forWorkflow)
        {
            if (item.Field.IsEditable || (forWorkflow && (item.Field.WorkflowValidationBehavior == ValidationBehavior.ScanToValidate || item.Field.WorkflowValidationBehavior == ValidationBehavior.MandatoryToValidate)))
            {
                if (card.Page.UpdateAllowed)
                {
                    if (workflowWizardHelper == null || !workflowWizardHelper.IsFieldReadOnly(item.Field))
                    {
                        return fieldsControl == null || fieldsControl.Is(item.Field.Name, FCItemType.ReadOnly) == false;
                    }
                }
            }

            return false;
        }

        private bool IsCardItemRowVisibleByConfig(CardItem item)
        {
            return IsCardItemRowVisibleByConfig(_Card, item, _FieldsControl, _WorkflowWizardHelper, Type);
        }

        bool ICardItemVisibility.IsCardItemRowVisibleByConfig(Field field)
        {
            return IsCardItemRowVisibleByConfig(_Card, _Card.GetCardItemByField(field), _FieldsControl, _WorkflowWizardHelper, Type, true);
        }

        bool ICardItemVisibility.IsCardItemRowVisibleByConfig(Field field, bool checkFieldControl)
        {
            return IsCardItemRowVisibleByConfig(_Card, _Card.GetCardItemByField(field), _FieldsControl, _WorkflowWizardHelper, Type, checkFieldControl);
        }

        public static bool IsCardItemRowVisibleByConfig(Card card, CardItem item, FieldsControl fieldsControl, WorkflowWizardHelper workflowWizardHelper, CardControllerType type)
        {
            return IsCardItemRowVisibleByConfig(card, item, fieldsControl, workflowWizardHelper, type, true);
        }

        /// <summary>
        /// A row is hidden when the field is invisible, a flow filter, or a display-in-menu field
        /// (except cacheable images). After that, in editable card types the running workflow
        /// decides; the field control can hide it; and during delayed creation without a workflow
        /// decision, only required-for-insert fields show, even ones the field control hid.
        /// </summary>
        public static bool IsCardItemRowVisibleByConfig(Card card, CardItem item, FieldsControl fieldsControl, WorkflowWizardHelper workflowWizardHelper, CardControllerType type, bool checkFieldControl)
        {
            if (!item.Field.IsVisible || item.Field.Class == FieldClass.FlowFilter)
            {
                return false;
            }

            if (item.Field.IsDisplayInMenu && !item.Field.IsCacheableImage)
            {
                return false;
            }

            bool result = true;

            bool? inWorkFlowWhere = null;
            if (IsTypeNotSyncReOpen(type) && workflowWizardHelper != null && workflowWizardHelper.IsInProgress)
            {
                inWorkFlowWhere = result = workflowWizardHelper.IsFieldVisible(item.Field);
            }

            if (checkFieldControl && fieldsControl.Is(item.Field.Name, FCItemType.Hidden))
            {
                result = false;
            }

            if (IsTypeNotSyncReOpen(type) && inWorkFlowWhere == null && card.IsInDelayedCreationPhase())
            {
                result = item.Field.IsRequiredForInsert;
            }
            return result;
        }

        /// <summary>
        /// A row takes scans only if the item is barcodeable and editable for the current workflow
        /// state, the page allows updates, neither the wizard nor the field control makes it
        /// read-only, and the scanner is initialized and enabled.
        /// </summary>
        private bool IsCardItemBarcodeableAndEditable(CardItem item)
        {
            return item.IsBarcodeableAndEditable(_WorkflowWizardHelper.IsInProgress)
                && _Card.Page.UpdateAllowed
                && !_WorkflowWizardHelper.IsFieldReadOnly(item.Field)
                && !_FieldsControl.Is(item.Field.Name, FCItemType.ReadOnly)
                && BarcodeManager.IsInitialized
                && BarcodeManager.IsEnabled;
        }

        #endregion

        private void OnItemClicked(CardItemRow row, MNRect rect)
        {
            OnItemClicked(row, rect, null);
        }

        /// <summary>
        /// The shared image row maps to the field of the image currently displayed. Without a
        /// displayed image the tap is ignored.
        /// </summary>
        private void OnItemClicked(CardItemRow row, MNRect rect, ModalDialogState modalState)
        {
            CardItem item = GetItemToRow(row);

            CardItem currentCacheableItem = null;
            if (row.IsCacheableImage)
            {
                if (row.CurrentFieldName == null)
                {
                    return;
                }

                currentCacheableItem = _Card.GetCardItemByField(row.CurrentFieldName);
            }

            OnItemClicked(item, currentCacheableItem, rect, false, modalState);
        }

        public void OnItemClicked(CardItem item, MNRect rect, bool noContextMenu)
        {
            OnItemClicked(item, null, rect, noContextMenu, null);
        }

        /// <summary>
        /// Handles a tap in this order: move highlight and barcode focus; ignore busy items and
        /// pending +/- changes; open cacheable images; show non-editable text read-only; run the
        /// image or PDF menu; warn for scan-only fields; open the lookup list or the value editor.
        /// ScanToValidate fields are not counted as editable here, so a tap cannot edit them by
        /// hand.
        /// </summary>
        private void OnItemClicked(CardItem item, CardItem currentCacheableItem, MNRect rect, bool noContextMenu, ModalDialogState modalState)
        {
            try
            {
                CloseToolbarAndMoveFocusAndHighlight(item, IsShortcutEnabled, IsCardItemBarcodeableAndEditable(item));

                if (item.IsUpdateInProgress)
                {
                    return;
                }

                if (_QuantityChangeInProgressFields.Contains(item.Field))
                {
                    return;
                }

                if (item.Field.IsCacheableImage)
                {
                    ExecuteBlobFunction(currentCacheableItem, FunctionExecuter.BlobFunctionMode.EXP, BlobActionOption.DownloadAndView);
                    return;
                }

                if (!IsCardItemEditable(item, _WorkflowWizardHelper.IsInProgress && item.Field.WorkflowValidationBehavior != ValidationBehavior.ScanToValidate))
                {
                    if (item.Field.IsText)
                    {
                        // The true argument opens the text as view-only, so long read-only text
                        // can still be read in full.
                        new CardItemModifyHelper(this, _ProgressView, _Card.Page, null, IsShortcutEnabled).Modify(
                            _Card,
                            item,
                            true,
                            GetItemCaption(item)
                        );
                    }
                    return;
                }

                // it is image/pdf and it has to execute the action
                if (ShowImageOrPdfMenu(item, rect, noContextMenu))
                {
                    return;
                }

                if (_WorkflowWizardHelper.IsOnlyEditingWithScanEnabled(item.Field))
                {
                    MNPlatform.Inst.MessageBoxHelper.ShowWarning(Strings.WORKFLOW_SCANNING_ONLY_FIELD);
                    return;
                }

                // Filter fields take free-text input even when they have a lookup relation.
                if (item.IsLookup && !item.Field.IsFilter)
                {
                    EditLookupList(item, modalState as LookupListDialogState);
                }
                else
                {
                    new CardItemModifyHelper(this, _ProgressView, _Card.Page, null, IsShortcutEnabled).Modify(_Card,
                        item,
                        false,
                        true,
                        GetItemCaption(item),
                        IsMandatoryToValidateItem(item)
                        );
                }
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                ErrorHelper.ShowError(ex);
            }
        }

        #region CardItemModifyHelper.ICardItemEditedListener Members

        public CardItem GetItemByFieldName(string fieldName)
        {
            return _Card.GetCardItemByField(fieldName);
        }

        public CardItem GetItemToRow(CardItemRow row)
        {
            return _Card.GetCardItemByField(row.FieldName);
        }

        /// <summary>
        /// Shared first step of every row interaction: close any open toolbar menu, highlight the
        /// row (-1 when the item is not shown) and possibly move barcode focus. It returns true
        /// when barcode focus was just moved here, either taken from another page in focus-visible
        /// mode or moved to a different row in single mode. OnBarcodeClicked then treats that tap
        /// as focusing only.
        /// </summary>
        private bool CloseToolbarAndMoveFocusAndHighlight(CardItem item, bool moveHighlight, bool moveBarcodeFocus)
        {
            CloseToolbarIfOpened();

            // The previous row is kept so a tap on the row that already has focus can be told
            // apart from a move.
            int oldFocusedRowIndex = _FocusedRowIndex;
            
            _FocusedRowIndex = _PresentedCardItems.IndexOf(item);

            MoveHighlight(_FocusedRowIndex, moveBarcodeFocus);

            bool oldHasPageFocus = _HasPageFocus;

            if (moveHighlight && IsShortcutEnabled)
            {
                // The listener is told that this page now has keyboard focus, so other pages drop
                // theirs.
                _ActionListener.OnPageFocusSelected(_PageIndex);
            }

            if (!moveBarcodeFocus && !IsShortcutEnabled)
            {
                return false;
            }

            if (BarcodeManager.IsFocusVisible)
            {
                if ((!oldHasPageFocus || !_HasBarcodeFocus) && _BarcodeFocusSetter != null)
                {
                    _BarcodeFocusSetter.SetBarcodeFocus(_TagName, BarcodeFocusSetType.SetWithFocus);
                    return true;
                }
            }

            if (BarcodeManager.IsSingleFocusVisible && !(oldFocusedRowIndex == _FocusedRowIndex))
            {
                return true;
            }

            return false;
        }

        private void OnExtraActionClicked(CardItemRow row, string key, MNRect rect)
        {
            OnExtraActionClicked(row, key, rect, true);
        }

        /// <summary>
        /// Dispatches a row icon after moving focus. Value-based actions (lookup card, email,
        /// phone, hyperlink) do nothing when the field has no modified value. The map action works
        /// from the whole card and the frame.
        /// </summary>
        private void OnExtraActionClicked(CardItemRow row, string key, MNRect rect, bool moveHighlight)
        {
            CardItem item = GetItemToRow(row);

            bool barcodeFocusMoved = CloseToolbarAndMoveFocusAndHighlight(item, moveHighlight, key == "EXAC_ID_BARCODE");

            if (key == "EXAC_ID_BARCODE")
            {
                OnBarcodeClicked(item, rect, barcodeFocusMoved);
            }
            else if (key == EXAC_ID_FLOW_FIELD_LIST)
            {
                ShowFlowFieldList(item);
            }
            else if (key == EXAC_ID_FLOW_FIELD_CARD)
            {
                ShowFlowFieldCard(item);
            }
            else if (key == EXAC_ID_LOOKUP_CARD)
            {
                if (!item.ValueModified.HasValue)
                {
                    return;
                }

                // Filters for the related card are built from the field's current value. The tag
                // name lets the listener switch to an already open copy of that card instead of
                // opening a new one.
                IList<FilterCriteria> criterias = CardHierarchyBuilder.CollectRelatedFilters(_Card, item, CardItemValueType.Modified, item.ValueModified.GetReal());
                string tagName = TagNameHelper.GetCardTagNameByFilters(item.Relation.RelatedPage.RelatedPage, criterias);

                if (_ActionListener.OnCardOpening(tagName))
                {
                    return;
                }
                _ActionListener.CreatePageActionStarter().OpenLookupCard(_PageIndex, item);
            }
            else if (key == "EXAC_ID_PDF" || key == "EXAC_ID_IMAGE" || key == "EXAC_ID_SIGNATURE")
            {
                ExecuteBlobFunction(item, FunctionExecuter.BlobFunctionMode.EXP, BlobActionOption.DownloadAndView);
            }
            else if (key == "EXAC_ID_EMAIL")
            {
                if (!item.ValueModified.HasValue)
                {
                    return;
                }

                MNPlatform.Inst.ExtraActionHelper.SendEmail(item.ValueModified.GetReal());
            }
            else if (key == "EXAC_ID_PHONE")
            {
                if (!item.ValueModified.HasValue)
                {
                    return;
                }

                MNPlatform.Inst.ExtraActionHelper.Dial(item.ValueModified.GetReal());
            }
            else if (key == "EXAC_ID_HYPERLINK")
            {
                if (!item.ValueModified.HasValue)
                {
                    return;
                }

                MNPlatform.Inst.ExtraActionHelper.ShowWebSite(item.ValueModified.GetReal());
            }
            else if (key == "EXAC_ID_MAP")
            {
                MNPlatform.Inst.ExtraActionHelper.ShowAddress(_Card, _Frame);
            }
        }

        /// <summary>
        /// Ignored while the field is being updated; the highlight moves but barcode focus does
        /// not.
        /// </summary>
        private void OnIncreaseDecreaseClicked(CardItemRow row, bool increase)
        {
            CardItem item = GetItemToRow(row);
            if (item.IsUpdateInProgress)
            {
                return;
            }

            CloseToolbarAndMoveFocusAndHighlight(item, true, false);
            IncreaseDecrease(item, increase);
        }

        /// <summary>
        /// Steps through images that have a downloaded file, with wrap-around. Example with paths
        /// [a, none, c, d]: the list of usable indexes is [0, 2, 3]. From 2, next gives 3, and next
        /// again gives 0. If the current image is not in the list, IndexOf gives -1, so next goes
        /// to the first image and prev to the last.
        /// </summary>
        private void OnPrevNextCacheableImageClicked(CardItemRow row, bool next)
        {
            CardItem item = GetItemToRow(row);
            CloseToolbarAndMoveFocusAndHighlight(item, true, false);

            List<int> notEmptyIndexes = Enumerable.Range(0, row.CacheableImages.Count)
                .Where(index => !string.IsNullOrEmpty(row.CacheableImages[index].ImagePath)).ToList();

            if (notEmptyIndexes.Count < 1)
            {
                return;
            }

            int newCurrentIndex = notEmptyIndexes.IndexOf(row.CurrentCacheableImageIndex);

            if (!next)
            {
                newCurrentIndex--;

                if (newCurrentIndex < 0)
                {
                    newCurrentIndex = notEmptyIndexes.Count - 1;
                }
            }
            else
            {
                newCurrentIndex++;

                if (newCurrentIndex > notEmptyIndexes.Count - 1)
                {
                    newCurrentIndex = 0;
                }
            }

            // The selection is stored even when it did not change, so GetState and the next Reload
            // keep it.
            _SelectedCacheableImageIndex = notEmptyIndexes[newCurrentIndex];

            if (row.CurrentCacheableImageIndex != notEmptyIndexes[newCurrentIndex])
            {
                row.CurrentCacheableImageIndex = notEmptyIndexes[newCurrentIndex];

                _View.UpdateCurrentCacheableImage(row.FieldName);
                _View.UpdatePrevNextImageExisting(row.FieldName);
            }
        }

        /// <summary>
        /// Gets the traditional, not directly executeable context menu items for image or pdf field.
        /// </summary>
        private IList<MNMenuItem> CollectImageOrPdfContextMenuItems(CardItem cardItem)
        {
            // Non-blob fields return an empty list; CollectRows calls this for every row.
            if (!cardItem.Field.IsBlob)
            {
                return new List<MNMenuItem>();
            }
            return cardItem.Field.IsSignature 
                ? new CardToolbarItemCollector(_Card, _FieldsControl, _WorkflowWizardHelper).GetSignatureToolbarItems(cardItem.Field, cardItem.Field.Index, false)
                : new CardToolbarItemCollector(_Card, _FieldsControl, _WorkflowWizardHelper).GetBlobToolbarItems(cardItem.Field, cardItem.Field.Index, false);
        }

        /// <summary>
        /// Show image or pdf context menu, where image and pdf actions are in submenus
        /// </summary>
        /// <param name="noContextMenu">Sometimes do not want to show context menu, but its directly executeable items</param>
        /// <returns>true if it is an image or pdf field with image or pdf command. else false</returns>
        private bool ShowImageOrPdfMenu(CardItem cardItem, MNRect rect, bool noContextMenu)
        {
            if (!cardItem.Field.IsBlob)
            {
                return false;
            }

            var toolbarItems = CollectImageOrPdfContextMenuItems(cardItem);
            // A blob field without any available action still counts as handled, so the tap goes
            // no further.
            if (toolbarItems.Count == 0)
            {
                return true;
            }

            if (noContextMenu)
            {
                // not showing context menu, but only the prefered item,
                // or the first item if there are more than one
                string preferedId;
                string secondPreferedId = null;
                MNMenuItem preferedItem;
                if (cardItem.Field.IsSignature)
                {
                    // signature upload by default
                    preferedId = "MENU_ID_PREFIX_SIGNATURE_UPLOAD";
                }
                else
                {
                    // image and pdf - first try uploadFromCamera, if not visible then uploadFromGallery
                    preferedId = "MENU_ID_PREFIX_BLOB_UPLOAD_CAMERA";
                    secondPreferedId = "MENU_ID_PREFIX_BLOB_UPLOAD_GALLERY";
                }

                // try getting the prefered item by id
                preferedItem = toolbarItems.FirstOrDefault(mi => mi.Id.Contains(preferedId));
                if (preferedItem == null && secondPreferedId != null)
                {
                    preferedItem = toolbarItems.FirstOrDefault(mi => mi.Id.Contains(secondPreferedId));
                }

                if (preferedItem != null)
                {
                    OnToolBarClicked(preferedItem.Id, rect);
                }
                else if (toolbarItems.Count > 1)
                {
                    OnToolBarClicked(toolbarItems[0].Id, rect);
                }

                // handled anyway
                return true;
            }
            else
            {
                // showing context menu, unless there is a directly executeable item
                MNMenuItem directExecuteableItem = MNMenuItemGroup.GetDirectlyExecuteableMenuItem(toolbarItems);
                if (directExecuteableItem != null)
                {
                    OnToolBarClicked(directExecuteableItem.Id, rect);
                    return true;
                }
                else
                {
                    _View.ShowToolbarContextMenu(toolbarItems, rect);
                    return true;
                }
            }
        }

        /// <summary>
        /// Builds the show/hide checklist. Fields the field control hides are not offered, and the
        /// first cacheable image stands for the whole image group. Display-in-menu fields follow a
        /// header item with Index -1 after the detail fields. A box is checked when the field is
        /// not in the saved hidden list.
        /// </summary>
        private void ShowHiddenFieldDialog()
        {
            List<ICheckListItem> list = new List<ICheckListItem>();
            List<ICheckListItem> fastTabsList = new List<ICheckListItem>();
            List<ICheckListItem> detailsList = new List<ICheckListItem>();
            string[] hiddenFieldNames = LoadHiddenFieldNames();

            bool cacheableImageCameToView = false;
            foreach (Field field in _Card.Page.Fields.Where(field => field.IsVisible && field.Class != FieldClass.FlowFilter && !_FieldsControl.Is(field.Name, FCItemType.Hidden)))
            {
                if (field.IsCacheableImage)
                {
                    if (cacheableImageCameToView)
                    {
                        continue;
                    }

                    cacheableImageCameToView = true;
                }

                if (field.IsDisplayInMenu)
                {
                    fastTabsList.Add(new CheckListItem
                        { Id = field.Name, Text = GetItemCaption(field), Checked = !hiddenFieldNames.Any(x => x == field.Name) });
                }
                else
                {
                    detailsList.Add(new CheckListItem
                        { Id = field.Name, Text = GetItemCaption(field), Checked = !hiddenFieldNames.Any(x => x == field.Name) });
                }
            }

            list.AddRange(detailsList);

            if (fastTabsList.Count > 0)
            {
                list.Add(new CheckListItem { Text = Strings.HELP_DETAILS_MENU_TITLE, Index = -1 });
                list.AddRange(fastTabsList);
            }

            ICheckListView view = MNPlatform.Inst.ViewFactory.CreateCheckListView();
            CheckListController controller = new CheckListController(view, true, list, false, true);

            // The controller is captured so the OK action reads the final checked states.
            Action okAction = () => OnHiddenFieldsSet(controller.AllItems);

            MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(Strings.MENU_SHOWHIDE, controller, ModalDialogButtonListHelper.GetOKCancelButtons(okAction), ModalDialogSize.FullHeight);
        }

        /// <summary>
        /// Offers flow filters of the card page and of its list page. The list page is the card's
        /// own list page, or else the first configured page whose related page is this card page.
        /// It is left out when it is the card page itself, so the same page never appears twice.
        /// </summary>
        private void ShowFlowFiltersDialog()
        {
            Model.Configuration.Page page = _Card.ListPage ?? SessionManager.Instance.Configuration.Pages.FirstOrDefault(p => _Card.Page.Name == p.RelatedPage.Name);

            // last item can not be the same as the first
            if (page != null && _Card.Page.Name == page.Name)
            {
                page = null;
            }

            ShowFlowFiltersDialog(null, page == null ? new[] { _Card.Page } : new[] { _Card.Page, page });
        }

        protected override List<FilterItem> GetFlowFilterItems(Model.Configuration.Page page)
        {
            // Captions are replaced with field-control captions so they match the row names.
            var items = FilterHelper.GetFlowFilterItems(page);
            foreach (FilterItem item in items)
            {
                item.Caption = GetItemCaption(item.Field);
            }
            return items;
        }

        /// <summary>
        /// Offline pages cannot refresh from the server, so only an info message appears. Online
        /// pages upload the changed filters as the first step of the refresh.
        /// </summary>
        protected override void OnFlowFiltersApplied(IList<FlowFilterItem> changedFlowFilterItems)
        {
            if (_Card.Page.IsOffline)
            {
                ShowInfoAfterFlowFiltersApplied();
                return;
            }

            RefreshCard(p => UploadFlowFilterItems(p, changedFlowFilterItems));
        }

        private void RefreshCard()
        {
            RefreshCard(null);
        }

        /// <summary>
        /// Skipped once the controller is destroyed and while the card still has no key, because
        /// there is no record to reload yet.
        /// </summary>
        private void RefreshCard(Action<IProgressView> actionBeforeRefresh)
        {
            if (_IsDestroyed)
            {
                return;
            }

            if (_Card.IsInDelayedCreationPhase())
            {
                return;
            }

            _ActionListener.CreatePageActionStarter().RefreshCard(_PageIndex, actionBeforeRefresh);
        }

        private void Delete()
        {
            _ActionListener.CreatePageActionStarter().DeleteCard(_PageIndex);
        }

        private void OnExportCompleted()
        {
            // The toast text joins the two resource strings directly.
            OnImportExportCompleted(() => MNPlatform.Inst.ToastHelper.Show(Strings.FUNCTION_EXECUTED + Strings.MENU_EXPORT));
        }

        private void OnImportCompleted()
        {
            // Contact import writes into card items; the ones it modified are then sent as a
            // normal update.
            OnImportExportCompleted(() => StartUpdateIfNeeded(_Card.Items.Where(i => i.IsModified).ToArray(), false, false));
        }

        private void OnImportExportCompleted(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                ErrorHelper.ShowError(ex);
            }
        }

        /// <summary>
        /// Returns true when the id is one of the sync-repair toolbar commands and closes the
        /// repair view after each one. Restart collects only the fields whose value or visible
        /// value now differs from what the failed entry stored. Example: the entry changed A and B,
        /// and the user then edited only B, so only B goes into the restarted entry.
        /// </summary>
        private bool HandleSynchRepairAction(string key)
        {
            switch (key)
            {
                case "MENU_ID_OFFLINE_REPAIR_CANCEL":
                    _ActionListener.OnSyncRepairClose();
                    return true;
                case "MENU_ID_OFFLINE_REPAIR_REVERT":
                    _SyncRepairActionListener.OnRevert(_FailedChangeLogItem);
                    _ActionListener.OnSyncRepairClose();
                    return true;
                case "MENU_ID_OFFLINE_REPAIR_RESTART":
                    List<ChangeLogModifiedValue> modifiedValues = new List<ChangeLogModifiedValue>();
                    if (_FailedChangeLogItem.ModifiedValues != null)
                    {
                        foreach (var mv in _FailedChangeLogItem.ModifiedValues)
                        {
                            var cardItem = _Card.GetCardItemByField(mv.FieldName);
                            if (cardItem != null)
                            {
                                if (mv.NewValue != cardItem.ValueModified.GetReal() || mv.NewVisibleValue != cardItem.GetVisibleValue())
                                {
                                    ChangeLogModifiedValue modifiedValue = new ChangeLogModifiedValue();
                                    modifiedValue.FieldName = mv.FieldName;
                                    modifiedValue.FieldCaption = GetItemCaption(cardItem);
                                    modifiedValue.OriginalValue = mv.OriginalValue;
                                    modifiedValue.OriginalVisibleValue = mv.OriginalVisibleValue;
                                    modifiedValue.NewValue = cardItem.ValueModified.GetReal();
                                    modifiedValue.NewVisibleValue = cardItem.GetVisibleValue();
                                    modifiedValues.Add(modifiedValue);
                                }
                            }
                        }
                    }

                    _SyncRepairActionListener.OnRestart(_FailedChangeLogItem, modifiedValues, _Card.Key);
                    _ActionListener.OnSyncRepairClose();
                    return true;
                case "MENU_ID_OFFLINE_REPAIR_UPLOAD":
                    _SyncRepairActionListener.OnUpload();
                    _ActionListener.OnSyncRepairClose();
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Hidden names are saved per page as one '#'-separated setting, for example "A#B" gives
        /// [A, B]. When nothing is saved, the result is an empty array.
        /// </summary>
        private string[] LoadHiddenFieldNames()
        {
            string savedSetting = SessionManager.Instance.SettingsByLogin.LoadSetting(GetHiddenFieldsSettingId());
            return savedSetting == null ? new string[0] : savedSetting.Split('#');
        }

        #region ICloseable Members

        public bool IsBackgroundOperationInProgress
        {
            get { return _Card.IsUpdateInProgress || _QuantityChangeInProgressFields.Count > 0; }
        }

        /// <summary>
        /// Reading this property shows a warning when an update or a pending +/- change is running,
        /// so callers should only read it when they are about to close.
        /// </summary>
        public bool IsCloseable
        {
            get
            {
                if (IsBackgroundOperationInProgress)
                {
                    MNPlatform.Inst.MessageBoxHelper.ShowWarning(Strings.WARNING_UPDATE_IN_PROGRESS);
                    return false;
                }
                return true;
            }
        }

        #endregion

        public string CardKey
        {
            get { return _Card.Key; }
        }

        private void ShowFlowFieldList(CardItem cardItem)
        {
            ShowFlowFieldList(cardItem, FlowFieldListOpenType.WithScroll, true);
        }

        /// <summary>
        /// The listener may handle the selection itself, and then nothing is opened. Errors are
        /// logged and shown instead of propagating to the view.
        /// </summary>
        private void ShowFlowFieldList(CardItem cardItem, FlowFieldListOpenType openType, bool executeOnPressedScriptOrOperation)
        {
            try
            {
                Model.Configuration.Page page = cardItem.Relation.RelatedPage;
                if (_ActionListener.OnFlowFieldListSelecting(page, _Card, cardItem))
                {
                    return;
                }

                _ActionListener.CreatePageActionStarter().OpenFlowFieldList(_PageIndex, cardItem, openType, executeOnPressedScriptOrOperation);
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                ErrorHelper.ShowError(ex);
            }
        }

        /// <summary>
        /// Unchecked entries become the new hidden list. Names hidden before that the field control
        /// also hides are kept, because the dialog could not show them. The rebuild runs with
        /// byShowHideFieldSet so newly shown barcodeable fields can take focus.
        /// </summary>
        private void OnHiddenFieldsSet(IList<ICheckListItem> list)
        {
            List<string> newHiddenFieldNames = new List<string>();
            foreach (CheckListItem cli in list)
            {
                if (!cli.Checked)
                {
                    newHiddenFieldNames.Add(cli.Id);
                }
            }

            foreach (var hf in LoadHiddenFieldNames())
            {
                if (!newHiddenFieldNames.Contains(hf) && _FieldsControl.Is(hf, FCItemType.Hidden))
                {
                    newHiddenFieldNames.Add(hf);
                }
            }

            string savedSetting = string.Join("#", newHiddenFieldNames.ToArray());
            SessionManager.Instance.SettingsByLogin.SaveSetting(GetHiddenFieldsSettingId(), savedSetting);

            Reload(false, true);
        }

        private string GetHiddenFieldsSettingId()
        {
            return "HIDDENFIELDS_" + _Card.Page.Name;
        }

        private void EditLookupList(CardItem cardItem, LookupListDialogState modalState)
        {
            _ActionListener.CreatePageActionStarter().OpenLookupList(_PageIndex, cardItem, modalState);
        }

        public void ShowLookupListEditor(Model.Configuration.Page page, CardItem cardItem, IList<ListItem> listItems, ListFilter filter, ChangeLogHierarchyItem filterHierarchyItem, bool onRelatedPage, bool forceDownload)
        {
            // The helper is created without a target item; the item is passed in here together
            // with the workflow validation flag and the field-control caption.
            new CardItemModifyHelper(this, _ProgressView, (CardItem)null, IsShortcutEnabled).ShowLookupListEditor(page, cardItem, listItems, filter, filterHierarchyItem, onRelatedPage, forceDownload, null, this.IsMandatoryToValidateItem(cardItem), GetItemCaption(cardItem));
        }

        private bool IsMandatoryToValidateItem(CardItem cardItem)
        {
            // Fields that must be validated in the current stage; the editor treats them
            // differently.
            return this._WorkflowWizardHelper.IsInProgress && cardItem.Field.WorkflowValidationBehavior == ValidationBehavior.MandatoryToValidate;
        }

        #region ICardItemEditedListener Members

        /// <summary>
        /// A changed value goes to the workflow first and is sent as an update only if the workflow
        /// did not consume it. An unchanged value may validate a workflow field. The field the
        /// wizard then selects is run from the toolbar when it is a display-in-menu field,
        /// otherwise opened directly without a context menu.
        /// </summary>
        public void OnCardItemEdited(CardItem cardItem, bool valueChanged, ModalDialogButtonType? buttonType)
        {
            if (valueChanged)
            {
                if (!HandleEditedCardItemForWorkflow(cardItem, buttonType))
                {
                    _EditedByBarcodeScan = false;
                    StartUpdateIfNeeded(cardItem, false, false);
                }
            }
            else
            {
                Field triggeredField;
                if (_WorkflowWizardHelper.HandleSameValueEdited(cardItem.Field, out triggeredField))
                {
                    RefreshUI();
                    if(triggeredField != null)
                    {
                        if (triggeredField.IsDisplayInMenu)
                        {
                            ExecuteToolbarItem(_Card.GetCardItemByField(triggeredField));
                        }
                        else
                        {
                            OnItemClicked(_Card.GetCardItemByField(triggeredField), null, true);
                        }
                    }
                }
            }
        }

        public void OnCardItemsEdited(IList<CardItem> cardItems)
        {
            _EditedByBarcodeScan = false;
            StartUpdateIfNeeded(cardItems, false, false);
        }

        public void OnCardItemEditedByFCMessageBox(string msgBoxId, string buttonId)
        {
            // The field-control field stores the answer to its message box, and the change is
            // handled like any other edit.
            Field fcField = _Card.Page.GetFieldByMobileType(MobileType.FieldControl);
            CardItem cardItem = _Card.GetCardItemByField(fcField);
            cardItem.SetTextReal(FieldsControlParser.GetMessageBoxResponse(msgBoxId, buttonId));
            OnCardItemEdited(cardItem, true, null);
        }

        public void OnCardItemEdited(CardItem cardItem, string editValue, ModalDialogButtonType? buttonType)
        {
            new CardItemModifyHelper(this, _ProgressView, cardItem, IsShortcutEnabled).OnTextModified(_Card.Page, editValue, buttonType);
        }

        /// <summary>
        /// Refreshes only the row text; no update is started.
        /// </summary>
        public void OnCardItemVisibleValueChanged(CardItem item)
        {
            _View.SetRow(item.Field.Name, item.GetVisibleValue(), item.GetTextEdit());
        }

        /// <summary>
        /// The flag is later passed to the update action by StartUpdateThread.
        /// </summary>
        public void OnCardItemEditedByBarcodeScan(CardItem cardItem)
        {
            _EditedByBarcodeScan = true;
            StartUpdateIfNeeded(cardItem, false, true);
        }

        public void OnCardItemEditedByBarcodeScan(IEnumerable<CardItem> cardItems)
        {
            _EditedByBarcodeScan = true;
            StartUpdateIfNeeded(cardItems, false, true);
        }

        public void OnCardItemEditedByLookup(CardItem cardItem, string realValue, string visibleValue)
        {
            new CardItemModifyHelper(this, _ProgressView, cardItem, IsShortcutEnabled).HandleSelectedLookupValue(_Card.Page, realValue, visibleValue);
        }

        /// <summary>
        /// The workflow is told about the cancel first. The update with reset=true then returns the
        /// item to its unmodified value and redraws the row as unmodified.
        /// </summary>
        public void OnCardItemReset(CardItem cardItem)
        {
            OnCardItemEditingCanceled(cardItem);
            StartUpdateIfNeeded(cardItem, true, false);
        }

        public void OnCardItemEditingCanceled(CardItem cardItem)
        {
            _WorkflowWizardHelper.HandleEditingCanceled(cardItem.Field);
        }

        #endregion

        #region Update

        public void StartUpdateIfNeeded(CardItem item, bool reset, bool editedByBarcodeScan)
        {
            StartUpdateIfNeeded(new List<CardItem> { item }, reset, editedByBarcodeScan);
        }
        
        /// <summary>
        /// Entry point for sending edits. Items from another card object (same field) are copied
        /// into this card first, and the rows are redrawn. Report cards only recompute relations
        /// and reload. Normal cards start one update unless something is busy or the page is a
        /// report page. Sync-repair types only get the redraw.
        /// </summary>
        public void StartUpdateIfNeeded(IEnumerable<CardItem> items, bool reset, bool editedByBarcodeScan)
        {
            if (_IsDestroyed)
            {
                return;
            }

            // copy changed data of foreign card items into the own card items
            foreach (CardItem item in items)
            {
                if (!_Card.Items.Contains(item))
                {
                    bool valueChanged;
                    _Card.GetCardItemByField(item.Field).SetTextReal(item.ValueModified.GetReal(), item.GetVisibleValue(), out valueChanged);
                }
                
                // refresh view to remove UpdateInProgress and set caption
                if (reset)
                {
                    item.ResetModification();
                    _View.SetRowModified(item.Field.Name, item.GetVisibleValue(), item.GetTextEdit(), false);
                }
                else
                {
                    _View.SetRowModified(item.Field.Name, item.GetVisibleValue(), item.GetTextEdit(), item.IsModified);
                }
            }

            if (Type == CardControllerType.Report)
            {
                _Card.UpdateRelations();
                bool reloaded = Reload(false);

                if (editedByBarcodeScan && !reloaded)
                {
                    this.MoveBarcodeFocusToNext(true);
                }
            }
            else if (Type == CardControllerType.Normal)
            {
                // While any of these items or the card is already updating, nothing new starts;
                // the redraw above already shows the new values.
                foreach (CardItem item in items)
                {
                    if (item.IsUpdateInProgress)
                    {
                        return;
                    }
                }

                if (_Card.IsUpdateInProgress)
                {
                    return;
                }

                if (_Card.Page.IsReportPage)
                {
                    // ReportRequest does not need update call
                    return;
                }

                // When PrepareCardForUpdating returns false, no update is sent. A running workflow
                // is re-evaluated by feeding the card back into UpdateCard, and the field it
                // selects is opened; without a workflow the rows are just rebuilt.
                if (!_Card.PrepareCardForUpdating())
                {
                    if (_WorkflowWizardHelper != null && _WorkflowWizardHelper.IsInProgress)
                    {
                        Field triggeredField = UpdateCard(_Card, _TagName, _FieldsControl, _HasFavoriteMenu, editedByBarcodeScan, null, null, false, null);
                        if (triggeredField != null)
                        {
                            OnItemClicked(_Card.GetCardItemByField(triggeredField), null, true);
                        }
                    }
                    else
                    {
                        Reload(false);
                    }

                    return;
                }

                SetIsUpdateInProgress(items, true);

                // If the update action cannot start, the busy flags are cleared on every item of
                // the card, not just on the ones passed in.
                if (!StartUpdateThread())
                {
                    SetIsUpdateInProgress(_Card.Items, false);
                }
            }
        }

        /// <summary>
        /// The busy indicator is only drawn for modified rows, but the flag is set on every item
        /// given.
        /// </summary>
        private void SetIsUpdateInProgress(IEnumerable<CardItem> items, bool updateInProgress)
        {
            foreach (CardItem item in items)
            {
                item.IsUpdateInProgress = updateInProgress;
                if (item.IsModified)
                {
                    _View.SetRowUpdateInProgress(item.Field.Name, updateInProgress);
                }
            }
        }

        private bool StartUpdateThread()
        {
            bool result = _ActionListener.CreatePageActionStarter().Update(_PageIndex, _EditedByBarcodeScan);
            _EditedByBarcodeScan = false;

            return result;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Rebuilds rows and restores both focuses, returning true when barcode focus moved to a
        /// different field. The keyboard highlight first stays on the same field by name; else it
        /// goes to the first editable row, else to row 0. With no rows it becomes -1. A changed row
        /// count counts as a show/hide change so new fields are considered for barcode focus.
        /// </summary>
        private bool SetRowsAndUpdateBarcodeFocus(bool init, bool byShowHideFieldSet)
        {
            bool focusIsChanged;
            bool changedToNewField = false;
            Field focusedField = null;

            if (!init)
            {
                if (_PresentedCardItems.Count > 0 && _FocusedRowIndex >= 0)
                {
                    // The field is kept by reference so the highlight can follow it after rows
                    // above it appear or vanish.
                    focusedField = _PresentedCardItems[_FocusedRowIndex].Field;
                }
            }
         
            // A copy is needed because CollectRows replaces _PresentedCardItems and the barcode
            // logic compares old and new lists.
            var originalPresentedCardItems = new List<CardItem>(_PresentedCardItems);

            CollectRows(out _Rows, out _PresentedCardItems, out _PresentedCacheableImageCardItems);

            _View.SetRows(_Rows);

            if (_Rows.Count == 0)
            {
                _FocusedRowIndex = -1;
            }
            else if(init)
            {
                 _FocusedRowIndex = GetFirstFocusedIndex();
            }

            focusIsChanged = false;
            if (_PresentedCardItems.Count != originalPresentedCardItems.Count)
            {
                // in special cases (like Workflow, where suddenly newly fields appears on or disappear from page during a stage) 
                // byShowHideFieldSet needs to be set 
                // otherwise, after NextStage the focus go to the next ocurance of a previosly focused field
                // instead of the first barcodeable field.
                byShowHideFieldSet = true;
            }

            if (BarcodeManager.IsSingleFocusVisible && IsNotSyncReOpen)
            {
                focusIsChanged = UpdateBarcodeFocus(byShowHideFieldSet, originalPresentedCardItems, init, out changedToNewField);
            }
            else if (!init && BarcodeManager.IsPageFocusVisible)
            {
                UpdatePageBarcodeFocus(byShowHideFieldSet, originalPresentedCardItems);
            }

            if (!focusIsChanged && _PresentedCardItems.Count > 0)
            {
                // check is there a focusedField and find a row with this field if can not found a new one

                if (focusedField != null)
                {
                    CardItem cardItemToFocusedField = _PresentedCardItems.FirstOrDefault(i => i.Field.Name == focusedField.Name);
                    if (cardItemToFocusedField == null)
                    {
                        _FocusedRowIndex = GetFirstFocusedIndex();
                    }
                    else
                    {
                        _FocusedRowIndex = _PresentedCardItems.IndexOf(cardItemToFocusedField);
                    }
                }

                if (_FocusedRowIndex == -1)
                {
                    _FocusedRowIndex = 0;
                }
            }

            if (_FocusedRowIndex >= 0 && _HasPageFocus && IsShortcutEnabled)
            {
                _View.SetRowFocus(_FocusedRowIndex);
            }

            return changedToNewField;
        }

        #endregion

        private bool Reload(bool init)
        {
            return Reload(init, false);
        }

        /// <summary>
        /// Both steps are needed after any change: rows first, then the toolbar, whose items depend
        /// on the same field control and workflow state.
        /// </summary>
        private bool Reload(bool init, bool byShowHideFieldSet)
        {
            bool focusChanged = SetRowsAndUpdateBarcodeFocus(init, byShowHideFieldSet);

            ResetToolbarItems();

            return focusChanged;
        }

        public bool Reload()
        {
            return Reload(false);
        }

        /// <summary>
        /// Turns a scan into field values. A field with a RegEx splits the barcode into several
        /// fields; otherwise the whole barcode goes to the tapped field. Each value is trimmed and
        /// formatted, and marked Changed if it differs from the field's value. Changes to
        /// ScanWithChangeConfirm fields (or MandatoryWithChangeConfirm, if the scanned field uses
        /// that) need a Yes before anything is written.
        /// </summary>
        private void SetCardItemTextByBarcode(CardItem cardItem, string barcode)
        {
            try
            {
                var barcodedValues = new List<BarcodedValue>();

                if (!string.IsNullOrEmpty(cardItem.Field.RegEx))
                {
                    foreach (KeyValuePair<Field, string> splittedBarcodeValue in AldeLin.Barcode.BarcodeHelper.Split(this.Page, cardItem.Field, barcode))
                    {
                        CardItem splittedCardItem = _Card.GetCardItemByField(splittedBarcodeValue.Key);
                        barcodedValues.Add(new BarcodedValue { Field = splittedBarcodeValue.Key, Value = FormatBarcodedValue(splittedBarcodeValue.Value, splittedBarcodeValue.Key) });
                    }
                }
                else
                {
                    barcodedValues.Add(new BarcodedValue { Field = cardItem.Field, Value = FormatBarcodedValue(barcode, cardItem.Field) });
                }

                foreach (BarcodedValue barcodedValue in barcodedValues)
                {
                    barcodedValue.Changed = _Card.GetCardItemByField(barcodedValue.Field).ValueModified.GetReal() != barcodedValue.Value;
                }

                ValidationBehavior scanBehavior = ValidationBehavior.ScanWithChangeConfirm;
                if (cardItem.Field.WorkflowValidationBehavior == ValidationBehavior.MandatoryWithChangeConfirm)
                {
                    scanBehavior = ValidationBehavior.MandatoryWithChangeConfirm;
                }
                IList<BarcodedValue> changedValuesWithConfirmation = this._WorkflowWizardHelper.GetChangedScannedValues(barcodedValues, scanBehavior);
                if (changedValuesWithConfirmation.Count > 0)
                {
                    PlaySound(false);
                    MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(
                        string.Format(Strings.WORKFLOW_SCAN_WITH_WARNING, string.Join(", ", changedValuesWithConfirmation.Select(mvc => mvc.Field.LocalizedName).ToArray())),
                        delegate(bool yes)
                        {
                            if (yes)
                            {
                                FinishCardItemTextSettingByBarcode(barcodedValues);
                                return;
                            }
                            // On No, the workflow is told editing was cancelled for each field
                            // that needed confirmation; nothing is written.
                            HandleEditingCanceledFields(changedValuesWithConfirmation);
                        });
                }
                else
                {
                    FinishCardItemTextSettingByBarcode(barcodedValues);
                }
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);

                PlaySound(false);

                // A barcode that does not match the field's pattern gets a specific message
                // instead of the generic error.
                if (ex is AldeLin.Barcode.Exceptions.RegExBarcodeException)
                {
                    MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.ERROR_BARCODE_REGEX_NO_MATCH);
                }
                else
                {
                    ErrorHelper.ShowError(ex);
                }
            }
        }

        private void HandleEditingCanceledFields(IList<BarcodedValue> changedValuesWithConfirmation)
        {
            foreach (BarcodedValue barcodedValue in changedValuesWithConfirmation)
            {
                _WorkflowWizardHelper.HandleEditingCanceled(barcodedValue.Field);
            }
        }

        /// <summary>
        /// Returns true when the workflow handled a manual edit. MandatoryToValidate fields cannot
        /// be validated by typing: the value is reset and an error is shown.
        /// MandatoryWithChangeConfirm edits are confirmed first, or by the button already pressed
        /// in the edit dialog when buttonType is given. Every other edit returns false and is sent
        /// as an update.
        /// </summary>
        private bool HandleEditedCardItemForWorkflow(CardItem cardItem, ModalDialogButtonType? buttonType)
        {
            if (!_WorkflowWizardHelper.IsInProgress)
            {
                return false;
            }

            if (cardItem.Field.WorkflowValidationBehavior == ValidationBehavior.MandatoryToValidate)
            {
                PlaySound(false);
                cardItem.ResetModification();
                MNPlatform.Inst.MessageBoxHelper.ShowError(string.Format(Strings.WORKFLOW_EDIT_TO_VALIDATE_FAILED, cardItem.Field.LocalizedName));
                _WorkflowWizardHelper.HandleEditingCanceled(cardItem.Field);
                return true;
            }

            if (cardItem.Field.WorkflowValidationBehavior == ValidationBehavior.MandatoryWithChangeConfirm)
            {
                Action<bool> handleAnswer = delegate(bool yes)
                    {
                        if (yes)
                        {
                            _EditedByBarcodeScan = false;
                            StartUpdateIfNeeded(cardItem, false, false);
                            return;
                        }
                        //we need to reset the modified valued, so that the value modified (screen or device) is set back to the original
                        cardItem.ResetModification();
                        _WorkflowWizardHelper.HandleEditingCanceled(cardItem.Field);
                    };

                if (buttonType == null)
                {
                    PlaySound(false);
                    MNPlatform.Inst.MessageBoxHelper.ShowYesNoQuestion(string.Format(Strings.WORKFLOW_SCAN_WITH_WARNING, cardItem.Field.LocalizedName), delegate(bool yes) { handleAnswer(yes); });
                }
                else
                {
                    handleAnswer(buttonType.Value == ModalDialogButtonType.Yes);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// finish the manipulation of cardItem texts by barcode
        /// this method moves also the barcode focus
        /// </summary>
        /// <param name="barcodedValues"></param>
        private void FinishCardItemTextSettingByBarcode(IList<BarcodedValue> barcodedValues)
        {
            try
            {
                // A scan that would change a ScanToValidate or MandatoryToValidate field counts as
                // failed validation, so the whole scan is rejected and only the first such field
                // is named.
                var changedValues = new List<BarcodedValue>(_WorkflowWizardHelper.GetChangedScannedValues(barcodedValues, ValidationBehavior.ScanToValidate));
                changedValues.AddRange(_WorkflowWizardHelper.GetChangedScannedValues(barcodedValues, ValidationBehavior.MandatoryToValidate));
                if(changedValues.Count > 0)
                {
                    PlaySound(false);
                    MNPlatform.Inst.MessageBoxHelper.ShowError(string.Format(Strings.WORKFLOW_SCAN_TO_VALIDATE_FAILED, changedValues[0].Field.LocalizedName));
                    HandleEditingCanceledFields(changedValues);
                    return;
                }
                
                bool refreshUI = false;
                Field triggeredField = null;
                foreach (BarcodedValue barcodedValue in barcodedValues)
                {
                    if (barcodedValue.Changed)
                    {
                        _Card.GetCardItemByField(barcodedValue.Field).SetTextReal(barcodedValue.Value);
                    }
                    else
                    {
                        // An unchanged scanned value can validate the field in the wizard.
                        // triggeredField ends up with the result of the last such check.
                        if(_WorkflowWizardHelper.HandleSameValueScanned(barcodedValue.Field, out triggeredField))
                        {
                            refreshUI = true;
                        }
                    }
                }
                if (refreshUI)
                {
                    RefreshUI();
                }

                IList<CardItem> changedCardItems = barcodedValues.Where(bv => bv.Changed).Select( bv => _Card.GetCardItemByField(bv.Field)).ToList();
                // Nothing changed, so no update runs. Barcode focus moves on at once, and the
                // field the wizard selects is run.
                if (changedCardItems.Count == 0)
                {
                    MoveBarcodeFocusToNext(true);
                    if(triggeredField != null)
                    {
                        if(triggeredField.IsDisplayInMenu)
                        {
                            ExecuteToolbarItem(_Card.GetCardItemByField(triggeredField));
                        }
                        else
                        {
                            OnItemClicked(_Card.GetCardItemByField(triggeredField), null, true);
                        }
                    }
                }
                else
                {
                    OnCardItemEditedByBarcodeScan(changedCardItems);
                }
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);

                PlaySound(false);
                ErrorHelper.ShowError(ex);
            }
        }

        /// <summary>
        /// The rect is kept for OnBarcodeScannedByCamera. The focus setter is told this page holds
        /// scan focus without drawing the focus.
        /// </summary>
        private void OnBarcodeClickedCamera(
            CardItem cardItem,
            MNRect rect)
        {
            // Not initialized
            if (!BarcodeManager.IsInitialized)
            {
                Trace.LogError("!BarcodeManager.IsInitialized");
                return;
            }

            _BarcodeRect = rect;

            BarcodeManager.CameraReaderInstance.StartCameraScan(null);

            if (_BarcodeFocusSetter != null)
            {
                _BarcodeFocusSetter.SetBarcodeFocus(_TagName, BarcodeFocusSetType.SetWithoutFocus);
            }
        }

        private void OnBarcodeClicked(
            CardItem cardItem,
            MNRect rect,
            bool barcodeFocusMoved)
        {
            // Camera
            if (BarcodeManager.Mode == BarcodeScannerMode.Camera)
            {
                // In camera mode the first tap on a barcode icon only moves focus; a second tap
                // starts the camera.
                if (barcodeFocusMoved)
                {
                    return;
                }

                _BarcodeCardItem = cardItem;

                OnBarcodeClickedCamera(cardItem, rect);
            }
        }

        private bool HasBarcodeableCardItem()
        {
            return HasBarcodeableCardItem(_PresentedCardItems);
        }

        private bool HasBarcodeableCardItem(IList<CardItem> presentedCardItems)
        {
            foreach (var item in presentedCardItems)
            {
                if (IsCardItemBarcodeableAndEditable(item))
                {
                    return true;
                }
            }

            return false;
        }
      
        public override void OnBarcodeScannedByCamera(string barcode)
        {
            OnBarcodeScanned(barcode, _BarcodeRect, true);
        }

        /// <summary>
        /// Device scans are only valid in a focus-visible mode, and any other mode throws. In
        /// single-field mode the scan goes to the focused row after scrolling to it. In page-wide
        /// mode the popup is anchored to the whole row list and OnBarcodeScanned chooses the field.
        /// </summary>
        public override void OnBarcodeScannedByDevice(string barcode, string originalCharacters)
        {
            if (!BarcodeManager.IsFocusVisible)
            {
                throw new ArgumentException("BarcodeManager.Mode is " + BarcodeManager.Mode);
            }

            if (!HasBarcodeableCardItem())
            {
                return;
            }

            if (BarcodeManager.IsSingleFocusVisible)
            {
                if (_CurrentBarcodeFocusFieldIndex >= 0)
                {
                    CardItem cardItem = _PresentedCardItems[_CurrentBarcodeFocusFieldIndex];
                    _BarcodeCardItem = cardItem;
                    _View.ScrollToItem(_BarcodeCardItem.Field.Name);
                    OnBarcodeScanned(
                        barcode,
                        _View.GetBarcodeButtonRect(_CurrentBarcodeFocusFieldIndex), false);
                }
            }
            else
            {
                OnBarcodeScanned(barcode, _View.GetRowListRect(), false);
            }
        }

        public void OnBarcodeScanned(
            string barcode,
            MNRect rect,
            bool byCamera)
        {
            // Created on first scan; the view's context menu is used for choosing among several
            // matching fields.
            if (_RelatedBarcodeHelper == null)
            {
                _RelatedBarcodeHelper = new RelatedBarcodeHelper(_ProgressView, _View.ShowContextMenu);
            }

            // Smart scanning from a device tries every barcodeable row. Each candidate carries its
            // relation's filters so the helper can find which field the barcode belongs to. Camera
            // scans always target the tapped field.
            if (!byCamera && BarcodeSettingsManager.Instance.Settings.FocusBehavior == BarcodeFocusBehavior.SmartScanning)
            {
                List<BarcodeFieldInfo> barcodeFieldInfos = new List<BarcodeFieldInfo>();
                foreach (CardItem cardItem in _PresentedCardItems)
                {
                    if (IsCardItemBarcodeableAndEditable(cardItem))
                    {
                        barcodeFieldInfos.AddRange(RelatedBarcodeHelper.GetBarcodeFieldsForCardItem(cardItem));
                    }
                }

                List<KeyValuePair<BarcodeFieldInfo, IList<FilterCriteria>>> attachedInfos = new List<KeyValuePair<BarcodeFieldInfo, IList<FilterCriteria>>>();
                foreach (BarcodeFieldInfo barcodeFieldInfo in barcodeFieldInfos)
                {
                    if (barcodeFieldInfo.Relation == null)
                    {
                        attachedInfos.Add(new KeyValuePair<BarcodeFieldInfo, IList<FilterCriteria>>(barcodeFieldInfo, new List<FilterCriteria>()));
                    }
                    else
                    {
                        attachedInfos.Add(new KeyValuePair<BarcodeFieldInfo, IList<FilterCriteria>>(barcodeFieldInfo, FilterHelper.GetCardPredefinedFilters(_Card, barcodeFieldInfo.Relation)));
                    }
                }

                _RelatedBarcodeHelper.SmartScan(rect, null, attachedInfos, barcode, delegate(BarcodeFieldInfo info, string value, string desc)
                {
                    SetCardItemTextByBarcode(_Card.GetCardItemByField(info.Field), value);
                }, () => PlaySound(false));

                return;
            }

            // A scan into a field that is still updating is rejected with the error sound.
            if (_BarcodeCardItem.IsUpdateInProgress)
            {
                PlaySound(false);
                return;
            }

            _RelatedBarcodeHelper.HandleFieldSelection(rect,
                null,
                RelatedBarcodeHelper.GetBarcodeFieldsForCardItem(_BarcodeCardItem),
                barcode,
                (info, value, desc) => SetCardItemTextByBarcode(_BarcodeCardItem, value),
                _BarcodeCardItem.Relation == null ? new List<FilterCriteria>() : FilterHelper.GetCardPredefinedFilters(_Card, _BarcodeCardItem.Relation),
                () => PlaySound(false));
        }

        private void ExecuteBlobFunction(CardItem cardItem, FunctionExecuter.BlobFunctionMode mode)
        {
            ExecuteBlobFunction(cardItem, mode, BlobActionOption.None);
        }

        private void ExecuteBlobFunction(CardItem cardItem, FunctionExecuter.BlobFunctionMode mode, bool? yesAnswered)
        {
            ExecuteBlobFunction(cardItem, mode, BlobActionOption.None, yesAnswered);
        }

        private void ExecuteBlobFunction(CardItem cardItem, FunctionExecuter.BlobFunctionMode mode, BlobActionOption option)
        {
            ExecuteBlobFunction(cardItem, mode, option, null);
        }

        /// <summary>
        /// A No answer (yesAnswered false) stops every mode. Delete passes the answer on so it can
        /// ask first. A started upload remembers the item for OnNavigatedToAgain. Export of a
        /// cacheable image passes the file path already stored in the image row.
        /// </summary>
        private void ExecuteBlobFunction(CardItem cardItem, FunctionExecuter.BlobFunctionMode mode, BlobActionOption option, bool? yesAnswered)
        {
            if (yesAnswered.HasValue && !yesAnswered.Value)
            {
                return;
            }

            string title = GetItemCaption(cardItem);

            PageActionStarter pageActionStarter = _ActionListener.CreatePageActionStarter();

            if (mode == FunctionExecuter.BlobFunctionMode.DEL)
            {
                pageActionStarter.DeleteBlob(_PageIndex, cardItem, title, yesAnswered);
            }
            else if (mode == FunctionExecuter.BlobFunctionMode.IMP)
            {
                if (pageActionStarter.UploadBlob(_PageIndex, cardItem, option, title))
                {
                    _SignatureItem = cardItem;
                }
            }
            else if (mode == FunctionExecuter.BlobFunctionMode.EXP)
            {
                string localFileName = string.Empty;
                if (cardItem.Field.IsCacheableImage)
                {
                    // Looks up the shared image row and the entry for this field; both are
                    // expected to exist for a visible cacheable image.
                    var images = _Rows.First(row => row.IsCacheableImage).CacheableImages;
                    localFileName = images.First(ci => ci.FieldName == cardItem.Field.Name).ImagePath;
                }

                pageActionStarter.DownloadBlob(_PageIndex, cardItem, option, localFileName);
            }
        }

        public void UploadBlob(Field field, bool byCamera)
        {
            CardItem cardItem = _Card.GetCardItemByField(field);
            if (_ActionListener.CreatePageActionStarter().UploadBlob(
                    _PageIndex,
                    cardItem,
                    byCamera ? BlobActionOption.UploadByCamera : BlobActionOption.None,
                    GetItemCaption(field)))
            {
                _SignatureItem = cardItem;
            }
        }

        public void SaveBlob(string content, string name)
        {
            MNPlatform.Inst.FileOpenSaveHandler.Save(content, name);
        }

        /// <summary>
        /// Stores a new local path (or null) on the field's entry in the shared image row and
        /// returns that entry's position in the row's image list.
        /// </summary>
        private int UpdateCacheableImage(string filePath, Field field, out CardItemRow imageRow)
        {
            imageRow = _Rows.First(row => row.IsCacheableImage);

            CacheableImageInfo imageInfo = imageRow.CacheableImages.First(inf => inf.FieldName == field.Name);
            imageInfo.ImagePath = filePath;

            return imageRow.CacheableImages.IndexOf(imageInfo);
        }

        private void CreateReport(CardItem cardItem)
        {
            // Page-level reports (no item) and PDF or Excel outputs start without a question.
            // Other functions ask unless "don't ask" was saved for this page and function name.
            bool withoutQuestion = cardItem == null || cardItem.Field.IsPDF || cardItem.Field.IsExcel;

            string functionName = cardItem == null ? _Card.Page.Name : cardItem.Field.FunctionName;
            string title = cardItem == null ? _Card.Page.LocalizedName : cardItem.Field.LocalizedName;

            if (!withoutQuestion)
            {
                string rememberId = DontAskOrRememberHelper.MakeSettingsId(
                    DontAskOrRememberHelper.Id.FunctionButton,
                    _Card.Page,
                    functionName);

                bool remembered = SessionManager.Instance.SettingsByLogin.LoadSettingBool(rememberId);

                if (remembered)
                {
                    StartReportCreating(cardItem);
                }
                else
                {
                    MNPlatform.Inst.MessageBoxHelper.ShowQuestionWithCheckbox(Strings.WARNING_TITLE, string.Format(Strings.FUNCTION_CALL_QUESTION, title), Strings.QUESTION_DIALOG_DONT_ASK, false, (yes, isChecked) =>
                    {
                        if (!yes)
                        {
                            return;
                        }

                        if (isChecked)
                        {
                            SessionManager.Instance.SettingsByLogin.SaveSetting(rememberId, true);
                        }

                        StartReportCreating(cardItem);
                    });
                }
            }
            else
            {
                StartReportCreating(cardItem);
            }
        }

        private void StartReportCreating(CardItem cardItem)
        {
            _ActionListener.CreatePageActionStarter().CreateReport(_PageIndex, cardItem);
        }

        /// <summary>
        /// Cards higher in the drill-down chain, empty when the card was not opened from a parent.
        /// </summary>
        private IList<Card> GetParentCards()
        {
            if (_ParentHierarchyItem == null)
            {
                return new Card[0];
            }

            return _ActionListener.GetParentCards(_TagName, _ParentHierarchyItem);
        }

        private void StartOnPressedScriptExecution(Field field)
        {
            _ActionListener.CreatePageActionStarter().ExecuteOnPressedScriptOrOperation(_PageIndex, field, false);
        }

        protected override void GetFavoriteInfo(out Model.Configuration.Page page, out bool isReport, out bool isList, out IList<ListFilterCriteria> filterCriterias)
        {
            isList = false;
            isReport = Type == CardControllerType.Report;
            page = _Card.Page;
            // Report favorites keep the report filters, other cards keep the record filters; all
            // are saved as predefined criteria.
            filterCriterias = (isReport ? _Card.GetFiltersForReport() : _Card.GetFilters()).Select(f => new ListFilterCriteria(f, ListFilterType.Predefined, false)).ToList();
        }

        /// <summary>
        /// After saving as a favorite the page is identified by the favorite id and titled with the
        /// favorite's name. The navigation panel is turned off and hidden, and the toolbar is
        /// rebuilt without it.
        /// </summary>
        protected override void OnAddedToFavorites(FavoriteItem favorite)
        {
            _TagName = TagNameHelper.GetCardTagNameByFavoriteId(FavoriteId);
            _Title = favorite.Name;
            _View.SetTitle(GetTitle());
            CloseToolbarIfOpened();
            _NavigationPanelSetting = NavigationPanelSetting.NotPossible;
            ResetToolbarItems();

            _View.ShowHideNavigationBar(false);
        }

        /// <summary>
        /// Title precedence: workflow stage title, then an explicit title, then the favorite's
        /// name, then the title built from the card.
        /// </summary>
        public override string GetTitle()
        {
            if(_WorkflowWizardHelper.Title != null)
            {
                return _WorkflowWizardHelper.Title;
            }
            if (_Title != null)
            {
                return _Title;
            }
            if (FavoriteId != null)
            {
                Favorite.FavoriteItem favorite = SessionManager.Instance.FavoritesManager.Get(FavoriteId);
                return favorite.Name;
            }

            return CardTitleHelper.GetTitle(_Card);
        }

        /// <summary>
        /// Used after workflow stage changes, where both the title and the rows depend on the
        /// stage.
        /// </summary>
        private void RefreshUI()
        {
            _View.SetTitle(GetTitle());
            Reload();
        }

        private void ResetToolbarItems()
        {
            // The variable is true only when navigation is impossible, so Collect receives true
            // whenever a navigation panel can exist (Visible or Hidden). The toolbar itself is
            // hidden when no items remain.
            bool navigationPanelVisible = _NavigationPanelSetting == NavigationPanelSetting.NotPossible;
            _ToolbarItems = new CardToolbarItemCollector(_Card, _FieldsControl, _WorkflowWizardHelper).Collect(Type, !navigationPanelVisible, LoadHiddenFieldNames(), _FailedChangeLogItem);
            _View.SetToolBarItems(_ToolbarItems);

            _View.SetToolbarVisibility(_ToolbarItems.Count > 0);
        }

        /// <summary>
        /// Searches every top-level group for the innermost group that holds childMenuItem and also
        /// returns the top-level item containing it, whose rect anchors popups. Both outputs stay
        /// null when it is not found.
        /// </summary>
        private void GetGroupMenuItem(IList<MNMenuItem> menuItems, MNMenuItem childMenuItem, out MNMenuItemGroup foundGroupMenuItem, out MNMenuItem rootMenuItem)
        {
            foundGroupMenuItem = null;
            rootMenuItem = null;

            foreach (var menuItem in menuItems)
            {
                if (menuItem is MNMenuItemGroup)
                {
                    foundGroupMenuItem = GetGroupMenuItem((MNMenuItemGroup)menuItem, childMenuItem);
                    if (foundGroupMenuItem != null)
                    {
                        rootMenuItem = menuItem;
                        return;
                    }
                }
            }
        }

        private MNMenuItemGroup GetGroupMenuItem(MNMenuItemGroup groupMenuItem, MNMenuItem childMenuItem)
        {
            foreach (var menuItem in groupMenuItem.Items)
            {
                if (menuItem == childMenuItem)
                {
                    return groupMenuItem;
                }

                if (menuItem is MNMenuItemGroup)
                {
                    var result = GetGroupMenuItem((MNMenuItemGroup)menuItem, childMenuItem);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Collects, at any depth, the menu items bound to the field, compared by field name.
        /// </summary>
        private IList<MNFieldMenuItem> GetToolbarItemsByField(IList<MNMenuItem> menuItems, Field field)
        {
            List<MNFieldMenuItem> result = new List<MNFieldMenuItem>();

            foreach (MNMenuItem menuItem in menuItems)
            {
                if (menuItem is MNMenuItemGroup)
                {
                    result.AddRange(GetToolbarItemsByField(((MNMenuItemGroup)menuItem).Items, field));
                }
                else if (menuItem is MNFieldMenuItem && ((MNFieldMenuItem)menuItem).Field.Name == field.Name)
                {
                    result.Add((MNFieldMenuItem)menuItem);
                }
            }

            return result;
        }

        /// <summary>
        /// Runs a field's toolbar action. One item is clicked directly. Several items are opened
        /// through their group, as an image or PDF menu when the field is a blob. Returns false
        /// when the field has no toolbar items or no enclosing group is found, so keyboard
        /// shortcuts report the key as unhandled.
        /// </summary>
        public bool ExecuteToolbarItem(CardItem cardItem)
        {
            IList<MNFieldMenuItem> itemsOfField = GetToolbarItemsByField(_ToolbarItems, cardItem.Field);

            if (itemsOfField.Count == 1)
            {
                OnToolBarClicked(itemsOfField[0].Id, _View.GetToolbarItemRect(itemsOfField[0].Id));
                return true;
            }
            else if (itemsOfField.Count > 1)
            {
                MNMenuItemGroup groupItem;
                MNMenuItem rootMenuItem;
                GetGroupMenuItem(_ToolbarItems, itemsOfField[0], out groupItem, out rootMenuItem);

                if (groupItem != null)
                {
                    if (ShowImageOrPdfMenu(cardItem, _View.GetToolbarItemRect(rootMenuItem.Id), false))
                    {
                        return true;
                    }

                    OnToolBarClicked(groupItem.Id, _View.GetToolbarItemRect(rootMenuItem.Id));
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Central toolbar dispatcher. Sync-repair commands come first; then busy cards and, during
        /// delayed creation, ids not allowed without a key are refused. Groups open their single
        /// direct item or a submenu. Prefixed ids carry the index of a card item after the prefix.
        /// yesAnswered false cancels a confirmation and true skips the question.
        /// </summary>
        public override void OnToolBarClicked(string id, MNRect rect, bool? yesAnswered)
        {
            try
            {
                if (HandleSynchRepairAction(id))
                {
                    return;
                }

                if (_Card.IsUpdateInProgress)
                {
                    MNPlatform.Inst.MessageBoxHelper.ShowWarning(Strings.WARNING_UPDATE_IN_PROGRESS);
                    return;
                }

                if (_Card.IsInDelayedCreationPhase() && !_MenuItemsEnabledWithoutKey.Contains(id))
                {
                    MNPlatform.Inst.MessageBoxHelper.ShowWarning(Strings.WARNING_FILL_KEYS);
                    return;
                }

                Trace.LogInfo("Toolbar clicked: " + id);

                MNMenuItem toolbarItem = FindToolbarItem(id);
                if (toolbarItem is MNMenuItemGroup)
                {
                    MNMenuItemGroup groupItem = (MNMenuItemGroup)toolbarItem;
                    // In favorites, card with unfilled key, there will be some toolbarItems enabled, which used to show the tooltip
                    // but in this case we can not execute them toolbarItems, because the key is missing, but the tooltip will be shown
                    bool cancelled = CheckToolbarItemsCancelled(groupItem.Items);
                    if (cancelled)
                    {
                        MNPlatform.Inst.MessageBoxHelper.ShowWarning(Strings.WARNING_FILL_KEYS);
                        return;
                    }

                    MNMenuItem directlyExecutableItem = groupItem.DirectlyExecuteableMenuItem;
                    if (directlyExecutableItem != null)
                    {
                        OnToolBarClicked(directlyExecutableItem.Id, rect);
                    }
                    else
                    {
                        _View.ShowToolbarContextMenu(groupItem.Items, rect);
                    }
                    return;
                }

                // Display-in-menu fields open flow field reports, cards or lists. Any other such
                // field runs its OnPressed script or operation. The script runs without a question
                // when it is part of the current workflow stage, was confirmed by the caller, or
                // has "don't ask" saved.
                if (id.StartsWith("MENU_ID_PREFIX_DISPLAY_IN_MENU_"))
                {
                    CardItem cardItem = GetCardItemByPrefix(id, "MENU_ID_PREFIX_DISPLAY_IN_MENU_");

                    if (cardItem.IsFlowFieldReport)
                    {
                        ShowFlowFieldReport(cardItem);
                    }
                    else if (cardItem.IsFlowField)
                    {
                        if (cardItem.IsFlowFieldCard)
                        {
                            ShowFlowFieldCard(cardItem);
                        }
                        else
                        {
                            ShowFlowFieldList(cardItem);
                        }
                    }
                    else
                    {
                        if (yesAnswered.HasValue && !yesAnswered.Value)
                        {
                            return;
                        }

                        // this field can be opened if the field is on toolbar in this stage, doesn't metter is there any validation behavior set
                        if (yesAnswered.HasValue && yesAnswered.Value || _WorkflowWizardHelper.IsDisplayOnToolbarInCurrentStage(cardItem.Field, null))
                        {
                            StartOnPressedScriptExecution(cardItem.Field);
                        }
                        else
                        {
                            string rememberId = DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.FunctionButton, Page, cardItem.Field);
                            bool remembered = SessionManager.Instance.SettingsByLogin.LoadSettingBool(rememberId);

                            if (remembered)
                            {
                                StartOnPressedScriptExecution(cardItem.Field);
                            }
                            else
                            {
                                MNPlatform.Inst.MessageBoxHelper.ShowQuestionWithCheckbox(Strings.WARNING_TITLE, string.Format(Strings.FUNCTION_CALL_QUESTION, GetItemCaption(cardItem)), Strings.QUESTION_DIALOG_DONT_ASK, false, (ok, isChecked) =>
                                {
                                    if (!ok)
                                    {
                                        return;
                                    }

                                    if (isChecked)
                                    {
                                        SessionManager.Instance.SettingsByLogin.SaveSetting(rememberId, true);
                                    }

                                    StartOnPressedScriptExecution(cardItem.Field);
                                });
                            }
                        }
                    }
                }
                else if (id.StartsWith("MENU_ID_FUNCTION_"))
                {
                    CardItem cardItem = GetCardItemByPrefix(id, "MENU_ID_FUNCTION_");

                    // On report cards a function button creates the report instead of executing a
                    // function.
                    if (Type == CardControllerType.Report)
                    {
                        CreateReport(cardItem);
                        return;
                    }

                    if (yesAnswered.HasValue && !yesAnswered.Value)
                    {
                        return;
                    }

                    Action executeFunctionAction = () => _ActionListener.CreatePageActionStarter().ExecuteFunction(
                        _PageIndex,
                        cardItem);

                    string rememberId = DontAskOrRememberHelper.MakeSettingsId(
                    DontAskOrRememberHelper.Id.FunctionButton,
                    Page,
                    cardItem.Field);
                    bool remembered = SessionManager.Instance.SettingsByLogin.LoadSettingBool(rememberId);

                    // this field can be opened if the field is on toolbar in this stage, doesn't metter is there any validation behavior set
                    if (_WorkflowWizardHelper.IsDisplayOnToolbarInCurrentStage(cardItem.Field, null))
                    {
                        executeFunctionAction();
                        return;
                    }

                    if (cardItem.Field.IsPDF || cardItem.Field.IsExcel || remembered || (yesAnswered.HasValue && yesAnswered.Value))
                    {
                        executeFunctionAction();
                    }
                    else
                    {
                        MNPlatform.Inst.MessageBoxHelper.ShowQuestionWithCheckbox(Strings.WARNING_TITLE, string.Format(Strings.FUNCTION_CALL_QUESTION, GetItemCaption(cardItem)), Strings.QUESTION_DIALOG_DONT_ASK, false, (ok, isChecked) =>
                        {
                            if (!ok)
                            {
                                return;
                            }

                            if (isChecked)
                            {
                                SessionManager.Instance.SettingsByLogin.SaveSetting(rememberId, true);
                            }

                            executeFunctionAction();
                        });
                    }
                }
                else if (id.StartsWith("MENU_ID_PREFIX_BLOB_DOWNLOAD_"))
                {
                    CardItem cardItem;
                    BlobActionOption option = BlobActionOption.None;

                    // The SAVE and VIEW prefixes have different lengths, so the index is parsed
                    // after the matching one. For example "MENU_ID_PREFIX_BLOB_DOWNLOAD_SAVE12"
                    // addresses card item 12.
                    if (id.StartsWith("MENU_ID_PREFIX_BLOB_DOWNLOAD_SAVE"))
                    {
                        cardItem = GetCardItemByPrefix(id, "MENU_ID_PREFIX_BLOB_DOWNLOAD_SAVE");
                        option = BlobActionOption.DownloadAndSave;
                    }
                    else
                    {
                        cardItem = GetCardItemByPrefix(id, "MENU_ID_PREFIX_BLOB_DOWNLOAD_VIEW");
                        option = BlobActionOption.DownloadAndView;
                    }

                    ExecuteBlobFunction(cardItem, FunctionExecuter.BlobFunctionMode.EXP, option);
                }
                else if (id.StartsWith("MENU_ID_PREFIX_SIGNATURE_DOWNLOAD"))
                {
                    CardItem cardItem = GetCardItemByPrefix(id, "MENU_ID_PREFIX_SIGNATURE_DOWNLOAD");
                    ExecuteBlobFunction(cardItem, FunctionExecuter.BlobFunctionMode.EXP, BlobActionOption.DownloadAndView);
                }
                else if (id.StartsWith("MENU_ID_PREFIX_BLOB_UPLOAD_GALLERY"))
                {
                    CardItem cardItem = GetCardItemByPrefix(id, "MENU_ID_PREFIX_BLOB_UPLOAD_GALLERY");
                    ExecuteBlobFunction(cardItem, FunctionExecuter.BlobFunctionMode.IMP, BlobActionOption.None);
                }
                else if (id.StartsWith("MENU_ID_PREFIX_BLOB_UPLOAD_CAMERA"))
                {
                    CardItem cardItem = GetCardItemByPrefix(id, "MENU_ID_PREFIX_BLOB_UPLOAD_CAMERA");
                    ExecuteBlobFunction(cardItem, FunctionExecuter.BlobFunctionMode.IMP, BlobActionOption.UploadByCamera);
                }
                else if (id.StartsWith("MENU_ID_PREFIX_SIGNATURE_UPLOAD"))
                {
                    CardItem cardItem = GetCardItemByPrefix(id, "MENU_ID_PREFIX_SIGNATURE_UPLOAD");
                    ExecuteBlobFunction(cardItem, FunctionExecuter.BlobFunctionMode.IMP);
                }
                else if (id.StartsWith("MENU_ID_PREFIX_BLOB_DELETE"))
                {
                    CardItem cardItem = GetCardItemByPrefix(id, "MENU_ID_PREFIX_BLOB_DELETE");
                    ExecuteBlobFunction(cardItem, FunctionExecuter.BlobFunctionMode.DEL, yesAnswered);
                }
                else if (id.StartsWith("MENU_ID_PREFIX_SIGNATURE_DELETE"))
                {
                    CardItem cardItem = GetCardItemByPrefix(id, "MENU_ID_PREFIX_SIGNATURE_DELETE");
                    ExecuteBlobFunction(cardItem, FunctionExecuter.BlobFunctionMode.DEL);
                }
                else if (id.StartsWith("MENU_ID_PREFIX_HTML_PRINTING"))
                {
                    CardItem cardItem = GetCardItemByPrefix(id, "MENU_ID_PREFIX_HTML_PRINTING");
                    _ActionListener.CreatePageActionStarter().PrintHtml(_PageIndex, cardItem.Field);
                }
                else if (id.StartsWith("MENU_ID_PREFIX_ZPL_PRINTING"))
                {
                    // The printer chooser below re-sends the id with ":" and a printer name
                    // appended. For example "MENU_ID_PREFIX_ZPL_PRINTING5:P1" is split into the
                    // field id and printer P1. Without a suffix, a single saved printer is used
                    // directly and several open the chooser.
                    string printerNameToPrint = null;
                    var idParts = id.Split(':');
                    if (idParts.Length != 1)
                    {
                        id = idParts[0];
                        printerNameToPrint = idParts[1];
                    }

                    CardItem cardItem = GetCardItemByPrefix(id, "MENU_ID_PREFIX_ZPL_PRINTING");
                    List<PrinterSetting> printers = SessionManager.Instance.PrinterManager.Printers;

                    if (printers == null || printers.Count == 0)
                    {
                        MNPlatform.Inst.MessageBoxHelper.Show(Strings.ERROR_TITLE, Strings.PRINT_NO_SAVED_PRINTER);
                        return;
                    }

                    if (printers.Count == 1 || !string.IsNullOrEmpty(printerNameToPrint))
                    {
                        if (string.IsNullOrEmpty(printerNameToPrint))
                        {
                            printerNameToPrint = printers[0].Name;
                        }

                        _ActionListener.CreatePageActionStarter().PrintZpl(
                            _PageIndex,
                            cardItem.Field,
                            printerNameToPrint);

                    }
                    else
                    {
                        List<MNMenuItem> items = new List<MNMenuItem>();

                        foreach (PrinterSetting p in printers)
                        {
                            MNMenuItem mni = new MNMenuItem(id + ":" + p.Name, p.Name);
                            items.Add(mni);
                        }

                        _View.ShowToolbarContextMenu(items, rect);
                    }
                }
                else
                {
                    switch (id)
                    {
                        case "MENU_ID_SHOW_HIDE_FIELDS":
                            ShowHiddenFieldDialog();
                            break;
                        case "MENU_ID_FLOW_FILTER":
                            ShowFlowFiltersDialog();
                            break;
                        case "MENU_ID_NAVIGATION_PANEL":
                            ShowHideNavigationPanel();
                            break;
                        case "MENU_ID_DELETE":
                            // Same confirmation pattern as functions: No cancels, Yes or a saved
                            // "don't ask" for this page deletes at once, otherwise the user is
                            // asked.
                            if (yesAnswered.HasValue && !yesAnswered.Value)
                            {
                                return;
                            }
                            string rememberId = DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.DeleteCard, _Card.Page);
                            bool remembered = SessionManager.Instance.SettingsByLogin.LoadSettingBool(rememberId);
                            if (remembered || (yesAnswered.HasValue && yesAnswered.Value))
                            {
                                Delete();
                            }
                            else
                            {
                                MNPlatform.Inst.MessageBoxHelper.ShowQuestionWithCheckbox(Strings.WARNING_TITLE, Strings.DELETE_QUESTION, Strings.QUESTION_DIALOG_DONT_ASK, false, (ok, isChecked) =>
                                {
                                    if (!ok)
                                    {
                                        return;
                                    }

                                    if (isChecked)
                                    {
                                        SessionManager.Instance.SettingsByLogin.SaveSetting(rememberId, true);
                                    }

                                    Delete();
                                });
                            }
                            break;
                        case "MENU_ID_CREATE_REPORT":
                            CreateReport(null);
                            break;
                        case "MENU_ID_REFRESH":
                            RefreshCard();
                            break;
                        case "MENU_ID_EXPORT":
                            try
                            {
                                MNPlatform.Inst.ContactImportExportHelper.Export(_Card, OnExportCompleted);
                            }
                            catch (EmptyContactNameException)
                            {
                                MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.ERROR_EXPORT_EMPTY_NAME);
                            }
                            catch (EmptyPhoneNumberException)
                            {
                                MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.ERROR_EXPORT_EMPTY_PHONE_NUMBER);
                            }
                            catch (AlreadyExistsException)
                            {
                                MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.ERROR_EXPORT_NAME_ALREADY_EXISTS);
                            }
                            break;
                        case "MENU_ID_IMPORT":
                            MNPlatform.Inst.ContactImportExportHelper.Import(_Card, OnImportCompleted);
                            break;
                        // After each stage move the title and rows are rebuilt, because
                        // visibility, editability and toolbar items depend on the stage.
                        case "MENU_ID_WORKFLOW_NEXT":
                            _WorkflowWizardHelper.GoToNextStage();
                            RefreshUI();
                            break;
                        case "MENU_ID_WORKFLOW_PREV":
                            _WorkflowWizardHelper.GoToPreviousStage();
                            RefreshUI();
                            break;
                        case "MENU_ID_WORKFLOW_FINISH":
                            _WorkflowWizardHelper.Finish();
                            RefreshUI();
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                // Errors from offline business logic have their own handling; other errors get the
                // generic error dialog.
                if (OfflineLogicExecutor.HandleOfflineLogicError(ex))
                {
                    return;
                }

                ErrorHelper.ShowError(ex);
            }
        }

        /// <summary>
        /// Parses the number after the prefix as an index into _Card.Items (all items, not the
        /// shown rows). For example "MENU_ID_FUNCTION_7" addresses item 7. A non-numeric rest
        /// throws, and OnToolBarClicked catches it.
        /// </summary>
        private CardItem GetCardItemByPrefix(string id, string prefix)
        {
            int index = int.Parse(id.Substring(prefix.Length));
            return _Card.Items[index];
        }

        public Card GetCard()
        {
            return _Card;
        }

        public void GetCardInfo(out Card card, out IList<Card> parentCards, out ChangeLogHierarchyItem parentHierarchy)
        {
            card = _Card;
            parentCards = GetParentCards();
            parentHierarchy = _ParentHierarchyItem;
        }

        /// <summary>
        /// returns true, if all toolbarItems should be cancelled (key is missing),
        /// otherwise returns false
        /// </summary>
        /// <param name="subMenuItems"></param>
        /// <returns></returns>
        private bool CheckToolbarItemsCancelled(List<MNMenuItem> subMenuItems)
        {
            // Recursive: while the key is still missing, a group is refused when any item in it,
            // at any depth, is outside the ids allowed without a key.
            bool cancelled = _Card.IsInDelayedCreationPhase() && !subMenuItems.All(subMenuItem => _MenuItemsEnabledWithoutKey.Contains(subMenuItem.Id));
            if (cancelled)
            {
                return true;
            }
            foreach (MNMenuItemGroup subSubMenuItem in subMenuItems.Where(subMenuItem => subMenuItem is MNMenuItemGroup))
            {
                cancelled = CheckToolbarItemsCancelled(subSubMenuItem.Items);
                if (cancelled)
                {
                    return true;
                }
            }
            return false;
        }

        private MNMenuItem FindToolbarItem(string id)
        {
            return FindToolbarItem(_ToolbarItems, id);
        }

        public override void OnMainMenuItemClicked(string id)
        {
            base.OnMainMenuItemClicked(id);
        }

        private void ShowFlowFieldReport(CardItem cardItem)
        {
            ShowFlowFieldReport(cardItem, FlowFieldListOpenType.WithScroll);
        }

        private void ShowFlowFieldReport(CardItem cardItem, FlowFieldListOpenType openType)
        {
            _ActionListener.CreatePageActionStarter().OpenFlowFieldReport(_PageIndex, cardItem, openType);
        }

        /// <summary>
        /// Up and Down move the keyboard highlight one row and keep it within the list. The key is
        /// still consumed at either end, and Down does nothing while no row is highlighted.
        /// </summary>
        public override bool OnKeyDown(int key)
        {
            if (!IsShortcutEnabled)
            {
                return false;
            }

            GlobalShortcut? globalShortcut = SessionManager.Instance.ShortcutSettingsManager.GetGlobal(key);

            if (globalShortcut != null)
            {
                if (globalShortcut == GlobalShortcut.Up)
                {
                    if (_FocusedRowIndex <= 0)
                    {
                        return true;
                    }

                    MoveHighlight(--_FocusedRowIndex);
                    return true;
                }

                if (globalShortcut == GlobalShortcut.Down)
                {
                    if (_FocusedRowIndex < 0 || _FocusedRowIndex == (_PresentedCardItems.Count - 1))
                    {
                        return true;
                    }

                    MoveHighlight(++_FocusedRowIndex);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Key release handling. Cancel closes the page even when only close-on-Enter/Esc is
        /// enabled. Ok opens the highlighted editable row. The two extra-action keys run row icons.
        /// The other keys map to card toolbar items, navigation buttons or field shortcuts.
        /// </summary>
        public override bool OnKeyUp(int key)
        {
            if (!IsShortcutEnabled && !IsCloseWindowOnEnterEscEnabled)
            {
                return false;
            }

            GlobalShortcut? globalShortcut = SessionManager.Instance.ShortcutSettingsManager.GetGlobal(key);

            if (globalShortcut != null)
            {
                if (globalShortcut == GlobalShortcut.Cancel)
                {
                    Close();
                    return true;
                }

                if (!IsShortcutEnabled)
                {
                    return false;
                }

                if (globalShortcut == GlobalShortcut.Ok)
                {
                    if (_FocusedRowIndex < 0)
                    {
                        return true;
                    }

                    CardItem row = _PresentedCardItems[_FocusedRowIndex];

                    if (!IsCardItemEditable(row, _WorkflowWizardHelper.IsInProgress))
                    {
                        return true;
                    }

                    if (row.Field.IsCacheableImage)
                    {
                        // The shared image row is opened through its row so the image currently
                        // displayed is used.
                        OnItemClicked(_Rows[_FocusedRowIndex], _View.GetRowRect(_FocusedRowIndex));
                    }
                    else
                    {
                        OnItemClicked(row, _View.GetRowRect(_FocusedRowIndex), false);
                    }

                    return true;
                }

                if (globalShortcut == GlobalShortcut.FirstExtraAction || globalShortcut == GlobalShortcut.SecondExtraAction)
                {
                    if (_FocusedRowIndex < 0)
                    {
                        return true;
                    }

                    CardItemRow row = _Rows[_FocusedRowIndex];
                    // The barcode icon is not counted, because the shortcut keys address only the
                    // other icons. The first key runs the first icon. The second key runs the
                    // second icon only when there are exactly two; with three icons it does
                    // nothing.
                    List<ExtraActionItem> extraActions = row.ExtraActions.Where(ea => ea.Id != "EXAC_ID_BARCODE").ToList();

                    if (extraActions.Count == 0)
                    {
                        // Rows without icons use the same keys for quantity up/down and for
                        // previous/next image.
                        if (row.IsQuantityVisible)
                        {
                            CardItem cardItem = _PresentedCardItems[_FocusedRowIndex];
                            if (globalShortcut == GlobalShortcut.FirstExtraAction)
                            {
                                IncreaseDecrease(cardItem, true);
                            }
                            else
                            {
                                IncreaseDecrease(cardItem, false);
                            }
                        }

                        if (row.IsCacheableImage)
                        {
                            if (globalShortcut == GlobalShortcut.FirstExtraAction)
                            {
                                if (row.IsPrevImage)
                                {
                                    OnPrevNextCacheableImageClicked(row, false);
                                }
                            }
                            else
                            {
                                if (row.IsNextImage)
                                {
                                    OnPrevNextCacheableImageClicked(row, true);
                                }
                            }
                        }

                        return true;
                    }

                    // extraActions.Count > 0
                    string executeableExtraActionId = null;

                    if (globalShortcut == GlobalShortcut.FirstExtraAction)
                    {
                        executeableExtraActionId = extraActions[0].Id;
                    }
                    else if (extraActions.Count == 2)
                    {
                        executeableExtraActionId = extraActions[1].Id;
                    }

                    if (!string.IsNullOrEmpty(executeableExtraActionId))
                    {
                        OnExtraActionClicked(row, executeableExtraActionId, _View.GetRowRect(_FocusedRowIndex), false);
                    }

                    return true;
                }

                if (globalShortcut == GlobalShortcut.NextBarcodeField)
                {
                    MoveBarcodeFocusToNext(false);
                    return true;
                }

                return false;
            }

            CardShortcut? cardShortcut = SessionManager.Instance.ShortcutSettingsManager.GetCard(key);

            if (cardShortcut != null)
            {
                // toolbar item key
                string toolbarId = null;

                switch (cardShortcut.Value)
                {
                    case CardShortcut.Delete:
                        toolbarId = "MENU_ID_DELETE";
                        break;
                    case CardShortcut.ShowHideFields:
                        toolbarId = "MENU_ID_SHOW_HIDE_FIELDS";
                        break;
                    case CardShortcut.Refresh:
                        toolbarId = "MENU_ID_REFRESH";
                        break;
                    case CardShortcut.ShowHideNavBar:
                        toolbarId = "MENU_ID_NAVIGATION_PANEL";
                        break;
                }

                // Only top-level toolbar items are checked, so a card shortcut whose item sits
                // inside a group is not run from here.
                if (toolbarId != null && _ToolbarItems.FirstOrDefault(t => t.Id == toolbarId) != null)
                {
                    OnToolBarClicked(toolbarId, _View.GetToolbarItemRect(toolbarId));
                    return true;
                }

                string navId = null;

                switch (cardShortcut.Value)
                {
                    case CardShortcut.NavBarAdd:
                        navId = NAV_PANEL_BUTTON_ID_ADD;
                        break;
                    case CardShortcut.NavBarFirst:
                        navId = NAV_PANEL_BUTTON_ID_FIRST;
                        break;
                    case CardShortcut.NavBarPrev:
                        navId = NAV_PANEL_BUTTON_ID_PREV;
                        break;
                    case CardShortcut.NavBarNext:
                        navId = NAV_PANEL_BUTTON_ID_NEXT;
                        break;
                    case CardShortcut.NavBarLast:
                        navId = NAV_PANEL_BUTTON_ID_LAST;
                        break;
                }

                // Navigation keys work only when the card was opened with navigation allowed.
                if (navId != null && _NavigationPossible)
                {
                    OnNavigationPanelClicked(navId);
                    return true;
                }

                return false;
            }

            // field shortcut
            string fieldName = SessionManager.Instance.ShortcutSettingsManager.GetCardField(_Card.Page.Name, key);
            // The field shortcut is looked up per page and key and runs the field's toolbar
            // action; false when none is configured.
            return fieldName != null && ExecuteToolbarItem(_Card.GetCardItemByField(_Card.Page.GetFieldByName(fieldName)));
        }

        private void HandleUpdateFinished()
        {
            HandleUpdateFinished(Strings.UPDATE_COMPLETED);
        }

        private void HandleUpdateFinished(string toastMessage)
        {
            // The "PlaySoundOnModification" setting (false when unset) is negated and passed to
            // the toast, and the success sound call always follows.
            bool playSound = SessionManager.Instance.SettingsByLogin.LoadSettingBool("PlaySoundOnModification", false);

            MNPlatform.Inst.ToastHelper.Show(toastMessage, !playSound);

            PlaySound(true);
        }

        /// <summary>
        /// Cuts the scan to the field's DataLength when it is positive; for example "ABCDEFG" with
        /// length 5 gives "ABCDE". Code fields on offline pages are upper-cased. Filter fields are
        /// passed to FilterHelper to add apostrophes.
        /// </summary>
        private string FormatBarcodedValue(string barcodedValue, Field barcodeField)
        {
            int dataLength = barcodeField.DataLength;
            if (barcodedValue.Length > dataLength && dataLength > 0)
            {
                barcodedValue = barcodedValue.Substring(0, dataLength);
            }

            if (_Card.Page.IsOffline && barcodeField.IsCode)
            {
                barcodedValue = barcodedValue.ToUpper();
            }

            if (barcodeField.IsFilter)
            {
                return FilterHelper.AppendApostrophesToBarcode(barcodedValue, barcodeField);
            }

            return barcodedValue;
        }

        public override string ToString()
        {
            return "Card: " + _Card.ToString();
        }

        public void UploadGallery(string id, string imagePath, string fileName)
        {
            // The gallery id carries the card item index just like the toolbar id that started the
            // upload.
            CardItem cardItem = GetCardItemByPrefix(id, "MENU_ID_PREFIX_BLOB_UPLOAD_GALLERY");
            _ActionListener.CreatePageActionStarter().UploadBlob(_PageIndex, cardItem, BlobActionOption.None, GetItemCaption(cardItem), imagePath);
        }

        #region Navigation panel

        private enum NavigationPanelSetting
        {
            Visible,
            Hidden,
            NotPossible
        }

        /// <summary>
        /// Toggles the panel and saves the new state per page name, so the next card of this page
        /// opens the same way.
        /// </summary>
        private void ShowHideNavigationPanel()
        {
            if (_NavigationPanelSetting == NavigationPanelSetting.Visible)
            {
                _View.ShowHideNavigationBar(false);
                _NavigationPanelSetting = NavigationPanelSetting.Hidden;
            }
            else
            {
                _View.ShowHideNavigationBar(true);
                _NavigationPanelSetting = NavigationPanelSetting.Visible;
            }

            SessionManager.Instance.NavPanelVisibilityManager.SetVisibility(_Card.Page.Name, _NavigationPanelSetting == NavigationPanelSetting.Visible);
            SessionManager.Instance.NavPanelVisibilityManager.Save();
        }

        /// <summary>
        /// Refused while updates or +/- changes are pending (IsCloseable also shows a warning) and
        /// while the card has no key. Returns false then; otherwise it starts a create or move
        /// action.
        /// </summary>
        private bool OnNavigationPanelClicked(string menuItemId)
        {
            if (!IsCloseable)
            {
                return false;
            }

            if (_Card.IsInDelayedCreationPhase())
            {
                return false;
            }

            CloseToolbarIfOpened(); // can not use non navigation panel toolbar items if navigation panel active
            
            if (menuItemId == NAV_PANEL_BUTTON_ID_ADD)
            {
                _ActionListener.CreatePageActionStarter().NavigationCreate(_PageIndex);
            }
            else
            {
                NavigationType navigationType;
                if (menuItemId == NAV_PANEL_BUTTON_ID_FIRST)
                {
                    navigationType = NavigationType.First;
                }
                else if (menuItemId == NAV_PANEL_BUTTON_ID_PREV)
                {
                    navigationType = NavigationType.Prev;
                }
                else if (menuItemId == NAV_PANEL_BUTTON_ID_NEXT)
                {
                    navigationType = NavigationType.Next;
                }
                else
                {
                    navigationType = NavigationType.Last;
                }

                _ActionListener.CreatePageActionStarter().NavigationMove(_PageIndex, navigationType);
            }

            return true;
        }

        /// <summary>
        /// Buttons in display order: first, previous, add (only when the card allows insert from
        /// the list), next, last.
        /// </summary>
        private IList<MNMenuItem> CreateNavigationPanelItems()
        {
            List<MNMenuItem> list = new List<MNMenuItem>();

            list.Add(new MNMenuItem(NAV_PANEL_BUTTON_ID_FIRST, null, ResourceHelper.CreateImageId("nav_panel_first")));
            list.Add(new MNMenuItem(NAV_PANEL_BUTTON_ID_PREV, null, ResourceHelper.CreateImageId("nav_panel_prev")));

            if (_Card.InsertWithListAllowed)
            {
                list.Add(new MNMenuItem(NAV_PANEL_BUTTON_ID_ADD, null, ResourceHelper.CreateImageId("nav_panel_add")));
            }

            list.Add(new MNMenuItem(NAV_PANEL_BUTTON_ID_NEXT, null, ResourceHelper.CreateImageId("nav_panel_next")));
            list.Add(new MNMenuItem(NAV_PANEL_BUTTON_ID_LAST, null, ResourceHelper.CreateImageId("nav_panel_last")));

            return list;
        }

        private void ShowFlowFieldCard(CardItem cardItem)
        {
            ShowFlowFieldCard(cardItem, FlowFieldListOpenType.WithScroll);
        }

        private void ShowFlowFieldCard(CardItem cardItem, FlowFieldListOpenType openType)
        {
            _ActionListener.CreatePageActionStarter().OpenFlowFieldCard(_PageIndex, cardItem, openType);
        }

        #endregion

        /// <summary>
        /// Reuses this controller for another record, as when navigating. The field control and
        /// card are swapped first, then the panel, workflow and toolbar follow. Then title, flags
        /// and focus state are reset, and the rows are built as on first open. The presented list
        /// is cleared before the barcode index is computed, so that index starts from an empty
        /// list.
        /// </summary>
        public void ReplaceCard(Card newCard, string tagName, bool justCreated, FieldsControl fc, bool openedByDefaultDrillDown)
        {
            Page = newCard.Page;
            _Card = newCard;
            _FieldsControl = fc ?? new FieldsControl();

            _EditedByBarcodeScan = false;
            _IsReloadNeeded = false;
            OpenedByDefaultDrillDown = openedByDefaultDrillDown;

            // Both helpers read _Card, which is already the new card here, so the bar is shown or
            // hidden for the new card's creation state.
            ShowNavigationPanelDelayedCreation(newCard);
            HideNavigationPanelDelayedCreation(newCard);

            _WorkflowWizardHelper.ReplaceCard(newCard);
            ResetToolbarItems();

            _TagName = tagName;
            _Title = null;
            _JustCreated = justCreated;
            _Restored = false;
            
            _SelectedCacheableImageIndex = 0;

            _HasBarcodeFocus = false;
            _PresentedCardItems.Clear();
            _CurrentBarcodeFocusFieldIndex = GetNextBarcodeRowIndex(0);

            SignAsNoFavorite();

            _View.SetTitle(GetTitle());
            Reload(true);
            MoveBarcodeFocusByFieldControl();

            if (_Card.IsInDelayedCreationPhase())
            {
                // when fill keys dialog pops up, navigation bar reactivates, it
                // causes some visual artifacts, so ReplaceCard is not enought
                _View.ShowHideNavigationBar(false);
            }
        }

        /// <summary>
        /// Merges an update result. It records fields whose new value differs from their last saved
        /// value, clears busy indicators and applies deleted or uploaded cacheable images. Then it
        /// swaps in the new card, applies workflow stage results unless an error occurred, rebuilds
        /// and re-places barcode focus. It returns the field the wizard selects next, which callers
        /// open.
        /// </summary>
        public Field UpdateCard(
            Card newCard,
            string tagName,
            FieldsControl fc,
            FavoriteMenu hasFavoriteMenu,
            bool editedByBarcodeScan,
            IList<Field> deletedFileFields,
            IList<UploadedFileResultItem> uploadedFiles,
            bool errorOccured,
            IEnumerable<StageManipulationResultItem> workflowManipulations)
        {
            List<KeyValuePair<Field, bool>> originalFieldPathForCachedImage = new List<KeyValuePair<Field, bool>>();

            // transfer update-related property of the card item
            foreach (CardItem item in _Card.Items)
            {
                var newCardItem = newCard.GetCardItemByField(item.Field);

                // These fields and their previous modified flags tell the wizard which values
                // really changed on the server.
                if (!item.ValueOriginal.Equals(newCardItem.ValueModified))
                {
                    originalFieldPathForCachedImage.Add(
                        new KeyValuePair<Field, bool>(item.Field, item.IsModified));
                }

                if (item.IsUpdateInProgress && !newCardItem.IsUpdateInProgress)
                {
                    _View.SetRowUpdateInProgress(item.Field.Name, false);
                }
            }

            if (deletedFileFields != null)
            {
                foreach (Field field in deletedFileFields.Where(f => f.IsCacheableImage))
                {
                    CardItemRow imageRow;
                    int index = UpdateCacheableImage(null, field, out imageRow);

                    if (index == imageRow.CurrentCacheableImageIndex)
                    {
                        // If the deleted image was the one shown, display jumps to position 0 when
                        // any image still has a file, otherwise to -1.
                        imageRow.CurrentCacheableImageIndex = imageRow.CacheableImages.Count(inf => !string.IsNullOrEmpty(inf.ImagePath)) > 0 ? 0 : -1;
                        _View.UpdateCurrentCacheableImage(field.Name);
                    }

                    _View.UpdatePrevNextImageExisting(imageRow.FieldName);
                }
            }

            if (uploadedFiles != null)
            {
                foreach (UploadedFileResultItem item in uploadedFiles.Where(uf => uf.Field.IsCacheableImage))
                {
                    CardItemRow imageRow;
                    // A newly uploaded image becomes the selection; the view refreshes the image
                    // itself only when it is already the displayed one, otherwise just the
                    // previous/next buttons.
                    _SelectedCacheableImageIndex = UpdateCacheableImage(item.Path, item.Field, out imageRow);

                    if (_SelectedCacheableImageIndex == imageRow.CurrentCacheableImageIndex)
                    {
                        _View.UpdateCurrentCacheableImage(item.Field.Name);
                    }
                    else
                    {
                        _View.UpdatePrevNextImageExisting(imageRow.FieldName);
                    }
                }
            }

            foreach (var item in _Card.Items)
            {
                if (item.IsUpdateInProgress)
                {
                    CardItem newItem = newCard.GetCardItemByField(item.Field);

                    if (!newItem.IsUpdateInProgress)
                    {
                        _View.SetRowUpdateInProgress(item.Field.Name, false);
                    }
                }
            }

            // Computed before the swap: true when the old card lacked a key and the new one has
            // it, so barcode focus can start on the now fully shown card.
            var delayedCreationPhaseJustOver = _Card.IsInDelayedCreationPhase() && !newCard.IsInDelayedCreationPhase();

            _Card = newCard;
            _TagName = tagName;
            _FieldsControl = fc ?? new FieldsControl();
            _HasFavoriteMenu = hasFavoriteMenu;

            Field foundField = null;
            if(!errorOccured)
            {
                HandleStageManipulation(fc, workflowManipulations);
                _WorkflowWizardHelper.UpdateCard(newCard, originalFieldPathForCachedImage, out foundField);
            }
            _View.SetTitle(GetTitle());
            ResetToolbarItems();
            ShowNavigationPanelDelayedCreation(newCard);

            // The title was set above while any explicit title still applied; it is cleared
            // afterwards so later titles come from the workflow, favorite or card.
            _Title = null;

            // can occur:
            // 1. start
            // 2. assisted setup
            // 3. delayed, which have barcodeFocus, but _CurrentBarcodeFocusFieldIndex == -1 because no presented barcodedfield on the page
            if (_CurrentBarcodeFocusFieldIndex == -1)
            {
                if (delayedCreationPhaseJustOver)
                {
                    _CurrentBarcodeFocusFieldIndex = GetNextBarcodeRowIndex(0);
                }
            }

            // The value returned by Reload tells whether barcode focus already moved to a new
            // field during the rebuild, in which case the scan does not advance it again.
            bool reloaded = Reload();

            if (!MoveBarcodeFocusByFieldControl())
            {
                if (editedByBarcodeScan && !reloaded)
                {
                    // FieldControl specific, if barcode focus could not be set by fieldcontrol
                    // that is the previous barcode focused field was no more
                    // so set it to first barcodeable field
                    MoveBarcodeFocusToNext(true);
                }
                else if(_CurrentBarcodeFocusFieldIndex == -1)
                {
                    // disappeared focused field because of FieldControl (hide etc..)
                    // assisted setup delayed creation phase
                    if (delayedCreationPhaseJustOver)
                    {
                        _CurrentBarcodeFocusFieldIndex = GetNextBarcodeRowIndex(0);
                    }
                }
            }
            return foundField;
        }

        /// <summary>
        /// Only during a running workflow. Manipulations returned by a page action replace the ones
        /// from the field control. Field-control entries for Validate and ResetField carry a field
        /// name that is resolved on this page. The other entries carry a stage code as is.
        /// </summary>
        private void HandleStageManipulation(FieldsControl fc, IEnumerable<StageManipulationResultItem> fieldsToValidateFromPageAction)
        {
            if (!_WorkflowWizardHelper.IsInProgress)
            {
                return;
            }

            if (fieldsToValidateFromPageAction != null)
            {
                foreach (var action in fieldsToValidateFromPageAction)
                {
                    ExecuteStageManipulation(action);
                }

                return;
            }

            foreach (var tuple in PageActionFieldControl.GetStageManipulatonsFromFieldControl(fc))
            {
                StageManipulationResultItem item;

                if (tuple.Key == StageManipulationType.Validate || tuple.Key == StageManipulationType.ResetField)
                {
                    item = new StageManipulationResultItem(null, _Card.Page.GetFieldByName(tuple.Value), tuple.Key);
                }
                else
                {
                    item = new StageManipulationResultItem(null, tuple.Value, tuple.Key);
                }

                ExecuteStageManipulation(item);
            }
        }

        /// <summary>
        /// Maps each manipulation to the wizard: field validate or reset, stage finish or reset,
        /// whole wizard reset or finish. Unknown types are ignored.
        /// </summary>
        private void ExecuteStageManipulation(StageManipulationResultItem resultItem)
        {
            switch (resultItem.Type)
            {
                case StageManipulationType.Validate:
                    _WorkflowWizardHelper.SetFieldValidate(resultItem.Field, true);
                    break;
                case StageManipulationType.ResetField:
                    _WorkflowWizardHelper.SetFieldValidate(resultItem.Field, false);
                    break;
                case StageManipulationType.ResetStage:
                    _WorkflowWizardHelper.StageValidate(resultItem.StageCategoryCode, false);
                    break;
                case StageManipulationType.FinishStage:
                    _WorkflowWizardHelper.StageValidate(resultItem.StageCategoryCode, true);
                    break;
                case StageManipulationType.Reset:
                    _WorkflowWizardHelper.Reset();
                    break;
                case StageManipulationType.Finish:
                    _WorkflowWizardHelper.Finish();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The parameter is not read; the check uses _Card, which callers have already set to the
        /// new card.
        /// </summary>
        private void ShowNavigationPanelDelayedCreation(Card newCard)
        {
            if (_NavigationPanelSetting == NavigationPanelSetting.Visible && !_Card.IsInDelayedCreationPhase())
            {
                _View.ShowHideNavigationBar(true);
            }
        }

        private void HideNavigationPanelDelayedCreation(Card newCard)
        {
            if (_NavigationPanelSetting == NavigationPanelSetting.Visible && _Card.IsInDelayedCreationPhase())
            {
                _View.ShowHideNavigationBar(false);
            }
        }

        /// <summary>
        /// The favorite entry is offered only when every key field of the card is filled.
        /// </summary>
        protected override MNMenuItem GetFavoriteMenuItem()
        {
            MNMenuItem favoritAddMenuItem = base.GetFavoriteMenuItem();
            if (!_Card.AllKeysFilled)
            {
                return null;
            }

            return favoritAddMenuItem;
        }

        private void SetFieldsControl()
        {
            SetFieldsControl(_Card);
        }

        /// <summary>
        /// The fields control is parsed from the value of the page's first FieldControl field; a
        /// page without one gets an empty control, so lookups against it find nothing.
        /// </summary>
        private void SetFieldsControl(Card card)
        {
            Field fcField = card.Page
                             .Fields
                             .Where(field => field.MobileType == MobileType.FieldControl)
                             .FirstOrDefault();

            if (fcField == null)
            {
                _FieldsControl = new FieldsControl();
                return;
            }

            FieldsControlParser fieldsControlParser = new FieldsControlParser();
            string fieldsControlValueString = card.GetCardItemByField(fcField.Name).ValueModified.GetReal();
            _FieldsControl = fieldsControlParser.Parse(fieldsControlValueString);
        }

        private string GetItemCaption(CardItem item)
        {
            return GetItemCaption(item.Field);
        }

        private string GetItemCaption(Field field)
        {
            // The field control can rename fields; every caption shown by this controller goes
            // through here.
            return CardPageInfo.GetItemCaption(_FieldsControl, field);
        }

        public override string GetPageImagePath()
        {
            return MNPlatform.Inst.FileHelper.GetPageImagePath(Page);
        }

        #region Increment/Decrement

        /// <summary>
        /// Adds or subtracts the field's QuantityIncrement, with 1 used when it is missing or 0.
        /// Decimal example: 2.5 minus 0.5 gives 2. Integer fields round the step, so 1.6 adds 2.
        /// Other fields parse the text as an int, so "3" plus 1 gives "4". Text that does not parse
        /// becomes "0".
        /// </summary>
        private void IncreaseDecrease(CardItem item, bool increase)
        {
            string newValue = "";

            string oldValue = item.GetValue(CardItemValueType.Modified).GetReal();

            double increment = 1;
            if (item.Field.QuantityIncrement.HasValue && item.Field.QuantityIncrement != 0)
            {
                increment = item.Field.QuantityIncrement.Value;
            }

            double incrementDecrement = increase ? increment : -increment;

            if (string.IsNullOrEmpty(oldValue))
            {
                oldValue = "0";
            }

            try
            {
                if (item.Field.IsDecimal)
                {
                    DecimalFieldValue oldDecimalValue = (DecimalFieldValue)item.ValueModified;
                    double? oldDecimalReal = oldDecimalValue.RealObject ?? 0;
                    oldDecimalReal += incrementDecrement;
                    newValue = new DecimalFieldValue(oldDecimalReal).GetReal();
                }
                else if (item.Field.IsInteger)
                {
                    IntegerFieldValue oldIntegerValue = (IntegerFieldValue)item.ValueModified;
                    int? oldIntegerReal = oldIntegerValue.RealObject ?? 0;
                    // Math.Round uses banker's rounding, so a step of 2.5 adds 2.
                    oldIntegerReal += (int)Math.Round(incrementDecrement);
                    newValue = new IntegerFieldValue(oldIntegerReal).GetReal();
                }
                else
                {
                    newValue = (int.Parse(oldValue) + incrementDecrement).ToString();
                }
            }
            catch (FormatException)
            {
                newValue = "0";
            }

            // SetTextReal reports no change when the new value equals the current one. The row is
            // still redrawn if the item differs from its saved value.
            if (!item.SetTextReal(newValue))
            {
                // IsModified could be valueModified was different than valueOriginal
                if (!item.IsModified)
                {
                    return;
                }
            }

            _View.SetRowModified(item.Field.Name, item.GetVisibleValue(), item.GetTextEdit(), item.IsModified);

            if (_IncreaseDecreaseTimer == null)
            {
                _IncreaseDecreaseTimer = MNPlatform.Inst.CreateTimer();
            }

            // Each click restarts the timer and records the field. Once the timer runs out after
            // its 1000 interval with no further click, all recorded fields are sent as one update,
            // each once, on the UI thread.
            _IncreaseDecreaseTimer.Stop();

            // store all sender to start one update call for all
            _QuantityChangeInProgressFields.Add(item.Field);

            _IncreaseDecreaseTimer.Start(() => MNPlatform.Inst.BeginInvoke(() =>
            {
                var allItem = new List<CardItem>();

                foreach (var field in _QuantityChangeInProgressFields)
                {
                    var item2 = _Card.GetCardItemByField(field);
                    if (!allItem.Contains(item2))
                    {
                        allItem.Add(item2);
                    }
                }

                _QuantityChangeInProgressFields.Clear();
                StartUpdateIfNeeded(allItem, false, false);
            }), 1000);
        }

        #endregion

        /// <summary>
        /// Snapshot from which the page can be rebuilt later: page names, type, tag, selected
        /// image, navigation, favorite, parent chain, failed entry for SyncFailed, modified values
        /// and the wizard's per-field, per-stage states. Record filters are stored for every type
        /// except Report.
        /// </summary>
        public State.CardState GetState()
        {
            CardState state = new CardState();
            state.PageName = _Card.Page.Name;
            if (_Card.ListPage != null)
            {
                state.ListPageName = _Card.ListPage.Name;
            }
            state.Type = Type;
            state.TagName = TagName;
            state.JustCreated = _JustCreated;
            state.SelectedCacheableImageIndex = _SelectedCacheableImageIndex;
            state.OpenedByDefaultDrillDown = OpenedByDefaultDrillDown;

            if (Type != CardControllerType.Report)
            {
                foreach (FilterCriteria fc in _Card.GetFilters())
                {
                    state.Filters.Add(new StateFilter(new ListFilterCriteria(fc, ListFilterType.Predefined, false)));
                }
            }

            if (_Card.OfflineCardId != null)
            {
                state.OfflineCardId = _Card.OfflineCardId.Value;
            }
            state.NavigationPossible = _NavigationPanelSetting != NavigationPanelSetting.NotPossible;

            if (FavoriteId != null)
            {
                state.FavoriteId = FavoriteId.Value;
            }

            if (_ParentHierarchyItem != null)
            {
                state.ParentHierarchyItem = new ParentHierarchyItemState(_ParentHierarchyItem);
            }

            if (Type == CardControllerType.SyncFailed)
            {
                // Only SyncFailed cards have a failed entry, so only they store its id.
                state.FailedChangeLogItemId = _FailedChangeLogItem.Id;
            }

            foreach (CardItem cardItem in _Card.Items.Where(c => c.IsModified))
            {
                state.ModifiedItems.Add(new CardStateModifiedItem(cardItem));
            }

            Dictionary<string, Dictionary<uint, WorkflowWizardHelper.FieldState>> fields;
            uint stageNo;
            int previousClickedCount;
            int stageRestarted;
            this._WorkflowWizardHelper.GetStateInfo(out fields, out stageNo, out previousClickedCount, out stageRestarted);

            state.WorkFlowState = new WorkFlowState();
            state.WorkFlowState.CurrentStage = stageNo;
            state.WorkFlowState.PreviousClickedCount = previousClickedCount;
            state.WorkFlowState.StageRestarted = stageRestarted;

            state.WorkFlowState.FieldStates = new List<WorkFlowFieldStates>();
            foreach (KeyValuePair<string, Dictionary<uint, WorkflowWizardHelper.FieldState>> keyValuePair in fields)
            {
                WorkFlowFieldStates item = new WorkFlowFieldStates();
                item.FieldName = keyValuePair.Key;
                item.StageStates = new List<WorkFlowFieldStageState>();

                foreach (KeyValuePair<uint, WorkflowWizardHelper.FieldState> keyValuePair2 in keyValuePair.Value)
                {
                    item.StageStates.Add(new WorkFlowFieldStageState(keyValuePair2.Key, keyValuePair2.Value.IsMandatory, keyValuePair2.Value.IsValidated, keyValuePair2.Value.MandatoryState));
                }

                state.WorkFlowState.FieldStates.Add(item);
            }

            return state;
        }

        public override PageInfo GetPageInfo(int index)
        {
            // Page description used by page actions and drill-down; it carries the current field
            // control so actions see the same captions and settings.
            return new CardPageInfo(index, TagName, Type, _Card, _ParentHierarchyItem, GetTitle(), AddType.NotAdded, OpenedByDefaultDrillDown, false, null, _HasFavoriteMenu, FavoriteId, _NavigationPossible, _SelectedCacheableImageIndex, _FieldsControl);
        }

        public DefaultDrillDownOpenType GetDefaultDrillDownOpenType(out CardItem drillDownCardItem)
        {
            return PageActionFlowFieldOpen.GetDefaultDrillDownOpenType((CardPageInfo)GetPageInfo(_PageIndex), null, out drillDownCardItem);
        }

        /// <summary>
        /// After returning from another page, the navigation bar is reset. When the return is a
        /// Back from a started upload and a signature file exists for that field, the file is
        /// uploaded and then deleted; the remembered item is cleared either way.
        /// </summary>
        public override void OnNavigatedToAgain(MNNavigationMode mode)
        {
            base.OnNavigatedToAgain(mode);

            _View.ResetNavigationBar();

            if (mode == MNNavigationMode.Back && _SignatureItem != null)
            {
                string signaturePath = PageActionBlob.GetSignaturePath(this.TagName, this._Card.Page, _SignatureItem.Field.Name);
                if (MNPlatform.Inst.SystemFileHelper.IsFileExists(signaturePath))
                {
                    string title = GetItemCaption(_SignatureItem);
                    _ActionListener.CreatePageActionStarter().UploadBlob(_PageIndex, _SignatureItem, BlobActionOption.UploadAndDelete, title, signaturePath);
                }

                _SignatureItem = null;
            }
        }

        protected override void OnCloseClicked()
        {
            Close();
        }

        private bool IsNotSyncReOpen { get { return IsTypeNotSyncReOpen(Type); } }

        /// <summary>
        /// SyncFailed and SyncFailedParent are repair views; every other type counts as a normal
        /// card for editing and visibility rules.
        /// </summary>
        private static bool IsTypeNotSyncReOpen(CardControllerType type)
        {
            return type != CardControllerType.SyncFailedParent && type != CardControllerType.SyncFailed;
        }

        protected override void Close()
        {
            _ActionListener.CreatePageActionStarter().Close(_PageIndex, false, null);
        }

        /// <summary>
        /// Follows a key change made elsewhere, for example after an offline record got its server
        /// key. The key is replaced only when the table matches, both keys are set, the card still
        /// has the old key and the new key differs.
        /// </summary>
        public void UpdateKey(int tableNo, string oldKey, string newKey)
        {
            if (_Card.Page.TableNo != tableNo)
            {
                return;
            }

            if ((_Card.Key == null) || (oldKey == null))
            {
                return;
            }

            if (_Card.Key != oldKey)
            {
                return;
            }

            if (_Card.Key == newKey)
            {
                return;
            }

            _Card.ReplaceKey(newKey);
        }

        #region UI

        private void MoveHighlight(int index)
        {
            MoveHighlight(index, true);
        }

        /// <summary>
        /// Keyboard highlight is drawn only when shortcuts are enabled. In single-field barcode
        /// mode, moving onto a barcodeable row also moves barcode focus there without scrolling or
        /// moving the highlight again. The index must be -1 or a valid row.
        /// </summary>
        private void MoveHighlight(int index, bool moveBarcodeFocus)
        {
            if (IsShortcutEnabled)
            {
                _View.SetRowFocus(index);
            }

            if (!BarcodeManager.IsSingleFocusVisible || !moveBarcodeFocus)
            {
                return;
            }

            if (index >= 0 && IsCardItemBarcodeableAndEditable(_PresentedCardItems[index]))
            {
                if (_CurrentBarcodeFocusFieldIndex != -1)
                {
                    _View.SetBarcodeFocus(_CurrentBarcodeFocusFieldIndex, BarcodeFocusState.Unfocused, BarcodeFocusScrollBehavior.DoNotScrollToFocus);
                }

                _CurrentBarcodeFocusFieldIndex = index;
                SetBarcodeFocus(false, false);
            }
        }

        #endregion

        /// <summary>
        /// The base is destroyed first, then references are dropped. Helpers with their own timers
        /// or callbacks (workflow wizard, +/- timer, barcode helper) are destroyed explicitly so
        /// none of them calls back into this controller afterwards.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();

            _View = null;
            _ProgressView = null;
            _Card = null;
            _ParentHierarchyItem = null;
            _FailedChangeLogItem = null;
            _SyncRepairActionListener = null;
            _PredefinedFilters = null;
            _ActionListener = null;
            _OfflineFileHelper = null;
            _FieldsControl = null;
            if (_WorkflowWizardHelper != null)
            {
                _WorkflowWizardHelper.Destroy();
                _WorkflowWizardHelper = null;
            }
            _MenuItemsEnabledWithoutKey = null;
            if (_IncreaseDecreaseTimer != null)
            {
                _IncreaseDecreaseTimer.Destroy();
                _IncreaseDecreaseTimer = null;
            }

            if (_RelatedBarcodeHelper != null)
            {
                _RelatedBarcodeHelper.Destroy();
                _RelatedBarcodeHelper = null;
            }
        }
    }
#endregion
}
