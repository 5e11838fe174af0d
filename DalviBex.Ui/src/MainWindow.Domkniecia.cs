using System.Globalization;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>Stany lokalne przekazywane przez <c>ref</c> do metod pomocniczych okna (MainWindow.Pomocnicze.cs).</summary>
public partial class MainWindow : Window
{
    /// <summary>Punkty zebrane z figury i jej fragmentów (<see cref="ZbierzPunktyZRzednymi"/>): etykieta, punkt, miejsca wysokości, rzędna dna.</summary>
    private struct PunktyFigury
    {
        /// <summary>
        /// Public lowercase fields, so a helper that gets the struct by ref reads and fills them
        /// directly. The height places and bottom level may be null.
        /// </summary>
        public List<(string etykieta, Wspolrzedna punkt, int? miejscaWysokosci, double? rzednaDna)> punkty;
    }

    /// <summary>Kultura liczb w wierszach odczytanych z JSON (<see cref="LiczbaZPola"/>).</summary>
    private struct KulturaLiczb
    {
        public CultureInfo pl;
    }

    /// <summary>Wiersz JSON, z którego <see cref="LiczbaZPola"/> czyta liczby.</summary>
    private struct WierszJson
    {
        public JsonObject p;
    }
}
