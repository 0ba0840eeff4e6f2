using AldeLin.Card;
using AldeLin.Database;
using AldeLin.List;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Resources.Strings;
using AldeLin.Synchronization;
using AldeLin.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace AldeLin
{
	/// <summary>
	/// Downloader and Cache manager for all cacheable files (images/PDFs/Excels), including:
	///     1. Online files: refreched picture when load card and cached to image directory
	///     2. Local files: imported by Sync/Page as offline pictures, and 
	///     signature pictures imported manually by user.
	/// </summary>
	public class CacheableFileDownloader
	{
		/// <summary>
		/// One planned change for a card field: OldInfo is the cached entry to replace or drop,
		/// NewInfo the entry to download; either may be null.
		/// </summary>
		private class FileDownloadInfo
		{
			public string Key { get; set; }
			public Field Field { get; set; }
			public OnlineFileXml OldInfo { get; set; }
			public OnlineFileXml NewInfo { get; set; }
		}

		#region CacheableFiles.xml
		/// <summary>
		/// Index of the cached files, serialized with the root element "CardPicturesRoot".
		/// Online files are listed under "Online", offline files under "Offline", each entry as "CP".
		/// </summary>
		[XmlRoot("CardPicturesRoot", IsNullable = false)]
		public class CacheableFilesXml
		{
			public bool PageNameUsedInOnlineId { get; set; }

			[XmlArray("Online", IsNullable = false)]
			[XmlArrayItem(typeof(OnlineFileXml), ElementName = "CP")]
			public List<OnlineFileXml> OnlinePictures { get; set; }

			[XmlArray("Offline", IsNullable = false)]
			[XmlArrayItem(typeof(OfflineFileXml), ElementName = "CP")]
			public List<OfflineFileXml> OfflinePictures { get; set; }

			public void WriteTo(System.IO.Stream stream)
			{
				var serializer = new XmlSerializer(typeof(CacheableFilesXml));
				serializer.Serialize(stream, this);
			}

			public static CacheableFilesXml ReadFrom(System.IO.Stream stream)
			{
				var serializer = new XmlSerializer(typeof(CacheableFilesXml));
				return ((CacheableFilesXml)(serializer.Deserialize(stream)));
			}
		}

		/// <summary>
		/// Properties of a online downloaded file (field is cacheable, and Size greater than zero).
		/// </summary>
		public class OnlineFileXml
		{
			public string Id { get; set; }
			public String Name { get; set; }

			/// <summary>
			/// In AldeLin v1.3, we can upload/download any file type, including String picture file name, we must use
			/// original file name, because the file extension means the picture type, so keep the origianl file name.
			/// The file itself is always renamed to GUID format, so there would be no file name conflict.
			/// </summary>
			public String OriName { get; set; }
			public String Size { get; set; }
		}

		/// <summary>
		/// Properties of a offline downloaded file (name may be null).
		/// </summary>
		public class OfflineFileXml
		{
			public string Id { get; set; }
			public String Name { get; set; }

			/// <summary>
			/// In AldeLin v1.3, we can upload/download any file type, including String picture file name, we must use
			/// original file name, because the file extension means the picture type, so keep the origianl file name.
			/// The file itself is always renamed to GUID format, so there would be no file name conflict.
			/// </summary>
			public String OriName { get; set; }
			public int ChangeLogId { get; set; }
		}

		private Dictionary<string, OnlineFileXml> _OnlineFiles;
		private Dictionary<string, OfflineFileXml> _OfflineFiles;
		#endregion

		/// <summary>
		/// A lock to gurantee the operations from main thread and sync/load thread are atomic.
		/// </summary>
		public static object Lock = new object();

		private const string CARD_IMAGE_DIR = "CardImages";
		private const string INDEX_FILE_NAME = "Index.xml";
		/// <summary>
		/// Joins the key values in online file ids; the unusual sequence makes it unlikely to
		/// appear inside a key value itself.
		/// </summary>
		private const string KEY_SEPARATOR = "#@^%8$*";
		private const int MAX_LOAD_ITEM_NUMBER = 100;

		private readonly OfflineFileHelper _OfflineFileHelper = new OfflineFileHelper();

		public CacheableFileDownloader()
		{
			LoadIndexFile();
		}

		#region offline image methods
		/// <summary>
		/// Add a offline file (offline/)
		/// </summary>
		/// <param name="changeLogId"></param>
		/// <param name="page"></param>
		/// <param name="field"></param>
		/// <param name="cardId"></param>
		/// <param name="filePath"></param>
		/// <param name="fileName"></param>
		public void AddOfflineFile(int changeLogId, Page page, Field field, OfflineCardId cardId, string filePath, string fileName)
		{
			lock (Lock)
			{
				string offlineFileId = CreateOfflineFileId(page, field, cardId);
				var fileInfo = GetOfflineFileInfo(offlineFileId);

				if (fileInfo != null)
				{
					// A Name is set only once the file is in the cache directory; new offline
					// entries keep Name null because the file stays at the change-log path.
					if (fileInfo.Name != null)
						DeleteFile(fileInfo);
					_OfflineFiles.Remove(offlineFileId);
				}

				fileInfo = new OfflineFileXml();

				fileInfo.ChangeLogId = changeLogId;
				fileInfo.Id = offlineFileId;
				// With no original name given, the file name of the source path is kept, since its
				// extension identifies the file type.
				fileInfo.OriName = (fileName == null) ? MNPlatform.Inst.SystemFileHelper.GetFileName(filePath) : fileName;

				_OfflineFiles[offlineFileId] = fileInfo;

				SaveIndexFile();
			}
		}
		#endregion

		#region common methods
		public void MoveOfflineFileToOnline(Card.Card card, Field field, int changeLogId)
		{
			lock (Lock)
			{
				var offlineFileInfo = GetOfflineFileInfo(card.Page, field, card.OfflineCardId);

				if (offlineFileInfo == null)
				{
					return;
				}
					
				var newName = offlineFileInfo.Name;
				var tempPath = _OfflineFileHelper.GetFilePath(changeLogId);

				// An offline entry without a cached name gets a new GUID, with the temp file's
				// extension added only when it has one.
				if (newName == null)
				{
					newName = CreateRandomFileNameWithoutExt();
					if (tempPath != null)
					{
						var ext = MNPlatform.Inst.SystemFileHelper.GetFileExtension(tempPath);
						if (!string.IsNullOrEmpty(ext))
							newName = newName + "." + ext;
					}
				}

				var newPath = CreateFilePath(newName);

				// The file is copied into the cache and the change-log copy is deleted only after
				// both index entries are updated, so a failed copy leaves the offline entry
				// intact.
				MNPlatform.Inst.SystemFileHelper.CopyFile(tempPath, newPath);

				// The online id is built from the card keys, which exist once the card is saved,
				// so later online lookups find this copy.
				var fileId = CreateOnlineFileId(card.Page, card.GetKeys(), field);
				var fileInfo = new OnlineFileXml();
				var oldId = CreateOfflineFileId(card.Page, field, card.OfflineCardId);

				fileInfo.Name = newName;
				fileInfo.OriName = offlineFileInfo.OriName;
				fileInfo.Id = fileId;
				var size = MNPlatform.Inst.SystemFileHelper.GetFileSize(newPath);
				// The local file size is stored as a string to match the server size strings used
				// in comparisons.
				fileInfo.Size = string.Empty + size;

				_OnlineFiles[fileId] = fileInfo;

				_OfflineFiles.Remove(oldId);

				MNPlatform.Inst.SystemFileHelper.DeleteFile(tempPath);

				SaveIndexFile();
			}
		}
		#endregion

		#region download methods
		/// <summary>
		/// Download img.
		/// </summary>
		/// <param name="progressView"></param>
		/// <param name="page"></param>
		/// <param name="listItems"></param>
		public void DownloadImageFiles(IProgressView progressView, Page page, IList<ListItem> listItems)
		{
			var cacheableFields = page.GetCacheableImageFields().Where(f => f.IsVisible).ToList();

			if (cacheableFields.Count == 0)
				return;

            progressView.ProgressMessage = Strings.DOWNLOADING_CACHEABLE_IMAGES;
			var allFilesToDownload = new List<FileDownloadInfo>();

			foreach (var listItem in listItems)
			{
				foreach (var field in cacheableFields)
				{
					var realSizeField = listItem.GetFieldByName(page.GetBlobSizeField(field).Name);
					var newSize = realSizeField.Value;
					OnlineFileXml oldInfo, newInfo;
					GetDownloadingInfo(page, field, listItem.Key, listItem.GetKeys(), false, listItem.OfflineCardId, newSize, out oldInfo, out newInfo);

					if (oldInfo != null || newInfo != null)
					{
						allFilesToDownload.Add(
							new FileDownloadInfo
							{
								Field = field,
								Key = listItem.Key,
								OldInfo = oldInfo,
								NewInfo = newInfo
							});
					}
				}
			}

			DownloadFilesWithoutDeletion(
				progressView,
				false,
				new Dictionary<Page, List<FileDownloadInfo>> { { page, allFilesToDownload } },
				null);
		}

		private void GetDownloadingInfo(Page page, Field field, string key, IList<string> keys, bool isInDelayedCreationPhase, OfflineCardId cardId,
			string newSize, out OnlineFileXml fileInfoToDelete, out OnlineFileXml newFileInfo)
		{
			fileInfoToDelete = null;
			newFileInfo = null;

			// A null or empty size means nothing can be compared, so no entry is produced and any
			// cached copy is left as it is.
			if (String.IsNullOrEmpty(newSize))
				return;

			var fileId = CreateOnlineFileId(page, keys, field);
			var oldFileInfo = GetOnlineFileInfo(fileId);

			// A size of "0" marks a file deleted on the server; only the old entry is returned so
			// it can be removed, and nothing new is downloaded.
			if (newSize == "0")
			{
				//The new file has been deleted on server, and try to remove the local copy
				if (oldFileInfo == null)
					return;
				fileInfoToDelete = oldFileInfo; // Want to remove the file 
				return;
			}

			if (oldFileInfo != null)
			{
				// the local copy still exists, and the size doesn't change, nothing to do.
				if (newSize == oldFileInfo.Size)
					return;
				fileInfoToDelete = oldFileInfo; // Want to remove the file 
			}

			//download a new copy
			var name = CreateRandomFileNameWithoutExt();

			newFileInfo = new OnlineFileXml();
			newFileInfo.Id = fileId;
			newFileInfo.Size = newSize;
			newFileInfo.Name = name;
		}
		/// <summary>
		/// Synchronous download a file, the file to be downloaded is defined by
		/// key, field and page.
		/// </summary>
		/// <param name="page"></param>
		/// <param name="key"></param>
		/// <param name="field"></param>
		/// <param name="pathWithoutExt"></param>
		/// <returns></returns>
		private static string DownloadFile(Page page, string key, Field field, string pathWithoutExt, BackgroundSyncCancellation cancellation, out string name)
		{
			string path2, tmpExt;
			{
				// The blob is first written to a temp file with a fresh GUID name, then moved into
				// the cache, so a failed download never leaves a partial file under a cached name.
				string tempPath = System.IO.Path.Combine(MNPlatform.Inst.FileHelper.GetTempDirectory(), Guid.NewGuid().ToString());
				if (cancellation == null)
					name = new Card.FunctionExecuter().ExecuteBlob(page.Name, field, key, FunctionExecuter.BlobFunctionMode.EXP, null, null, tempPath).FileName;
				else
					name = cancellation.CallSoap(() => new Card.FunctionExecuter().ExecuteBlob(page.Name, field, key, FunctionExecuter.BlobFunctionMode.EXP, null, null, tempPath)).FileName;
				// An extension is taken from the server file name when one is returned, or always
				// for generic cacheable files; otherwise it falls back to the field type: jpg for
				// images, pdf for PDFs, xls for anything else.
				if (field.IsCacheableFile || !String.IsNullOrEmpty(name))
                    path2 = pathWithoutExt + "." + MNPlatform.Inst.SystemFileHelper.GetFileExtension(name);
                else
                {
                    if (field.IsCacheableImage)
                        tmpExt = "jpg";
                    else if (field.IsCacheablePDF)
                        tmpExt = "pdf";
                    else
                        tmpExt = "xls";
                    path2 = pathWithoutExt + "." + tmpExt;
                }

				MNPlatform.Inst.SystemFileHelper.MoveFile(tempPath, path2);
			}

			return path2;
		}

		/// <summary>
		/// Download offline blobs from server to local.
		/// </summary>
		/// <param name="progressView"></param>
		/// <param name="pages"></param>
		/// <param name="cancellation"></param>
		/// <param name="dbManager"></param>
		/// <returns></returns>
		public void DownloadOfflineFiles(IProgressView progressView, IList<Page> pages, BackgroundSyncCancellation cancellation, IDatabaseManager dbManager)
		{
			bool messageSet = false;

			var allFilesToDownload = new Dictionary<Page, List<FileDownloadInfo>>();

			foreach (var page in pages)
			{
				if (!page.IsOffline)
					continue;

				var cacheableFields = page.GetCacheableBlobFields();

				if (cacheableFields.Count == 0)
					continue;

				if (!messageSet)
				{
					progressView.ProgressMessage = Strings.DOWNLOADING_CACHEABLE_FILES;
					messageSet = true;
				}

				// Offline cards are read in batches of MAX_LOAD_ITEM_NUMBER starting at id 1; a
				// batch smaller than the limit ends the loop, and the next batch starts after the
				// last id seen.
				var cardId = new OfflineCardId(1);
				while (true)
				{
					var data = dbManager.GetData(page, cardId, MAX_LOAD_ITEM_NUMBER);
					// Checked after each batch so a cancelled background sync stops before the
					// next batch is collected.
					cancellation.Check();

					if (!allFilesToDownload.ContainsKey(page))
						allFilesToDownload[page] = new List<FileDownloadInfo>();
					allFilesToDownload[page].AddRange(CollectFileDownloadInfos(page, data, cacheableFields));

					if (data.Items.Count < MAX_LOAD_ITEM_NUMBER)
						break;
					cardId = new OfflineCardId(data.Items.Last().OfflineCardId.Value + 1);
				}
			}

			DownloadFilesWithoutDeletion(
				progressView,
				true,
				allFilesToDownload,
				cancellation);
		}

		private void DownloadFilesWithoutDeletion(IProgressView progressView, bool showPageName, 
			Dictionary<Page, List<FileDownloadInfo>> allFilesToDownload, BackgroundSyncCancellation cancellation)
		{
			// Only pages with at least one new file are counted, so a "1 / 2"-style page counter
			// appears only when more than one page actually downloads.
			int totalPageCount = allFilesToDownload.Count(p => p.Value.Any(i => i.NewInfo != null));
			bool refreshIndexFile = false;

			try
			{
				int currentPage = 0;

				foreach (var page in allFilesToDownload.Keys)
				{
					// Entries with only OldInfo, which are stale or deleted on the server, are
					// skipped; this path never deletes their files.
					var filesToDownload = allFilesToDownload[page].Where(inf => inf.NewInfo != null).ToList();

					if (filesToDownload.Count > 0)
						currentPage++;

					for (int i = 0; i < filesToDownload.Count; i++)
					{
						string msg = Strings.DOWNLOADING_CACHEABLE_FILES;

						if (showPageName)
						{
							if (totalPageCount > 1)
								msg += String.Format("\n{0} / {1}", currentPage, totalPageCount);
							msg += String.Format("\n{0}", page.LocalizedName);
						}

						msg += String.Format("\n{0} / {1}", i + 1, filesToDownload.Count);

						var info = filesToDownload[i];

						progressView.ProgressMessage = msg;

						var tempPath = CreateFilePath(info.NewInfo.Name);
						string oriName;
						var realPath = DownloadFile(page, info.Key, info.Field, tempPath, cancellation, out oriName);
						// The stored name is replaced by the final one with its extension, because
						// DownloadFile chooses the extension only after the download.
						info.NewInfo.Name = MNPlatform.Inst.SystemFileHelper.GetFileName(realPath);
						info.NewInfo.OriName = oriName;

						// Only the dictionary update is locked; downloads run outside the lock so
						// other threads are not blocked during network calls.
						lock (Lock)
						{
							_OnlineFiles[info.NewInfo.Id] = info.NewInfo;
						}
						refreshIndexFile = true;
					}
				}
			}
			finally
			{
				if (refreshIndexFile)
					SaveIndexFile();
			}
		}

		private IEnumerable<FileDownloadInfo> CollectFileDownloadInfos(Page page, Data data, IList<Field> fields)
		{
			var allFilesToDownload = new List<FileDownloadInfo>();

			foreach (var card in data.CreateCards(page, false))
			{
				foreach (var field in fields)
				{
					OnlineFileXml oldInfo, newInfo;

					GetCardFileDownloadingInfo(card, field, out oldInfo, out newInfo);

					if (oldInfo != null || newInfo != null)
					{
						allFilesToDownload.Add(
							new FileDownloadInfo
							{
								Field = field,
								Key = card.Key,
								OldInfo = oldInfo,
								NewInfo = newInfo
							});
					}
				}
			}

			return allFilesToDownload;
		}

		private void GetCardFileDownloadingInfo(Card.Card card, Field field, out OnlineFileXml oldInfo, out OnlineFileXml newInfo)
		{
			var sizeItem = card.GetCardItemByField(card.Page.GetBlobSizeField(field));
			var newSize = sizeItem.ValueModified.GetReal();

			GetDownloadingInfo(card.Page, field, card.Key, card.GetKeys(), card.IsInDelayedCreationPhase(), card.OfflineCardId, newSize, out oldInfo, out newInfo);
		}

		/// <summary>
		/// Checks whether a cached online copy or an offline copy of the field's file exists for the card.
		/// </summary>
		/// <param name="card"></param>
		public bool HasOfflineBlob(Card.Card card, Field field)
		{
			lock (Lock)
			{
				if (field.IsCacheableBlob)
				{
					var fileId = CreateOnlineFileId(card.Page, card.GetKeys(), field);
					var info = GetOnlineFileInfo(fileId);

					if (info != null)
						return true;
				}

				var offlineFileInfo = GetOfflineFileInfo(card.Page, field, card.OfflineCardId);

				return offlineFileInfo != null;
			}
		}

		/// <summary>
		/// This method should call when a card is loaded, sub-thread or main thread, depends on the preference.
		/// </summary>
		/// <param name="card"></param>
		public void DownloadCardFiles(IProgressView progressView, Card.Card card)
		{
            var cacheableFields = card.Page.GetCacheableBlobFields();

			if (cacheableFields.Count == 0)
				return;

            DownloadCardFiles(progressView, card, cacheableFields);
		}

		/// <summary>
		/// This method should call when a card is loaded, sub-thread or main thread, depends on the preference.
		/// </summary>
		/// <param name="card"></param>
		public void DownloadCardFile(IProgressView progressView, Card.Card card, Field field)
		{
			DownloadCardFiles(progressView, card, new[] { field });
		}

		private void DownloadCardFiles(IProgressView progressView, Card.Card card, IList<Field> fields)
		{
			progressView.ProgressMessage = Strings.DOWNLOADING_CACHEABLE_FILES;

			var allFilesToDownload = new List<FileDownloadInfo>();

			foreach (var field in fields)
			{
				OnlineFileXml oldInfo, newInfo;

				GetCardFileDownloadingInfo(card, field, out oldInfo, out newInfo);

				if (oldInfo != null || newInfo != null)
				{
					allFilesToDownload.Add(
						new FileDownloadInfo
						{
							Field = field,
							Key = card.Key,
							OldInfo = oldInfo,
							NewInfo = newInfo
						});
				}
			}

			DownloadFilesWithoutDeletion(
				progressView,
				false,
				new Dictionary<Page, List<FileDownloadInfo>> { { card.Page, allFilesToDownload } },
				null);
		}
		#endregion

		#region delete methods
		private static void DeleteFile(OnlineFileXml fileInfo)
		{
			DeleteFile(fileInfo.Name);
		}

		private static void DeleteFile(OfflineFileXml fileInfo)
		{
			DeleteFile(fileInfo.Name);
        }

		private static void DeleteFile(String name)
		{
			// Cached names are a GUID plus an optional extension, so deleting by the name without
			// its extension plus "*" also removes copies of the same GUID saved with another
			// extension.
			var withoutExt = GetFileNameId(name);

            //Delete whole files which has same name without ext.
            MNPlatform.Inst.SystemFileHelper.DeleteFiles(CreateCardPicturesDirPath(), withoutExt + "*");
		}

		public void DeleteOfflineFile(Card.Card card, Field field)
		{
			lock (Lock)
			{
				var fileInfo = GetOfflineFileInfo(card.Page, field, card.OfflineCardId);

				if (fileInfo == null)
					return;

				string fileId = CreateOfflineFileId(card.Page, field, card.OfflineCardId);

				DeleteOfflineFile(fileInfo, fileId, true);
			}
		}

		private void DeleteOfflineFile(OfflineFileXml fileInfo, string offlineFileId, bool saveIndexFile)
		{
			lock (Lock)
			{
				if (fileInfo.Name != null)
					DeleteFile(fileInfo);

				_OfflineFiles.Remove(offlineFileId);
                if(saveIndexFile)
				    SaveIndexFile();
			}
		}
		public void DeleteOfflineFiles()
		{
			lock (Lock)
			{
				try
				{
					// A snapshot is iterated because each deletion removes its entry from the
					// dictionary; the index is saved once at the end, even on failure.
					foreach (var item in _OfflineFiles.ToList())
					{
						DeleteOfflineFile(item.Value, item.Key, false);
					}
				}
				finally
				{
					SaveIndexFile();
				}
			}
		}

		/// <summary>
		/// When save currentcard is success, should call this method.
		/// </summary>
		/// <param name="changeLogId"></param>
		public void DeleteOfflineFiles(int changeLogId)
		{
			lock (Lock)
			{
				try
				{
					// Matches are collected first since the dictionary cannot be changed while it
					// is being enumerated.
					var fileToBeDeleted = new List<KeyValuePair<string, OfflineFileXml>>();

					foreach (var item in _OfflineFiles)
					{
						if (item.Value.ChangeLogId == changeLogId)
						{
							fileToBeDeleted.Add(item);
						}
					}

					foreach (var item in fileToBeDeleted)
					{
						DeleteOfflineFile(item.Value, item.Key, false);
					}
				}
				finally
				{
					SaveIndexFile();
				}
			}
		}

		/// <summary>
		/// When logout, should call this method.
		/// </summary>
		public void DeleteFiles(bool onlineOnly)
		{
			lock (Lock)
			{
                if (onlineOnly)
                {
                    // The index is rewritten only if there was at least one online entry to
                    // remove.
                    bool fileDeleted = false;
                    try
				    {
					    foreach (var item in _OnlineFiles.Values)
					    {
                            fileDeleted = true;
						    DeleteFile(item);
					    }
                        _OnlineFiles.Clear();
				    }
				    finally
				    {
						if (fileDeleted)
							SaveIndexFile();
				    }
                }
                else
                {
				    // Clearing everything removes the cache directory contents and the index file,
				    // including offline copies.
				    _OfflineFiles.Clear();
				    _OnlineFiles.Clear();

				    MNPlatform.Inst.SystemFileHelper.DeleteAllFiles(CreateCardPicturesDirPath());
				    MNPlatform.Inst.SystemFileHelper.DeleteFile(CreateIndexFilePath());
                }
			}
		}

		public IList<int> GetOfflineFileChangeLogIds()
		{
			var changeLogIds = new List<int>();

			lock (Lock)
			{
				foreach (var id in _OfflineFiles.Keys.ToArray())
				{
					var fileInfo = _OfflineFiles[id];
					changeLogIds.Add(fileInfo.ChangeLogId);
				}
			}

			return changeLogIds;
		}

		#endregion

		#region path and id creation methods
		private static string CreateRandomFileNameWithoutExt()
		{
			return Guid.NewGuid().ToString();
		}

        private static string CreateCardPicturesDirPath()
        {
            return MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory(), CARD_IMAGE_DIR);
        }

		private static string CreateIndexFilePath()
		{
			return MNPlatform.Inst.SystemFileHelper.CombinePath(CreateCardPicturesDirPath(), INDEX_FILE_NAME);
		}

		private static string CreateFilePath(string name)
		{
            return MNPlatform.Inst.SystemFileHelper.CombinePath(CreateCardPicturesDirPath(), name);
		}

		public string GetFilePath(Page page, ListItem listItem, OfflineCardId cardId, Field field)
		{
			lock (Lock)
			{
				if (cardId != null)
				{
					var offlineFileInfo = GetOfflineFileInfo(page, field, cardId);

					if (offlineFileInfo != null)
					{
						return GetOfflineFilePath(page, field, cardId);
					}
				}

				return GetOnlineFilePath(page, listItem, field);
			}
		}

		/// <summary>
		/// This is method is used display the download state.
		/// </summary>
		/// <param name="page"></param>
		/// <param name="listItem"></param>
		/// <param name="field"></param>
		/// <returns></returns>
		public string GetOnlineFilePath(Page page, ListItem listItem, Field field)
		{
			lock (Lock)
			{
				string size = null;
				var realSizeField = listItem.GetFieldByName(page.GetBlobSizeField(field).Name);
				if (realSizeField != null)
					size = realSizeField.Value;

				return GetOnlineFilePath(page, listItem.GetKeys(), field, size);
			}
		}

		/// <summary>
		/// This is method is used display the download state.
		/// </summary>
		/// <param name="card"></param>
		/// <param name="field"></param>
		/// <returns></returns>
		public string GetOnlineFilePath(Card.Card card, Field field)
		{
			string name;
			return GetOnlineFilePathAndName(card, field, out name);
		}

		public string GetOnlineFilePathAndName(Card.Card card, Field field, out string name)
		{
			lock (Lock)
			{
				name = null;
                
                var realSizeField = card.Page.GetBlobSizeField(field);
                if (realSizeField == null)
                    return null;

				string size = null;
				var realSizeItem = card.GetCardItemByField(realSizeField);
				if (realSizeItem != null)
					size = realSizeItem.ValueModified.GetReal();

				return GetOnlineFilePathAndName(card.Page, card.GetKeys(), field, size, out name);
			}
		}

		public string GetOnlineFilePath(Page page, IList<string> keys, Field field, string size)
		{
			string name;
			return GetOnlineFilePathAndName(page, keys, field, size, out name);
		}

		public string GetOnlineFilePathAndName(Page page, IList<string> keys, Field field, string size, out string name)
		{
			lock (Lock)
			{
				name = null;
				var fileId = CreateOnlineFileId(page, keys, field);
				var fileInfo = GetOnlineFileInfo(fileId);

				if (fileInfo == null)
					return null;

				// size is null, maybe can't compare size, should return the cached file
				// (page does not have a size field, or data item does not have a BLOB)
				if (size == null)
				{
					name = fileInfo.OriName;
					return CreateFilePath(fileInfo.Name);
				}

				//Size is "0" means the file doesn't exit on server, should not return it.
				if (size == "0")
					return null;

				// A cached copy whose recorded size differs from the current one counts as stale,
				// and null is returned until it is downloaded again.
				if (size != fileInfo.Size)
					return null;

				name = fileInfo.OriName;
				return CreateFilePath(fileInfo.Name);
			}
		}

		public string GetOfflineFilePath(Page page, Field field, OfflineCardId cardId)
		{
			string name;
			return GetOfflineFilePathAndName(page, field, cardId, out name);
		}

		public string GetOfflineFilePathAndName(Page page, Field field, OfflineCardId cardId, out string name)
		{
			lock (Lock)
			{
				name = null;
				var fileInfo = GetOfflineFileInfo(page, field, cardId);

				if (fileInfo == null)
					return null;

				name = fileInfo.OriName;
				return _OfflineFileHelper.GetFilePath(fileInfo.ChangeLogId);
			}
		}

		public string GetFilePath(Card.Card card, Field field)
		{
			string name;
			return GetFilePathAndName(card, field, out name);
		}

		public string GetFilePathAndName(Card.Card card, Field field, out string name)
		{
			return GetFilePathAndName(card, card.Page, card.OfflineCardId, field, out name);
		}


		public string GetFilePathAndName(Card.Card card, Page page, OfflineCardId cardId, Field field, out string name)
		{
			lock (Lock)
			{
				name = null;

                //Check offline first for Reprentation field", 
                //For temp where clause which using representation don't know cardId. but should show data if file exits
                if (cardId != null)
                {
    				var offlineFileInfo = GetOfflineFileInfo(page, field, cardId);

	    			if (offlineFileInfo != null)
		    		{
			    		return GetOfflineFilePathAndName(page, field, cardId, out name);
				    }
                }

                if (card.IsInDelayedCreationPhase())
				{
					//Would never load blobs when in delayed creation phase.
					return null;
				}

				return GetOnlineFilePathAndName(card, field, out name);
			}
		}

        private static string CreateOnlineFileId(Page page, IList<string> keys, Field field)
		{
			// Id format: page name, "_", field name, then each key preceded by KEY_SEPARATOR,
			// XML-encoded for storage in the index.
			var st = new StringBuilder(String.Format("{0}_{1}", page.Name, field.Name));

			foreach(var key in keys)
			{
				st.AppendFormat(KEY_SEPARATOR);
				st.Append(key);
			}
			return XmlHelper.EncodeString(st.ToString());
        }

		private static string CreateOfflineFileId(Page page, Field field, OfflineCardId cardId)
		{
			// A null card id is mapped to Int32.MinValue, so all cards without an id share one
			// offline id per page and field.
			return String.Format("{0}_{1}_{2}", page.Name, field.Name, (cardId != null) ? cardId.Value : Int32.MinValue);
		}

		private void LoadIndexFile()
		{
			lock (Lock)
			{
				_OnlineFiles = new Dictionary<string, OnlineFileXml>();
				_OfflineFiles = new Dictionary<string, OfflineFileXml>();

                // A missing cache directory means nothing is cached, so it is created and both
                // dictionaries stay empty.
                if (!MNPlatform.Inst.SystemFileHelper.IsDirecoryExists(CreateCardPicturesDirPath()))
                {
                    MNPlatform.Inst.SystemFileHelper.CreateDirectory(CreateCardPicturesDirPath());
                    return;
                }

				var filePath = CreateIndexFilePath();

                if (!MNPlatform.Inst.SystemFileHelper.IsFileExists(filePath))
                    return;

                CacheableFilesXml indexFile;
                using (var stream = MNPlatform.Inst.SystemFileHelper.OpenFile(filePath))
                {
					// An empty index file is treated as no index instead of being handed to the
					// deserializer.
					if (stream.Length == 0)
					    return;

                    indexFile = CacheableFilesXml.ReadFrom(stream);
                }

                if (indexFile.OnlinePictures != null)
                    foreach (var fileInfo in indexFile.OnlinePictures)
                    {
                        _OnlineFiles[fileInfo.Id] = fileInfo;
                    }

                if (indexFile.OfflinePictures != null)
                    foreach (var fileInfo in indexFile.OfflinePictures)
                    {
                        _OfflineFiles[fileInfo.Id] = fileInfo;
                    }

                // Entries written by an index that did not set this flag were keyed by an online
                // id format that current lookups cannot match, so all online copies are dropped
                // and the index is rewritten with the flag set.
                if (!indexFile.PageNameUsedInOnlineId)
                    DeleteFiles(true);
            }
        }
		private void SaveIndexFile()
		{
			lock (Lock)
			{
				var indexFile = new CacheableFilesXml();

				indexFile.OnlinePictures = _OnlineFiles.Values.ToList();
				indexFile.OfflinePictures = _OfflineFiles.Values.ToList();
				// Always written as true so the next load keeps the online entries; LoadIndexFile
				// discards them when the flag is false.
				indexFile.PageNameUsedInOnlineId = true;

				using (var stream = MNPlatform.Inst.SystemFileHelper.OpenFile(CreateIndexFilePath(), MNFileAccess.WriteNew))
				{
					indexFile.WriteTo(stream);
				}
			}
		}
		#endregion

		#region common methods
		private static string GetFileNameId(string name)
		{
			// Only the last dot is cut, so "a.b.jpg" gives "a.b"; a name without a dot is returned
			// whole.
			int pos = name.LastIndexOf(".");
			if (pos == -1)
				return name;
			return name.Substring(0, pos);
		}

		private OnlineFileXml GetOnlineFileInfo(string fileId)
		{
			lock (Lock)
			{
				if (!_OnlineFiles.ContainsKey(fileId))
					return null;
				return _OnlineFiles[fileId];
			}
		}

		private OfflineFileXml GetOfflineFileInfo(Page page, Field field, OfflineCardId cardId)
		{
			string fileId = CreateOfflineFileId(page, field, cardId);

			return GetOfflineFileInfo(fileId);
		}

		private OfflineFileXml GetOfflineFileInfo(string fileId)
		{
			lock (Lock)
			{
				if (!_OfflineFiles.ContainsKey(fileId))
					return null;
				return _OfflineFiles[fileId];
			}
		}
		#endregion
	}
}
