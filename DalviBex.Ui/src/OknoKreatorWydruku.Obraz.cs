/*
 * Lets the print composer take an image either from the clipboard or from one PNG or JPEG file the
 * user picks. The bytes are checked by the core image loader, and failures are reported in a
 * dialog or the status text. The parcel-merge dialog's part here builds fixed three-column text
 * rows, refills the layer list while keeping a sensible selection, and opens modally, returning a
 * bool.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace DalviBex.Ui
{
    public sealed partial class OknoKreatorWydruku : Window
    {
        /// <summary>
        /// Returns the decoded image with its detected format and a display name. It returns null
        /// on cancel or failure: a clipboard without an image gets a dialog, while read and decode
        /// errors only update _stan.
        /// </summary>
        async Task<(DalviBex.Rdzen.ObrazOsadzony, string, string)?> PobierzObraz(bool zeSchowka)
        {
            byte[] dane;
            string nazwa;
            if (zeSchowka)
            {
                dane = await SchowekObrazu.Pobierz(Clipboard);
                nazwa = "obraz ze schowka";
                if (dane == null)
                {
                    await new OknoPotwierdzenie("Schowek bez obrazu",
                        "W schowku nie ma obrazu w formacie, który program potrafi stąd wziąć.\n\nZapisz obraz do pliku PNG albo JPEG (choćby w Paincie) i wstaw go z pliku.",
                        "OK", "", false).Pokaz(this);
                    return null;
                }
            }
            else
            {
                // AllowMultiple is false, so only the first entry matters, and an empty result
                // means the picker was cancelled.
                var pliki = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Obraz do kompozycji",
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("Obraz PNG lub JPEG") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg" } }
                    }
                });
                if (pliki.Count == 0) return null;
                string sciezka = pliki[0].TryGetLocalPath();
                // A file with no local path is treated like a cancellation, with no message.
                if (string.IsNullOrEmpty(sciezka)) return null;
                try
                {
                    dane = await File.ReadAllBytesAsync(sciezka);
                }
                catch (Exception ex)
                {
                    _stan.Text = "Nie udało się wczytać pliku: " + ex.Message;
                    return null;
                }
                nazwa = Path.GetFileName(sciezka);
            }

            // Clipboard and file bytes both pass through this one check; when it yields null, blad
            // carries the reason shown to the user.
            var obraz = DalviBex.Rdzen.ObrazOsadzony.Wczytaj(dane, out string format, out string blad);
            if (obraz == null)
            {
                _stan.Text = "Nie można wstawić obrazu: " + blad;
                return null;
            }
            return (obraz, format, nazwa);
        }

        enum Chwyt { Brak, Przesun, Rozciagnij, Tresc }
    }

    /// <summary>
    /// Działka wybrana jako część działki łącznej.
    /// </summary>
    public sealed record DzialkaDoLaczenia(string Numer, string IdDzialki, double? PoleEwHa, string Kw, string Jr);

    public sealed partial class OknoLaczeniaDzialek : Window
    {
        /// <summary>
        /// Static, so the last layer name survives between instances of the dialog and seeds the
        /// next selection.
        /// </summary>
        static string _ostatniaWarstwa;
        readonly List<DalviBex.Rdzen.WarstwaRobocza> _warstwy;
        readonly ComboBox _lista;
        readonly Button _polacz;

        public string Numer { get; private set; }
        public double PoleEwidencyjneHa { get; private set; }
        public DalviBex.Rdzen.WarstwaRobocza Warstwa { get; private set; }

        /// <summary>
        /// Cells land in columns 0, 1, 2 of a 120/star/120 grid, with the third right-aligned; only
        /// three columns are defined.
        /// </summary>
        internal static Control Wiersz(string[] kom, bool naglowek, IBrush? kolor = null)
        {
            var siatka = new Grid { ColumnDefinitions = new ColumnDefinitions("120,*,120") };
            for (int i = 0; i < kom.Length; i++)
            {
                var t = new TextBlock { Text = kom[i], FontWeight = naglowek ? FontWeight.SemiBold : FontWeight.Normal,
                    HorizontalAlignment = i == 2 ? HorizontalAlignment.Right : HorizontalAlignment.Left };
                if (kolor != null) t.Foreground = kolor;
                Grid.SetColumn(t, i);
                siatka.Children.Add(t);
            }
            return siatka;
        }

        /// <summary>
        /// An explicit layer wins; otherwise the layer whose name ordinally equals
        /// _ostatniaWarstwa; otherwise the first. For layers A and B with remembered "B", index 1
        /// is selected; an empty list gives -1 and disables joining.
        /// </summary>
        void OdswiezListe(DalviBex.Rdzen.WarstwaRobocza wybrana = null)
        {
            _lista.ItemsSource = _warstwy.Select(w => w.Nazwa).ToList();
            int nowe = wybrana != null ? _warstwy.IndexOf(wybrana)
                : _warstwy.FindIndex(w => string.Equals(w.Nazwa, _ostatniaWarstwa, StringComparison.Ordinal));
            _lista.SelectedIndex = nowe >= 0 ? nowe : _warstwy.Count > 0 ? 0 : -1;
            _polacz.IsEnabled = _warstwy.Count > 0;
        }

        /// <summary>
        /// The task completes with the bool result given when the dialog closes.
        /// </summary>
        public Task<bool> Pokaz(Window wlasciciel) => ShowDialog<bool>(wlasciciel);
    }
}
