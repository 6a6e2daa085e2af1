/*
 * Builds the launcher window in code, starts an Ablauf run once it opens, and shows status text, a
 * progress bar and a download rate while the run reports back. When the run ends, the one button
 * either launches the returned directory or restarts the run. _spielbar and _nochmal decide what a
 * click does. The stopwatch and byte fields keep the rate smoothed across progress reports.
 * _abbruch is shared between the running update and the Closing handler, so closing the window
 * stops the work.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Galsanix.Verteilung;

namespace Galsanix.Starter;

internal sealed class Fenster : Window
{
    private static readonly Color Gold = Color.FromRgb(226, 198, 122);
    private static readonly Color GoldHell = Color.FromRgb(255, 230, 160);
    private static readonly Color Dunkel = Color.FromRgb(9, 13, 22);

    private readonly TextBlock _status;
    private readonly TextBlock _detail;
    private readonly ProgressBar _balken;
    private readonly Button _knopf;
    /// <summary>
    /// Directory from the last run; null means there is nothing to launch.
    /// </summary>
    private Verzeichnis? _spielbar;
    /// <summary>
    /// When true, a click starts a new run instead of the game.
    /// </summary>
    private bool _nochmal;
    private readonly CancellationTokenSource _abbruch = new();
    private readonly Stopwatch _uhr = new();
    /// <summary>
    /// Bytes and elapsed seconds at the last rate sample, plus the smoothed rate in bytes per
    /// second; each run resets them.
    /// </summary>
    private long _letzteBytes;
    private double _letzteZeit;
    private double _tempo;

    public Fenster()
    {
        Title = "Galsanix – Splitterkrieg";
        Width = 800;
        Height = 470;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Dunkel);
        Icon = new WindowIcon(Lade("wappen.png"));

        // Font embedded in the starter's own assets, used for the status line and the button.
        var cinzel = new FontFamily("avares://Galsanix.Starter/Assets#Cinzel");

        var wurzel = new Grid();
        wurzel.Children.Add(new Image
        {
            Source = new Bitmap(Lade("hintergrund.jpg")),
            Stretch = Stretch.UniformToFill,
        });
        // Ein Schleier, der nach unten dichter wird – damit der Schriftzug trägt.
        wurzel.Children.Add(new Border
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(40, Dunkel.R, Dunkel.G, Dunkel.B), 0),
                    new GradientStop(Color.FromArgb(150, Dunkel.R, Dunkel.G, Dunkel.B), 0.5),
                    new GradientStop(Color.FromArgb(240, Dunkel.R, Dunkel.G, Dunkel.B), 1),
                },
            },
        });

        var spalte = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(56, 0, 56, 34),
            Spacing = 10,
        };

        spalte.Children.Add(new Image
        {
            Source = new Bitmap(Lade("schriftzug.png")),
            Width = 430,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 18),
        });

        _status = new TextBlock
        {
            FontFamily = cinzel,
            FontSize = 17,
            FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(GoldHell),
            HorizontalAlignment = HorizontalAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        spalte.Children.Add(_status);

        // The range is 0 to 1, so every value set later is a fraction. The bar starts in
        // indeterminate mode until real counts arrive.
        _balken = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Height = 10,
            MinHeight = 10,
            CornerRadius = new CornerRadius(5),
            Foreground = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromRgb(176, 136, 62), 0),
                    new GradientStop(GoldHell, 1),
                },
            },
            Background = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(160, Gold.R, Gold.G, Gold.B)),
            BorderThickness = new Thickness(1),
            IsIndeterminate = true,
        };
        spalte.Children.Add(_balken);

        var reihe = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 6, 0, 0),
        };
        _detail = new TextBlock
        {
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromArgb(200, 230, 220, 200)),
            VerticalAlignment = VerticalAlignment.Center,
        };
        reihe.Children.Add(_detail);
        // The button starts disabled and is enabled only when a run finishes.
        _knopf = BaueKnopf(cinzel);
        _knopf.Click += (_, _) => KnopfGedrueckt();
        Grid.SetColumn(_knopf, 1);
        reihe.Children.Add(_knopf);
        spalte.Children.Add(reihe);

        wurzel.Children.Add(spalte);

        wurzel.Children.Add(new TextBlock
        {
            Text = Texte.Hole("starter", Installation.Version),
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromArgb(120, 230, 220, 200)),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 12, 8),
        });

        Content = wurzel;
        // The update flow starts only after the window is shown, so status updates have a visible
        // target. Closing cancels the run, and that cancellation ends here instead of escaping
        // onto the dispatcher.
        Opened += async (_, _) =>
        {
            try { await StarteAblaufAsync(); }
            catch (OperationCanceledException) when (_abbruch.IsCancellationRequested) { }
        };
        Closing += (_, _) => _abbruch.Cancel();
    }

    /// <summary>
    /// Opens an embedded asset stream by file name; Bitmap and WindowIcon read the images from it.
    /// </summary>
    private static Stream Lade(string datei) =>
        AssetLoader.Open(new Uri($"avares://Galsanix.Starter/Assets/{datei}"));

    /// Goldene Fläche, dunkle Schrift, dünner Rand.
    private static Button BaueKnopf(FontFamily schrift)
    {
        var gold = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.FromRgb(240, 214, 140), 0),
                new GradientStop(Color.FromRgb(184, 140, 64), 1),
            },
        };
        var hell = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.FromRgb(255, 236, 176), 0),
                new GradientStop(Color.FromRgb(214, 168, 84), 1),
            },
        };
        var knopf = new Button
        {
            Content = Texte.Hole("spielen"),
            FontFamily = schrift,
            FontSize = 20,
            FontWeight = FontWeight.Bold,
            MinWidth = 210,
            Height = 54,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = gold,
            Foreground = new SolidColorBrush(Color.FromRgb(28, 20, 8)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(255, 244, 214)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            IsEnabled = false,
        };
        // Overriding these theme resource keys on the button keeps the gold look while it is
        // hovered, pressed or disabled, instead of the theme's default brushes.
        knopf.Resources["ButtonBackgroundPointerOver"] = hell;
        knopf.Resources["ButtonBackgroundPressed"] = gold;
        knopf.Resources["ButtonForegroundPointerOver"] = knopf.Foreground;
        knopf.Resources["ButtonForegroundPressed"] = knopf.Foreground;
        knopf.Resources["ButtonBorderBrushPointerOver"] = knopf.BorderBrush;
        knopf.Resources["ButtonBackgroundDisabled"] =
            new SolidColorBrush(Color.FromArgb(110, 120, 104, 70));
        knopf.Resources["ButtonForegroundDisabled"] =
            new SolidColorBrush(Color.FromArgb(170, 230, 220, 200));
        knopf.Resources["ButtonBorderBrushDisabled"] =
            new SolidColorBrush(Color.FromArgb(80, Gold.R, Gold.G, Gold.B));
        return knopf;
    }

    /// <summary>
    /// Resets button, bar, detail text and rate state so a retry starts from a clean slate. The
    /// Progress object is created on the UI thread, so reports from the Task.Run work in Ablauf are
    /// posted back to it.
    /// </summary>
    private async Task StarteAblaufAsync()
    {
        _nochmal = false;
        _knopf.IsEnabled = false;
        _knopf.Content = Texte.Hole("spielen");
        _balken.IsIndeterminate = true;
        _detail.Text = "";
        _uhr.Restart();
        _letzteBytes = 0;
        _letzteZeit = 0;
        _tempo = 0;
        var fortschritt = new Progress<Fortschritt>(ZeigeFortschritt);

        // The GALSANIX_SERVER environment variable, if set, replaces the built-in update address.
        var ausgang = await Ablauf.AktualisiereAsync(
            Installation.Ordner, Environment.GetEnvironmentVariable("GALSANIX_SERVER") ?? "https://spiel.example/update/",
            Installation.Plattform, text => _status.Text = text, fortschritt, _abbruch.Token);

        _status.Text = ausgang.Meldung;
        _status.Foreground = new SolidColorBrush(ausgang.Fehler
            ? Color.FromRgb(255, 170, 150) : GoldHell);
        _balken.IsIndeterminate = false;
        // A full bar marks a launchable result, an empty bar marks no install at all.
        _balken.Value = ausgang.Spielbar is null ? 0 : 1;
        _spielbar = ausgang.Spielbar;
        if (ausgang.Spielbar is not null)
        {
            _knopf.IsEnabled = true;
            // On an error with a usable install, such as offline mode, the last detail line stays
            // visible.
            if (!ausgang.Fehler) _detail.Text = "";
        }
        else
        {
            // With nothing to launch, the button turns into a retry.
            _nochmal = true;
            _knopf.Content = Texte.Hole("nochmal");
            _knopf.IsEnabled = true;
        }
    }

    /// <summary>
    /// Reacts to each step name from the progress reports; any other name is ignored.
    /// </summary>
    private void ZeigeFortschritt(Fortschritt f)
    {
        switch (f.Schritt)
        {
            case "pruefen":
                _balken.IsIndeterminate = false;
                // The guard avoids dividing by zero when there is nothing to check.
                _balken.Value = f.Gesamt == 0 ? 0 : (double)f.Geladen / f.Gesamt;
                break;
            case "laden":
                _balken.IsIndeterminate = false;
                // A total of zero means nothing needs downloading, so the bar is filled at once.
                if (f.Gesamt == 0)
                {
                    _balken.Value = 1;
                    _detail.Text = Texte.Hole("nichtsZuLaden");
                    break;
                }
                _balken.Value = (double)f.Geladen / f.Gesamt;
                var jetzt = _uhr.Elapsed.TotalSeconds;
                // The rate is resampled only after more than 0.5 s, and it is smoothed as 70 % old
                // plus 30 % new. For example, 3 MiB over 0.6 s gives 5 MiB/s, and an old rate of
                // 10 MiB/s becomes 10 × 0.7 + 5 × 0.3 = 8.5 MiB/s. The first sample is taken as
                // is, measured from the start of the run.
                if (jetzt - _letzteZeit > 0.5)
                {
                    var momentan = (f.Geladen - _letzteBytes) / (jetzt - _letzteZeit);
                    _tempo = _tempo == 0 ? momentan : _tempo * 0.7 + momentan * 0.3;
                    _letzteBytes = f.Geladen;
                    _letzteZeit = jetzt;
                }
                // Dividing by 1048576 shows loaded size, total size and rate in MiB.
                _detail.Text = Texte.Hole("geladen",
                    f.Geladen / 1048576.0, f.Gesamt / 1048576.0, _tempo / 1048576.0);
                break;
            case "einrichten":
                _balken.IsIndeterminate = true;
                _status.Text = Texte.Hole("einrichten");
                break;
        }
    }

    private void KnopfGedrueckt()
    {
        // Starts a new run without awaiting it, so the click handler returns at once.
        if (_nochmal || _spielbar is null)
        {
            _ = StarteAblaufAsync();
            return;
        }
        try
        {
            Installation.Starte(Installation.Ordner, _spielbar);
        }
        catch (Exception e)
        {
            // A failed launch only shows the message, and the window stays open.
            _status.Text = Texte.Hole("fehler", e.Message);
            return;
        }
        // After a successful launch the whole desktop application shuts down.
        if (Application.Current?.ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
    }
}
