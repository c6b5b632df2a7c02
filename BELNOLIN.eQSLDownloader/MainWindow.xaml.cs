/*
 * Lets the user pick search filters, fetches matching eQSLs through one eQSLConnector and then
 * calls its DownloadQSLs. The constructor creates that connector and makes it the DataContext. It
 * passes the same instance to the settings dialog, so edits made there show up here without
 * copying. Console output is redirected into the log box, which scrolls to its end on every
 * change. Settings and the database schema are checked when the group box loads.
 */
using MahApps.Metro;
using MahApps.Metro.Controls;
using NLog;
using BELNOLIN.Common;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Xml;

namespace BELNOLIN.eQSLDownloader
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        public static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private eQSLConnector connector;
        private LogConsoleOutput consoleLogger;
        public MainWindow()
        {
            InitializeComponent();

            logger.Info("BELNOLIN.eQSLDownloader started");
            BELNOLIN.Common.VersionCheck.GetCurrentVersion(this.GetType().Namespace, FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion, true);
            // Everything later written with Console.Write or Console.WriteLine, here and in other
            // classes, goes to edtLogBox through this writer instead of a console.
            consoleLogger = new LogConsoleOutput(edtLogBox);
            Console.SetOut(consoleLogger);
            Console.WriteLine("eQSL downloader started.");
            connector = new eQSLConnector();
            DataContext = connector;
            // PasswordBox.Password is not a dependency property and cannot be bound, so the value
            // is copied in by hand here and after each settings dialog, and copied back in
            // edtPassword_PasswordChanged.
            edtPassword.Password = connector.Password;
            dtpEarliestQSO.SelectedDate = DateTime.Now;
            // Filters out an unset or default timestamp: DateTime.MinValue lies before now minus
            // 2000 years, so it fails this test and leaves the received-since filter off, while a
            // real earlier run turns the filter on with that day's date.
            if (connector.LastDownload != null && connector.LastDownload > DateTime.Now.AddYears(-2000))
            {
                chbReceivedSince.IsChecked = true;
                dtpReceivedSince.SelectedDate = ((DateTime)connector.LastDownload).Date;
            }
        }
        private void CheckSettings()
        {
            // Opens the settings dialog modally if any of the four required values is null or
            // empty; afterwards the password box is refreshed because the dialog writes the
            // password straight into the shared connector.
            if (string.IsNullOrEmpty(connector.UserName) | string.IsNullOrEmpty(connector.Password) | string.IsNullOrEmpty(connector.DownloadPath) | string.IsNullOrEmpty(connector.DatabasePath))
            {
                Window settingsWindow = new frmSettings(connector);
                settingsWindow.Owner = this;
                settingsWindow.ShowDialog();
                edtPassword.Password = connector.Password;
            }
        }

        private async void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("Download Button clicked.");
            // Every filter starts as null and gets a value only when its checkbox is ticked; the
            // flag filters become true or stay null, never false, so an unticked box means no
            // filter at all.
            DateTime? earliest = null;
            DateTime? last = null;
            DateTime? received = null;
            bool? confirmed = null;
            bool? unconfirmed = null;
            bool? archive = null;
            bool? inbox = null;
            bool? hamOnly = null;
            if (chbEarliestQSO.IsChecked == true)
            {
                earliest = dtpEarliestQSO.SelectedDate;
            }
            if (chbLastQSO.IsChecked == true)
            {
                last = dtpLatestQSO.SelectedDate;
            }
            if (chbReceivedSince.IsChecked == true)
            {
                received = dtpReceivedSince.SelectedDate;
            }
            if (chbConfirmedOnly.IsChecked == true)
            {
                confirmed = true;
            }
            if (chbUnconfirmedOnly.IsChecked == true)
            {
                unconfirmed = true;
            }
            if (chbArchive.IsChecked == true)
            {
                archive = true;
            }
            if (chbInbox.IsChecked == true)
            {
                inbox = true;
            }
            if (chbHAMOnly.IsChecked == true)
            {
                hamOnly = true;
            }
            // Cleared before the await so results from an earlier search are not mixed into the
            // count shown below.
            connector.QSOCollection.Clear();
            await connector.GetADIF(earliest, last, received, confirmed, unconfirmed, archive, inbox, hamOnly);
            tbQSOFound.Text = connector.QSOCollection.Count + " eQSLs found, " + connector.NewCount + " new.";
            if (connector.QSOCollection.Count > 0)
            {
                btnDownloadQSL.IsEnabled = true;
            }

        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            // The WinForms folder dialog is used here; cancelling leaves DownloadPath as it was.
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                connector.DownloadPath = dialog.SelectedPath;
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            Window settingsWindow = new frmSettings(connector);
            settingsWindow.Owner = this;
            settingsWindow.ShowDialog();
            edtPassword.Password = connector.Password;
        }

        private void edtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            connector.Password = edtPassword.Password;
        }


        private void mniAbout_Click(object sender, RoutedEventArgs e)
        {
            Window about = new frmAbout();
            about.Owner = this;
            about.ShowDialog();
        }

        private void mniExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void edtLogBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            edtLogBox.ScrollToEnd();
        }

        /// <summary>
        /// Checking one box of a pair clears and disables the other, and unchecking re-enables it;
        /// chbArchive and chbInbox follow the same pattern, so the user can tick only one box of
        /// each pair at a time.
        /// </summary>
        private void chbConfirmedOnly_Checked(object sender, RoutedEventArgs e)
        {
            chbUnconfirmedOnly.IsChecked = false;
            chbUnconfirmedOnly.IsEnabled = false;
        }

        private void chbConfirmedOnly_Unchecked(object sender, RoutedEventArgs e)
        {
            chbUnconfirmedOnly.IsEnabled = true;
        }

        private void chbUnconfirmedOnly_Checked(object sender, RoutedEventArgs e)
        {
            chbConfirmedOnly.IsChecked = false;
            chbConfirmedOnly.IsEnabled = false;
        }

        private void chbUnconfirmedOnly_Unchecked(object sender, RoutedEventArgs e)
        {
            chbConfirmedOnly.IsEnabled = true;
        }

        private void chbArchive_Checked(object sender, RoutedEventArgs e)
        {
            chbInbox.IsChecked = false;
            chbInbox.IsEnabled = false;
        }

        private void chbArchive_Unchecked(object sender, RoutedEventArgs e)
        {
            chbInbox.IsEnabled = true;
        }

        private void chbInbox_Checked(object sender, RoutedEventArgs e)
        {
            chbArchive.IsChecked = false;
            chbArchive.IsEnabled = false;
        }

        private void chbInbox_Unchecked(object sender, RoutedEventArgs e)
        {
            chbArchive.IsEnabled = true;
        }

        /// <summary>
        /// The button is enabled by btnDownload_Click once a search finds at least one eQSL.
        /// </summary>
        private void btnDownloadQSL_Click(object sender, RoutedEventArgs e)
        {
            connector.DownloadQSLs();
        }

        /// <summary>
        /// Runs CheckSettings first so DatabasePath can be filled in before the schema check;
        /// DBSchema.xml is loaded from the working directory, and XmlDocument.Load throws if it is
        /// missing.
        /// </summary>
        private void GroupBox_Loaded(object sender, RoutedEventArgs e)
        {
            CheckSettings();
            XmlDocument DBSchema = new XmlDocument();
            DBSchema.Load("DBSchema.xml");
            DBHelper.CheckDatabase(connector.DatabasePath, DBSchema);
        }
    }
}
