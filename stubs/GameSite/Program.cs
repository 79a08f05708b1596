// Stand-in for the game's web site: the pages and answers that the app asks for, on 127.0.0.1.
// The app's *.game-site.example addresses reach it through the http_proxy setting, as proxy-form requests.
Site.Build(args).Run();

public static class Site
{
    static IResult Page(string title, string body) =>
        Results.Content($"<html><head><title>{title}</title></head><body>{body}</body></html>", "text/html");

    public static WebApplication Build(params string[] args)
    {
        var app = WebApplication.Create(args);
        app.MapPost("/Home/GetURL", () => app.Configuration["GameUrl"] ?? "http://play.game-site.example");
        app.MapGet("/Home/Loading", () => Page("Loading", "<a href=\"/Player\">Play</a>"));
        app.MapGet("/Player", () => Page("Player",
            "<img src=\"/images/hero.jpg\"><img src=\"/images/map.jpeg\"><img src=\"/images/coin.png\"><img src=\"/images/spin.gif\">" +
            "<video src=\"/videos/intro.mp4\"></video><video src=\"/videos/trailer.mp4\"></video>" +
            "<a href=\"/Shop?sku=coins100\">100 coins</a> <a href=\"/Shop?sku=coins500\">500 coins</a>"));
        app.MapGet("/Shop", (string sku) => Page("Shop " + sku, "<a href=\"/Player\">Back to the game</a>"));
        app.MapPost("/Shop/ConfirmCoinPurchase", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            Console.WriteLine("ConfirmCoinPurchase " + string.Join(" ", form.Select(field => field.Key + "=" + field.Value)));
            return Page($"Bought {form["SKU"]} ({form["purchaseId"]})", "<a href=\"/Player\">Back to the game</a>");
        });
        // Blank placeholders for the game's art.
        app.MapGet("/images/{name}", (string name) => Results.Bytes([], "image/" + Path.GetExtension(name).TrimStart('.').Replace("jpg", "jpeg")));
        app.MapGet("/videos/{name}", (string name) => Results.Bytes([], "video/mp4"));
        return app;
    }
}
