/*
 * Edits the connector it is given, which is the caller's own instance, and saves its values on
 * Save. Password changes reach the connector at once, so closing without saving still keeps them
 * in memory.
 */
using BELNOLIN.Common;
using System.Windows;
using System.Xml;

namespace BELNOLIN.eQSLDownloader
{
    public partial class frmSettings
    {
        public eQSLConnector connector;
        public frmSettings(eQSLConnector connector)
        {
            InitializeComponent();
            this.connector = connector;
            DataContext = connector;
            edtPassword.Password = connector.Password;
        }

        private void edtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            connector.Password = edtPassword.Password;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.UserName = connector.UserName;
            // Only the password passes through Encryption.Encrypt before being stored; the other
            // values are saved as they are.
            Properties.Settings.Default.Password = Encryption.Encrypt(connector.Password);
            Properties.Settings.Default.DownloadPath = connector.DownloadPath;
            Properties.Settings.Default.DatabasePath = connector.DatabasePath;
            Properties.Settings.Default.QTHNickname = connector.QTHNickname;
            Properties.Settings.Default.Save();
            // The schema check runs after Save, so the settings are already written even if
            // loading DBSchema.xml or the check throws and the window stays open.
            XmlDocument DBSchema = new XmlDocument();
            DBSchema.Load("DBSchema.xml");
            DBHelper.CheckDatabase(connector.DatabasePath, DBSchema);
            Close();
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                connector.DownloadPath = dialog.SelectedPath;
            }
        }

        private void btnDBBrowse_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // DatabasePath receives a folder, not a file, from the same folder dialog used for
                // DownloadPath.
                connector.DatabasePath = dialog.SelectedPath;
            }
        }
    }
}
