/*
 * Declares file picking filtered by OpenFileType, with the chosen file returned through a
 * callback, and saving either from base64 content or from an existing file path.
 */
using System;

namespace AldeLin.Card
{
    public enum OpenFileType
    {
        All,
        PDF,
        Excel
    }

    public interface IFileOpenSave
    {
        bool IsDialogVisible { get; }

        void Open(Action<string> fileSelectedDel, OpenFileType fileType);
        void Save(string base64content, string defaultFileName);
        void SaveFile(string filePath, string defaultFileName);
    }
}
