using System.Text.RegularExpressions;

namespace Gutterfly.Tests;

/// <summary>What a site's server received: the address, the body, and the id it gave back.</summary>
public sealed record Post(string Url, string Body, string Id);

/// <summary>
/// One browser for the upload tests, started through BrowserSession with stubs/chromium. Its
/// context serves the stand-in pages of stubs/sites at the sites' addresses and plays the sites'
/// servers: a GET is answered from <see cref="Answers"/>, a POST is recorded in
/// <see cref="Posts"/> and given an id, and every other request is aborted, so nothing leaves
/// this machine.
/// </summary>
public sealed class Sites : IAsyncLifetime
{
    private static readonly (Regex Url, string File)[] Pages =
    [
        (new(@"^https://discord\.com/channels/"), "discord.html"),
        (new(@"^https://www\.reddit\.com/r/[^/]+/submit\?"), "reddit.html"),
        (new(@"^https://x\.com/(compose/post|gutterfly_art)$"), "x.html"),
        (new(@"^https://www\.deviantart\.com/studio$"), "deviantart.html"),
        (new(@"^https://upload\.e-hentai\.org/managegallery\?act=new$"), "ehentai.html"),
        (new(@"^https://bsky\.app/intent/compose\?"), "bluesky.html"),
        (new(@"^https://www\.pixiv\.net/illustration/create$"), "pixiv.html"),
    ];

    public BrowserSession Session { get; private set; }
    public List<Post> Posts { get; } = [];
    public List<string> Requests { get; } = [];
    public Dictionary<string, string> Answers { get; } = [];

    public async Task InitializeAsync()
    {
        Session = await BrowserSession.StartAsync(Path.Combine(TestEnv.Stubs, "chromium"),
            Path.Combine(Settings.DataDir, "sites-profile"));
        await Session.Context.RouteAsync("**/*", Serve);
    }

    private async Task Serve(IRoute route)
    {
        var request = route.Request;
        lock (Requests) Requests.Add(request.Url);
        string? page = Pages.FirstOrDefault(p => p.Url.IsMatch(request.Url)).File;
        if (request.Method == "POST")
        {
            // A server takes a moment to answer, so the page moves on only after the click that
            // posted has returned.
            await Task.Delay(200);
            var post = new Post(request.Url, request.PostData ?? "", (1000 + Posts.Count).ToString());
            lock (Posts) Posts.Add(post);
            await route.FulfillAsync(new() { ContentType = "application/json", Body = $"{{\"id\":\"{post.Id}\"}}" });
        }
        else if (page is not null)
            await route.FulfillAsync(new() { ContentType = "text/html", Path = Path.Combine(TestEnv.Stubs, "sites", page) });
        else if (Answers.TryGetValue(request.Url, out string? json))
            await route.FulfillAsync(new() { ContentType = "application/json", Body = json });
        else
            await route.AbortAsync();
    }

    public async Task DisposeAsync()
    {
        await Session.CloseBrowserAsync();
        await Session.DisposeAsync();
    }
}

[CollectionDefinition("sites")]
public sealed class SitesCollection : ICollectionFixture<Sites>;
