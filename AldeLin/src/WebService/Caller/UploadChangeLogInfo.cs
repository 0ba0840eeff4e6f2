/*
 * Carries one change log entry for upload as a plain bag of settable properties with no behaviour
 * of its own. It holds the device and query that identify the source, the entry's id, time, page,
 * card id, key, type and status, and its modified values. It also holds two prompt lines, error
 * details and the fields that link it to a parent entry.
 */
using System;
using System.Collections.Generic;
using AldeLin.Card;
using AldeLin.Offline;
using AldeLin.Utils;

namespace AldeLin.WebService.Caller
{
	public class UploadChangeLogInfo
	{
		// properties to identify source and query
		public string DeviceId { get; set; }
		public string QueryId { get; set; }

		public int ChangeLogId { get; set; }
		public DateTime CreationTime { get; set; }
		public string PageName { get; set; }
		public OfflineCardId Id { get; set; }
		public string Key { get; set; }
		public CLType Type { get; set; }
		public CLStatus Status { get; set; }

		public IList<ChangeLogModifiedValue> Parameters { get; set; }

		// for prompt
		public string FirstLine { get; set; }
		public string SecondLine { get; set; }

		public CLErrorType ErrorType { get; set; }
		public string ErrorMessage { get; set; }

		// for parent
		public string ParentPageName { get; set; }
		public string ParentKey { get; set; }
		public OfflineCardId ParentId { get; set; }
		public int ParentRelationNo { get; set; }
		public string ParentFieldName { get; set; }
		public int Index { get; set; }
	}
}
