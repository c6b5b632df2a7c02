/*
 * Asks a web endpoint for the latest release of a named package and reports whether it is newer
 * than the version passed in. The reply is read as text, stripped of enclosing brackets, and
 * parsed as one JSON object into a Version. Its CurrentVersion is then compared with the local
 * version, and when it is newer a message box can be shown. Every failure is logged and turned
 * into false, so callers cannot tell an unreachable server from an up-to-date one.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.IO;
using System.Net;
using System.Windows;

namespace BELNOLIN.Common
{
    public static class VersionCheck
    {
        public static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private const string URL = "https://updates.example/Tools/API/Version.php?package=";

        /// <summary>
        /// Check version via REST API
        /// </summary>
        public static bool GetCurrentVersion(string softwarePackage, string version, bool showMessage = true)
        {
            logger.Trace($"Entering GetCurrentVersion procedure");
            logger.Info($"Software Package: {softwarePackage}; Application version: {version}");

            bool ret = false;

            try
            {
                HttpWebRequest requestObj = (HttpWebRequest)WebRequest.Create(URL + softwarePackage);
                requestObj.Method = "Get";
                // The request carries fixed Basic credentials, Base64-encoded from bytes in the
                // system default encoding.
                requestObj.Headers["Authorization"] = "Basic " + Convert.ToBase64String(System.Text.Encoding.Default.GetBytes("API_USER:API_PASSWORD"));
                logger.Trace("requestObj created: URI:{0}", requestObj.RequestUri);

                // A non-success HTTP status throws a WebException here, which the handler below
                // logs as the API being unreachable.
                HttpWebResponse responseObj = (HttpWebResponse)requestObj.GetResponse();

                string responseStr = null;
                using (Stream stream = responseObj.GetResponseStream())
                {
                    StreamReader sr = new StreamReader(stream);
                    responseStr = sr.ReadToEnd();
                    sr.Close();
                }
                // Removes the leading '[' and trailing ']' so a one-element JSON array parses as
                // an object. An empty array "[]" leaves an empty string, which JObject.Parse
                // rejects with a JsonReaderException.
                responseStr = responseStr.TrimStart(new[] { '[' }).TrimEnd(new[] { ']' });
                logger.Trace("CurrenVersion API response: {0}", responseStr);

                Version online = new Version();
                JObject json = JObject.Parse(responseStr);
                if (json.Count > 0)
                {
                    // Properties are matched by name and unknown ones are ignored. Any field
                    // absent from the reply stays null in online.
                    foreach (JProperty item in json.Children())
                    {
                        switch (item.Name)
                        {
                            case "SoftwarePackage":
                                online.SoftwarePackage = json["SoftwarePackage"].Value<string>();
                                break;
                            case "CurrentVersion":
                                online.CurrentVersion = json["CurrentVersion"].Value<string>();
                                break;
                            case "ReleaseDate":
                                online.ReleaseDate = json["ReleaseDate"].Value<string>();
                                break;
                        }
                    }
                }

                // Only a newer version on the server counts; a reply without a version is not one.
                System.Version.TryParse(version, out var local);
                if (System.Version.TryParse(online.CurrentVersion, out var current) && current > local)
                {
                    ret = true;
                    if (showMessage)
                    {
                        logger.Info("New version Available");
                        MessageBox.Show("New version available!\nVersion " + online.CurrentVersion + " was released on " + online.ReleaseDate + ".\nCheck out what's new in this release!", softwarePackage, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                return ret;
            }
            catch (JsonReaderException)
            {
                logger.Info($"CurrentVersion API returned no result(s).");
                return false;
            }
            catch (WebException)
            {
                logger.Info($"CurrentVersion API not reachable");
                return false;
            }
            catch (Exception ex)
            {
                logger.Error("Error occured: {0}", ex);
                return false;
            }
            finally
            {
                logger.Trace($"Exiting GetCurrentVersion procedure");
            }
        }
    }

    /// <summary>
    /// Holds the fields read from the version reply. ReleaseDate is kept as text and shown
    /// unchanged in the message.
    /// </summary>
    public class Version
    {
        public string SoftwarePackage { get; set; }
        public string CurrentVersion { get; set; }
        public string ReleaseDate { get; set; }
    }
}
