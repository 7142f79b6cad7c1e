/*
 * Starts the point-of-sale app. OnStartup sets the Turkish culture and installs crash handlers. It
 * then checks the license and requires the shared database file and its schema, leaving the app at
 * the first failure. Next it reconciles the device key, builds the service host, starts the host's
 * background services and shows the main window. ConfigureServices registers almost every service
 * as a singleton, so each store, device service and worker is shared through the container. OnExit
 * disposes the customer-display manager and then the host.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using LordeVio.Core.Abstractions;
using LordeVio.Infrastructure.Data;
using LordeVio.Infrastructure.Hardware.Display;
using LordeVio.Infrastructure.Hardware.Fiscal;
using LordeVio.Infrastructure.Hardware.Printing;
using LordeVio.Infrastructure.Hardware.Scale;
using LordeVio.Infrastructure.Settings;
using LordeVio.Infrastructure.Shared;
using LordeVio.Infrastructure.Sync;
using LordeVio.App.Navigation;
using LordeVio.App.Theming;
using LordeVio.App.ViewModels;
using LordeVio.App.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace LordeVio.App;

public partial class App : Application
{
    private IHost? _host;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Both cultures are set before any window exists, so every dialog and view created later
        // formats with tr-TR.
        System.Globalization.CultureInfo.CurrentUICulture = new System.Globalization.CultureInfo("tr-TR");
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("tr-TR");
        // WPF bindings format with en-US unless FrameworkElement.Language is overridden, so this
        // makes bound numbers and dates follow tr-TR as well.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage
                .GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));

        // Exceptions on the UI thread are logged and shown, and Handled keeps the process running
        // instead of letting WPF terminate it.
        DispatcherUnhandledException += (_, args) =>
        {
            LogCrash("DispatcherUnhandledException", args.Exception);
            AppDialog.Show(
                $"Beklenmeyen bir hata oluştu:\n\n{args.Exception.Message}\n\nUygulama açık kalacak.",
                "LordeVio — Hata", AppDialogButtons.OK, AppDialogIcon.Error);
            args.Handled = true;
        };
        // This event cannot stop the process from ending. It may be raised on a background thread,
        // so the dialog is marshalled to the UI dispatcher.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            LogCrash("AppDomain.UnhandledException", args.ExceptionObject);
            // ExceptionObject is typed as object and need not be an Exception, so ToString is the
            // fallback message.
            var msg = (args.ExceptionObject as Exception)?.Message ?? args.ExceptionObject.ToString();
            try
            {
                Current?.Dispatcher.Invoke(() => AppDialog.Show(
                    $"Kritik bir hata oluştu, uygulama kapanabilir:\n\n{msg}",
                    "LordeVio — Kritik Hata", AppDialogButtons.OK, AppDialogIcon.Error));
            }
            catch { }
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            // SetObserved stops a faulted task that nobody awaited from escalating once it is
            // finalized.
            LogCrash("TaskScheduler.UnobservedTaskException", args.Exception);
            args.SetObserved();
        };

        // Until the main window exists, closing the activation dialog or an error dialog must not
        // end the app, which OnLastWindowClose would do. The mode is switched later, once the main
        // window is shown.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        PosPaths.MigrateLegacyFiles();

        // Applies the saved theme early, from a store built outside the container, so the license
        // and database dialogs already use it. Any failure here leaves the default theme and
        // startup continues.
        try { ThemeManager.Apply(new JsonSettingsStore().Load().ThemeMode); } catch { }

        var license = new LicenseService();
        if (!license.CanRun)
        {
            if (!license.ShowActivationDialog(firstRun: true))
            {
                // Shutdown only queues the exit, so each failure path returns explicitly to skip
                // the remaining startup.
                Shutdown();
                return;
            }
        }

        var sharedDb = new SharedDb(PosPaths.ResolveSharedDbPath());
        if (!sharedDb.FileExists)
        {
            AppDialog.Show(
                $"LanvelixKasa veritabanı bulunamadı:\n\n{sharedDb.FilePath}\n\n" +
                $"Çözüm: programın bulunduğu klasördeki lordevio.ini dosyasını açın ve [Database] bölümündeki " +
                $"Path= satırını LanvelixKasa veritabanının (lanvelixkasa.db) gerçek yoluyla değiştirin. " +
                $"Ağ paylaşımı kullanıyorsanız (\\\\SUNUCU\\Paylasim\\aksoylukasa.db) paylaşıma erişilebildiğinden emin olun.\n\n" +
                $"Ini dosyası: {PosPaths.IniPath}",
                "LordeVio — Veritabanı Bulunamadı", AppDialogButtons.OK, AppDialogIcon.Error);
            Shutdown();
            return;
        }

        try
        {
            SharedSchema.Ensure(sharedDb);
        }
        catch (Exception ex)
        {
            LogCrash("SharedSchema.Ensure", ex);
            AppDialog.Show(
                $"Veritabanı açılamadı:\n{sharedDb.FilePath}\n\n{ex.Message}",
                "LordeVio — Veritabanı Hatası", AppDialogButtons.OK, AppDialogIcon.Error);
            Shutdown();
            return;
        }

        // A key from the ini file always overrides the stored one, and it is written back only
        // when it differs. Without an ini key, an empty stored key becomes "demo" only if the
        // shared database reports a demo device.
        var iniDeviceKey = PosPaths.IniDeviceKey();
        if (iniDeviceKey is not null)
        {
            var deviceStore = new JsonSettingsStore();
            var deviceSettings = deviceStore.Load();
            if (deviceSettings.DeviceKey != iniDeviceKey)
            {
                deviceSettings.DeviceKey = iniDeviceKey;
                deviceStore.Save(deviceSettings);
            }
        }
        else
        {
            var deviceStore = new JsonSettingsStore();
            var deviceSettings = deviceStore.Load();
            if (string.IsNullOrWhiteSpace(deviceSettings.DeviceKey) &&
                SharedSchema.HasDemoDevice(sharedDb))
            {
                deviceSettings.DeviceKey = "demo";
                deviceStore.Save(deviceSettings);
            }
        }

        _host = Host.CreateDefaultBuilder()
            .ConfigureServices(services =>
            {
                // The same SharedDb and LicenseService instances that passed the checks above are
                // registered, so the container hands out those objects rather than building new
                // ones.
                services.AddSingleton(sharedDb);
                services.AddSingleton(license);

                ConfigureServices(services);
            })
            .Build();

        // Saved scale settings reach the scale before the host starts it (SerialScaleService.StartAsync).
        _host.Services.GetRequiredService<SerialScaleService>().ApplySettings(_host.Services.GetRequiredService<ISettingsStore>().Load().Scale);
        _host.Start();

        ThemeManager.Apply(_host.Services.GetRequiredService<ISettingsStore>().Load().ThemeMode);

        // Resolving the concrete type returns the singleton the host already started, because the
        // IHostedService registration resolves that same instance.
        _host.Services.GetRequiredService<SyncWorker>();

        var lifetime = _host.Services.GetRequiredService<AppLifetime>();
        var window = new MainWindow(lifetime)
        {
            DataContext = _host.Services.GetRequiredService<MainViewModel>()
        };
        // With MainWindow assigned and shown, OnLastWindowClose ends the app when the user closes
        // the last remaining window.
        MainWindow = window;
        window.Show();
        ShutdownMode = ShutdownMode.OnLastWindowClose;

        // The customer display is positioned after Show, because the manager finds the main
        // window's screen from its window handle.
        _host.Services.GetRequiredService<CustomerDisplayManager>().Initialize(window);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The manager is disposed before the host so its static SystemEvents subscriptions and its
        // watchdog timer stop first.
        _host?.Services.GetService<CustomerDisplayManager>()?.Dispose();
        _host?.Dispose();
        base.OnExit(e);
    }

    private static void LogCrash(string source, object? exceptionObj)
    {
        try
        {
            // Each entry is a timestamp and source line, the exception's full ToString, and an
            // 80-dash separator, appended to one growing file.
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {source}\n{exceptionObj}\n{new string('-', 80)}\n";
            File.AppendAllText(PosPaths.CrashLogPath, line);
        }
        catch { }
    }

    private static void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<PosDatabase>();
        services.AddSingleton<ILocalCatalogStore, LocalCatalogStore>();
        services.AddSingleton<ISyncQueue, SyncQueueStore>();
        services.AddSingleton<ShiftStore>();
        services.AddSingleton<SuspendedSaleStore>();

        services.AddSingleton<SaleHistoryStore>();
        services.AddSingleton<CartDraftStore>();
        services.AddSingleton<CachedCashierStore>();
        services.AddSingleton<CachedQuickScreenStore>();
        services.AddSingleton<CachedTerminalConfigStore>();
        services.AddSingleton<ReceiptSequenceStore>();
        services.AddSingleton<IReceiptTemplateStore, ReceiptTemplateStore>();

        services.AddSingleton<ISettingsStore, JsonSettingsStore>();
        services.AddSingleton<ISessionContext, SessionContext>();

        // The device key is passed as a delegate, so the client rereads the ini file each time it
        // asks instead of using a value captured at startup.
        services.AddSingleton<IKernelApiClient>(sp => new SharedDbKernelClient(
            sp.GetRequiredService<SharedDb>(),
            sp.GetRequiredService<ISettingsStore>(),
            () => PosPaths.IniDeviceKey()));

        services.AddSingleton<ConnectivityMonitor>();
        services.AddSingleton<ConnectivityState>();

        // A typed HttpClient registration makes the adapter transient, and each resolve gets a
        // client built by this delegate from the current settings. Port 4567 selects https and any
        // other port selects http. With no IP set, BaseAddress stays unset.
        services.AddHttpClient<PavoFiscalDeviceAdapter>((sp, client) =>
        {
            var settings = sp.GetRequiredService<ISettingsStore>().Load();
            if (!string.IsNullOrWhiteSpace(settings.PavoIpAddress))
            {
                var scheme = settings.PavoPort == 4567 ? "https" : "http";
                client.BaseAddress = new Uri($"{scheme}://{settings.PavoIpAddress}:{settings.PavoPort}/");
            }
            // The timeout is disabled so no request is cut off by the client's default limit.
            // Expect: 100-continue is turned off, so request bodies are sent without waiting for
            // an interim response.
            client.Timeout = Timeout.InfiniteTimeSpan;
            client.DefaultRequestHeaders.ExpectContinue = false;
        })
        .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true
        });

        services.AddSingleton<PavoStateStore>();

        services.AddSingleton<SerialScaleService>();
        // These forwarding registrations make IScaleService, the hosted-service list and the
        // concrete type share one SerialScaleService. Separate registrations would create a second
        // instance with its own serial port state.
        services.AddSingleton<IScaleService>(sp => sp.GetRequiredService<SerialScaleService>());
        services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<SerialScaleService>());

        services.AddSingleton<NullFiscalDevice>();
        // The factory delegate resolves a new transient adapter on each call, so a consumer gets a
        // client built with the current Pavo settings at that moment.
        services.AddSingleton<Func<PavoFiscalDeviceAdapter>>(sp => () => sp.GetRequiredService<PavoFiscalDeviceAdapter>());
        services.AddSingleton<FiscalDeviceFactory>();
        services.AddSingleton<IReceiptPrinter, ThermalReceiptPrinter>();

        services.AddSingleton<SyncWorker>();
        services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<SyncWorker>());

        services.AddSingleton<CatalogSyncService>();
        services.AddSingleton<CatalogSyncWorker>();
        services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<CatalogSyncWorker>());

        services.AddSingleton<INavigationService, NavigationService>();

        services.AddSingleton<AppLifetime>();
        services.AddSingleton<PoleDisplayService>();

        services.AddSingleton<CustomerDisplayState>();
        services.AddSingleton<CustomerDisplayManager>();

        services.AddSingleton<MainViewModel>();
        // Screen view models are transient, so each navigation that resolves one starts with fresh
        // state, while MainViewModel lives for the whole run.
        services.AddTransient<DeviceSetupViewModel>();
        services.AddTransient<CashierSelectViewModel>();
        services.AddTransient<ShiftOpenViewModel>();
        services.AddTransient<ShiftCloseViewModel>();
        services.AddTransient<CheckoutViewModel>();
        services.AddTransient<EndOfDayReportViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<ReceiptTemplateEditorViewModel>();
    }
}

/// <summary>
/// Lets code that reacts to windows closing tell an exit requested by the app apart from other
/// closes.
/// </summary>
public sealed class AppLifetime
{
    public bool IsExiting { get; private set; }

    public void RequestExit()
    {
        // The flag is set before Shutdown, so handlers that run while windows close during
        // shutdown already see it as true.
        IsExiting = true;
        Application.Current.Shutdown();
    }
}
