/*
 * Drives DatabaseHelper and Program.Main against a SQLite file, checking each option through
 * tbl_CfgOption rows. xUnit builds a new instance per test, so the constructor writes a fresh
 * config before the test creates any DatabaseHelper. Sql then seeds or reads rows in that same
 * file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CyvaRo.DataAccess;
using Mono.Data.Sqlite;
using Xunit;

namespace CyvaRo.Tests
{
    // DatabaseHelper's options and the start: each test serves a new database from the stand-in server,
    // named by the host's config file.
    public class HostTests
    {
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private readonly string database;

        static HostTests()
        {
            // Set once for the class so Mono keeps registry writes in a new temp directory, not
            // the user's own store.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName);
        }

        public HostTests()
        {
            database = Path.Combine(dir, "host.db");
            // A pool of one connection: a query that leaves its connection open makes the next one time out.
            string server = "Data Source=127.0.0.1," + SqlServer.Start(0, database) + ";Max Pool Size=1;Connect Timeout=2";
            // Both connection keys get the same address, so whichever one DatabaseHelper reads, it
            // reaches the file Sql opens.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClearDent.exe.config"),
                "<configuration><appSettings><add key='ZalroRex.SQLConnection' value='" + server +
                "'/><add key='ZalroRex_Cfg.SQLConnection' value='" + server + "'/></appSettings></configuration>");
        }

        /// <summary>
        /// Opens and closes its own connection on each call and returns the first column of the
        /// first row, or null; SQLite counts arrive as long.
        /// </summary>
        private object Sql(string sql)
        {
            using (var db = new SqliteConnection("Data Source=" + database))
            {
                db.Open();
                return new SqliteCommand(sql, db).ExecuteScalar();
            }
        }

        [Fact]
        public void NewsUrlComesFromItsRowOrTheDefault()
        {
            Assert.Equal("https://news.zalrorex.com/", new DatabaseHelper().GetNewsURL());
            // Columns in order: option key, value, type name, locale.
            Sql("INSERT INTO tbl_CfgOption VALUES ('NewsWPF_NewsURL', 'http://feed/rss', 'System.String', 'Global')");
            Assert.Equal("http://feed/rss", new DatabaseHelper().GetNewsURL());
        }

        [Fact]
        public void ShowWhenStartupIsKeptInTheDatabaseOrTheRegistry()
        {
            Sql("INSERT INTO tbl_CfgOption VALUES ('NewsWPF_ShowWhenStartup', 'True', 'System.Boolean', 'Global')");
            IDatabaseHelper db = new DatabaseHelper();
            db.SaveShowWhenStartupValue(false);
            Assert.False(db.GetShowWhenStartupValue());
            Assert.Equal("False", Sql("SELECT fld_strOptions FROM tbl_CfgOption"));

            // Under locale 'machine', saving leaves the row at True, yet the read gives False, so
            // the value is kept outside the database: in the registry, as the test name says.
            Sql("UPDATE tbl_CfgOption SET fld_strOptions = 'True', fld_strLocale = 'machine'");
            db = new DatabaseHelper();
            db.SaveShowWhenStartupValue(false);
            Assert.False(db.GetShowWhenStartupValue());
            Assert.Equal("True", Sql("SELECT fld_strOptions FROM tbl_CfgOption"));
        }

        [Fact]
        public void PatchSecretIsSavedOnce()
        {
            IDatabaseHelper db = new DatabaseHelper();
            // An empty table means a first install; one save ends it, and a second save adds no
            // row.
            Assert.True(db.IsFirstInstall());
            db.SavePatchSecret();
            Assert.False(db.IsFirstInstall());
            db.SavePatchSecret();
            Assert.Equal(1L, Sql("SELECT COUNT(*) FROM tbl_CfgOption"));
        }

        [Fact]
        public void HelpCentreUrlIsDecryptedFromItsRow()
        {
            // Assert.Throws wants exactly Exception, not a subclass, carrying this message when
            // the row is missing.
            Assert.Equal("Cannot find help centre URL", Assert.Throws<Exception>(() => new DatabaseHelper().GetHelpCentreURL()).Message);

            byte[] secret = Encoding.UTF8.GetBytes("YOUR_SECRET_KEY");
            var aes = Aes.Create();
            byte[] url = Encoding.UTF8.GetBytes("https://help.example/centre");
            // Encrypted as GetHelpCentreURL must undo it: AES with the SHA-256 of the secret bytes
            // as key and their MD5 as IV, default CBC mode and PKCS7 padding, then Base64.
            string cipher = Convert.ToBase64String(aes.CreateEncryptor(SHA256.Create().ComputeHash(secret), MD5.Create().ComputeHash(secret)).TransformFinalBlock(url, 0, url.Length));
            Sql("INSERT INTO tbl_CfgOption VALUES ('ZalroRex_MenuItem_HelpCentre_Secret', '" + cipher + "', 'System.String', 'Global')");
            Assert.Equal("https://help.example/centre", new DatabaseHelper().GetHelpCentreURL());
        }

        [Fact]
        public void StartShowsReadItemsAndTheShowValue()
        {
            Sql("INSERT INTO tbl_CfgOption VALUES ('NewsWPF_ShowWhenStartup', 'True', 'System.Boolean', 'Global')");
            Sql("INSERT INTO tbl_CfgOption VALUES ('NewsWPF_NewsURL', '" + RssModelTests.WriteFeed(dir) + "', 'System.String', 'Global')");
            var output = new StringWriter();
            Console.SetOut(output);
            Program.Main(new[] { "read", "http://a/2" });
            // \r? admits Windows line ends, since $ in multiline mode stops before \n; the padded
            // "read" still matches its space and then anything.
            Assert.Matches(@"(?m)^unread .* First http://a/1\r?$", output.ToString());
            Assert.Matches(@"(?m)^read .* Second http://a/2\r?$", output.ToString());
            Program.Main(new[] { "show", "false" });
            // Output holds both runs and the first printed True, so this line appears only if show
            // saved false before printing.
            Assert.Contains("Show when startup: False", output.ToString());
        }
    }
}
