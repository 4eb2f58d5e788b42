/*
 * Runs the main window: on load it animates a splash progress bar, shows the projects view, and
 * once per installation starts a four-step first-run tour before sending the launch beacon and
 * checking for updates. The tour state lives in _tourStep, where 0 means inactive and 1 to 4 is
 * the current step. StartTour sets it, the Next, Back and Skip buttons move it, EndTour resets it,
 * and UpdateTour reads it to refresh texts, buttons, indicator dots and the spotlight. The
 * spotlight is an even-odd path mask with a hole cut around the target navigation button, and it
 * is recomputed on every window resize while the tour runs. Navigation clicks save the current
 * editor or workshop view before replacing the content area with a fresh view.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;

namespace MakersApp
{
    public partial class MainWindow : Window
    {
        // ==========================================================
        // ERSTINBETRIEB-TOUR-GESSTEUERUNG
        // ==========================================================
        private const int TourTotalSteps = 4; // 1=Willkommen, 2=Projekte, 3=Finanzen, 4=Werkstatt

        /// <summary>
        /// Current tour step: 0 makes UpdateTour and the resize handler return at once, and 1 to
        /// TourTotalSteps selects the step and the number used in the Str_Wizard_Step{n} resource
        /// keys.
        /// </summary>
        private int _tourStep;
        /// <summary>
        /// Records whether MainWindow_SizeChanged is subscribed, so a second StartTour cannot
        /// subscribe twice and trigger two UpdateTour calls per resize, and so EndTour unsubscribes
        /// only what was added.
        /// </summary>
        private bool _tourLayoutHooked;

        public MainWindow()
        {
            InitializeComponent();
            Title = $"MakersApp v{DataService.CurrentVersion}";
            UpdateLogoText();
            UpdateLicenseButtonVisibility();

            Opened += (_, _) =>
            {
                App.ApplyDarkTitleBar(this, DataService.CurrentSettings.IsDarkMode);
            };

            if (DataService.CurrentSettings != null)
            {
                // Only a Currency change redraws the logo here; other setting changes are ignored
                // by this handler.
                DataService.CurrentSettings.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == "Currency")
                    {
                        UpdateLogoText();
                    }
                };
            }

            // The picker is filled in the constructor, so its selection is already set when the
            // tour first shows it in step 1.
            InitializeTourLanguagePicker();
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Initialisiert die Sprach-Auswahlbox im Erstinbetriebnahme-Guide
        /// </summary>
        private void InitializeTourLanguagePicker()
        {
            var tourLangPicker = this.FindControl<ComboBox>("TourLanguagePicker");
            if (tourLangPicker == null) return;

            tourLangPicker.ItemsSource = LanguageManager.AvailableLanguages;
            // The item template, not a member binding, supplies the displayed text, so the binding
            // is cleared before the template is assigned.
            tourLangPicker.DisplayMemberBinding = null;
            tourLangPicker.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<LanguageInfo>((info, _) =>
            {
                // A null item renders as an empty line instead of failing.
                var text = new TextBlock { Text = info?.DisplayText ?? "" };
                text.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                return text;
            });

            var selectedLang = DataService.CurrentSettings?.Language ?? "de";
            // The selection is assigned before SelectionChanged is hooked below, so this initial
            // value does not call ApplyCulture or write the settings file.
            tourLangPicker.SelectedItem = LanguageManager.GetByCode(selectedLang);

            tourLangPicker.SelectionChanged += TourLanguagePicker_SelectionChanged;
        }

        private void TourLanguagePicker_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox cb && cb.SelectedItem is LanguageInfo info)
            {
                if (Application.Current is App app)
                {
                    // The stored currency is passed along unchanged, so switching language keeps
                    // the currency, with "€" when no settings exist.
                    var currency = DataService.CurrentSettings?.Currency ?? "€";
                    app.ApplyCulture(info.Code, currency);
                    // The new language is saved right away, so it persists even if the tour is
                    // skipped afterwards.
                    DataService.CurrentSettings!.Language = info.Code;
                    DataService.SaveSettings();

                    UpdateLogoText();

                    // Tour-Texte aktualisieren
                    if (_tourStep > 0)
                    {
                        // UpdateTour re-reads the Str_Wizard_* resources after ApplyCulture, which
                        // puts the open tour step into the new language; outside a tour this is
                        // skipped.
                        UpdateTour();
                    }
                }
            }
        }

        /// <summary>
        /// Hilfsfunktion: Liest einen String aus den Avalonia-Ressourcen
        /// </summary>
        private string GetResString(string key, string fallback)
        {
            // Returns the fallback when there is no application, when the key is missing, or when
            // the value is not a string.
            if (Avalonia.Application.Current?.Resources.TryGetValue(key, out var val) == true && val is string s)
            {
                return s;
            }
            return fallback;
        }

        public void UpdateLicenseButtonVisibility()
        {
            var btnActivate = this.FindControl<Button>("btnActivateLicense");
            if (btnActivate != null)
            {
                // The activation button is shown only while the Pro version is not active.
                btnActivate.IsVisible = !DataService.IsProVersion;
            }
            
            UpdateFreemiumIndicator();
        }

        public void UpdateFreemiumIndicator()
        {
            var panel = this.FindControl<StackPanel>("panelFreemiumIndicator");
            var txtCount = this.FindControl<TextBlock>("txtFreemiumSalesCount");
            
            if (panel == null || txtCount == null) return;
            
            // Nur im Freemium-Modus anzeigen
            panel.IsVisible = !DataService.IsProVersion;
            
            // The counter is written even when the panel is hidden; with one recorded sale it
            // reads "1/2".
            int count = FreemiumGuard.GetLifetimeSalesCount();
            int max = 2;
            
            txtCount.Text = $"{count}/{max}";
        }


        // ==========================================================
        // Lizenz-Fenster aus der Nav-Leiste öffnen
        // ==========================================================
        public async void Nav_Activate_Click(object sender, RoutedEventArgs e)
        {
            var licenseWindow = new MakersApp.LizenzFenster();
            // Awaiting the modal dialog defers the refresh below until the license window closes,
            // so any license change made there is picked up.
            await licenseWindow.ShowDialog(this);

            // Nach dem Schließen: Button-Sichtbarkeit aktualisieren
            UpdateLicenseButtonVisibility();
        }

        /// <summary>
        /// Splash sequence: the bar grows to 100, 220 and 300 px with pauses of 600, 700 and 600 ms
        /// (1.9 s in total), then the overlay is dropped and the projects view is shown.
        /// </summary>
        private async void MainWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            var progressBar = this.FindControl<Border>("SplashProgressBar");
            var splashOverlay = this.FindControl<Border>("SplashOverlay");
            
            // Starte Ken Burns-Effekt auf dem Splash-Logo
            var splashLogo = this.FindControl<LogoControl>("SplashLogo");
            if (splashLogo != null)
            {
                // Adding the class lets any style that targets "Zoomed" on the logo take effect.
                splashLogo.Classes.Add("Zoomed");
            }

            if (progressBar != null)
            {
                // Sichtbarkeit des Splash-Screens: Insgesamt ~2s Ladezeit
                // Schritt 1: Erster Abschnitt (0.6s)
                progressBar.Width = 100;
                await System.Threading.Tasks.Task.Delay(600);

                // Schritt 2: Zweiter Abschnitt (0.7s)
                progressBar.Width = 220;
                await System.Threading.Tasks.Task.Delay(700);

                // Schritt 3: Dritter Abschnitt / Abschluss (0.6s)
                progressBar.Width = 300;
                await System.Threading.Tasks.Task.Delay(600);

                if (splashOverlay != null)
                {
                    splashOverlay.Opacity = 0;
                    // Waits 300 ms after setting opacity to 0 before collapsing the overlay with
                    // IsVisible.
                    await System.Threading.Tasks.Task.Delay(300);
                    splashOverlay.IsVisible = false;
                }

                ShowProjectsView();
            }
            else
            {
                // Without a progress bar there are no pauses, and the projects view appears at
                // once.
                ShowProjectsView();
            }

            // ERSTINBETRIEB-TOUR: Beim allerersten Start automatisch wiedergeben
            bool isFirstRun = !(DataService.CurrentSettings.HasSentFirstRunBeacon);

            if (isFirstRun)
            {
                // The flag is saved before the tour starts, so a later launch is not treated as a
                // first run even if this tour is left unfinished.
                DataService.CurrentSettings.HasSentFirstRunBeacon = true;
                DataService.SaveSettings();
                // The tour starts after the projects view is in place, so the navigation buttons
                // it spotlights are already laid out.
                StartTour();
            }

            // Telemetrie senden (Launch + einmaliger First-Run-Beacon)
            TelemetryService.SendLaunchBeacon(isFirstRun);

            // Auf neue Version prüfen
            UpdateService.CheckForUpdates(this);
        }

        // ==========================================================
        // ERSTINBETRIEB-TOUR — Ablaufsteuerung
        //
        // Steps: 1 = Willkommen, 2 = Projekte, 3 = Finanzen, 4 = Werkstatt.
        // Bei Step 1 ist der Spotlight aus, sonst wird das Spotlight-Target
        // auf den jeweiligen Navigations-Button aufgelegt.
        // ==========================================================

        /// <summary>Startet die Erstinbetriebnahme-Tour für einen neuen Benutzer</summary>
        private void StartTour()
        {
            // Step 1 has no spotlight target, so the first frame is a fully dimmed window with a
            // centred bubble.
            _tourStep = 1; // Start mit dem Willkommens-Schritt

            if (!_tourLayoutHooked)
            {
                SizeChanged += MainWindow_SizeChanged;
                _tourLayoutHooked = true;
            }

            // The overlay must be visible before UpdateTour runs, because PositionSpotlight
            // measures the bubble's bounds.
            var overlay = this.FindControl<Grid>("TourOverlay");
            if (overlay != null) overlay.IsVisible = true;

            // UpdateTour erst nach dem Layout-Durchlauf aufrufen, damit die Bounds
            // der Nav-Buttons feststehen.
            Dispatcher.UIThread.Post(UpdateTour, DispatcherPriority.Loaded);
        }

        /// <summary>Beendet/Überspringt die Erstinbetriebnahme-Tour</summary>
        private void EndTour()
        {
            // Setting 0 makes any queued UpdateTour or resize call return without touching the
            // overlay.
            _tourStep = 0;

            var overlay = this.FindControl<Grid>("TourOverlay");
            if (overlay != null) overlay.IsVisible = false;

            // Layout-Hook wieder entfernen, damit während normaler Nutzung
            // keine UpdateTour-Aufrufe feuern
            if (_tourLayoutHooked)
            {
                SizeChanged -= MainWindow_SizeChanged;
                _tourLayoutHooked = false;
            }
        }

        private void MainWindow_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            // The mask geometry uses absolute window coordinates, so every resize during the tour
            // has to rebuild it.
            if (_tourStep > 0) UpdateTour();
        }

        /// <summary>Aktualisiert Texte, Buttons, Spotlight und Bubble je nach aktuellem Step</summary>
        private void UpdateTour()
        {
            if (_tourStep == 0) return;

            // Texte der aktuellen Station laden
            var titleText = this.FindControl<TextBlock>("TourTitleText");
            var bodyText = this.FindControl<TextBlock>("TourBodyText");
            var btnBack = this.FindControl<Button>("TourBtnBack");
            var btnSkip = this.FindControl<Button>("TourBtnSkip");
            var btnNext = this.FindControl<Button>("TourBtnNext");

            // A missing resource key leaves the title or body empty instead of showing the key.
            if (titleText != null) titleText.Text = GetResString($"Str_Wizard_Step{_tourStep}_Title", "");
            if (bodyText != null) bodyText.Text = GetResString($"Str_Wizard_Step{_tourStep}_Body", "");

            // Sprachwahl nur im Step 1 anzeigen
            var tourLangPicker = this.FindControl<ComboBox>("TourLanguagePicker");
            // Button visibility by step: step 1 shows only Next, step 2 shows Skip and Next, step
            // 3 shows Skip, Back and Next, and step 4 shows Back and a Next button labelled Start.
            if (tourLangPicker != null) tourLangPicker.IsVisible = _tourStep == 1;

            // Überspringen in Step 2 und 3, Zurück in Step 3 und 4 einblenden
            if (btnSkip != null) btnSkip.IsVisible = (_tourStep == 2 || _tourStep == 3);
            if (btnBack != null) btnBack.IsVisible = (_tourStep == 3 || _tourStep == 4);
            if (btnNext != null) btnNext.Content = _tourStep == TourTotalSteps ? GetResString("Str_Wizard_BtnStart", "Starten") : GetResString("Str_Wizard_BtnNext", "Weiter");

            // Schritt-Anzeige aktualisieren
            BuildTourStepIndicator();

            // Spotlight auf das Navigations-Bedienelement der Dauerleiste auflegen
            Control? target = _tourStep switch
            {
                2 => this.FindControl<Button>("btnNavProjects"),
                3 => this.FindControl<Button>("btnNavFinances"),
                4 => this.FindControl<Button>("btnNavWorkshop"),
                _ => null
            };
            // Step 1 maps to a null target, which dims the whole window; steps 2 to 4 cut a hole
            // around their navigation button.
            PositionSpotlight(target);
        }

        /// <summary>Baut die Schritt-Anzeige (Punkte) basierend auf dem aktuellen Schritt auf</summary>
        private void BuildTourStepIndicator()
        {
            var indicator = this.FindControl<StackPanel>("TourStepIndicator");
            if (indicator == null) return;

            // The dots are rebuilt from scratch on every call, so one dot per step remains and
            // only the current step is highlighted.
            indicator.Children.Clear();

            // Looks in the window's resources first, then the application's, and falls back to a
            // fixed colour.
            var activeBrush = (this.Resources["BrushPrimary"] as IBrush) ?? 
                              (Avalonia.Application.Current?.Resources["BrushPrimary"] as IBrush) ?? 
                              Brushes.Lime;
            var inactiveBrush = (this.Resources["BrushTextDim"] as IBrush) ?? 
                                (Avalonia.Application.Current?.Resources["BrushTextDim"] as IBrush) ?? 
                                Brushes.Gray;

            // 4 Schritt-Punkte: 1 bis 4
            for (int i = 1; i <= TourTotalSteps; i++)
            {
                // The active dot gets the primary brush at full opacity, the others the dim brush
                // at 0.4.
                var dot = new Avalonia.Controls.Shapes.Ellipse
                {
                    Width = 8,
                    Height = 8,
                    Fill = (i == _tourStep) ? activeBrush : inactiveBrush,
                    Opacity = (i == _tourStep) ? 1.0 : 0.4
                };
                indicator.Children.Add(dot);
            }
        }

        /// <summary>Positioniert ein herausgehobenes Spotlight-Fenster (Ausschnitt-Rechteck), den
        /// halbtransparenten Abdeckungs-Rahmen, sowie die farbige Text-Bubble exakt neben dem Ziel-Button.</summary>
        private void PositionSpotlight(Control? target)
        {
            var mask = this.FindControl<Path>("TourMaskPath");
            var highlight = this.FindControl<Border>("TourHighlight");
            var bubble = this.FindControl<Border>("TourBubble");

            if (mask == null || highlight == null || bubble == null) return;

            double rootWidth = this.Bounds.Width;
            double rootHeight = this.Bounds.Height;

            // Before the first layout pass the window has no size; the method then does nothing,
            // and the next resize or posted UpdateTour draws the mask.
            if (rootWidth <= 0 || rootHeight <= 0) return;

            if (target == null)
            {
                // Kein Ziel (Intro-Schritt) -> Gesamter Hintergrund abgedunkelt
                var fullGeom = new PathGeometry { FillRule = FillRule.EvenOdd };
                // A single rectangle under EvenOdd fills the whole window, so nothing stays
                // undimmed.
                AddRectFigure(fullGeom, 0, 0, rootWidth, rootHeight);
                mask.Data = fullGeom;

                highlight.IsVisible = false;

                // Bubble zentrieren
                double bWidth = bubble.Bounds.Width > 0 ? bubble.Bounds.Width : 380;
                double bHeight = bubble.Bounds.Height > 0 ? bubble.Bounds.Height : 240;
                Canvas.SetLeft(bubble, (rootWidth - bWidth) / 2);
                Canvas.SetTop(bubble, (rootHeight - bHeight) / 2);
                return;
            }

            // Ziel-Button gefunden -> Spotlight exakt über ihn legen
            var transform = target.TransformToVisual(this);
            // Without a transform (for example when the target is not in this window's visual
            // tree) the previous spotlight stays as it was.
            if (!transform.HasValue) return;

            // Mapping the target's own origin gives its top-left corner in window coordinates.
            var point = transform.Value.Transform(new Point(0, 0));
            double targetX = point.X;
            double targetY = point.Y;
            double targetWidth = target.Bounds.Width;
            double targetHeight = target.Bounds.Height;

            // Baue einen Visor-Ausschnitt (Spotlight) mit etwas Platz ringsum (Padding 4px)
            double padding = 4;
            // A button at (10,100) sized 60x40 gets a hole at (6,96) sized 68x48.
            double hX = targetX - padding;
            double hY = targetY - padding;
            double hW = targetWidth + padding * 2;
            double hH = targetHeight + padding * 2;

            // Baue das PathGeometry mit FillRule=EvenOdd (inneres Rechteck wird ausgeschnitten)
            var geometry = new PathGeometry { FillRule = FillRule.EvenOdd };
            // The window rectangle and the hole rectangle overlap, and EvenOdd treats the doubly
            // covered area as outside, so the hole stays undimmed.
            AddRectFigure(geometry, 0, 0, rootWidth, rootHeight);
            AddRectFigure(geometry, hX, hY, hW, hH);

            mask.Data = geometry;

            // Visor-Highlight Rahmen platzieren
            highlight.IsVisible = true;
            // The highlight frame uses the same padded rectangle as the hole, so it traces the
            // hole's edge.
            Canvas.SetLeft(highlight, hX);
            Canvas.SetTop(highlight, hY);
            highlight.Width = hW;
            highlight.Height = hH;

            // Text-Bubble positionieren (legt sich rechts neben die Navigation)
            double bubbleWidth = bubble.Bounds.Width > 0 ? bubble.Bounds.Width : 380;
            double bubbleHeight = bubble.Bounds.Height > 0 ? bubble.Bounds.Height : 240;

            // For the example button the bubble starts at x = 10 + 60 + 24 = 94, level with the
            // button's top.
            double bubbleX = targetX + targetWidth + 24; // Horizontal versetzt neben den Button mit 24px Margin
            double bubbleY = targetY;

            // Fenster rändern prüfen (falls die Bubble rechts rausragt)
            if (bubbleX + bubbleWidth > rootWidth - 20)
            {
                // Passe so an, dass die Bubble innerhalb des Fensters bleibt
                bubbleX = rootWidth - bubbleWidth - 20;
            }
            if (bubbleY + bubbleHeight > rootHeight - 20)
            {
                // Bottom clamp: in a 500 px high window a 240 px bubble at y 300 ends at 540 >
                // 480, so it moves to max(20, 240) = 240; Math.Max keeps at least 20 px above it.
                bubbleY = Math.Max(20, rootHeight - bubbleHeight - 20);
            }

            Canvas.SetLeft(bubble, bubbleX);
            Canvas.SetTop(bubble, bubbleY);
        }

        private static void AddRectFigure(PathGeometry geom, double x, double y, double w, double h)
        {
            // Starts at the top-left corner and runs through the other three corners; IsClosed
            // supplies the edge back to the start.
            var fig = new PathFigure { StartPoint = new Point(x, y), IsClosed = true };
            fig.Segments!.Add(new LineSegment { Point = new Point(x + w, y) });
            fig.Segments!.Add(new LineSegment { Point = new Point(x + w, y + h) });
            fig.Segments!.Add(new LineSegment { Point = new Point(x, y + h) });
            geom.Figures!.Add(fig);
        }

        // --- Tour-Buttons ---
        public void TourBtnNext_Click(object sender, RoutedEventArgs e)
        {
            // Steps run 1 to TourTotalSteps, one per dot in BuildTourStepIndicator; a fifth step
            // needs the constant raised plus the resource keys.
            if (_tourStep < TourTotalSteps)
            {
                // Next on the last step ends the tour instead of advancing.
                _tourStep++;
                UpdateTour();
                return;
            }
            EndTour();
        }

        public void TourBtnBack_Click(object sender, RoutedEventArgs e)
        {
            // Back stops at step 1, even though the button is already hidden in steps 1 and 2.
            if (_tourStep > 1)
            {
                _tourStep--;
                UpdateTour();
            }
        }

        public void TourBtnSkip_Click(object sender, RoutedEventArgs e)
        {
            // Skip ends the tour directly; the first-run flag was saved when the tour started.
            EndTour();
        }

        /// <summary>Navigiert zum Projekte-Tab</summary>
        public void NavigateToProjects()
        {
            // Unlike Nav_Projects_Click, this does not call TryAutoSave before replacing the view.
            ShowProjectsView();
        }

        // --- Wiederverwendbare Hilfsmethode zur theme-abhängigen Farbübernahme ---
        private IBrush GetResourceBrush(string key)
        {
            if (Avalonia.Application.Current != null && Avalonia.Application.Current.Resources.TryGetValue(key, out var resObj))
            {
                if (resObj is IBrush brush)
                    return brush;
            }
            // Gray is returned when there is no application, when the key is missing, or when the
            // value is not a brush.
            return Brushes.Gray;
        }

        /// <summary>Öffentliche Hilfsmethode zur aktualisierung des Logos von außen</summary>
        public void UpdateLogoTextPublic()
        {
            UpdateLogoText();
        }

        private void UpdateLogoText()
        {
            // The logo parts live in each LogoControl's own name scope (sidebar and splash).
            foreach (var logo in this.GetLogicalDescendants().OfType<LogoControl>())
            {
            var logoPart1 = logo.FindControl<TextBlock>("txtLogoPart1");
            var logoSymbol = logo.FindControl<TextBlock>("txtLogoSymbol");
            var logoPart2 = logo.FindControl<TextBlock>("txtLogoPart2");

            if (logoPart1 != null && logoSymbol != null && logoPart2 != null)
            {
                var currency = DataService.CurrentSettings?.Currency ?? "€";
                // "€" gives "Mak" + "€" + "rs", "$" gives "Maker" + "$", and any other currency
                // gives plain "Makers" with an empty symbol.
                if (currency == "€")
                {
                    logoPart1.Text = "Mak";
                    logoSymbol.Text = "€";
                    logoPart2.Text = "rs";
                }
                else if (currency == "$")
                {
                    logoPart1.Text = "Maker";
                    logoSymbol.Text = "$";
                    logoPart2.Text = "";
                }
                else
                {
                    logoPart1.Text = "Makers";
                    logoSymbol.Text = "";
                    logoPart2.Text = "";
                }

                if (DataService.CurrentSettings?.UseRainbowLogo == true)
                {
                    // Classes are cleared in both branches, so switching the rainbow option off
                    // removes RainbowText before the primary brush is applied.
                    logoSymbol.Classes.Clear();
                    logoSymbol.Classes.Add("RainbowText");
                }
                else
                {
                    logoSymbol.Classes.Clear();
                    logoSymbol.Foreground = GetResourceBrush("BrushPrimary");
                }
            }
            }
        }

        // ---------------------------------------------------------
        // AUTO-SAVE BEI NAVIGATIONSWECHSEL
        // ---------------------------------------------------------
        private void TryAutoSave()
        {
            // Only the editor and workshop views are saved; any other content is replaced without
            // saving.
            if (MainContentArea.Content is ViewEditor editor)
            {
                editor.SaveData();
            }
            else if (MainContentArea.Content is ViewWorkshop workshop)
            {
                workshop.SaveData();
            }
        }

        // ---------------------------------------------------------
        // NAVIGATION LOGIC
        // ---------------------------------------------------------
        
        private void ShowProjectsView()
            => MainContentArea.Content = new ViewProjects();

        private void Nav_Projects_Click(object? sender, RoutedEventArgs e)
        {
            TryAutoSave();
            ShowProjectsView();
        }

        private void Nav_Finances_Click(object? sender, RoutedEventArgs e)
        {
            TryAutoSave();
            MainContentArea.Content = new ViewFinances();
        }

        private void Nav_Workshop_Click(object? sender, RoutedEventArgs e)
        {
            TryAutoSave();
            MainContentArea.Content = new ViewWorkshop();
        }

        private void Nav_Settings_Click(object? sender, RoutedEventArgs e)
        {
            TryAutoSave();
            MainContentArea.Content = new ViewSettings();
        }

        private void Nav_Exit_Click(object? sender, RoutedEventArgs e)
        {
            TryAutoSave();
            // Saving before Close keeps the editor or workshop data from being lost when the
            // window closes.
            Close();
        }
    }
}
