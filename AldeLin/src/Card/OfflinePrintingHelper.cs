/*
 * Fills a text template with data from a card. Prepare resets the card and list caches, reads the
 * template for the card's page and field, and Parse walks it one character at a time, handing
 * markers to the caption, value, repeat and total handlers. Handlers resolve dot-separated field
 * paths starting from the root card, download related cards and lists on first use, and cache them
 * in two dictionaries keyed by path strings that embed the current row of each enclosing repeat.
 * Repeat stores a row index in a shared dictionary and re-enters Parse on the block text for each
 * row, so values inside the block read that row. OnDocumentPrepared is a separate step: it either
 * shows an error with a retry, or runs modification handling and then writes the document to a
 * temp HTML file.
 */
using AldeLin.Card.FieldValues;
using AldeLin.List;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Utils;
using AldeLin.WebService.Exceptions;
using System;
using System.Collections.Generic;
using System.Text;

namespace AldeLin.Card
{
    /// <summary>
    /// Fills a template: [a.b] writes a caption, {a.b} writes a value, #REPEAT.a# ... #END.a#
    /// repeats its block per list row, and #TOTAL.a.f# sums field f over list a. A marker that
    /// cannot be resolved is written through as literal text.
    /// </summary>
    public class OfflinePrintingHelper
    {
        private const char CAPTION_START = '[';
        /// <summary>
        /// A path cannot contain its own closing bracket, because the first closing character found
        /// after the opening one ends the path.
        /// </summary>
        private const char CAPTION_END = ']';
        private const char VALUE_START = '{';
        private const char VALUE_END = '}';
        /// <summary>
        /// The same character opens and closes control markers, and Repeat and Total take the next
        /// # after the keyword as the end of the path.
        /// </summary>
        private const char CONTROL_CHAR = '#';
        private const string REPEAT = "REPEAT";
        private const string END = "END";
        private const string TOTAL = "TOTAL";
        /// <summary>
        /// Separates path segments and also the keyword from the path, as in #END.Lines#. Cache
        /// keys use it too, so they look like Lines0.Serials.
        /// </summary>
        private const string FIELD_DELIMITER = ".";

        /// <summary>
        /// Handed to every CardHierarchyBuilder download call made while filling the template.
        /// </summary>
        private IProgressView _ProgressView;
        /// <summary>
        /// Downloaded lists keyed by path. The key carries the row of each enclosing repeat but no
        /// row for the list itself, e.g. Lines or Lines0.Serials.
        /// </summary>
        private Dictionary<string, StoredList> _StoredLists;
        /// <summary>
        /// Cards keyed by path: the empty key is the root, a key ending in a row number is that
        /// list row's full card (Lines2), and other keys hold flow or lookup cards (Customer,
        /// Lines2.Item).
        /// </summary>
        private Dictionary<string, Card> _StoredCards;
        /// <summary>
        /// Decides whether plain values are written as raw text or HTML-encoded. It is set again on
        /// each Prepare call.
        /// </summary>
        private bool _IsPrintingTemplate;

        public OfflinePrintingHelper(IProgressView progressView)
        {
            _ProgressView = progressView;
        }

        /// <summary>
        /// The root card is cached under the empty path. Nested cards and lists are cached under
        /// paths that carry the current repeat row, so a template reads each one only once.
        /// </summary>
        public string Prepare(Card card, Field field, ChangeLogHierarchyItem parentHierarchyItem, bool isPrintingTemplate)
        {
            // Both caches are rebuilt on every call, so nothing downloaded for one template
            // carries over to the next Prepare.
            _StoredCards = new Dictionary<string, Card>();
            _StoredLists = new Dictionary<string, StoredList>();
            _StoredCards[string.Empty] = card;
            _IsPrintingTemplate = isPrintingTemplate;
            // The whole template is read as UTF-8 from the path for this page and field before
            // parsing starts.
            string template = MNPlatform.Inst.SystemFileHelper.ReadFileContentInUTF8(MNPlatform.Inst.FileHelper.GetPrintingTemplatePath(card.Page, field));
            StringBuilder result = new StringBuilder();
            int index = 0;
            // Parsing starts at position 0 with no active repeats. Repeat later adds and removes
            // row indexes in this same dictionary as it recurses.
            Parse(result, ref index, new Dictionary<string, int>(), parentHierarchyItem, template);
            return result.ToString();
        }

