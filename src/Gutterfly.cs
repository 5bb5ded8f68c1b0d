global using System.ComponentModel;
global using System.Text.Json;
global using System.Text.Json.Serialization;
global using Microsoft.Playwright;
global using Wpf.Ui.Controls;
global using Wpf.Ui.Appearance;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;

using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Gutterfly;

public sealed class ThumbConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        string path = (string)value;
        // With the "name" parameter the converter shows only the file name and loads no image.
        if (parameter is "name")
            return Path.GetFileName(path);
        try
        {
            var thumb = new BitmapImage();
            thumb.BeginInit();
            thumb.UriSource = new Uri(path);
            // Decodes at 96 pixels wide to keep memory small for large artwork; OnLoad reads the
            // file now so it is not held open, and Freeze lets the bitmap be used across threads.
            thumb.DecodePixelWidth = 96;
            thumb.CacheOption = BitmapCacheOption.OnLoad;
            thumb.EndInit();
            thumb.Freeze();
            return thumb;
        }
        catch (Exception)
        {
            // An unreadable or missing image shows no thumbnail instead of breaking the list.
            return null;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed record Job(
    IReadOnlyList<string> Images,
    string Title,
    string Description,
    IReadOnlyList<string> Tags,
    bool Mature,
    bool AiGenerated);

/// <summary>
/// Tiny base for the objects the UI binds to: raises PropertyChanged whenever a property is
/// set, so WPF refreshes the control that shows it.
/// </summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>Stores the value and raises PropertyChanged for the calling property.</summary>
    protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        // Raises the event even when the value is unchanged.
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>One place a platform can post to, and the flair to apply when it is Reddit.</summary>
public sealed class FlairTarget
{
    public string Place { get; set; } = "";
    public string Flair { get; set; } = "";
    [JsonIgnore] public ObservableCollection<string> Flairs { get; } = new();
}

/// <summary>One row on the Platforms tab: a platform, its destinations, and its settings.</summary>
public sealed class PlatformRow
{
    public required string Name { get; init; }
    private string _destinations = "";
    /// <summary>
    /// Destinations for this platform, one per line. For Reddit the lines are kept in
    /// <see cref="Targets"/> as "place | flair".
    /// </summary>
    public string Destinations
    {
        // For Reddit the text is rebuilt from Targets, so edits made in the flair panel show here.
        // Blank places are dropped and an empty flair leaves just the place, e.g. "art | OC" and
        // "comics".
        get => HasFlair
            ? string.Join("\n", Targets
                .Where(t => t.Place.Trim().Length > 0)
                .Select(t => t.Flair.Trim().Length > 0 ? t.Place.Trim() + " | " + t.Flair.Trim() : t.Place.Trim()))
            : _destinations;
        set
        {
            // Kept for every platform, but only read back when HasFlair is false.
            _destinations = value;
            if (!HasFlair) return;
            Targets.Clear();
            foreach (string line in value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Splits on the first bar only, so a flair that itself contains "|" stays whole.
                string[] parts = line.Split('|', 2, StringSplitOptions.TrimEntries);
                Targets.Add(new FlairTarget { Place = parts[0], Flair = parts.Length > 1 ? parts[1] : "" });
            }
            // Always leaves one empty row so the flair panel has a line to type into.
            if (Targets.Count == 0)
                Targets.Add(new FlairTarget());
        }
    }
    public bool Enabled { get; set; }
    public ObservableCollection<FlairTarget> Targets { get; } = new();
    public bool HasFlair => Name == "Reddit";
    /// <summary>A destination, but no per-place flair panel.</summary>
    public bool HasPlainDestination => HasDestination && !HasFlair;
    public int MaxImages { get; set; }
    public int PageLimit { get; set; }
    /// <summary>The cap actually used: the declared limit, except that X never goes above 4.</summary>
    public int EffectiveMax => Name != "X" || MaxImages > 0 && MaxImages <= 4 ? MaxImages : 4;
    public bool HasTemplate => Template.Trim().Length > 0 || TitleTemplate.Trim().Length > 0;

    public static List<PlatformRow> All() =>
    [
        new PlatformRow { Name = "Discord", MaxImages = 10, LoginUrl = "https://discord.com/login",
            DestinationHint = "Channel URLs, one per line (https://discord.com/channels/server/channel)" },
        new PlatformRow { Name = "Reddit", MaxImages = 20, LoginUrl = "https://www.reddit.com/login",
            DestinationHint = "Subreddits, one per line. Optional flair: comics | Flair name" },
        new PlatformRow { Name = "DeviantArt", MaxImages = 10, LoginUrl = "https://www.deviantart.com/users/login" },
        new PlatformRow { Name = "X", MaxImages = 4, LoginUrl = "https://x.com/login" },
        new PlatformRow { Name = "E-Hentai", LoginUrl = "https://e-hentai.org/bounce_login.php",
            DestinationHint = "Category (e.g. Western, Doujinshi, Artist CG, Misc)" },
        new PlatformRow { Name = "Bluesky", MaxImages = 10, LoginUrl = "https://bsky.app" },
        new PlatformRow { Name = "Pixiv", MaxImages = 200, LoginUrl = "https://accounts.pixiv.net/login" },
    ];

    public bool UseTags { get; set; } = true;
    public string Template { get; set; } = "";
    public string TitleTemplate { get; set; } = "";
    /// <summary>True when the platform takes destinations.</summary>
    public bool HasDestination => DestinationHint is not null;

    public required string LoginUrl { get; init; }
    public string DestinationHint { get; init; }
}

/// <summary>One scheduled (or finished) posting run, stored in the queue.</summary>
public sealed class QueueItem : Observable
{
    /// <summary>
    /// Millisecond-stamped, so the Id can also serve as a folder name and a task name; two items
    /// made in the same millisecond would share it.
    /// </summary>
    public string Id { get; set; } = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");

    public string Title { get; set; } = "";
    public DateTime At { get; set; }
    private string _status = "Scheduled";
    public string Status { get => _status; set => Set(ref _status, value); }
    public int ImageCount { get; set; }
    public List<ResultRow> Rows { get; set; } = [];

    [JsonIgnore] public string When => At.ToString("ddd d MMM yyyy, HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    [JsonIgnore] public string ImagesDir => Path.Combine(Settings.DataDir, "Queue", Id);
    [JsonIgnore] public string TaskName => "Gutterfly-" + Id;

    [JsonIgnore] public string Info => When + "  -  " + (ImageCount == 0 ? "text only, no images" : $"{ImageCount} image(s)");

    private static string FilePath => Path.Combine(Settings.DataDir, "queue.json");

    public static List<QueueItem> LoadAll(bool runOverdue)
    {
        List<QueueItem> items;
        // A missing or unreadable queue file yields an empty queue rather than an error.
        try { items = JsonSerializer.Deserialize<List<QueueItem>>(File.ReadAllText(FilePath)) ?? []; }
        catch (Exception) { return []; }
        foreach (var i in items)
        {
            // A run still marked Running at load time was cut off, so it becomes Incomplete.
            // Past-due Scheduled runs become Missed unless overdue runs should go ahead, and
            // Missed runs go back to Scheduled when they should.
            i.Status = i.Status switch
            {
                "Running" => "Incomplete",
                "Scheduled" when i.At < DateTime.Now && !runOverdue => "Missed",
                "Missed" when runOverdue => "Scheduled",
                _ => i.Status
            };
        }
        return items;
    }

    public static void SaveAll(IEnumerable<QueueItem> items)
    {
        Directory.CreateDirectory(Settings.DataDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true }));
    }
}

