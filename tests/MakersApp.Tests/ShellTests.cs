/*
 * Drives the program's real MainWindow headlessly through start-up, sidebar navigation, exit, the
 * first-run tour with its language picker, the currency-dependent logo and the free-version
 * indicators. Every test works on the shared static DataService, so tests that change settings or
 * workshop data restore or remove their changes before ending. Start-up tests must wait out the
 * splash animation before the window's content can be checked. The tests press buttons by raising
 * Click routed events directly instead of simulating pointer input.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Xunit;

namespace MakersApp.Tests;

/// <summary>Start, sidebar, tour, language, logo and free-version counter through the program's own MainWindow.</summary>
public class ShellTests
{
    /// <summary>
    /// The first-run flag is set before the window is built because the window reads it at
    /// start-up. A false flag makes this a first start and shows the tour. The 2600 ms wait is the
    /// 2200 ms splash sequence plus 400 ms of margin.
    /// </summary>
    private static async Task<MainWindow> StartAsync(bool firstRun = false)
    {
        DataService.CurrentSettings.HasSentFirstRunBeacon = !firstRun;
        var window = new MainWindow();
        window.Show();
        // splash: 600 + 700 + 600 + 300 ms
        await Task.Delay(2600);
        return window;
    }

    /// <summary>
    /// Lookup is by x:Name, and the null-forgiving operator means a missing name throws right away.
    /// </summary>
    private static void Click(Window window, string name) =>
        window.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task Start_ShowsTitleThenProjectsScreen()
    {
        var window = await StartAsync();
        // The title carries the program's current version.
        Assert.Equal($"MakersApp v{DataService.CurrentVersion}", window.Title);
        Assert.False(window.FindControl<Border>("SplashOverlay")!.IsVisible);
        Assert.IsType<ViewProjects>(window.FindControl<ContentControl>("MainContentArea")!.Content);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Sidebar_OpensEachScreen()
    {
        var window = await StartAsync();
        var content = window.FindControl<ContentControl>("MainContentArea")!;
        Click(window, "btnNavFinances");
        Assert.IsType<ViewFinances>(content.Content);
        Click(window, "btnNavWorkshop");
        Assert.IsType<ViewWorkshop>(content.Content);
        // The settings button is found by its caption, which comes from the active language's
        // resources, so the match follows whichever language is loaded.
        var settingsButton = window.GetLogicalDescendants().OfType<Button>()
            .First(b => Equals(b.Content, Application.Current!.Resources["Str_Menu_Settings"]));
        settingsButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.IsType<ViewSettings>(content.Content);
        Click(window, "btnNavProjects");
        Assert.IsType<ViewProjects>(content.Content);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Exit_SavesTheOpenWorkshopAndCloses()
    {
        var window = await StartAsync();
        Click(window, "btnNavWorkshop");
        // The tool is added after the workshop screen opens, so it only reaches disk if Exit saves
        // the open workshop.
        DataService.CurrentWorkshop.Tools.Add(new Investment { Name = "Exit-Test" });
        var exitButton = window.GetLogicalDescendants().OfType<Button>()
            .First(b => Equals(b.Content, Application.Current!.Resources["Str_Menu_Exit"]));
        exitButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.False(window.IsVisible);

        // Reloading from disk proves the save happened. The tool is then removed and saved again
        // so later tests sharing DataService do not see it.
        DataService.Load();
        var tool = Assert.Single(DataService.CurrentWorkshop.Tools, t => t.Name == "Exit-Test");
        DataService.CurrentWorkshop.Tools.Remove(tool);
        DataService.SaveWorkshop();
    }

    [AvaloniaFact]
    public async Task FirstStart_ShowsTourOnce_AndEnglishSwitchesTextsAndIsSaved()
    {
        var window = await StartAsync(firstRun: true);
        Assert.True(window.FindControl<Grid>("TourOverlay")!.IsVisible);
        Assert.True(DataService.CurrentSettings.HasSentFirstRunBeacon);

        var picker = window.FindControl<ComboBox>("TourLanguagePicker")!;
        // Choosing a language in the picker switches the application resources at once, before the
        // tour finishes.
        picker.SelectedItem = LanguageManager.GetByCode("en");
        Assert.Equal("Projects", Application.Current!.Resources["Str_Menu_Projects"]);
        Assert.Equal("Welcome to MakersApp!", window.FindControl<TextBlock>("TourTitleText")!.Text);

        Click(window, "TourBtnNext");
        Assert.True(window.FindControl<Button>("TourBtnSkip")!.IsVisible);
        Click(window, "TourBtnSkip");
        Assert.False(window.FindControl<Grid>("TourOverlay")!.IsVisible);
        window.Close();

        // next start: saved language, no tour
        DataService.Load();
        Assert.Equal("en", DataService.CurrentSettings.Language);
        Assert.True(DataService.CurrentSettings.HasSentFirstRunBeacon);
        var second = new MainWindow();
        second.Show();
        await Task.Delay(2600);
        Assert.False(second.FindControl<Grid>("TourOverlay")!.IsVisible);
        second.Close();

        ((App)Application.Current).ApplyCulture("de", "€");
        DataService.CurrentSettings.Language = "de";
        DataService.SaveSettings();
    }

    [AvaloniaTheory]
    [InlineData("€", "Mak€rs")]
    [InlineData("$", "Maker$")]
    [InlineData("CHF", "Makers")]
    public void Logo_FollowsCurrency(string currency, string expected)
    {
        // The currency is changed only after the window is built, so the logos must react to the
        // setting changing rather than only reading it once. For example, "$" makes Part1, Symbol
        // and Part2 join into "Maker$".
        DataService.CurrentSettings.Currency = "€";
        var window = new MainWindow();
        DataService.CurrentSettings.Currency = currency;
        var logos = window.GetLogicalDescendants().OfType<LogoControl>().ToList();
        Assert.NotEmpty(logos);
        foreach (var logo in logos)
        {
            var text = string.Concat(new[] { "txtLogoPart1", "txtLogoSymbol", "txtLogoPart2" }.Select(n => logo.FindControl<TextBlock>(n)!.Text));
            Assert.Equal(expected, text);
        }
        // Restores the shared currency for the tests that follow.
        DataService.CurrentSettings.Currency = "€";
    }

    [AvaloniaFact]
    public void FreeVersion_ShowsSalesCounterAndLicenceButton()
    {
        // No Show or splash wait is needed here, because these indicators are checked straight
        // after construction.
        var window = new MainWindow();
        Assert.False(DataService.IsProVersion);
        Assert.True(window.FindControl<Button>("btnActivateLicense")!.IsVisible);
        Assert.True(window.FindControl<StackPanel>("panelFreemiumIndicator")!.IsVisible);
        // The counter reads as lifetime sales over a limit of 2, for example "1/2".
        Assert.Equal($"{FreemiumGuard.GetLifetimeSalesCount()}/2", window.FindControl<TextBlock>("txtFreemiumSalesCount")!.Text);
    }
}
