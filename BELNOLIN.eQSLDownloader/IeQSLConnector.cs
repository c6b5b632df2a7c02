/*
 * Declares what an eQSL connector offers: a bulk download, an ADIF log fetch with optional date
 * and flag filters, and a single card fetch returning a bool.
 */
namespace BELNOLIN.eQSLDownloader
{
    public interface IeQSLConnector
    {
        void DownloadQSLs();

        Task GetADIF(DateTime? earliestQSO = null, DateTime? lastQSO = null, DateTime? receivedSince = null,
              bool? confirmedOnly = null, bool? unconfirmedOnly = null, bool? archiveOnly = null, bool? inboxOnly = null,
              bool? hamOnly = null);

        Task<bool> GeteQSL(string call, string band, string mode, string dateYYYYMMDD, string timeHHMMSS, int count, int totalCount);
    }
}
