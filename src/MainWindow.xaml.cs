/*
 * Runs a WPF setup wizard that installs, updates or uninstalls DeskHub, reusing one set of pages
 * for all three flows. The constructor picks the flow from the mode. Update starts RunInstall as
 * soon as the window loads and Uninstall shows the uninstall page. Install walks pages 0 to 4
 * through Next_Click, skipping the import page when LauncherImport.Detect finds nothing. File work
 * runs on background tasks while Progress callbacks bring reports back to SetProgress on the UI
 * thread. _busy blocks navigation, cancelling and closing during that work, and _done freezes the
 * bar and ticks the steps. Styled in-window dialogs hand their answer through the
 * TaskCompletionSource in _dialog, which Frage creates and SchliesseFrage, keys or closing
 * resolve.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Input;
using System.ComponentModel;

namespace DeskHubSetup
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fixed at construction; decides which flow Next_Click and Cancel_Click follow.
        /// </summary>
        private readonly SetupMode _mode;
        /// <summary>
        /// Index into the five install pages (0 welcome to 4 progress); it stays 0 in Update and
        /// Uninstall mode, because those never call ShowPage.
        /// </summary>
        private int _page;
        /// <summary>
        /// _busy is true while install, uninstall or the app start runs, and Next, Back, Cancel and
        /// OnClosing all check it. _done is set once work has finished (for uninstall even on
        /// failure); it stops SetProgress and turns Next into a close button.
        /// </summary>
        private bool _busy, _done;
        /// <summary>
        /// Set only after Installer.Install returns without throwing and cleared on failure;
        /// StartApp does nothing while it is null.
        /// </summary>
        private string? _installedExe;

        // Fortschrittsleiste: zuletzt gemeldeter Stand, damit ein SizeChanged die
        // Breite neu berechnen kann.
        private double _progress;

        /// <summary>
        /// The pending answer of the visible styled dialog, or null when none is open; Cancel_Click
        /// and OnPreviewKeyDown also use it as an "overlay open" flag.
        /// </summary>
        private TaskCompletionSource<bool>? _dialog;

        // ---------------------------------------------------- farbige Schritt-Kreise

        private static readonly System.Windows.Media.Brush StepDoneFill = Frozen(System.Windows.Media.Color.FromRgb(0x4A, 0x86, 0xEA));
        /// <summary>
        /// Brushes are created once and frozen, so every UpdateSteps call can share them without
        /// allocating.
        /// </summary>
        private static readonly System.Windows.Media.Brush StepCurrentFill = System.Windows.Media.Brushes.White;
        private static readonly System.Windows.Media.Brush StepCurrentText = Frozen(System.Windows.Media.Color.FromRgb(0x1C, 0x4E, 0xB8));
        private static readonly System.Windows.Media.Brush StepUpcoming = Frozen(System.Windows.Media.Color.FromRgb(0x7F, 0x95, 0xC2));
        private static readonly System.Windows.Media.Brush StepUpcomingStroke = Frozen(System.Windows.Media.Color.FromRgb(0x46, 0x5E, 0x92));
        private static readonly System.Windows.Media.Brush StepDoneText = Frozen(System.Windows.Media.Color.FromRgb(0xB9, 0xC8, 0xE8));
        private static readonly System.Windows.Media.Brush StepLineIdle = Frozen(System.Windows.Media.Color.FromRgb(0x2E, 0x45, 0x78));

        /// <summary>
        /// These indices address both the pages array in ShowPage and the step circles in
        /// UpdateSteps, so both lists must keep the same order.
        /// </summary>
        private const int PageNumImport = 3;   // "Mitnehmen" – wird bei 0 Funden übersprungen
        private const int PageNumProgress = 4; // Fertigstellen

        /// <summary>
        /// Filled only by SetupImportPage in Install mode; in the other modes it stays empty and
        /// HasImport is false.
        /// </summary>
        private List<FoundLauncher> _found = new();
        private bool HasImport => _found.Count > 0;
        /// <summary>
        /// The last page ShowOnly animated, so showing the same page again does not restart the
        /// slide-in.
        /// </summary>
        private UIElement? _shownPage;

        /// <summary>
        /// Common setup runs in every mode: it reads the installed state from Installer and fills
        /// folder and desktop-link defaults. Update and Uninstall then return early, leaving only
        /// Install mode to detect launchers and show page 0.
        /// </summary>
        public MainWindow(SetupMode mode)
        {
            InitializeComponent();
            _mode = mode;
            VersionText.Text = "Version " + Installer.Version;
            ZeigeLizenz(Installer.LicenseText);
            var bisherigesVerzeichnis = Installer.InstalledDir;
            // A previous install folder is reused so a reinstall lands in place. The desktop link
            // is preselected on a fresh install, and otherwise only if one already exists.
            DirBox.Text = bisherigesVerzeichnis ?? Installer.DefaultDir;
            DesktopLinkBox.IsChecked = bisherigesVerzeichnis == null || Installer.DesktopLinkExists;
            if (bisherigesVerzeichnis != null)
            {
                UpdateHint.Visibility = Visibility.Visible;
                // A differing version (including an unknown, null InstalledVersion) gives the
                // replacement text, with the old version named only when known; an equal version
                // gives the reinstall text.
                UpdateHintText.Text = Installer.InstalledVersion != Installer.Version
                    ? "Die vorhandene Installation" + (Installer.InstalledVersion != null ? $" (Version {Installer.InstalledVersion})" : "") +
                      " wird durch Version " + Installer.Version + " ersetzt. Deine Anmeldung und Einstellungen bleiben erhalten."
                    : "DeskHub " + Installer.Version + " ist bereits installiert und wird neu installiert. Deine Anmeldung und Einstellungen bleiben erhalten.";
            }
            // On a fresh install the directory passed here is null.
            if (Installer.IsRunning(bisherigesVerzeichnis))
                RunningHint.Visibility = Visibility.Visible;

            // Update mode has no wizard: the install starts in Loaded, once layout has given
            // ProgressTrack a width that AnimateProgress can scale.
            if (mode == SetupMode.Update)
            {
                Title = WindowTitle.Text = "DeskHub wird aktualisiert";
                Steps.Visibility = Visibility.Collapsed;
                Loaded += async (_, _) =>
                {
                    // The last argument, update = true, keeps RunInstall from calling ShowPage, so
                    // the step list stays collapsed.
                    await RunInstall(DirBox.Text, DesktopLinkBox.IsChecked == true, true);
                };
                ShowOnly(PageProgress);
                ProgressTitle.Text = "DeskHub wird aktualisiert …";
                BackButton.Visibility = Visibility.Hidden;
                return;
            }
            // In Uninstall mode the first Next click starts RunUninstall; LadeDateninfo is async
            // void and fills in the data size later.
            if (mode == SetupMode.Uninstall)
            {
                Title = WindowTitle.Text = "DeskHub deinstallieren";
                Steps.Visibility = Visibility.Collapsed;
                ShowOnly(PageUninstall);
                NextButton.Content = "Deinstallieren";
                BackButton.Visibility = Visibility.Collapsed;
                LadeDateninfo();
                return;
            }
            // Detection must come before ShowPage(0), because UpdateSteps hides the import step
            // based on HasImport.
            SetupImportPage();
            ShowPage(0);
        }

        // ---------------------------------------------------------------- Seiten

        /// <summary>Baut den Lizenztext aus Absätzen, nummerierten Überschriften und
        /// Aufzählungspunkten auf. Absätze sind durch Leerzeilen getrennt.</summary>
        private void ZeigeLizenz(string text)
        {
            // Cleared first, so a second call replaces the license instead of appending to it.
            LicensePanel.Children.Clear();

            // First pass groups non-blank lines into blocks. "\r" is removed so CRLF and LF text
            // split the same, and runs of blank lines never create empty blocks. Example: "T\n\n1.
            // A\nx\n\n\n- y" gives [T], [1. A, x], [- y].
            var bloecke = new List<List<string>>();
            var block = new List<string>();
            foreach (var zeile in text.Replace("\r", "").Split('\n'))
            {
                if (zeile.Trim().Length > 0)
                {
                    block.Add(zeile);
                }
                else if (block.Count > 0)
                {
                    bloecke.Add(block);
                    block = new List<string>();
                }
            }
            if (block.Count > 0)
                bloecke.Add(block);

            for (int i = 0; i < bloecke.Count; i++)
            {
                var zeilen = bloecke[i];
                int start = 0;
                // The first line of the first block is always the title. A later block starts with
                // a heading only if it opens with digits, a period and whitespace: "2. Haftung"
                // matches, "2.5 Euro" does not.
                if (i == 0)
                {
                    // erste Zeile = Titel
                    LicensePanel.Children.Add(LizenzText(zeilen[0].Trim(), 14, FontWeights.SemiBold, "TextBrush", 0));
                    start = 1;
                }
                else if (Regex.IsMatch(zeilen[0], @"^\s*\d+\.\s"))
                {
                    // "1. Überschrift"
                    LicensePanel.Children.Add(LizenzText(zeilen[0].Trim(), 13, FontWeights.SemiBold, "TextBrush", 14));
                    start = 1;
                }

                // Text right after a numbered heading gets 4 px; everything else gets 10,
                // including the first block even though its title was consumed (i is 0 there).
                double absatzAbstand = start == 1 && i > 0 ? 4 : 10;
                var absatz = new StringBuilder();
                string? punkt = null;

                // These local functions are recreated per block and flush the pending paragraph or
                // bullet; nothing carries over into the next block.
                void AbsatzFertig()
                {
                    if (absatz.Length == 0)
                        return;
                    LicensePanel.Children.Add(LizenzText(absatz.ToString(), 12.5, FontWeights.Normal, "TextSecondaryBrush", absatzAbstand));
                    absatz.Clear();
                }

                void PunktFertig()
                {
                    if (punkt == null)
                        return;
                    LicensePanel.Children.Add(LizenzPunkt(punkt));
                    punkt = null;
                }

                for (int j = start; j < zeilen.Count; j++)
                {
                    var zeile = zeilen[j].Trim();
                    // A "- " line starts a new bullet. Later lines of the same block join that
                    // bullet until the next one, so plain text after a bullet never becomes a
                    // paragraph again within that block.
                    if (zeile.StartsWith("- "))
                    {
                        AbsatzFertig();
                        PunktFertig();
                        punkt = zeile.Substring(2).Trim();
                    }
                    else if (punkt != null)
                    {
                        punkt += " " + zeile;   // Fortsetzung des Aufzählungspunkts
                    }
                    else
                    {
                        absatz.Append(absatz.Length > 0 ? " " : "").Append(zeile);
                    }
                }
                // Flushes whatever the block ended with; only one of the two can be pending at
                // that point.
                AbsatzFertig();
                PunktFertig();
            }
        }

        private TextBlock LizenzText(string text, double groesse, FontWeight gewicht, string farbe, double abstandOben)
        {
            // LineHeight is always the font size plus 6, e.g. 12.5 gives 18.5.
            var block = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = groesse,
                FontWeight = gewicht,
                LineHeight = groesse + 6,
                Margin = new Thickness(0, abstandOben, 0, 0),
            };
            // A resource reference, not a fixed brush, so the text follows a later change of the
            // named resource.
            block.SetResourceReference(TextBlock.ForegroundProperty, farbe);
            return block;
        }

        private Grid LizenzPunkt(string text)
        {
            // A fixed 16 px column holds the marker; the star column wraps the text under itself
            // rather than under the bullet.
            var zeile = new Grid { Margin = new Thickness(4, 4, 0, 0) };
            zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var marke = LizenzText("•", 12.5, FontWeights.Normal, "AccentBrush", 0);
            var inhalt = LizenzText(text, 12.5, FontWeights.Normal, "TextSecondaryBrush", 0);
            Grid.SetColumn(inhalt, 1);
            zeile.Children.Add(marke);
            zeile.Children.Add(inhalt);
            return zeile;
        }

        private void ShowOnly(UIElement page)
        {
            // Visibility is reset for all six pages on every call, so exactly the requested one
            // shows.
            foreach (var element in
                new UIElement[]
                {
                    PageWelcome,
                    PageLicense,
                    PageOptions,
                    PageImport,
                    PageProgress,
                    PageUninstall
                })
            {
                element.Visibility = page == element ? Visibility.Visible : Visibility.Collapsed;
            }

            // A repeated request for the current page skips the entrance animation.
            if (page == _shownPage)
            {
                return;
            }

            _shownPage = page;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var shift = new TranslateTransform(18, 0);
            page.RenderTransform = shift;
            // The page slides 18 px in from the right over 260 ms while fading in over 220 ms.
            shift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(18, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
            page.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
        }

        // ---------------------------------------------------------------- Fortschrittsanzeige

        private static Brush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            // Frozen brushes cannot change, which lets the static fields be shared freely.
            brush.Freeze();
            return brush;
        }

        /// <summary>Zeigt am runden Schritt-Kreis einen Haken für fertige Seiten,
        /// eine blaue Nummer auf Weiß für die aktuelle und eine blasse Nummer im Ring
        /// für die kommenden.</summary>
        private void UpdateSteps(int seite)
        {
            // The arrays are index-aligned: circle i belongs to page i, and the four lines sit
            // between the five circles.
            var punkte = new[] { Dot0, Dot1, Dot2, Dot3, Dot4 };
            var nummern = new[] { Num0, Num1, Num2, Num3, Num4 };
            var beschriftungen = new[] { Label0, Label1, Label2, Label3, Label4 };
            var linien = new[] { Line0, Line1, Line2, Line3 };
            var symbol = (FontFamily)FindResource("IconFont");
            var normal = (FontFamily)FindResource("UiFont");

            // "Mitnehmen" erscheint nur wenn es etwas zum Übernehmen gibt.
            var vorhanden = HasImport ? Visibility.Visible : Visibility.Collapsed;
            // Line3 is hidden with the import row, so no connector dangles.
            ImportStepRow.Visibility = Line3.Visibility = vorhanden;

            // Only shown steps are counted, so numbers stay consecutive: without import, page 4
            // shows "4" instead of "5".
            int nummer = 0;
            for (int i = 0; i < punkte.Length; i++)
            {
                if (i == PageNumImport && !HasImport)
                {
                    continue;
                }

                nummer++;
                // Once _done is set, the current page also counts as finished, so on page 4 after
                // a successful install every shown circle gets the check glyph.
                bool fertig = i < seite || (_done && i == seite);
                bool aktuell = i == seite && !fertig;

                punkte[i].Background = fertig ? StepDoneFill : aktuell ? StepCurrentFill : Brushes.Transparent;
                punkte[i].BorderBrush = fertig ? StepDoneFill : aktuell ? StepCurrentFill : StepUpcomingStroke;
                nummern[i].Text = fertig ? "\uE73E" : nummer.ToString();
                nummern[i].FontFamily = fertig ? symbol : normal;          // Haken aus der Symbolschrift
                nummern[i].FontSize = fertig ? 11 : 12;
                nummern[i].Foreground = fertig ? Brushes.White : aktuell ? StepCurrentText : StepUpcoming;
                beschriftungen[i].Foreground = aktuell ? Brushes.White : fertig ? StepDoneText : StepUpcoming;
                beschriftungen[i].FontWeight = aktuell ? FontWeights.SemiBold : FontWeights.Normal;
            }

            for (int i = 0; i < linien.Length; i++)
            {
                linien[i].Background = i < seite ? StepDoneFill : StepLineIdle;
            }
        }

        private void ShowPage(int page)
        {
            _page = page;
            // Only the five wizard pages are listed, so page must be 0 to 4 and PageUninstall is
            // never reached from here.
            UIElement[] pages = { PageWelcome, PageLicense, PageOptions, PageImport, PageProgress };
            ShowOnly(pages[page]);
            UpdateSteps(page);

            // Back shows only on pages 1 to 3; Hidden rather than Collapsed keeps the button row
            // from shifting.
            BackButton.Visibility = page is >= 1 and <= 3 ? Visibility.Visible : Visibility.Hidden;
            NextButton.Content = page switch
            {
                2 => HasImport ? "Weiter" : "Installieren",
                PageNumImport => "Installieren",
                PageNumProgress => "Fertigstellen",
                _ => "Weiter",
            };
            // The license page stays locked until the box is ticked, also when returning to it
            // with Back.
            NextButton.IsEnabled = page != 1 || AcceptLicense.IsChecked == true;
        }

        private void AcceptLicense_Click(object? sender, RoutedEventArgs e)
        {
            NextButton.IsEnabled = AcceptLicense.IsChecked == true;
        }

        private void Minimize_Click(object? sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Ignored while work runs and on the first page.
        /// </summary>
        private void Back_Click(object? sender, RoutedEventArgs e) { if (!_busy && _page > 0) ShowPage(_page - 1); }

        private async void Next_Click(object? sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }

            // In Uninstall mode the same button first uninstalls and, once _done is set, closes.
            if (_mode == SetupMode.Uninstall)
            {
                if (_done)
                {
                    Close();
                    return;
                }

                await RunUninstall();
                return;
            }

            // Update mode installs by itself, so Next only ever closes.
            if (_mode == SetupMode.Update)
            {
                Close();
                return;
            }

            switch (_page)
            {
                case 0:
                    ShowPage(1);
                    break;
                case 1:
                    if (AcceptLicense.IsChecked == true)
                        ShowPage(2);

                    break;
                case 2:
                    {
                        var path = DirBox.Text.Trim();
                        // Only drive-letter absolute paths pass: "D:\Spiele" is accepted, while
                        // "Spiele" and "\\server\share" trigger the dialog.
                        if (!IsFullPath(path) || path.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
                        {
                            await Frage("Ungültiger Ordner", "Bitte einen vollständigen Ordner angeben, z. B. C:\\Spiele\\DeskHub.", "OK", icon: "\uE7BA");
                            return;
                        }

                        // Trailing separators are ignored for the length check; "C:\X\" counts as
                        // 4 characters.
                        if (path.TrimEnd('\\', '/').Length > Installer.MaxDirLength)
                        {
                            await Frage("Ordnerpfad zu lang",
                                $"Der Pfad hat {path.TrimEnd('\\', '/').Length} Zeichen, Windows erlaubt hier höchstens {Installer.MaxDirLength}. " +
                                "Bitte einen kürzeren Ordner wählen, z. B. C:\\Spiele\\DeskHub.",
                                "OK", icon: "\uE7BA");
                            return;
                        }

                        // With nothing to import, page 2 installs directly, matching its
                        // "Installieren" label.
                        if (HasImport)
                            ShowPage(PageNumImport);
                        else
                            await RunInstall(path, DesktopLinkBox.IsChecked == true, false);

                        break;
                    }
                case PageNumImport:
                    // Page 3 is reached only through the checks on page 2, and changing the folder
                    // means going back through them.
                    await RunInstall(DirBox.Text.Trim(), DesktopLinkBox.IsChecked == true, false);
                    break;
                case PageNumProgress:
                    // The app starts on a background task while _busy keeps the window from
                    // closing; Close follows either way.
                    if (LaunchBox.IsChecked == true)
                    {
                        _busy = true;
                        NextButton.IsEnabled = false;
                        NextButton.Content = "DeskHub startet …";
                        await Task.Run(StartApp);
                        _busy = false;
                    }
                    Close();
                    break;
            }
        }

        // ---------------------------------------------------------------- Optionen

        /// <summary>Sucht vorhandene Launcher und listet sie zum Übernehmen auf.</summary>
        private void SetupImportPage()
        {
            // Any detection failure leaves an empty list, which also hides the import page and
            // step.
            try { _found = LauncherImport.Detect(); }
            catch { _found = new List<FoundLauncher>(); }  // Fehler bei der Suche blockiert das Setup nicht
            ImportList.Children.Clear();
            for (int i = 0; i < _found.Count; i++)
            {
                var launcher = _found[i];

                var row = new StackPanel { Margin = new Thickness(4, 0, 0, 0) };
                row.Children.Add(new TextBlock { Text = launcher.Name, FontWeight = FontWeights.SemiBold });
                var details = new TextBlock
                {
                    Text = $"{launcher.Count} {launcher.Unit} gefunden · {launcher.Path}",
                    FontSize = 12,
                    Margin = new Thickness(0, 2, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = launcher.Path,
                };
                details.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                row.Children.Add(details);

                // A divider goes before every entry except the first.
                if (i > 0)  // Trennlinie zwischen den Einträgen
                {
                    var divider = new Border { Height = 1 };
                    divider.SetResourceReference(Border.BackgroundProperty, "ControlStrokeBrush");
                    ImportList.Children.Add(divider);
                }

                // Each launcher gets an unchecked box whose Tag carries the launcher for
                // SelectedImports.
                ImportList.Children.Add(new CheckBox
                {
                    Content = row,
                    Tag = launcher,
                    Margin = new Thickness(0, 10, 0, 10),
                    IsChecked = false,
                });
            }
        }

        /// <summary>Diese Instanzen werden übernommen.</summary>
        private List<FoundLauncher> SelectedImports() =>
            ImportList.Children.OfType<CheckBox>()
                .Where(cb => cb.IsChecked == true && cb.Tag is FoundLauncher)
                .Select(cb => (FoundLauncher)cb.Tag)
                .ToList();

        private void ChangeDir_Click(object? sender, RoutedEventArgs e)
        {
            // Starts in the current folder when it exists, otherwise in the local application data
            // folder.
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Installationsordner wählen",
                SelectedPath = Directory.Exists(DirBox.Text)
                    ? DirBox.Text
                    : System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                ShowNewFolderButton = true,
            };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            var selected = dialog.SelectedPath;
            // "DeskHub" is appended unless the chosen folder already has that name in any casing:
            // C:\Spiele becomes C:\Spiele\DeskHub, while C:\Spiele\deskhub is kept.
            DirBox.Text = Path.GetFileName(selected.TrimEnd('\\')).Equals("DeskHub", StringComparison.OrdinalIgnoreCase)
                ? selected
                : Path.Combine(selected, "DeskHub");
        }

        // ---------------------------------------------------------------- Installation

        private async Task RunInstall(string dir, bool desktop, bool update)
        {
            _busy = true;
            // Update mode is already on the progress page and has no visible step list.
            if (!update) ShowPage(PageNumProgress);
            SetButtons(false);
            // Progress is created here on the UI thread, so reports from the background Install
            // call run SetProgress back on that thread.
            var progress = new Progress<(double Value, string Text)>(p => SetProgress(p.Value, p.Text));
            try
            {
                // Dateiarbeit läuft nicht im UI-Thread.
                await Task.Run(() => Installer.Install(dir, desktop, progress, update));
                _installedExe = System.IO.Path.Combine(dir, Installer.ExeName);
                // _done is set before the later ShowPage, so the steps redraw as finished; late
                // progress reports are ignored from here on.
                _done = true;

                // After an update the app starts at once and the window closes after 1.5 s. _busy
                // is cleared first, because OnClosing would otherwise cancel the close.
                if (update)
                {
                    ShowSuccess("Update abgeschlossen", "DeskHub " + Installer.Version + " wird gestartet …");
                    StartApp();
                    _busy = false;
                    var closeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                    closeTimer.Tick += (_, _) => { closeTimer.Stop(); Close(); };
                    closeTimer.Start();
                    return;
                }

                // The import choices are read only after a successful install. If WritePending
                // throws, the list is emptied, so the success text leaves out the import hint.
                var taken = SelectedImports();
                try { LauncherImport.WritePending(taken); }
                catch { taken = new List<FoundLauncher>(); }  // ohne Übernahme statt Absturz

                ShowSuccess("Alles bereit!", "DeskHub ist installiert. Du findest es im Startmenü" + (desktop ? " und auf dem Desktop." : "."));
                // With two launchers the hint reads "aus A und B".
                if (taken.Count > 0)
                    ProgressText.Text += " Beim ersten Start bietet DeskHub dir die Instanzen aus " +
                        string.Join(" und ", taken.Select(f => f.Name)) + " zum Übernehmen an.";
                DonePanel.Visibility = Visibility.Visible;
                // ShowPage(PageNumProgress) is called again after _done is set, so the step list
                // redraws with every step ticked and the button reads "Fertigstellen".
                ShowPage(PageNumProgress);
            }
            catch (Exception ex)
            {
                // On failure _installedExe is cleared, so a later Next on page 4 that reaches
                // StartApp starts nothing and only closes.
                ProgressTitle.Text = update ? "Update fehlgeschlagen" : "Installation fehlgeschlagen";
                ProgressBarPanel.Visibility = Visibility.Collapsed;
                ProgressText.Text = ex.Message;
                ProgressText.Foreground = (Brush)FindResource("DangerBrush");
                NextButton.Content = "Schließen";
                _installedExe = null;
            }

            // Reached after success or failure in Install mode: Next and Close work again, while
            // Back and Cancel stay out of reach.
            _busy = false;
            NextButton.IsEnabled = true;
            CloseButton.IsEnabled = true;
            BackButton.Visibility = Visibility.Hidden;
            CancelButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>Fertig-Panel: "Haken, der größer wird" plus Titel und Text.</summary>

        private void ShowSuccess(string title, string text)
        {
            // The check icon grows from 40 % to full size with a slight overshoot over 420 ms.
            ProgressBarPanel.Visibility = Visibility.Collapsed;
            ProgressTitle.Text = title;
            ProgressText.Text = text;
            SuccessIcon.Visibility = Visibility.Visible;
            var ease = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = .5 };
            var grow = new DoubleAnimation(.4, 1, TimeSpan.FromMilliseconds(420)) { EasingFunction = ease };
            SuccessScale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            SuccessScale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
            SuccessIcon.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
        }

        /// <summary>Startet DeskHub nach der Installation in einem frischen Prozess.</summary>
        private void StartApp()
        {
            // Next_Click also runs this on a background task, so it may touch only _installedExe
            // and the file system, never controls.
            if (_installedExe == null || !File.Exists(_installedExe))
                return;
            try
            {
                Process.Start(new ProcessStartInfo(_installedExe)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(_installedExe),
                });
            }
            catch { }  // Start ist Komfort, kein Grund zum Melden eines fertigen Setups
        }

        // ---------------------------------------------------------------- Deinstallation

        private async void LadeDateninfo()
        {
            // Called from the constructor as async void; the size is computed off the UI thread so
            // the window appears first.
            var root = Installer.DataDir;

            // Without a data folder there is nothing to delete, so the removal box is disabled.
            if (!Directory.Exists(root))
            {
                DataInfo.Text = "Es wurden keine App-Daten gefunden.";
                RemoveDataBox.IsEnabled = false;
                return;
            }

            DataInfo.Text = $"Sie liegen in {root}. Größe wird berechnet …";
            var size = await Task.Run(Installer.DataSize);
            DataInfo.Text = $"Sie liegen in {root} ({Installer.FormatSize(size)}) und stehen wieder bereit, falls du DeskHub später neu installierst.";
        }

        /// <summary>
        /// The warning is shown only while the removal box is ticked.
        /// </summary>
        private void RemoveDataBox_Click(object? sender, RoutedEventArgs e) => RemoveDataWarning.Visibility = RemoveDataBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

        private async Task RunUninstall()
        {
            _busy = true;
            // The checkbox is read on the UI thread before the background task starts.
            var removeData = RemoveDataBox.IsChecked == true;

            ShowOnly(PageProgress);
            ProgressTitle.Text = "DeskHub wird entfernt …";
            // After uninstalling there is no app to launch.
            LaunchBox.Visibility = Visibility.Collapsed;
            SetButtons(false);

            var progress = new Progress<(double Value, string Text)>(p => SetProgress(p.Value, p.Text));
            try
            {
                // Dateien löschen – nicht im UI-Thread.
                await Task.Run(() => Installer.Uninstall(removeData, progress));
                ShowSuccess("DeskHub wurde entfernt", removeData
                    ? "DeskHub samt Anmeldung und Einstellungen wurde entfernt (die Daten liegen im Papierkorb)."
                    : $"Deine Anmeldung und Einstellungen liegen weiterhin in {Installer.DataDir} – falls du DeskHub später wieder installierst.");
            }
            catch (Exception ex)
            {
                ProgressTitle.Text = "Deinstallation fehlgeschlagen";
                ProgressBarPanel.Visibility = Visibility.Collapsed;
                ProgressText.Text = ex.Message;
            }
            finally
            {
                // _done is set even after a failure, so the next Next click closes instead of
                // running the uninstall again.
                _done = true;
                _busy = false;
                CloseButton.IsEnabled = true;
                NextButton.Content = "Schließen";
                NextButton.IsEnabled = true;
                CancelButton.Visibility = Visibility.Collapsed;
            }
        }

        // ---------------------------------------------------------------- Abbrechen

        private void SetButtons(bool enabled)
        {
            // Disables every way to navigate or close while work runs; RunInstall and RunUninstall
            // re-enable the buttons they need afterward.
            NextButton.IsEnabled = enabled;
            BackButton.IsEnabled = enabled;
            CancelButton.IsEnabled = enabled;
            CloseButton.IsEnabled = enabled;
        }

        private void SetProgress(double value, string text)
        {
            // The value is a fraction from 0 to 1; 0.456 shows "46 %".
            if (_done)
            {
                return;                       // spätes Signal – Anzeige nicht zurückspringen lassen
            }
            ProgressText.Text = text;
            PercentText.Text = $"{(int)System.Math.Round(value * 100)} %";
            // Stored so a resize can recompute the fill width.
            _progress = value;
            AnimateProgress();
        }

        private void AnimateProgress()
        {
            // Target width is track width times fraction: a 400 px track at 0.25 gives 100 px. The
            // animation runs from the current width.
            var to = System.Math.Max(0, ProgressTrack.ActualWidth * _progress);
            var grow = new DoubleAnimation(to, TimeSpan.FromMilliseconds(250)) { EasingFunction = new CubicEase() };
            ProgressFill.BeginAnimation(FrameworkElement.WidthProperty, grow);
        }

        /// <summary>
        /// Rescaling on resize keeps the fill proportional to the new track width.
        /// </summary>
        private void ProgressTrack_SizeChanged(object? sender, System.Windows.SizeChangedEventArgs e) => AnimateProgress();

        /// <summary>
        /// Accepts only a drive letter, colon and separator, such as "C:\" or "C:/".
        /// </summary>
        private static bool IsFullPath(string p) => p.Length >= 3 && char.IsLetter(p[0]) && p[1] == ':' && (p[2] == '\\' || p[2] == '/');

        /// <summary>Schließen/Abbrechen nur vor dem Start bzw. nach Fertigstellung – nie
        /// mitten in Datei-I/O oder laufender Deinstallation.</summary>
        private async void Cancel_Click(object? sender, RoutedEventArgs e)
        {
            // A second click while a dialog is open, or any click during work, does nothing.
            if (_busy || _dialog != null)
            {
                return;
            }

            // Asks for confirmation only in Install mode past the welcome page and before
            // finishing; every other case closes at once.
            if (!_done && _mode == SetupMode.Install && _page > 0)
            {
                if (!await Frage("Installation abbrechen?",
                        "DeskHub wird nicht installiert. Du kannst das Setup später jederzeit erneut starten.",
                        "Ja, abbrechen", "Weiter installieren", "\uE897"))
                {
                    return;
                }
            }
            Close();
        }

        // ---------------------------------------------------------------- Styled dialogs

        /// <summary>Zeigt einen Dialog im DeskHub-Aussehen und wartet auf die Antwort.</summary>
        private Task<bool> Frage(string titel, string text, string bestaetigen,
            string? zurueck = null, string icon = "\uE7BA")
        {
            // An earlier, unanswered dialog is resolved as "no" before being replaced.
            _dialog?.TrySetResult(false);
            _dialog = new TaskCompletionSource<bool>();
            DialogTitle.Text = titel;
            DialogText.Text = text;
            DialogIcon.Text = icon;
            // With one button the primary carries the confirm text and answers true. With two, the
            // secondary confirms and the primary, which gets focus and Enter, answers false.
            if (zurueck == null)
            {
                DialogSecondary.Visibility = Visibility.Collapsed;    // rechts = Primär
                DialogPrimary.Content = bestaetigen;
            }
            else
            {
                DialogSecondary.Visibility = Visibility.Visible;
                DialogSecondary.Content = bestaetigen;
                DialogPrimary.Content = zurueck;
            }

            DialogOverlay.Visibility = Visibility.Visible;
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160));
            DialogOverlay.BeginAnimation(UIElement.OpacityProperty, fade);
            var pop = new DoubleAnimation(.94, 1, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            DialogScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
            DialogScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
            DialogPrimary.Focus();
            return _dialog.Task;
        }

        private void SchliesseFrage(bool ergebnis)
        {
            if (_dialog == null)
            {
                return;
            }
            // _dialog is cleared before resolving, so code that resumes after the await already
            // sees no open dialog.
            var quelle = _dialog;
            _dialog = null;
            DialogOverlay.Visibility = Visibility.Collapsed;
            quelle.TrySetResult(ergebnis);
        }

        private void DialogPrimary_Click(object? sender, RoutedEventArgs e) =>
            SchliesseFrage(DialogSecondary.Visibility != Visibility.Visible);  // "Zurück"/"Abbrechen" = nein

        private void DialogSecondary_Click(object? sender, RoutedEventArgs e) => SchliesseFrage(true);

        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            if (_dialog != null)
            {
                if (e.Key == Key.Escape)
                {
                    // Escape answers like the primary button: true for a single button, false when
                    // there are two.
                    SchliesseFrage(DialogSecondary.Visibility != Visibility.Visible);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Return)
                {
                    // Enter goes through the primary button, so it follows the same yes/no rule.
                    DialogPrimary_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    return;
                }
            }
            base.OnPreviewKeyDown(e);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (_busy)
            {
                // Closing during work is refused; this also covers the title-bar and system close.
                e.Cancel = true;              // nicht mitten in laufender Arbeit schließen
            }
            // A caller awaiting an open dialog receives false, so awaits in Cancel_Click or
            // Next_Click do not stay pending.
            _dialog?.TrySetResult(false);
            base.OnClosing(e);
        }
    }
}
