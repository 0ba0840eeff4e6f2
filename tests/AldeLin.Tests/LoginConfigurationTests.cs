using System.IO;
using System.Runtime.Serialization;
using AldeLin.Login;
using AldeLin.Utils;
using Xunit;

namespace AldeLin.Tests
{
    public class LoginConfigurationTests
    {
        class TempFileHelper : SystemFileHelper
        {
            public string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            public override string LocalFolder { get { return Root; } }
        }

        [Fact]
        public void ProfileIsReadBackByNameAndSwitchingProfilesKeepsEachOnesFiles()
        {
            var platform = (MNPlatform)FormatterServices.GetUninitializedObject(typeof(MNPlatform));
            var files = new TempFileHelper();
            typeof(MNPlatform).GetProperty("SystemFileHelper").SetValue(platform, files);
            typeof(MNPlatform).GetProperty("FileHelper").SetValue(platform, new FileHelper(files));
            MNPlatform.InstanceHandler.Instance = platform;

            var a = new LoginConfiguration { Server = "localhost:7047", Instance = "I", Company = "C", Username = "u", Password = "p", SavePassword = true };
            new LoginConfigurationManager().Add(a, "", "A");
            new LoginConfigurationManager().Add(new LoginConfiguration(a) { Company = "D" }, "", "B");

            var manager = new LoginConfigurationManager();
            LoginConfiguration readA = manager.Get("A");
            Assert.True(readA.Equals(a, true));
            Assert.Equal("p", readA.Password);

            string current = platform.FileHelper.GetCurrentConfigDirectory();
            string fileA = Path.Combine(current, "a.txt"), fileB = Path.Combine(current, "b.txt");
            files.Write(fileA, new byte[] { 1 });
            manager.Backup("A");
            manager.Restore(manager.Get("B"), "B");
            Assert.False(files.IsFileExists(fileA));
            files.Write(fileB, new byte[] { 2 });
            manager.Backup("B");
            manager.Restore(readA, "A");
            Assert.True(files.IsFileExists(fileA));
            Assert.False(files.IsFileExists(fileB));
            Directory.Delete(files.Root, true);
        }
    }
}
