// Stand-in for Android's WebView: pages and the resources that they name are fetched with .NET's WebClient,
// as the app fetches its own, and each step is reported to the WebViewClient. Each page shown prints a line.
using System.Net;
using System.Text.RegularExpressions;
using Android.Graphics;
using Android.OS;
using Android.Views;

namespace Android.Webkit
{
    public enum CacheModes { Default = -1 }
    public enum ClientError { HostLookup = -2, Connect = -6 }

    public class WebSettings
    {
        public enum PluginState { On }
        public enum TextSize { Normal }
        /// <summary>
        /// Nothing in this stub acts on these settings; on Android they govern scripts, storage,
        /// caching and layout.
        /// </summary>
        public bool MediaPlaybackRequiresUserGesture, JavaScriptEnabled, JavaScriptCanOpenWindowsAutomatically, DomStorageEnabled,
            LoadWithOverviewMode, UseWideViewPort, AllowFileAccess, AllowUniversalAccessFromFileURLs, DatabaseEnabled, AppCacheEnabled;
        public CacheModes CacheMode;
        public PluginState Plugins;
        public TextSize TextZoom;
        public string AppCachePath;
        public long AppCacheMaxSize;
        public void SetPluginState(PluginState state) => Plugins = state;
        public void SetTextSize(TextSize size) => TextZoom = size;
        public void SetAppCacheEnabled(bool flag) => AppCacheEnabled = flag;
        public void SetAppCachePath(string path) => AppCachePath = path;
        public void SetAppCacheMaxSize(long size) => AppCacheMaxSize = size;
    }

    public interface IWebResourceRequest { Android.Net.Uri Url { get; } }

    public class WebResourceRequest : IWebResourceRequest
    {
        public WebResourceRequest(string url) => Url = new Android.Net.Uri(url);
        public Android.Net.Uri Url { get; }
    }

    public class WebResourceResponse
    {
        public WebResourceResponse(string mimeType, string encoding, Stream data) { MimeType = mimeType; Encoding = encoding; Data = data; }
        public string MimeType { get; }
        public string Encoding { get; }
        public Stream Data { get; }
    }

    // WebClient keeps no cookies, so there are none to give.
    public class CookieManager
    {
        public static CookieManager Instance { get; } = new CookieManager();
        public string GetCookie(string url) => null;
    }

    public class WebViewClient
    {
        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request) => null;
        public virtual void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl) { }
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
        public virtual void OnPageStarted(WebView view, string url, Bitmap favicon) { }
        public virtual void OnPageFinished(WebView view, string url) { }
    }

    public class WebView : View
    {
        const string AssetPrefix = "file:///android_asset/";
        WebViewClient client = new();
        List<string> history = new();
        int index = -1, loads;

        public WebSettings Settings { get; } = new WebSettings();
        public string Url { get; private set; }
        public string Title { get; private set; }

        public void SetWebViewClient(WebViewClient client) => this.client = client;
        /// <summary>
        /// Does nothing here; Android's ClearCache empties the WebView's resource cache.
        /// </summary>
        public void ClearCache(bool includeDiskFiles) { }
        /// <summary>
        /// Loads synchronously, client callbacks included, before returning; Android's LoadUrl
        /// returns at once and loads later.
        /// </summary>
        public void LoadUrl(string url) => Show(url, null, true);
        public void PostUrl(string url, byte[] postData) => Show(url, postData, true);
        public void GoBack() { if (index > 0) Show(history[--index], null, false); }

        // A user's tap on a link of the page shown.
        public void Tap(string link)
        {
            var url = new System.Uri(new System.Uri(Url), link).ToString();
            if (!client.ShouldOverrideUrlLoading(this, url)) LoadUrl(url);
        }

        public void SaveState(Bundle outState)
        {
            outState["WebView.history"] = history.ToArray();
            outState["WebView.index"] = index;
        }

        public void RestoreState(Bundle inState)
        {
            history = ((string[])inState["WebView.history"]).ToList();
            index = (int)inState["WebView.index"];
            Show(history[index], null, false);
        }

        void Show(string url, byte[] postData, bool push)
        {
            var load = ++loads;
            client.OnPageStarted(this, url, null);
            if (load != loads) return;
            string html;
            try { html = System.Text.Encoding.UTF8.GetString(Fetch(url, postData, out _)); }
            catch (WebException e) when (e.Response == null)
            {
                client.OnReceivedError(this, e.Status == WebExceptionStatus.NameResolutionFailure ? ClientError.HostLookup : ClientError.Connect, e.Message, url);
                return;
            }
            if (push)
            {
                history.RemoveRange(index + 1, history.Count - index - 1);
                history.Add(url);
                index++;
            }
            Url = url;
            Title = Regex.Match(html, "<title>(.*?)</title>").Groups[1].Value;
            Console.WriteLine($"page {url} \"{Title}\"");
            // Only src attributes are fetched, after the page and one at a time, and no script
            // runs; Android's WebView loads every kind of subresource and runs scripts when
            // JavaScriptEnabled is set.
            foreach (Match src in Regex.Matches(html, "src=\"([^\"]+)\""))
            {
                var resource = new System.Uri(new System.Uri(url), src.Groups[1].Value).ToString();
                try { Fetch(resource, null, out var by); Console.WriteLine($"  {resource}: {by}"); }
                catch (Exception e) { Console.WriteLine($"  {resource}: {e.Message}"); }
            }
            client.OnPageFinished(this, url);
        }

        // A request goes to the client first; what it leaves is read from the assets or the network.
        byte[] Fetch(string url, byte[] postData, out string by)
        {
            var response = client.ShouldInterceptRequest(this, new WebResourceRequest(url));
            by = response != null ? "answered by the app" : "answered by the network";
            if (response != null) return Read(response.Data);
            if (url.StartsWith(AssetPrefix)) return Read(Context.Assets.Open(url.Substring(AssetPrefix.Length)));
            using var web = new WebClient();
            if (postData != null) web.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            try { return postData == null ? web.DownloadData(url) : web.UploadData(url, postData); }
            catch (WebException e) when (e.Response != null) { return Read(e.Response.GetResponseStream()); }
        }

        static byte[] Read(Stream data)
        {
            using (data)
            {
                var copy = new MemoryStream();
                data.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