/// <summary>
/// One line of the results list. Status, Link and Note can arrive after
/// the row is created: the post posts in the background while the user switches
/// tabs, so rows are updated in place and announce the change to the grid.
/// </summary>
public sealed class ResultRow : Observable
{
    public required string Platform { get; init; }
    public string Destination { get; init; } = "";
    public string Target { get; init; } = "";
    public Job Job { get; init; }
    private string _status = "Pending";
    public string Status { get => _status; set => Set(ref _status, value); }
    private string _link;
    public string Link { get => _link; set => Set(ref _link, value); }
    private string _note;
    public string Note { get => _note; set => Set(ref _note, value); }
}

/// <summary>
/// Connects to the user's own Chromium-based browser (Chrome, Edge, Brave,
/// Vivaldi, Opera ...) over its DevTools endpoint instead of a browser
/// launched by Playwright, using a dedicated profile directory so sign-ins
/// are kept between runs.
/// </summary>
public sealed class BrowserSession : IAsyncDisposable
{
    private readonly IPlaywright _playwright;
    private readonly IBrowser _browser;
    private bool _disposed;

    private BrowserSession(IPlaywright playwright, IBrowser browser, bool launched)
    {
        _playwright = playwright;
        _browser = browser;
        Launched = launched;
    }

    /// <summary>
    /// A browser joined over CDP exposes its existing default context first, which holds the
    /// profile's sign-ins, so pages opened here reuse them.
    /// </summary>
    public IBrowserContext Context => _browser.Contexts[0];

