/*
 * Extends the change log item for building new changes, adding function values, a validation flag,
 * a processed index and hierarchy data. The new ModifiedValues hides the base list, so code
 * holding a ChangeLogItem reference still reads the separate base list created by the base
 * constructor.
 */
using System.Collections.Generic;
using System.Linq;
using AldeLin.Card;
using AldeLin.Model.Configuration;

namespace AldeLin.Offline
{
    // used for changelog creation
    public class ChangeLogItemScript : ChangeLogItem, IChangeLogItem<ChangeLogModifiedValueScript>
    {
        /// <summary>
        /// Sets IsUploadNeeded to true, whereas the base item leaves it at false.
        /// </summary>
        public ChangeLogItemScript()
            : base()
        {
            ModifiedValues = new List<ChangeLogModifiedValueScript>();
            FunctionValues = new List<ChangeLogModifiedValueScript>();
            IsUploadNeeded = true;
            ErrorType = CLErrorType.NoError;
        }

        public bool ValidationNeeded { get; set; }
        public new IList<ChangeLogModifiedValueScript> ModifiedValues { get; set; }

        /// <summary>
        /// Requires the item flag and at least one value flagged for upload, so an empty value list
        /// gives false.
        /// </summary>
        public bool IsUploadNeededFull
        {
            get
            {
                if (!IsUploadNeeded)
                    return false;
                if (ModifiedValues.Any(mv => mv.IsUploadNeeded))
                    return true;
                return false;
            }
        }

        public new IList<ChangeLogModifiedValueScript> ModifiedValuesForUpload
        {
            get { return ModifiedValues.Where(mv => mv.IsUploadNeeded).ToList(); }
        }

        public ChangeLogHierarchyItem HierarchyItem { get; set; }
        public IList<ChangeLogModifiedValueScript> FunctionValues { get; set; }
        public Field FunctionField { get; set; }
        public string FunctionFieldCaption { get; set; }
        /// <summary>
        /// Creates a new UnifiedCardId from this item on each read.
        /// </summary>
        public UnifiedCardId UnifiedCardId
        {
            get { return new UnifiedCardId(this); }
        }
        public int ProcessedIndex { get; set; }
        public bool IsInitial { get; set; }

        public override string ToString()
        {
            return string.Format("{0}, = isInitial {1}", base.ToString(), IsInitial);
        }
    }
}
