/*
 * Exports the app's configuration and logs as a zip file for the user to save. The work runs
 * through BackgroundWorkStarter. On the worker thread, files are copied into a fresh temporary
 * folder, the login configuration is exported there, the folder is compressed, and then it is
 * deleted. The finish callback either shows the error message or hands the zip to the platform
 * save handler.
 */
using System;
using AldeLin.Resources.Strings;
using AldeLin.Utils.BackgroundWorkHelper;

namespace AldeLin.Utils
{
	public class AppDataExporter
	{
		public void StartExport(IProgressView progressView)
		{
			// Does nothing except log an error if another background job is still running.
			BackgroundWorkStarter.StartWithRet(progressView, ExportAppDataThread, ExportAppDataThreadFinish);
		}

		private string ExportAppDataThread(IProgressView progressView)
		{
			progressView.ProgressMessage = Strings.PLEASE_WAIT;
			string tempDir = CollectExportData();
			
			string zipDir = MNPlatform.Inst.FileHelper.GetTempDirectory();
			string zip = "aldeLin.zip";
			// The zip is always written under the same name in the temporary directory, so each
			// export overwrites the last.
			MNPlatform.Inst.CompressionHelper.Compress(tempDir, zipDir, zip);

			MNPlatform.Inst.SystemFileHelper.DeleteDirectory(tempDir);
			return MNPlatform.Inst.SystemFileHelper.CombinePath(zipDir, zip);
		}


		/// <summary>
		/// ex and zipFilePath are never both set; an error shows only its message and skips the
		/// save.
		/// </summary>
		private void ExportAppDataThreadFinish(Exception ex, string zipFilePath)
		{
			if (ex != null)
			{
				MNPlatform.Inst.MessageBoxHelper.ShowError(ex.Message);
				return;
			}

			MNPlatform.Inst.FileOpenSaveHandler.SaveFile(zipFilePath, "AldeLin.zip");
		}

		private string CollectExportData()
		{
			string tempDir = MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetTempDirectory(), "aldeLinConfig");
			// Any folder left from an earlier export is removed first, so the copied data never
			// mixes with old files.
			if (MNPlatform.Inst.SystemFileHelper.IsDirecoryExists(tempDir))
				MNPlatform.Inst.SystemFileHelper.DeleteDirectory(tempDir);
			MNPlatform.Inst.SystemFileHelper.CreateDirectory(tempDir);

			// The current config directory path is appended to the temp folder path, so the copy
			// sits in a subfolder named after it.
			string configurationDir = MNPlatform.Inst.SystemFileHelper.CombinePath(tempDir, MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory());
			MNPlatform.Inst.SystemFileHelper.CopyDirectory(MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory(), configurationDir); 

			System.Collections.Generic.List<string> files = new System.Collections.Generic.List<string>(); 
			files.AddRange(MNPlatform.Inst.SystemFileHelper.GetFiles(null, "*appsettings.*"));      
			files.AddRange(MNPlatform.Inst.SystemFileHelper.GetFiles(null, "*.log"));
			files.AddRange(MNPlatform.Inst.SystemFileHelper.GetFiles(null, "*log*.txt"));
			foreach (string source in files)
			{
				// Each found path is appended under the temp folder, keeping its relative layout.
				MNPlatform.Inst.SystemFileHelper.CopyFile(source, MNPlatform.Inst.SystemFileHelper.CombinePath(tempDir, source));
			}

			Login.LoginConfigurationManager.Instance.Export(tempDir, SessionManager.Instance.LoginConfiguration.ConfigurationName);
			return tempDir;
		}
	}
}
