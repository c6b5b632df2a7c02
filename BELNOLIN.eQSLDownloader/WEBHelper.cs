/*
 * Downloads eQSL pages, ADIF log text and card images over HTTP, and pulls links out of the
 * returned HTML. The async methods send their requests through the shared static httpClient. Most
 * of them log failures and return null instead of throwing. The two eQSL scrapers fetch a page
 * through GetWebPageResponseAsync and then search its text for a link. They return either the link
 * or a message starting with "ERROR: ", so callers tell the two apart by that prefix.
 * ParseEQslImageUrl does a similar search on text it is given, and DownloadeQSLFile is a blocking
 * version that lets exceptions reach the caller.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;

namespace BELNOLIN.eQSLDownloader;

public class WEBHelper
{
    public static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    private static readonly HttpClient _httpClient = CreateHttpClient();

    /// <summary>
    /// Builds a client that decompresses gzip and deflate responses, gives up after 30 seconds and
    /// sends a fixed User-Agent header on every request.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };

        var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        client.DefaultRequestHeaders.UserAgent.ParseAdd("qslexchange/1.0 (+https://qslexchange.com)");

        return client;
    }

    /// <summary>
    /// One static instance serves every async request in this class, so connections are reused
    /// across calls and each request is limited to 30 seconds.
    /// </summary>
    static readonly HttpClient httpClient = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(30)
    };


    /// <summary>
    /// Any failure is logged and returned as null, so callers must check for null rather than
    /// catch. That includes network errors, error status codes and bytes that do not decode as an
    /// image.
    /// </summary>
    public static async Task<Bitmap?> DownloadeQSLFileAsync(string imageUrl)
    {
        logger.Trace("Downloading eQSL image. URL -> {0}", imageUrl);

        try
        {
            // Not disposed here: the bitmap reads from this stream for as long as it lives.
            var stream = new MemoryStream(
                await httpClient.GetByteArrayAsync(imageUrl));

            var bmp = new Bitmap(stream);

            logger.Trace("eQSL image downloaded successfully");
            return bmp;
        }
        catch (Exception ex)
        {
            logger.Error("Error downloading eQSL image. Message -> {0}", ex.Message);
            return null;
        }
    }

    public static async Task<string?> GetADIFFileAsync(string url)
    {
        logger.Trace("Downloading ADIF file from {0}", url);

        try
        {
            var response = await httpClient.GetAsync(url);
            // A non-success status throws here and ends in the catch, so an error page body is
            // never returned as ADIF content.
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync();

            logger.Trace("ADIF file downloaded successfully, length {0}", content.Length);
            return content;
        }
        catch (Exception ex)
        {
            logger.Error("Error downloading ADIF file. Message -> {0}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Every return path in this method gives a non-null string. A failed or empty fetch becomes an
    /// "ERROR: " message, while exceptions from HTML parsing propagate to the caller.
    /// </summary>
    public static async Task<string?> GeteQSLURLAsync(string url)
    {
        var html = await GetWebPageResponseAsync(url);

        if (string.IsNullOrWhiteSpace(html))
        {
            return "ERROR: Empty response from eQSL";
        }


        // The already fetched HTML is loaded from memory into an AngleSharp document, so no second
        // request is made.
        var context = AngleSharp.BrowsingContext.New(
            AngleSharp.Configuration.Default);

        var document = await context.OpenAsync(
            req => req.Content(html));

        // Only the first img element in the page is used, whatever it shows.
        var imgNode = document.QuerySelector("img");

        if (imgNode == null)
        {
            logger.Error("eQSL image not found in HTML");
            logger.Trace("eQSL HTML response:\n{0}", document.DocumentElement.OuterHtml);
            return "ERROR: eQSL image not found";
        }

        string? src = imgNode.GetAttribute("src");

        if (string.IsNullOrWhiteSpace(src))
        {
            logger.Error("eQSL image src attribute missing");
            return "ERROR: eQSL image src missing";
        }
        // Make relative URLs absolute
        if (src.StartsWith("/"))
        {
            // A root-relative path such as "/cards/x.jpg" gets the eQSL host put in front; any
            // other form of src is returned unchanged.
            src = "https://www.eqsl.cc" + src;
        }

        logger.Trace("Parsed eQSL image URL -> {0}", src);

        return src;
    }

    /// <summary>
    /// Checks for the build-success sentence first. If that sentence is missing, it uses the text
    /// of the page's first h3 heading as the error message.
    /// </summary>
    public static async Task<string?> GeteQSLADIFFileAddressAsync(string url)
    {
        logger.Trace("Enter GeteQSLADIFFileAddress");

        string? response;

        try
        {
            response = await GetWebPageResponseAsync(url);
        }
        catch (Exception ex)
        {
            logger.Error<Exception>("GetWebPageResponse failed", ex);
            return "ERROR: Unable to fetch eQSL response";
        }

        if (string.IsNullOrWhiteSpace(response))
        {
            logger.Error("Empty response received from eQSL");
            return "ERROR: Empty response from eQSL";
        }

        // Success detection
        if (response.Contains("Your ADIF log file has been built", StringComparison.OrdinalIgnoreCase))
        {
            logger.Trace("eQSL indicates ADIF file was built");

            // This finds the first ".adi" anywhere in the page, not necessarily the one nearest
            // the success sentence.
            int endIndex = response.IndexOf(".adi", StringComparison.OrdinalIgnoreCase);

            if (endIndex < 0)
            {
                logger.Error("ADIF success message found but no .adi link present");
                return "ERROR: ADIF link not found";
            }

            int startIndex = response.LastIndexOf(@"href=""", endIndex, StringComparison.OrdinalIgnoreCase);

            if (startIndex < 0)
            {
                logger.Error("href attribute not found before .adi");
                return "ERROR: ADIF href not found";
            }

            startIndex += 6; // skip href="

            // Worked example: if href=" starts at index 10, startIndex becomes 16. For
            // "/x/log.adi", ".adi" is at index 22, so the length is 22 + 4 - 16 = 10, which yields
            // "/x/log.adi".
            var adifPath = response.Substring(startIndex, endIndex + 4 - startIndex);

            logger.Trace("Parsed ADIF file path -> {0}", adifPath);

            return adifPath;
        }

        // Error detection
        var h3Start = response.IndexOf("<h3>", StringComparison.OrdinalIgnoreCase);
        var h3End = response.IndexOf("</h3>", StringComparison.OrdinalIgnoreCase);

        if (h3Start >= 0 && h3End > h3Start)
        {
            // For "<h3>No such user</h3>", the text between the tags is trimmed and returned as
            // "ERROR: No such user".
            var error = response.Substring(h3Start + 4, h3End - (h3Start + 4)).Trim();

            logger.Warn("eQSL returned error -> {0}", error);

            return "ERROR: " + error;
        }

        logger.Error("Unrecognized eQSL response format");

        return "ERROR: Unrecognized eQSL response";
    }

    /// <summary>
    /// Blocks the calling thread until the request finishes, and returns null on any failure, as
    /// GetWebPageResponseAsync does.
    /// </summary>
    public static string? GetADIFFile(string url)
    {
        logger.Trace("Entering 'GetADIFFile(url) procedure. URL -> {0}", url);
        string? adifFile = WEBHelper.GetWebPageResponseAsync(url).GetAwaiter().GetResult();
        logger.Trace("Exit 'GetADIFFile(url) procedure. response -> {0}", adifFile);
        return adifFile;
    }

    public static (bool Success, string Url, string Error) ParseEQslImageUrl(string response)
    {
        // A response without "NO ERRORS" counts as a failure. The message is taken from the first
        // "ERROR" to the end, with line breaks removed.
        if (!response.Contains("NO ERRORS", StringComparison.OrdinalIgnoreCase))
        {
            int errIdx = response.IndexOf("ERROR", StringComparison.OrdinalIgnoreCase);

            if (errIdx >= 0)
            {
                string clean = response
                    .Substring(errIdx)
                    .Replace("\n", "")
                    .Replace("\r", "")
                    .Trim();

                return (false, string.Empty, clean);
            }

            return (false, string.Empty, "Unknown eQSL error");
        }

        int jpgIdx = response.IndexOf(".jpg", StringComparison.OrdinalIgnoreCase);

        if (jpgIdx < 0)
            return (false, string.Empty, "eQSL image not found");

        int srcIdx = response.LastIndexOf("src=\"", jpgIdx, StringComparison.OrdinalIgnoreCase);

        if (srcIdx < 0)
            return (false, string.Empty, "IMG src not found");

        srcIdx += 5;

        // Worked example: in src="/a/b.jpg", srcIdx moves from 0 to 5 and ".jpg" is at 9. The
        // length is 9 + 4 - 5 = 8, which yields "/a/b.jpg".
        string url = response.Substring(srcIdx, (jpgIdx + 4) - srcIdx);

        return (true, url, string.Empty);
    }


    /// <summary>
    /// This is the fetch used by both scrapers. Timeouts, network errors and non-success statuses
    /// are all logged and returned as null.
    /// </summary>
    public static async Task<string?> GetWebPageResponseAsync(string url)
    {
        logger.Trace("Entering GetWebPageResponseAsync. URL -> {0}", url);
        try
        {
            using var response = await httpClient.GetAsync(url);

            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync();

            logger.Trace("Exit GetWebPageResponseAsync. Content length -> {0}", content.Length);

            return content;
        }
        catch (Exception ex)
        {
            logger.Error("HTTP error. Message -> {0}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Unlike DownloadeQSLFileAsync, this method catches nothing: failed requests and bad image
    /// data throw to the caller.
    /// </summary>
    public static Bitmap DownloadeQSLFile(string url)
    {
        using var response = WebRequest.Create(url).GetResponse();
        // The bitmap reads from its stream for as long as it lives, so it gets a copy that stays
        // open after the response is closed.
        var stream = new MemoryStream();
        response.GetResponseStream().CopyTo(stream);
        return new Bitmap(stream);
    }


}
