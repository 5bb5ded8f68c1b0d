/*
 * End-to-end upload tests that drive each platform's uploader through the shared Sites fixture's
 * browser, where the site pages are served locally and every POST is recorded with a numbered id.
 * Each test builds a Job, calls UploadAsync, finds the one POST that matches, and checks both the
 * exact JSON body the page sent and the returned link, which contains that post's id. The tests
 * share one browser and the Posts, Requests and Answers collections, so they compare counts before
 * and after, or match on URL and text, instead of expecting empty lists.
 */
namespace Gutterfly.Tests;

[Collection("sites")]
public sealed class UploadTests(Sites sites)
{
    /// <summary>
    /// Returns at once, so an upload never waits for a person.
    /// </summary>
    private static readonly Pause NoPause = (_, _) => Task.CompletedTask;

    private Task<string> Upload(string platform, Job job, string destination = "") =>
        Uploaders.UploadAsync(platform, sites.Session.Context, job, destination, NoPause);

    /// <summary>
    /// Assert.Single fails if no recorded post matches or more than one does. Posts pile up across
    /// tests, so the text argument tells apart the two X posts that both go to /api/tweet.
    /// </summary>
    private Post Received(string urlPart, string text = "") =>
        Assert.Single(sites.Posts, p => p.Url.Contains(urlPart) && p.Body.Contains(text));

    [Fact]
    public async Task Discord_PostsTheTextAndBothImagesToTheChannel()
    {
        // TestEnv.Pages writes real files, because the pages attach them by file name.
        var job = new Job(TestEnv.Pages("one.png", "two.png"), "Night walk", "Ink on paper", ["ink"], false, false);
        string link = await Upload("Discord", job, "https://discord.com/channels/11/22");
        var post = Received("/api/channels/22/messages");
        // The link is the channel address followed by the id the server returned.
        Assert.Equal("https://discord.com/channels/11/22/" + post.Id, link);
        Assert.Equal("""{"content":"Night walk\nInk on paper","attachments":["one.png","two.png"]}""", post.Body);
    }

    [Fact]
    public async Task Reddit_PostsTheImagesWithTheFlairAndTheMatureFlag()
    {
        // Answers serves this list for the GET of r/art's flairs, so the requested flair "Digital
        // painting" can be found in it.
        sites.Answers["https://www.reddit.com/api/r/art/flairs"] = """["Fan art", "OC", "Comic", "Digital painting"]""";
        var job = new Job(TestEnv.Pages("a.png", "b.png"), "Night walk", "Ink on paper", [], true, false);
        string link = await Upload("Reddit", job, "r/art | Digital painting");
        var post = Received("/api/submit");
        // The link's slug is the title in lower case with underscores for spaces, giving
        // night_walk.
        Assert.Equal($"https://www.reddit.com/r/art/comments/{post.Id}/night_walk/", link);
        Assert.Equal("""{"subreddit":"art","title":"Night walk","body":"Ink on paper","flair":"Digital painting","nsfw":true,"files":["a.png","b.png"]}""", post.Body);
    }

    [Fact]
    public async Task RedditFlairs_AreTheMenusNamesInOrderWithoutBlanksAndRepeats()
    {
        // Expected cleanup: names trimmed with inner runs of spaces reduced to one, empty entries
        // dropped, the second OC dropped, and the first-seen order kept.
        sites.Answers["https://www.reddit.com/api/r/comics/flairs"] = """["OC", " Fan   art ", "", "OC", "Strip"]""";
        Assert.Equal(["OC", "Fan art", "Strip"], await Uploaders.RedditFlairsAsync(sites.Session.Context, "comics"));
    }

    [Fact]
    public async Task X_PostsTheImagesAndHashtagsAndReturnsTheToastsLink()
    {
        // The description is empty, so the text is the title plus a line of hashtags, and "digital
        // art" becomes #digitalart.
        var job = new Job(TestEnv.Pages("a.png", "b.png"), "Night walk", "", ["ink", "digital art"], false, false);
        string link = await Upload("X", job);
        var post = Received("/api/tweet", "Night walk");
        Assert.Equal($"https://x.com/gutterfly_art/status/{post.Id}", link);
        Assert.Equal("""{"text":"Night walk\n#ink #digitalart","media":["a.png","b.png"]}""", post.Body);
    }