        /// <summary>
        /// Every handler leaves index on the last character it consumed, and the shared increment
        /// below steps past it.
        /// </summary>
        private void Parse(StringBuilder result, ref int index, Dictionary<string, int> repeatIndexes, ChangeLogHierarchyItem parentHierarchyItem, string template)
        {
            while (index < template.Length)
            {
                char c = template[index];
                // A failed marker writes only its opening character, and the rest is scanned again
                // as ordinary text. Example: in [x{Name}] the caption path x{Name} fails, so [ and
                // x are copied and {Name} still resolves as a value.
                if (c == CAPTION_START)
                {
                    if (!AddValueOrCaption(template, result, ref index, CAPTION_END, repeatIndexes, true))
                    {
                        result.Append(c);
                    }
                }
                else if (c == VALUE_START)
                {
                    if (!AddValueOrCaption(template, result, ref index, VALUE_END, repeatIndexes, false))
                    {
                        result.Append(c);
                    }
                }
                else if (c == CONTROL_CHAR)
                {
                    // A three-argument IndexOf searches only REPEAT.Length characters, so this
                    // matches only when the keyword directly follows the #.
                    if (index + 1 + REPEAT.Length <= template.Length && template.IndexOf(REPEAT, index + 1, REPEAT.Length) == index + 1)
                    {
                        // On false, Repeat has written nothing yet. Output for the rows appears
                        // only on a true return.
                        if (!Repeat(template, result, ref index, repeatIndexes, parentHierarchyItem))
                        {
                            result.Append(c);
                        }
                    }
                    else if (index + 1 + TOTAL.Length <= template.Length && template.IndexOf(TOTAL, index + 1, TOTAL.Length) == index + 1)
                    {
                        // Total appends its sum only on a true return.
                        if (!Total(template, result, ref index, repeatIndexes, parentHierarchyItem))
                        {
                            result.Append(c);
                        }
                    }
                    else
                    {
                        // Any # not followed by REPEAT or TOTAL is copied as text. This includes
                        // an #END marker left behind after a failed repeat.
                        result.Append(c);
                    }
                }
                else
                {
                    result.Append(c);
                }
                index++;
            }
        }

        /// <summary>
        /// Returns false without moving index, so the caller writes the opening bracket as text and
        /// rescans from the next character.
        /// </summary>
        private bool AddValueOrCaption(string template, StringBuilder result, ref int index, char endChar, Dictionary<string, int> repeatIndexes, bool isCaption)
        {
            // A bracket that is the last character of the template cannot enclose a path.
            if (index == template.Length - 1)
            {
                return false;
            }

            // Takes the first closing character after the opening one, so in {a}{b} the first
            // value ends at the first }.
            int endIndex = template.IndexOf(endChar, index + 1);
            if (endIndex == -1)
            {
                return false;
            }

            // Example: for {Lines.Item} with { at 10 and } at 21, this takes the 10 characters
            // from 11, giving Lines.Item.
            string fieldNamesPath = template.Substring(index + 1, endIndex - index - 1);
            string[] fieldNameParts = StringHelper.Split(fieldNamesPath, FIELD_DELIMITER, false);
            if (isCaption)
            {
                if (!AddCaption(result, fieldNameParts))
                {
                    return false;
                }
            }
            else
            {
                // AddValue can return true after a walk that ended early and wrote nothing. In
                // that case the marker is simply dropped from the output.
                if (!AddValue(result, ref index, repeatIndexes, fieldNameParts))
                {
                    return false;
                }
            }
            // Parse's increment then resumes right after the closing bracket.
            index = endIndex;
            return true;
        }

