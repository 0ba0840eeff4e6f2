/*
 * Saved modal dialog states, where only the lookup list dialog carries data.
 */
using System.Xml.Serialization;

namespace AldeLin.State
{
    /// <summary>
    /// XmlInclude lets XmlSerializer handle these subclasses through the base type, so any new
    /// subclass must be listed here.
    /// </summary>
    [XmlInclude(typeof(SortDialogState))]
    [XmlInclude(typeof(FilterDialogState))]
    [XmlInclude(typeof(LookupListDialogState))]
    public class ModalDialogState
    {
        
    }

    public class FilterDialogState : ModalDialogState
    {
        
    }

    public class LookupListDialogState : ModalDialogState
    {
        public ListState ListState { get; set; }

        public string FieldName { get; set; }

        public int RelationNo { get; set; }
    }

    public class SortDialogState : ModalDialogState
    {
        
    }
}
