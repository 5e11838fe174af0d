namespace DalviBex.Rdzen;

/// <summary>Łuk wpisany w narożnik polilinii. W rdzeniu, żeby dało się go sprawdzić bez interfejsu.</summary>
public static class LukZPrzeciecia
{
    public sealed record Wynik(bool Ok, string Blad, Wspolrzedna Srodek, double Promien, Wspolrzedna Poczatek,
        Wspolrzedna Koniec, double KatPoczatku, double Zwrot, double DlugoscLuku, double PrzesuniecieP2, double PrzesuniecieP3);

    private static Wynik Zly(string powod) =>
        new(false, powod, default, 0, default, default, 0, 0, 0, 0, 0);

    /// <summary>
    /// Łuk styczny do prostej p1–p2 i do prostej p3–p4, wpisany w narożnik, w którym przecinają się
    /// przedłużenia tych odcinków: za p2 na pierwszej prostej i przed p3 na drugiej.
    /// </summary>
    public static Wynik Policz(Wspolrzedna p1, Wspolrzedna p2, Wspolrzedna p3, Wspolrzedna p4)
    {
        double dx1 = p2.X - p1.X, dy1 = p2.Y - p1.Y;
        double dx2 = p4.X - p3.X, dy2 = p4.Y - p3.Y;
        double l1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
        double l2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);
        // A segment shorter than 1 mm has no usable direction.
        if (l1 < 1e-3 || l2 < 1e-3) return Zly("Jeden z odcinków ma zerową długość — nie ma od czego liczyć łuku.");

        double wyznacznik = dx1 * dy2 - dy1 * dx2;
        // The determinant over the lengths is the sine of the angle between the lines. Below 5e-4
        // they are treated as parallel.
        if (Math.Abs(wyznacznik) / (l1 * l2) < 5e-4)
            return Zly("Pierwszy i ostatni odcinek są równoległe — narożnika do zaokrąglenia nie ma.");

        // The corner is p1 + t1·d1 = p3 + t2·d2. t1 > 1 puts it past p2, and t2 < 0 puts it before
        // p3.
        double t1 = ((p3.X - p1.X) * dy2 - (p3.Y - p1.Y) * dx2) / wyznacznik;
        double t2 = ((p3.X - p1.X) * dy1 - (p3.Y - p1.Y) * dx1) / wyznacznik;
        if (t1 <= 1.0) return Zly("Narożnik nie wypada na przedłużeniu pierwszego z trzech odcinków.");
        if (t2 >= 0.0) return Zly("Narożnik wypada po stronie ostatniego odcinka, a nie przed nim.");

        var naroznik = new Wspolrzedna(p1.X + t1 * dx1, p1.Y + t1 * dy1);
        double ux1 = dx1 / l1, uy1 = dy1 / l1;
        double ux2 = dx2 / l2, uy2 = dy2 / l2;

        double cosB = Math.Clamp(ux1 * ux2 + uy1 * uy2, -1.0, 1.0);
        // The tangent length per unit radius is tan(B/2), with B the turn between directions.
        // Example: a 90° turn and a 5 m tangent give radius 5 m.
        double przeciecie = Math.Tan(Math.Acos(cosB) / 2.0);   // odległość od narożnika do końca stycznego odcinka na promień 1
        if (przeciecie < 1e-6) return Zly("Kierunki obu odcinków są zbyt bliskie — łuku nie ma czego wpisywać.");

        // Oba styczne odcinki mają tę samą długość — bierzemy krótszą z odległości narożnika od P2 i od P3.
        double odlZPoczatku = Odleglosc(naroznik, p2), odlZKonca = Odleglosc(naroznik, p3);
        // The shorter distance keeps both tangent points on the extensions. One of PrzesuniecieP2
        // and PrzesuniecieP3 is then about 0.
        double odlegloscOdPunktu = Math.Min(odlZPoczatku, odlZKonca);
        if (odlegloscOdPunktu < 1e-3) return Zly("Pomierzony koniec łuku leży w samym narożniku.");
        double promien = odlegloscOdPunktu / przeciecie;

        var poczatek = new Wspolrzedna(naroznik.X - odlegloscOdPunktu * ux1, naroznik.Y - odlegloscOdPunktu * uy1);
        var koniec = new Wspolrzedna(naroznik.X + odlegloscOdPunktu * ux2, naroznik.Y + odlegloscOdPunktu * uy2);
        // Środek leży na prostopadłej do pierwszego odcinka w początku łuku, po jednej z jej dwóch stron;
        // bierzemy ten punkt, którego odległość od końca łuku najlepiej zgadza się z promieniem.
        var srodekLewy = new Wspolrzedna(poczatek.X - promien * uy1, poczatek.Y + promien * ux1);
        var srodekPrawy = new Wspolrzedna(poczatek.X + promien * uy1, poczatek.Y - promien * ux1);
        // Of the two perpendicular candidates, the centre kept is the one whose distance to the
        // arc end best matches the radius.
        var osr = Math.Abs(Odleglosc(srodekLewy, koniec) - promien) <= Math.Abs(Odleglosc(srodekPrawy, koniec) - promien)
            ? srodekLewy : srodekPrawy;

        double katPoczatku = Math.Atan2(poczatek.Y - osr.Y, poczatek.X - osr.X);
        double kat = Math.Atan2(koniec.Y - osr.Y, koniec.X - osr.X) - katPoczatku;
        // The sweep is normalised into (-π, π]; its sign gives the turning direction.
        for (; kat <= -Math.PI; kat += 2 * Math.PI) ;
        for (; kat > Math.PI; kat -= 2 * Math.PI) ;

        if (Math.Abs(kat) < 1e-9) return Zly("Początek i koniec łuku wypadły w tym samym miejscu.");
        return new Wynik(true, "", osr, promien, poczatek, koniec, katPoczatku, kat, Math.Abs(kat) * promien,
            Odleglosc(p2, poczatek), Odleglosc(p3, koniec));
    }

    /// <summary>Punkty łuku co podaną gęstość, bez końców — te są już w polilinii.</summary>
    public static List<Wspolrzedna> Punkty(Wynik w, double gestosc)
    {
        var wynik = new List<Wspolrzedna>();
        if (!w.Ok || gestosc <= 0) return wynik;

        // Example: length 10.5 at spacing 2 gives points at 2, 4, 6, 8 and 10. For length 10 the
        // fifth point would be the end, so 4 are returned.
        int ile = (int)Math.Floor(w.DlugoscLuku / gestosc);
        if (ile > 0 && Math.Abs(ile * gestosc - w.DlugoscLuku) < 1e-3) ile--;   // równa wielokrotność — to wciąż koniec
        if (ile <= 0) return wynik;

        for (int i = 1; i <= ile; i++)
        {
            // The angle advances in proportion to arc length, since the radius is constant.
            double kat = w.KatPoczatku + w.Zwrot * ((i * gestosc) / w.DlugoscLuku);
            wynik.Add(new Wspolrzedna(w.Srodek.X + w.Promien * Math.Cos(kat), w.Srodek.Y + w.Promien * Math.Sin(kat)));
        }
        return wynik;
    }

    private static double Odleglosc(Wspolrzedna a, Wspolrzedna b)
        => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
}
