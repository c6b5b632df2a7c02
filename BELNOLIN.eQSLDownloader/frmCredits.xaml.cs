using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
// ReSharper disable once RedundantUsingDirective
using MahApps.Metro.Controls;

namespace BELNOLIN.eQSLDownloader
{
    /// <summary>
    /// Interaction logic for frmCredits.xaml
    /// </summary>
    /// <inheritdoc cref="Window"/>
    public partial class frmCredits
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="frmCredits"/> class.
        /// </summary>
        /// <inheritdoc cref="Window"/>
        public frmCredits()
        {
            InitializeComponent();

            // Image paths start with a backslash and are turned into image sources by the binding
            // in the Image column; each file must exist under Resources or that row shows no icon.
            var list = new List<Resource>
            {
                new() { Link = "https://icon-library.com/icon/free-downloads-icon-7.html", Image = "\\Resources\\download.ico", Text = "Free Downloads Icon # 180113" },
                new() { Link = "https://www.iconarchive.com/show/ravenna-3d-icons-by-double-j-design/Settings-icon.html", Image = "\\Resources\\settings.ico", Text = "iconarchive.com" },
                new() { Link = "https://www.iconarchive.com/show/oxygen-icons-by-oxygen-icons.org/Actions-system-shutdown-icon.html", Image = "\\Resources\\shutdown.ico", Text = "iconarchive.com" },
                new() { Link = "https://www.iconarchive.com/show/oxygen-icons-by-oxygen-icons.org/Categories-system-help-icon.html", Image = "\\Resources\\help.ico", Text = "iconarchive.com" },
                new() { Link = "https://www.iconarchive.com/show/oxygen-icons-by-oxygen-icons.org/Actions-process-stop-icon.html", Image = "\\Resources\\stop.ico", Text = "iconarchive.com" },
                new() { Link = "https://www.iconarchive.com/show/oxygen-icons-by-oxygen-icons.org/Actions-document-save-as-icon.html", Image = "\\Resources\\save.ico", Text = "iconarchive.com" },
                new() { Link = "https://www.flaticon.com/free-icons/humanitarian-help", Image = "\\Resources\\donation.png", Text = "Humanitarian help icons created by Freepik - Flaticon" },
                new() { Link = "https://www.flaticon.com/free-icons/time-and-date", Image = "\\Resources\\time.ico", Text = "Time and date icons created by Freepik - Flaticon" },
                new() { Link = "https://www.flaticon.com/free-icons/exclamation-mark", Image = "\\Resources\\exclamation-mark.ico", Text = "Exclamation mark icons created by arnikahossain - Flaticon" }
            };

            // The grid is read-only and the list is never changed afterwards, so a plain List
            // without change notification is enough.
            dgResources.ItemsSource = list;
        }

        /// <summary>
        /// btnClose_Click mouse click on button close
        /// </summary>
        /// <param name="sender">see XAML function declaration</param>
        /// <param name="e">see XAML function declaration</param>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// link click on HTML Url
        /// </summary>
        /// <param name="sender">see declaration in .xaml function</param>
        /// <param name="e">see declaration in .xaml function</param>
        private void linkClick(object sender, RoutedEventArgs e)
        {
            // Each Hyperlink in the Resource column raises this through the ElementStyle
            // EventSetter; NavigateUri comes from the row's Link string, so the cast holds only
            // while the column stays a DataGridHyperlinkColumn.
            var link = ((Hyperlink)e.OriginalSource).NavigateUri;

            // Work-around imposed by Microsoft
            using var p = new Process();
            // On .NET Core and later UseShellExecute defaults to false, so a URL passed as the
            // file name would not open; true hands it to the shell's default browser, and
            // ErrorDialog shows a Windows error box if the shell cannot open it.
            p.StartInfo = new ProcessStartInfo(link.ToString())
            {
                UseShellExecute = true,
                ErrorDialog = true
            };

            // The browser runs on its own, so disposing the Process object at method end releases
            // only the handle and leaves the browser open.
            p.Start();
        }
    }

    /// <summary>
    /// Contains all necessary resource informations
    /// </summary>
    public class Resource
    {
        /// <summary>
        /// Gets or sets path and filename of image
        /// </summary>
        public string Image { get; set; }

        /// <summary>
        /// Gets or sets link to resource
        /// </summary>
        public string Link { get; set; }

        /// <summary>
        /// Gets or sets title of resource
        /// </summary>
        public string Text { get; set; }
    }
}