        /// <summary>
        /// One part names a field on the root page. Two parts follow a flow field or lookup card
        /// from the root. Each further part follows the first relation whose page has that field
        /// name.
        /// </summary>
        private bool AddCaption(StringBuilder result, string[] fieldNameParts)
        {
            Page page = null;
            Field field = null;
            for (int i = 0; i < fieldNameParts.Length; i++)
            {
                // The first part always reads a field on the root page, even when later parts
                // replace it.
                if (i == 0)
                {
                    page = _StoredCards[string.Empty].Page;
                    field = page.GetFieldByName(fieldNameParts[0]);
                }
                else if (i == 1)
                {
                    // The second part is resolved through the root card's item rather than its
                    // page field, so the root card must have an item for the first part.
                    string relationSourceField = fieldNameParts[0];
                    string relationDestinatonField = fieldNameParts[1];
                    CardItem relationSourceCardItem = _StoredCards[string.Empty].GetCardItemByField(relationSourceField);
                    if (relationSourceCardItem == null)
                    {
                        return false;
                    }
                    // A flow field's relation leads straight to the target page. A lookup card
                    // goes one step further, through the related page's own RelatedPage.
                    if (relationSourceCardItem.IsFlowField)
                    {
                        page = relationSourceCardItem.Relation.RelatedPage;
                    }
                    else if (relationSourceCardItem.IsLookupCard)
                    {
                        page = relationSourceCardItem.Relation.RelatedPage.RelatedPage;
                    }
                    else
                    {
                        return false;
                    }
                    field = page.GetFieldByName(relationDestinatonField);
                }
                else
                {
                    string relationDestinatonField = fieldNameParts[i];
                    // From the third part on, only a flow field can be followed further.
                    if (field.Class != FieldClass.FlowField)
                    {
                        return false;
                    }
                    // Relations are tried in the dictionary's order, and the first page that has
                    // the name wins. If no page has it, field ends up null and the caption fails.
                    foreach (Relation relation in field.Relations.Values)
                    {
                        page = relation.RelatedPage;
                        field = page.GetFieldByName(relationDestinatonField);
                        if (field != null)
                        {
                            break;
                        }
                    }
                }
                if (field == null)
                {
                    return false;
                }

                // Earlier parts only navigate. The caption is the LocalizedName of the last field,
                // never a value.
                if (i == fieldNameParts.Length - 1)
                {
                    result.Append(field.LocalizedName);
                }
            }

            return true;
        }

