/*
 * Hosts a full-screen portrait web page in a WebView and connects it to in-app billing through the
 * InAppBilling plugin. The static url property finds the site's base address once by posting to
 * the main host. If that fails it uses a fixed backup host, and every later page load and purchase
 * confirmation builds on that address. OnCreate sets up the WebView, loads the loading page and
 * consumes any leftover purchases. The nested client serves mp4 files from the app assets, caches
 * images on disk and turns links that carry a SKU query into purchases. The activity and the
 * client share the static Progress, TextView, _assets and IsLoaded fields, so OnCreate must set
 * them before the client runs.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Org.Apache.Http.Util;
using Plugin.CurrentActivity;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
using System;
using System.IO;
using System.Linq;

namespace TALVORIO.Droid
{
    /// <summary>
    /// Because the activity handles orientation and screen size changes itself, Android does not
    /// recreate it, so the WebView and its page survive those changes instead of going through
    /// OnCreate again.
    /// </summary>
    [Activity(Label = "Temple of Ragnarok", Icon = "@drawable/icon", MainLauncher = true, ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize, ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class MainActivity : Activity
    {
        private static string mainUrl = "http://www.game-site.example";
        private static string _backupURL = "http://game.game-site.example";

        /// <summary>
        /// Caches the resolved base address. It stays empty until url is first read, and after that
        /// read it is never blank, because a failed lookup is replaced by the backup address.
        /// </summary>
        private static string _url = string.Empty;
        public static string url
        {
            get
            {
                // The lookup runs synchronously on whichever thread reads url first, which is the
                // UI thread when OnCreate reads it. The response body becomes the base address
                // exactly as returned.
                if (string.IsNullOrWhiteSpace(_url))
                {
                    using (var wb = new System.Net.WebClient())
                    {
                        var data = string.Empty;
                        var url = mainUrl + "/Home/GetURL";
                        wb.Headers[System.Net.HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                        // The request posts an empty form body. A WebException leaves _url empty,
                        // so the backup check below takes over.
                        try
                        {
                            _url = wb.UploadString(url, data);
                        }
                        catch (System.Net.WebException)
                        {
                        }
                    }
                }

                // This check covers both a failed request and a reply that is empty or only
                // whitespace.
                if (string.IsNullOrWhiteSpace(_url))
                {
                    _url = _backupURL;
                }

                return _url;
            }
        }

        /// <summary>
        /// Set on the first page start. It lets OnPageStarted tell the first showing of the loading
        /// page apart from a later return to it.
        /// </summary>
        public static bool IsLoaded = false;

        /// <summary>
        /// Captured in OnCreate so the nested client, which holds no activity reference, can open
        /// bundled assets.
        /// </summary>
        private static AssetManager _assets;

        /// <summary>
        /// The client shows these views at each page start and hides them at each page finish.
        /// </summary>
        public static Android.Widget.ProgressBar Progress;
        public static Android.Widget.TextView TextView;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Set our view from the "main" layout resource
            this.RequestWindowFeature(WindowFeatures.NoTitle);
            this.Window.AddFlags(WindowManagerFlags.Fullscreen);
            Window.RequestFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.Main);
            // These fields must be set before the first load, because OnPageStarted dereferences
            // them.
            Progress = FindViewById<Android.Widget.ProgressBar>(Resource.Id.progressBar1);
            TextView = FindViewById<Android.Widget.TextView>(Resource.Id.textView1);
            var webview = FindViewById<Android.Webkit.WebView>(Resource.Id.webView1);
            var webViewClient = new DWebViewClient();
            webview.SetWebViewClient(webViewClient);
            webview.Settings.MediaPlaybackRequiresUserGesture = false;
            webview.Settings.JavaScriptEnabled = true;
            webview.Settings.JavaScriptCanOpenWindowsAutomatically = true;            
            webview.Settings.SetPluginState(WebSettings.PluginState.On);
            webview.Settings.DomStorageEnabled = true;
            webview.Settings.LoadWithOverviewMode = true;
            webview.Settings.UseWideViewPort = true;
            webview.Settings.SetTextSize(WebSettings.TextSize.Normal);
            webview.Visibility = Android.Views.ViewStates.Visible;
            // Passing false clears only the in-memory cache, so disk-cached files survive across
            // launches.
            webview.ClearCache(false);
            webview.Settings.SetAppCacheEnabled(true);
            webview.Settings.CacheMode = CacheModes.Default;
            webview.Settings.SetAppCachePath("/data/data/" + this.PackageName + "/cache");
            webview.Settings.AllowFileAccess = true;
            webview.Settings.AllowUniversalAccessFromFileURLs = true;
            webview.Settings.SetAppCacheMaxSize(long.MaxValue);
            webview.Settings.DatabaseEnabled = true;

            // Below JellyBean the background is black with alpha 1 out of 255, which is almost
            // fully transparent.
            if (Build.VERSION.SdkInt < BuildVersionCodes.JellyBean)
            {
                webview.SetBackgroundColor(Android.Graphics.Color.Argb(1, 0, 0, 0));
            }

            // Reading url here triggers the base-address lookup. The loading page then drives the
            // rest of the flow through OnPageStarted.
            webview.LoadUrl(url + "/Home/Loading");
            _assets = Assets;
            // ConsumePurchases is async void, so it is not awaited: OnCreate returns while
            // leftover purchases are consumed in the background.
            ConsumePurchases();
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // The billing plugin completes its purchase flow through this callback, so every
            // result must be forwarded for PurchaseAsync to finish.
            InAppBillingImplementation.HandleActivityResult(requestCode, resultCode, data);
        }

        /// <summary>
        /// Consumes each purchase still marked as not consumed so the product can be bought again.
        /// Errors on single items are swallowed, so one failure does not stop the rest of the loop.
        /// </summary>
        public async void ConsumePurchases()
        {
            try
            {
                var connected = await CrossInAppBilling.Current.ConnectAsync();
                if (connected)
                {
                    var purchases = await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchase);

                    if (purchases != null)
                    {
                        foreach (var p in purchases.Where(a => a.ConsumptionState == ConsumptionState.NoYetConsumed))
                        {
                            try
                            {
                                if (p != null)
                                {
                                    await CrossInAppBilling.Current.ConsumePurchaseAsync(p.ProductId, p.PurchaseToken);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Disconnect runs even when connecting failed. Its own errors are ignored so they
                // cannot escape this async void method.
                try
                {
                    await CrossInAppBilling.Current.DisconnectAsync();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Buys one SKU, posts the purchase to the server inside the WebView so the server's reply
        /// page is shown, then consumes the purchase at once. ShouldOverrideUrlLoading calls it
        /// with the SKU taken from the link.
        /// </summary>
        public static async void Purchase(WebView view, string sku)
        {
            InAppBillingPurchase purchase = null;
            try
            {
                var connected = await CrossInAppBilling.Current.ConnectAsync();
                if (connected)
                {
                    // The payload is a fixed prefix plus the current local time as a file time, so
                    // each call produces a different value.
                    purchase = await CrossInAppBilling.Current.PurchaseAsync(sku, ItemType.InAppPurchase, "bunkapppayload" + DateTime.Now.ToFileTime().ToString());

                    // Purchased:
                    if (purchase != null)
                    {
                        var id = purchase.Id;
                        var token = purchase.PurchaseToken;
                        var deviceOS = "Android";
                        var postUrl = url + "/Shop/ConfirmCoinPurchase";
                        // Example: id A1, token T and SKU coins100 produce
                        // id=0&purchaseId=A1&SKU=coins100&token=T&deviceOS=Android. The values are
                        // inserted as they are.
                        var postData = "id=0&purchaseId=" + id + "&SKU=" + sku + "&token=" + token + "&deviceOS=" + deviceOS;

                        // PostUrl sends this form body to the confirmation address and navigates
                        // the WebView to it.
                        view.PostUrl(postUrl, EncodingUtils.GetBytes(postData, "BASE64"));
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                //just consume right away.
                try
                {
                    // Consumption happens whenever a purchase object came back, whether or not the
                    // confirmation post went out.
                    if (purchase != null)
                    {
                        await CrossInAppBilling.Current.ConsumePurchaseAsync(purchase.ProductId, purchase.PurchaseToken);
                    }
                }
                catch (Exception)
                {
                }
                await CrossInAppBilling.Current.DisconnectAsync();
            }
        }

        public class DWebViewClient : WebViewClient
        {
            /// <summary>
            /// Each entry is checked against the end of the lowercased address in this order, and
            /// the first match sets the extension.
            /// </summary>
            string[] mediaExtensions = new string[] { "jpg", "jpeg", "png", "gif", "mp4" };

            /// <summary>
            /// Example: a path ending in Logo.PNG is lowercased to logo.png, matches png, and the
            /// method returns true with ext set to png. A null or whitespace address returns false
            /// and leaves ext empty.
            /// </summary>
            private bool isMedia(string url, out string ext)
            {
                ext = string.Empty;
                if (!string.IsNullOrWhiteSpace(url))
                {
                    foreach (var s in mediaExtensions)
                    {
                        if (url.ToLower().EndsWith(s))
                        {
                            ext = s;
                            return true;
                        }
                    }
                }

                return false;
            }

            public override WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request)
            {
                var url = request.Url;
                // The address leaves out the query string, so the same file requested with
                // different queries maps to one cache entry, and the extension check sees only the
                // path.
                var address = url.Scheme + "://" + url.Authority + url.Path;

                if (url.Path != null)
                {
                    try
                    {
                        string ext = string.Empty;
                        if (isMedia(address, out ext))
                        {
                            if (ext == "mp4")
                            {
                                // An mp4 is looked up by its last path segment at the asset root,
                                // so a request for host/v/intro.mp4 looks for intro.mp4. If no
                                // such asset exists, returning null lets the WebView fetch the
                                // file itself.
                                var fileName = address.Substring(address.LastIndexOf('/') + 1);
                                var am = MainActivity._assets;
                                if (am.List("").Contains(fileName))
                                {
                                    var stream = am.Open(fileName);
                                    return new WebResourceResponse("video/mp4", "UTF-8", stream);
                                }
                                return null;
                            }
                            // Images are cached at CacheDir plus authority plus path, so
                            // host/img/a.png becomes the cache folder followed by /host/img/a.png.
                            // A file that already exists is reused without asking the server
                            // again.
                            var absolutePath = view.Context.CacheDir.AbsolutePath + @"/" + url.Authority + url.Path;
                            var clientFile = new FileInfo(absolutePath);
                            if (!clientFile.Exists)
                            {
                                // Creates any missing parent folders before the downloaded bytes
                                // are written.
                                clientFile.Directory.Create();
                                using (var webClient = new System.Net.WebClient())
                                {
                                    var imageBytes = webClient.DownloadData(address);
                                    using (var fileStream = new FileStream(absolutePath, FileMode.Create, FileAccess.Write))
                                    {
                                        fileStream.Write(imageBytes, 0, imageBytes.Length);
                                    }
                                }
                            }
                            var imageStream = File.OpenRead(absolutePath);
                            // jpeg is the fallback type, which covers both the jpg and jpeg
                            // extensions.
                            var type = "image/jpeg";
                            var encoding = "UTF-8";
                            switch (ext)
                            {
                                case "png":
                                    type = "image/png";
                                    break;
                                case "gif":
                                    type = "image/gif";
                                    break;
                                case "mp4":
                                    type = "video/mp4";
                                    break;
                                default:
                                    break;
                            }
                            return new WebResourceResponse(type, encoding, imageStream);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Returning null hands the request back to the WebView's normal loading. This
                // happens for addresses that are not media, for a null path, and after any failure
                // above.
                return null;
            }

            /// <summary>
            /// Opens the URL with the WebView's stored cookies for that address attached. The
            /// connection's stream is wrapped in a response that copies the MIME type and encoding
            /// of the given response, and any error returns null.
            /// </summary>
            Android.Webkit.WebResourceResponse LoadRequestWithHeaders(string url, Android.Webkit.WebResourceResponse webResourceResponse)
            {
                try
                {
                    var u = new Java.Net.URL(url);
                    var conn = u.OpenConnection();
                    var cs = Android.Webkit.CookieManager.Instance.GetCookie(url);
                    conn.SetRequestProperty("Cookie", cs);
                    return new Android.Webkit.WebResourceResponse(
                        webResourceResponse.MimeType,
                        webResourceResponse.Encoding,
                        conn.InputStream);
                }
                catch (Exception)
                {
                }
                return null;
            }

            /// <summary>
            /// Any reported load error replaces the page with the bundled error page.
            /// </summary>
            public override void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl)
            {
                view.LoadUrl("file:///android_asset/errorpage.html");
            }

            public override bool ShouldOverrideUrlLoading(WebView view, string url)
            {
                // Example: host/Shop?sku=coins100 contains ?SKU= when compared case-insensitively,
                // and the text after the last equals sign gives coins100.
                if (url.ToUpper().Contains("?SKU="))
                {
                    var sku = url.Substring(url.LastIndexOf('=') + 1);

                    MainActivity.Purchase(view, sku);
                }
                // Returning false lets the WebView go on loading the URL itself while the purchase
                // started above runs.
                return false;
            }

            public override void OnPageStarted(WebView view, string url, Bitmap favicon)
            {
                Progress.Visibility = Android.Views.ViewStates.Visible;
                TextView.Visibility = Android.Views.ViewStates.Visible;
                // The first page start only sets IsLoaded. Any later start of the loading page
                // redirects to /Player, so coming back to it, for example through Back, lands on
                // the player page.
                if (IsLoaded == true && url.ToUpper().Contains("HOME/LOADING"))
                {
                    view.LoadUrl(MainActivity.url + "/Player");
                }

                if (IsLoaded == false)
                {
                    IsLoaded = true;
                }
                base.OnPageStarted(view, url, favicon);
            }


            public override void OnPageFinished(WebView view, string url)
            {
                // Hides the progress views when any load finishes. A redirected load shows them
                // again at its own start.
                Progress.Visibility = Android.Views.ViewStates.Gone;
                TextView.Visibility = Android.Views.ViewStates.Gone;
            }

        }
        /// <summary>
        /// Back goes to the WebView's history instead of the default handler, so pressing it does
        /// not close the activity.
        /// </summary>
        public override void OnBackPressed()
        {
            var webview = FindViewById<Android.Webkit.WebView>(Resource.Id.webView1);
            webview.GoBack();
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            var webview = FindViewById<Android.Webkit.WebView>(Resource.Id.webView1);
            base.OnSaveInstanceState(outState);

            if (webview != null)
            {
                // Saves the WebView's navigation state into the bundle so OnRestoreInstanceState
                // can restore it into the same view.
                webview.SaveState(outState);
            }
        }
        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            var webview = FindViewById<Android.Webkit.WebView>(Resource.Id.webView1);
            base.OnRestoreInstanceState(savedInstanceState);
            webview.RestoreState(savedInstanceState);
        }
    }
}
