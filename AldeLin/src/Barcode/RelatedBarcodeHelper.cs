/*
 * Resolves a scanned barcode into a value for a field. The value is either the raw barcode for a
 * local barcode field or a code and description pair found by downloading a related page's list.
 * Callers pass a list of BarcodeFieldInfo candidates. When more than one candidate remains, a menu
 * is shown through the injected show-menu callback, and the chosen menu id is mapped back to an
 * index in that list. Related lookups run through BackgroundWorkStarter with the shared progress
 * view, and their results come back through the field-selected callback. SmartScan first sorts
 * candidates by regex match and data length before downloading anything. The static helpers build
 * the candidate lists from a page, a field or a card item.
 */
using AldeLin.Barcode.Exceptions;
using AldeLin.Card;
using AldeLin.Card.FieldValues;
using AldeLin.List;
using AldeLin.List.Filter;
using AldeLin.ListAndCard.ActionProcessing;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.Utils.BackgroundWorkHelper;
using AldeLin.ViewModelController;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AldeLin.Barcode
{
    internal class RelatedBarcodeHelper
    {
        /// <summary>
        /// Set by HandleFieldSelection and by the SmartScan menu paths. OnMenuClicked and
        /// OnDownloadRelatedListByBarcodeFinished call it with (info, value, description) and then
        /// set it to null, so a later result does nothing until a new selection sets it again.
        /// </summary>
        private Action<BarcodeFieldInfo, string, string> _FieldSelectedCallback;
        private Action<IList<MNMenuItem>, MNRect, Action<string>, object> _ShowMenuCallback;
        private IProgressView _ProgressView;
        private object _Owner;
        /// <summary>
        /// Only the seven-parameter HandleFieldSelection overload sets this. The other overloads
        /// leave any earlier value in place, and it is called on every failed, empty or ambiguous
        /// menu-driven lookup.
        /// </summary>
        private Action _RelatedListDownloadFailedCallback;
        /// <summary>
        /// Added to the lookup filters only for candidates without an OriginalRelation, through
        /// FilterHelper.CollectListPredefinedFilters.
        /// </summary>
        private List<FilterCriteria> _ListPredefinedFilters;

        /// <summary>
        /// The owner stored here is used for error dialogs and the online-call check. The owner
        /// passed to each HandleFieldSelection call goes only to the menu callback. The selection
        /// callbacks are not set here, so a HandleFieldSelection or SmartScan call must come before
        /// any result can be delivered.
        /// </summary>
        public RelatedBarcodeHelper(IProgressView progressView, Action<IList<MNMenuItem>, MNRect, Action<String>, object> showMenuCallback, object owner = null,
            List<FilterCriteria> listPredefinedFilters = null)
        {
            _ProgressView = progressView;
            _ShowMenuCallback = showMenuCallback;
            _Owner = owner;
            _ListPredefinedFilters = listPredefinedFilters;
        }

        /// <summary>
        /// Stores the callback before showing the menu, because when exactly one menu item exists
        /// the selection happens synchronously inside ShowMenuIfNeeded and needs the callback
        /// already in place.
        /// </summary>
        public void HandleFieldSelection(MNRect menuRect, object owner, IList<BarcodeFieldInfo> fieldInfos, string barcode, Action<BarcodeFieldInfo, string, string> fieldSelectedCallback,
            IList<FilterCriteria> predefinedFilters = null)
        {
            _FieldSelectedCallback = fieldSelectedCallback;
            ShowMenuIfNeeded(menuRect, owner, fieldInfos, barcode, predefinedFilters);
        }

        /// <summary>
        /// Sets the failure callback first, then delegates to the overload above.
        /// </summary>
        public void HandleFieldSelection(MNRect menuRect, object owner, IList<BarcodeFieldInfo> fieldInfos, string barcode, Action<BarcodeFieldInfo, string, string> fieldSelectedCallback,
            IList<FilterCriteria> predefinedFilters, Action relatedListDownloadFailedCallback)
        {
            _RelatedListDownloadFailedCallback = relatedListDownloadFailedCallback;
            HandleFieldSelection(menuRect, owner, fieldInfos, barcode, fieldSelectedCallback, predefinedFilters);
        }

        /// <summary>
        /// Passes a null barcode. As a result CollectMenuItems captions every entry with local
        /// names only, and OnMenuClicked treats every pick as a local selection, calling the
        /// callback with null value and description.
        /// </summary>
        public void HandleFieldSelection(MNRect menuRect, object owner, IList<BarcodeFieldInfo> fieldInfos, Action<BarcodeFieldInfo, string, string> fieldSelectedCallback)
        {
            _FieldSelectedCallback = fieldSelectedCallback;
            ShowMenuIfNeeded(menuRect, owner, fieldInfos, null, new List<FilterCriteria>());
        }

        /// <summary>
        /// Sorts each candidate into one of three buckets. A candidate with a Relation becomes a
        /// lookup that keeps its own filters. A barcode field without a regex is kept if its
        /// DataLength is zero or less (no limit) or at least the barcode length. A barcode field
        /// with a regex is kept only when the regex matches. Local fields that are not barcode
        /// fields are dropped. For example, a field with DataLength 10 and a 13-character barcode
        /// is dropped.
        /// </summary>
        public void SmartScan(
            MNRect menuRect, object owner, IList<KeyValuePair<BarcodeFieldInfo, IList<FilterCriteria>>> fieldInfos, string barcode,
            Action<BarcodeFieldInfo, string, string> fieldSelectedCallback, Action relatedListDownloadFailedCallback)
        {
            var localNotRegexFieldInfos = new List<BarcodeFieldInfo>();
            var localSmartScanningFieldInfos = new List<BarcodeFieldInfo>();
            var lookupSmartScanningFieldInfos = new List<KeyValuePair<BarcodeFieldInfo, IList<FilterCriteria>>>();

            foreach (var fieldInfoWithFilters in fieldInfos)
            {
                var fieldInfo = fieldInfoWithFilters.Key;
                if (fieldInfo.Relation != null)
                {
                    lookupSmartScanningFieldInfos.Add(fieldInfoWithFilters);
                    continue;
                }

                if (fieldInfo.Field.IsBarcode)
                {
                    if (string.IsNullOrEmpty(fieldInfo.Field.RegEx))
                    {
                        // barcode.Length is read here, so barcode must not be null whenever such a
                        // field is among the candidates.
                        if (fieldInfo.Field.DataLength <= 0 || fieldInfo.Field.DataLength >= barcode.Length)
                        {
                            localNotRegexFieldInfos.Add(fieldInfo);
                        }
                    }
                    else
                    {
                        // Regex.Match finds a match anywhere in the string unless the pattern
                        // itself is anchored. An invalid pattern makes the Regex constructor throw
                        // ArgumentException.
                        var regex = new Regex(fieldInfo.Field.RegEx);
                        var match = regex.Match(barcode);
                        if (match.Success)
                        {
                            localSmartScanningFieldInfos.Add(fieldInfo);
                        }
                    }
                }
            }

            // With nothing to download, the finishing handler runs synchronously with a null
            // exception and an empty result array, so all decision logic lives in one place.
            if (lookupSmartScanningFieldInfos.Count == 0)
            {
                OnSmartScanningListDownloadingFinished(
                    null, new RelatedResult[0],
                    localNotRegexFieldInfos, localSmartScanningFieldInfos,
                    menuRect, owner, barcode, fieldSelectedCallback, relatedListDownloadFailedCallback);
                return;
            }

            // Lookups run on the background worker. The completion lambda receives either the
            // exception or the list of results and passes along the buckets built above.
            BackgroundWorkStarter.StartWithRet<IList<RelatedResult>>(
                _ProgressView,
                p => DownloadingListsForSmartScanning(p, lookupSmartScanningFieldInfos, barcode),
                (ex, res) => OnSmartScanningListDownloadingFinished(
                    ex, res,
                    localNotRegexFieldInfos, localSmartScanningFieldInfos,
                    menuRect, owner, barcode, fieldSelectedCallback, relatedListDownloadFailedCallback));
        }

        /// <summary>
        /// Binds OnMenuClicked to the same fieldInfos list that the menu is built from. Menu ids
        /// are running indices over that list in its original order, so an id maps straight back to
        /// the chosen candidate.
        /// </summary>
        private void ShowMenuIfNeeded(MNRect menuRect, object owner, IList<BarcodeFieldInfo> fieldInfos, string barcode, IList<FilterCriteria> predefinedFilters)
        {
            ShowMenuIfNeeded(menuRect, owner, fieldInfos, barcode, menuId => OnMenuClicked(menuId, fieldInfos, barcode, predefinedFilters));

        }

        /// <summary>
        /// When exactly one item exists, it is selected without showing a menu. Otherwise the
        /// optional sound plays and the items are handed to the show-menu callback together with
        /// the click handler.
        /// </summary>
        private void ShowMenuIfNeeded(MNRect menuRect, object owner, IList<BarcodeFieldInfo> fieldInfos, string barcode, Action<string> onMenuClicked)
        {
            // A null barcode means no lookup can happen, so related entries are captioned with the
            // local field name.
            var menuItems = CollectMenuItems(fieldInfos, barcode == null);
            if (menuItems.Count == 1)
            {
                // Only one field, then OnFieldSelected directly
                var menuItem = menuItems[0];
                onMenuClicked(menuItem.Id);
                return;
            }
            PlayErrorSound();
            _ShowMenuCallback(menuItems, menuRect, onMenuClicked, owner);
        }

        /// <summary>
        /// Groups consecutive candidates that share the same Field reference. A group of one
        /// becomes a plain item captioned with the field name. A larger group becomes an
        /// MNMenuItemGroup headed by the field name, and each entry in it gets its own caption. Ids
        /// come from one counter across all groups. For example, [A, B via rel1, B via rel2] gives
        /// item "0" for A and a group B holding "1" and "2".
        /// </summary>
        private IList<MNMenuItem> CollectMenuItems(IList<BarcodeFieldInfo> fieldInfos, bool localNamesOnly)
        {
            var menuItems = new List<MNMenuItem>();

            Field currField = null;
            var fieldGroups = new List<List<BarcodeFieldInfo>>();
            List<BarcodeFieldInfo> fieldGroup = null;
            foreach (var fieldInfo in fieldInfos)
            {
                // Only adjacent candidates are grouped. The same field appearing again after a
                // different one starts a new group.
                if (currField == null || fieldInfo.Field != currField)
                {
                    fieldGroup = new List<BarcodeFieldInfo>();
                    fieldGroups.Add(fieldGroup);
                    currField = fieldInfo.Field;
                }
                fieldGroup.Add(fieldInfo);
            }

            MNMenuItemGroup group = null;
            var cnt = -1;
            for (int i = 0; i < fieldGroups.Count; i++)
            {
                fieldGroup = fieldGroups[i];
                for (int j = 0; j < fieldGroup.Count; j++)
                {
                    cnt++;
                    var idx = cnt.ToString();
                    var fieldInfo = fieldGroup[j];
                    if (fieldGroup.Count == 1)
                    {
                        var caption = fieldInfo.Field.LocalizedName;
                        menuItems.Add(new MNMenuItem(idx, caption));
                    }
                    else
                    {
                        if (j == 0)
                        {
                            group = new MNMenuItemGroup(fieldInfo.Field.LocalizedName);
                            menuItems.Add(@group);
                        }
                        var caption = GetBarcodeFieldCaption(fieldInfo, localNamesOnly);
                        @group.Items.Add(new MNMenuItem(idx, caption));
                    }
                }
            }

            // If everything ended up in one group, its children are returned instead. The caller's
            // count check then sees the real entries, so a single group with two entries still
            // shows a menu of two.
            if (menuItems.Count == 1 && menuItems[0] is MNMenuItemGroup)
            {
                return ((MNMenuItemGroup)menuItems[0]).Items;
            }

            return menuItems;
        }

        /// <summary>
        /// Uses the local field name when there is no relation or when only local names are wanted.
        /// Otherwise it uses the form "RelatedField (RelatedPage)".
        /// </summary>
        private string GetBarcodeFieldCaption(BarcodeFieldInfo barcodeFieldInfo, bool localNamesOnly)
        {
            if (barcodeFieldInfo.Relation == null || localNamesOnly)
            {
                return barcodeFieldInfo.Field.LocalizedName;
            }

            return string.Format("{0} ({1})", barcodeFieldInfo.RelatedField.LocalizedName, barcodeFieldInfo.Relation.RelatedPage.LocalizedName);
        }

        /// <summary>
        /// Returns one list per filter group that has barcode candidates. Groups without candidates
        /// are left out, so positions in the result do not match positions in the filter groups.
        /// Only the filter's predefined criteria are passed, with an empty list for the other
        /// criteria.
        /// </summary>
        public static IList<IList<BarcodeFieldInfo>> GetBarcodeFieldsForPage(Page page, ListFilter filter, bool skipFlowField)
        {
            var result = new List<IList<BarcodeFieldInfo>>();
            var filterGroups = FilterHelper.GetFilterItems(page, filter.Predefined, new List<ListFilterCriteria>(), skipFlowField);
            foreach (var group in filterGroups)
            {
                if (group.BarcodeFieldInfos.Count > 0)
                {
                    result.Add(group.BarcodeFieldInfos);
                }
            }

            return result;
        }

        /// <summary>
        /// Builds candidates in this order: the field itself if it is a barcode field, then for
        /// each relation one entry per barcode filter field of the related page, followed by any
        /// entry reached through the code-field chain. Every entry shares the same Field, so
        /// CollectMenuItems puts them all in one group.
        /// </summary>
        public static IList<BarcodeFieldInfo> GetBarcodeFieldsForField(Field field)
        {
            var result = new List<BarcodeFieldInfo>();
            if (field.IsBarcode)
            {
                var info = new BarcodeFieldInfo();
                info.Field = field;
                result.Add(info);
            }

            foreach (var relation in field.Relations.Values)
            {
                var relatedPage = relation.RelatedPage;
                foreach (var barcodeField in relatedPage.GetBarcodeFieldsForFilter())
                {
                    var info = new BarcodeFieldInfo();
                    info.Field = field;
                    info.Relation = relation;
                    info.RelatedField = barcodeField;
                    result.Add(info);
                }
                // A fresh info object carries OriginalRelation. This tells
                // DownloadRelatedListByBarcode to resolve the found code back through the original
                // relation.
                CollectCodeFieldRelationBarcodes(result, relation, new BarcodeFieldInfo { Field = field, OriginalRelation = relation });
            }

            return result;
        }

        /// <summary>
        /// Same construction as GetBarcodeFieldsForField, but for the card item's single relation,
        /// if it has one.
        /// </summary>
        public static IList<BarcodeFieldInfo> GetBarcodeFieldsForCardItem(CardItem item)
        {
            var result = new List<BarcodeFieldInfo>();
            if (item.Field.IsBarcode)
            {
                var info = new BarcodeFieldInfo();
                info.Field = item.Field;
                result.Add(info);
            }
            if (item.Relation != null)
            {
                var relatedPage = item.Relation.RelatedPage;
                foreach (var barcodeField in relatedPage.GetBarcodeFieldsForFilter())
                {
                    var info = new BarcodeFieldInfo();
                    info.Field = item.Field;
                    info.Relation = item.Relation;
                    info.RelatedField = barcodeField;
                    result.Add(info);
                }

                CollectCodeFieldRelationBarcodes(result, item.Relation, new BarcodeFieldInfo { Field = item.Field, OriginalRelation = item.Relation });
            }

            return result;
        }

        /// <summary>
        /// Walks the relations of the related page's code field. Within one call, the first
        /// relation whose related page offers a barcode filter field sets Relation and RelatedField
        /// on the passed info, adds it to the result, and ends the call. A relation whose page
        /// offers none is followed recursively through its own code field.
        /// </summary>
        private static void CollectCodeFieldRelationBarcodes(List<BarcodeFieldInfo> result, Relation relation, BarcodeFieldInfo info)
        {
            if (relation.RelatedPgCodeField != null)
            {
                foreach (var relation1 in relation.RelatedPgCodeField.Relations.Values)
                {
                    var relatedPage = relation1.RelatedPage;
                    foreach (var barcodeField in relatedPage.GetBarcodeFieldsForFilter())
                    {
                        // The same info object is passed down the recursion. The added entry
                        // therefore records the deeper relation, while OriginalRelation still
                        // holds the top relation.
                        info.Relation = relation1;
                        info.RelatedField = barcodeField;
                        result.Add(info);
                        // Only the first Code field - external relation if more
                        return;

                    }
                    CollectCodeFieldRelationBarcodes(result, relation1, info);
                }
            }
        }

        /// <summary>
        /// The menu id is the decimal index produced by CollectMenuItems. Without a relation or a
        /// barcode, the barcode itself is passed as both value and description.
        /// </summary>
        private void OnMenuClicked(string menuItemId, IList<BarcodeFieldInfo> fieldInfos, string barcode, IList<FilterCriteria> filters)
        {
            var idx = Convert.ToInt32(menuItemId);
            var info = fieldInfos[idx];
            if (info.Relation == null || barcode == null)
            {
                // Local field selected
                if (_FieldSelectedCallback != null)
                {
                    _FieldSelectedCallback(info, barcode, barcode);
                    _FieldSelectedCallback = null;
                }

                return;
            }
            // Passed by ref into the download, so CheckOnlineCall can record that the online-call
            // check has been done.
            var isOnlineCallChecked = false;
            BackgroundWorkStarter.StartWithRet<RelatedResult>(
                _ProgressView,
                p => DownloadRelatedListByBarcode(p, info, barcode, filters, ref isOnlineCallChecked),
                (ex, res) => OnDownloadRelatedListByBarcodeFinished(ex, res));
        }

        /// <summary>
        /// Builds filters from the barcode, downloads the related page's list, and reduces it to a
        /// RelatedResult. Throws InvalidOperationException when the barcode or a split piece is
        /// longer than its field allows. Runs on the background worker.
        /// </summary>
        private RelatedResult DownloadRelatedListByBarcode(IProgressView progressView, BarcodeFieldInfo fieldInfo, string barcode, IList<FilterCriteria> filters, ref bool isOnlineCallChecked)
        {
            progressView.ProgressMessage = Strings.PLEASE_WAIT;
            // Caller filters are copied only for direct relations. Code-field chain lookups start
            // with an empty list, and the caller filters are reused later in the second stage.
            var lookupFilters = new List<FilterCriteria>(fieldInfo.OriginalRelation == null && filters != null ? filters : new List<FilterCriteria>());

            IDictionary<Field, string> splitted = null;
            // With a regex, BarcodeHelper.Split can break the barcode into values per field. A
            // null result falls back to filtering on the whole barcode.
            if (!String.IsNullOrEmpty(fieldInfo.RelatedField.RegEx))
            {
                splitted = BarcodeHelper.Split(fieldInfo.Relation.RelatedPage, fieldInfo.RelatedField, barcode);
            }
            if (splitted == null)
            {
                // DataLength zero or less means no limit. With DataLength 8 and a 13-character
                // barcode, the lookup throws instead of filtering.
                if (fieldInfo.RelatedField.DataLength > 0 && fieldInfo.RelatedField.DataLength < barcode.Length)
                {
                    // No regex match and barcode is longer than related field lenght, so throw an exception
                    throw new InvalidOperationException(String.Format(Strings.ERROR_BARCODE_TOO_LONG_FOR_FIELD, barcode, fieldInfo.RelatedField.LocalizedName, fieldInfo.RelatedField.DataLength));
                }
                lookupFilters.Add(new FilterCriteria(fieldInfo.RelatedField, FieldValueFactory.CreateWithRealValue(fieldInfo.RelatedField, barcode)));
            }
            else
            {
                foreach (var item in splitted)
                {
                    if (item.Key.DataLength > 0 && item.Key.DataLength < item.Value.Length)
                    {
                        // Each split piece is checked against the length of its own target field.
                        throw new InvalidOperationException(String.Format(Strings.ERROR_BARCODE_TOO_LONG_FOR_FIELD, item.Value, item.Key, item.Key.DataLength));
                    }

                    lookupFilters.Add(new FilterCriteria(item.Key, FieldValueFactory.CreateWithRealValue(item.Key, item.Value)));
                }

                // If some of possible filter fields is not splitted from the barcode - remove filter based on it
                foreach (var barcodeField in fieldInfo.Relation.RelatedPage.Fields.Where(f => BarcodeHelper.IsFieldBelongToRegexCategory(fieldInfo.RelatedField.Category, f)))
                {
                    if (!splitted.ContainsKey(barcodeField))
                    {
                        var cc = lookupFilters.FirstOrDefault(f => f.Field.Name == barcodeField.Name);
                        if (cc != null)
                        {
                            lookupFilters.Remove(cc);
                        }
                    }
                }
            }

            // The related page's own predefined filters always apply. List predefined filters
            // apply only to direct relations.
            FilterHelper.AddPagePredefinedFilters(fieldInfo.Relation.RelatedPage, lookupFilters);
            if (fieldInfo.OriginalRelation == null)
            {
                lookupFilters.AddRange(FilterHelper.CollectListPredefinedFilters(_ListPredefinedFilters, fieldInfo.Relation));
            }

            // Criteria on global fields are dropped before downloading. If nothing remains, no
            // download happens and the result has Count 0.
            var filterWith1stFieldOnly = new List<FilterCriteria>();
            foreach (var criteria in lookupFilters)
            {
                if (criteria.Field.IsGlobal)
                {
                    continue;
                }

                filterWith1stFieldOnly.Add(criteria);
            }

            IList<ListItem> items;
            if (filterWith1stFieldOnly.Count == 0)
            {
                items = new ListItem[0];
            }
            else
            {
                // The online-call check runs only when a download will actually happen.
                PageActionBase.CheckOnlineCall(fieldInfo.Relation.RelatedPage, DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallDownloadRelatedListByBarcode,
                fieldInfo.Relation.RelatedPage), progressView, ref isOnlineCallChecked, _Owner);
                items = new ListDownloader().LoadOrDownload(new ListDownloadParam(fieldInfo.Relation.RelatedPage)
                {
                    ProgressView = progressView,
                    PredefinedFilters = filterWith1stFieldOnly,
                    IsConnectedOffline = ConnectionStateManager.Inst.IsConnectedOffline
                });
            }
            var result = CreateRelatedResult(fieldInfo, fieldInfo.Relation, items);
            // Second stage, only for code-field chain entries that found exactly one item. Either
            // the found code is used to look up the original relation's page, or, when no further
            // lookup is needed, the code also serves as the description.
            if (result.Count == 1
                && fieldInfo.OriginalRelation != null)
            {
                // The item found by code field and External and code fields are different - continue lookup to get external description
                if ((filters != null && filters.Count > 0) || fieldInfo.OriginalRelation.RelatedPgCodeField != fieldInfo.OriginalRelation.RelatedPgDescField)
                {
                    var originalFilters = filters ?? new List<FilterCriteria>();
                    var filtersWith1stFieldOnly = new List<FilterCriteria>(originalFilters);
                    filtersWith1stFieldOnly.Add(new FilterCriteria(fieldInfo.OriginalRelation.RelatedPgCodeField, FieldValueFactory.CreateWithRealValue(fieldInfo.OriginalRelation.RelatedPgCodeField, result.Value)));
                    var filterWithOriginal1stFieldOnly = new List<FilterCriteria>();
                    foreach (var originalCriteria in filtersWith1stFieldOnly)
                    {
                        if (originalCriteria.Field.IsGlobal)
                        {
                            continue;
                        }

                        filterWithOriginal1stFieldOnly.Add(originalCriteria);
                    }
                    if (filterWithOriginal1stFieldOnly.Count == 0)
                    {
                        items = new ListItem[0];
                    }
                    else
                    {
                        items = new ListDownloader().LoadOrDownload(new ListDownloadParam(fieldInfo.OriginalRelation.RelatedPage)
                        {
                            ProgressView = progressView,
                            PredefinedFilters = filterWithOriginal1stFieldOnly,
                            IsConnectedOffline = ConnectionStateManager.Inst.IsConnectedOffline
                        });
                    }
                    // The returned result reads code and description through the original
                    // relation, so Value is that page's code.
                    return CreateRelatedResult(fieldInfo, fieldInfo.OriginalRelation, items);
                }
                else
                {
                    // Code and description are the same field here, so the found code is reused as
                    // the description.
                    result.Description = result.Value;
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the code and description field values of each row, matching fields by name. If
        /// every row agrees, the result has Count 1 with those values. The first disagreement
        /// returns Count equal to the number of rows, with no value. For example, two rows both
        /// with "A"/"Apple" give Count 1, but "A" and "B" give Count 2. An empty list gives Count
        /// 0.
        /// </summary>
        private static RelatedResult CreateRelatedResult(BarcodeFieldInfo fieldInfo, Relation relation, IList<ListItem> listItems)
        {
            if (listItems.Count == 0)
            {
                return new RelatedResult { Count = listItems.Count, FieldInfo = fieldInfo };
            }
            RelatedResult result = null;
            foreach (var listItem in listItems)
            {
                string value = null;
                string description = null;
                foreach (var field in listItem.Values)
                {
                    // The inner loop stops once both values are found. A row missing either field
                    // keeps null for it.
                    if (field.Field.Name == relation.RelatedPgCodeField.Name)
                    {
                        value = field.Value;
                        if (description != null)
                        {
                            break;
                        }
                    }
                    if (field.Field.Name == relation.RelatedPgDescField.Name)
                    {
                        description = field.Value;
                        if (value != null)
                        {
                            break;
                        }
                    }
                }

                if (result == null)
                {
                    result = new RelatedResult { Count = 1, Value = value, Description = description, FieldInfo = fieldInfo };
                }
                else
                {
                    // String != compares contents, so duplicate rows with equal values still count
                    // as one match.
                    if (value != result.Value || description != result.Description)
                    {
                        return new RelatedResult { Count = listItems.Count, FieldInfo = fieldInfo };
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Completion for menu-driven lookups. Exceptions, no match and several matches each call
        /// the failure callback and show a message. A regex mismatch gets its own message, and a
        /// cancelled online call shows nothing.
        /// </summary>
        private void OnDownloadRelatedListByBarcodeFinished(Exception ex, RelatedResult result)
        {
            if (ex != null)
            {
                if (_RelatedListDownloadFailedCallback != null)
                {
                    _RelatedListDownloadFailedCallback();
                }

                if (ex is RegExBarcodeException)
                {
                    MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.ERROR_BARCODE_REGEX_NO_MATCH, null, _Owner);
                }
                else if (!(ex is OnlineCallCanceledException))
                {
                    ErrorHelper.ShowError(ex, null, _Owner);
                }
                return;
            }

            if (result.Count == 0)
            {
                if (_RelatedListDownloadFailedCallback != null)
                {
                    _RelatedListDownloadFailedCallback();
                }
                MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.ERROR_RELATED_BARCODE_NOT_FOUND, null, _Owner);
            }
            else if (result.Count > 1)
            {
                if (_RelatedListDownloadFailedCallback != null)
                {
                    _RelatedListDownloadFailedCallback();
                }
                MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.ERROR_RELATED_BARCODE_MORE_FOUND, null, _Owner);
            }
            else
            {
                // Exactly one match. The callback gets the found code and description and is then
                // cleared.
                if (_FieldSelectedCallback != null)
                {
                    _FieldSelectedCallback(result.FieldInfo, result.Value, result.Description);
                    _FieldSelectedCallback = null;
                }
            }
        }

        /// <summary>
        /// Downloads each lookup candidate one after another with its own filters.
        /// RegExBarcodeException and InvalidOperationException, including the too-long errors
        /// thrown above, are logged and that candidate is skipped. Any other exception stops the
        /// loop and reaches the completion handler.
        /// </summary>
        private IList<RelatedResult> DownloadingListsForSmartScanning(
            IProgressView progressView,
            IList<KeyValuePair<BarcodeFieldInfo, IList<FilterCriteria>>> fieldInfosWithFilter,
            string barcode)
        {
            var result = new List<RelatedResult>();
            // Shared across all candidates, so the state recorded by the online-call check carries
            // over between lookups in one scan.
            var isOnlineCallChecked = false;
            foreach (var fieldInfoWithFilter in fieldInfosWithFilter)
            {
                try
                {
                    result.Add(DownloadRelatedListByBarcode(progressView, fieldInfoWithFilter.Key, barcode, fieldInfoWithFilter.Value, ref isOnlineCallChecked));
                }
                catch (RegExBarcodeException exc)
                {
                    Trace.LogError(exc.Message);
                    Trace.LogError("Barcode not matched. Skipped");
                }
                catch (InvalidOperationException exc)
                {
                    Trace.LogError(exc.Message);
                    Trace.LogError("Barcode too long for field. Skipped");
                }
            }
            return result;
        }

        /// <summary>
        /// Matches are lookups with exactly one item plus regex-matched local fields. With zero
        /// matches, it falls back to local barcode fields without a regex: none gives a not-found
        /// error, one is selected directly, and several show a menu. With one match, that match is
        /// selected directly. With more, a combined menu is shown.
        /// </summary>
        private void OnSmartScanningListDownloadingFinished(Exception ex, IList<RelatedResult> results,
            IList<BarcodeFieldInfo> localNotRegexFieldInfos,
            IList<BarcodeFieldInfo> localSmartScanningFieldInfos,
            MNRect menuRect, object owner, string barcode, Action<BarcodeFieldInfo, string, string> fieldSelectedCallback, Action relatedListDownloadFailedCallback)
        {
            if (ex != null)
            {
                if (!(ex is OnlineCallCanceledException))
                {
                    ErrorHelper.ShowError(ex, null, _Owner);
                }
                if (relatedListDownloadFailedCallback != null)
                {
                    relatedListDownloadFailedCallback();
                }
                return;
            }

            // Lookups with zero or several items are ignored here rather than reported.
            var lookupResultsWithOneItem = results.Where(r => r.Count == 1).ToList();
            if (lookupResultsWithOneItem.Count + localSmartScanningFieldInfos.Count == 0)
            {
                if (localNotRegexFieldInfos.Count == 0)
                {
                    // No match, display an error
                    MNPlatform.Inst.MessageBoxHelper.ShowError(Strings.ERROR_RELATED_BARCODE_NOT_FOUND, null, _Owner);
                    if (relatedListDownloadFailedCallback != null)
                    {
                        relatedListDownloadFailedCallback();
                    }
                    return;
                }

                if (localNotRegexFieldInfos.Count == 1)
                {
                    // No lookup/regex found, choosing the suitable barcode
                    fieldSelectedCallback(localNotRegexFieldInfos[0], barcode, barcode);
                }
                else
                {
                    // No lookup/regex found, show menu to choose the suitable barcode
                    _FieldSelectedCallback = fieldSelectedCallback;
                    // The cast chooses the overload that goes through OnMenuClicked, because a
                    // bare null would fit both the IList and the Action<string> parameter and be
                    // ambiguous. Every entry here is local, so each pick passes the barcode
                    // through unchanged.
                    ShowMenuIfNeeded(menuRect, owner, localNotRegexFieldInfos, barcode, (IList<FilterCriteria>)null);
                }
            }
            else if (lookupResultsWithOneItem.Count + localSmartScanningFieldInfos.Count == 1)
            {
                if (lookupResultsWithOneItem.Count == 1)
                {
                    // One relation found
                    var result = lookupResultsWithOneItem[0];
                    fieldSelectedCallback(result.FieldInfo, result.Value, result.Description);
                }
                else
                {
                    // One field is found
                    fieldSelectedCallback(localSmartScanningFieldInfos[0], barcode, barcode);
                }
            }
            else
            {
                // Show a menu with one or multiple fields/relations found
                _FieldSelectedCallback = fieldSelectedCallback;
                // Union keeps the regex-matched fields first, in order, followed by the lookup
                // entries. The index arithmetic below relies on that order. This handler calls the
                // passed callback directly.
                ShowMenuIfNeeded(menuRect, owner, localSmartScanningFieldInfos.Union(lookupResultsWithOneItem.Select(r => r.FieldInfo)).ToList(), barcode, menuId =>
                {
                    var idx = Convert.ToInt32(menuId);
                    if (idx < localSmartScanningFieldInfos.Count)
                    {
                        fieldSelectedCallback(localSmartScanningFieldInfos[idx], barcode, barcode);
                    }
                    else
                    {
                        // With 2 local matches and 1 lookup, id "2" gives 2 - 2 = 0, which selects
                        // the lookup result.
                        var result = lookupResultsWithOneItem[idx - localSmartScanningFieldInfos.Count];
                        fieldSelectedCallback(result.FieldInfo, result.Value, result.Description);
                    }
                });
            }
        }

        /// <summary>
        /// Runs before every menu is shown. It plays only when the per-login setting
        /// PlaySoundOnModification is true, and the setting defaults to false.
        /// </summary>
        private void PlayErrorSound()
        {
            if (SessionManager.Instance.SettingsByLogin.LoadSettingBool("PlaySoundOnModification", false))
            {
                MNPlatform.Inst.PlaySound(false);
            }
        }

        /// <summary>
        /// Clears the callbacks. Paths that check for null before calling, such as the menu-click
        /// and download-finished handlers, then deliver nothing.
        /// </summary>
        public void Destroy()
        {
            _FieldSelectedCallback = null;
            _RelatedListDownloadFailedCallback = null;
            _ShowMenuCallback = null;
        }

        /// <summary>
        /// Count 0 means no row was found, 1 means one distinct code and description, and more than
        /// 1 means ambiguous rows. FieldInfo is the candidate that produced the result.
        /// </summary>
        private class RelatedResult
        {
            public int Count { get; set; }
            public string Value { get; set; }
            public string Description { get; set; }
            public BarcodeFieldInfo FieldInfo { get; set; }
        }
    }
}
