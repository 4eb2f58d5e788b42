global using Avalonia.Headless.XUnit;
using System;
using System.IO;
using Avalonia;
using Avalonia.Headless;
using MakersApp;

[assembly: AvaloniaTestApplication(typeof(MakersApp.Tests.TestAppBuilder))]
// One UI thread and one DataService for all tests: run them one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MakersApp.Tests;

/// <summary>
/// Starts the program's own App headless. Its data folder is a fresh temporary one, so the
/// tests never touch the user's files.
/// </summary>
public class TestAppBuilder
{
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "makersapp-tests-" + Guid.NewGuid().ToString("N"));

    public static AppBuilder BuildAvaloniaApp()
    {
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
