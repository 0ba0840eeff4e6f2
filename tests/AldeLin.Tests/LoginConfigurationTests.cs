/*
 * Stores two login profiles and reads one back by name with its saved password. It then switches
 * between them with Backup and Restore to show that each profile's files in the current config
 * directory are kept apart.
 */
using System.IO;
using AldeLin.Login;
using AldeLin.Utils;
using Xunit;

namespace AldeLin.Tests
{
    public class LoginConfigurationTests
    {
        [Fact]
        public void ProfileIsReadBackByNameAndSwitchingProfilesKeepsEachOnesFiles()
        {
            using (new TestHost())
            {
                var platform = MNPlatform.Inst;
                var files = (SystemFileHelper)platform.SystemFileHelper;

                var a = new LoginConfiguration { Server = "localhost:7047", Instance = "I", Company = "C", Username = "u", Password = "p", SavePassword = true };
                // B copies A and changes only the company.
                new LoginConfigurationManager().Add(a, "", "A");
                new LoginConfigurationManager().Add(new LoginConfiguration(a) { Company = "D" }, "", "B");

                var manager = new LoginConfigurationManager();
                LoginConfiguration readA = manager.Get("A");
                Assert.True(readA.Equals(a, true));
                Assert.Equal("p", readA.Password);

                string current = platform.FileHelper.GetCurrentConfigDirectory();
                string fileA = Path.Combine(current, "a.txt"), fileB = Path.Combine(current, "b.txt");
                files.Write(fileA, new byte[] { 1 });
                // Backup stores A's files, and restoring B removes a.txt, which belongs to A.
                manager.Backup("A");
                manager.Restore(manager.Get("B"), "B");
                Assert.False(files.IsFileExists(fileA));
                files.Write(fileB, new byte[] { 2 });
                manager.Backup("B");
                // Switching back restores a.txt and removes b.txt, which belongs to B.
                manager.Restore(readA, "A");
                Assert.True(files.IsFileExists(fileA));
                Assert.False(files.IsFileExists(fileB));
            }
        }
    }
}