    [Fact]
    public async Task X_FindsTheLinkOnTheProfileWhenThePostWasSentByHand()
    {
        var job = new Job([], "Harbour at dusk", "", [], false, false);
        // Here the pause stands in for the person: it clicks Post itself and returns only after
        // the toast has gone. The link can then no longer be read from the toast and must come
        // from the gutterfly_art profile page, which Sites also serves.
        string link = await Uploaders.UploadAsync("X", sites.Session.Context, job, "", async (_, _) =>
        {
            // The person posts it and continues once the toast has gone.
            var page = sites.Session.Context.Pages.Last();
            // Takes the context's most recently opened page as the uploader's compose page.
            await page.ClickAsync("[data-testid='tweetButton']");
            await page.Locator("[data-testid='toast']").WaitForAsync();
            await page.Locator("[data-testid='toast']").WaitForAsync(new() { State = WaitForSelectorState.Detached });
        });
        Assert.Equal($"https://x.com/gutterfly_art/status/{Received("/api/tweet", "Harbour at dusk").Id}", link);
    }

    [Fact]
    public async Task X_RefusesMoreThanFourImagesBeforeItNavigatesAndLeavesTheMarkupDump()
    {
        // The request count taken now must be unchanged after the refusal, which shows nothing was
        // fetched.
        int asked = sites.Requests.Count;
        var job = new Job(TestEnv.Pages("1.png", "2.png", "3.png", "4.png", "5.png"), "Night walk", "", [], false, false);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Upload("X", job));
        Assert.Contains("X takes 4 images", error.Message);
        Assert.Equal(asked, sites.Requests.Count);
        // The failure leaves exactly one X markup dump in the debug folder, and it starts with
        // about:blank because the page never left its empty start.
        string dump = Assert.Single(Directory.GetFiles(Path.Combine(Settings.DataDir, "debug"), "X-*-failed.txt"));
        Assert.StartsWith("about:blank", File.ReadAllText(dump));
    }

    [Fact]
    public async Task DeviantArt_PublishesTheThreeImagesWithTagsAndFlags()
    {
        // The fifth and sixth arguments, Mature and AI, show up as "mature":true and "ai":true,
        // with "noai":false.
        var job = new Job(TestEnv.Pages("night_walk_1.png", "night_walk_2.png", "night_walk_3.png"), "Night walk", "Ink on paper",
            ["ink", "digital art"], true, true);
        string link = await Upload("DeviantArt", job);
        var post = Received("/_api/deviation/publish");
        // The link uses the title with hyphens for spaces, followed by the post id.
        Assert.Equal($"https://www.deviantart.com/gutterfly-art/art/Night-walk-{post.Id}", link);
        Assert.Equal("""{"title":"Night walk","description":"Ink on paper","tags":["ink","digitalart"],"files":["night_walk_1.png","night_walk_2.png","night_walk_3.png"],"mature":true,"ai":true,"noai":false}""", post.Body);
    }

    [Fact]
    public async Task DeviantArt_StopsWhenADraftIsAlreadyNamedLikeTheFirstImage()
    {
        // The draft list holds "old sketch" and the first image is old-sketch.png. The uploader
        // must treat these as the same name and stop before it publishes anything.
        sites.Answers["https://www.deviantart.com/_api/drafts"] = """["old sketch"]""";
        int posted = sites.Posts.Count;
        var job = new Job(TestEnv.Pages("old-sketch.png"), "Old sketch", "", [], false, false);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Upload("DeviantArt", job));
        // Removes the draft list again so the other DeviantArt test finds no drafts.
        sites.Answers.Remove("https://www.deviantart.com/_api/drafts");
        Assert.StartsWith("A DeviantArt draft named \"old-sketch\" already exists.", error.Message);
        Assert.Equal(posted, sites.Posts.Count);
    }

    [Fact]
    public async Task EHentai_UploadsThePagesWithCategoryAndDescriptionThenPublishes()
    {
        var job = new Job(TestEnv.Pages("page1.png", "page2.png"), "Night walk", "Ink on paper", ["ink"], false, true);
        // For E-Hentai the destination is the gallery category, and it is sent as "category".
        string link = await Upload("E-Hentai", job, "Western");
        var post = Received("/api/gallery");
        Assert.Equal($"https://e-hentai.org/g/{post.Id}/", link);
        Assert.Equal("""{"name":"Night walk","category":"Western","ai":true,"comment":"Ink on paper","files":["page1.png","page2.png"]}""", post.Body);
    }

    [Fact]
    public async Task Bluesky_PostsInEnglishWithTheAdultLabelAndReturnsTheToastsLink()
    {
        // The site's preferred post language is Deutsch, yet the body must say English, so the
        // uploader has to set the language itself. Mature adds the Adult label.
        sites.Answers["https://bsky.app/api/preferences"] = """{"postLanguage":"Deutsch"}""";
        var job = new Job(TestEnv.Pages("a.png", "b.png"), "Night walk", "Ink on paper", ["ink"], true, false);
        string link = await Upload("Bluesky", job);
        var post = Received("/api/post");
        Assert.Equal($"https://bsky.app/profile/gutterfly.bsky.social/post/{post.Id}", link);
        Assert.Equal("""{"text":"Night walk\nInk on paper\n#ink","language":"English","images":["a.png","b.png"],"labels":["Adult"]}""", post.Body);
    }

    [Fact]
    public async Task Pixiv_PostsTenTagsWithTheRatingAndTheAiFlag()
    {
        var job = new Job(TestEnv.Pages("a.png"), "Night walk", "Ink on paper",
            Enumerable.Range(1, 12).Select(i => "tag" + i).ToList(), true, true);
        string link = await Upload("Pixiv", job);
        var post = Received("/api/illusts");
        Assert.Equal($"https://www.pixiv.net/artworks/{post.Id}", link);
        string tags = string.Join(",", Enumerable.Range(1, 10).Select(i => $"\"tag{i}\""));
        Assert.Equal($$"""{"title":"Night walk","caption":"Ink on paper","tags":[{{tags}}],"xRestrict":"r18","aiType":"aiGenerated","files":["a.png"]}""", post.Body);
    }

    [Fact]
    public async Task Pixiv_WithNoImageStopsBeforeItOpensTheSite()
    {
        // With no image the uploader must throw before any request, so the request count stays the
        // same.
        int asked = sites.Requests.Count;
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Upload("Pixiv", new Job([], "Night walk", "", [], false, false)));
        Assert.Equal("Pixiv needs at least one image.", error.Message);
        Assert.Equal(asked, sites.Requests.Count);
    }
}

