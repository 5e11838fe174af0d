/*
 * Checks that Dziennik writes ordinary entries to its file at once, but writes diagnostic ones
 * only after debug mode is switched on.
 */
using DalviBex.Rdzen;

namespace DalviBex.Tests;

public class DziennikTesty
{
    [Fact]
    public void Zapisuje_wiersze_a_diagnostyke_dopiero_po_wlaczeniu()
    {
        // A fresh marker separates this run's lines from the others in the shared log file.
        var znak = Guid.NewGuid().ToString("N");
        // przełącznik jest na cały proces, a inny test (start z „debug”) mógł go już włączyć
        typeof(Dziennik).GetProperty(nameof(Dziennik.Debug))!.SetValue(null, false);
        Dziennik.Zapisz("wpis " + znak);
        Dziennik.Diag("diag-przed " + znak);
        Dziennik.WlaczDebug();
        Dziennik.Diag("diag-po " + znak);

        var plik = File.ReadAllText(Dziennik.SciezkaPliku);
        Assert.Contains("wpis " + znak, plik);
        Assert.DoesNotContain("diag-przed " + znak, plik);
        Assert.Contains("diag-po " + znak, plik);

        // Ostatnie returns at most the requested 40 lines, and the entry appears at the end of a
        // line, after some prefix.
        var ostatnie = Dziennik.Ostatnie(40).Split('\n');
        Assert.True(ostatnie.Length <= 40);
        Assert.Contains(ostatnie, w => w.EndsWith("wpis " + znak));
    }
}
