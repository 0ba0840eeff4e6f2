using System;
using AldeLin.Model.Configuration;

namespace AldeLin.Utils
{
	/// <summary>
	/// Builds text keys for remembered yes/no answers and stores them as integer AnswerStored
	/// values in SessionManager.Instance.SettingsByLogin.
	/// </summary>
	public static class DontAskOrRememberHelper
	{
	

		public static string MakeSettingsId(DontAskOrRememberHelper.Id prefix, Page page , Field field)
		{
			// Uses the field's name in the three-part key, e.g. DeleteCard, page "Item", field
			// "No" gives "DeleteCard_Item_No".
			return MakeSettingsId(prefix, page, field.Name);
		}

		public static string MakeSettingsId(DontAskOrRememberHelper.Id prefix, Page page, Field field, Page relatedPage)
		{
			// Example: prefix DeleteCard, page "Item", field "No", related "Vendor" gives
			// "DeleteCard_Item_No_Vendor".
			return String.Format("{0}_{1}_{2}_{3}", prefix, page.Name, field.Name, relatedPage.Name);
		}


		public static string MakeSettingsId(DontAskOrRememberHelper.Id prefix, Page page, string fieldName)
		{
			return String.Format("{0}_{1}_{2}", prefix, page.Name, fieldName);
		}

		/// <summary>
		/// Page-only key, e.g. "DeleteBlob_Item". Each composed key begins with the id's enum name,
		/// so a prefix match on that name also reaches these keys.
		/// </summary>
		public static string MakeSettingsId(DontAskOrRememberHelper.Id prefix, Page page)
		{
			return String.Format("{0}_{1}", prefix, page.Name);
		}

		public static void SaveSetting(DontAskOrRememberHelper.Id rememberId, bool isOk)
		{
			// The enum member name becomes the key, the same text that starts the keys composed by
			// MakeSettingsId.
			SaveSetting(rememberId.ToString(), isOk);
		}

		public static void SaveSetting(string rememberId, bool isOk)
		{
			// Only YES or NO is written here, so NOT_SET can come back from LoadSetting only for a
			// key that has no stored value.
			if (isOk)
				SessionManager.Instance.SettingsByLogin.SaveSetting(rememberId, (int)AnswerStored.YES);
			else
				SessionManager.Instance.SettingsByLogin.SaveSetting(rememberId, (int)AnswerStored.NO);
		}

		public static AnswerStored LoadSetting(Id rememberId)
		{
			return LoadSetting(rememberId.ToString());
		}

		public static AnswerStored LoadSetting(string rememberId)
		{
			// Settings that were never saved read as NotRemembered.
			return (AnswerStored)SessionManager.Instance.SettingsByLogin.LoadSettingInt(rememberId, (int)AnswerStored.NOT_SET);
		}

		public static void ClearPreferences()
		{
			// Clears all ids from AskEnablingBGSync onward in the enum; ClearSettingStartsWith
			// also removes the page and field variants built from each id.
			foreach (string name in StringHelper.GetEnumValues(Id.AskEnablingBGSync))
			{
				// Prefix matching reaches beyond a single id: clearing "OnlineCallOpenCard" also
				// removes "OnlineCallOpenCardByListItem" keys.
				SessionManager.Instance.SettingsByLogin.ClearSettingStartsWith(name);
			}
		}

		public static void ClearPreferences(IdPrefix prefix	)
		{
			// The enum name is the text that is matched, e.g. "OnlineCall".
			var prefixStr = prefix.ToString();
			foreach (string name in StringHelper.GetEnumValues(Id.AskEnablingBGSync))
			{
				// Only ids whose names start with the prefix are cleared, e.g. OnlineCall matches
				// every OnlineCall id.
				if (name.StartsWith(prefixStr))
					SessionManager.Instance.SettingsByLogin.ClearSettingStartsWith(name);
			}
		}

		public enum IdPrefix
		{
			/// <summary>
			/// Matched against the start of Id names, so an Id member is cleared with this prefix
			/// only if its name begins with "OnlineCall".
			/// </summary>
			OnlineCall	
		}

		/// <summary>
		/// The member names are used as setting keys, so renaming a member stops earlier saved
		/// answers for it from being found.
		/// </summary>
		public enum Id
		{
			ResizePicture,
			DeleteCard,
			DownloadAfterUpload,
			ShowSyncIfThereAreOfflineChanges,
			SyncAtOffline,
			FunctionButton, 
			DeleteBlob,
			DisplayFlowFiterRefreshWarning,
			AskEnablingBGSync,
			WarningListMaxSizeReached,

			//For prefix up there
			OnlineCallDownloadBlob,
			OnlineCallDeleteBlob,
			OnlineCallCloseCard,
			OnlineCallCreateCard,
			OnlineCallDeleteCard,
			OnlineCallOpenFFCard,
			OnlineCallOpenFFReport,
			OnlineCallOpenFFList,
			OnlineCallFunctionExecution,
			OnlineCallNavigationCreate,
			OnlineCallNavigationMove,
			OnlineCallOpenCardByListItem,
			OnlineCallOpenList,
			OnlineCallOpenFavoriteList,
			OnlineCallOpenFavoriteCard,
			OnlineCallOpenFavoriteReport,
			OnlineCallRefreshCard,
			OnlineCallCreateReport,
			OnlineCallOpenReportList,
			OnlineCallOpenReportCard,
			OnlineCallUpdateCard,
			OnlineCallOpenLookupCard,
			OnlineCallOpenLookupList,
			OnlineCallOpenFilterLookupList,
			OnlineCallOpenCard,
			OnlineCallRefreshList,
			OnlineCallDownloadRelatedListByBarcode,
		}
	}
}
