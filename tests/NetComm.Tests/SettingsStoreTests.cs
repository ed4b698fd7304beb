/*
 * Checks the file-backed settings store: each key is kept as a text file under ConfigFileValue in
 * the folder TestBase sets, and the extension methods and KeyValueDal read it back. Each test
 * takes a fresh key from Key(), so the process-wide cache has nothing stored for it yet.
 */
using System;
using System.IO;
using UitilityFrameX.Config;
using Xunit;

namespace NetComm.Tests
{
    public class SettingsStoreTests : TestBase
    {
        [Fact]
        public void SavedSettingIsAFileUnderConfigFileValueAndIsReadBackAtOnce()
        {
            var key = Key();
            // SaveFileValueByKeyAndType returns the value it stored, and the file holds exactly
            // that text with no newline added.
            Assert.Equal("abc", key.SaveFileValueByKeyAndType("abc"));
            Assert.Equal("abc", File.ReadAllText(Path.Combine(Dir, "ConfigFileValue", key + ".txt")));
            Assert.Equal("abc", key.FileKeyValue());
            Assert.Equal("abc", KeyValueDal.Instance.GetFileValueByKeyAndType(key));
            key.SaveFileValueByKeyAndType("def");
            // Once the file holds a non-empty value, FileKeyValueEx returns that value rather than
            // its default.
            Assert.Equal("def", key.FileKeyValueEx("zzz"));
        }

        [Fact]
        public void MissingOrEmptySettingGivesTheDefaultAndLeavesAnEmptyFile()
        {
            var key = Key();
            // Reading a key that was never saved gives empty and also creates its file, as the
            // next assert shows.
            Assert.Equal("", key.FileKeyValue());
            Assert.Equal("", File.ReadAllText(Path.Combine(Dir, "ConfigFileValue", key + ".txt")));
            Assert.Equal("dflt", key.FileKeyValueEx("dflt"));
            key.SaveFileValueByKeyAndType("");
            Assert.Equal("dflt", key.FileKeyValueEx("dflt"));
            // An empty value and 1 both count as unchecked, while TRUE counts as checked.
            Assert.False(key.IsFileKeyNameChecked());
            key.SaveFileValueByKeyAndType("1");
            Assert.False(key.IsFileKeyNameChecked());
            key.SaveFileValueByKeyAndType("TRUE");
            Assert.True(key.IsFileKeyNameChecked());
        }

        [Fact]
        public void FileEditedOutsideTheApiIsSeenAtOnceOnlyByRealFileKeyValue()
        {
            var key = Key();
            key.SaveFileValueByKeyAndType("old");
            Assert.Equal("old", key.FileKeyValue()); // any due reload happens here; the next is a minute away
            File.WriteAllText(Path.Combine(Dir, "ConfigFileValue", key + ".txt"), "new");
            // The cached value is still returned after the file changes on disk.
            Assert.Equal("old", key.FileKeyValue());
            // RealFileKeyValue skips that cache and reads the file, and gives empty for a key that
            // was never saved.
            Assert.Equal("new", key.RealFileKeyValue());
            Assert.Equal("", Key().RealFileKeyValue());
        }
    }
}
