/*
 * Shows the license text, kept as an RTF string resource, in a rich text box.
 */
using MahApps.Metro;
using MahApps.Metro.Controls;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media.Effects;


namespace BELNOLIN.eQSLDownloader
{
    public partial class frmLicense : MetroWindow
    {

        public frmLicense()
        {
            InitializeComponent();
            // The string is turned back into bytes and loaded as RTF into the box's current
            // selection.
            MemoryStream stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.License));
            rtbLicense.Selection.Load(stream, DataFormats.Rtf);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
