/*
 * Looks up eQSL cards for the account and saves their images. GetADIF builds a DownloadInBox query
 * from the credentials and optional filters, fetches the ADIF file that WEBHelper points to, and
 * parses it on a worker thread. During parsing, each QSO is marked DOWNLOADED or NEW by looking it
 * up in the SQLite eQSLDownloader table, and the results refill QSOCollection on the UI
 * dispatcher. DownloadQSLs then walks the selected QSOs in that collection and calls GeteQSL for
 * each one, which resolves the card's image URL, downloads it, stores it as JPEG in DownloadPath
 * and notifies the Windows shell. Each saved card is inserted into the same table, so a later
 * GetADIF reports it as downloaded. GetADIF must therefore run before DownloadQSLs, which acts
 * only on the collection and SELECTED flags that GetADIF sets.
 */
#nullable disable
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using Microsoft.Data.Sqlite;
using System.Data;
using System.Runtime.InteropServices;
using NLog;
using static BELNOLIN.eQSLDownloader.QSO;
using BELNOLIN.Common;


namespace BELNOLIN.eQSLDownloader
{
    public class eQSLConnector : IeQSLConnector, INotifyPropertyChanged
    {
        public static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used once, after an image file is written, to tell the Windows shell that the file at
        /// that path changed.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(
            uint wEventId, uint uFlags, string dwItem1, nint dwItem2);

        /// <summary>
        /// Set by GetADIF to the number of parsed QSOs with no matching database row; unlike the
        /// other properties, setting it raises no PropertyChanged.
        /// </summary>
        public int NewCount { get; set; }

        private string userName;
        public string UserName
        {
            get { return userName; }
            set
            {
                userName = value;
                OnPropertyChanged(nameof(UserName));
            }
        }

