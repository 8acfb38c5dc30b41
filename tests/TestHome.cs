using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Gives a test its own home: Mono reads the application-data folders from XDG_DATA_HOME and
/// XDG_CONFIG_HOME on every call, so they point into a fresh temporary folder, and the product's
/// keys in Mono's per-user registry are cleared before and after the test.
/// </summary>
internal sealed class TestHome : IDisposable
{
    private static readonly string[] ProductKeys = { @"Software\ElriviaTeacher", @"Software\McNeel", @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ElriviaGhTutorRhino8" };
    private readonly string _previousDirectory = Environment.CurrentDirectory;
    public readonly string Root = Path.Combine(Path.GetTempPath(), "elrivia-test-" + Guid.NewGuid().ToString("N"));

    public TestHome()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.CurrentDirectory = Root;
        ClearRegistry();
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = _previousDirectory;
        ClearRegistry();
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static void ClearRegistry()
    {
        foreach (string key in ProductKeys)
        {
            try { Registry.CurrentUser.DeleteSubKeyTree(key, false); } catch (Exception) { }
        }
    }
}
