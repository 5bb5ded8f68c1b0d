/*
 * Turns composed pages and text into queued uploads and runs them through a browser session, one
 * item at a time. Upload_Click copies the pages into the item's folder and builds one row per
 * site, destination and part. A one-second dispatcher timer picks the earliest due Scheduled item
 * and hands it to RunAsync, which uploads each row that is not Done through Uploaders. _cancel
 * being non-null marks a run in progress, and _loadingFlairs marks a flair read; each blocks the
 * other and the timer, so only one of them holds a browser at a time. Settings flow into the
 * controls through ShowSettings and back through SaveSettings, and the queue is written with
 * QueueItem.SaveAll.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;

namespace Gutterfly;

public partial class MainWindow : FluentWindow
{
    // Filenames that would come out in the wrong order if compared character by character.
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string a, string b);
    /// <summary>
    /// AddImages compares these against the lowercased extension, so entries must stay lowercase
    /// and keep the leading dot.
    /// </summary>
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".gif", ".webp"];

    /// <summary>
    /// Import_Click replaces the whole object, so code reads it through this field and keeps no
    /// separate reference to it.
    /// </summary>
    private Settings _settings = Settings.Load();

    /// <summary>
    /// Non-null only while RunAsync runs. The timer and the flair reader check it before starting,
    /// and RunAsync's finally resets it to null.
    /// </summary>
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// The item RunAsync is working on. Row edits and Run now are refused for it, and removing it
    /// is deferred until the run stops.
    /// </summary>
    private QueueItem? _running;
    /// <summary>
    /// Held only during a run, so QueueRemove_Click can dispose it and close the browser
    /// mid-upload.
    /// </summary>
    private BrowserSession? _session;
    /// <summary>
    /// Set when the running item is removed. RunAsync's finally clears it and calls
    /// QueueRemove_Click again after _running is null, so the removal then takes the normal path.
    /// </summary>
    private bool _removeWhenStopped;

    /// <summary>
    /// Page paths in posting order. This order sets the numbered copy folders and how the pages are
    /// cut into parts.
    /// </summary>
    public ObservableCollection<string> Images { get; } = [];
    /// <summary>
    /// Loaded from disk at construction and written back with QueueItem.SaveAll after row edits,
    /// removals, new uploads, each run, and on closing.
    /// </summary>
    public ObservableCollection<QueueItem> Queue { get; }
        = new(QueueItem.LoadAll(App.RunDue));
    /// <summary>
    /// One row per site. Every per-site setting is stored in a dictionary keyed by the row's Name.
    /// </summary>
    public List<PlatformRow> Platforms { get; } = PlatformRow.All();

    public MainWindow()
    {
        InitializeComponent();
        // The window binds to itself, so the XAML can reach Images, Queue and Platforms.
        DataContext = this;
        // Registered before ShowSettings fills Images, so loading the saved pages already updates
        // the hint.
        Images.CollectionChanged += (_, _) =>
            EmptyHint.Visibility = Images.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowSettings();
        // The theme is applied on Loaded, after ShowSettings has set ThemeSwitch from the saved
        // choice.
        Loaded += (_, _) => ApplyTheme();
        // Any change to the queue refreshes the tab count while staying on the page now shown.
        Queue.CollectionChanged += (_, _) => ShowPage(QueuePage.Visibility == Visibility.Visible);
        ShowPage(false);

        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        timer.Tick += async (_, _) =>
        {
            // Skips while a run or a flair read holds a browser. RunAsync sets _cancel before its
            // first await, so ticks that arrive during a long run return here.
            if (_cancel is not null || _loadingFlairs)
                return;
            // Picks the earliest due Scheduled item. If items at 9:30 and 10:00 are both past,
            // 9:30 runs first, and 10:00 runs on a later tick once that run has ended.
            QueueItem? item = Queue.Where(q => q.Status == "Scheduled" && q.At <= DateTime.Now)
                                   .MinBy(q => q.At);
            if (item is not null)
                await RunAsync(item);
        };
        timer.Start();
    }

    // ---------------- theme ----------------

    private void ApplyTheme()
    {
        // Reads the switch rather than _settings.DarkTheme, so a toggle takes effect at once;
        // SaveSettings stores the choice later.
        ApplicationThemeManager.Apply(ThemeSwitch.IsChecked == true
            ? ApplicationTheme.Dark : ApplicationTheme.Light, WindowBackdropType.Mica, false);
        // Accent: red/orange/pink family.
        ApplicationAccentColorManager.Apply(
            System.Windows.Media.Color.FromRgb(0xF2, 0x4E, 0x5C),
            System.Windows.Media.Color.FromRgb(0xF2, 0x4E, 0x5C),
            System.Windows.Media.Color.FromRgb(0xF6, 0x62, 0x55),
            System.Windows.Media.Color.FromRgb(0xE0, 0x33, 0x6E));
    }

    private void Theme_Click(object sender, RoutedEventArgs e) => ApplyTheme();

    /// <summary>
    /// The reverse of SaveSettings: copies _settings into the controls and the platform rows.
    /// Import_Click calls it again after replacing the settings.
    /// </summary>
    private void ShowSettings()
    {
        BrowserBox.Text = _settings.BrowserPath;
        ReviewCheck.IsChecked = _settings.Review;
        ThemeSwitch.IsChecked = _settings.DarkTheme;
        NamingBox.Text = _settings.PartNaming;
        TitleBox.Text = _settings.Title;
        DescriptionBox.Text = _settings.Description;
        TagsBox.Text = _settings.Tags;
        MatureCheck.IsChecked = _settings.Mature;
        AiCheck.IsChecked = _settings.AiGenerated;
        Images.Clear();
        // Saved pages whose file no longer exists are dropped without a message.
        _settings.Images.Where(File.Exists).ToList().ForEach(Images.Add);

        foreach (PlatformRow p in Platforms)
        {
            // Missing keys fall back to: disabled, no destinations, the site's own maximum, no
            // page limit, tags on, and empty templates.
            p.Enabled = _settings.Enabled.GetValueOrDefault(p.Name);
            p.Destinations = _settings.Destinations.GetValueOrDefault(p.Name, "");
            p.MaxImages = _settings.MaxImages.GetValueOrDefault(p.Name, p.MaxImages);
            p.PageLimit = _settings.PageLimits.GetValueOrDefault(p.Name);
            p.UseTags = _settings.UseTags.GetValueOrDefault(p.Name, true);
            p.Template = _settings.Templates.GetValueOrDefault(p.Name, "");
            p.TitleTemplate = _settings.TitleTemplates.GetValueOrDefault(p.Name, "");
            // A custom limit can only cut the site down, never go above its maximum.
            p.MaxImages = p.EffectiveMax;
        }
        // Redraws the rows so the values set above appear.
        PlatformsList.Items.Refresh();
    }

    /// <summary>
    /// Copies the controls and platform rows into _settings, then saves to path. A null path is
    /// passed on to Settings.Save as it is.
    /// </summary>
    private void SaveSettings(string? path = null)
    {
        _settings.PartNaming = NamingBox.Text;
        _settings.Title = TitleBox.Text;
        _settings.Description = DescriptionBox.Text;
        _settings.Tags = TagsBox.Text;
        _settings.Mature = MatureCheck.IsChecked == true;
        _settings.AiGenerated = AiCheck.IsChecked == true;
        _settings.Images = Images.ToList();
        // Only whitespace is trimmed here; ValidBrowser also strips quotes when it reads the box.
        _settings.BrowserPath = BrowserBox.Text.Trim();
        _settings.Review = ReviewCheck.IsChecked == true;
        _settings.DarkTheme = ThemeSwitch.IsChecked == true;
        foreach (PlatformRow p in Platforms)
        {
            _settings.Enabled[p.Name] = p.Enabled;
            _settings.Destinations[p.Name] = p.Destinations;
            _settings.MaxImages[p.Name] = p.MaxImages;
            _settings.PageLimits[p.Name] = p.PageLimit;
            _settings.UseTags[p.Name] = p.UseTags;
            _settings.Templates[p.Name] = p.Template;
            _settings.TitleTemplates[p.Name] = p.TitleTemplate;
        }
        _settings.Save(path);
    }

    /// <summary>
    /// Takes the default part naming from a fresh Settings object.
    /// </summary>
    private void ResetNaming_Click(object sender, RoutedEventArgs e) =>
        NamingBox.Text = new Settings().PartNaming;

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Gutterfly config|*.json",
            FileName = "gutterfly-config.json",
        };
        if (dialog.ShowDialog(this) != true)
            return;
        // Exporting also writes the current control values into _settings, so the exported file
        // matches what is on screen.
        SaveSettings(dialog.FileName);
        StatusText.Text = "Config exported to " + dialog.FileName;
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Gutterfly config|*.json" };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            // If Read throws, _settings keeps its old value, because the assignment never happens.
            _settings = Settings.Read(dialog.FileName);
            // Order matters: the controls are refilled, the theme is applied from the refreshed
            // switch, and the imported config is then saved as the working one.
            ShowSettings();
            ApplyTheme();
            SaveSettings();
            StatusText.Text = "Config imported.";
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException)
        {
            StatusText.Text = "Could not import config: " + ex.Message;
        }
    }

    /// <summary>
    /// Saves both settings and queue, so edits made since the last save are kept.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        SaveSettings();
        QueueItem.SaveAll(Queue);
    }

    // ---------------- pages ----------------

    private void ShowPage(bool queue)
    {
        // Passing true shows the queue page. The active tab gets the Accent style and the other
        // tab gets the default Button style.
        QueuePage.Visibility = queue ? Visibility.Visible : Visibility.Collapsed;
        ComposePage.Visibility = queue ? Visibility.Collapsed : Visibility.Visible;
        var ghost = (Style)FindResource(typeof(Wpf.Ui.Controls.Button));
        var accent = (Style)FindResource("Accent");
        ComposeTab.Style = queue ? ghost : accent;
        QueueTab.Style = queue ? accent : ghost;
        // For example, three items give "Queue (3)".
        QueueTab.Content = Queue.Count == 0 ? "Queue" : $"Queue ({Queue.Count})";
    }

    /// <summary>
    /// True while the flair reader holds a browser session. It blocks the run timer and a second
    /// flair read.
    /// </summary>
    private bool _loadingFlairs;

    // Opening a site's flair box reads the subreddit's real flairs, straight from
    // the page while it is logged in.
    private async void Flair_DropDownOpened(object? sender, EventArgs e)
    {
        // Acts only for a flair box bound to a FlairTarget whose Place yields a subreddit name.
        // Otherwise the dropdown opens with whatever it already has.
        if (sender is not ComboBox box || box.DataContext is not FlairTarget target)
            return;
        if (Uploaders.SubredditName(target.Place) is not { Length: > 0 } subreddit)
            return;
        // Flairs are cached per subreddit in lowercase, so r/Foo and r/foo share one entry.
        string key = subreddit.ToLowerInvariant();

        // The browser is used only on a cache miss; a cached list is reused as it is.
        if (!_settings.Flairs.TryGetValue(key, out List<string>? flairs))
        {
            // A flair read needs its own browser session, so it is refused while an upload or
            // another read is active.
            if (_cancel is not null || _loadingFlairs)
            {
                StatusText.Text = "Flairs can be read once the current upload is finished.";
                return;
            }
            var browser = ValidBrowser();
            if (browser is null)
                return;
            _loadingFlairs = true;
            StatusText.Text = $"Reading the flairs of r/{subreddit} from Reddit...";
            try
            {
                // Uses the same profile directory that SignIn_Click and RunAsync use.
                var session = await BrowserSession.StartAsync(browser, Settings.ProfileDir);
                try
                {
                    flairs = await Uploaders.RedditFlairsAsync(session.Context, subreddit);
                    // The browser is closed only when this session launched it.
                    if (session.Launched)
                        await session.CloseBrowserAsync();
                }
                finally { await session.DisposeAsync(); }
            }
            catch (Exception ex)
            {
                // Only the first line of the message is shown, to keep the status bar to one line.
                StatusText.Text = "Could not read the flairs: " + ex.Message.Split('\n')[0];
                return;
            }
            finally { _loadingFlairs = false; }

            // An empty result is not cached, so the next time the box opens the read is tried
            // again.
            if (flairs.Count == 0)
            {
                StatusText.Text =
                    $"No flair found for r/{subreddit} (signed in to Reddit? subreddit without flairs?). You can still type one.";
                return;
            }
            // Cached and saved at once, so the flairs are still there after a restart.
            _settings.Flairs[key] = flairs;
            SaveSettings();
            StatusText.Text = $"r/{subreddit}: {flairs.Count} flairs.";
        }
        // Rewrites the target's list only when it differs from the cached one.
        if (!target.Flairs.SequenceEqual(flairs))
        {
            target.Flairs.Clear();
            flairs.ForEach(target.Flairs.Add);
        }
        // Opens the dropdown explicitly so the list filled above is shown.
        box.IsDropDownOpen = true;
    }

    private void AddTarget_Click(object sender, RoutedEventArgs e)
    {
        // Each click adds one blank FlairTarget row to the site the button belongs to.
        if (((FrameworkElement)sender).DataContext is PlatformRow platform)
            platform.Targets.Add(new FlairTarget());
    }

    private void RemoveTarget_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not FlairTarget target)
            return;
        // The row knows only its FlairTarget, so the owning site is found by searching every
        // site's targets.
        PlatformRow? platform = Platforms.FirstOrDefault(p => p.Targets.Contains(target));
        if (platform is null)
            return;
        platform.Targets.Remove(target);
        if (platform.Targets.Count == 0)           // keep one editable row per site
            platform.Targets.Add(new FlairTarget());
    }

    private void ComposeTab_Click(object sender, RoutedEventArgs e) => ShowPage(false);
    private void QueueTab_Click(object sender, RoutedEventArgs e) => ShowPage(true);

    /// <summary>
    /// Only changes the button text. Upload_Click decides between now and later by parsing the box
    /// itself.
    /// </summary>
    private void ScheduleBox_TextChanged(object sender, TextChangedEventArgs e) =>
        UploadButton.Content = string.IsNullOrWhiteSpace(ScheduleBox.Text) ? "Upload" : "Schedule";

    private void RowRedo_Click(object sender, RoutedEventArgs e) =>
        SetRowStatus(sender, "Pending");

    private void RowDone_Click(object sender, RoutedEventArgs e) =>
        SetRowStatus(sender, "Done");

    // Hand correction for something the person has verified outside Gutterfly:
    // mark it done, or mark it for another pass.
    private void SetRowStatus(object sender, string status)
    {
        if (((FrameworkElement)sender).DataContext is not ResultRow row)
            return;
        // The owning queue item is found by searching each item's rows for this one.
        QueueItem? item = Queue.FirstOrDefault(q => q.Rows.Contains(row));
        if (item is null || item == _running)           // running items are managed by the run
            return;
        row.Status = status;
        // Pending clears the note and the link, so the next run treats the row as fresh.
        row.Note = status == "Done" ? "Marked done by hand." : null;
        if (status != "Done")
            row.Link = null;
        // Only finished items are recomputed; Scheduled, Running or Missed items keep their
        // status. For example, an Incomplete item with rows Done, Done, Pending stays Incomplete,
        // and marking the last row Done makes it Done.
        if (item.Status is "Done" or "Incomplete" or "Cancelled")
            item.Status = item.Rows.All(r => r.Status == "Done") ? "Done" : "Incomplete";
        // Saved immediately, so the hand correction survives even if no run follows.
        QueueItem.SaveAll(Queue);
    }

    // A queued item splits by each destination's pictures limit, so a change to a
    // site's limit takes effect on the next run. Done rows are
    // left alone; a group that needs no change is not touched.
    private void Resplit(QueueItem item)
    {
        // Sites whose EffectiveMax is 0 or less are never resplit.
        foreach (PlatformRow platform in Platforms.Where(p => p.EffectiveMax > 0))
        foreach (var group in item.Rows.Where(r => r.Platform == platform.Name)
                                       .GroupBy(r => r.Target).ToList())
        {
            // A group is left alone unless some pending row has more images than the current
            // limit. Lowering a limit splits further; raising it never merges existing parts.
            var todo = group.Where(r => r.Status != "Done").ToList();
            if (!todo.Any(r => r.Job.Images.Count > platform.EffectiveMax))
                continue;
            // Done rows keep their part numbers, and the new parts are numbered after them.
            int done = group.Count() - todo.Count;
            // The images of all pending rows are pooled and split again. Example: one Done row
            // plus pending rows holding 10 images. If SplitEvenly returns 3 batches, total becomes
            // 1 + 3 = 4, and the new rows are numbered 2/4 to 4/4.
            var batches = Uploaders.SplitEvenly(
                [.. todo.SelectMany(r => r.Job.Images)], platform.EffectiveMax);
            int total = done + batches.Count;
            // The new rows go where the first pending row was, so the group keeps its place in the
            // list.
            int pos = item.Rows.IndexOf(todo[0]);
            // The first pending row's Job supplies the description, tags and flags for every new
            // part.
            Job source = todo[0].Job;
            todo.ForEach(r => item.Rows.Remove(r));
            for (int i = 0; i < batches.Count; i++)
            {
                int part = done + i + 1;
                // Uses NamingBox as it is now, not as it was when the item was queued. For
                // example, "{title} {part}/{total}" with the title "Ch 3", part 2 and total 4
                // gives "Ch 3 2/4".
                string title = NamingBox.Text
                    .Replace("{title}", item.Title)
                    .Replace("{part}", part.ToString())
                    .Replace("{total}", total.ToString());
                item.Rows.Insert(pos + i, new ResultRow
                {
                    Platform = platform.Name,
                    Target = group.Key,
                    Destination = $"{group.Key} ({part}/{total})".Trim(),
                    Job = source with
                    {
                        Images = batches[i],
                        Title = platform.TitleTemplate.Trim().Length == 0
                            ? title : platform.TitleTemplate.Trim().Replace("{title}", title),
                    },
                });
            }
        }
        // Redraws the queue list so the inserted rows show.
        QueueList.Items.Refresh();
    }

    /// <summary>
    /// Makes the item due now; the timer picks it up on a tick when no run is active. For a Done or
    /// Incomplete item, only the rows not yet Done are uploaded again.
    /// </summary>
    private void QueueRunNow_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not QueueItem item || item == _running)
            return;
        item.At = DateTime.Now;
        item.Status = "Scheduled";
        // Not saved here; the change is stored when the run ends or the window closes.
        QueueList.Items.Refresh();
    }

    private void QueueRemove_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not QueueItem item)
            return;
        // A running item is not dropped mid-run. The run is cancelled, any pause is released, and
        // the actual removal happens in RunAsync's finally.
        if (item == _running)
        {
            _cancel?.Cancel();
            // TrySetCanceled makes a waiting PauseAsync throw, which takes the run out of the
            // pause.
            _pause?.TrySetCanceled();
            _removeWhenStopped = true;        // removed once the run has actually stopped
            _session?.DisposeAsync();         // closes the browser so the steps die now
            StatusText.Text = "Cancelling...";
            return;
        }
        Queue.Remove(item);
        QueueItem.SaveAll(Queue);
        // Removes the Windows task registered for the item and then the item's copied pages.
        WindowsTasks.Delete(item.TaskName);
        // A missing or locked folder is ignored; the item is already gone from the queue.
        try { Directory.Delete(item.ImagesDir, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // ---------------- sign-in ----------------

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Browser executable|*.exe", Title = "Select your browser" };
        if (dialog.ShowDialog(this) == true)
            BrowserBox.Text = dialog.FileName;
    }

    // Uploads and sign-ins open a Chromium browser from this executable.
    private string? ValidBrowser()
    {
        // Surrounding quotes are stripped, as a path copied with quotes would have them.
        string path = BrowserBox.Text.Trim().Trim('"');
        if (!File.Exists(path))
        {
            StatusText.Text = "Select your browser executable first.";
            return null;
        }
        // Any file name containing "firefox", in any letter case, is refused.
        if (Path.GetFileName(path).Contains("firefox", StringComparison.OrdinalIgnoreCase))
        {
            StatusText.Text =
                "Firefox cannot be driven. Pick a Chromium-based browser (Chrome, Edge, Brave, Vivaldi, Opera).";
            return null;
        }
        return path;
    }

    private void SignIn_Click(object sender, RoutedEventArgs e)
    {
        string? browser = ValidBrowser();
        if (browser is null)
            return;
        // Opens the login pages of the enabled sites, or of every site when none is enabled.
        List<PlatformRow> chosen = Platforms.Where(p => p.Enabled).ToList();
        BrowserSession.Launch(browser, Settings.ProfileDir,
            (chosen.Count > 0 ? chosen : Platforms).Select(p => p.LoginUrl));
        StatusText.Text = "Sign in to each site, then close that browser window before uploading.";
    }

    // ---------------- images ----------------

    private void AddImages(IEnumerable<string> files)
    {
        // Drops files with other extensions and paths already in Images.
        var added = files
            .Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())
                        && !Images.Contains(f))
            .ToList();
        // Natural order: page2 comes before page10.
        added.Sort(StrCmpLogicalW);
        // Only the new batch is sorted. The pages already listed keep their order, and the batch
        // is appended after them.
        added.ForEach(Images.Add);
    }

    private void AddImages_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp", Multiselect = true };
        if (dialog.ShowDialog(this) == true)
            AddImages(dialog.FileNames);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Copied to a list first, because removing from Images changes SelectedItems during the
        // loop.
        foreach (string? file in ImagesList.SelectedItems.Cast<string>().ToList())
            Images.Remove(file);
    }

    private void ClearImages_Click(object sender, RoutedEventArgs e) => Images.Clear();

    private void MoveUp_Click(object sender, RoutedEventArgs e) => MoveSelected(-1);
    private void MoveDown_Click(object sender, RoutedEventArgs e) => MoveSelected(1);
    /// <summary>
    /// Moves only the single selected index and ignores a move past either end. For example, index
    /// 0 with delta -1 gives target -1 and returns.
    /// </summary>
    private void MoveSelected(int delta)
    {
        int index = ImagesList.SelectedIndex;
        int target = index + delta;
        if (index < 0 || target < 0 || target >= Images.Count)
            return;
        Images.Move(index, target);
        // The selection follows the page, so repeated clicks keep moving the same page.
        ImagesList.SelectedIndex = target;
    }

    /// <summary>
    /// Press position, used to tell a click from a drag.
    /// </summary>
    private Point _dragStart;

    private void Images_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
        _dragStart = e.GetPosition(null);

    /// <summary>
    /// A format of its own, so a page drag is never taken for an Explorer file drop.
    /// </summary>
    private const string PageDragFormat = "gutterfly/page";

    private void Images_MouseMove(object sender, MouseEventArgs e)
    {
        // A drag can start only while the left button is pressed over an element bound to a page
        // string.
        if (e.LeftButton != MouseButtonState.Pressed
            || e.OriginalSource is not FrameworkElement { DataContext: string page })
            return;
        Vector moved = e.GetPosition(null) - _dragStart;
        // Under the system minimum distance on both axes, the movement is still treated as a
        // click.
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        // The page path travels as the drag data, and Images_Drop reads it back in the same
        // format.
        DragDrop.DoDragDrop(ImagesList, new DataObject(PageDragFormat, page), DragDropEffects.Move);
    }

    // Files from Explorer are added; a dragged thumbnail is reordered. Dropped
    // after the last thumbnail it goes to the end.
    private void Images_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            AddImages(files);
            return;
        }
        if (e.Data.GetData(PageDragFormat) is not string source)
            return;
        string? target = (e.OriginalSource as FrameworkElement)?.DataContext as string;
        // Move takes the page out and reinserts it at the target's index. For example, dropping
        // the page at 0 onto the page at 3 puts it at index 3, and the pages that were at 1 to 3
        // each move one place earlier.
        Images.Move(Images.IndexOf(source), target is null ? Images.Count - 1 : Images.IndexOf(target));
    }

    // ---------------- upload ----------------

    private TaskCompletionSource? _pause;

    /// <summary>
    /// Waits for Continue when Review is checked, or regardless when the uploader passes always as
    /// true.
    /// </summary>
    private async Task PauseAsync(ResultRow row, string message, bool always)
    {
        if (!always && ReviewCheck.IsChecked != true)
            return;
        // A fresh source for each pause. Continue_Click completes it; QueueRemove_Click cancels
        // it, which makes the await below throw.
        _pause = new TaskCompletionSource();
        PauseText.Text = message;
        row.Status = "Your turn";
        StatusText.Text = "Waiting for you: check the browser, then click Continue above.";
        PauseBanner.Visibility = Visibility.Visible;
        // The finally hides the banner and restores Uploading even after a cancel, and the
        // cancellation then propagates into the uploader.
        try { await _pause.Task; }
        finally
        {
            PauseBanner.Visibility = Visibility.Collapsed;
            row.Status = "Uploading";
            _pause = null;
        }
    }

    /// <summary>
    /// Does nothing when no pause is waiting.
    /// </summary>
    private void Continue_Click(object sender, RoutedEventArgs e) =>
        _pause?.TrySetResult();

    private void Upload_Click(object sender, RoutedEventArgs e)
    {
        if (ValidBrowser() is null)
            return;
        string title = TitleBox.Text.Trim();
        // Needs a title and at least one enabled site that either has no destination box or has
        // that box filled.
        if (title.Length == 0 || !Platforms.Any(p => p.Enabled
            && (!p.HasDestination || p.Destinations.Trim().Length > 0)))
        {
            StatusText.Text = "Add a title and one destination (sites with a destination box need it filled).";
            return;
        }
        // An empty box means now. Otherwise the text must parse as a future local time; a bare
        // time such as 12:00 parses as today, so a time already past today is refused.
        DateTime at = DateTime.Now;
        if (!string.IsNullOrWhiteSpace(ScheduleBox.Text)
            && (!DateTime.TryParse(ScheduleBox.Text.Trim(), out at) || at <= DateTime.Now))
        {
            StatusText.Text = "Start at: enter a future time like 12:00 or 2026-11-14 12:00, or leave it empty to upload now.";
            return;
        }
        // With no pages, the upload continues only if the person confirms a text-only post.
        if (Images.Count == 0
            && WpfMessageBox.Show(this, "No pages added. Send this as a text-only post?",
                "Gutterfly", WpfMessageBoxButton.YesNo) != WpfMessageBoxResult.Yes)
            return;

        var item = new QueueItem { At = at, Title = title, ImageCount = Images.Count };
        // Pages are copied to an item folder: the person can change or delete the
        // originals, and a scheduled upload still has them when it runs.
        List<string> copies;
        try
        {
            // Each page gets its own numbered subfolder (001, 002, ...), so two pages with the
            // same file name from different folders do not overwrite each other.
            int index = 0;
            copies = Images.Select(source =>
            {
                string folder = Path.Combine(item.ImagesDir, (++index).ToString("000"));
                Directory.CreateDirectory(folder);
                string copy = Path.Combine(folder, Path.GetFileName(source));
                File.Copy(source, copy, overwrite: true);
                return copy;
            }).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If any copy fails, the item is not queued.
            StatusText.Text = "Could not copy the images: " + ex.Message;
            return;
        }
        // Tags are separated by commas, trimmed, and stripped of empty entries, so "a, ,b" gives a
        // and b.
        var composed = new Job(copies, title,
            DescriptionBox.Text.Trim(),
            TagsBox.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            MatureCheck.IsChecked == true, AiCheck.IsChecked == true);
        foreach (PlatformRow p in Platforms.Where(p => p.Enabled))
        {
            // One destination per line. A site without a destination box gets a single empty
            // destination, so it still gets rows.
            string[] destinations = p.HasDestination
                ? p.Destinations.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                : [""];
            // A site with a pictures limit gets the pages in evenly sized parts,
            // and every destination gets all the parts.
            IReadOnlyList<string> fits = p.PageLimit > 0 ? composed.Images.Take(p.PageLimit).ToList() : composed.Images;
            // PageLimit keeps only the first pages before splitting. For example, with 12 pages
            // and a limit of 10, only pages 1 to 10 are split into parts.
            List<string[]> batches = Uploaders.SplitEvenly(fits, p.EffectiveMax);
            foreach (string destination in destinations)
                for (int i = 0; i < batches.Count; i++)
                {
                    // Part numbering is used only with more than one batch; a single part keeps
                    // the plain title and destination.
                    bool split = batches.Count > 1;
                    item.Rows.Add(new ResultRow
                    {
                        Platform = p.Name,
                        Target = destination,
                        Destination = split ? $"{destination} ({i + 1}/{batches.Count})".Trim() : destination,
                        Job = WithSiteText(p, composed with
                        {
                            Images = batches[i],
                            Title = split
                                ? NamingBox.Text.Replace("{title}", title)
                                    .Replace("{part}", (i + 1).ToString()).Replace("{total}", batches.Count.ToString())
                                : title,
                        }),
                    });
                }
        }
        // Keeps the composed form for the next session.
        SaveSettings();
        Queue.Add(item);
        QueueItem.SaveAll(Queue);
        ShowPage(true);

        // Due now: the timer starts the item within a second, or later if another run is active.
        if (at <= DateTime.Now)
        {
            StatusText.Text = "Starting...";          // the queue ticker runs it
            return;
        }
        // A later start registers a Windows task; Create returns an error text, or null on
        // success.
        string? error = WindowsTasks.Create(item.TaskName, at);
        if (error is not null)
            StatusText.Text = $"Scheduled for {item.When}, but Windows could not register it ({error}). Keep Gutterfly open until then.";
        else
            StatusText.Text = $"Scheduled for {item.When}. Gutterfly can be closed: Windows will start it. Schedule another one if you want.";
    }

    // A site whose hashtags box is switched off does not get the tags.
    private static Job WithSiteText(PlatformRow platform, Job job)
    {
        // Tags are cleared before the templates run, so a {tags} placeholder then expands to
        // nothing.
        if (!platform.UseTags)
            job = job with { Tags = [] };
        return WithSiteTemplates(platform, job);
    }

    // A site's templates wrap the title and the description; an empty template
    // leaves the composed text as it is.
    private static Job WithSiteTemplates(PlatformRow platform, Job job) => job with
    {
        Title = platform.TitleTemplate.Trim().Length == 0
            ? job.Title : platform.TitleTemplate.Trim().Replace("{title}", job.Title),
        Description = platform.Template.Trim().Length == 0 ? job.Description
            : platform.Template.Trim()
                .Replace("{title}", job.Title)
                .Replace("{description}", job.Description)
                .Replace("{tags}", string.Join(", ", job.Tags)),
    };

    private async Task RunAsync(QueueItem item)
    {
        // Set before the first await, so the timer and the flair reader see the run at once.
        _cancel = new CancellationTokenSource();
        _running = item;
        item.Status = "Running";
        WindowsTasks.Delete(item.TaskName);       // it is running now, not when scheduled
        // Resplit runs before the rows are collected, so any new parts are included.
        Resplit(item);
        // Only rows not Done are uploaded. Progress counts these, with a floor of 1 so an item
        // with nothing left still has a valid maximum.
        var todo = item.Rows.Where(r => r.Status != "Done").ToList();
        Progress.Maximum = Math.Max(1, todo.Count);
        Progress.Value = 0;

        try
        {
            string? browser = ValidBrowser();
            if (browser is null)
            {
                // Without a usable browser the item becomes Missed; the finally below still clears
                // the run state and saves.
                item.Status = "Missed";
                return;
            }
            var session = await BrowserSession.StartAsync(browser, Settings.ProfileDir, _cancel.Token);
            try
            {
                // Published so QueueRemove_Click can dispose the session during the run.
                _session = session;
                foreach (ResultRow row in todo)
                {
                    // After a cancel, the remaining rows are marked Cancelled without being
                    // uploaded.
                    if (_cancel.IsCancellationRequested)
                    {
                        row.Status = "Cancelled";
                        continue;
                    }
                    row.Status = "Uploading";
                    row.Note = null;
                    StatusText.Text = $"Uploading \"{row.Job.Title}\" to {row.Platform} {row.Destination}".TrimEnd() + "...";
                    try
                    {
                        // The callback lets the uploader stop for the person through PauseAsync,
                        // tied to this row.
                        row.Link = await Uploaders.UploadAsync(row.Platform, session.Context, row.Job, row.Target,
                            (message, always) => PauseAsync(row, message, always));
                        row.Status = "Done";
                        // A missing link still counts as Done, but with a note.
                        row.Note = row.Link is null ? "Posted, but the link could not be captured." : null;
                    }
                    catch (OperationCanceledException)
                    {
                        row.Status = "Cancelled";
                    }
                    catch (Exception ex)
                    {
                        // After a cancel, a failure caused by the closed browser counts as
                        // Cancelled rather than Failed.
                        row.Status = _cancel.IsCancellationRequested ? "Cancelled" : "Failed";
                        row.Note = ex.Message.Split('\n')[0] + " (signed in? The tab was left open.)";
                    }
                    Progress.Value += 1;
                }

                // Counts every row of the item, including rows that were Done before this run.
                int notDone = item.Rows.Count(r => r.Status != "Done");
                // Everything finished: close the browser so the next run starts
                // clean. On a partial run it stays open for the person to finish by hand, and a
                // window the person already had open is left alone, as in the flair reader.
                if (notDone == 0 && session.Launched)
                    await session.CloseBrowserAsync();
                // Done only when every row is Done. Otherwise the item is Cancelled if a cancel
                // was requested, else Incomplete.
                item.Status = notDone == 0 ? "Done"
                    : _cancel.IsCancellationRequested ? "Cancelled" : "Incomplete";
                StatusText.Text = notDone == 0
                    ? $"\"{item.Title}\" done. Links are on the Queue page."
                    : $"\"{item.Title}\": {notDone} of {item.Rows.Count} not completed. The browser stays open so you can finish by hand.";
            }
            finally { await session.DisposeAsync(); }
        }
        catch (Exception ex)
        {
            // Failures from starting the session, or from outside the row loop, end here.
            item.Status = ex is OperationCanceledException ? "Cancelled" : "Incomplete";
            StatusText.Text = ex.Message;
        }
        finally
        {
            _cancel = null;
            _running = null;
            _session = null;
            // The deferred removal runs after _running is cleared, so QueueRemove_Click takes its
            // normal path instead of cancelling again.
            if (_removeWhenStopped)
            {
                _removeWhenStopped = false;
                QueueRemove_Click(new FrameworkElement { DataContext = item }, new RoutedEventArgs());
            }
            // Saved after any removal, so the stored queue matches the list.
            QueueItem.SaveAll(Queue);
        }
    }

    private void Link_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // With UseShellExecute the link opens in the default browser instead of being started as a
        // program.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
