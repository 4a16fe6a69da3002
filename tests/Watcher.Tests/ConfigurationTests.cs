/*
 * Checks how the configuration is read from a properties file, and how the CommonUtil helpers
 * handle directory names. Each ConfigurationTests instance writes its file under its own temporary
 * root and points the WATCHER_PROPERTIES variable at it before building the configuration. Dispose
 * then resets that process-wide variable and the static logging flag, and deletes the root.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Lorraro.Watcher.Tests
{
    public class ConfigurationTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "watcher-config-" + Guid.NewGuid().ToString("N"));

        private FullConfiguration Create(string settings)
        {
            Directory.CreateDirectory(Path.Combine(root, "watcher"));
            string file = Path.Combine(root, "watcher", "watcher.properties");
            // ROOT in the settings text becomes this instance's temporary root, so the settings
            // can name real paths.
            File.WriteAllText(file, settings.Replace("ROOT", root));
            Environment.SetEnvironmentVariable("WATCHER_PROPERTIES", file);
            return ConfigurationUtilities.CreateConfiguration();
        }

        public void Dispose()
        {
            FullConfiguration.Logging = false;
            Environment.SetEnvironmentVariable("WATCHER_PROPERTIES", null);
            Directory.Delete(root, true);
        }

        [Fact]
        public void CreateConfiguration_ReadsEveryKeyOfThePropertiesFile()
        {
            FullConfiguration fc = Create("directories=ROOT/a, ROOT/b\nupdateDirectory=ROOT/updates/\n"
                + "directoriesToAvoid=ROOT/a/skip/\nregexToAvoid=\\.tmp$,~$,x=1\npriorityExtensions=txt,Md\n"
                + "lowPriorityPause=300\nhighPriorityPause=100\nlogging=true\n");

            // The properties file's own directory comes first and keeps its trailing slash, ahead
            // of the listed ones; the space after the comma is trimmed away.
            Assert.Equal(new[] { root + "/watcher/", root + "/a", root + "/b" }, fc.Configurations.Select(c => c.Directory.FullName));
            Assert.Equal(root + "/updates", fc.UpdateDirectory);
            Assert.Equal(300, fc.LowPriority);
            Assert.Equal(100, fc.HighPriority);
            // Extensions are kept upper-cased, so "Md" becomes "MD".
            Assert.Equal(new[] { "TXT", "MD" }, fc.PriorityExtensions);
            Assert.Equal(new[] { root + "/a/skip" }, fc.DirectoriesToAvoid);
            // Commas split the list, and an = inside a value stays, as "x=1" shows.
            Assert.Equal(new[] { "\\.tmp$", "~$", "x=1" }, fc.RegexAvoid);
            Assert.True(FullConfiguration.Logging);
        }

        [Theory]
        [InlineData("updateDirectory=ROOT/updates\n")]
        [InlineData("directories=ROOT/a\n")]
        public void CreateConfiguration_WithoutDirectoriesOrUpdateDirectory_Throws(string settings)
        {
            // Assert.Throws needs exactly Exception, not a subclass, and either key missing on its
            // own is enough to throw.
            Exception e = Assert.Throws<Exception>(() => Create(settings));
            Assert.StartsWith("directories and updateDirectory must be defined in watcher.properties", e.Message);
        }
    }

    public class CommonUtilTests
    {
        [Fact]
        public void DirectoryNames_UseThePlatformSeparator()
        {
            Assert.Equal("/a/b", CommonUtil.standardizeDirectoryName("/a/b/"));
            Assert.Equal("/a/b", CommonUtil.standardizeDirectoryName("/a/b"));
            Assert.Equal("/a/b/1", CommonUtil.appendFileToDirectory("/a/b", "1"));
            Assert.Equal("/a/b/1", CommonUtil.appendFileToDirectory("/a/b/", "1"));
        }

        [Fact]
        public void DirectoryIsOrContains_MatchesOnlyWhatIsUnderTheDirectory()
        {
            Assert.True(CommonUtil.directoryIsOrContains("/a/b", "/a/b"));
            // The path holds "/a/b" only in its middle; the expected false means the directory
            // must lead the path, not merely occur in it.
            Assert.False(CommonUtil.directoryIsOrContains("/a/b", "/x/a/b/c.txt"));
            // With the array form the expected answer is "/a", not the deeper "/a/b", though both
            // contain the path.
            Assert.Equal("/a", CommonUtil.directoryIsOrContains(new[] { "/x", "/a", "/a/b" }, "/a/b/c.txt", false));
        }
    }
}
