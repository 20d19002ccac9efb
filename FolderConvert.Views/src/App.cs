using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;
using FolderConvert.Core;

namespace FolderConvert.Views;

/// <summary>The desktop app: the Fluent theme (with the DataGrid's) and one main window.</summary>
public sealed class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Styles.Add(new StyleInclude(new Uri("avares://FolderConvert/")) { Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml") });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow { StartupPaths = desktop.Args };
        base.OnFrameworkInitializationCompleted();
    }
}

internal static class Program
{
    /// <summary>Starts the log, then the window, with the command line's paths to scan.</summary>
    [STAThread]
    public static int Main(string[] args)
    {
        Log.Init("FolderConvert");
        try { return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args); }
        finally { Log.Exited(); }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
