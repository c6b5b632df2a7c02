using System.Windows;

namespace BELNOLIN.eQSLDownloader
{
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application
    {
    }
}
