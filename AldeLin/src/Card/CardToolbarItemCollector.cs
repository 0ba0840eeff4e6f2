/*
 * Builds the toolbar and menu items shown for a card. Collect is the entry point. A card whose
 * sync failed gets only offline repair actions. Any other card gets, in order, workflow navigation
 * items, items built from its fields, page actions (refresh, delete or create report) and, off the
 * Portal platform, import/export, view settings and the navigation panel. CollectFieldToolbarItems
 * turns each qualifying card item into items, grouping them under their field category. It then
 * runs three passes over the list in a fixed order: collapse single-item groups, split groups that
 * mix cacheable images with other entries, and merge all cacheable-image groups into one. Item ids
 * are a prefix constant followed by the card item's index in _Card.Items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Resources.Strings;
using AldeLin.Utils;

namespace AldeLin.Card
{
    public class CardToolbarItemCollector
    {
        public const string MENU_ID_SHOW_HIDE_FIELDS = "MENU_ID_SHOW_HIDE_FIELDS";
        public const string MENU_ID_FLOW_FILTER = "MENU_ID_FLOW_FILTER";
        public const string MENU_ID_DELETE = "MENU_ID_DELETE";
        public const string MENU_ID_CREATE_REPORT = "MENU_ID_CREATE_REPORT";
        public const string MENU_ID_REFRESH = "MENU_ID_REFRESH";

        /// <summary>
        /// Create report is suppressed in Collect whenever a top-level item, or a direct child of a
        /// top-level group, starts with this prefix.
        /// </summary>
        public const string MENU_ID_PREFIX_FUNCTION = "MENU_ID_FUNCTION_";
        public const string MENU_ID_PREFIX_DISPLAY_IN_MENU = "MENU_ID_PREFIX_DISPLAY_IN_MENU_";

        /// <summary>
        /// This string is a leading part of both the SAVE and VIEW download ids, so a StartsWith
        /// test with it matches either one.
        /// </summary>
        public const string MENU_ID_PREFIX_BLOB_DOWNLOAD_PREFIX = "MENU_ID_PREFIX_BLOB_DOWNLOAD_";
        public const string MENU_ID_PREFIX_BLOB_DOWNLOAD_SAVE = "MENU_ID_PREFIX_BLOB_DOWNLOAD_SAVE";
        public const string MENU_ID_PREFIX_BLOB_DOWNLOAD_VIEW = "MENU_ID_PREFIX_BLOB_DOWNLOAD_VIEW";
        public const string MENU_ID_PREFIX_BLOB_UPLOAD_GALLERY = "MENU_ID_PREFIX_BLOB_UPLOAD_GALLERY";
        public const string MENU_ID_PREFIX_BLOB_UPLOAD_CAMERA = "MENU_ID_PREFIX_BLOB_UPLOAD_CAMERA";
        public const string MENU_ID_PREFIX_BLOB_DELETE = "MENU_ID_PREFIX_BLOB_DELETE";

        public const string MENU_ID_PREFIX_SIGNATURE_DOWNLOAD = "MENU_ID_PREFIX_SIGNATURE_DOWNLOAD";
        public const string MENU_ID_PREFIX_SIGNATURE_UPLOAD = "MENU_ID_PREFIX_SIGNATURE_UPLOAD";
        public const string MENU_ID_PREFIX_SIGNATURE_DELETE = "MENU_ID_PREFIX_SIGNATURE_DELETE";

        public const string MENU_ID_IMPORT = "MENU_ID_IMPORT";
        public const string MENU_ID_EXPORT = "MENU_ID_EXPORT";


        public const string MENU_ID_OFFLINE_REPAIR_RESTART = "MENU_ID_OFFLINE_REPAIR_RESTART";
        public const string MENU_ID_OFFLINE_REPAIR_REVERT = "MENU_ID_OFFLINE_REPAIR_REVERT";
        public const string MENU_ID_OFFLINE_REPAIR_UPLOAD = "MENU_ID_OFFLINE_REPAIR_UPLOAD";
        public const string MENU_ID_OFFLINE_REPAIR_CANCEL = "MENU_ID_OFFLINE_REPAIR_CANCEL";

        public const string MENU_ID_NAVIGATION_PANEL = "MENU_ID_NAVIGATION_PANEL";

        public const string MENU_ID_PREFIX_HTML_PRINTING = "MENU_ID_PREFIX_HTML_PRINTING";

        public const string MENU_ID_WORKFLOW_PREV = "MENU_ID_WORKFLOW_PREV";
        public const string MENU_ID_WORKFLOW_NEXT = "MENU_ID_WORKFLOW_NEXT";
        public const string MENU_ID_WORKFLOW_FINISH = "MENU_ID_WORKFLOW_FINISH";

        public const string MENU_ID_PREFIX_ZPL_PRINTING = "MENU_ID_PREFIX_ZPL_PRINTING";

        /// <summary>
        /// All three collaborators are set once in the constructor and read by every collecting
        /// method. _Card and _FieldsControl are used without null checks; _WorkflowWizardHelper is
        /// null-checked before each use.
        /// </summary>
        Card _Card;
        FieldsControl _FieldsControl;
        WorkflowWizardHelper _WorkflowWizardHelper;

        public CardToolbarItemCollector(Card card, FieldsControl fieldsControl, WorkflowWizardHelper workflowWizardHelper)
            : base()
        {
            _Card = card;
            _FieldsControl = fieldsControl;
            _WorkflowWizardHelper = workflowWizardHelper;
        }

        /// <summary>
        /// Returns a fresh list on each call, with top-level order fixed by the sequence of steps
        /// below. failedChangeLogItem is read only for SyncFailed when offline admin upload is
        /// enabled, and hiddenfieldNames may be null.
        /// </summary>
        public IList<MNMenuItem> Collect(CardControllerType type, bool navigationPossible, string[] hiddenfieldNames, ChangeLogItem failedChangeLogItem)
        {
            var aldeLinPlatform = MNPlatform.Inst.PlatformType == MNPlatformType.Portal;
            var list = new List<MNMenuItem>();

            #region Offline - chain of menu items

            // A parent of a failed sync gets no items at all, not even workflow navigation.
            if (type == CardControllerType.SyncFailedParent)
            {
                return list;
            }
            // Sync-failed cards get only restart, revert, optional admin upload and cancel, in
            // that order. The early return skips every field and page item.
            if (type == CardControllerType.SyncFailed)
            {
                list.Add(new MNMenuItem(MENU_ID_OFFLINE_REPAIR_RESTART, Strings.MENU_OFFLINE_REPAIR_RESTART,
                    ResourceHelper.CreateImageId("start_sync")));
                list.Add(new MNMenuItem(MENU_ID_OFFLINE_REPAIR_REVERT, Strings.MENU_OFFLINE_REPAIR_REVERT,
                    ResourceHelper.CreateImageId("revert_all")));
                // Upload for an admin is offered only while the failed change has not already been
                // uploaded.
                if (SessionManager.Instance.GeneralSetting.OfflineAdminEnabled && !failedChangeLogItem.IsUploaded)
                {
                    list.Add(new MNMenuItem(MENU_ID_OFFLINE_REPAIR_UPLOAD, Strings.MENU_OFFLINE_UPLOAD_FOR_ADMIN,
                        ResourceHelper.CreateImageId("start_sync_svr")));
                }
                list.Add(new MNMenuItem(MENU_ID_OFFLINE_REPAIR_CANCEL, Strings.MENU_OFFLINE_REPAIR_CANCEL,
                    ResourceHelper.CreateImageId("close")));
                return list;
            }

            #endregion

            // Back, Next and Finish are each added only when the helper reports them visible.
            // Their order here becomes their order at the head of the toolbar.
            if (_WorkflowWizardHelper != null)
            {
                if (_WorkflowWizardHelper.IsBackVisible)
                    list.Add(new MNMenuItem(MENU_ID_WORKFLOW_PREV, Strings.BACK_BUTTON_TEXT, ResourceHelper.CreateImageId("wf_back")));
            }
            if (_WorkflowWizardHelper != null)
            {
                if (_WorkflowWizardHelper.IsNextVisible)
                    list.Add(new MNMenuItem(MENU_ID_WORKFLOW_NEXT, Strings.NEXT_BUTTON_TEXT, ResourceHelper.CreateImageId("wf_next")));
            }
            if (_WorkflowWizardHelper != null)
            {
                if (_WorkflowWizardHelper.IsFinishVisible)
                    list.Add(new MNMenuItem(MENU_ID_WORKFLOW_FINISH, Strings.WORKFLOW_FINISH, ResourceHelper.CreateImageId("selected")));
            }

            // Field items follow the workflow items. The flag returned is true when a function
            // field (not a flow field) was hidden by FieldsControl or by the user.
            var addedGroupItemsThatCanBeDisplayedOnOwnInMenu = CollectFieldToolbarItems(list, hiddenfieldNames);

            if (type == CardControllerType.Normal)
            {
                if (!_Card.Page.HideCardRefresh) { list.Add(new MNMenuItem(MENU_ID_REFRESH, Strings.MENU_REFRESH, ResourceHelper.CreateImageId("refresh"))); }
                if (_Card.Page.DeleteAllowed) { list.Add(new MNMenuItem(MENU_ID_DELETE, Strings.MENU_DELETE_CARD, ResourceHelper.CreateImageId("delete"))); }
            } else if (type == CardControllerType.Report)
            {
                // For a report, the create-report item appears only when no function field was
                // hidden and no function item is present. Example: a visible function field at
                // index 2 yields "MENU_ID_FUNCTION_2", which blocks it.
                if (!addedGroupItemsThatCanBeDisplayedOnOwnInMenu)
                {
                    if (!list.Any(item => item.Id.StartsWith(MENU_ID_PREFIX_FUNCTION)
                        || (item is MNMenuItemGroup && ((MNMenuItemGroup)item).Items.Any(sub => sub.Id.StartsWith(MENU_ID_PREFIX_FUNCTION)))))
                    {
                        list.Add(new MNMenuItem(MENU_ID_CREATE_REPORT, Strings.MENU_CREATE_REPORT, ResourceHelper.CreateImageId("ea_pdf")));
                    }
                }
            }

            if (!aldeLinPlatform)
            {
                var canImport = MNPlatform.Inst.ContactImportExportHelper.IsImportPossible(_Card);
                var canExport = MNPlatform.Inst.ContactImportExportHelper.IsExportPossible(_Card);

                // Because canExport is a bool, this branch runs only when both import and export
                // are possible, and puts both under one group. Otherwise each possible action is
                // added alone with the same icon.
                if (canImport && (canExport != false))
                {
                    var groupItem = new MNMenuItemGroup(Strings.MENU_IMPORT_EXPORT, ResourceHelper.CreateImageId("export_import"));
                    groupItem.Items.Add(new MNMenuItem(MENU_ID_IMPORT, Strings.MENU_IMPORT));
                    groupItem.Items.Add(new MNMenuItem(MENU_ID_EXPORT, Strings.MENU_EXPORT));
                    list.Add(groupItem);
                }
                else
                {
                    if (canImport)
                    {
                        list.Add(new MNMenuItem(MENU_ID_IMPORT, Strings.MENU_IMPORT, ResourceHelper.CreateImageId("export_import")));
                    }
                    if (canExport)
                    {
                        list.Add(new MNMenuItem(MENU_ID_EXPORT, Strings.MENU_EXPORT, ResourceHelper.CreateImageId("export_import")));
                    }
                }

                // Flow filter needs a flow filter field on the page and the page not hiding it.
                // Show/hide fields needs only that the page does not hide it.
                MNMenuItem menuItemFlowFilter = _Card.Page.HasFlowFilterField && !_Card.Page.HideCardFlowFilters ? new MNMenuItem(MENU_ID_FLOW_FILTER, Strings.FLOW_FILTER, ResourceHelper.CreateImageId("sort")) : null;
                MNMenuItem menuItemShowHideFields = !_Card.Page.HideCardHideFields ? new MNMenuItem(MENU_ID_SHOW_HIDE_FIELDS, Strings.MENU_SHOWHIDE, ResourceHelper.CreateImageId("show_hide_fields")) : null;

                // When both view settings exist they share one group, with show/hide listed first.
                // A single one is added directly.
                if (menuItemFlowFilter != null && menuItemShowHideFields != null)
                {
                    var groupItem = new MNMenuItemGroup(Strings.VIEW_SETTINGS, ResourceHelper.CreateImageId("sort"));
                    groupItem.Items.Add(menuItemShowHideFields);
                    groupItem.Items.Add(menuItemFlowFilter);
                    list.Add(groupItem);
                }
                else if (menuItemFlowFilter != null) { list.Add(menuItemFlowFilter); }
                else if (menuItemShowHideFields != null) { list.Add(menuItemShowHideFields); }

                // The navigation panel entry needs both the page to allow it and the caller to
                // report navigation as possible.
                if (!_Card.Page.HideCardNavigate)
                {
                    if (navigationPossible)
                    {
                        list.Add(new MNMenuItem(MENU_ID_NAVIGATION_PANEL, Strings.MENU_NAVIGATION_PANEL, ResourceHelper.CreateImageId("nav_panel")));
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Create menu items for field for (including image and blob fields)
        /// </summary>
        /// <param name="menuItems">menu items to add the field items to</param>
        /// <param name="hiddenfieldNames">names of fields hidden by the user</param>
        /// <returns>whether any function toolbar item was hidden</returns>
        public bool CollectFieldToolbarItems(List<MNMenuItem> menuItems, string[] hiddenfieldNames = null)
        {
            // Once set, cacheableImageFieldHidden stays true for the rest of the loop. Every later
            // cacheable image field is then skipped too, while earlier ones keep their items.
            var cacheableImageFieldHidden = false;
            var addedGroupItemsThatCanBeDisplayedOnOwnInMenu = false;
            for (int i = 0; i < _Card.Items.Count; i++)
            {
                CardItem item = _Card.Items[i];
                var newMenuItems = this.GetFieldMenuItem(item, i, ref addedGroupItemsThatCanBeDisplayedOnOwnInMenu, ref cacheableImageFieldHidden, hiddenfieldNames);
                // Null results and empty lists both mean the item contributes nothing. The blob
                // and signature builders return an empty list when no action applies.
                if (newMenuItems != null && newMenuItems.Count() != 0)
                {
                    this.AddMenuItem(menuItems, item.Field, newMenuItems);
                }
            }
            // The passes depend on this order. Collapsing first lifts a blob field's own group out
            // of a category that holds only it. The split and merge passes can then see that
            // group's direct field items at top level.
            this.RemoveGroupsWithOneItem(menuItems);
            this.SeparateCacheableImageGroups(menuItems);
            this.MergeCacheableImageMenuItems(menuItems);
            return addedGroupItemsThatCanBeDisplayedOnOwnInMenu;
        }

        /// <summary>
        /// Checks run from cheapest to most specific: visibility, menu eligibility, workflow
        /// visibility, FieldsControl hiding, user hiding, then platform limits. The first failing
        /// check returns null. Signature and blob fields go to their own builders and come back as
        /// one group.
        /// </summary>
        private IList<MNMenuItem> GetFieldMenuItem(CardItem item, int index, ref bool isAnyFunctionToolbarItemHidden, ref bool cacheableImageFieldHidden, string[] hiddenfieldNames)
        {
            var field = item.Field;

            if (!field.IsVisible) { return null; }
            if (!field.IsCacheableImage && !field.IsDisplayInMenu) { return null; }

            if (this._WorkflowWizardHelper != null)
            {
                if (!_WorkflowWizardHelper.IsFieldVisible(field))
                {
                    return null;
                }
            }

            // A field hidden through FieldsControl does not set cacheableImageFieldHidden. Only
            // the user's hidden list does that.
            if (_FieldsControl.Is(item.Field.Name, FCItemType.Hidden))
            {
                if (field.IsFunction && !item.IsFlowField)
                {
                    isAnyFunctionToolbarItemHidden = true;
                }
                return null;
            }

            if (hiddenfieldNames != null && hiddenfieldNames.Any(x => x == item.Field.Name))
            {
                if (field.IsCacheableImage)
                {
                    cacheableImageFieldHidden = true;
                }
                if (field.IsFunction && !item.IsFlowField)
                {
                    isAnyFunctionToolbarItemHidden = true;
                }
                return null;
            }

            if (field.IsCacheableImage)
            {
                if (cacheableImageFieldHidden)
                {
                    return null;
                }
            }
            // Cacheable file fields produce no item at all on platforms that cannot browse custom
            // files.
            if (field.IsFile && field.IsCacheableFile && !MNPlatform.Inst.PlatformBehavior.CanBrowseCustomFiles)
            {
                return null;
            }

            // On Portal, signature fields skip this builder and fall through to the blob check and
            // the branches after it.
            if (MNPlatform.Inst.PlatformType != MNPlatformType.Portal && field.IsSignature) { return this.GetSignatureToolbarItems(field, index, true); }
            if (field.IsBlob) { return this.GetBlobToolbarItems(field, index, true); }

            string imageName;
            string id;
            // Template fields are print actions, keyed by index under their own prefix. For
            // example, an HTML template at index 4 gets "MENU_ID_PREFIX_HTML_PRINTING4".
            if (field.MobileType == MobileType.HTMLTemplate)
            {
                imageName = ResourceHelper.CreateImageId("offline_printing");
                id = string.Format("{0}{1}",  MENU_ID_PREFIX_HTML_PRINTING, index);
            }
            else if (field.MobileType == MobileType.ZplTemplate)
            {
                imageName = ResourceHelper.CreateImageId("offline_printing");
                id = String.Format("{0}{1}", MENU_ID_PREFIX_ZPL_PRINTING, index);
            }
            else
            {
                // Function fields and fields with a JavaScript press handler get an icon chosen
                // from their type, with the field's own picture as a fallback. Only function
                // fields use the function prefix; the rest use the display-in-menu prefix.
                if ((field.IsFunction || field.JSOnPressedDefined) && !item.IsFlowField)
                {
                    if (field.IsPDF) { imageName = ResourceHelper.CreateImageId("ea_pdf"); }
                    else if (field.IsExcel) { imageName = ResourceHelper.CreateImageId("ea_excel"); }
                    else if (field.IsImage || field.IsCacheableImage) { imageName = ResourceHelper.CreateImageId("ea_gallery"); }
                    else if (field.IsSignature) { imageName = ResourceHelper.CreateImageId("signature"); }
                    else if (field.HasPicture()) { imageName = MNPlatform.Inst.FileHelper.GetFieldImagePath(_Card.Page, field); }
                    else { imageName = ResourceHelper.CreateImageId("function_call"); }

                    id = string.Format("{0}{1}", field.IsFunction ? MENU_ID_PREFIX_FUNCTION : MENU_ID_PREFIX_DISPLAY_IN_MENU, index);
                }
                else
                {
                    // A non-flow field that is neither a function nor has a press handler gets no
                    // item, even though it is marked for the menu.
                    if (!item.IsFlowField) { return null; }

                    imageName = GetExtraActionImageName(item);
                    id = string.Format("{0}{1}", MENU_ID_PREFIX_DISPLAY_IN_MENU, index);
                }
            }
            // The caption comes from GetMenuCaption. RemoveGroupsWithOneItem relies on this when
            // it compares a child's title with that caption.
            return new List<MNMenuItem>(new MNMenuItem[] { new MNFieldMenuItem(id, this.GetMenuCaption(field), imageName, field, false) });
        }

        /// <summary>
        /// Items of a categorised field go into the category group, which is created on first use.
        /// The first new item's icon is used only when the group is created; later fields in the
        /// same category do not change it.
        /// </summary>
        private void AddMenuItem(List<MNMenuItem> menuItems, Field field, IList<MNMenuItem> newMenuItems)
        {
            string groupItemImageNameOrPath = newMenuItems.First().ImageNameOrPath;

            if (!string.IsNullOrEmpty(field.CategoryLocalizedName))
            {
                MNMenuItemGroup groupItem = this.GetAndAddGroupToolbarItem(menuItems, field.CategoryLocalizedName, groupItemImageNameOrPath);
                groupItem.Items.AddRange(newMenuItems);
            }
            else
            {
                menuItems.AddRange(newMenuItems);
            }
        }

        /// <summary>
        /// If we added only one item in a group, merge it with the group item to avoid useless nesting
        /// Pagination Actions and other field item type groups are exceptions, this item is left alone because it has blob field related caption actions  
        /// </summary>
        private void RemoveGroupsWithOneItem(List<MNMenuItem> menuItems)
        {
            // The loop walks backwards so that replacing an entry in place does not disturb the
            // indexes still to be visited. Only top-level groups are examined.
            for (int i = menuItems.Count - 1; i >= 0; i--)
            {
                if (menuItems[i] is MNMenuItemGroup)
                {
                    MNMenuItemGroup groupItem = (MNMenuItemGroup)menuItems[i];
                    if (groupItem.Items.Count == 1)
                    {
                        MNMenuItem menuItem = groupItem.Items[0];

                        // A child whose title differs from its field's caption is a blob or
                        // signature action such as "View". Its group is kept, so the field's name
                        // stays visible as the group title.
                        if (menuItem is MNFieldMenuItem && this.GetMenuCaption(((MNFieldMenuItem)menuItem).Field) != menuItem.Title)
                        { 
                            continue; 
                        }

                        // The lifted item inherits the group's icon only when it has none of its
                        // own.
                        if (string.IsNullOrEmpty(menuItem.ImageNameOrPath))
                        {
                            menuItem.ImageNameOrPath = groupItem.ImageNameOrPath;
                        }

                        menuItems.RemoveAt(i);
                        menuItems.Insert(i, menuItem);
                    }
                }
            }
        }

        /// <summary>
        /// Image and file field type and group items will be separated in group item if both are present
        /// </summary>
        private void SeparateCacheableImageGroups(List<MNMenuItem> menuItems)
        {
            // The loop runs backwards so that the group inserted at i + 1 is not visited again.
            for (int i = menuItems.Count - 1; i >= 0; i--)
            {
                if (menuItems[i] is MNMenuItemGroup)
                {
                    MNMenuItemGroup groupItem = (MNMenuItemGroup)menuItems[i];
                    var imageMenuItems = new List<MNMenuItem>();
                    var otherMenuItems = new List<MNMenuItem>();
                    foreach (var menuItem in groupItem.Items)
                    {
                        var fieldMenuItem = menuItem as MNFieldMenuItem;
                        // A child counts as image content when it is a cacheable image field item,
                        // or a subgroup whose first child is one.
                        if (fieldMenuItem != null && fieldMenuItem.Field.IsCacheableImage)
                        {
                            imageMenuItems.Add(menuItem);
                            continue;
                        }
                        var groupMenuItem = menuItem as MNMenuItemGroup;
                        if (groupMenuItem != null)
                        {
                            var firstInGroup = groupMenuItem.Items[0] as MNFieldMenuItem;
                            if (firstInGroup != null && firstInGroup.Field.IsCacheableImage)
                            {
                                imageMenuItems.Add(menuItem);
                                continue;
                            }
                        }
                        otherMenuItems.Add(menuItem);
                    }
                    if (imageMenuItems.Count() != 0 && otherMenuItems.Count() != 0)
                    {
                        // Whichever kind does not lead the group moves out. Example: [ImageGroupA,
                        // Function1, ImageGroupB] starts with an image entry, so Function1 moves
                        // to a new group and A and B stay.
                        var separateFromGroupMenuItems = groupItem.Items.First() == imageMenuItems.First() ? otherMenuItems : imageMenuItems;
                        foreach (var menuItemToRemove in separateFromGroupMenuItems)
                        {
                            groupItem.Items.Remove(menuItemToRemove);
                        }
                        // The new group keeps the original title and icon. A fresh Guid is
                        // appended to the Id so the two groups have different Ids.
                        var newGroupItem = new MNMenuItemGroup(groupItem.Id + Guid.NewGuid(), groupItem.Title, groupItem.ImageNameOrPath);
                        newGroupItem.Items.AddRange(separateFromGroupMenuItems);
                        menuItems.Insert(i + 1, newGroupItem);
                    }
                }
            }
        }

        /// <summary>
        /// Picks the signature icon according to whether the card holds a signature blob for the
        /// field.
        /// </summary>
        public static string GetSignatureImageId(Card card, Field field)
        {
            var hasBlob = HasBlob(card, field, false);
            return GetSignatureImageId(hasBlob);
        }
        public static string GetSignatureImageId(bool hasBlob)
        {
            return ResourceHelper.CreateImageId(hasBlob ? "signature" : "signature_no_sig");
        }
        /// <summary>
        /// View is offered only when a blob is present for viewing. Upload needs the field to be
        /// editable, and delete needs both a blob and editability. With withGroup the items are
        /// wrapped in one group titled with the field caption; with no items the result is an empty
        /// list.
        /// </summary>
        public IList<MNMenuItem> GetSignatureToolbarItems(Field field, int index, bool withGroup)
        {
            var hasBlob = HasBlob(this._Card, field, false);
            var hasBlobThumbnail = HasBlob(this._Card, field, true);
            var imageNameOrPath = GetSignatureImageId(hasBlob);
            var editable = this.IsFieldEditable(field);

            var menuItems = new List<MNMenuItem>();
            if (hasBlobThumbnail)
            {
                // View
                var view = Strings.MENU_VIEW;
                menuItems.Add(new MNFieldMenuItem(string.Format("{0}{1}", MENU_ID_PREFIX_SIGNATURE_DOWNLOAD, index), view, field, true));
            }
            if (editable)
            {
                menuItems.Add(new MNFieldMenuItem(string.Format("{0}{1}", MENU_ID_PREFIX_SIGNATURE_UPLOAD, index), Strings.MENU_BLOB_UPLOAD, field, true));
            }
            if (hasBlob)
            {
                if (editable)
                {
                    menuItems.Add(new MNFieldMenuItem(string.Format("{0}{1}", MENU_ID_PREFIX_SIGNATURE_DELETE, index), Strings.MENU_BLOB_DELETE, field, false));
                }
            }
            if (menuItems.Count == 0) return new List<MNMenuItem>();
            if (withGroup)
            {
                var groupItem = new MNMenuItemGroup(this.GetMenuCaption(field), imageNameOrPath);
                groupItem.Items.AddRange(menuItems);
                return new List<MNMenuItem>(new MNMenuItem[] { groupItem });
            }
            return menuItems;
        }

        /// <summary>
        /// A field is editable only when the page allows updates, the field itself is editable, and
        /// FieldsControl does not mark it read-only.
        /// </summary>
        private bool IsFieldEditable(Field field)
        {
            return _Card.Page.UpdateAllowed && field.IsEditable && !_FieldsControl.Is(field.Name, FCItemType.ReadOnly);
        }

        public static string GetBlobImageId(Card card, Field field)
        {
            var hasBlob = HasBlob(card, field, false);
            return GetBlobImageId(hasBlob, field);
        }
        /// <summary>
        /// PDF is checked before Excel, then file, and anything else gets the gallery icon. Each
        /// type has a separate icon for the no-blob state.
        /// </summary>
        public static string GetBlobImageId(bool hasBlob, Field field)
        {
            string imageNameOrPath = string.Empty;
            if (field.IsPDF || field.IsCacheablePDF)
            {
                imageNameOrPath = hasBlob ? "ea_pdf" : "ea_pdf_no_file";

            }
            else if (field.IsExcel || field.IsCacheableExcel)
            {
                imageNameOrPath = hasBlob ? "ea_excel" : "ea_excel_no_file";
            }
            else if (field.IsFile || field.IsCacheableFile)
            {
                imageNameOrPath = hasBlob ? "ea_file" : "ea_file_no_file";
            }
            else
            {
                imageNameOrPath = hasBlob ? "ea_gallery" : "ea_gallery_no_pic";
            }

            return ResourceHelper.CreateImageId(imageNameOrPath);
        }
        /// <summary>
        /// Builds a blob field's actions in a fixed order: view or save, gallery upload, camera
        /// upload, delete. Each id is the action prefix plus index; for example, a view item for
        /// index 2 is "MENU_ID_PREFIX_BLOB_DOWNLOAD_VIEW2". Grouping and the empty result work as
        /// in GetSignatureToolbarItems.
        /// </summary>
        public IList<MNMenuItem> GetBlobToolbarItems(Field field, int index, bool withGroup)
        {
            var hasBlob = HasBlob(this._Card, field, false);
            var hasBlobThumbnail = HasBlob(this._Card, field, true);
            var imageNameOrPath = GetBlobImageId(hasBlob, field);
            var editable = this.IsFieldEditable(field);

            var menuItems = new List<MNMenuItem>();
            if (hasBlobThumbnail)
            {
                var captions = new List<string>();
                var menuIds = new List<string>();
                var canBrowseCustomFile = MNPlatform.Inst.PlatformBehavior.CanBrowseCustomFiles;
                var canSaveBlob = true;
                var addViewForMobileButton = false;
                // A view item is added for cacheable blobs that are neither cacheable files nor
                // cacheable images, and for non-cacheable blobs that are not files.
                if (field.IsCacheableBlob)
                {
                    if (field.IsCacheableFile || field.IsCacheableImage)
                    {
                        canSaveBlob = true;
                    }
                    else
                    {
                        canSaveBlob = true;
                        addViewForMobileButton = true;
                    }
                }
                else
                {
                    canSaveBlob = true;
                    addViewForMobileButton = !field.IsFile;
                }

                if (addViewForMobileButton)
                {
                    captions.Add(Strings.MENU_VIEW);
                    menuIds.Add(MENU_ID_PREFIX_BLOB_DOWNLOAD_VIEW);
                }

                // When custom files can be browsed, Portal gets a view item if none was added
                // above, and other platforms get save.
                if (canSaveBlob && canBrowseCustomFile)
                {
                    if (MNPlatform.Inst.PlatformType == MNPlatformType.Portal)
                    {
                        if (!addViewForMobileButton)
                        {

                            captions.Add(Strings.MENU_VIEW);
                            menuIds.Add(MENU_ID_PREFIX_BLOB_DOWNLOAD_VIEW);
                        }
                    }
                    else
                    {
                        captions.Add(Strings.MENU_SAVE);
                        menuIds.Add(MENU_ID_PREFIX_BLOB_DOWNLOAD_SAVE);
                    }
                }					

                // captions and menuIds are filled in step, so index i of one matches index i of
                // the other.
                for (int i = 0; i < menuIds.Count; i++)
                {
                    menuItems.Add(new MNFieldMenuItem(string.Format("{0}{1}", menuIds[i], index), captions[i], imageNameOrPath, field, true));
                }
            }
            MNMenuItem importFileForMobileMenuItem = null;
            if (editable && MNPlatform.Inst.PlatformBehavior.CanBrowseCustomFiles)
            {
                importFileForMobileMenuItem = new MNFieldMenuItem(string.Format("{0}{1}", MENU_ID_PREFIX_BLOB_UPLOAD_GALLERY, index), Strings.MENU_BLOB_UPLOAD, imageNameOrPath, field, true);
                menuItems.Add(importFileForMobileMenuItem);
            }
            MNMenuItem exportFileForMobileMenuItem = null;
            if (editable)
            {
                // Camera upload is offered only for image fields, and only when the platform can
                // take pictures.
                if (field.IsImage || field.IsCacheableImage)
                {
                    if (MNPlatform.Inst.PictureImportHandler.CanTakePicture)
                    {
                        exportFileForMobileMenuItem = new MNFieldMenuItem(String.Format("{0}{1}", MENU_ID_PREFIX_BLOB_UPLOAD_CAMERA, index), Strings.MENU_BLOB_UPLOAD_CAMERA, imageNameOrPath, field, true);
                        menuItems.Add(exportFileForMobileMenuItem);
                    }
                }
            }
            if (hasBlob)
            {
                if (editable)
                {
                    menuItems.Add(new MNFieldMenuItem(string.Format("{0}{1}", MENU_ID_PREFIX_BLOB_DELETE, index), Strings.MENU_BLOB_DELETE, imageNameOrPath, field, false));
                }
            }
            if (menuItems.Count == 0) return new List<MNMenuItem>();
            if (withGroup)
            {
                var groupItem = new MNMenuItemGroup(this.GetMenuCaption(field), imageNameOrPath);
                groupItem.Items.AddRange(menuItems);
                return new List<MNMenuItem>(new MNMenuItem[] { groupItem });
            }
            return menuItems;
        }
        /// <summary>
        /// The blob is assumed present when the page has no blob size field. Otherwise the size
        /// text must be non-empty and not "0": "2048" gives true, while "" or "0" give false. For a
        /// view check on an offline page outside auto online/offline mode, a downloaded offline
        /// copy is also required.
        /// </summary>
        public static bool HasBlob(Card card, Field field, bool forView)
        {
            var field2 = card.Page.GetBlobSizeField(field);
            string blobSizeFieldValue = null;
            if (field2 != null)
            {
                var item2 = card.GetCardItemByField(field2);
                blobSizeFieldValue = item2.ValueModified.GetReal();
            }
            var hasBlob = blobSizeFieldValue == null || (blobSizeFieldValue.Length > 0 && blobSizeFieldValue != "0");
            if (card.Page.IsOffline && !ConnectionStateManager.Inst.IsAutoOnlineOfflineMode)
            {
                if (forView)
                {
                    return hasBlob && SessionManager.Instance.CacheableFileDownloader.HasOfflineBlob(card, field);
                }
            }
            return hasBlob;
        }

        /// <summary>
        /// Does nothing unless at least two top-level groups have a direct cacheable image item.
        /// Then the first such group becomes the main group, and its children are rebuilt from all
        /// of them. Cacheable image actions are bucketed by action prefix, and every other child is
        /// carried over unchanged. The other groups are removed from the list.
        /// </summary>
        private void MergeCacheableImageMenuItems(IList<MNMenuItem> menuItems)
        {
            var cacheableImageGroups = new List<MNMenuItemGroup>();
            foreach (MNMenuItem menuItem in menuItems)
            {
                if (menuItem is MNMenuItemGroup)
                {
                    foreach (MNMenuItem subMenuItem in ((MNMenuItemGroup)menuItem).Items)
                    {
                        if ((subMenuItem is MNFieldMenuItem) && ((MNFieldMenuItem)subMenuItem).Field.IsCacheableImage)
                        {
                            cacheableImageGroups.Add((MNMenuItemGroup)menuItem);
                            break;
                        }
                    }
                }
            }
            if (cacheableImageGroups.Count < 2)
            {
                return;
            }
            MNMenuItemGroup mainGroupItem = null;
            var newMainGroupItems = new List<MNMenuItem>();
            var mainHasBlob = false;
            foreach (MNMenuItemGroup groupItem in cacheableImageGroups)
            {
                if (mainGroupItem == null)
                {
                    mainGroupItem = groupItem;
                }
                foreach (MNMenuItem subMenuItem in groupItem.Items)
                {
                    if (!(subMenuItem is MNFieldMenuItem))
                    {
                        newMainGroupItems.Add(subMenuItem);
                        continue;
                    }
                    var subFieldMenuItem = (MNFieldMenuItem)subMenuItem;
                    if (subFieldMenuItem.Field.IsCacheableImage)
                    {
                        if (subFieldMenuItem.Id.StartsWith(MENU_ID_PREFIX_BLOB_UPLOAD_GALLERY))
                        {
                            this.AddCacheableImageMenuItem(newMainGroupItems, subFieldMenuItem, MENU_ID_PREFIX_BLOB_UPLOAD_GALLERY, true);
                        }
                        else if (subFieldMenuItem.Id.StartsWith(MENU_ID_PREFIX_BLOB_UPLOAD_CAMERA))
                        {
                            this.AddCacheableImageMenuItem(newMainGroupItems, subFieldMenuItem, MENU_ID_PREFIX_BLOB_UPLOAD_CAMERA, true);
                        }
                        else if (subFieldMenuItem.Id.StartsWith(MENU_ID_PREFIX_BLOB_DOWNLOAD_SAVE))
                        {
                            // Save, delete and view exist only when a blob is present. Any of them
                            // marks the merged group with the gallery icon instead of the
                            // no-picture icon.
                            mainHasBlob = true;
                            this.AddCacheableImageMenuItem(newMainGroupItems, subFieldMenuItem, MENU_ID_PREFIX_BLOB_DOWNLOAD_SAVE, false);
                        }
                        else if (subFieldMenuItem.Id.StartsWith(MENU_ID_PREFIX_BLOB_DELETE))
                        {
                            mainHasBlob = true;
                            this.AddCacheableImageMenuItem(newMainGroupItems, subFieldMenuItem, MENU_ID_PREFIX_BLOB_DELETE, false);
                        }
                        else if (subFieldMenuItem.Id.StartsWith(MENU_ID_PREFIX_BLOB_DOWNLOAD_VIEW))
                        {
                            mainHasBlob = true;
                            this.AddCacheableImageMenuItem(newMainGroupItems, subFieldMenuItem, MENU_ID_PREFIX_BLOB_DOWNLOAD_VIEW, false);
                        }
                    }
                    else
                    {
                        newMainGroupItems.Add(subMenuItem);
                    }
                }
            }
            // Buckets are moved to the front in the order view, save, gallery upload, camera,
            // delete. Carried-over items follow them.
            var newCacheableMainGroupItemIndex = 0;
            MoveCacheableMainGroupItem(newMainGroupItems, ref newCacheableMainGroupItemIndex, MENU_ID_PREFIX_BLOB_DOWNLOAD_VIEW);
            MoveCacheableMainGroupItem(newMainGroupItems, ref newCacheableMainGroupItemIndex, MENU_ID_PREFIX_BLOB_DOWNLOAD_SAVE);
            MoveCacheableMainGroupItem(newMainGroupItems, ref newCacheableMainGroupItemIndex, MENU_ID_PREFIX_BLOB_UPLOAD_GALLERY);
            MoveCacheableMainGroupItem(newMainGroupItems, ref newCacheableMainGroupItemIndex, MENU_ID_PREFIX_BLOB_UPLOAD_CAMERA);
            MoveCacheableMainGroupItem(newMainGroupItems, ref newCacheableMainGroupItemIndex, MENU_ID_PREFIX_BLOB_DELETE);
            mainGroupItem.ImageNameOrPath = ResourceHelper.CreateImageId(mainHasBlob ? "ea_gallery" : "ea_gallery_no_pic");
            mainGroupItem.Items.Clear();
            mainGroupItem.Items.AddRange(newMainGroupItems);
            foreach (MNMenuItemGroup groupItem in cacheableImageGroups.GetRange(1, cacheableImageGroups.Count - 1))
            {
                menuItems.Remove(groupItem);
            }
        }

        /// <summary>
        /// Buckets that are missing are skipped without advancing the index. Example: with only
        /// gallery and delete present, gallery moves to 0 and delete to 1.
        /// </summary>
        private static void MoveCacheableMainGroupItem(List<MNMenuItem> newMainGroupItems, ref int newCacheableMainGroupItemIndex, string typeId)
        {
            var groupItem = newMainGroupItems.FirstOrDefault(gi => gi.Id == typeId) as MNMenuItemGroup;
            if (groupItem == null)
            {
                return;
            }
            newMainGroupItems.Remove(groupItem);
            newMainGroupItems.Insert(newCacheableMainGroupItemIndex, groupItem);
            newCacheableMainGroupItemIndex++;
        }

        /// <summary>
        /// Each bucket is a group whose Id is the action prefix, titled with the first action's
        /// caption (such as the upload caption) and with no icon. Inside it, every entry is
        /// captioned with its field's caption.
        /// </summary>
        private void AddCacheableImageMenuItem(List<MNMenuItem> newMainGroupItems, MNFieldMenuItem menuItem, string typeId, bool displayHasBlob)
        {
            MNMenuItemGroup menuGroup = null;
            foreach (MNMenuItemGroup menuItemGroup in newMainGroupItems)
            {
                if (menuItemGroup.Id == typeId)
                {
                    menuGroup = menuItemGroup;
                    break;
                }
            }
            if (menuGroup == null)
            {
                menuGroup = new MNMenuItemGroup(typeId, menuItem.Title, (string)null);
                newMainGroupItems.Add(menuGroup);
            }
            var menuItemCaption = this.GetMenuCaption(menuItem.Field);
            if (displayHasBlob)
            {
                var hasBlob = HasBlob(this._Card, menuItem.Field, false);
                // Upload entries show whether the field already holds a blob. For example, a field
                // captioned "Photo" becomes "Photo (#)" when it has a blob and "Photo (-)" when it
                // has none.
                menuItemCaption = string.Format("{0} ({1})", this.GetMenuCaption(menuItem.Field), displayHasBlob && hasBlob ? "#" : "-");
            }
            menuGroup.Items.Add(new MNFieldMenuItem(menuItem.Id,menuItemCaption, menuItem.Field));
        }

        /// <summary>
        /// Looks up a top-level item whose Id equals the category title. A new group is appended
        /// only when none is found.
        /// </summary>
        private MNMenuItemGroup GetAndAddGroupToolbarItem(List<MNMenuItem> menuItems, string title, string imageNameOrPath)
        {
            var groupItem = menuItems.FirstOrDefault(g => g.Id == title);
            if (groupItem == null)
            {
                groupItem = new MNMenuItemGroup(title, imageNameOrPath);
                menuItems.Add(groupItem);
            }
            return (MNMenuItemGroup)groupItem;
        }

        /// <summary>
        /// The checks run in this order: image, signature, PDF, then flow field. GetFieldMenuItem
        /// calls this only for flow fields, so there any other field type gets its related page's
        /// image.
        /// </summary>
        private static string GetExtraActionImageName(CardItem item)
        {
            var f = item.Field;
            if (f.IsImage)
            {
                return ResourceHelper.CreateImageId("ea_gallery");
            }
            if (f.IsSignature)
            {
                return ResourceHelper.CreateImageId("signature");
            }
            if (f.IsPDF)
            {
                return ResourceHelper.CreateImageId("ea_pdf");
            }
            if (item.IsFlowField)
            {
                return MNPlatform.Inst.FileHelper.GetPageImagePath(item.Relation.RelatedPage);
            }
            if (f.IsFunction)
            {
                return ResourceHelper.CreateImageId("function_call");
            }
            if (item.Relation != null)
            {
                return MNPlatform.Inst.FileHelper.GetPageImagePath(item.Relation.RelatedPage);
            }
            return null;
        }

        /// <summary>
        /// Applies only the visibility and menu eligibility checks from GetFieldMenuItem. It skips
        /// the workflow, hidden, platform and type checks there, so it can list fields that produce
        /// no item.
        /// </summary>
        public static List<Field> GetToolbarFields(Page page)
        {
            var fields = page.Fields
                .Where(f => { return f.IsVisible && (f.IsCacheableImage || f.IsDisplayInMenu); });
            return fields.ToList();
        }

        /// <summary>
        /// A caption set through FieldsControl overrides the field's localized name. Only a null
        /// value falls back; an empty caption is returned as it is.
        /// </summary>
        private string GetMenuCaption(Field field)
        {
            var caption = this._FieldsControl.GetValue(field.Name, FCItemType.Caption);
            if (caption == null)
            {
                return field.LocalizedName;
            }
            return caption;
        }
    }
}
