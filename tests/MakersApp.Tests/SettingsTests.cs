/*
 * These tests check that settings are applied and saved, and that edits to fee platforms reach the
 * sale dialog. They run the licence window, the update check and the launch beacon against a
 * StandInServer. StartStandIn points DataService.CurrentSettings.ServiceBaseUrl at that server, so
 * each test that uses it saves the old URL and restores it afterwards. MainWindow tests wait
 * through the startup delay and then look at owned windows and the beacons the server has
 * recorded.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using MakersApp.Core;
using MakersApp.Dialog;
using MakersApp.ViewModels;
using ServiceStandIn;
using Xunit;

namespace MakersApp.Tests;

/// <summary>Settings screen, licence window, update check and launch beacon, against the service stand-in on a free local port.</summary>
public class SettingsTests
{
    private static StandInServer StartStandIn(string latestVersion, string changelog = "")
    {
        // Binding to port 0 lets the OS choose a free loopback port, which is read and then
        // released so the server can bind to it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new StandInServer(port, latestVersion, changelog);
        // Sends the app's service calls to this server, and callers must restore the old URL.
        DataService.CurrentSettings.ServiceBaseUrl = server.BaseUrl;
        return server;
    }

    private static async Task WaitUntil(Func<bool> done)
    {
        // Polls about every 100 ms for up to roughly 10 s and returns quietly on timeout, so
        // callers assert the condition themselves afterwards.
        for (int i = 0; i < 100 && !done(); i++) await Task.Delay(100);
    }

    /// <summary>
    /// Unlike the sales helper, this Click does not flush the dispatcher.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static async Task<MainWindow> StartMainWindowAsync(bool firstRun)
    {
        // The flag is the inverse of firstRun, so a first run sends a beacon that has never been
        // sent before.
        DataService.CurrentSettings.HasSentFirstRunBeacon = !firstRun;
        var window = new MainWindow();
        window.Show();
        // A fixed three-second wait covers the splash screen and the background beacon and update
        // check.
        await Task.Delay(3000); // splash, then beacon and update check
        return window;
    }

    [AvaloniaFact]
    public void Settings_AreAppliedAndSurviveRestart()
    {
        var vm = new SettingsViewModel();
        try
        {
            vm.SelectedCurrency = CurrencyManager.AvailableCurrencies.First(c => c.Code == "USD");
            vm.SelectedLanguage = LanguageManager.GetByCode("en");
            vm.Settings.IsDarkMode = true;
            vm.UnitSystemIndex = 1;
            vm.Company.CompanyName = "Holzwerk Test";

            // Setting values through the view model applies them right away to culture, unit
            // system and UI resources.
            Assert.Equal("$", CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol);
            Assert.Equal(UnitEngine.UnitSystemType.Imperial, UnitEngine.CurrentSystem);
            Assert.Equal("Settings", Avalonia.Application.Current!.Resources["Str_Settings_Title"]);

            // Reloading from disk shows that the values were saved as well as applied.
            DataService.Load();
            var loaded = DataService.CurrentSettings;
            Assert.Equal(("$", "en", true, UnitEngine.UnitSystemType.Imperial, "Holzwerk Test"),
                (loaded.Currency, loaded.Language, loaded.IsDarkMode, loaded.UnitSystem, loaded.CompanyProfile.CompanyName));
        }
        finally
        {
            vm.Dispose();
            // The reset goes through a new view model so the same side effects bring culture,
            // language and units back to their defaults.
            var reset = new SettingsViewModel();
            reset.SelectedCurrency = CurrencyManager.GetBySymbol("€");
            reset.SelectedLanguage = LanguageManager.GetByCode("de");
            reset.Settings.IsDarkMode = false;
            reset.UnitSystemIndex = 0;
            reset.Company.CompanyName = "";
            reset.Dispose();
        }
    }

    [AvaloniaFact]
    public void FeePlatformEdits_ReachTheSaleDialog()
    {
        var view = new ViewSettings();
        var window = new Window { Content = view };
        window.Show();

        Click(view.FindControl<Button>("btnAddPlatform")!);
        view.FindControl<TextBox>("txtPlatformName")!.Text = "Etsy";
        Click(view.FindControl<Button>("btnAddFee")!);
        var feeList = view.FindControl<ItemsControl>("listFees")!;
        // Lays the fee list out so its row TextBoxes exist in the visual tree.
        feeList.UpdateLayout();
        var fields = feeList.GetVisualDescendants().OfType<TextBox>().ToList();
        // The second and third TextBoxes of the new fee row take percent and fixed amount,
        // formatted in the current culture so parsing gives back the same decimals.
        fields[1].Text = 6.5m.ToString(CultureInfo.CurrentCulture);
        fields[2].Text = 0.20m.ToString(CultureInfo.CurrentCulture);

        var sale = new DialogSale();
        // Setup reads the fee profiles when it is called, so later edits need another Setup call.
        sale.Setup(null, 10m, null, "");
        Assert.Contains("Etsy", sale.ViewModel.PlatformNames);
        sale.ViewModel.SelectedPlatformName = "Etsy";
        var toggle = Assert.Single(sale.ViewModel.FeeToggles);
        // A newly added fee is expected to add VAT and to be selected by default.
        Assert.Equal((6.5m, 0.20m, true, true), (toggle.Fee.Percent, toggle.Fee.Fixed, toggle.Fee.AddVat, toggle.IsSelected));

        // delete the fee row, then the platform
        Click(feeList.GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("IconDelete")));
        // Setup runs again to pick up the deleted fee row.
        sale.Setup(null, 10m, null, "");
        sale.ViewModel.SelectedPlatformName = "Etsy";
        Assert.Empty(sale.ViewModel.FeeToggles);

        var platforms = view.FindControl<ItemsControl>("listPlatforms")!;
        // The platform's delete button is found through the DataContext bound to its row.
        var etsyRow = platforms.GetVisualDescendants().OfType<Button>()
            .Single(b => b.Classes.Contains("IconDelete") && (b.DataContext as FeeProfile)?.PlatformName == "Etsy");
        Click(etsyRow);
        sale.Setup(null, 10m, null, "");
        Assert.DoesNotContain("Etsy", sale.ViewModel.PlatformNames);
        window.Close();
    }

    [AvaloniaFact]
    public async Task LicenceWindow_ShowsServerRefusal_AndStaysFreeVersion()
    {
        string oldUrl = DataService.CurrentSettings.ServiceBaseUrl;
        using var server = StartStandIn("1.0.0");
        var window = new LizenzFenster();
        var key = window.FindControl<TextBox>("txtLicenseKey")!;
        var status = window.FindControl<TextBlock>("txtStatus")!;

        await window.ActivateAsync();
        // An empty key is refused locally with the empty-key message.
        Assert.Equal(Avalonia.Application.Current!.Resources["Str_License_EmptyKey"], status.Text);

        key.Text = "ABCD-1234";
        await window.ActivateAsync();
        // The server's refusal text is shown in the status line.
        Assert.Contains("License key \"ABCD-1234\" is not valid.", status.Text);
        Assert.False(DataService.IsProVersion);

        // Stopping the server early makes the next activation hit a closed port, which shows the
        // unreachable message.
        server.Dispose();
        await window.ActivateAsync();
        Assert.StartsWith((string)Avalonia.Application.Current.Resources["Str_License_Unreachable"]!, status.Text);
        Assert.False(DataService.IsProVersion);
        DataService.CurrentSettings.ServiceBaseUrl = oldUrl;
    }

    [AvaloniaFact]
    public async Task UpdateDialog_ShowsOnlyForNewerVersion_AndStartSurvivesNoServer()
    {
        string oldUrl = DataService.CurrentSettings.ServiceBaseUrl;
        try
        {
            using (StartStandIn("1.2.0", "Neue Rechnungsvorlage"))
            {
                var window = await StartMainWindowAsync(firstRun: false);
                await WaitUntil(() => window.OwnedWindows.Count > 0);
                // A newer version than the running one makes exactly one update dialog appear as
                // an owned window.
                var dialog = Assert.IsType<DialogUpdateAvailable>(Assert.Single(window.OwnedWindows));
                Assert.EndsWith("1.2.0", dialog.FindControl<TextBlock>("txtVersion")!.Text);
                Assert.Equal("Neue Rechnungsvorlage", dialog.FindControl<TextBlock>("txtChangelog")!.Text);
                // The Later button is found by comparing its content with the localised resource
                // string.
                Click(dialog.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, Avalonia.Application.Current!.Resources["Str_Update_Later"])));
                Assert.Empty(window.OwnedWindows);
                window.Close();
            }

            using (var same = StartStandIn(DataService.CurrentVersion))
            {
                // When the server reports the running version, no newer version is returned and no
                // dialog opens.
                Assert.Null(await UpdateService.GetNewerVersionAsync());
                var window = await StartMainWindowAsync(firstRun: false);
                Assert.Empty(window.OwnedWindows);
                window.Close();
            }

            // nothing listens on the old stand-in's port now
            var offline = await StartMainWindowAsync(firstRun: false);
            // With nothing listening, startup shows no dialog and still goes on to the projects
            // view.
            Assert.Empty(offline.OwnedWindows);
            Assert.IsType<ViewProjects>(offline.FindControl<ContentControl>("MainContentArea")!.Content);
            offline.Close();
        }
        finally
        {
            DataService.CurrentSettings.ServiceBaseUrl = oldUrl;
        }
    }

    [AvaloniaFact]
    public async Task EachStart_SendsOneBeacon_FirstRunOnlyOnFirstStart()
    {
        string oldUrl = DataService.CurrentSettings.ServiceBaseUrl;
        using var server = StartStandIn(DataService.CurrentVersion);
        try
        {
            (await StartMainWindowAsync(firstRun: true)).Close();
            // The first start's beacon is waited for before the second start, so the two beacons
            // arrive in order.
            await WaitUntil(() => server.Beacons.Count == 1);
            (await StartMainWindowAsync(firstRun: false)).Close();
            await WaitUntil(() => server.Beacons.Count == 2);
            Assert.Equal(2, server.Beacons.Count);
            // Beacons are matched as JSON text with a firstRun flag that is true only on the first
            // start.
            Assert.Contains("\"firstRun\":true", server.Beacons[0]);
            Assert.Contains("\"firstRun\":false", server.Beacons[1]);
        }
        finally
        {
            DataService.CurrentSettings.ServiceBaseUrl = oldUrl;
        }
    }
}