        /// <summary>
        /// Builds cache keys by appending the active repeat row to each segment. For example, with
        /// repeatIndexes["Lines"] = 2, the path Lines.Item resolves the parent "Lines2". Only the
        /// last part writes any output.
        /// </summary>
        private bool AddValue(StringBuilder result, ref int index, Dictionary<string, int> repeatIndexes, string[] fieldNameParts)
        {
            Card parentCard;
            CardItem cardItem;
            // A single part reads the root card directly, with no cache keys involved.
            if (fieldNameParts.Length == 1)
            {
                parentCard = _StoredCards[string.Empty];
                cardItem = parentCard.GetCardItemByField(fieldNameParts[0]);
                if (cardItem == null)
                {
                    return false;
                }

                AddValue(result, parentCard, cardItem);
                return true;
            }

            string parentFieldNamePartialPath = string.Empty;
            string fieldFullNamePredecessor = string.Empty;
            string fieldFullName = string.Empty;
            // A 'break' in this loop ends the walk silently and still returns true, so a card that
            // cannot be found writes nothing.
            for (int i = 1; i < fieldNameParts.Length; i++)
            {
                // Trace for {Lines.Item.Price} with repeatIndexes["Lines"] = 2. At i = 1 the
                // parent key is the empty root key, the predecessor is Lines and fieldFullName is
                // Lines2. At i = 2 the parent key is Lines2 and the predecessor is Lines2.Item.
                parentFieldNamePartialPath = fieldFullNamePredecessor + (repeatIndexes.ContainsKey(fieldFullNamePredecessor) ? repeatIndexes[fieldFullNamePredecessor].ToString() : string.Empty);
                fieldFullNamePredecessor = parentFieldNamePartialPath + (parentFieldNamePartialPath.Length > 0 ? FIELD_DELIMITER : string.Empty) + fieldNameParts[i - 1];
                fieldFullName = fieldFullNamePredecessor + (repeatIndexes.ContainsKey(fieldFullNamePredecessor) ? repeatIndexes[fieldFullNamePredecessor].ToString() : string.Empty);

                // The dictionary indexer needs the previous pass to have stored a card under this
                // key.
                parentCard = _StoredCards[parentFieldNamePartialPath];
                cardItem = parentCard.GetCardItemByField(fieldNameParts[i - 1]);
                if (cardItem == null)
                {
                    return false;
                }

                // A list flow field is only addressable inside a #REPEAT# that has already stored
                // its list and current row.
                if (cardItem.IsFlowField && !cardItem.IsFlowFieldCard)
                {
                    if (!repeatIndexes.ContainsKey(fieldFullNamePredecessor))
                    {
                        return false;
                    }

                    if (!_StoredLists.ContainsKey(fieldFullNamePredecessor))
                    {
                        return false;
                    }

                    StoredList storedList = _StoredLists[fieldFullNamePredecessor];
                    // Picks the row that the enclosing repeat is currently on.
                    ListItem listItem = storedList.ListItems[repeatIndexes[fieldFullNamePredecessor]];
                    ListItemField listItemField = listItem.GetFieldByName(fieldNameParts[i]);
                    if (listItemField == null)
                    {
                        return false;
                    }

                    // At the last part, the row's own list value is written without loading the
                    // row card. Otherwise the full row card is loaded once and cached under the
                    // row key, e.g. Lines2, for the next part.
                    if (i == fieldNameParts.Length - 1)
                    {
                        AddValue(result, storedList.Page, listItem, listItemField);
                    }
                    else if (!_StoredCards.ContainsKey(fieldFullName))
                    {
                        _StoredCards[fieldFullName] = new CardDownloader().Load(new CardLoadParam(storedList.Page, listItem.OfflineCardId)).Current.Card;
                    }
                }
                else if (cardItem.IsFlowFieldCard || cardItem.IsLookupCard)
                {
                    Card card;
                    // Flow cards and lookup cards are downloaded once per key, and later markers
                    // with the same prefix reuse the cached card.
                    if (_StoredCards.ContainsKey(fieldFullName))
                    {
                        card = _StoredCards[fieldFullName];
                    }
                    else
                    {
                        if (cardItem.IsFlowFieldCard)
                        {
                            try
                            {
                                // A missing flow card ends the walk. The marker is still consumed
                                // and writes nothing.
                                card = CardHierarchyBuilder.DownloadFlowFieldCard(parentCard, cardItem, CardItemValueType.Modified, null, true, false, _ProgressView);
                            }
                            catch (CardNotFoundException)
                            {
                                break;
                            }
                        }
                        else
                        {
                            // An unset lookup ends the walk with success. A null value is still
                            // written once, through the root item, with no card.
                            if (!cardItem.ValueModified.HasValue)
                            {
                                if (cardItem.ValueModified.IsNull)
                                {
                                    AddValue(result, null, cardItem);
                                }
                                return true;
                            }

                            try
                            {
                                card = CardHierarchyBuilder.DownloadLookupCard(parentCard, cardItem, CardItemValueType.Modified, false, _ProgressView);
                                if (card == null)
                                {
                                    break;
                                }
                            }
                            catch (CardNotFoundException)
                            {
                                break;
                            }
                        }
                        // Only successful downloads are cached. After a break the key stays
                        // absent, and a later marker with the same prefix tries the download
                        // again.
                        _StoredCards[fieldFullName] = card;
                    }

                    // If more parts follow, this card is already cached under fieldFullName, which
                    // becomes the parent key on the next pass.
                    CardItem cardItem2 = card.GetCardItemByField(fieldNameParts[i]);
                    if (cardItem2 == null)
                    {
                        return false;
                    }

                    if (i == fieldNameParts.Length - 1)
                    {
                        AddValue(result, card, cardItem2);
                    }
                }
                else if (cardItem.IsLookup && !cardItem.Field.IsFilter)
                {
                    // Uses the same unset and null handling as the lookup-card branch above.
                    if (!cardItem.ValueModified.HasValue)
                    {
                        if (cardItem.ValueModified.IsNull)
                        {
                            AddValue(result, null, cardItem);
                        }
                        return true;
                    }

                    // The looked-up row is downloaded again for every marker. Only the card built
                    // from it for deeper paths is cached.
                    ListItem listItem = CardHierarchyBuilder.DownloadLookupListItem(parentCard, cardItem, CardItemValueType.Modified, _ProgressView);
                    if (listItem == null)
                    {
                        return false;
                    }

                    if (i == fieldNameParts.Length - 1)
                    {
                        ListItemField listItemField = listItem.GetFieldByName(fieldNameParts[i]);
                        if (listItemField == null)
                        {
                            return false;
                        }

                        AddValue(result, cardItem.Relation.RelatedPage, listItem, listItemField);
                    }
                    else
                    {
                        // For deeper paths, the full card on the relation's page is loaded and
                        // stored under fieldFullName, replacing any earlier entry.
                        Card card = new CardDownloader().Load(new CardLoadParam(cardItem.Relation.RelatedPage, listItem.OfflineCardId)).Current.Card;
                        _StoredCards[fieldFullName] = card;
                    }
                }
            }

            // Also reached when the item for the second-to-last part is none of the kinds handled
            // above. Nothing is written and the marker still counts as consumed.
            return true;
        }

