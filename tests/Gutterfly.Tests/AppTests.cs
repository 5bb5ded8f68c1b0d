/*
 * Unit tests for the parts that need no browser: settings saved and read back, the queue saved and
 * reloaded with its status rules, even splitting of image lists, the Reddit row's two-way link
 * between its text and its flair rows, the per-platform image limit, task scheduling through
 * schtasks, and subreddit-name parsing. TestEnv's module initializer has already pointed the data
 * folder at a temporary folder and put stubs first on PATH, so every save and scheduled task here
 * lands under that folder.
 */
namespace Gutterfly.Tests;

public sealed class AppTests
{
    [Fact]
    public void Settings_AreSavedLoadedBackAndABadFileIsRefused()
    {
        // PartNaming is never set here, so the value asserted for it below is whatever Settings
        // supplies by default.
        var settings = new Settings { Title = "Night walk", Enabled = { ["Reddit"] = true }, Flairs = { ["art"] = ["OC"] } };
        settings.Save();
        var loaded = Settings.Load();
        Assert.Equal("Night walk", loaded.Title);
        Assert.True(loaded.Enabled["Reddit"]);
        Assert.Equal(["OC"], loaded.Flairs["art"]);
        Assert.Equal("{title} ({part}/{total})", loaded.PartNaming);

        // Save with a path writes that file and Read parses one given path, which lets these
        // checks run on their own file instead of the default settings file.
        string exported = Path.Combine(Settings.DataDir, "exported.json");
        settings.Save(exported);
        Assert.Equal("Night walk", Settings.Read(exported).Title);
        File.WriteAllText(exported, "{ not json");
        Assert.Throws<JsonException>(() => Settings.Read(exported));
        // The text null is valid JSON but holds no object, and Read is expected to reject it with
        // JsonException instead of returning null.
        File.WriteAllText(exported, "null");
        Assert.Throws<JsonException>(() => Settings.Read(exported));
        // ThrowsAny also accepts subclasses of IOException, so a FileNotFoundException or
        // DirectoryNotFoundException passes.
        Assert.ThrowsAny<IOException>(() => Settings.Read(exported + ".missing"));
    }

    [Fact]
    public void Queue_IsSavedAndLoadedWithItsStatusRules()
    {
        // One past and one future time, so each Scheduled item falls on a different side of now
        // when the queue is loaded.
        DateTime past = DateTime.Now.AddHours(-1), future = DateTime.Now.AddHours(1);
        var job = new Job(["a.png"], "T", "D", ["t"], true, false);
        QueueItem.SaveAll(
        [
            new QueueItem { Id = "running", Status = "Running", At = past, Rows = [new ResultRow { Platform = "X", Job = job }] },
            new QueueItem { Id = "due", Status = "Scheduled", At = past },
            new QueueItem { Id = "later", Status = "Scheduled", At = future },
            new QueueItem { Id = "missed", Status = "Missed", At = past },
            new QueueItem { Id = "done", Status = "Done", At = past },
        ]);
        // Statuses joins the loaded statuses in saved order, so each position lines up with the
        // items above.
        string Statuses(bool runOverdue) => string.Join(",", QueueItem.LoadAll(runOverdue).Select(i => i.Status));
        // Without runOverdue: Running becomes Incomplete, the past Scheduled item becomes Missed,
        // the future one stays Scheduled, and Missed and Done stay as they are.
        Assert.Equal("Incomplete,Missed,Scheduled,Missed,Done", Statuses(false));
        // With runOverdue, both the overdue Scheduled item and the Missed one come back Scheduled,
        // while Running still becomes Incomplete.
        Assert.Equal("Incomplete,Scheduled,Scheduled,Scheduled,Done", Statuses(true));
        // The interrupted item's row comes back Pending, and its Job survives the round trip with
        // its images and the fifth constructor argument (Mature, true here).
        var row = QueueItem.LoadAll(false)[0].Rows.Single();
        Assert.Equal(("X", "Pending"), (row.Platform, row.Status));
        Assert.Equal(job.Images, row.Job.Images);
        Assert.True(row.Job.Mature);
    }

