/*
 * Opens a modal editor for one card item, writes the confirmed value back to the item and reports
 * the outcome through an ICardItemEditedListener. Modify picks the editor from the field's kind
 * (filter, option, boolean, date or time, otherwise text), and ShowLookupListEditor shows a list
 * of rows from the related page. Each editor builds a view from the platform view factory, wraps
 * it in a controller, prepares OK and reset actions, and hands them to the shared ShowModal.
 * ShowModal only records which button was pressed and runs the matching action once the dialog has
 * closed. The item being edited is kept in _CardItem, which each callback reads when it fires
 * rather than when it was created.
 */
using System;
using System.Collections.Generic;
using AldeLin.Barcode;
using AldeLin.Card.FieldValues;
using AldeLin.Card.ModifyControl;
using AldeLin.Controls.CheckList;
using AldeLin.Database;
using AldeLin.Favorite;
using AldeLin.List;
using AldeLin.List.Filter;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.Utils.Modal;
using AldeLin.ViewModelController;
namespace AldeLin.Card {
    public class CardItemModifyHelper {
        /// <summary>
        /// Callbacks the helper uses to report results. OnCardItemEdited's flag is true when the
        /// write changed the value or the item was already modified, so a parent can refresh
        /// modified state even when the same value is chosen again.
        /// </summary>
        public interface ICardItemEditedListener {
            void OnCardItemEdited(CardItem cardItem, bool valueChanged, ModalDialogButtonType? buttonType);
            void OnCardItemsEdited(IList<CardItem> cardItems);
            void OnCardItemEditedByBarcodeScan(CardItem cardItem);
            void OnCardItemReset(CardItem cardItem);
            void OnCardItemEditingCanceled(CardItem cardItem);
            void OnCardItemVisibleValueChanged(CardItem cardItem);
        }
        /// <summary>
        /// Item under edit. Modify and ShowLookupListEditor replace it, and every OK, reset and
        /// cancel callback reads the field at the time it fires, so it must still hold the same
        /// item until the dialog closes.
        /// </summary>
        private CardItem _CardItem;
        private ICardItemEditedListener _EditedListener;
        public IProgressView ProgressView { get; private set; }
        /// <summary>
        /// Passed to the dialog handler and to the list item count check as the owner of the
        /// dialogs this helper opens.
        /// </summary>
        private object _Owner;
        private bool _IsShortcutEnabled;
        /// <summary>
        /// The page argument is not stored; the item to edit is supplied later by Modify or
        /// ShowLookupListEditor.
        /// </summary>
        public CardItemModifyHelper(ICardItemEditedListener editedListener, IProgressView progressView, Model.Configuration.Page page, object owner, bool isShortcutEnabled) {
            _EditedListener = editedListener;
            ProgressView = progressView;
            _Owner = owner;
            _IsShortcutEnabled = isShortcutEnabled;
        }
        /// <summary>
        /// Sets the item up front; _Owner stays null here, so dialogs opened through ShowModal get
        /// a null owner.
        /// </summary>
        public CardItemModifyHelper(ICardItemEditedListener editedListener, IProgressView progressView, CardItem cardItem, bool isShortcutEnabled) {
            _EditedListener = editedListener;
            ProgressView = progressView;
            _CardItem = cardItem;
        }
        /// <summary>
        /// Shows the related page's rows in a full-height modal list; choosing a row, or pressing
        /// OK with a row selected, writes that row's value through HandleSelectedLookupValue.
        /// </summary>
        public void ShowLookupListEditor(Model.Configuration.Page page, CardItem cardItem, IList<ListItem> listItems, ListFilter filter, ChangeLogHierarchyItem filterHierarchyItem, bool onRelatedPage, bool forceDownload, IList<ListFilterCriteria> configuredFilters, bool setToEmpty, string itemCaption = null) {
            _CardItem = cardItem;
            IListView view = MNPlatform.Inst.ViewFactory.CreateLookupListView();
            view.Init(new MNThickness(1, 0, 1, 1), 450);
            ICloseableDialog dialog = null;
            Action okAction = null;
            // The completion callback passed to the controller closes the dialog straight after
            // applying the selection. Both okAction and dialog are still null here and are only
            // read when the callback fires, so it must not fire before ShowModal below has
            // returned.
            // Set when the completion callback applies the selection: closing the dialog after a
            // selection, by that callback or by OK, reports no canceled edit.
            bool isSelected = false;
            // The list starts at an empty value when setToEmpty is set, otherwise at the item's
            // current real value; the code and description field indexes of the related page are
            // passed through, and the flag after them is false when the code field is an option or
            // a boolean.
            var controller = new ListController(view, (IProgressView)view, _CardItem.Relation.RelatedPage, null, -1, listItems, filter, filterHierarchyItem, onRelatedPage, new ParentInfo(null, _CardItem.Field.Name, _CardItem.Relation.No), setToEmpty ? string.Empty : _CardItem.ValueModified.GetReal(), _CardItem.Relation.RelatedPgCodeField.Index, _CardItem.Relation.RelatedPgDescField.Index, !_CardItem.Relation.RelatedPgCodeField.IsOption && !_CardItem.Relation.RelatedPgCodeField.IsBoolean, ListAndCard.ListAndCardControllerBase.FavoriteMenu.No, null, null, forceDownload, () => {
                isSelected = true;
                okAction();
                dialog.CloseDialog();
            }, itemCaption);
            view.SetTitle(controller.GetTitle());
            // Runs either from the selection callback or, through ShowModal, after the dialog
            // closes on OK; when no row is selected it leaves the item unchanged.
            okAction = () => {
                ListController.SelectedItem item = controller.GetSelectedItem();
                if(item == null) {
                    return;
                }
                HandleSelectedLookupValue(page, item.Value, item.VisibleValue);
            };
            // The dialog is opened only inside this callback, which is why dialog is still null
            // when the controller is created above.
            controller.CheckListItemCountLimit(_Owner, 
                                               (reached) => {
                                                   Action resetAction = () => _EditedListener.OnCardItemReset(_CardItem);
                                                   // The Reset button is offered only when the item
                                                   // already holds a modified value.
                                                   dialog = this.ShowModal(controller.GetTitle(), okAction, _CardItem.IsModified ? resetAction : null, controller, ModalDialogSize.FullHeight, onOk =>
                                                                                                                                                   {
                                                                                                                                                       controller.Destroy();
                                                                                                                                                       // This closeAction also stops ShowModal's Cancel
                                                                                                                                                       // button from reporting, so a cancel is reported
                                                                                                                                                       // here only once: when the dialog closed without OK
                                                                                                                                                       // and without a row having been applied.
                                                                                                                                                       if(!onOk && !isSelected) {
                                                                                                                                                           _EditedListener.OnCardItemEditingCanceled(cardItem);
                                                                                                                                                       }
                                                                                                                                                   }, false);
                                               });
        }
        /// <summary>
        /// Writes a lookup result into _CardItem; realValue must not be null because its Length is
        /// read. An empty value stays empty unless the page defines a default for the field, in
        /// which case the field type's minimum value is stored in its real form instead.
        /// </summary>
        public void HandleSelectedLookupValue(Model.Configuration.Page page, string realValue, string visibleValue) {
            if(realValue.Length == 0) {
                realValue = string.Empty;
                if(page.HasDefault(_CardItem.Field)) {
                    IFieldValue fieldValue = FieldValueFactory.Create(_CardItem.Field);
                    fieldValue.SetToMinValue();
                    realValue = fieldValue.GetReal();
                }
            }
            bool visibleValueChanged;
            bool valueChanged = _CardItem.SetTextReal(realValue, visibleValue, out visibleValueChanged);
            // Example: the same row is chosen again on an unmodified item, but its description
            // text differs, so SetTextReal returns false with visibleValueChanged true; the
            // listener then gets OnCardItemVisibleValueChanged followed by OnCardItemEdited with
            // false. A change to the visible text alone is reported only in this branch.
            if(!valueChanged && !_CardItem.IsModified) {
                if(visibleValueChanged) {
                    _EditedListener.OnCardItemVisibleValueChanged(_CardItem);
                }
                _EditedListener.OnCardItemEdited(_CardItem, false, null);
            } else {
                _EditedListener.OnCardItemEdited(_CardItem, true, null);
            }
        }
        public void Modify(Card card, CardItem cardItem, bool isReadOnly, string caption) {
            Modify(card, cardItem, isReadOnly, true, caption, false);
        }
        /// <summary>
        /// Dispatch order matters: with checkIsFilter set, a filter field gets the filter editor
        /// even if it is also an option, boolean or date field. The three-argument-plus-caption
        /// overload above always checks for filters and never starts empty.
        /// </summary>
        public void Modify(Card card, CardItem cardItem, bool isReadOnly, bool checkIsFilter, string caption, bool setToEmpty) {
            _CardItem = cardItem;
            if(checkIsFilter && cardItem.Field.IsFilter) {
                ModifyFilter(card, caption);
            } else if(cardItem.Field.IsOption) {
                ModifyOption(cardItem, caption, setToEmpty);
            } else if(cardItem.Field.IsBoolean) {
                ModifyBoolean(caption);
            } else if(cardItem.Field.IsDateTime || cardItem.Field.IsTime || cardItem.Field.IsDate) {
                ModifyDateOrTime(caption);
            } else {
                ModifyText(card.Page, isReadOnly, caption, setToEmpty);
            }
        }
        /// <summary>
        /// Text editor for any field kind not handled by the other editors. Cancel is reported to
        /// the listener by ShowModal because no closeAction is passed.
        /// </summary>
        private void ModifyText(Model.Configuration.Page page, bool isReadOnly, string caption, bool setToEmpty) {
            ITextEditorView textEditorViewModel = MNPlatform.Inst.ViewFactory.CreateTextEditorView();
            // Barcode scanning is offered only when the item supports barcodes and the barcode
            // manager is both initialized and enabled.
            textEditorViewModel.Init(setToEmpty ? string.Empty : _CardItem.GetTextEdit(), _CardItem.IsBarcodeable() && BarcodeManager.IsInitialized && BarcodeManager.IsEnabled, _CardItem.Field, isReadOnly);
            TextEditorController controller = new TextEditorController(textEditorViewModel);
            // Used as OK's no-close check: returning false keeps the dialog open after CheckText
            // has shown a format error. With no item set the text is accepted unchecked.
            Func<bool> checkValue = () => {
                                        if(_CardItem == null) {
                                            return true;
                                        }
                                        return CheckText(textEditorViewModel.Text, controller);
                                    };
            Action okAction = () => {
                                  // A read-only dialog only has a Close button, which still
                                  // triggers okAction through ShowModal, so the early return keeps
                                  // the text from being written.
                                  if(isReadOnly || _CardItem == null) {
                                      return;
                                  }
                                  var text = textEditorViewModel.Text;
                                  HandleModifiedText(page, text, null);
                              };
            Action resetAction = () => _EditedListener.OnCardItemReset(_CardItem);
            ShowModal(caption, okAction, checkValue, _CardItem.IsModified ? resetAction : null, controller, 
                      ModalDialogSize.FullWidth, null, isReadOnly);
        }
        /// <summary>
        /// Validates by parsing the text into the field's value type without keeping the result.
        /// Only a FormatException is turned into an error message and false; any other exception
        /// propagates to the caller.
        /// </summary>
        private bool CheckText(string editValue, object owner) {
            try {
                FieldValueFactory.CreateWithEditableValue(_CardItem.Field, editValue, false);
                return true;
            } catch(FormatException) {
                MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.FORMAT_ERROR, null, owner);
                return false;
            }
        }
        /// <summary>
        /// Entry point for text edited outside this helper's dialogs; invalid text shows the format
        /// error and nothing is written or reported, and the button type is passed on to the
        /// listener unchanged.
        /// </summary>
        public void OnTextModified(Model.Configuration.Page page, string editValue, ModalDialogButtonType? buttonType) {
            if(!CheckText(editValue, null)) {
                return;
            }
            HandleModifiedText(page, editValue, buttonType);
        }
        /// <summary>
        /// Writes edited text in non-filter mode, passing whether the page is offline.
        /// </summary>
        private void HandleModifiedText(Model.Configuration.Page page, string newValue, ModalDialogButtonType? buttonType) {
            if(!_CardItem.SetTextEdit(newValue, false, page.IsOffline) && !_CardItem.IsModified) {
                _EditedListener.OnCardItemEdited(_CardItem, false, buttonType);
            } else {
                _EditedListener.OnCardItemEdited(_CardItem, true, buttonType);
            }
        }
        /// <summary>
        /// Date, time and date-time editor. The picker starts at a value derived from the item, and
        /// it can also offer set-to-now and, when an original value exists, set-to-minimum
        /// shortcuts that close the dialog themselves.
        /// </summary>
        private void ModifyDateOrTime(string caption) {
            DateTimePickerController controller = null;
            DateTime? value = null;
            // An empty date or date-time (stored as the minimum value) opens the picker at the
            // current moment instead of the minimum. A time field falls through to GetTime and
            // uses now only when that returns null.
            if(_CardItem.Field.IsDateTime || _CardItem.Field.IsDate) {
                if(_CardItem.ValueModified.IsMinValue) {
                    value = DateTime.Now;
                }
            }
            if(!value.HasValue) {
                if(_CardItem.Field.IsDateTime) {
                    value = _CardItem.GetDateTime();
                } else if(_CardItem.Field.IsTime) {
                    value = _CardItem.GetTime();
                } else {
                    value = _CardItem.GetDate();
                }
                if(!value.HasValue) {
                    value = DateTime.Now;
                }
            }
            // Date-times are shown in local time. Example: 14:30 UTC on a UTC+2 device is shown as
            // 16:30, and okAction converts the picked value back to UTC.
            if(_CardItem.Field.IsDateTime && value.Value.Kind== DateTimeKind.Utc) {
                value = value.Value.ToLocalTime();
            }
            // Writes the current moment in the form each field kind stores, closes the picker,
            // then reports like okAction.
            Action setToNowAction = () => {
                                        bool valueChanged;
                                        if(_CardItem.Field.IsDateTime) {
                                            // The date-time is taken in UTC and truncated to the
                                            // minute, so seconds and milliseconds are always zero.
                                            DateTime now = DateTime.Now.ToUniversalTime();
                                            var dt = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
                                            valueChanged = _CardItem.SetDateTime(dt);
                                        } else { 
                                            if(_CardItem.Field.IsTime) {
                                                DateTime now = DateTime.Now;
                                                // A time field keeps the date part of the picker's
                                                // initial value and replaces only its hour and
                                                // minute with the current ones.
                                                var dt = new DateTime(value.Value.Year, value.Value.Month, value.Value.Day, now.Hour, now.Minute, 0);
                                                valueChanged = _CardItem.SetTime(dt);
                                            } else {
                                                valueChanged = _CardItem.SetDate(DateTime.Now.Date);
                                            }
                                        }
                                        MNPlatform.Inst.ModalDialogHandler.CloseTopMostDialog(controller, false);
                                        if(!valueChanged && !_CardItem.IsModified) {
                                            _EditedListener.OnCardItemEdited(_CardItem, false, null);
                                        } else {
                                            _EditedListener.OnCardItemEdited(_CardItem, true, null);
                                        }
                                    };
            // Clears the item to its minimum value and always reports it as changed, reporting
            // before closing the picker.
            Action setToMinValueAction = () => {
                                        _CardItem.SetToMinValue();
                                        _EditedListener.OnCardItemEdited(_CardItem, true, null);
                                        MNPlatform.Inst.ModalDialogHandler.CloseTopMostDialog(controller, false);
                                    };
            bool minValueEnabled;
            // The clear shortcut is offered only when the item has an original value.
            if(_CardItem.HasValue(CardItemValueType.Original)) {
                minValueEnabled = true;
            } else {
                minValueEnabled = false;
            }
            IDateTimePickerControlView viewModel = MNPlatform.Inst.ViewFactory.CreateDateTimePickerControlView();
            controller = new DateTimePickerController(viewModel, _CardItem.Field.IsDate || _CardItem.Field.IsDateTime, _CardItem.Field.IsTime || _CardItem.Field.IsDateTime, value, value, setToNowAction, minValueEnabled ? setToMinValueAction : null);
            Action okAction = () => {
                                  bool valueChanged;
                                  // Combines the picker's date with its time: the date value is
                                  // first reduced to midnight, then the picked hour and minute are
                                  // added. Example: a date value at 09:15:30.250 with a picked
                                  // time of 17:45 becomes 17:45:00.000 on the same day, which is
                                  // then converted to UTC.
                                  if(_CardItem.Field.IsDateTime) {
                                      DateTime dt = viewModel.DateValue.Value;
                                      dt = dt.AddHours(-dt.Hour);
                                      dt = dt.AddMinutes(-dt.Minute);
                                      dt = dt.AddSeconds(-dt.Second);
                                      dt = dt.AddMilliseconds(-dt.Millisecond);
                                      dt = dt.AddHours(viewModel.TimeValue.Value.Hour);
                                      dt = dt.AddMinutes(viewModel.TimeValue.Value.Minute);
                                      valueChanged = _CardItem.SetDateTime(dt.ToUniversalTime());
                                  } else if(_CardItem.Field.IsTime) {
                                      // Time fields drop seconds and milliseconds, so 08:05:42.900
                                      // is stored as 08:05:00.000.
                                      valueChanged = _CardItem.SetTime(viewModel.TimeValue.Value.AddSeconds(-1 * viewModel.TimeValue.Value.Second).AddMilliseconds(-1 * viewModel.TimeValue.Value.Millisecond));
                                  } else {
                                      valueChanged = _CardItem.SetDate(viewModel.DateValue);
                                  }
                                  if(!valueChanged && !_CardItem.IsModified) {
                                      _EditedListener.OnCardItemEdited(_CardItem, false, null);
                                  } else {
                                      _EditedListener.OnCardItemEdited(_CardItem, true, null);
                                  }
                              };
            Action resetAction = () => ResetModifiedValue();
            // Most paging types use a normal-size dialog; MultiMoreVisible uses a full-height one.
            ShowModal(caption, okAction, _CardItem.IsModified ? resetAction : null, controller, MNPlatform.Inst.PlatformBehavior.PagingType != PagingType.MultiMoreVisible ? ModalDialogSize.Normal : ModalDialogSize.FullHeight);
        }
        /// <summary>
        /// Yes/no editor that starts from the item's current boolean value and uses the field's
        /// localized name as its label.
        /// </summary>
        private void ModifyBoolean(string caption) {
            IBooleanEditorView booleanEditorViewModel = MNPlatform.Inst.ViewFactory.CreateBooleanEditorView();
            BooleanEditorController controller = new BooleanEditorController(booleanEditorViewModel, _CardItem.GetBool(), _CardItem.Field.LocalizedName);
            Action okAction = () => {
                                  if(_CardItem == null) {
                                      return;
                                  }
                                  bool valueChanged = _CardItem.SetBool(booleanEditorViewModel.IsChecked);
                                  if(!valueChanged && !_CardItem.IsModified) {
                                      _EditedListener.OnCardItemEdited(_CardItem, false, null);
                                  } else {
                                      _EditedListener.OnCardItemEdited(_CardItem, true, null);
                                  }
                              };
            Action resetAction = () => _EditedListener.OnCardItemReset(_CardItem);
            ShowModal(caption, okAction, _CardItem.IsModified ? resetAction : null, controller, ModalDialogSize.Normal);
        }
        /// <summary>
        /// Single-choice list of the field's options. The check mark starts on the option whose
        /// value matches the item's current real value, or on none when setToEmpty is set.
        /// </summary>
        private void ModifyOption(CardItem cardItem, string caption, bool setToEmpty) {
            IList<ICheckListItem> options = new List<ICheckListItem>();
            bool currentValueFound = false;
            foreach(Option option in cardItem.Field.Options) {
                // Options with a null or empty value are never listed.
                if(string.IsNullOrEmpty(option.Value)) {
                    continue;
                }
                CheckListItem item = new CheckListItem {Index = option.Index, Id = option.Value, Text = option.Caption, Checked = !setToEmpty && cardItem.ValueModified.GetReal() == option.Value};
                options.Add(item);
                if(!currentValueFound) {
                    currentValueFound = item.Checked;
                }
            }
            // If the current value matched no listed option, the first listed option is checked so
            // OK has a selection.
            if(!setToEmpty && !currentValueFound) {
                options[0].Checked = true;
            }
            ICheckListView viewModel = MNPlatform.Inst.ViewFactory.CreateCheckListView();
            var controller = new CheckListController(viewModel, false, options, handleKeys: true, isSort: false);
            Action okAction = () => OnOptionSelected(controller.CheckedItems);
            Action resetAction = () => _EditedListener.OnCardItemReset(_CardItem);
            // Keeps the dialog open with an error while nothing is checked, which is the starting
            // state when setToEmpty is set.
            Func<bool> noCloseAction = () => {
                                           if(controller.CheckedItems.Count == 0) {
                                               MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.NO_OPTION_SELECTED, null, controller);
                                               return false;
                                           }
                                           return true;
                                       };
            ShowModal(caption, okAction, noCloseAction, _CardItem.IsModified ? resetAction : null, controller, ModalDialogSize.Normal, null, false);
        }
        /// <summary>
        /// Stores the option index of the first checked item; an empty selection writes and reports
        /// nothing.
        /// </summary>
        private void OnOptionSelected(IList<ICheckListItem> selectedOptions) {
            if(selectedOptions.Count == 0) {
                return;
            }
            bool valueChanged = _CardItem.SetOptionIndex(selectedOptions[0].Index);
            if(!valueChanged && !_CardItem.IsModified) {
                _EditedListener.OnCardItemEdited(_CardItem, false, null);
            } else {
                _EditedListener.OnCardItemEdited(_CardItem, true, null);
            }
        }
        /// <summary>
        /// Edits the item as a filter criterion: one filter row for this field, seeded with a copy
        /// of the modified value, the current search type, barcode field info and the card's
        /// predefined filters. It uses the handler's own OK/Cancel buttons instead of ShowModal, so
        /// there is no Reset button and a cancel is not reported to the listener.
        /// </summary>
        private void ModifyFilter(Card card, string caption) {
            IFilterView viewModel = MNPlatform.Inst.ViewFactory.CreateFilterView();
            bool barcodesEnabled = BarcodeManager.IsInitialized && BarcodeManager.IsEnabled;
            IList<BarcodeFieldInfo> barcodeFieldInfo = RelatedBarcodeHelper.GetBarcodeFieldsForField(_CardItem.Field);
            var filters = new List<FilterItem> {new FilterItem(card.Page, _CardItem.Field, new FilterCriteria(_CardItem.Field, _CardItem.ValueModified.Clone(), _CardItem.SearchType), barcodesEnabled, barcodeFieldInfo, FilterHelper.GetCardPredefinedFilters(card, _CardItem.Relation))};
            var controller = new FilterController(viewModel, filters, new List<string> {_CardItem.Field.Name}, true, card.Page);
            Action okAction = () => {
                                  // Snapshots taken before any change, so a failure in the search
                                  // type or text write restores both values and shows the error
                                  // instead of leaving a half-applied edit.
                                  IFieldValue valueOriginalClone = _CardItem.ValueOriginal.Clone();
                                  IFieldValue valueModifiedClone = _CardItem.ValueModified.Clone();
                                  try {
                                      _CardItem.SearchType = viewModel.GetFirstSearchType();
                                      // Unlike HandleModifiedText, the text is written in filter
                                      // mode (true), matching the parse check below.
                                      if(!_CardItem.SetTextEdit(viewModel.GetFirstCriteria(), true, card.Page.IsOffline) && !_CardItem.IsModified) {
                                          _EditedListener.OnCardItemEdited(_CardItem, false, null);
                                      } else {
                                          _EditedListener.OnCardItemEdited(_CardItem, true, null);
                                      }
                                  } catch(Exception e) {
                                      Trace.LogError(e);
                                      _CardItem.SetRestoredValues(valueOriginalClone, valueModifiedClone);
                                      ErrorHelper.ShowError(e, null);
                                  }
                              };
            Func<bool> checkValue = () => {
                                       try {
                                           // Parses in filter mode so the check accepts the same
                                           // input the write in okAction does; a FormatException
                                           // keeps the dialog open with an error.
                                           FieldValueFactory.CreateWithEditableValue(_CardItem.Field, viewModel.GetFirstCriteria(), true);
                                           return true;
                                       } catch(FormatException) {
                                           MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.FORMAT_ERROR, null, controller);
                                           return false;
                                       }
                                   };
            MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(Strings.LIST_TOOLBAR_TITLE_FILTER, controller, ModalDialogButtonListHelper.GetOKCancelButtons(okAction, checkValue), ModalDialogSize.FullHeight, ModalDialogStyle.AldeLinBlue, onOk => controller.Destroy(), false);
        }
        /// <summary>
        /// Used as the date editor's reset action; it reports the same reset the other editors
        /// report through their inline lambdas.
        /// </summary>
        private void ResetModifiedValue() {
            _EditedListener.OnCardItemReset(_CardItem);
        }
        /// <summary>
        /// Convenience overloads that leave out the no-close check, the closeAction, or both, and
        /// are never read-only.
        /// </summary>
        private void ShowModal(string title, Action okAction, Action resetAction, ControllerBase controller, ModalDialogSize modalDialogSize) {
            ShowModal(title, okAction, null, resetAction, controller, modalDialogSize, null, false);
        }
        private ICloseableDialog ShowModal(string title, Action okAction, Action resetAction, ControllerBase controller, ModalDialogSize modalDialogSize, Action<bool> closeAction, bool isReadOnly) {
            return ShowModal(title, okAction, null, resetAction, controller, modalDialogSize, closeAction, isReadOnly);
        }
        /// <summary>
        /// Builds the button row and shows the dialog. Buttons only set flags; okAction or
        /// resetAction runs in the close callback, after the dialog is gone and after any
        /// closeAction.
        /// </summary>
        private ICloseableDialog ShowModal(string title, Action okAction, Func<bool> noCloseAction, Action resetAction, ControllerBase controller, ModalDialogSize modalDialogSize, Action<bool> closeAction, bool isReadOnly) {
            var buttons = new List<ModalDialogButton>();
            bool isOkPressed = false;
            bool isResetPressed = false;
            // Flags captured by the button actions and the close callback; only the first one set
            // decides the outcome, with OK taking precedence over Reset.
            Action okAct = () => isOkPressed = true;
            Action resetAct = () => isResetPressed = true;
            // When a closeAction is supplied, that caller reports cancellation itself, so the
            // listener is not told twice.
            Action cancelAction = () => {
                if(closeAction == null) {
                    _EditedListener.OnCardItemEditingCanceled(_CardItem);
                }
            };
            // Read-only dialogs get a single Close button that sets the OK flag, so okAction must
            // check read-only itself, as ModifyText's does.
            if(isReadOnly) {
                buttons.Add(new ModalDialogButtonText(ModalDialogButtonType.Close, okAct));
            } else {
                // The no-close check is attached to OK; the editors that pass one return false to
                // keep the dialog open after showing an error.
                buttons.Add(new ModalDialogButtonText(ModalDialogButtonType.OK, okAct, noCloseAction));
                if(resetAction != null) {
                    buttons.Add(new ModalDialogButtonText(ModalDialogButtonType.Reset, resetAct));
                }
                buttons.Add(new ModalDialogButtonText(ModalDialogButtonType.Cancel, cancelAction));
            }
            return MNPlatform.Inst.ModalDialogHandler.ShowModalDialog(_Owner, title, controller, buttons, modalDialogSize, ModalDialogStyle.AldeLinBlue, onOk => {
                if (closeAction != null) {
                    closeAction(onOk);
                }
                // Example: the user presses Reset on a modified item; the dialog closes,
                // closeAction (if any) runs with the handler's flag, and then resetAction reports
                // OnCardItemReset for _CardItem.
                if(isOkPressed) {
                    okAction();
                } else if(isResetPressed) {
                    resetAction();
                }
            }, false);
        }
    }
}