        /// <summary>
        /// Image-like fields are embedded as base64 file content, trying the offline copy first and
        /// then the online one. A field with neither path writes nothing.
        /// </summary>
        private void AddValue(StringBuilder result, Card card, CardItem item)
        {
            if (item.Field.IsSignature ||
                item.Field.IsCacheableImage ||
                item.Field.IsImage)
            {
                // The offline copy is found by the card's page and offline id. The online lookup
                // is given the whole card.
                String path = SessionManager.Instance.CacheableFileDownloader.GetOfflineFilePath(card.Page, item.Field, card.OfflineCardId);
                if (path == null)
                {
                    path = SessionManager.Instance.CacheableFileDownloader.GetOnlineFilePath(card, item.Field);
                }
                if (path == null)
                {
                    return;
                }
                // The file content goes in as a single base64 string, with no markup added around
                // it here.
                result.Append(MNPlatform.Inst.SystemFileHelper.ReadFileContentInBase64(path));
            }
            else
            {
                // Printing templates take the raw visible text. Other output is HTML-encoded.
                if (_IsPrintingTemplate)
                {
                    result.Append(item.GetVisibleValue());
                }
                else
                {
                    result.Append(StringHelper.HtmlEncode(item.GetVisibleValue()));
                }
            }
        }

        /// <summary>
        /// Writes a field of a list row. The offline file is found by the list's page and the row's
        /// OfflineCardId. Only signatures and cacheable images take the file branch here, so other
        /// fields, plain images included, write their visible text.
        /// </summary>
        private void AddValue(StringBuilder result, Page page, ListItem listItem, ListItemField listItemField)
        {
            if (listItemField.Field.IsSignature ||
                listItemField.Field.IsCacheableImage)
            {
                String path = SessionManager.Instance.CacheableFileDownloader.GetOfflineFilePath(page, listItemField.Field, listItem.OfflineCardId);
                if (path == null)
                {
                    path = SessionManager.Instance.CacheableFileDownloader.GetOnlineFilePath(page, listItem, listItemField.Field);
                }
                if (path == null)
                {
                    return;
                }
                result.Append(MNPlatform.Inst.SystemFileHelper.ReadFileContentInBase64(path));
            }
            else
            {
                // Uses the same raw-versus-encoded rule as card values.
                if (_IsPrintingTemplate)
                {
                    result.Append(listItemField.GetVisibleValue(false));
                }
                else
                {
                    result.Append(StringHelper.HtmlEncode(listItemField.GetVisibleValue(false)));
                }
            }
        }

