using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;

namespace DalviBex.Ui;

/// <summary>Aplikacja DalviBex: temat Fluent w wariancie systemu (jasny albo ciemny) i okno główne.</summary>
public partial class App : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        // The main window is created only under the classic desktop lifetime. Other lifetimes get
        // none.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime pulpit)
            pulpit.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
