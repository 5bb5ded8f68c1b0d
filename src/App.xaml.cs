/*
 * Decides at startup what the process does, based on its command-line arguments. `--selftest` with
 * a browser path checks SplitEvenly and Playwright file attachment, then exits with 0 or 1.
 * `--tasktest` creates, checks and deletes a scheduled task, then exits. Otherwise a named mutex
 * allows one instance and the main window opens. Both test modes write their outcome to
 * gutterfly-selftest.log in the temp folder.
 */
using System.IO;
using System.Windows;

namespace Gutterfly;

public partial class App : Application
{
    /// <summary>
    /// Kept in a field so the mutex object stays referenced while this instance runs.
    /// </summary>
    private Mutex? _singleInstance;

    public static bool RunDue { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // --selftest: launch the real browser, place a real file into a real
        // file input via Playwright, report, exit. Used to prove the file
        // attachment mechanism works against an actual page.
        if (e.Args is [ "--selftest", var browserPath ])
        {
            // No window opens in this mode, so the app ends through the explicit Shutdown call,
            // whose exit code is the test result.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(await SelfTestAsync(browserPath));
            return;
        }

        if (e.Args is ["--tasktest"])
        {
            var err = WindowsTasks.Create("Gutterfly-selftest", DateTime.Now.AddYears(1));
            // The task counts as made only if Create returned no error and Exists then finds it.
            var made = err is null && WindowsTasks.Exists("Gutterfly-selftest");
            WindowsTasks.Delete("Gutterfly-selftest");
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "gutterfly-selftest.log"),
                err ?? $"task created: {made}");
            // Exit code 0 only when the task existed after creation and is gone after Delete.
            Shutdown(made && !WindowsTasks.Exists("Gutterfly-selftest") ? 0 : 1);
            return;
        }

        // Set before the mutex check, which uses it to exit quietly when the app is already open.
        RunDue = e.Args.Contains("--run-due");

        // `first` is false when another process already created the mutex.
        _singleInstance = new Mutex(true, "Gutterfly.SingleInstance", out var first);
        if (!first)
        {
            // A scheduled run hitting an open app is not an error.
            if (!RunDue)
                MessageBox.Show("Gutterfly is already running.", "Gutterfly");
            Shutdown();
            return;
        }

        new MainWindow().Show();
    }

    private static async Task<int> SelfTestAsync(string browserPath)
    {
        var log = Path.Combine(Path.GetTempPath(), "gutterfly-selftest.log");
        try
        {
            // --- SplitEvenly: 28 items in chunks of at most 10 should land 9,9,10.
            var sizes = string.Join(",",
                Uploaders.SplitEvenly(new string[28], 10).Select(c => c.Length));
            // An empty input must still yield exactly one chunk.
            if (sizes != "9,9,10" || Uploaders.SplitEvenly(Array.Empty<string>(), 10).Count != 1)
                throw new InvalidOperationException("SplitEvenly broken: " + sizes);

            var session = await BrowserSession.StartAsync(browserPath,
                Path.Combine(Path.GetTempPath(), "gutterfly-selftest-profile"));
            try
            {
                var page = await session.Context.NewPageAsync();

                // A blank page with a real file input.
                await page.SetContentAsync("<input type='file' multiple>");
                var input = page.Locator("input");

                // The running executable is used as a file that is certain to exist.
                await input.SetInputFilesAsync(System.Environment.ProcessPath!);
                var count = await page.EvaluateAsync<int>(
                    "document.querySelector('input').files.length");

                await session.CloseBrowserAsync();
                File.WriteAllText(log, $"files attached: {count}");
                return count == 1 ? 0 : 1;
            }
            finally
            {
                await session.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            // Any failure, including the SplitEvenly check, is logged and gives exit code 1.
            File.WriteAllText(log, ex.ToString());
            return 1;
        }
    }
}