    [Fact]
    public void SplitEvenly_MakesGroupsThatDifferByOneAtMostLargerLast()
    {
        string Sizes(int count, int max) =>
            string.Join(",", Uploaders.SplitEvenly(Enumerable.Range(0, count).Select(i => i.ToString()).ToList(), max).Select(g => g.Length));
        // 28 items with a limit of 10 need 3 groups; 28 / 3 is 9 with 1 left over, and that extra
        // item goes to the last group.
        Assert.Equal("9,9,10", Sizes(28, 10));
        Assert.Equal("10", Sizes(10, 10));
        // A limit of 0 means no limit, so all 12 stay in one group.
        Assert.Equal("12", Sizes(12, 0));
        // Empty input still gives one group, which is empty.
        Assert.Equal("0", Sizes(0, 10));
        var groups = Uploaders.SplitEvenly(["1", "2", "3", "4", "5"], 2);
        // 5 items with a limit of 2 are split into groups, and joining them again gives the
        // original order.
        Assert.Equal(["1", "2", "3", "4", "5"], groups.SelectMany(g => g));
    }

    [Fact]
    public void RedditRow_DestinationsAndFlairRowsFollowOneAnother()
    {
        var reddit = PlatformRow.All().Single(p => p.Name == "Reddit");
        // Blank lines are dropped. The text before the first '|' is the place and the rest,
        // trimmed, is the flair, so r/foo keeps "a | b". A line with no '|' gets an empty flair.
        reddit.Destinations = "art | OC\n\n  comics \nr/foo | a | b";
        Assert.Equal([("art", "OC"), ("comics", ""), ("r/foo", "a | b")], reddit.Targets.Select(t => (t.Place, t.Flair)));
        // Edits to the targets are written back into Destinations, and a target whose place is
        // blank is left out of that text.
        reddit.Targets[1].Flair = "Strip";
        reddit.Targets.Add(new FlairTarget { Place = " ", Flair = "lost" });
        Assert.Equal("art | OC\ncomics | Strip\nr/foo | a | b", reddit.Destinations);

        // Clearing the text leaves a single empty target, not an empty list.
        reddit.Destinations = "";
        Assert.Equal(("", ""), (reddit.Targets.Single().Place, reddit.Targets.Single().Flair));

        var discord = PlatformRow.All().Single(p => p.Name == "Discord");
        // Discord builds no flair targets and keeps its Destinations text exactly as typed.
        discord.Destinations = "https://discord.com/channels/1/2 | x";
        Assert.Empty(discord.Targets);
        Assert.Equal("https://discord.com/channels/1/2 | x", discord.Destinations);
    }

    [Fact]
    public void PlatformRow_XNeverGoesAboveFourPictures()
    {
        var x = PlatformRow.All().Single(p => p.Name == "X");
        // X is capped at 4: 10 gives 4, 3 gives 3, and 0 (no limit) gives 4. Pixiv's 0 below stays
        // 0.
        Assert.Equal([4, 3, 4], new[] { 10, 3, 0 }.Select(max => { x.MaxImages = max; return x.EffectiveMax; }));
        var pixiv = PlatformRow.All().Single(p => p.Name == "Pixiv");
        pixiv.MaxImages = 0;
        Assert.Equal(0, pixiv.EffectiveMax);
    }

    [Fact]
    public void WindowsTask_IsCreatedFoundAndDeleted()
    {
        var at = new DateTime(2030, 3, 4, 5, 6, 0);
        // Create is expected to return null when it succeeds.
        Assert.Null(WindowsTasks.Create("Gutterfly-test", at));
        Assert.True(WindowsTasks.Exists("Gutterfly-test"));
        // The test reads the schtasks file written beside the data folder and expects the app's
        // own path with --run-due and the time in HH:mm form (05:06 here).
        string task = File.ReadAllText(Path.Combine(Settings.DataDir, "..", "schtasks", "Gutterfly-test"));
        Assert.Contains($"\"{Environment.ProcessPath}\" --run-due", task);
        Assert.Contains(at.ToString("HH:mm"), task);
        WindowsTasks.Delete("Gutterfly-test");
        Assert.False(WindowsTasks.Exists("Gutterfly-test"));
    }

    [Theory]
    [InlineData("art")]
    [InlineData("r/art")]
    [InlineData("https://www.reddit.com/r/art/")]
    public void SubredditName_TakesTheNameInEachForm(string text) =>
        Assert.Equal("art", Uploaders.SubredditName(text));
}
