using System.Collections.Generic;

namespace AldeLin.Model.Configuration
{
    /// <summary>
    /// User key selection is used to store user's sorting on Mobile. For example if user
    /// selects keys "Description, Last Modified Time" on page Customer list then line will
    /// be inserted where PageNo = "Customer List" (Use Page.ObjectID), KeyNo=2, Ascending=true.
    /// And "Last Modified Time" where PageNo = "Customer List", KeyNo=5, Ascending=true.
    /// <para></para>
    /// Purpose of this table is to know when user has chosen to view all records in descending
    /// format so the same would be done in mobile GetCardData calls. But in offline version more
    /// functionality is stored to true and status for New and Modified keys. For example upon
    /// refresh when refresh is done we should keep "Last Modified Time" key selected and use the
    /// LastModifiedTime filter value when calling NAV web service. This is done so that modifications
    /// that happened during offline use period are refreshed to mobile client. If this would not
    /// be done only new rows based on Primary key filter would be added to table making user
    /// thinking that there is no modifications since change date which is wrong. When user presses
    /// refresh button Status value is changed to Modified. Status New means that previous refresh has
    /// not yet modified current client table and it is being done with the used sort key "Last Modified Time".
    /// If user uses primary key as a sort key, Status field's value is changed to NotModified.
    /// </summary>
    public class UserKeySelection
    {
        /// <summary>
        /// Used to hold state of type of refreshing done with "Last Modified Time" key
        /// NotModified - User has choosen Primary sorting key
        /// New - There has been no Refresh with customer offline
        /// Modified - There has been a refresh on this current period
        /// </summary>
        public enum State 
        {
            /// <summary>
            /// Order matters: NotModified is zero, so it is the default for a new instance.
            /// </summary>
            NotModified, New, Modified
        }

        public int PageNo { get; set; }
        public int KeyNo { get; set; }
        public bool Ascending { get; set; }
        public State Status { get; set; }
        /// <summary>
        /// Nullable; null when no modification time has been stored.
        /// </summary>
        public long? ModifiedTime {get;set;}
        public string CustomerNo { get; set; }
    }
}
