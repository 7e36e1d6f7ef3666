// Stand-in for UnityEngine's WWW and WWWForm: real HTTP requests on a background task, host names mapped by SPACECOM_HOSTS.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class WWWForm
    {
        readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value ?? ""));
        internal byte[] Data
        {
            get
            {
                var sb = new StringBuilder();
                foreach (var f in fields)
                {
                    if (sb.Length > 0) sb.Append('&');
                    sb.Append(Uri.EscapeDataString(f.Key)).Append('=').Append(Uri.EscapeDataString(f.Value));
                }
                return Encoding.UTF8.GetBytes(sb.ToString());
            }
        }
    }

    public sealed class WWW
    {
        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        volatile bool done;
        string _error;
        readonly string url;

        public WWW(string url, WWWForm form)
        {
            this.url = url;
            byte[] postData = form?.Data;
            Task.Run(() => Send(postData));
        }

        public bool isDone => done;
        public string error => done ? _error : null;

        internal static string Map(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return url;
            foreach (var entry in Settings.Hosts.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = entry.IndexOf('=');
                if (eq <= 0 || !string.Equals(entry.Substring(0, eq).Trim(), uri.Host, StringComparison.OrdinalIgnoreCase)) continue;
                string target = entry.Substring(eq + 1).Trim();
                int colon = target.LastIndexOf(':');
                var b = new UriBuilder(uri) { Host = colon > 0 ? target.Substring(0, colon) : target };
                if (colon > 0 && int.TryParse(target.Substring(colon + 1), out int port)) b.Port = port;
                return b.Uri.ToString();
            }
            return url;
        }

        async Task Send(byte[] postData)
        {
            try
            {
                using var req = new HttpRequestMessage(postData != null ? HttpMethod.Post : HttpMethod.Get, Map(url));
                if (postData != null)
                {
                    req.Content = new ByteArrayContent(postData);
                    req.Content.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
                }
                using var resp = await client.SendAsync(req);
                if (!resp.IsSuccessStatusCode) _error = (int)resp.StatusCode + " " + resp.ReasonPhrase;
            }
            catch (Exception e) { _error = e.InnerException?.Message ?? e.Message; }
            finally { done = true; }
        }
    }
}
