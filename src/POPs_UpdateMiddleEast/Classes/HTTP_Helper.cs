/*
 * Fetches update files from an HTTP server that uses Basic authentication. The constructor builds
 * the server root and the Authorization header once, and each request gets a new WebClient that
 * carries that header. The versions list is fetched synchronously and returned as text. Each
 * Download_ method maps to a relative path and starts an asynchronous file download that reports
 * its progress, completion or failure only through the three events. Handlers must be attached
 * before a download starts, and the event arguments do not say which of several concurrent
 * downloads they belong to.
 */
using System;
using System.Net;
using System.Text;

namespace POPs_UpdateMiddleEast.Classes
{
    //the update server: versions.xml and POPsMEARunner.exe at the root,
    //{v}/Files.zip, {v}/SQL.zip, {v}/MEA.zip and {v}/POPs.zip for each version
    public class HTTP_Helper
    {
        readonly string server;
        readonly string authorization;

        public event Action<int> DownloadProgress;
        public event Action DownloadDataComplete;
        public event Action<Exception> DownloadError;

        public HTTP_Helper(string server, string username, string password)
        {
            // Trimming and then appending one slash means a root written as ".../updates" or
            // ".../updates/" both end in exactly one slash, so relative paths such as
            // "1023/Files.zip" join without a doubled or missing separator.
            this.server = server.TrimEnd('/') + "/";
            // This is the Basic scheme, the Base64 of the UTF-8 text "username:password"; for
            // example, user and secret encode "user:secret".
            authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
        }

        WebClient CreateClient()
        {
            var client = new WebClient();
            client.Headers[HttpRequestHeader.Authorization] = authorization;
            return client;
        }

        public string GetVersionsXML()
        {
            using (var client = CreateClient())
                return client.DownloadString(server + "versions.xml");
        }

        //starts the download and returns at once; the events tell how it goes
        void Download(string file, string path)
        {
            // The client is not in a using block because DownloadFileAsync returns before the
            // transfer ends, so it is disposed in the completion handler instead.
            var client = CreateClient();
            client.DownloadProgressChanged += (s, e) => DownloadProgress?.Invoke(e.ProgressPercentage);
            client.DownloadFileCompleted += (s, e) =>
            {
                client.Dispose();
                // Failures such as an HTTP 401 or 404 arrive here as e.Error, not as exceptions
                // thrown from Download.
                if (e.Error != null)
                    DownloadError?.Invoke(e.Error);
                else
                    DownloadDataComplete?.Invoke();
            };
            client.DownloadFileAsync(new Uri(server + file), path);
        }

        public void Download_FilesZip(int version, string path)
        {
            // The version is written as its decimal digits, so 1023 requests "1023/Files.zip"
            // under the server root.
            Download(version + "/Files.zip", path);
        }

        public void Donwload_SQLCHANGE(int version, string path)
        {
            Download(version + "/SQL.zip", path);
        }

        public void Donwload_MEAExeZip(int version, string path)
        {
            Download(version + "/MEA.zip", path);
        }

        public void Download_POPsExeZip(int version, string path)
        {
            Download(version + "/POPs.zip", path);
        }

        public void Download_POPsMEARunner(string path)
        {
            Download("POPsMEARunner.exe", path);
        }
    }
}
