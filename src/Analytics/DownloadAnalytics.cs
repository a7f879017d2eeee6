/*
 * Builds a download record from a request URI and HTTP status and passes it to SendAnalytics. The
 * failure and success helpers fill the same DownloadInformation fields; they differ in whether
 * size and duration come from the caller or are zero.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Talmevik.Utilities;
using Saturn.Downloader;

namespace Saturn.Analytics
{
    public class DownloadAnalytics
    {
        private string endpoint;

        public DownloadAnalytics()
        {
            endpoint = "https://analytics.example/download_analytics";
        }

        public Task SendAnalytics(DownloadInformation stats)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Source is the URI host and file is its absolute path, so query strings are left out;
        /// duration and size are zero here.
        /// </summary>
        public async Task SendFailureAnalytics(Uri uri, HttpStatusCode status, bool fresh = false)
        {
            await SendAnalytics(new DownloadInformation
            {
                source = uri.Host, file = uri.AbsolutePath, response = (int)status, fresh = fresh, duration = 0.00, size = 0
            });
        }

        public async Task SendSuccessAnalytics(Uri uri, HttpStatusCode status, long size, double duration,
            bool fresh = false)
        {
            await SendAnalytics(new DownloadInformation
            {
                source = uri.Host, file = uri.AbsolutePath, response = (int)status, fresh = fresh, duration = duration,
                size = size
            });
        }
    }
}