        /// <summary>
        /// For a path a.b, each segment is resolved against the row currently selected in the
        /// enclosing repeat. The block is parsed once per row of the last list, and then index
        /// moves onto the final # of the #END.a.b# marker.
        /// </summary>
        private bool Repeat(string template, StringBuilder result, ref int index, Dictionary<string, int> repeatIndexes, ChangeLogHierarchyItem parentHierarchyItem)
        {
            // Points at the character right after the keyword, which is taken as the delimiter.
            // Example: for #REPEAT.Lines# at position 0 this is 7, the closing # is found at 13,
            // and the path is the five characters from 8.
            int repeatEndIndex = index + REPEAT.Length + 1;
            int secondControlCharacterIndex = template.IndexOf(CONTROL_CHAR, repeatEndIndex);
            if (secondControlCharacterIndex == -1)
            {
                Trace.LogInfo("Repeat: No end # found");
                // On any false return, index stays on the opening #. The caller writes it, and the
                // rest of the marker, the block and the end marker are then scanned as ordinary
                // text with no row set for this list.
                return false;
            }
            string fieldNamesPath = template.Substring(repeatEndIndex + 1, secondControlCharacterIndex - repeatEndIndex - 1);
            // The end marker repeats the exact path text, so nested repeats over different paths
            // cannot close each other.
            string endBlockText = CONTROL_CHAR + END + FIELD_DELIMITER + fieldNamesPath + CONTROL_CHAR;
            string[] fieldNameParts = StringHelper.Split(fieldNamesPath, FIELD_DELIMITER, false);
            string parentFieldFullName = string.Empty;
            string parentFieldFullNamePredecessor = string.Empty;
            string fieldFullName = string.Empty;
            // Every segment is resolved, but only the last one expands the block. Earlier segments
            // only make sure their lists and row cards are cached.
            for (int i = 0; i < fieldNameParts.Length; i++)
            {
                string fieldName = fieldNameParts[i];
                // The parent key adds the row that an enclosing repeat has selected in the
                // previous segment's list.
                string parentFieldNamePartialPath = fieldFullName + (repeatIndexes.ContainsKey(fieldFullName) ? repeatIndexes[fieldFullName].ToString() : string.Empty);
                parentFieldFullName = parentFieldNamePartialPath;
                parentFieldFullNamePredecessor = fieldFullName;
                fieldFullName = parentFieldNamePartialPath + (parentFieldNamePartialPath.Length > 0 ? FIELD_DELIMITER : string.Empty) + fieldName;
                Card card;
                if (_StoredCards.ContainsKey(parentFieldFullName))
                {
                    card = _StoredCards[parentFieldFullName];
                }
                else if (repeatIndexes.ContainsKey(parentFieldFullNamePredecessor))
                {
                    // With no cached card, the parent is the current row of an enclosing repeat,
                    // loaded in full and cached under the row key. So #REPEAT.Lines.Serials#
                    // resolves only inside #REPEAT.Lines#, and fails as "No parent found" anywhere
                    // else.
                    StoredList storedList = _StoredLists[parentFieldFullNamePredecessor];
                    ListItem listItem = storedList.ListItems[repeatIndexes[parentFieldFullNamePredecessor]];
                    card = new CardDownloader().Load(new CardLoadParam(storedList.Page, listItem.OfflineCardId)).Current.Card;
                    _StoredCards[parentFieldFullName] = card;
                }
                else
                {
                    Trace.LogInfo("Repeat: No parent found");
                    return false;
                }

                CardItem cardItem = card.GetCardItemByField(fieldName);
                if (cardItem == null)
                {
                    Trace.LogInfo("Repeat: invalid field");
                    return false;
                }
                // Only a list flow field can be repeated. A flow card or any other item is
                // rejected.
                if (!cardItem.IsFlowField || cardItem.IsFlowFieldCard)
                {
                    Trace.LogInfo("Repeat: no relation");
                    return false;
                }

                // The first matching end marker after the opening one closes the block. It is
                // searched again on each segment, with the same result.
                int endBlockIndex = template.IndexOf(endBlockText, secondControlCharacterIndex + 1);
                if (endBlockIndex == -1)
                {
                    Trace.LogInfo("Repeat: No " + endBlockText + " found");
                    return false;
                }

                IList<ListItem> listItems;
                if (_StoredLists.ContainsKey(fieldFullName))
                {
                    listItems = _StoredLists[fieldFullName].ListItems;
                }
                else
                {
                    // Downloaded once per key, so a TOTAL or another REPEAT over the same path in
                    // the same context reuses these rows. The stored Page is the relation's page,
                    // which is needed later for row cards and list values.
                    listItems = CardHierarchyBuilder.DownloadFlowFieldList(card, cardItem, CardItemValueType.Modified, parentHierarchyItem, _ProgressView);
                    _StoredLists[fieldFullName] = new StoredList() { ListItems = listItems, Page = cardItem.Relation.RelatedPage };
                }

                if (i == fieldNameParts.Length - 1)
                {
                    // Example: for #REPEAT.Lines#<td>{Lines.Item}</td>#END.Lines# this takes
                    // <td>{Lines.Item}</td>, which is parsed once per row.
                    string repeatBlockText = template.Substring(secondControlCharacterIndex + 1, endBlockIndex - secondControlCharacterIndex - 1);
                    for (int j = 0; j < listItems.Count; j++)
                    {
                        // Each pass sets the row and parses the block text from position 0 into
                        // the same output. Nested markers therefore read row j, and nested repeats
                        // add their own keys.
                        repeatIndexes[fieldFullName] = j;
                        int nextIndex = 0;
                        Parse(result, ref nextIndex, repeatIndexes, parentHierarchyItem, repeatBlockText);
                    }
                    // The row index is removed after the loop so that values after the block no
                    // longer resolve to the last row.
                    repeatIndexes.Remove(fieldFullName);
                    // Example: with #END.Lines# (11 characters) starting at 40, index becomes 50,
                    // which is its last #.
                    index = endBlockIndex + endBlockText.Length - 1;
                }
            }
            return true;
        }

