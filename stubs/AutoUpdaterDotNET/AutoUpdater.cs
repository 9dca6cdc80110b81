/*
 * Stand-in for the Autoupdater.NET.Official package, which the package registry does not serve.
 * It holds only the members the program calls. Start reads an XML feed of the form
 * <item><version>1.2.3.4</version><url>https://…/setup.exe</url></item> in the background and
 * reports through CheckForUpdateEvent; DownloadUpdate fetches the installer, starts it and ends
 * the program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    /// <summary>
    /// User name and password sent as HTTP basic authentication.
    /// </summary>
    public class BasicAuthentication
    {
        private readonly string _username;
        private readonly string _password;

        public BasicAuthentication(string username, string password)
        {
            _username = username;
            _password = password;
        }

        internal void Apply(HttpRequestMessage request)
        {
            string token = Convert.ToBase64String(Encoding.UTF8.GetBytes(_username + ":" + _password));
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", token);
        }
    }

    /// <summary>
    /// The result of an update check. CurrentVersion is the feed's version, empty when the feed
    /// could not be had.
    /// </summary>
    public class UpdateInfoEventArgs : EventArgs
    {
        public string CurrentVersion { get; internal set; } = string.Empty;

        public bool IsUpdateAvailable { get; internal set; }

        internal string DownloadURL { get; set; }
    }

    public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

    public delegate void ApplicationExitEventHandler();

    public static class AutoUpdater
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        public static BasicAuthentication BasicAuthXML { get; set; }

        public static BasicAuthentication BasicAuthDownload { get; set; }

        /// <summary>
        /// Kept for the callers that set it; this stand-in shows no changelog.
        /// </summary>
        public static BasicAuthentication BasicAuthChangeLog { get; set; }

        public static event CheckForUpdateEventHandler CheckForUpdateEvent;

        public static event ApplicationExitEventHandler ApplicationExitEvent;

        /// <summary>
        /// Returns at once; the feed is read on a background thread and CheckForUpdateEvent is
        /// raised there with the outcome.
        /// </summary>
        public static void Start(string appCast)
        {
            Task.Run(() => CheckForUpdate(appCast));
        }

        private static void CheckForUpdate(string appCast)
        {
            UpdateInfoEventArgs args = new UpdateInfoEventArgs();
            try
            {
                XElement item = XDocument.Load(Get(appCast, BasicAuthXML).ReadAsStream()).Descendants("item").First();
                Version available = new Version(item.Element("version").Value.Trim());

                args.DownloadURL = item.Element("url").Value.Trim();
                args.CurrentVersion = available.ToString();
                args.IsUpdateAvailable = available > Assembly.GetEntryAssembly().GetName().Version;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Update feed could not be read: " + ex.Message);
                args = new UpdateInfoEventArgs();
            }

            CheckForUpdateEvent?.Invoke(args);
        }

        /// <summary>
        /// Downloads the installer named by the feed into the temp folder, starts it, raises
        /// ApplicationExitEvent and ends the process. A failed download throws to the caller.
        /// </summary>
        public static bool DownloadUpdate(UpdateInfoEventArgs args)
        {
            Uri downloadUri = new Uri(args.DownloadURL);
            string installerPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(downloadUri.LocalPath));

            using (Stream download = Get(args.DownloadURL, BasicAuthDownload).ReadAsStream())
            using (FileStream file = File.Create(installerPath))
            {
                download.CopyTo(file);
            }

            Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
            ApplicationExitEvent?.Invoke();
            Environment.Exit(0);
            return true;
        }

        private static HttpContent Get(string url, BasicAuthentication authentication)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            authentication?.Apply(request);

            HttpResponseMessage response = _httpClient.Send(request);
            response.EnsureSuccessStatusCode();
            return response.Content;
        }
    }
}
