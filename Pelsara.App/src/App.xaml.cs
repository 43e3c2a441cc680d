/*
 * Runs the WPF application around a generic host: Init builds the host, OnStartup resolves the
 * SimpleInjector container from it, and the window is then opened or kept hidden depending on
 * background mode. A messenger handler turns ApplicationMessage requests into shutdown, window
 * display or an elevated relaunch. In the relaunch, startup state is saved to settings so the new
 * process can pick it up. Init must run before OnStartup, and OnExit stops and disposes the host.
 * BackgroundWindow is a plain window that serves as the main window when the app runs in the
 * background.
 */
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Framework;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Toolkit.Uwp.Notifications;
using Serilog;
using SimpleInjector;
using SimpleInjector.Lifestyles;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;

namespace Pelsara.App
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Assigned in OnStartup to the SimpleInjector container taken from the host, so it stays
        /// null until startup has run.
        /// </summary>
        public new IServiceProvider Services { get; private set; }
        /// <summary>
        /// Set by Init, which has to be called before the WPF startup sequence.
        /// </summary>
        public static App Instance { get; private set; }

        private IHost? _host;
        public void Init(IBootstrapper bootstrapper, String[] args)
        {
            // The host is only built here; it is started later in OnStartup.
            _host = bootstrapper.Bootstrap(false, args);

            Instance = this;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                // Without Init, startup stops here and the exception is logged as fatal below.
                if (_host == null)
                    throw new NullReferenceException("Startup error. Host should not be null");

                // WPF formats bound values with en-US by default; this makes every element use the
                // current culture instead.
                FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                    new FrameworkPropertyMetadata(
                        XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));

                var container = _host.Services.GetRequiredService<Container>();
                Services = container;

                var messenger = container.GetRequiredService<IMessenger>();

                // The dispatcher is captured on the startup thread so that handlers running on
                // other threads can get back to the UI thread.
                var dispatcher = Dispatcher.CurrentDispatcher;

                // The handler is registered before any message is sent below, so the first
                // ShowWindow request is not missed.
                messenger.Register<ApplicationMessage>(this, (r, m) =>
                {
                    switch (m.Type)
                    {
                        case ApplicationMessageType.Exit:
                        case ApplicationMessageType.AppShutDown:
                        // The WebView2 installer has finished: close, so the next start finds the runtime.
                        case ApplicationMessageType.WebView2Installed:
                            // shutdown the application, if there is a request
                            dispatcher.BeginInvoke(new Action(() =>
                            {
                                Shutdown();
                            }));
                            return;
                        case ApplicationMessageType.ShowWindow:
                            // show the main window, if there is a request
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // MainWindow and its dependencies resolve inside a thread scope;
                                // the window is created once and reused on later show requests.
                                // The background instance's BackgroundWindow is never shown.
                                using (ThreadScopedLifestyle.BeginScope(container))
                                {
                                    if (MainWindow == null)
                                        MainWindow = Services.GetRequiredService<MainWindow>();

                                    var mainWindow = MainWindow as MainWindow;
                                    mainWindow?.Show();
                                }
                            }));
                            return;

                        case ApplicationMessageType.Elevate:
                        case ApplicationMessageType.Restart:
                            // restart the application with elevated privileges
                            var state = m.Payload as StartupAppState ?? new StartupAppState();

                            // The state travels as Base64 of its UTF-8 JSON so it can be stored as
                            // one settings string for the relaunched process.
                            var serializedState = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(state));

                            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"{Process.GetCurrentProcess().ProcessName}.exe");


                            var settings = AppSettingsProvider.Instance;
                            settings.AppState = serializedState;
                            settings.Save();

                            // all arguments should stay the same
                            var arguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => $"\"{a}\""));

                            try
                            {
                                using var process = Process.Start(new ProcessStartInfo
                                {
                                    FileName = exe,
                                    Arguments = arguments,
                                    UseShellExecute = true,
                                    Verb = "runas"
                                });
                                // Polls every 100 ms until the new process has either exited or is
                                // responding.
                                while (process?.HasExited != true &&
                                       !(process?.Responding ?? false))
                                    Thread.Sleep(100);

                                // If the relaunched process is still running, it has taken over
                                // and this instance shuts down. If it has already exited, for
                                // example because elevation was declined, the saved state is
                                // cleared and this instance keeps running.
                                if (process?.HasExited != true)
                                    Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        Shutdown();
                                    }));
                                else
                                {
                                    settings.AppState = "";
                                    settings.Save();
                                }

                            }
                            catch (Exception ex)
                            {
                                Log.Logger.Error(ex, "Error during elevation");
                                // If the launch fails, the saved state is cleared as well, so a
                                // later start does not pick up stale state.
                                settings.AppState = "";
                                settings.Save();

                            }


                            return;
                        case ApplicationMessageType.Deactivated:
                        case ApplicationMessageType.Activated:
                        default:
                            return;
                    }
                });




                // The host's services start in the background, so the UI thread is not blocked
                // while they start.
                Task.Run(() => _host.StartAsync());

                var stateService = container.GetInstance<ApplicationStateService>();
                var background = stateService.BackgroundMode;

                // The ShowWindow request is posted through BeginInvoke, so the window appears only
                // after OnStartup returns. In background mode, a BackgroundWindow is set as
                // MainWindow and never shown.
                if(!background)
                    messenger.Send(new ApplicationMessage{ Type = ApplicationMessageType.ShowWindow });
                else
                    MainWindow = new BackgroundWindow();

                // Toast activation is only handled when a window can be shown.
                if (!background) { 
                    ToastNotificationManagerCompat.OnActivated += (toastArgs) =>
                {
                    Log.Logger.Debug("Toast activated: {@args}", toastArgs.Argument);
                    var arg = ToastArguments.Parse(toastArgs.Argument);

                    if (arg.Contains("PelsaraUpdate"))
                    {
                        // Invoke runs on the captured UI dispatcher and blocks until it finishes,
                        // because toast activation may arrive on another thread.
                        dispatcher.Invoke(() =>
                        {
                            container.GetInstance<ApplicationStateService>().PelsaraUpdateActivation = true;
                            WeakReferenceMessenger.Default.Send(new GotoPathMessage(new []{"apps"}));
                            if (MainWindow != null)
                            {
                                // Making the window Topmost for a moment brings it to the front. A
                                // minimized window is restored as maximized, not to its previous
                                // size.
                                MainWindow.Topmost = true;
                                if (MainWindow.WindowState == WindowState.Minimized)
                                    MainWindow.WindowState = WindowState.Maximized;
                                MainWindow.Show();
                                MainWindow.Topmost = false;

                            }

                        });
                    };

                    // Both argument checks run on every activation, so a toast carrying both
                    // arguments triggers both actions.
                    if (arg.Contains("PelsaraAppUpdate"))
                    {
                        // Handle downloading updated app
                        var ps = new ProcessStartInfo("https://www.product-site.example/downloads")
                        {
                            UseShellExecute = true
                        };
                        Process.Start(ps);
                    };

                };
                }

                // When startup fails, the exception is logged and the base startup is skipped.
                base.OnStartup(e);
            }
            catch (Exception ex)
            {
                Log.Logger.Fatal(ex, "Error during startup");
            }
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            // Broadcast for other recipients; App's own handler treats the Activated and
            // Deactivated types as no-ops.
            WeakReferenceMessenger.Default.Send(new ApplicationMessage { Type = ApplicationMessageType.Deactivated });
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            WeakReferenceMessenger.Default.Send(new ApplicationMessage { Type = ApplicationMessageType.Activated });
        }

        /// <summary>
        /// Because the method is async void, base.OnExit runs only after the host has stopped or
        /// the 5-second stop timeout has passed. Any exception is caught here, since it could not
        /// be awaited by a caller.
        /// </summary>
        protected override async void OnExit(ExitEventArgs e)
        {
            try
            {
                // The host is disposed even when StopAsync throws; a null host gives an empty
                // using block.
                using (_host)
                {
                    if (_host != null)
                        await _host.StopAsync(TimeSpan.FromSeconds(5));
                }

                base.OnExit(e);
            } 
            catch(Exception ex)
            {
                Log.Logger.Error(ex, "Error during shutdown");
            }

        }
    }
}
