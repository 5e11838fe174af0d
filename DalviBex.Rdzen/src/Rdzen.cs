using System.Text.Json;

namespace DalviBex.Rdzen;

/// <summary>
/// Podział odcinka na punkty pośrednie: na równe części albo co stały interwał.
/// Wysokość H punktów pośrednich interpolowana liniowo, gdy oba końce ją mają.
/// </summary>
public static class PodzialOdcinka
{
	/// <summary>Pod tą długością (2 mm) odcinek nie jest dzielony.</summary>
	public const double MinimalnaDlugosc = 0.002;

	/// <summary>NA równe CZĘŚCI: czesci−1 punktów pośrednich (t=n/czesci).</summary>
	public static List<Wspolrzedna> NaCzesci(Wspolrzedna a, Wspolrzedna b, int czesci)
	{
		var wynik = new List<Wspolrzedna>();
		// One part means no intermediate points. Example: czesci=4 gives t = 0.25, 0.5 and 0.75.
		if (czesci < 2) return wynik;
		for (var i = 1; i < czesci; i++) wynik.Add(Na(a, b, (double)i / czesci));
		return wynik;
	}

	/// <summary>CO INTERWAŁ stały dystans od startu; punkt pomijany, gdy wypada
	/// bliżej końca niż połowa MinimalnaDlugosc. Odcinek &lt; MinimalnaDlugosc →
	/// bez podziału.</summary>
	public static List<Wspolrzedna> CoInterwal(Wspolrzedna a, Wspolrzedna b, double interwal)
	{
		var wynik = new List<Wspolrzedna>();
		var dl = Dlugosc(a, b);
		// A non-positive interval would never advance d, so it returns no points.
		if (interwal <= 0 || dl < MinimalnaDlugosc) return wynik;
		// Points stop 1 mm (half of MinimalnaDlugosc) before the end. Example: dl=10, interwal=2.5
		// gives 2.5, 5 and 7.5, and 10 is dropped.
		for (var d = interwal; d < dl - MinimalnaDlugosc / 2; d += interwal)
			wynik.Add(Na(a, b, d / dl));
		return wynik;
	}

	public static double Dlugosc(Wspolrzedna a, Wspolrzedna b)
	{
		var dx = b.X - a.X;
		var dy = b.Y - a.Y;
		return Math.Sqrt(dx * dx + dy * dy);
	}

	private static Wspolrzedna Na(Wspolrzedna a, Wspolrzedna b, double t) =>
		// Z liniowa gdy OBA końce mają Z (bez Z — brak wysokości).
		new(a.X + (b.X - a.X) * t,
			a.Y + (b.Y - a.Y) * t,
			a.H is not null && b.H is not null
				? a.H.Value + (b.H.Value - a.H.Value) * t
				: null);
}

/// <summary>
/// Profil programu, czytany z katalogu profilu (profil.json).
/// </summary>
public sealed class Profil
{
	/// <summary>Nazwa pliku profilu w katalogu profilu.</summary>
	public const string NazwaPliku = "profil.json";

	/// <summary>Nazwa pliku operatu kopiowanego razem z profilem.</summary>
	public const string NazwaOperatu = "operat.json";

	public static Profil Wczytaj(string katalogProfilu)
	{
		try
		{
			var plik = Path.Combine(katalogProfilu, NazwaPliku);
			if (File.Exists(plik))
				return JsonSerializer.Deserialize<Profil>(File.ReadAllText(plik), Json) ?? new Profil();
		}
		catch (Exception ex) // uszkodzony JSON nie może przerwać startu
		{
			Dziennik.Zapisz($"Profil: nieczytelny {NazwaPliku} w {katalogProfilu} — {ex.Message}");
		}
		return new Profil(); // domyślne wartości atrybutów
	}

	public void Zapisz(string katalogProfilu)
	{
		try
		{
			Directory.CreateDirectory(katalogProfilu);
			File.WriteAllText(Path.Combine(katalogProfilu, NazwaPliku),
				JsonSerializer.Serialize(this, Json));
		}
		catch (Exception ex)
		{
			Dziennik.Zapisz("Profil: nie udało się zapisać — " + ex.Message);
		}
	}

	/// <summary>Zakłada nowy katalog profilu na kopii źródłowego: kopiuje operat
	/// i profil tylko wtedy, gdy ich brak w katalogu docelowym, po czym ustawia
	/// alias (jeśli niepusty) i zapisuje profil.</summary>
	public static void ZalozNaKopii(string katalogNowego, string katalogZrodla, string alias)
	{
		try
		{
			Directory.CreateDirectory(katalogNowego);
			foreach (var nazwa in new[] { NazwaOperatu, NazwaPliku })
			{
				var skad = Path.Combine(katalogZrodla, nazwa);
				var dokad = Path.Combine(katalogNowego, nazwa);
				// Files already present in the target are never overwritten, so repeating the call
				// keeps earlier edits.
				if (File.Exists(skad) && !File.Exists(dokad)) File.Copy(skad, dokad);
			}
			// The profile is read back from the target so the alias lands on the copied settings,
			// or on defaults if there was no source profile.
			var p = Wczytaj(katalogNowego);
			if (alias.Trim().Length > 0) p.Alias = alias.Trim();
			p.Zapisz(katalogNowego);
		}
		catch (Exception ex)
		{
			Dziennik.Zapisz("Profil: nie udało się założyć na kopii — " + ex.Message);
		}
	}

	/// <summary>Alias profilu; puste = nie pokazuj.</summary>
	public string Alias { get; set; } = "";

	/// <summary>Ścieżka pliku logo firmy; puste = brak.</summary>
	public string LogoPlik { get; set; } = "";

	/// <summary>WYSOKOŚĆ logo w mm.</summary>
	public double LogoWysokoscMm { get; set; } = 22;

	private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
