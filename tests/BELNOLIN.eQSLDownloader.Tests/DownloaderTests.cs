/*
 * Covers the database check, password encryption round trip, ADIF record parsing and the web
 * helpers' reading of eQSL pages. The database test works in a fresh temporary folder with the
 * schema loaded from DBSchema.xml in the working directory, and deletes the folder afterwards.
 * Each web test starts a LocalService that answers any request with one fixed status and page, so
 * the helpers' HTTP handling runs without the network.
 */
using System.Xml;
using BELNOLIN.Common;
using Microsoft.Data.Sqlite;
using NLog;

namespace BELNOLIN.eQSLDownloader.Tests;

public class DownloaderTests
{
    [Fact]
    public void CheckDatabase_CreatesTheConnectorsTable_KeepsItsRowsOnTheNextCheck_AndLogsWhyItCannot()
    {
        // A new GUID folder per run keeps runs apart, and the finally block removes it whatever
        // the outcome.
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        var folder = Path.Combine(root, "db");
        Directory.CreateDirectory(folder);
        try
        {
            var schema = new XmlDocument();
            schema.Load("DBSchema.xml");

            DBHelper.CheckDatabase(folder, schema);

            // The file path is built by plain concatenation of folder and DBHelper.dbName, the
            // same way the connection below builds it.
            Assert.True(File.Exists(folder + DBHelper.dbName));
            using var db = new SqliteConnection("Data Source=" + folder + DBHelper.dbName);
            db.Open();
            var columns = new List<string>();
            using (var reader = new SqliteCommand("SELECT name FROM pragma_table_info('eQSLDownloader')", db).ExecuteReader())
            {
                while (reader.Read())
                {
                    columns.Add(reader.GetString(0));
                }
            }
            Assert.Equal(new[] { "CALL", "DATE", "TIME", "MODE", "BAND", "RST", "QSLMESSAGE", "DOWNLOAD_TIME" }, columns);

            // A second check on an existing database must keep the row inserted here, so the count
            // stays 1.
            new SqliteCommand("INSERT INTO eQSLDownloader (CALL) VALUES ('X1Y')", db).ExecuteNonQuery();
            DBHelper.CheckDatabase(folder, schema);
            Assert.Equal(1L, new SqliteCommand("SELECT COUNT(*) FROM eQSLDownloader", db).ExecuteScalar());

            // Routes logging to an in-memory target so the failure message from the next check can
            // be read back.
            var log = new NLog.Targets.MemoryTarget { Layout = "${message}" };
            LogManager.Setup().LoadConfiguration(c => c.ForLogger().WriteTo(log));
            // The parent folder does not exist, so SQLite cannot open the file; the test expects a
            // "<CheckDatabase>" log line carrying SQLite's message rather than an exception.
            DBHelper.CheckDatabase(Path.Combine(root, "no such folder", "db"), schema);
            Assert.Contains(log.Logs, l => l.StartsWith("<CheckDatabase>") && l.Contains("unable to open database file"));
        }
        finally
        {
            // Pooled connections keep the database file open, which would stop the folder from
            // being deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void StoredPassword_DecryptsToWhatWasEntered_AndTheFirstStartsEmptyOneToEmpty()
    {
        // Encrypt must change the text, Decrypt must restore it exactly, and an empty stored value
        // must decrypt to empty.
        var stored = Encryption.Encrypt("my s3cret");

        Assert.NotEqual("my s3cret", stored);
        Assert.Equal("my s3cret", Encryption.Decrypt(stored));
        Assert.Equal("", Encryption.Decrypt(""));
    }

    [Fact]
    public void AdifRecord_GivesTheGridRow()
    {
        // Each field is <NAME:length> or <NAME:length:type> followed by that many characters, and
        // a lowercase tag name is read the same way. The space after FT8 lies outside MODE's 3
        // characters, RST comes from RST_SENT, and GRIDSQUARE is not asserted.
        var qso = new QSO("<CALL:5>X1Y/P<QSO_DATE:8:D>20240305<TIME_ON:4>1430<band:3>20M<MODE:3>FT8 <RST_SENT:3>-10<QSLMSG:15>Tnx for the QSO<GRIDSQUARE:4>JN47");

        Assert.Equal("X1Y/P", qso.CALL);
        Assert.Equal("20240305", qso.DATE);
        Assert.Equal("1430", qso.TIME);
        Assert.Equal("20M", qso.BAND);
        Assert.Equal("FT8", qso.MODE);
        Assert.Equal("-10", qso.RST);
        Assert.Equal("Tnx for the QSO", qso.QSLMESSAGE);
        Assert.True(qso.SELECTED);
        Assert.Equal(QSO.enmStatus.WAITING, qso.STATUS);

        // The positional constructor takes the selected flag directly, and status starts at
        // WAITING either way.
        var unselected = new QSO("X1Y/P", "20240305", "1430", "20M", "FT8", "-10", "Tnx for the QSO", false, "");
        Assert.False(unselected.SELECTED);
        Assert.Equal(QSO.enmStatus.WAITING, unselected.STATUS);
    }

    /// <summary>
    /// A built page gives the .ADI link's href, even with uppercase A HREF after another link. An
    /// error page gives "ERROR: " plus the first h3 text, trimmed. A non-200 status gives the
    /// empty-response error even when the page would match. Any other page gives the unrecognized
    /// error.
    /// </summary>
    [Theory]
    [InlineData(200, "<p>Your ADIF log file has been built.</p><a href=\"https://www.eqsl.cc/\">Home</a> <A HREF=\"downloadedfiles/x1y123.adi\">.ADI file</A>", "downloadedfiles/x1y123.adi")]
    [InlineData(200, "<body><h3> Error: No such Username/Password found </h3><h3>more</h3></body>", "ERROR: Error: No such Username/Password found")]
    [InlineData(500, "Your ADIF log file has been built <a href=\"a.adi\">", "ERROR: Empty response from eQSL")]
    [InlineData(200, "<html><body>Maintenance</body></html>", "ERROR: Unrecognized eQSL response")]
    public async Task ListRequest_GivesTheAdifPathOrAnError(int status, string page, string expected)
    {
        using var service = new LocalService(status, page);

        Assert.Equal(expected, await WEBHelper.GeteQSLADIFFileAddressAsync(service.Url + "qslcard/DownloadInBox.cfm"));
    }

    [Fact]
    public async Task AdifFile_IsTheBody_OrNullWhenMissing()
    {
        const string adif = "header<EOH><CALL:3>X1Y<EOR>";
        using (var service = new LocalService(200, adif))
        {
            // A 200 response returns the body unchanged, and a 404 returns null.
            Assert.Equal(adif, await WEBHelper.GetADIFFileAsync(service.Url + "x.adi"));
        }
        using (var missing = new LocalService(404, "Not found"))
        {
            Assert.Null(await WEBHelper.GetADIFFileAsync(missing.Url + "x.adi"));
        }
    }

    [Theory]
    [InlineData("<html><body><img src=\"https://cards.example/card.jpg\"><img src=\"/second.jpg\"></body></html>", "https://cards.example/card.jpg")]
    [InlineData("<html><body><img src=\"/CFFileServlet/_cf_image/card.jpg\"></body></html>", "https://www.eqsl.cc/CFFileServlet/_cf_image/card.jpg")]
    [InlineData("<html><body>No card for that QSO</body></html>", "ERROR: eQSL image not found")]
    public async Task CardPage_GivesTheImageAddress(string page, string expected)
    {
        using var service = new LocalService(200, page);

        Assert.Equal(expected, await WEBHelper.GeteQSLURLAsync(service.Url + "qslcard/GeteQSL.cfm"));
    }
}
