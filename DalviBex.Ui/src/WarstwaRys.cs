using Avalonia.Controls;
using Avalonia.Media;

namespace DalviBex.Ui;

/// <summary>
/// Warstwa rysunku mapy (treść, nakładka, kursor): kontrolka bez własnej treści, przezroczysta dla myszy,
/// przycięta do swoich granic, która rysuje się podaną funkcją.
/// </summary>
public sealed class WarstwaRys : Control
{
    private readonly Action<DrawingContext> _rysuj;

    public WarstwaRys(Action<DrawingContext> rysuj)
    {
        _rysuj = rysuj;
        // Pointer events fall through to the controls beneath, so stacked layers never catch
        // clicks.
        IsHitTestVisible = false;
        ClipToBounds = true;
    }

    public override void Render(DrawingContext context) => _rysuj(context);
}
