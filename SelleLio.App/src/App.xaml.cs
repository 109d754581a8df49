using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using SelleLio.App.Licensing;
using SelleLio.App.Updates;
using SelleLio.Core.Export;
using SelleLio.Core.Localization;
using Velopack;

namespace SelleLio.App;

public partial class App : System.Windows.Application
{
    private ServiceProvider? _services;

    // STA thread (required for WPF). Velopack must be the first thing the process does so Setup.exe can
    // interrogate it during install/update.
    [STAThread]
    public static void Main(string[] args)
    {
        // Runs before any WPF object exists; during install or update hooks Run may exit the
        // process, so nothing below it executes then.
        VelopackApp.Build()
            .OnFirstRun(_ => ResetLanguage())
            .Run();

        // The app is constructed here by hand, so it relies on this custom Main as its entry
        // point.
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    // A fresh install shouldn't inherit a language choice from an older copy of the app.
    private static void ResetLanguage()
    {
        try
        {
            // Any failure to load or save is swallowed: a first run must still reach the window
            // even if settings are unreadable.
            var settings = AppSettings.Load();
            // An empty language is what OnStartup treats as "not chosen yet", which brings up the
            // language prompt.
            settings.Language = "";
            settings.Save();
        }
        catch
        {
        }
    }

    /// <summary>
    /// The folder is named "DeepFlight", not after the app; changing it moves where crash logs are
    /// found.
    /// </summary>
    public static string CrashLogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DeepFlight", "crash.log");

    private static ServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        // Settings load once; every consumer shares this one instance, so a Save from any holder
        // writes the same object.
        services.AddSingleton(_ => AppSettings.Load());
        services.AddSingleton<SelleLio.Core.Catalog.GaiaTapClient>();
        services.AddSingleton<ISecretStore, DpapiSecretStore>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<IVideoEncoderService, SelleLio.App.Export.MediaFoundationEncoderService>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IThemeService, ThemeService>();
        services.AddSingleton<IUiDispatcher, WpfUiDispatcher>();
        services.AddSingleton<IUrlLauncher, UrlLauncher>();
        services.AddSingleton<IClipboardService, ClipboardService>();
        services.AddSingleton<IAppRestarter, AppRestarter>();
        services.AddSingleton<MainViewModel>();
        services.AddTransient<LicenseViewModel>();
        services.AddTransient<UpdateViewModel>();
        services.AddTransient<LanguageViewModel>();
        // Factories let singletons like MainViewModel get a fresh transient dialog model on each
        // call instead of one captured at construction.
        services.AddSingleton<Func<LicenseViewModel>>(sp => () => sp.GetRequiredService<LicenseViewModel>());
        services.AddSingleton<Func<LanguageViewModel>>(sp => () => sp.GetRequiredService<LanguageViewModel>());
        services.AddSingleton<Func<UpdateViewModel>>(sp => () => sp.GetRequiredService<UpdateViewModel>());
        services.AddSingleton<MainWindow>();

        // ValidateOnBuild turns any unresolvable dependency into a startup failure instead of an
        // error when that service first gets resolved.
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // Sets the default XAML language from the OS culture so bindings format numbers and dates
        // accordingly; it must precede creating any FrameworkElement.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

        _services = ConfigureServices();

        // Theme and language both have to be in place before MainWindow is created.
        var settings = _services.GetRequiredService<AppSettings>();
        _services.GetRequiredService<IThemeService>().Apply(settings.LightMode);

        base.OnStartup(e);

        if (string.IsNullOrEmpty(settings.Language))
        {
            // Closing the language dialog must not end the app before MainWindow exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var languageViewModel = _services.GetRequiredService<LanguageViewModel>();
            // Blocks on the dialog synchronously; this works only because ShowLanguageAsync
            // finishes its work before returning a completed task.
            _services.GetRequiredService<IDialogService>().ShowLanguageAsync(languageViewModel).GetAwaiter().GetResult();

            settings.Language = languageViewModel.Language;
            settings.Save();
        }

        // Must run after the prompt so MainWindow's strings resolve in the chosen language.
        Loc.SetCulture(settings.Language);

        var window = _services.GetRequiredService<MainWindow>();
        MainWindow = window;
        // Restored only once MainWindow is assigned, so closing the main window ends the app
        // again.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _services?.Dispose();
        base.OnExit(e);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CrashLogPath)!);
            // Appends, so the log grows across crashes; each entry is an ISO 8601 timestamp, the
            // exception, and a blank line.
            File.AppendAllText(CrashLogPath, $"{DateTime.Now:O}\n{e.Exception}\n\n");
        }
        catch
        {
            // If we can't even log, don't let logging bring the error reporting down too.
        }

        MessageBox.Show(e.Exception.Message, Loc.Get("strUnexpectedErrorTitle"),
            MessageBoxButton.OK, MessageBoxImage.Error);
        // Marks the exception handled so the app keeps running after the message box instead of
        // terminating.
        e.Handled = true;
    }
}
