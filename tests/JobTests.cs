using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Android.App;
using Android.Views;
using Android.Webkit;
using Microsoft.AspNetCore.Builder;
using Plugin.CurrentActivity;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
using TALVORIO.Droid;
using Xunit;

// The app keeps static state, so its tests run one at a time, each on a fresh start against GameSite.
public class JobTests : IDisposable
{
    const string Game = "http://play.game-site.example";
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a new site; the fixed port means
    /// two tests cannot run at once.
    /// </summary>
    readonly WebApplication site = Site.Build("--urls", "http://127.0.0.1:5091");
    readonly MainApplication app = new MainApplication(IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer);
    readonly MainActivity.DWebViewClient client = new MainActivity.DWebViewClient();

    public JobTests()
    {
        site.StartAsync().Wait();
        // The phone stubs fetch through WebClient, which uses this default proxy, so
        // game-site.example addresses never need a real DNS entry.
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:5091");
        // Clears the address a previous test left in the private static _url, before the
        // application and activity start.
        typeof(MainActivity).GetField("_url", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "");
        MainActivity.IsLoaded = false;
        InAppBillingImplementation.PurchaseScreenAnswer = Result.Canceled;
        app.OnCreate();
    }

    public void Dispose()
    {
        app.OnTerminate();
        site.StopAsync().Wait();
    }

    static Activity Current => CrossCurrentActivity.Current.Activity;

    WebView Start()
    {
        app.StartActivity(typeof(MainActivity));
        return Current.FindViewById<WebView>(Resource.Id.webView1);
    }

    /// <summary>
    /// Connects first, since the store stub throws when purchases are listed while it is
    /// disconnected.
    /// </summary>
    static async Task<int> Owned()
    {
        await CrossInAppBilling.Current.ConnectAsync();
        return (await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchase)).Count();
    }

    [Theory]
    [InlineData(null, Game)]
    [InlineData("", "http://game.game-site.example")]
    public void StartShowsTheLoadingPageOfTheGameAddressOrTheBackupOne(string answer, string game)
    {
        // With null the site's ?? answers Game; with "" it answers an empty string, and the app is
        // expected to fall back to the backup address.
        site.Configuration["GameUrl"] = answer;
        Assert.Equal(game + "/Home/Loading", Start().Url);
        Assert.Equal(ViewStates.Gone, MainActivity.Progress.Visibility);
        Assert.Equal(ViewStates.Gone, MainActivity.TextView.Visibility);
    }

    [Fact]
    public async Task StartWithTheSiteUnreachableTakesTheBackupAddress()
    {
        await site.StopAsync();
        Assert.Equal("file:///android_asset/errorpage.html", Start().Url);
        Assert.Equal("http://game.game-site.example", MainActivity.url);
    }

    [Fact]
    public void BackShowsThePreviousPageAndTheLoadingPageOnlyOnce()
    {
        var view = Start();
        view.Tap("/Player");
        view.Tap("/Shop?sku=coins100");
        // Shop goes back to Player, then a second back stays on Player instead of returning to the
        // Loading page.
        Current.OnBackPressed();
        Assert.Equal(Game + "/Player", view.Url);
        Current.OnBackPressed();
        Assert.Equal(Game + "/Player", view.Url);
    }

    [Theory]
    [InlineData(Result.Ok, @"^Bought coins100 \(\w{32}\)$")]
    [InlineData(Result.Canceled, "^Player$")]
    public async Task ACoinLinkBuysThroughTheStoreAndOnlyAPaidPurchaseIsConfirmedAndConsumed(Result store, string title)
    {
        var view = Start();
        view.Tap("/Player");
        InAppBillingImplementation.PurchaseScreenAnswer = store;
        Assert.False(client.ShouldOverrideUrlLoading(view, Game + "/Shop?sku=coins100"));
        // Paid gives the site's confirm page, titled with the SKU and a 32-character id, the
        // length of the store stub's GUIDs in "N" form; unpaid leaves the Player page.
        Assert.Matches(title, view.Title);
        Assert.Equal(0, await Owned());
    }

    [Fact]
    public async Task PurchasesLeftUnconsumedAreConsumedWhenTheActivityIsCreated()
    {
        Start();
        InAppBillingImplementation.PurchaseScreenAnswer = Result.Ok;
        await CrossInAppBilling.Current.ConnectAsync();
        // Bought straight from the store and left unconsumed, so only the second start can consume
        // it.
        await CrossInAppBilling.Current.PurchaseAsync("coins100", ItemType.InAppPurchase, "payload");
        Assert.Equal(1, await Owned());
        Start();
        Assert.Equal(0, await Owned());
    }

    [Fact]
    public async Task ImagesAreDownloadedOnceIntoTheCacheThenServedFromIt()
    {
        var view = Start();
        var cached = Path.Combine(view.Context.CacheDir.AbsolutePath, "play.game-site.example/images/coin.png");
        File.Delete(cached);
        var request = new WebResourceRequest(Game + "/images/coin.png");
        Assert.Equal("image/png", client.ShouldInterceptRequest(view, request).MimeType);
        Assert.True(File.Exists(cached));
        // With the site gone, the second answer can only come from the cached file.
        await site.StopAsync();
        Assert.Equal("image/png", client.ShouldInterceptRequest(view, request).MimeType);
    }

    [Fact]
    public void BundledVideosAreServedFromTheAssetsAndOthersLeftToTheNetwork()
    {
        var view = Start();
        Assert.Equal("video/mp4", client.ShouldInterceptRequest(view, new WebResourceRequest(Game + "/videos/intro.mp4")).MimeType);
        Assert.Null(client.ShouldInterceptRequest(view, new WebResourceRequest(Game + "/videos/trailer.mp4")));
    }

    [Fact]
    public async Task APageThatGetsNoAnswerShowsTheErrorPage()
    {
        var view = Start();
        await site.StopAsync();
        view.Tap("/Player");
        Assert.Equal("file:///android_asset/errorpage.html", view.Url);
    }

    [Fact]
    public void RecreatingTheActivityKeepsThePageShown()
    {
        var old = Current;
        var view = Start();
        view.Tap("/Shop?sku=coins100");
        // Recreate saves state into a Bundle and launches a new MainActivity with it, so the URL
        // has to come through that saved state.
        Current.Recreate();
        Assert.NotSame(old, Current);
        Assert.Equal(Game + "/Shop?sku=coins100", Current.FindViewById<WebView>(Resource.Id.webView1).Url);
    }
}