/// <summary>
/// Not in the sites collection, so this class starts its own browser with its own profile.
/// </summary>
public sealed class BrowserSessionTests
{
    [Fact]
    public async Task SecondStartJoinsTheRunningBrowserWhichTakesARealFileAndCloses()
    {
        string browser = Path.Combine(TestEnv.Stubs, "chromium"), profile = Path.Combine(Settings.DataDir, "session-profile");
        await using var first = await BrowserSession.StartAsync(browser, profile);
        // A second start on the same profile joins the browser that is already running, and
        // Launched tells the two sessions apart.
        await using var second = await BrowserSession.StartAsync(browser, profile);
        Assert.True(first.Launched);
        Assert.False(second.Launched);

        // What --selftest checks: a real file set into a real file input, counted by the page.
        var page = await second.Context.NewPageAsync();
        await page.SetContentAsync("<input type='file' multiple>");
        // The test process's own executable is used as a file that surely exists on disk.
        await page.Locator("input").SetInputFilesAsync(Environment.ProcessPath!);
        Assert.Equal(1, await page.EvaluateAsync<int>("document.querySelector('input').files.length"));

        // Closing through the joined session must shut down the one shared browser.
        await second.CloseBrowserAsync();
        // The first line of DevToolsActivePort is the port. Requests to /json/version succeed
        // while the browser runs.
        string endpoint = "http://127.0.0.1:" + File.ReadLines(Path.Combine(profile, "DevToolsActivePort")).First() + "/json/version";
        using var http = new HttpClient();
        // The assertion passes only if one of the ten requests fails once the browser is gone. If
        // all ten succeed, no exception is thrown and the test fails.
        await Assert.ThrowsAsync<HttpRequestException>(async () =>
        {
            // The browser gets five seconds to go.
            for (int attempt = 0; attempt < 10; attempt++, await Task.Delay(500))
                await http.GetStringAsync(endpoint);
        });
    }
}