        /// <summary>
        /// Needs at least a list path plus one field. The summed field is looked up on the related
        /// page of the last list.
        /// </summary>
        private bool Total(string template, StringBuilder result, ref int index, Dictionary<string, int> repeatIndexes, ChangeLogHierarchyItem parentHierarchyItem)
        {

            // Same layout as the repeat marker. For #TOTAL.Lines.Amount# at position 0 this is 6,
            // the closing # is at 19, and the path Lines.Amount starts at 7.
            int totalEndIndex = index + TOTAL.Length + 1;
            int secondControlCharacterIndex = template.IndexOf(CONTROL_CHAR, totalEndIndex);
            if (secondControlCharacterIndex == -1)
            {
                Trace.LogInfo("Total: No end # found");
                return false;
            }
            string fieldNamesPath = template.Substring(totalEndIndex + 1, secondControlCharacterIndex - totalEndIndex - 1);
            string[] fieldNameParts = StringHelper.Split(fieldNamesPath, FIELD_DELIMITER, false);
            // A single part would name a list with no field to sum, so such a marker is written as
            // text.
            if (fieldNameParts.Length < 2)
            {
                return false;
            }
            string parentFieldFullName = string.Empty;
            string parentFieldFullNamePredecessor = string.Empty;
            string fieldFullName = string.Empty;
            CardItem cardItem = null;
            IList<ListItem> listItems = null;
            // Walks every part except the last, resolving parents through enclosing repeat rows
            // and caching each list as Repeat does. No row index is set here, so the sum covers
            // every row of the list.
            for (int i = 0; i < fieldNameParts.Length - 1; i++)
            {
                string fieldName = fieldNameParts[i];
                parentFieldFullName = fieldFullName + (repeatIndexes.ContainsKey(fieldFullName) ? repeatIndexes[fieldFullName].ToString() : string.Empty);
                parentFieldFullNamePredecessor = fieldFullName;
                fieldFullName = parentFieldFullName + (parentFieldFullName.Length > 0 ? FIELD_DELIMITER : string.Empty) + fieldName;
                Card card;
                if (_StoredCards.ContainsKey(parentFieldFullName))
                {
                    card = _StoredCards[parentFieldFullName];
                }
                else if (repeatIndexes.ContainsKey(parentFieldFullNamePredecessor))
                {
                    StoredList storedList = _StoredLists[parentFieldFullNamePredecessor];
                    ListItem listItem = storedList.ListItems[repeatIndexes[parentFieldFullNamePredecessor]];
                    card = new CardDownloader().Load(new CardLoadParam(storedList.Page, listItem.OfflineCardId)).Current.Card;
                    _StoredCards[parentFieldFullName] = card;
                }
                else
                {
                    Trace.LogInfo("Total: No parent found");
                    return false;
                }

                cardItem = card.GetCardItemByField(fieldName);
                if (cardItem == null)
                {
                    Trace.LogInfo("Total: invalid field");
                    return false;
                }
                if (!cardItem.IsFlowField || cardItem.IsFlowFieldCard)
                {
                    Trace.LogInfo("Total: no relation");
                    return false;
                }

                if (_StoredLists.ContainsKey(fieldFullName))
                {
                    listItems = _StoredLists[fieldFullName].ListItems;
                }
                else
                {
                    listItems = CardHierarchyBuilder.DownloadFlowFieldList(card, cardItem, CardItemValueType.Modified, parentHierarchyItem, _ProgressView);
                    _StoredLists[fieldFullName] = new StoredList() { ListItems = listItems, Page = cardItem.Relation.RelatedPage };
                }
            }

            // cardItem is the list flow field from the final pass, so the field is looked up on
            // the page its relation leads to.
            string fieldName1 = fieldNameParts[fieldNameParts.Length - 1];
            Field field = cardItem.Relation.RelatedPage.GetFieldByName(fieldName1);
            if (field == null)
            {
                return false;
            }

            // The field's declared type picks the arithmetic. Any type other than decimal or
            // integer fails the marker.
            if (field.Type == FieldType.Decimal)
            {
                // Decimals are summed as double. Example: rows holding 1.5, no value and 2.25 give
                // 3.75, which is written in DecimalFieldValue's visible form.
                double sum = 0;
                foreach (ListItem item in listItems)
                {
                    // Rows without the field or without a value are skipped.
                    ListItemField sumField = item.GetFieldByName(fieldName1);
                    double? value = sumField == null ? null : DecimalFieldValue.RealValueToDouble(sumField.Value);
                    if (value.HasValue)
                    {
                        sum += value.Value;
                    }
                }
                result.Append(new DecimalFieldValue(sum).GetVisible(false, false));
            }
            else if (field.Type == FieldType.Integer)
            {
                // Integers are summed in an int. Rows without the field or without a value are
                // skipped, as in the decimal case.
                int sum = 0;
                foreach (ListItem item in listItems)
                {
                    ListItemField sumField = item.GetFieldByName(fieldName1);
                    int? value = sumField == null ? null : IntegerFieldValue.RealValueToInteger(sumField.Value);
                    if (value.HasValue)
                    {
                        sum += value.Value;
                    }
                }
                result.Append(new IntegerFieldValue(sum).GetVisible(false, false));
            }
            else
            {
                return false;
            }

            // A total consumes text only up to the # that closes its path, because it has no end
            // marker.
            index = secondControlCharacterIndex;
            return true;
        }

