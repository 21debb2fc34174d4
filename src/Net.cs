using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AbyssLauncher
{
    /// <summary>
    /// The one HttpClient everything shares. With the ABYSS_MIRROR environment variable set,
    /// a request for https://HOST/PATH goes to $ABYSS_MIRROR/HOST/PATH instead.
    /// </summary>
    internal static class Net
    {
        public static readonly HttpClient Http = Create();

        static HttpClient Create()
        {
            HttpClient h = new HttpClient(new MirrorHandler { InnerHandler = new HttpClientHandler() });
            h.DefaultRequestHeaders.UserAgent.ParseAdd("AbyssLauncher/1.0");
            return h;
        }

        class MirrorHandler : DelegatingHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
            {
                string mirror = Environment.GetEnvironmentVariable("ABYSS_MIRROR");
                if (!string.IsNullOrEmpty(mirror) && req.RequestUri.Scheme == "https")
                    req.RequestUri = new Uri(mirror.TrimEnd('/') + "/" + req.RequestUri.Host + req.RequestUri.PathAndQuery);
                return base.SendAsync(req, ct);
            }
        }

        public static async Task<object> GetJson(string url)
        {
            using (HttpResponseMessage r = await Http.GetAsync(url))
            {
                r.EnsureSuccessStatusCode();
                return Json.Parse(await r.Content.ReadAsStringAsync());
            }
        }

        public static async Task<object> PostJson(string url, object body)
        {
            using (StringContent content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json"))
            using (HttpResponseMessage r = await Http.PostAsync(url, content))
            {
                r.EnsureSuccessStatusCode();
                return Json.Parse(await r.Content.ReadAsStringAsync());
            }
        }

        /// <summary>
        /// Writes to a side file first and moves it into place at the end, so a failed download
        /// never leaves a half file under the real name.
        /// </summary>
        public static async Task Download(string url, string dest)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            string part = dest + ".part";
            try
            {
                using (HttpResponseMessage r = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    r.EnsureSuccessStatusCode();
                    using (Stream s = await r.Content.ReadAsStreamAsync())
                    using (FileStream f = File.Create(part))
                        await s.CopyToAsync(f);
                }
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(part, dest);
            }
            finally
            {
                if (File.Exists(part)) File.Delete(part);
            }
        }

        public static string Sha1(string path)
        {
            using (SHA1 sha = SHA1.Create())
            using (FileStream f = File.OpenRead(path))
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(f)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