        private string password;
        public string Password
        {
            get { return password; }
            set
            {
                password = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        private string qTHNickname;
        public string QTHNickname
        {
            get { return qTHNickname; }
            set
            {
                qTHNickname = value;
                OnPropertyChanged(nameof(QTHNickname));
            }
        }

        private string downloadPath;
        public string DownloadPath
        {
            get { return downloadPath; }
            set
            {
                downloadPath = value;
                OnPropertyChanged(nameof(DownloadPath));
            }
        }
        private string databasePath;
        public string DatabasePath
        {
            get { return databasePath; }
            set
            {
                databasePath = value;
                OnPropertyChanged(nameof(DatabasePath));
            }
        }

        private DateTime? lastDownload;
        public DateTime? LastDownload
        {
            get { return lastDownload; }
            set
            {
                lastDownload = value;
                OnPropertyChanged(nameof(LastDownload));
            }
        }

        /// <summary>
        /// Starts with a backslash and is appended directly to DatabasePath, so DatabasePath is
        /// expected to be a folder path.
        /// </summary>
        readonly string dbName = @"\OE9IHRHAMRadioTools.db";
        int cnt = 1;

        /// <summary>
        /// GetADIF replaces its contents only inside a dispatcher call; DownloadQSLs reads the
        /// SELECTED flags and rewrites STATUS on the same items.
        /// </summary>
        public ObservableCollection<QSO> QSOCollection { get; private set; } = new ObservableCollection<QSO>();

        /// <summary>
        /// Host prefix for the relative ADIF location returned by the inbox request.
        /// </summary>
        readonly string eQSLHPurl = @"https://www.eqsl.cc";
        readonly string eQSL = @"https://www.eqsl.cc/qslcard/GeteQSL.cfm?Username=<mycall>&Password=<pwd>&CallsignFrom=<call>&QSOBand=<band>&QSOMode=<mode>&QSOYear=<year>&QSOMonth=<month>&QSODay=<day>&QSOHour=<hour>&QSOMinute=<min>";

        /// <summary>
        /// Loads every setting from the persisted application settings; the stored password is kept
        /// encrypted and is decrypted here before use.
        /// </summary>
        public eQSLConnector()
        {
            logger.Trace("Enter 'eQSLConnector' constructor.");

            UserName = Properties.Settings.Default.UserName;
            Password = Encryption.Decrypt(Properties.Settings.Default.Password);
            QTHNickname = Properties.Settings.Default.QTHNickname;
            DownloadPath = Properties.Settings.Default.DownloadPath;
            DatabasePath = Properties.Settings.Default.DatabasePath;
            LastDownload = Properties.Settings.Default.LastDownload;

            Console.WriteLine("eQSL connector initialized for " + UserName);
            logger.Trace("eQSL connector initialized for user -> {0}, DowloadPath -> {1}, LastDownload -> {2}", UserName, DownloadPath, LastDownload);
        }

        /// <summary>
        /// Only DownloadPath comes from settings here; DatabasePath and LastDownload keep their
        /// defaults. An empty nickname leaves QTHNickname null, and GetADIF then drops that key
        /// from the query.
        /// </summary>
        public eQSLConnector(string usr, string pwd, string qTHnickname = null)
        {
            logger.Trace("Enter 'eQSLConnector' constructor for user {0}",  usr);
            UserName = usr;
            Password = pwd;
            if (!String.IsNullOrEmpty(qTHnickname))
            {
                QTHNickname = qTHnickname;
            }
            DownloadPath = Properties.Settings.Default.DownloadPath;
            logger.Trace("Download path set to {0}", DownloadPath);
            Console.WriteLine("eQSL connector initialized for " + UserName);
            logger.Trace("eQSL connector initialized for {0}, DowloadPath -> {1}", UserName, DownloadPath);
        }

        /// <summary>
        /// Because the method is async void, a caller cannot await it: control returns at the first
        /// await while the loop keeps running.
        /// </summary>
        public async void DownloadQSLs()
        {
            logger.Trace("<DownloadQSLs> Enter DownloadQSLs procedure.");
            // One connection is held open for the whole loop and reused for every insert.
            using var connection = new SqliteConnection(@"Data Source=" + databasePath + dbName);
            connection.Open();

            using var cmd = new SqliteCommand();
            cmd.Connection = connection;
            cmd.ExecuteNonQuery();

            int counter = 1;
            // Used only in progress messages; the delay check below recounts the selection
            // instead.
            int totalCounter = QSOCollection.Count(q => q.SELECTED);

            foreach (QSO qso in QSOCollection)
            {

                if (qso.SELECTED)
                {
                    // The same command object is reused for each QSO, so old parameters are
                    // cleared to avoid adding duplicate names.
                    cmd.Parameters.Clear();
                    qso.STATUS = QSO.enmStatus.DOWNLOADING;
                    logger.Trace("<DownloadQSLs> Calling GeteQSL Procedure. Parameters: CALL -> {0}, BAND -> {1}, MODE -> {2}, QSO_DATE -> {3}, TIME_ON -> {4}",
                        qso.CALL, qso.BAND, qso.MODE, qso.DATE, qso.TIME);
                    Console.WriteLine("Fetching QSL {0} of {1} ({2}]", counter, totalCounter, qso.CALL);

                    // Only a card that was saved is recorded as downloaded and marked OK.
                    bool downloaded = await GeteQSL(qso.CALL, qso.BAND, qso.MODE, qso.DATE, qso.TIME, counter, totalCounter);
                    if (downloaded)
                    {
                        cmd.CommandText = @"INSERT INTO eQSLDownloader (CALL, DATE, TIME, MODE, BAND, RST, QSLMESSAGE, DOWNLOAD_TIME) VALUES (@CALL, @DATE, @TIME, @MODE, @BAND, @RST, @QSLMESSAGE, @DOWNLOADTIME)";
                        cmd.Parameters.AddWithValue("@CALL", qso.CALL);
                        cmd.Parameters.AddWithValue("@DATE", qso.DATE);
                        cmd.Parameters.AddWithValue("@TIME", qso.TIME);
                        cmd.Parameters.AddWithValue("@MODE", qso.MODE);
                        cmd.Parameters.AddWithValue("@BAND", qso.BAND);
                        cmd.Parameters.AddWithValue("@RST", qso.RST);
                        // A null message is written as SQL NULL through DBNull.Value.
                        cmd.Parameters.AddWithValue("@QSLMESSAGE", (object)qso.QSLMESSAGE ?? DBNull.Value);
                        // Stored as current-culture text; ParseADIFToList later reads it back into
                        // DOWNLOADTIME as an unparsed string.
                        cmd.Parameters.AddWithValue("@DOWNLOADTIME", DateTime.Now.ToString());
                        cmd.ExecuteNonQuery();
                    }

                    counter++;
                    // Skips the 10-second pause after the last selected QSO. With 3 selected,
                    // counter becomes 2 and then 3, so the loop waits twice; after the third it
                    // becomes 4 and there is no wait. STATUS is set only after the pause, so the
                    // item shows DOWNLOADING while waiting.
                    if (counter <= QSOCollection.Count(q => q.SELECTED))
                    {
                        Console.WriteLine("Waiting for 10 seconds until next Download...");
                        logger.Trace("10 seconds delay.");
                        await Task.Delay(TimeSpan.FromSeconds(10));
                    }
                    // A failed QSO goes back to NEW and stays SELECTED, so the next run retries
                    // it.
                    qso.STATUS = downloaded ? QSO.enmStatus.OK : QSO.enmStatus.NEW;
                }
            }
            connection.Close();
            // counter - 1 is the number of selected QSOs processed, including ones that failed.
            logger.Trace("<DownloadQSLs> Downloaded {0} eQSL's", counter - 1);
            // The timestamp is updated and persisted even when some or all cards failed.
            LastDownload = DateTime.Now;
            logger.Trace("<DownloadQSLs> Saving last Download date.");
            Properties.Settings.Default.LastDownload = System.DateTime.Now;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Each non-null filter adds one query key. If both archiveOnly and inboxOnly are true, the
        /// later assignment wins and Archive becomes "0".
        /// </summary>
        public async Task GetADIF(DateTime? earliestQSO = null, DateTime? lastQSO = null, DateTime? receivedSince = null,
              bool? confirmedOnly = null, bool? unconfirmedOnly = null, bool? archiveOnly = null, bool? inboxOnly = null,
              bool? hamOnly = null)
        {
            logger.Trace("<GetADIF> Enter");

            try
            {
                var ub = new UriBuilder(@"https://www.eqsl.cc/qslcard/DownloadInBox.cfm");

                var queryCollection = new Dictionary<string, string>
        {
            { "UserName", UserName },
            { "Password", Password },
            { "QTHNickname", QTHNickname }     // may be null
        };

                // The date limits use a month/day/year pattern, while RcvdSince uses a compact
                // year-month-day pattern.
                if (earliestQSO.HasValue) queryCollection["LimitDateLo"] = earliestQSO.Value.ToString("MM/dd/yyyy");
                if (lastQSO.HasValue) queryCollection["LimitDateHi"] = lastQSO.Value.ToString("MM/dd/yyyy");
                if (receivedSince.HasValue) queryCollection["RcvdSince"] = receivedSince.Value.ToString("yyyyMMdd");
                if (confirmedOnly == true) queryCollection["ConfirmedOnly"] = "1";
                if (unconfirmedOnly == true) queryCollection["UnconfirmedOnly"] = "1";
                if (archiveOnly == true) queryCollection["Archive"] = "1";
                if (inboxOnly == true) queryCollection["Archive"] = "0";
                if (hamOnly == true) queryCollection["HAMOnly"] = "1";

                // Entries with null or whitespace values are removed, and every key and value is
                // URL-escaped before being joined with '&'.
                ub.Query = string.Join("&",
                    queryCollection
                        .Where(p => !string.IsNullOrWhiteSpace(p.Value))
                        .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));

                var urlDownloadInInbox = ub.Uri.ToString();

                logger.Info("<GetADIF> Requesting ADIF build for user {0}", UserName);

                // Empty text or text starting with ERROR ends the method early and leaves
                // QSOCollection untouched.
                string adifLocation = await WEBHelper.GeteQSLADIFFileAddressAsync(urlDownloadInInbox);

                if (string.IsNullOrWhiteSpace(adifLocation) ||
                    adifLocation.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase))
                {
                    logger.Error("<GetADIF> eQSL error: {0}", adifLocation);
                    return;
                }

                // The returned location is relative and is joined to the host with a slash.
                var adifContent = await WEBHelper.GetADIFFileAsync(eQSLHPurl + "/" + adifLocation);
                if (string.IsNullOrWhiteSpace(adifContent))
                {
                    logger.Error("<GetADIF> ADIF content empty");
                    return;
                }

                // Parsing runs on the thread pool because it opens SQLite and runs one query per
                // record.
                var parsedQsos = await Task.Run(() => ParseADIFToList(adifContent));

                // Put results into UI-bound collection on UI thread
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    QSOCollection.Clear();
                    foreach (var qso in parsedQsos)
                        QSOCollection.Add(qso);
                    // NewCount is computed inside the dispatcher block, so it is always updated
                    // together with the collection.
                    NewCount = parsedQsos.Count(q => q.STATUS == QSO.enmStatus.NEW);
                });

                // Reads the collection after the dispatcher call has finished.
                logger.Info("<GetADIF> Completed: {0} QSOs, {1} new", QSOCollection.Count, NewCount);
            }
            catch (Exception ex)
            {
                // Every exception ends up here and is only logged, so callers see a normal
                // completion and the collection keeps its earlier contents.
                logger.Error(ex, "<GetADIF> Unhandled exception");
            }
        }


        // Parses ADIF into a List
        private List<QSO> ParseADIFToList(string adif)
        {
            // Returns an empty list for blank input without opening the database.
            var list = new List<QSO>();

            if (string.IsNullOrWhiteSpace(adif))
                return list;

            // chop off header
            var headerEndIndex = adif.IndexOf("<EOH>", StringComparison.OrdinalIgnoreCase);
            // Skips past the five characters of "<EOH>". If no header marker exists, the whole
            // text is treated as records.
            if (headerEndIndex >= 0)
                adif = adif.Substring(headerEndIndex + 5);

            // split by EOR
            var records = System.Text.RegularExpressions.Regex.Split(
                adif,
                "<EOR>",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline
            );

            // Opens its own connection, so it can run on a worker thread independently of
            // DownloadQSLs.
            using var db = new SqliteConnection(@"Data Source=" + databasePath + dbName);
            db.Open();

            foreach (var rec in records)
            {
                var trimmed = rec.Trim();
                // Text after the final <EOR> usually yields an empty piece, which is dropped here.
                if (string.IsNullOrEmpty(trimmed)) continue;

                var qso = new QSO(trimmed);

                // treat missing callsign as invalid-record
                if (string.IsNullOrWhiteSpace(qso.CALL)) continue;

                // The six fields matched here are the same six that DownloadQSLs inserts, so a QSO
                // counts as downloaded only if all six equal a stored row.
                using var cmd = db.CreateCommand();
                cmd.CommandText =
                    "SELECT DOWNLOAD_TIME FROM eQSLDownloader " +
                    "WHERE CALL = @CALL AND DATE = @DATE AND TIME = @TIME " +
                    "AND MODE = @MODE AND BAND = @BAND AND RST = @RST";
                cmd.Parameters.AddWithValue("@CALL", qso.CALL);
                cmd.Parameters.AddWithValue("@DATE", qso.DATE);
                cmd.Parameters.AddWithValue("@TIME", qso.TIME);
                cmd.Parameters.AddWithValue("@MODE", qso.MODE);
                cmd.Parameters.AddWithValue("@BAND", qso.BAND);
                cmd.Parameters.AddWithValue("@RST", qso.RST);

                using var reader = cmd.ExecuteReader();
                // A match marks the QSO DOWNLOADED and unselected; no match marks it NEW and
                // preselects it for DownloadQSLs.
                if (reader.Read())
                {
                    qso.DOWNLOADTIME = reader["DOWNLOAD_TIME"].ToString();
                    qso.STATUS = QSO.enmStatus.DOWNLOADED;
                    qso.SELECTED = false;
                }
                else
                {
                    qso.STATUS = QSO.enmStatus.NEW;
                    qso.SELECTED = true;
                }

                list.Add(qso);
            }

            return list;
        }

        /// <summary>
        /// Produces the GeteQSL request URL. Values are escaped and nulls become empty, while keys
        /// are fixed and left unescaped.
        /// </summary>
        private static string BuildEQslUrl(
       string userName,
       string password,
       string call,
       string band,
       string mode,
       string year,
       string month,
       string day,
       string hour,
       string min)
        {
            var q = new Dictionary<string, string>
    {
        ["Username"] = userName,
        ["Password"] = password,
        ["CallsignFrom"] = call,
        ["QSOBand"] = band,
        ["QSOMode"] = mode,
        ["QSOYear"] = year,
        ["QSOMonth"] = month,
        ["QSODay"] = day,
        ["QSOHour"] = hour,
        ["QSOMinute"] = min
    };

            var query = string.Join("&", q.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value ?? string.Empty)));

            return @"https://www.eqsl.cc/qslcard/GeteQSL.cfm?" + query;
        }

        /// <summary>
        /// Returns true only after the JPEG has been written. Bad date or time, an ERROR reply, a
        /// folder that cannot be created, a failed or timed-out download, or an undecodable image
        /// each log a message and return false.
        /// </summary>
        public async Task<bool> GeteQSL(string call, string band, string mode, string dateYYYYMMDD, string timeHHMMSS, int count, int totalCount)
        {
            // -- validation & parsing --
            var formats = new[] { "yyyyMMdd", "yyyy.MM.dd" };
            // Accepts "20240305" or "2024.03.05"; both give year "2024", month "03" and day "05".
            if (!DateTime.TryParseExact(dateYYYYMMDD, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedDate))
            {
                logger.Error("Invalid date format (expected YYYYMMDD or YYYY.MM.DD): {0}", dateYYYYMMDD);
                return false;
            }

            var year = parsedDate.Year.ToString("0000");
            var month = parsedDate.Month.ToString("00");
            var day = parsedDate.Day.ToString("00");

            // Seconds are parsed but dropped: "143015" and "14:30" both give hour "14" and minute
            // "30".
            var timeFormats = new[] { "HHmmss", "HHmm", "HH:mm:ss", "HH:mm" };
            if (!DateTime.TryParseExact(timeHHMMSS, timeFormats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedTime))
            {
                logger.Error("Invalid time format (expected HHMM, HHMMSS, HH:MM, or HH:MM:SS): {0}", timeHHMMSS);
                return false;
            }

            var ts = parsedTime.TimeOfDay;
            var hour = ts.Hours.ToString("00");
            var minute = ts.Minutes.ToString("00");

            // -- build GeteQSL url --
            var url = BuildEQslUrl(
                userName: UserName,
                password: Password,
                call: call,
                band: band,
                mode: mode,
                year: year,
                month: month,
                day: day,
                hour: hour,
                min: minute
            );

            // get the image URL returned by eQSL
            var fullImageUrl = await WEBHelper.GeteQSLURLAsync(url);
            // WEBHelper signals failure with text starting with ERROR instead of throwing.
            if (fullImageUrl.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase))
            {
                logger.Error("Error retrieving eQSL -> {0}", fullImageUrl);
                return false;
            }

            // -- prepare filename & path --
            var safeCall = call.Replace("/", "_");
            // include username to avoid collisions between different user files
            // User "U", call "X1Y/P", band "20M", mode "FT8", date "20240305", time "1430" gives
            // "U_X1Y_P_20M_FT8_20240305_1430.jpg". Fetching the same QSO again overwrites that
            // file.
            var filename = $"{UserName}_{safeCall}_{band}_{mode}_{dateYYYYMMDD.Replace("/", "")}_{hour}{minute}.jpg";

            var fullPath = Path.Combine(DownloadPath, filename);

            // ensure folder exists
            try
            {
                // Does nothing if the folder already exists.
                Directory.CreateDirectory(DownloadPath);
            }
            catch (Exception ex)
            {
                logger.Error("Cannot create download folder '{0}': {1}", DownloadPath, ex.Message);
                return false;
            }

            // -- download the image (HTTP GET) --
            byte[] imageBytes;
            try
            {
                // A new client with a 30-second timeout is created per card; a timeout surfaces as
                // TaskCanceledException, which is handled separately below.
                using var http = new HttpClient() { Timeout = TimeSpan.FromSeconds(30) };

                // After ConfigureAwait(false) the rest of the method may continue off the UI
                // thread, and none of the remaining steps touch UI objects.
                imageBytes = await http.GetByteArrayAsync(fullImageUrl).ConfigureAwait(false);
                logger.Trace("Downloaded {0} bytes from {1}", imageBytes.Length, fullImageUrl);
            }
            catch (TaskCanceledException)
            {
                logger.Error("Timeout downloading eQSL image -> {0}", fullImageUrl);
                return false;
            }
            catch (Exception ex)
            {
                logger.Error("HTTP error downloading eQSL image -> {0}. Exception: {1}", fullImageUrl, ex.Message);
                return false;
            }

            // -- convert PNG -> JPG using ImageSharp --
            try
            {
                // Load the PNG (any supported format works)
                using (var image = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(imageBytes))
                {
                    // Save as JPEG
                    await image.SaveAsync(fullPath, new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder());
                    // Bytes that cannot be decoded as an image throw, and the catch below returns
                    // false.
                    logger.Info("eQSL image saved -> {0}", fullPath);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to save eQSL image -> {0}. Exception: {1}", fullPath, ex.Message);
                return false;
            }

            try
            {
                // Notify shell so Windows clears its thumbnail cache for this file
                const uint SHCNE_UPDATEITEM = 0x00002000;
                // SHCNE_UPDATEITEM reports a changed single item, and SHCNF_PATHW marks dwItem1 as
                // a wide-character path, matching the Unicode marshalling of the import.
                const uint SHCNF_PATHW = 0x0005;
                SHChangeNotify(
                    SHCNE_UPDATEITEM,
                    SHCNF_PATHW,
                    fullPath,
                    nint.Zero);
            }
            catch
            {
                // Do not fail the downloader if notification is unsuccessful
            }
            // Reached only after the image has been saved; notification errors are ignored above.
            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Raises the event with the property's name so bound WPF controls refresh.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
