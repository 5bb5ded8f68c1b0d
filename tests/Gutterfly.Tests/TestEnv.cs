using System.Runtime.CompilerServices;

namespace Gutterfly.Tests;

/// <summary>
/// Before any test: the app's data folder (under XDG_DATA_HOME) goes to a temporary folder, never
/// the user's, and stubs/ goes first on PATH, so schtasks is the stand-in.
/// </summary>
static class TestEnv
{
    public static readonly string Stubs = FindStubs();

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("gutterfly-tests-").FullName);
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    private static string FindStubs()
    {
        string dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs")))
            dir = Path.GetDirectoryName(dir)!;
        return Path.Combine(dir, "stubs");
    }

    /// <summary>Small files with the given names in a folder of their own, as a job's pages.</summary>
    public static string[] Pages(params string[] names)
    {
        string dir = Directory.CreateTempSubdirectory("gutterfly-pages-").FullName;
        return names.Select(name =>
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
            return path;
        }).ToArray();
    }
}
