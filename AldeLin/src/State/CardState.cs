/*
 * Serializable snapshots of an open card page: its identity, its filters, the field values the
 * user changed, and workflow progress per stage and field. CardStateModifiedItem captures a
 * CardItem's original and modified values in their real string form, so the edits can be written
 * to XML. The workflow types map their members to short XML element names such as CS, FSs and SS,
 * so saved files must use those names.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using AldeLin.Card;

namespace AldeLin.State
{
    public class CardStateModifiedItem
    {
        public string FieldName { get; set; }

        public string ValueRealOriginal { get; set; }

        public string ValueRealModified { get; set; }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create instances before it fills
        /// their properties.
        /// </summary>
        public CardStateModifiedItem()
        {
        }

        /// <summary>
        /// Reads the field name and both values from the item, so cardItem, its Field and both
        /// value objects must be non-null.
        /// </summary>
        public CardStateModifiedItem(CardItem cardItem)
        {
            FieldName = cardItem.Field.Name;
            ValueRealOriginal = cardItem.ValueOriginal.GetReal();
            ValueRealModified = cardItem.ValueModified.GetReal();
        }
    }

    public class WorkFlowState
    {
        public WorkFlowState()
        {}

        [XmlElement(ElementName = "CS")]
        public uint CurrentStage { get; set; }

        [XmlElement(ElementName = "PCC")]
        public int PreviousClickedCount { get; set; }

        [XmlElement(ElementName = "SR")]
        public int StageRestarted { get; set; } 


        /// <summary>
        /// FieldStates is not created by any constructor, so it stays null until it is assigned or
        /// read from XML.
        /// </summary>
        [XmlArrayItem(typeof(WorkFlowFieldStates),ElementName = "FS")]
        [XmlArray("FSs", IsNullable = false)]        
        public List<WorkFlowFieldStates> FieldStates { get; set; }

    }

    public class WorkFlowFieldStates
    {
        public WorkFlowFieldStates()
        {}

        [XmlElement(ElementName = "FN")]
        public string FieldName { get; set; }

        [XmlArrayItem(typeof(WorkFlowFieldStageState), ElementName = "SS")]
        [XmlArray("SSs", IsNullable = false)]
        public List<WorkFlowFieldStageState> StageStates { get; set; }
    }
    public class WorkFlowFieldStageState
    {
        [XmlElement(ElementName = "St")]
        public uint Stage { get; set; }

        [XmlElement(ElementName = "IM")]
        public bool IsMandatory { get; set; }

        [XmlElement(ElementName = "IV")]
        public bool IsValidated { get; set; }

        /// <summary>
        /// The enum comes from WorkflowWizardHelper and XmlSerializer writes it by member name
        /// under MS.
        /// </summary>
        [XmlElement(ElementName = "MS")]
        public WorkflowWizardHelper.MandatoryFieldState MandatoryState { get; set; }

        public WorkFlowFieldStageState()
        {}

        public WorkFlowFieldStageState(uint stage,bool isMandatory, bool isValidated, WorkflowWizardHelper.MandatoryFieldState mandatoryState)
        {
            Stage = stage;
            IsMandatory = isMandatory;
            MandatoryState = mandatoryState;
            IsValidated = isValidated;
        }
    }
    
    public class CardState
    {
        public string PageName { get; set; }
        public string ListPageName { get; set; }
        public int? FavoriteId { get; set; }
        public string TagName { get; set; }
        public CardControllerType Type { get; set; }
        public bool NavigationPossible { get; set; }
        public List<CardStateModifiedItem> ModifiedItems { get; set; }
        public List<StateFilter> Filters { get; set; }
        public int? OfflineCardId { get; set; }
        public ParentHierarchyItemState ParentHierarchyItem { get; set; }
        public int? FailedChangeLogItemId { get; set; }
        public bool JustCreated { get; set; }
        public int SelectedCacheableImageIndex { get; set; }

        /// <summary>
        /// Written as WFS and not created by the constructor, so it may be null.
        /// </summary>
        [XmlElement(ElementName = "WFS")]
        public WorkFlowState WorkFlowState { get; set; }
        public bool OpenedByDefaultDrillDown { get; set; }

        /// <summary>
        /// Filters and ModifiedItems start empty, while WorkFlowState and ParentHierarchyItem stay
        /// null until set.
        /// </summary>
        public CardState()
        {
            Filters = new List<StateFilter>();
            ModifiedItems = new List<CardStateModifiedItem>();
        }
    }
}
