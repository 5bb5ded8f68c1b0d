namespace Gutterfly.Tests;

[Collection("sites")]
public sealed class UploadTests(Sites sites)
{
    private static readonly Pause NoPause = (_, _) => Task.CompletedTask;

    private Task<string> Upload(string platform, Job job, string destination = "") =>
        Uploaders.UploadAsync(platform, sites.Session.Context, job, destination, NoPause);

    private Post Received(string urlPart) => Assert.Single(sites.Posts, p => p.Url.Contains(urlPart));

    [Fact]
    public async Task Discord_PostsTheTextAndBothImagesToTheChannel()
    {
        var job = new Job(TestEnv.Pages("one.png", "two.png"), "Night walk", "Ink on paper", ["ink"], false, false);
        string link = await Upload("Discord", job, "https://discord.com/channels/11/22");
        var post = Received("/api/channels/22/messages");
        Assert.Equal("https://discord.com/channels/11/22/" + post.Id, link);
        Assert.Equal("Night walk\nInk on paper", post.Json.GetProperty("content").GetString());
        Assert.Equal(["one.png", "two.png"], post.Json.GetProperty("attachments").EnumerateArray().Select(a => a.GetString()));
    }
}