    /// <summary>True iff this session started the browser.</summary>
    public bool Launched { get; }

    /// <summary>
    /// Attaches to a browser already running with the given profile and remote
    /// debugging on, otherwise starts one and waits for its DevTools endpoint.
    /// The endpoint is found through the port written to the profile's
    /// DevToolsActivePort file; probing it says whether that browser is still there.
    /// </summary>
    public static async Task<BrowserSession> StartAsync(string browserPath, string profileDir, CancellationToken cancel = default)
    {
        Directory.CreateDirectory(profileDir);
        string endpoint = await LiveEndpoint(profileDir);
        // Recorded so callers can tell whether this session opened the browser or joined one the
        // user already had open.
        bool launched = endpoint is null;
        if (endpoint is null)
        {
            // The browser rewrites this file once its debugging port is up, so a leftover one from
            // an earlier run must go first or the wait below could read a stale port and probe the
            // wrong endpoint.
            File.Delete(PortFile(profileDir));
            Launch(browserPath, profileDir, ["about:blank"]);
            // Polls every 500 ms and gives up after 40 attempts, about 20 seconds, so the browser
            // has that long to write its port file and answer.
            for (int attempt = 0; endpoint is null; attempt++)
            {
                if (attempt == 40)
                    throw new InvalidOperationException(
                        "Could not connect to the browser. Close every Gutterfly browser window and try again." +
                        " The browser must be Chromium-based (Chrome, Edge, Brave, Vivaldi, Opera).");
                await Task.Delay(500, cancel);
                endpoint = await LiveEndpoint(profileDir);
            }
        }
        var playwright = await Playwright.CreateAsync();
        try
        {
            var browser = await playwright.Chromium.ConnectOverCDPAsync(endpoint);
            return new BrowserSession(playwright, browser, launched);
        }
        catch
        {
            // A browser gone or refusing since the probe leaves no session to own the driver.
            playwright.Dispose();
            throw;
        }
    }

    private static string PortFile(string profileDir) => Path.Combine(profileDir, "DevToolsActivePort");

