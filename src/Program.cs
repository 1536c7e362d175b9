/*
 * The entry point picks one of four modes: the scripted transfer host, the self-test, the scripted
 * peer client, or the Avalonia desktop window with a dark Fluent theme.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Themes.Fluent;

namespace DirektDrop;

internal static class Program
{
    /// <summary>
    /// Keeps the raw arguments so other code can read the switches after startup.
    /// </summary>
    public static string[] Arguments = [];
    [STAThread] public static int Main(string[] args)
    {
        Arguments = args;
        // --serve-test is checked first, so if both switches are given, the host runs and the
        // self-test does not.
        if (args.Contains("--serve-test")) return HostTest.Run(args).GetAwaiter().GetResult();
        if (args.Contains("--self-test")) return DeckTests.Run(args).GetAwaiter().GetResult();
        if (args.Contains("--peer-test")) return PeerClientTest.Run(args).GetAwaiter().GetResult();
        Build().StartWithClassicDesktopLifetime(args);
        return 0;
    }
    public static AppBuilder Build() => AppBuilder.Configure<DeckApp>().UsePlatformDetect();
}

sealed class DeckApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
    }
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new DeckWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
