using System.Collections.Generic;
using AldeLin.Login;
using AldeLin.Model.Configuration;
#if !WINDOWS_PHONE
#endif

namespace AldeLin.Utils
{
    /// <summary>
    /// Use IStreamHelper instead of this class.
    /// </summary>
    public interface IFileHelper
    {

        string GetConfigDirectory();
        string GetCurrentConfigDirectory();
        string GetTempDirectory();
        string GetIconsDirectory();
        string[] GetTempDirectories();
        string GetFieldImagePath(Page page, Field field);
        string GetFieldImagePath(string pageName, string fieldName, int version);
        string GetPageImagePath(Page page);
        string GetPageImagePath(string name, int version);
        List<string> GetPageImages(Page page);
        List<string> GetPageImages(Page page, List<string> imagePathes);
        List<string> GetPageImages();
        List<string> GetFieldImages(Page page, Field field);
        List<string> GetFieldImages(Page page, Field field, List<string> imagePathes);
        List<string> GetFieldImages();
        List<string> GetPrintingTemplates();
        List<string> GetPrintingTemplates(Page page, Field field);
        List<string> GetPrintingTemplates(Page page, Field field, List<string> templatePathes);
        string GetPrintingTemplatePath(Page page, Field field);
        void MoveLoginConfigFilesToOwnDirectory();
        void MoveLoginConfigDependantFilesToLoginConfigDirectory(LoginConfiguration currentConfig);
        List<string> GetLogoImagePathes();
        List<string> GetLogoImagePathes(LogoSize size);
        string GetLogoImagePath(LogoSize size, int version);
        string GetScriptTemplatePath(Page page);
        string GetScriptTemplatePath(string name, int version);
        List<string> GetScriptTemplates(Page page);
        List<string> GetScriptTemplates(Page page, List<string> templatePathes);
        List<string> GetScriptTemplates();
        string GetGlobalScriptTemplatePath();
        string GetGlobalScriptTemplateWithoutDoWorkFilePath();
        string GetGlobalScriptTemplateDoWorkFilePath();

    }
}
