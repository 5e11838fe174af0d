namespace DalviBex.Rdzen;

/// <summary>
/// Dopuszczalne połączenia OFU·OZU·OZK w ewidencji gruntów: użytki rolne i leśne wymagają
/// klasyfikacji zgodnej z rodzajem użytku, pozostałe formy użytkowania są bez klasyfikacji.
/// </summary>
public static class RegulyKlasouzytkow
{
    /// <summary>Formy użytkowania gruntów rolnych leżące na klasyfikacji R, Ł albo Ps.</summary>
    private static readonly HashSet<string> RolneNaKlasyfikacji = new(StringComparer.Ordinal) { "S", "Br", "Wsr", "W", "Lzr" };

    /// <summary>Użytki klasyfikowane jako takie same (OFU = OZU).</summary>
    private static readonly HashSet<string> Klasyfikowane = new(StringComparer.Ordinal) { "R", "Ł", "Ps", "Ls", "Lz" };

    /// <summary>Formy bez klasyfikacji gleboznawczej.</summary>
    private static readonly HashSet<string> BezKlasyfikacji = new(StringComparer.Ordinal)
        { "B", "Ba", "Bi", "Bp", "Bz", "K", "dr", "Tk", "Ti", "Tp", "Wm", "Wp", "Ws", "Tr", "N" };

    private static readonly HashSet<string> KlasyGruntowOrnych = new(StringComparer.Ordinal)
        { "I", "II", "IIIa", "IIIb", "IVa", "IVb", "V", "VI", "VIz" };

    private static readonly HashSet<string> KlasyPozostalych = new(StringComparer.Ordinal)
        { "I", "II", "III", "IV", "V", "VI" };

    /// <summary>Czy oznaczenie OFU·OZU·OZK jest dopuszczalne.</summary>
    public static bool Dozwolone(string ofu, string ozu, string ozk)
    {
        ofu = ofu.Trim(); ozu = ozu.Trim(); ozk = ozk.Trim();
        // Empty OZU means an unclassified use: OZK must be empty too.
        if (ozu.Length == 0)
            return ozk.Length == 0 && BezKlasyfikacji.Contains(ofu);
        var klasaZgodna = ozu switch
        {
            "R" => KlasyGruntowOrnych.Contains(ozk),
            "Ł" or "Ps" => KlasyPozostalych.Contains(ozk) || ozk == "VIz",
            "Ls" or "Lz" => KlasyPozostalych.Contains(ozk),
            _ => false,
        };
        if (!klasaZgodna) return false;
        // Example: R·R·IIIa passes, while B·B with any class fails here.
        if (ofu == ozu) return Klasyfikowane.Contains(ofu);
        // A differing OFU needs OZU of R, Ł or Ps and an agricultural form or Lz. Example: S·R·IVa
        // passes, but Ls·R·IVa fails.
        return ozu is "R" or "Ł" or "Ps" && (RolneNaKlasyfikacji.Contains(ofu) || ofu == "Lz");
    }
}
