/*
 * Builds the generic host and the SimpleInjector container for the whole app, after first deciding
 * whether this process is the background holder or a foreground UI instance. The "/background"
 * argument sets the mode, and so does a startup-task activation with the matching task id. The
 * mode decides which hosted services, topic registry and holder connection are registered, and
 * whether any UI services are registered. Package identity, when present, supplies the package
 * family name and version; otherwise "unpacked" and the exe's file version are used. The
 * foreground instance reads and clears saved startup state from user settings, while a background
 * instance that finds such state launches a foreground process. The container is linked to the
 * built host and verified before the host is returned.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text.Json;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.Management.Deployment;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Dbosoft.MVVM.Accessors;
using Pelsara.App.IPC;
using Pelsara.App.Replication;
using Pelsara.App.Services;
using Pelsara.App.Services.BackgroundSync;
using Pelsara.App.Services.Account;
using Pelsara.App.Rpc;
using Pelsara.App.ViewModels;
using Pelsara.App.ViewModels.ViewData.Installations;
using Pelsara.App.ViewSelectors;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Toolkit.Uwp.Notifications;
using SimpleInjector;
using SimpleInjector.Advanced;
using SimpleInjector.Diagnostics;
using SimpleInjector.Integration.ServiceCollection;
using SimpleInjector.Lifestyles;
using Wpf.Ui;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Abstractions.Controls;
using Serilog;
using Environment = System.Environment;

namespace Pelsara.App.Framework;
/// <summary>
/// Builds the host and SimpleInjector container. A "/background" argument, or the startup task id,
/// makes this the holder instance, and the foreground instance instead registers the topic
/// decorators.
/// </summary>
public class Bootstrapper : IBootstrapper
{
    public IHost Bootstrap(bool designMode, string[] args)
    {
        // One container serves the whole process; AddSimpleInjector and UseSimpleInjector later
        // tie the host's service provider to it, so registrations made here and those made through
        // the host setup end up in the same container.
        var container = new Container();
        // Scoped registrations, such as the view model accessors below, live per thread scope, so
        // resolving them needs an active ThreadScopedLifestyle scope on the calling thread.
        container.Options.DefaultScopedLifestyle = new ThreadScopedLifestyle();
        // Lets concrete types that were never registered be resolved on request, so plain classes
        // need no registration line of their own.
        container.Options.ResolveUnregisteredConcreteTypes = true;

        // The argument gives the starting mode; a startup-task activation further down can also
        // switch background on, but nothing switches it off again.
        bool background = args.Contains("/background");
        // This is only the first guess: a toast activation and then the activated event args, when
        // they are returned, override it in that order.
        var activationKind = background
            ? ActivationKind.StartupTask
            : ActivationKind.Launch;

        // These defaults apply when the process has no package identity; the package lookup below
        // replaces both values when it succeeds.
        var packageName = "unpacked";
        // The product version of the exe in the base directory is used; a missing version becomes
        // an empty string rather than null.
        var appVersion = FileVersionInfo.GetVersionInfo(
            Path.Combine(AppContext.BaseDirectory, "pelsara-app.exe")).ProductVersion ?? "";

        //strip information
        if (appVersion.Contains('+'))
        {
            // Drops the build metadata after the first plus, e.g. "1.4.0+abc123" becomes "1.4.0".
            // A string with nothing before the plus, such as "+abc", becomes empty.
            var parts = appVersion.Split("+");
            if(parts.Length>1)
                appVersion = parts.First();
        }

        // Any failure while reading package identity leaves the defaults above in place and is
        // logged only at verbose level.
        try
        {
            packageName = Package.Current.Id.FamilyName;
            var version = Package.Current.Id.Version;
            appVersion = new Version(version.Major, version.Minor, version.Build, version.Revision).ToString();

        }
        catch (Exception ex)
        {
            Log.Logger.Verbose(ex, "Error getting package name, assuming unpacked");
            
        }

        // A toast launch overrides the kind chosen from the argument, but the activated event args
        // below win over both when they are non-null.
        if (ToastNotificationManagerCompat.WasCurrentProcessToastActivated())
            activationKind = ActivationKind.ToastNotification;
        
        try
        {
            // Failures anywhere in this block are swallowed, so startup continues with the
            // activation kind and mode decided so far.
            var eventArgs = AppInstance.GetActivatedEventArgs();
            if (eventArgs != null)
            {
                Log.Logger.Verbose("Activated with {@args}", eventArgs);
                activationKind =
                    eventArgs.Kind;
            }

            if (eventArgs is StartupTaskActivatedEventArgs startupArgs)
            {
                Log.Logger.Verbose("Activated from startup task {taskId}",
                    startupArgs.TaskId);

                // Only this task id turns background mode on; an explicit "/background" argument
                // keeps it on either way.
                if (!background)
                    background = startupArgs.TaskId ==
                                 "pelsara-app.Startup";

                // Self-update settings are only attempted when the app was activated by a startup
                // task.
                TryAddAppInstaller();
            }

            // Only logs the keys of other running instances; the result does not affect the mode.
            foreach (var instance in AppInstance.GetInstances())
            {
                Log.Logger.Verbose("Other instance: {@args}", instance.Key);
            }
        }
        catch (Exception ex)
        {
            Log.Logger.Verbose(ex, "Failed to access app instance. This is expected if app is not installed.");
        }

        // The configuration and service callbacks run only when the host is built further down, so
        // they read background after all registrations below are done.
        var builder = Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration((c) =>
            {
                var commonAppData =
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                var pelsaraAppData = Path.Combine(commonAppData, "pelsara");
                var commonAppSettings = Path.Combine(pelsaraAppData, "app", "appSettings.json");
                // Machine-wide settings are read from <common application
                // data>\pelsara\app\appSettings.json. The file is optional, so a missing file is
                // not an error, and it is re-read when it changes.
                c.AddJsonFile(commonAppSettings, optional: true, reloadOnChange: true);
            })
            .ConfigureServices((services) =>
            {
                // Because no logger is passed, Microsoft logging writes to the static Serilog
                // logger, and the provider is told not to dispose it.
                services.AddLogging(c => c.AddSerilog(null, false));
                services.AddMemoryCache();

                // Hosted services are added through the SimpleInjector integration, so they are
                // resolved from the container, while the host still starts and stops them.
                services.AddSimpleInjector(container, setup =>
                {
                    setup.AddLogging();
                    // This watcher runs in both modes; the services registered next depend on
                    // which side of the holder connection this process is on.
                    setup.AddHostedService<SystemStateBackgroundWatcher>();
                    // Only the background instance hosts the holder server. Foreground instances run
                    // the UI watchers instead.
                    if (!background)
                    {
                        setup.AddHostedService<PelsaraClientsBackgroundWatcher>();
                        setup.AddHostedService<CatletsBackgroundWatcher>();
                        setup.AddHostedService<HolderConnectionHost>();
                    }
                    else
                    {
                        setup.AddHostedService<HolderRpcServer>();
                    }
                });
            });

        // The same instance is registered under both the concrete type and the interface, so
        // classes that depend on either one share a single state object.
        var state = new ApplicationStateService(background,  activationKind);

        container.RegisterInstance(state);
        container.RegisterInstance<IApplicationStateService>(state);
        container.RegisterInstance(UserInfo.CurrentUserInfo());
        container.RegisterInstance(new PackageInfo(packageName, appVersion));
        container.RegisterSingleton<UiDispatch>();

        // Every resolution returns the default weak-reference messenger, so messages sent through
        // the injected messenger reach recipients registered on WeakReferenceMessenger.Default
        // anywhere in the app.
        container.RegisterSingleton<IMessenger>(() => WeakReferenceMessenger.Default);

        // These plain registrations are what the foreground decorators wrap and what the
        // background topic registry reads from.
        container.RegisterSingleton<ISystemInfoService, SystemInfoService>();
        container.RegisterSingleton<IProductInfoService, ProductInfoService>();
        container.RegisterSingleton<IModulesInfoService, ModulesInfoService>();

        container.RegisterSingleton<IEnvironment, ClientEnvironment>();
        // Decorators wrap the services registered above. The background instance keeps the plain
        // services because it is the one answering holder requests.
        if (!background)
        {
            // The foreground side gets the replicated topic store, the client callback, the holder
            // launcher and a real holder connection.
            container.RegisterSingleton<ITopicRegistry, TopicRegistry>();
            container.RegisterSingleton<ReplicatedTopicStore>();
            container.RegisterSingleton<IHolderClientCallback, ClientCallback>();
            container.RegisterSingleton<IHolderLauncher, HolderProcessLauncher>();
            container.RegisterSingleton<IHolderConnection, HolderConnection>();
            // Each decorator wraps the registration for its interface, so consumers receive the
            // Topic wrapper and the wrapper receives the plain service.
            container.RegisterDecorator<ISystemInfoService, TopicSystemInfoService>(Lifestyle.Singleton);
            container.RegisterDecorator<IProductInfoService, TopicProductInfoService>(Lifestyle.Singleton);
            container.RegisterDecorator<IModulesInfoService, TopicModulesInfoService>(Lifestyle.Singleton);
            container.RegisterDecorator<IOperationMonitorService, TopicOperationMonitorService>(Lifestyle.Singleton);
        }
        else
        {
            // The background process gets NullHolderConnection in place of a real connection, so
            // code that depends on IHolderConnection still resolves in this mode.
            container.RegisterSingleton<IHolderConnection, NullHolderConnection>();
            container.RegisterSingleton<IHolderBroadcaster, HolderBroadcaster>();
            container.RegisterSingleton<OperationsTopicPublisher>();
            // The topics the holder serves, fed by the plain info services.
            container.RegisterSingleton<ITopicRegistry>(() =>
            {
                var registry = new TopicRegistry();
                var systemInfo = container.GetInstance<ISystemInfoService>();
                var products = container.GetInstance<IProductInfoService>();
                var modules = container.GetInstance<IModulesInfoService>();
                registry.Add(new TopicAuthority<SystemInfo>(TopicNames.SystemInfo,
                    (_, ct) => systemInfo.UpdateSystemInformation(ct), registry));
                registry.Add(new TopicAuthority<ProductState[]>(TopicNames.ProductState,
                    async (kind, ct) => await products.UpdateInstallState(kind == TopicRefreshKind.Local, ct) ?? [], registry));
                registry.Add(new TopicAuthority<ProductState[]>(TopicNames.ModuleState,
                    (kind, ct) => modules.UpdatePsModulesState(kind == TopicRefreshKind.Local, ct), registry));
                return registry;
            });
        }

        // This is the lazily created settings instance from AppSettingsProvider, the same object
        // that is used for the startup state below.
        container.RegisterInstance<ISettings>(AppSettingsProvider.Instance);


        container.RegisterSingleton<ITutorialService, TutorialService>();
        container.RegisterSingleton<IPowershellScriptHost, PowershellScriptHost>();
        container.RegisterSingleton<IProductInstallationService, ProductInstallationService>();
        container.RegisterSingleton<IPelsaraConfigurationReaderService, PelsaraConfigurationReaderService>();

        container.RegisterSingleton<IConnectionManagementService, ConnectionManagementService>();
        container.RegisterSingleton<IComputeApiVersionService, ComputeApiVersionService>();
        container.RegisterSingleton<IConfigOptionsService, ConfigOptionsService>();
        container.RegisterSingleton<ICatletReaderService, CatletReaderService>();
        container.RegisterSingleton<ICatletOperationService, CatletOperationService>();
        container.RegisterSingleton<ICatletDeploymentService, CatletDeploymentService>();
        container.RegisterSingleton<ICatletSpecificationReaderService, CatletSpecificationReaderService>();
        container.RegisterSingleton<ICatletSpecificationOperationService, CatletSpecificationOperationService>();
        container.RegisterSingleton<ISpecificationNavigationState, SpecificationNavigationState>();
        container.RegisterSingleton<ISpecificationDeployTracker, SpecificationDeployTracker>();
        container.RegisterSingleton<IGeneReaderService, GeneReaderService>();
        container.RegisterSingleton<IGeneOperationService, GeneOperationService>();
        container.RegisterSingleton<IVirtualDiskReaderService, VirtualDiskReaderService>();
        container.RegisterSingleton<IVolumeOperationService, VolumeOperationService>();
        container.RegisterSingleton<IIdentityClientReaderService, IdentityClientReaderService>();
        container.RegisterSingleton<IIdentityClientOperationService, IdentityClientOperationService>();
        container.RegisterSingleton<IOperationMonitorService, OperationMonitorService>();
        container.RegisterSingleton<IProjectManagementService, ProjectManagementService>();
        container.RegisterSingleton<IProviderConfigService, ProviderConfigService>();
        container.RegisterSingleton<IPelsaraZeroNetworkService, PelsaraZeroNetworkService>();
        container.RegisterSingleton<IHostNetworkInfoService, HostNetworkInfoService>();
        container.RegisterSingleton<IAccountService, AccountService>();

        // UI services are only registered in the foreground process; the background holder
        // resolves none of them.
        if (!background)
        {
            // This provider is transient, unlike the singleton UI services around it, so each
            // request builds a new provider.
            container.Register<INavigationViewPageProvider, NavigationViewPageProvider>();
            container.RegisterSingleton<ISnackbarService, Wpf.Ui.SnackbarService>();
            container.RegisterSingleton<IContentDialogService, ContentDialogService>();
            container.RegisterSingleton<TitleBarNotificationService>();
            // The main window is read through a delegate when the dialog service needs it, because
            // no window exists yet while the container is set up.
            container.RegisterSingleton(() => new DialogService(
                container.GetInstance<IContentDialogService>(),
                () => System.Windows.Application.Current.MainWindow));



            container.RegisterSingleton<IViewModelFactory, SimpleInjectorViewModelFactory>();
            // Every closed IViewModelAccessor<> implementation found in the view selector assembly
            // is registered, one instance per scope.
            container.Register(typeof(IViewModelAccessor<>), new[]
            {
                typeof(ContentViewSelector).Assembly
            }, Lifestyle.Scoped);

            // This is the fallback: any IViewModelAccessor<T> that no assembly type handles gets a
            // DefaultViewModelAccessor<T>, created per request.
            container.RegisterConditional(
                typeof(IViewModelAccessor<>),
                typeof(DefaultViewModelAccessor<>),
                Lifestyle.Transient,
                c => !c.Handled);

            // Every ObservableRecipient subclass in the view model assembly is registered as
            // transient. The diagnostic is suppressed on each registration, so Verify accepts
            // these disposable transients.
            foreach (var type in container.GetTypesToRegister<ObservableRecipient>(typeof(MainViewModel).Assembly))
            {
                var registration = Lifestyle.Transient.CreateRegistration(type, container);
                registration.SuppressDiagnosticWarning(DiagnosticType.DisposableTransientComponent,
                    "disposed by framework");
                container.AddRegistration(type, registration);
            }

            // Views are singletons, so navigating back to a page reuses the same view instance.
            container.Register(typeof(INavigableView<>), new[] { typeof(Program).Assembly }, Lifestyle.Singleton);
            container.Register(typeof(BrowserUiPage<>), typeof(BrowserUiPage<>), Lifestyle.Singleton);

        }

        // Initialization of IHasInitialize instances
        container.RegisterInitializer(
            c =>
            {
                // This initializer runs after each creation of a type that implements
                // IHasInitialize. During Verify only singletons are initialized, so transients
                // built just for verification skip Initialize; outside Verify every instance is
                // initialized.
                if (c.Instance is not IHasInitialize vm)
                    return;

                if (c.Context.Registration.Lifestyle == Lifestyle.Singleton || !container.IsVerifying)
                    vm.Initialize();
            }, c => typeof(IHasInitialize).IsAssignableFrom(c.Registration.ImplementationType));

        // Initialization of IHasDependencies instances
        container.RegisterInitializer(
            c =>
            {
                // Skipped while the container is verifying. Otherwise each created instance
                // receives the container itself for its own lookups.
                if(container.IsVerifying) return;
                if (c.Instance is not IHasDependencies vm)
                    return;

                vm.InitializeDependencies(container);
            }, c => typeof(IHasDependencies).IsAssignableFrom(c.Registration.ImplementationType));


        var appSettings = AppSettingsProvider.Instance;

        if (!background)
        {
            // AppState holds base64-encoded UTF-8 JSON of a StartupAppState.
            var appStateBase64 = appSettings.AppState;
            if (!string.IsNullOrWhiteSpace(appStateBase64))
                try
                {
                    // A JSON null yields a fresh default state. Bad base64 or bad JSON is logged,
                    // and in that case no StartupAppState instance is registered here.
                    var startupState = 
                        JsonSerializer.Deserialize<StartupAppState>(Convert.FromBase64String(appStateBase64)) ?? 
                        new StartupAppState();

                    container.RegisterInstance(startupState);

                }
                catch (Exception ex)
                {
                    Log.Logger.Error(ex, "Error deserializing startup state");
                }
            else
                container.RegisterInstance(new StartupAppState());

            // The state is cleared and saved on every foreground start, even after a failed read,
            // so saved state is used at most once.
            appSettings.AppState = "";
            appSettings.Save();

        }
        else
        {
            // Pending state makes the background instance start its own exe again with no
            // arguments. It leaves the state in settings for that new foreground process to read.
            if (!string.IsNullOrWhiteSpace(appSettings.AppState))
            {
                Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    Process.GetCurrentProcess().ProcessName + ".exe"))
                {
                    UseShellExecute = true
                });
            }
        }

        // Build runs the configuration and service callbacks defined above.
        var host = builder.Build();

        // Links the built host's provider to the container. This must happen before Verify so that
        // cross-wired framework services, such as loggers, can resolve.
        host.Services.UseSimpleInjector(container);

        // Verify builds every registration once, running the initializers with IsVerifying set,
        // and throws on a configuration error, so a bad registration stops startup here.
        container.Verify();
        
        return host;
    }

                
    /// <summary>
    /// Sets default App Installer auto-update settings for the running package; it is called only
    /// on startup-task activation.
    /// </summary>
    private static void TryAddAppInstaller()
    {
        try
        {
            var version = Environment.OSVersion.Version;
            // Requires Major 10 with build 22000 or later, which the log below calls Windows 11;
            // earlier builds skip the configuration.
            if (version is { Major: 10, Build: >= 22000 })
            {
                var pkgName = Package.Current.Id.FamilyName;
                // Only manage self-update for the standalone (pelsara-app) package.
                if (!pkgName.Contains("PUBLISHER_ID_PLACEHOLDER"))
                {
                    Log.Logger.Debug("Not configuring self update, not in standalone package");
                    return;
                }
                // Existing App Installer settings are left alone. Defaults are written only when
                // none exist: check on each launch and again every 24 hours.
                if (Package.Current.GetAppInstallerInfo() == null)
                {
                    Log.Logger.Information("Appinstaller not configured, setting defaults");
                    var am = AppInstallerManager.GetDefault();
                    am.SetAutoUpdateSettings(pkgName, new AutoUpdateSettingsOptions
                    {
                        AppInstallerUri = new Uri("https://releases.examplevendor.example/pelsara/app/stable.appinstaller"),
                        OnLaunch = true,
                        HoursBetweenUpdateChecks = 24
                    });

                }

            }
            else
            {
                Log.Logger.Debug("App is not running on Windows 11. Skipping app installer configuration.");
            }
        }
        catch (Exception ex)
        {
            // Every failure is logged and swallowed, so activation continues without update
            // settings.
            Log.Logger.Error(ex, "Error in setting appinstaller");
        }
    }

}
