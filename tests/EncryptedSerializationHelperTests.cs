/*
 * Checks the EncryptedSerializationHelper round trip: a [Serializable] object is written to a file
 * whose bytes don't show its string field as ASCII and is read back equal, while an unserializable
 * type or a missing file raises ArgumentException.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace ElreRia.UpgradePackage.Tests
{
    public class EncryptedSerializationHelperTests
    {
        [Serializable]
        public class Settings
        {
            public string Server = "sql-server-name";
            public int Port = 1433;
        }

        public class NotSerializable
        {
        }

        [Fact]
        public void SerializeEncryptsAndDeserializeReadsItBack()
        {
            string file = Path.GetTempFileName();
            try
            {
                EncryptedSerializationHelper.Serialize(new Settings(), file);

                // Reading the bytes as ASCII checks that the server name isn't stored as plain
                // text.
                Assert.DoesNotContain("sql-server-name", Encoding.ASCII.GetString(File.ReadAllBytes(file)));
                Settings read = (Settings)EncryptedSerializationHelper.Deserialize(file);
                Assert.Equal("sql-server-name", read.Server);
                Assert.Equal(1433, read.Port);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void OtherTypesAndMissingFilesAreRefused()
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            Assert.Throws<ArgumentException>(() => EncryptedSerializationHelper.Serialize(new NotSerializable(), file));
            // A refused Serialize must not leave the file behind, so the Deserialize call then
            // sees a missing file.
            Assert.False(File.Exists(file));
            Assert.Throws<ArgumentException>(() => EncryptedSerializationHelper.Deserialize(file));
        }
    }
}
