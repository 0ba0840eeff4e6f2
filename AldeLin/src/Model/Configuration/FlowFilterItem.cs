namespace AldeLin.Model.Configuration
{
    /// <summary>
    /// A flow filter value the user chose for a field of a page, with the stored value and the
    /// shown value kept apart.
    /// </summary>
    public class FlowFilterItem
    {
        /// <summary>
        /// Gets or sets the page name
        /// </summary>
        /// <value>The page name</value>
        public string PageName { get; set; }

        /// <summary>
        /// Gets or sets the field name
        /// </summary>
        /// <value>The field name</value>
        public string FieldName { get; set; }

        /// <summary>
        /// Gets or sets the real value
        /// </summary>
        /// <value>The real value</value>
        public string RealValue { get; set; }

        /// <summary>
        /// Gets or sets the displayed value
        /// </summary>
        /// <value>The visible value</value>
        public string VisibleValue { get; set; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="FlowFilterItem"/> is modified, thus the value is not saved yet.
        /// </summary>
        /// <value><c>true</c> if modified; otherwise, <c>false</c>.</value>
        public bool Modified { get; private set; }

        private long? _ModifiedTime;
        /// <summary>
        /// Gets or sets the modified time ticks.
        /// </summary>
        /// <value>The modified time..</value>
        public long? ModifiedTime
        {
            get { return _ModifiedTime; }
            // Setting a time marks the item as modified; setting null clears the flag. Modified
            // cannot be set any other way.
            set
            {
                Modified = value.HasValue;
                _ModifiedTime = value;
            }
        }
    }
}
