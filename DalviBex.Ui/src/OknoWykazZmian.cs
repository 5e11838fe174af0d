/*
 * Shows a preview of the land-change list as a PDF, and can save it to a file or attach it to the
 * project through the `doProjektu` callback. `_pdf` renders new bytes from the shared `Dokument`
 * on every call, so the preview, the saved file and the attached file all reflect the current
 * header fields. `Zastosuj` writes the edited title, submission id and precinct into that same
 * `Dokument` object and then renders again. Failures are logged through Diagnostyka and shown in
 * the status line, and the window stays open. `TylkoPodglad` is applied only when the window
 * opens, because init properties are set after the constructor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DalviBex.Rdzen;
using DalviBex.Rdzen.WykazZmian;
using static DalviBex.Ui.Widzety;

namespace DalviBex.Ui;

/// <summary>
/// Wykaz zmian gruntowych: podgląd PDF (<see cref="Dokument.Pdf"/>) z poprawą nagłówka (tytuł, identyfikator
/// zgłoszenia, obręb), zapisem do pliku i — gdy podano <c>doProjektu</c> — dołączeniem do projektu.
/// <see cref="TylkoPodglad"/> zostawia sam podgląd i zapis.
/// </summary>
public sealed class OknoWykazZmian : Window
{
    private readonly Dokument _dokument;
    /// <summary>
    /// Renders with the logo and stamp arguments captured at construction; nothing is cached
    /// between calls.
    /// </summary>
    private readonly Func<byte[]> _pdf;
    private readonly StackPanel _edycja;
    private readonly Button _dolacz;

    /// <summary>Bez poprawy nagłówka i dołączania do projektu.</summary>
    public bool TylkoPodglad { get; init; }

    /// <param name="pieczatkaFirmy">Wiersze pieczątki wykonawcy (null — bez pieczątki).</param>
    /// <param name="pieczatkaGeodety">Wiersze pieczątki geodety (null — bez pieczątki).</param>
    /// <param name="sporzadzil">Kto sporządził (null — puste miejsce).</param>
    /// <param name="doProjektu">Dołączenie gotowego PDF do projektu; zwraca komunikat (null — bez tej możliwości).</param>
    public OknoWykazZmian(Dokument dokument, ObrazPdf? logo, double logoWysokoscMm, double logoGoraMm, double logoDolMm,
        IReadOnlyList<string>? pieczatkaFirmy, IReadOnlyList<string>? pieczatkaGeodety, string? sporzadzil,
        Func<byte[], Task<string>>? doProjektu)
    {
        _dokument = dokument;
        _pdf = () => dokument.Pdf(logo, logoWysokoscMm, logoGoraMm, logoDolMm, pieczatkaFirmy, pieczatkaGeodety, sporzadzil);
        Title = "Wykaz zmian gruntowych";
        Width = 860;
        Height = 820;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var podglad = new PodgladPdf();
        var stan = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray };
        async Task Odswiez()
        {
            try
            {
                // A zero result from the preview is reported as unavailable, while saving still
                // works.
                stan.Text = await podglad.Pokaz(_pdf()) == 0
                    ? "Podglądu nie da się pokazać (PDFium niedostępne) — PDF można zapisać."
                    : "";
            }
            catch (Exception ex) { Diagnostyka.Loguj(ex, "Wykaz zmian gruntowych — PDF"); stan.Text = "Nie udało się złożyć PDF: " + ex.Message; }
        }

        var tytul = new TextBox { Text = dokument.Tytul, MinWidth = 300 };
        var zgloszenie = new TextBox { Text = dokument.IdZgloszenia, MinWidth = 300 };
        var obreb = new TextBox { Text = dokument.Obreb, MinWidth = 300 };
        var zastosuj = new Button { Content = "Zastosuj" };
        zastosuj.Click += async (_, _) =>
        {
            (_dokument.Tytul, _dokument.IdZgloszenia, _dokument.Obreb) = (tytul.Text ?? "", zgloszenie.Text ?? "", obreb.Text ?? "");
            // Re-renders so the preview shows the new header.
            await Odswiez();
        };
        _edycja = new StackPanel
        {
            Spacing = 6,
            Children = { Formularz(("Tytuł", tytul), ("Identyfikator zgłoszenia", zgloszenie), ("Obręb", obreb)), zastosuj },
        };

        var zapisz = new Button { Content = "Zapisz PDF…" };
        zapisz.Click += async (_, _) =>
        {
            var plik = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Zapisz wykaz zmian gruntowych", SuggestedFileName = "wykaz_zmian_gruntowych.pdf", DefaultExtension = "pdf",
                FileTypeChoices = [new FilePickerFileType("PDF") { Patterns = ["*.pdf"] }],
            });
            // The picker returns null when the user cancels; nothing is written.
            if (plik is null) return;
            try
            {
                await using var s = await plik.OpenWriteAsync();
                // Renders the PDF again at save time rather than reusing the preview bytes.
                await s.WriteAsync(_pdf());
                stan.Text = "Zapisano: " + plik.Name;
            }
            catch (Exception ex) { Diagnostyka.Loguj(ex, "Wykaz zmian gruntowych — zapis"); stan.Text = "Nie udało się zapisać: " + ex.Message; }
        };
        // Initial visibility only; it is set again on Opened once `TylkoPodglad` is known.
        _dolacz = new Button { Content = "Dołącz do projektu", IsVisible = doProjektu is not null };
        _dolacz.Click += async (_, _) =>
        {
            // Guards the handler even though the button is hidden in this case.
            if (doProjektu is null) return;
            // The callback returns a message, which is shown in the status line.
            try { stan.Text = await doProjektu(_pdf()); }
            catch (Exception ex) { Diagnostyka.Loguj(ex, "Wykaz zmian gruntowych — dołączenie"); stan.Text = "Nie udało się dołączyć: " + ex.Message; }
        };
        var zamknij = new Button { Content = "Zamknij", IsCancel = true, MinWidth = 90 };
        zamknij.Click += (_, _) => Close();

        var gora = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 8), Children = { _edycja, stan } };
        var dol = PasekPrzyciskow(zapisz, _dolacz, zamknij);
        var dok = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(gora, Dock.Top);
        DockPanel.SetDock(dol, Dock.Bottom);
        dok.Children.Add(gora);
        dok.Children.Add(dol);
        dok.Children.Add(podglad);
        Content = dok;
        // Init setters run after the constructor, so `TylkoPodglad` can only be read here; the
        // first render is also deferred until the window is open.
        Opened += async (_, _) =>
        {
            _edycja.IsVisible = !TylkoPodglad;
            _dolacz.IsVisible = doProjektu is not null && !TylkoPodglad;
            await Odswiez();
        };
    }

    /// <summary>
    /// Modal display with no result, since saving and attaching happen inside the window.
    /// </summary>
    public Task Pokaz(Window wlasciciel) => ShowDialog(wlasciciel);
}
