/*
 * Fetches the Steam Workshop browse page for a caller-supplied query string and returns the
 * response body as text, using one HttpClient kept for the proxy's lifetime.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace steamcmdplugin
{
    internal sealed class WorkshopBrowserProxy : IDisposable
    {
        readonly HttpClient client = new HttpClient();

        public async Task<string> Browse(string QueryString)
        {
            // The query string is appended as is, with no encoding applied here.
            string url = "https://steamcommunity.com/workshop/browse/?" + QueryString;

            // The body is returned whatever the HTTP status is, so error pages also come back as
            // text.
            var result = await client.GetAsync(url);
            return await result.Content.ReadAsStringAsync();
        }

        public void Dispose()
        {
            client?.Dispose();
        }
    }
}
