/*
 * A change log item for display, built by copying every field of a ChangeLogItem. It adds a link
 * to its parent hierarchy entry and Filled and DeferredSaveNeeded flags, and reports whether it
 * holds an error.
 */
using System.Collections.Generic;
using AldeLin.Card;
using AldeLin.Offline;
using AldeLin.Pages;

namespace AldeLin.Synchronization
{
	public class VisibleChangeLogItem : ChangeLogItem
	{
		public ChangeLogHierarchyItem ParentHierarchy { get; set; }
		/// <summary>
		/// Always false after construction; ParentHierarchy and DeferredSaveNeeded are left at
		/// their defaults.
		/// </summary>
		public bool Filled { get; set; }				
		public bool DeferredSaveNeeded { get; set; }
		
		public bool IsError
		{
			// An item counts as an error when ErrorText is non-empty; ErrorType alone does not
			// make it one.
			get { return !string.IsNullOrEmpty(ErrorText); }
		}

		public VisibleChangeLogItem(ChangeLogItem changeLogItem)
		{
			Filled = false;
			Id = changeLogItem.Id;
			PageName = changeLogItem.PageName;
			CardId = changeLogItem.CardId;
			Status = changeLogItem.Status;
			Type = changeLogItem.Type;
			ErrorText = changeLogItem.ErrorText;
			ErrorType = changeLogItem.ErrorType;
			HierarchyId = changeLogItem.HierarchyId;
			CreationTime = changeLogItem.CreationTime;
			ModifiedTime = changeLogItem.ModifiedTime;
			IsUploadNeeded = changeLogItem.IsUploadNeeded;
			CardKey = changeLogItem.CardKey;
			FirstLine = changeLogItem.FirstLine;
			SecondLine = changeLogItem.SecondLine;
			ParentCardKey = changeLogItem.ParentCardKey;
			ParentCardId = changeLogItem.ParentCardId;
			ParentPageName = changeLogItem.ParentPageName;
			GroupId = changeLogItem.GroupId;
			// Modified values go into a new list, so adding or removing entries does not affect
			// the source item's list; the value objects themselves are shared.
			ModifiedValues = new List<ChangeLogModifiedValue>(changeLogItem.ModifiedValues);
		}
	}
}
