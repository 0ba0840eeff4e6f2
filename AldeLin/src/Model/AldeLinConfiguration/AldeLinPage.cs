/*
 * Mutable property bag for one page's configuration: names and type, menu and line formats,
 * allowed insert, update and delete operations, the default sort key, offline key settings, flags
 * that hide list and card controls, script hooks, and workflow stage settings. Almost every flag
 * and number is nullable, so an unset value stays distinct from false or zero. It holds no logic.
 */
namespace AldeLin.Model.AldeLinConfiguration
{
    public class AldeLinPage
    {
        public string Name { get; set; }
        public string LocalizedName { get; set; }
        public string TypeName { get; set; }
        public bool? DisplayInMenu { get; set; }
        public string FirstLineFormat { get; set; }
        public string SecondLineFormat { get; set; }
        public string RelatedPageName { get; set; }
        public int? MenuPictureVersion { get; set; }
        public bool? InsertAllowed { get; set; }
        public bool? UpdateAllowed { get; set; }
        public bool? DeleteAllowed { get; set; }
        public string CategoryLocalizedName { get; set; }
        /// <summary>
        /// OrderIndex is held as a string, unlike the other numeric settings, so callers must parse
        /// it before any numeric use.
        /// </summary>
        public string OrderIndex { get; set; }
        public string DefaultDrillDown { get; set; }
        public string LastModifiedFieldName { get; set; }
        public int? TableNo { get; set; }
        public int? ObjectID { get; set; }
        /// <summary>
        /// DefaultKeyNo and DefaultKeyAscending are separate nullable values; either may be set
        /// without the other.
        /// </summary>
        public int? DefaultKeyNo { get; set; }
        public bool? DefaultKeyAscending { get; set; }
        public bool? TabletsOnlyDrillDown { get; set; }
        public bool? AutoRefreshOnOpen { get; set; }
        public string OnOpenFunctionName { get; set; }
        public string OnCloseFunctionName { get; set; }
        public int? TemplateVersion { get; set; }
        public bool? UploadInsertionOperation { get; set; }
        public bool? UploadDeletionOperation { get; set; }
        /// <summary>
        /// The offline key field name and its separator are independent strings, and nothing here
        /// checks that both are set together.
        /// </summary>
        public string TemporaryOfflineKeyFieldName { get; set; }
        public string TemporaryOfflineKeySeparator { get; set; }
        public string ShortPageName { get; set; }
        public bool? JSOnInsertDefined { get; set; }
        public bool? JSOnDeleteDefined { get; set; }
        public bool? JSOnOpenDefined { get; set; }
        public bool? JSOnCloseDefined { get; set; }
        public bool? ShowFilterPanelAuto { get; set; }
        public bool? HideCardRefresh { get; set; }
        public bool? HideCardHideFields { get; set; }
        public bool? HideCardFlowFilters { get; set; }
        public bool? HideCardNavigate { get; set; }
        public bool? HideListSort { get; set; }
        public bool? HideListRefresh { get; set; }
        public bool? HideListFilter { get; set; }
        public bool? HideListFlowFilters { get; set; }
        public bool? HideMainTitleNewPrefix { get; set; }
        public bool? HideCardTitlePrefix { get; set; }
        public bool? HideDrilldownTitlePrefix { get; set; }
        public bool? WorkflowAutoNextStage { get; set; }
        public bool? WorkflowBackNextVisible { get; set; }
        /// <summary>
        /// Stage titles and stage codes are each a single string; splitting them and matching each
        /// title to its code is left to the reader.
        /// </summary>
        public string WorkflowStageTitles { get; set; }
        public string WorkflowStageCodes { get; set; }
        public string WorkflowRestartFromStageCode { get; set; }
        /// <summary>
        /// ChunkSize is nullable, and a null value is not replaced by any default here.
        /// </summary>
        public int? ChunkSize { get; set; }
        public bool? ShowSourceFieldName { get; set; }
        public string MainMenuActionName { get; set; }
    }
}
