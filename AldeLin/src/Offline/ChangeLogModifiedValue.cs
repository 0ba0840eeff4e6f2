/*
 * Records one field's change as raw and visible values before and after, with a flag for upload.
 * Uploaded values add a key. Script values add validation and a processed index.
 */
namespace AldeLin.Offline
{
    // modified value in a change log item
    public class ChangeLogModifiedValue 
    {
        public int ChangeLogItemId { get; set; }
        public string FieldName { get; set; }
        public string OriginalValue { get; set; }
        public string OriginalVisibleValue { get; set; }
        public string NewValue { get; set; }
        public string NewVisibleValue { get; set; }
        public string FieldCaption { get; set; }
        public bool IsUploadNeeded { get; set; }

    }

    //  now it is used for uploading status

    public class ChangeLogModifiedValueUploaded : ChangeLogModifiedValue
    {
        public string Key { get; set; }
    }

    // used for changelog creation
    public class ChangeLogModifiedValueScript : ChangeLogModifiedValue
    {
        /// <summary>
        /// Defaults IsUploadNeeded to true, whereas the base value starts false.
        /// </summary>
        public ChangeLogModifiedValueScript()
        {
            IsUploadNeeded = true;
        }

        public bool ValidationNeeded { get; set; }
        public int ProcessedIndex { get; set; }
    }

}
