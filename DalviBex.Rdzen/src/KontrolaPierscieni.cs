namespace DalviBex.Rdzen;

/// <summary>Kontrole pierścieni geometrii powierzchniowej: położenie punktu i poprawność enklawy.</summary>
public static class KontrolaPierscieni
{
    /// <summary>Czy punkt leży wewnątrz pierścienia (parzystość przecięć).</summary>
    public static bool PunktWewnatrz(Wspolrzedna p, IReadOnlyList<Wspolrzedna> pierscien) =>
        PrzyjecieDzialek.Wewnatrz(pierscien, p);

    /// <summary>
    /// Sprawdza enklawę wstawianą do wielokąta o obrysie <paramref name="zewn"/> z enklawami
    /// <paramref name="dziury"/>: niezerowe pole, brak samoprzecięć, całość w obrysie,
    /// brak przecięć z istniejącymi enklawami. Zwraca powód odrzucenia albo null.
    /// Enklawa w enklawie i enklawa obejmująca inną przechodzą — ocenia je wołający.
    /// </summary>
    public static string? SprawdzEnklawe(IReadOnlyList<Wspolrzedna> zewn,
        IReadOnlyList<IReadOnlyList<Wspolrzedna>> dziury, IReadOnlyList<Wspolrzedna> enklawa)
    {
        // Same neighbour-skipping pair loop as Samoprzeciecie; the enclave is expected closed,
        // first point repeated last.
        var n = enklawa.Count - 1;
        for (var i = 0; i < n; i++)
            for (var j = i + 2; j < n; j++)
                if ((i > 0 || j < n - 1) && Przecina(enklawa[i], enklawa[i + 1], enklawa[j], enklawa[j + 1]))
                    return "obrys enklawy przecina sam siebie";
        // The absolute value is taken because the sign of the Gauss area depends on ring
        // orientation.
        if (enklawa.Count < 4 || Math.Abs(PodzialDzialki.PoleGaussa(enklawa)) < 1e-4)
            return "enklawa ma zerowe pole";
        // A vertex may lie on the outline within 1e-4. Edges that only touch pass, because
        // Przecina ignores end-point contact.
        if (enklawa.Any(p => !PunktWewnatrz(p, zewn) && PrzyjecieDzialek.OdlegloscOdObrysu(zewn, p) > 1e-4)
            || Przecinaja(enklawa, zewn))
            return "enklawa wychodzi poza obiekt";
        if (dziury.Any(d => Przecinaja(enklawa, d)))
            return "enklawa przecina istniejącą enklawę";
        return null;
    }

    private static bool Przecinaja(IReadOnlyList<Wspolrzedna> a, IReadOnlyList<Wspolrzedna> b)
    {
        for (var i = 0; i + 1 < a.Count; i++)
            for (var j = 0; j < b.Count; j++)
                if (Przecina(a[i], a[i + 1], b[j], b[(j + 1) % b.Count]))
                    return true;
        return false;
    }

    /// <summary>Czy odcinki przecinają się we wnętrzach obu (styk w punkcie końcowym nie liczy się).</summary>
    private static bool Przecina(Wspolrzedna a, Wspolrzedna b, Wspolrzedna c, Wspolrzedna d)
    {
        double Or(Wspolrzedna p, Wspolrzedna q, Wspolrzedna r)
        {
            var v = (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
            // Orientations below 1e-9 count as collinear, so collinear overlap is never reported
            // as a crossing.
            return Math.Abs(v) < 1e-9 ? 0 : Math.Sign(v);
        }
        return Or(a, b, c) * Or(a, b, d) < 0 && Or(c, d, a) * Or(c, d, b) < 0;
    }
}
