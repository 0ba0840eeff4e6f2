/*
 * Holds one recorded offline change to a card: the page, card and parent it targets, the kind of
 * change, its sync status and error, and the field-level values it changed. The status properties
 * sort the CLStatus values into groups, and most groups pair a local status with its "Server"
 * counterpart. Update copies the outcome of another item onto this one, and
 * ModifiedValuesForUpload keeps only the values flagged for upload.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AldeLin.Offline
{
    // change log item
    public class ChangeLogItem : IChangeLogItem<ChangeLogModifiedValue>
    {
        /// <summary>
        /// Starts with an empty value list and NoError, so callers can add values without a null
        /// check.
        /// </summary>
        public ChangeLogItem()
        {
            ModifiedValues = new List<ChangeLogModifiedValue>();
            ErrorType = CLErrorType.NoError;
        }
        public int Id { get; set; }
        public DateTime CreationTime { get; set; }

        public string PageName { get; set; }
        public Card.OfflineCardId CardId { get; set; }
        public string CardKey { get; set; }
        public string ParentCardKey { get; set; }
        public Card.OfflineCardId ParentCardId { get; set; }
        public string ParentPageName { get; set; }

        public CLStatus Status { get; set; }
        public CLType Type { get; set; }
        public string ErrorText { get; set; }
        public CLErrorType ErrorType { get; set; }

        //  maintains the order of change log items for the same card and upload changes of parent card
        public int HierarchyId { get; set; }
        public bool IsUploadNeeded { get; set; }
        public IList<ChangeLogModifiedValue> ModifiedValues { get; set; }
        /// <summary>
        /// Builds a new list on every read, so adding to or removing from the result leaves
        /// ModifiedValues unchanged.
        /// </summary>
        public IList<ChangeLogModifiedValue> ModifiedValuesForUpload
        {
            get { return ModifiedValues.Where(mv => mv.IsUploadNeeded).ToList(); }
        }
        
        public ulong ModifiedTime { get; set; }
        public string FirstLine { get; set; }
        public string SecondLine { get; set; }

        /// <summary>
        /// All Change Log items from the same GroupId, will be uploaded using one JavaScript
        /// </summary>
        public Guid? GroupId { get; set; }

        /// <summary>
        /// Counts both local and Server forms, so an already uploaded item with
        /// NotSynchronizedServer, SynchErrorServer or SynchWarningServer also qualifies.
        /// </summary>
        public bool IsForRevert
        {
            get { return IsStatusNotSynchronized || IsStatusError || IsStatusWarning; }
        }

        /// <summary>
        /// True for any of the five Server statuses, whatever their outcome.
        /// </summary>
        public bool IsUploaded
        {
            get { return Status == CLStatus.NotSynchronizedServer || Status == CLStatus.SynchronizedServer || Status == CLStatus.SynchErrorServer || Status == CLStatus.SynchWarningServer || Status == CLStatus.SynchDismissedServer; }
        }

        /// <summary>
        /// Only the three local statuses qualify; their Server forms are excluded.
        /// </summary>
        public bool IsForUpload
        {
            get { return Status == CLStatus.NotSynchronized || Status == CLStatus.SynchError || Status == CLStatus.SynchWarning; }
        }

        /// <summary>
        /// Uploaded items whose outcome is still open; SynchronizedServer and SynchDismissedServer
        /// are excluded.
        /// </summary>
        public bool IsUploadedAndNotReady
        {
            get { return Status == CLStatus.NotSynchronizedServer || Status == CLStatus.SynchErrorServer || Status == CLStatus.SynchWarningServer; }
        }

        public bool IsStatusNotSynchronized
        {
            get { return Status == CLStatus.NotSynchronized || Status == CLStatus.NotSynchronizedServer; }
        }

        public bool IsStatusSynchronized
        {
            get { return Status == CLStatus.Synchronized || Status == CLStatus.SynchronizedServer; }
        }

        public bool IsStatusDismissed
        {
            get { return Status == CLStatus.SynchDismissed || Status == CLStatus.SynchDismissedServer; }
        }

        public bool IsStatusError
        {
            get { return Status == CLStatus.SynchError || Status == CLStatus.SynchErrorServer; }
        }

        public bool IsStatusWarning
        {
            get { return Status == CLStatus.SynchWarning || Status == CLStatus.SynchWarningServer; }
        }

        /// <summary>
        /// True only for these six types; any other CLType gives false.
        /// </summary>
        public bool IsAggregatable
        {
            get
            {
                return Type == CLType.Update
                    || Type == CLType.FunctionCall
                    || Type == CLType.BlobUpload
                    || Type == CLType.BlobDeletion
                    || Type == CLType.OnOpen
                    || Type == CLType.OnClose;
            }
        }

        /// <summary>
        /// Copies only the status, error text, error type and modified time; the id, targets and
        /// modified values stay as they were.
        /// </summary>
        public void Update(ChangeLogItem changeLogItem)
        {
            Status = changeLogItem.Status;
            ErrorText = changeLogItem.ErrorText;
            ErrorType = changeLogItem.ErrorType;
            ModifiedTime = changeLogItem.ModifiedTime;
        }

        /// <summary>
        /// A null GroupId or PageName prints as an empty string through string.Format.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Id = {0}, page = {1}, cardId = {2}, type = {3}, status = {4}, isUploadNeeded = {5}, groupId = {6}",
                                 Id, PageName, CardId.Value, Type, Status, IsUploadNeeded, GroupId);
        }
    }
}
