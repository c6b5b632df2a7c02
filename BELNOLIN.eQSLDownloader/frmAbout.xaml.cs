/*
 * Shows the About window: it displays the assembly version, opens hyperlinks and the donation page
 * in the default handler, and opens the license and credits windows modally.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using MahApps.Metro.Controls;

namespace BELNOLIN.eQSLDownloader;

/// <summary>
/// About window
/// </summary>
public partial class frmAbout : MetroWindow
{
	public frmAbout()
	{
		InitializeComponent();

        // Set version
        var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        // Remove last two digits by taking substring
        version = version.Substring(0, version.Length - 2);
        txtVersion.Text = "Version: " + version;
    }

    private void Hyperlink_RequestNavigate(object sender,
                    System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the operating system open the URL in the default browser; marking
        // the event handled stops WPF from navigating itself.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
        {
            UseShellExecute = true
        });
        e.Handled = true;
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
    private void btnLicense_Click(object sender, RoutedEventArgs e)
    {
        var license = new frmLicense();
        // ShowDialog blocks this window until the license window is closed.
        license.ShowDialog();
    }

    private void btnCredits_Click(object sender, RoutedEventArgs e)
    {
        var credits = new frmCredits();
        credits.ShowDialog();
    }

    private void btnDonate_Click(object sender, RoutedEventArgs e)
    {
        ProcessStartInfo psi = new ProcessStartInfo("https://www.hamtools.example/donate/");
        psi.UseShellExecute = true;
        Process.Start(psi);
    }
}