        /// <summary>
        /// Pairs the downloaded rows with the page they belong to. The page is needed later to load
        /// a row's full card and to look up its file paths.
        /// </summary>
        private class StoredList
        {
            public IList<ListItem> ListItems { get; set; }

            public Page Page { get; set; }
        }

        /// <summary>
        /// Bundles a prepared document with its pending modifications, the handler that applies
        /// them, and any error raised while preparing.
        /// </summary>
        private class PrepareResult
        {
            public string Doc { get; set; }
            public ModificationResult Modifications { get; set; }
            public Action<ModificationResult, Action> HandleModifications { get; set; }
            public Exception Exception { get; set; }
        }

        /// <summary>
        /// On failure, the retry action re-runs modification handling only when modifications
        /// exist. On success, the document is written to a fixed temp file that replaces any
        /// earlier copy.
        /// </summary>
        private void OnDocumentPrepared(Exception ex, PrepareResult res)
        {
            // A direct exception takes precedence over one carried in res. Either one sends
            // control to the error display instead of the handler.
            if (ex != null || (res != null && res.Exception != null))
            {
                Exception exception = ex;
                if (exception == null)
                {
                    exception = res.Exception;
                }
                // The retry passes an empty continuation, so a retry never writes the document
                // file.
                Action retrySynchronizationAction = () =>
                {
                    if (res == null || res.Modifications == null)
                    {
                        return;
                    }
                    res.HandleModifications(res.Modifications, () =>
                    {
                        return;
                    });
                };
                ErrorHelper.ShowError(exception, retrySynchronizationAction);
                return;
            }
            // The success path needs res to be set. The file is written only when the handler
            // calls this continuation after dealing with the modifications.
            res.HandleModifications(res.Modifications, () =>
            {
                string filePath = MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetTempDirectory(), "OfflinePrinting.html");
                if (MNPlatform.Inst.SystemFileHelper.IsFileExists(filePath))
                {
                    MNPlatform.Inst.SystemFileHelper.DeleteFile(filePath);
                }
                // The document is stored as UTF-8 bytes.
                MNPlatform.Inst.SystemFileHelper.Write(filePath, System.Text.Encoding.UTF8.GetBytes(res.Doc));
            });
        }
    }
}
