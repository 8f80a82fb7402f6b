/*
 * Checks InitProduceInfo's static product data and its database check against a local
 * Stubs.SqlServer on a free loopback port that accepts only sa/sa123 and reports a chosen
 * @@VERSION text. GetConnectionStr reads Script\DataBase.dat, turns its OLE DB text into a
 * SqlClient string and fills the static server, uid, pwd and connectionStr fields;
 * CheckSqlServerVersion must refuse a 2005 version text and a wrong password.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ElreRia.UpgradePackage.Tests
{
    public class InitProduceInfoTests
    {
        private const string Version2008 = "Microsoft SQL Server 2008 R2 (RTM) - 10.50.1600.1 (X64)";

        private static int StartServer(string version)
        {
            // Port 0 lets the listener take a free port, which is read back after Start.
            Stubs.SqlServer server = new Stubs.SqlServer("sa", "sa123", version, 0);
            server.Start();
            return server.Port;
        }

        [Fact]
        public void ProductDataFollowsTheAssemblyVersionAndSettings()
        {
            // Setup.csproj gives the version 1.0.80.0: the A8 line, not Top.
            Assert.Equal("A8", InitProduceInfo.producename);
            Assert.False(InitProduceInfo.isTop);
            Assert.Equal("", InitProduceInfo.versioninfo);
            Assert.Equal("611", InitProduceInfo.pSeries);
            Assert.Equal("A8Dog.exe", InitProduceInfo.dogname);
            Assert.Equal("2", InitProduceInfo.ProInfo);
            Assert.Equal(new[] { "9.0", "9.1" }, InitProduceInfo.version);
            Assert.Equal("9.2", InitProduceInfo.newdbversion);
            Assert.Equal("9.2.0", InitProduceInfo.newdbmversion);
        }

        [Fact]
        public void GetConnectionStrReadsDataBaseDatAndFillsTheFields()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Script", "DataBase.dat");
            if (File.Exists(file)) File.Delete(file);
            // With no file the method returns an empty string rather than throwing.
            Assert.Equal("", InitProduceInfo.GetConnectionStr());

            int port = StartServer(Version2008);
            byte[] text = Encoding.Default.GetBytes(
                "Provider=SQLOLEDB.1;Data Source=127.0.0.1," + port + ";User ID=sa;Password=sa123");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Only the bytes before the carriage return are encoded; the rest of the file is ignored.
            File.WriteAllBytes(file, text.Select(b => (byte)(b ^ 128)).Concat(Encoding.Default.GetBytes("\r\nrest")).ToArray());

            // Provider is dropped, and Data Source, User ID and Password become server, uid and
            // pwd.
            string expected = "server=127.0.0.1," + port + ";uid=sa;pwd=sa123";
            Assert.Equal(expected, InitProduceInfo.GetConnectionStr());
            Assert.Equal("127.0.0.1," + port, InitProduceInfo.server);
            Assert.Equal("sa", InitProduceInfo.uid);
            Assert.Equal("sa123", InitProduceInfo.pwd);
            Assert.Equal(expected, InitProduceInfo.connectionStr);
        }

        [Fact]
        public void CheckSqlServerVersionRefusesAnOlderServerAndAFailedLogin()
        {
            int port2008 = StartServer(Version2008);
            int port2005 = StartServer("Microsoft SQL Server 2005 - 9.00.5000.00 (Intel X86)");

            // Both calls reach a live server, so false comes from the version text in one case and
            // from the failed login in the other.
            Assert.False(InitProduceInfo.CheckSqlServerVersion("server=127.0.0.1," + port2005 + ";uid=sa;pwd=sa123"));
            Assert.False(InitProduceInfo.CheckSqlServerVersion("server=127.0.0.1," + port2008 + ";uid=sa;pwd=wrong"));
        }
    }
}