    private static async Task<string> LiveEndpoint(string profileDir)
    {
        try
        {
            // The first line of DevToolsActivePort holds the port; a missing or empty file throws
            // IOException or InvalidOperationException, which counts as no live browser.
            string endpoint = "http://127.0.0.1:" + File.ReadLines(PortFile(profileDir)).First();
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            // Only a browser that answers /json/version within two seconds counts as live; a port
            // file left behind by a browser that has exited fails here.
            await http.GetStringAsync(endpoint + "/json/version");
            return endpoint;
        }
        catch (Exception e) when (e is IOException or HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Starts the browser with the given profile. <paramref name="profileDir"/>
    /// keeps its own state, so the browser keeps its sign-ins between runs.
    /// When <paramref name="driven"/> is set, remote debugging is turned on with a
    /// port the browser picks itself and writes to DevToolsActivePort.
    /// </summary>
    public static void Launch(string browserPath, string profileDir, IEnumerable<string> extraArgs, bool driven = true)
    {
        Directory.CreateDirectory(profileDir);

        var psi = new ProcessStartInfo(browserPath);
        psi.ArgumentList.Add("--user-data-dir=" + profileDir);
        if (driven)
            psi.ArgumentList.Add("--remote-debugging-port=0");
        psi.ArgumentList.Add("--no-first-run");
        psi.ArgumentList.Add("--no-default-browser-check");
        foreach (string arg in extraArgs)
            psi.ArgumentList.Add(arg);
        Process.Start(psi);
    }

    /// <summary>
    /// Shuts the browser down for real: closing the CDP connection only
    /// detaches Gutterfly and the browser stays open.
    /// </summary>
    public async Task CloseBrowserAsync()
    {
        try
        {
            // Sending Browser.close over a browser-level CDP session ends the browser process
            // itself, unlike disconnecting.
            var devTools = await _browser.NewBrowserCDPSessionAsync();
            await devTools.SendAsync("Browser.close");
        }
        catch (PlaywrightException)
        {
            // The browser is already gone.
        }
    }

    public ValueTask DisposeAsync()
    {
        // Safe to call twice; only the first call disposes Playwright.
        if (_disposed) return ValueTask.CompletedTask;
        _disposed = true;
        // Dispose only drops Gutterfly's connection. The browser keeps running.
        _playwright.Dispose();
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// Hands the browser over to the person: the returned task ends when they click Continue.
/// <paramref name="always"/> marks a pause that stops the run even with review switched off.
/// </summary>
public delegate Task Pause(string message, bool always = false);

/// <summary>What the window keeps between runs, stored as JSON in the data folder.</summary>
public sealed class Settings
{
    /// <summary>The app's own folder under the user's local application data.</summary>
    public static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gutterfly");

    /// <summary>The browser profile that uploads and sign-ins use, so sign-ins are kept.</summary>
    public static string ProfileDir => Path.Combine(DataDir, "BrowserProfile");

    private static string FilePath => Path.Combine(DataDir, "settings.json");

    public string BrowserPath { get; set; } = "";
    public bool Review { get; set; }
    public bool DarkTheme { get; set; }
    public string PartNaming { get; set; } = "{title} ({part}/{total})";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Tags { get; set; } = "";
    public bool Mature { get; set; }
    public bool AiGenerated { get; set; }
    public List<string> Images { get; set; } = [];
    public Dictionary<string, bool> Enabled { get; set; } = [];
    public Dictionary<string, string> Destinations { get; set; } = [];
    public Dictionary<string, int> MaxImages { get; set; } = [];
    public Dictionary<string, int> PageLimits { get; set; } = [];
    public Dictionary<string, bool> UseTags { get; set; } = [];
    public Dictionary<string, string> Templates { get; set; } = [];
    public Dictionary<string, string> TitleTemplates { get; set; } = [];
    /// <summary>Each subreddit's flair names, under its lower-case name.</summary>
    public Dictionary<string, List<string>> Flairs { get; set; } = [];

    /// <summary>The saved settings; a missing or unreadable file gives the defaults.</summary>
    public static Settings Load()
    {
        try { return Read(FilePath); }
        catch (Exception) { return new Settings(); }
    }

    /// <summary>Reads a settings file; a bad one throws IOException or JsonException.</summary>
    public static Settings Read(string path) =>
        JsonSerializer.Deserialize<Settings>(File.ReadAllText(path))
        ?? throw new JsonException(path + " holds no settings.");

    /// <summary>Writes the settings to <paramref name="path"/>, or to the settings file.</summary>
    public void Save(string? path = null)
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(path ?? FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}

/// <summary>
/// One-time Windows scheduled tasks, made through schtasks.exe, that start this executable with
/// --run-due at the time an item is due.
/// </summary>
public static class WindowsTasks
{
    /// <summary>Registers the task; null when that worked, else the error text.</summary>
    public static string? Create(string name, DateTime at)
    {
        // schtasks reads /SD in the user's own date order and separator, with two-digit days and
        // months and a four-digit year.
        string date = at.ToString(System.Text.RegularExpressions.Regex.Replace(
            System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern,
            "d+|M+|y+", m => m.Value[0] == 'y' ? "yyyy" : new string(m.Value[0], 2)));
        var (code, output) = Run("/Create", "/F", "/SC", "ONCE", "/TN", name,
            "/TR", $"\"{Environment.ProcessPath}\" --run-due", "/SD", date, "/ST", at.ToString("HH:mm"));
        return code == 0 ? null : output;
    }

    public static bool Exists(string name) => Run("/Query", "/TN", name).Code == 0;

    public static void Delete(string name) => Run("/Delete", "/F", "/TN", name);

    private static (int Code, string Output) Run(params string[] args)
    {
        var psi = new ProcessStartInfo("schtasks")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        foreach (string arg in args)
            psi.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(psi)!;
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, (error.Result + output).Trim());
        }
        catch (Win32Exception ex)
        {
            // schtasks itself could not be started.
            return (-1, ex.Message);
        }
    }
}
