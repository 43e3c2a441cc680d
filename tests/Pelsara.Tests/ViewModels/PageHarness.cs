/*
 * Builds view models by reflection over AppHarness's services and records what those view models
 * send. The constructor assembles one flat list of service instances. CreateViewModel fills a view
 * model's widest constructor through Resolve, which supplies null loggers, the harness itself as
 * IViewModelFactory, or otherwise the first listed service of a matching type. Messenger
 * registrations route dialogs into Dialogs and six other message types into Sent. Tests read those
 * through OfType, answer dialogs with Answer, and poll with Until.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Pelsara.App;
using Pelsara.App.Extensions;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.Services.Account;
using Pelsara.App.ViewModels.Pages;
using Pelsara.Tests.AppCore;

namespace Pelsara.Tests.ViewModels;

/// <summary>
/// The view models over AppHarness's services, created the way Bootstrapper's container does
/// (constructor parameters resolved by type), plus what the shell and the dialog service see:
/// the messages the pages send and the dialogs they ask for.
/// </summary>
sealed class PageHarness : IViewModelFactory, IDisposable
{
    public readonly AppHarness H;
    public readonly StartupAppState Startup = new();
    /// <summary>
    /// The concurrent queues let handlers enqueue while a test is reading them, including messages
    /// sent from background tasks.
    /// </summary>
    public readonly ConcurrentQueue<object> Sent = new();
    public readonly ConcurrentQueue<ShowConfirmationDialogMessage> Dialogs = new();
    /// <summary>
    /// Get and Resolve both take the first match, so an instance listed earlier wins over any later
    /// one that also implements the requested type.
    /// </summary>
    private readonly List<object> _services;

    public PageHarness()
    {
        H = new AppHarness();
        ILogger log = NullLogger.Instance;
        // One version service instance is listed itself and is also shared by ConfigOptionsService
        // and CatletSpecificationReaderService.
        var versions = new ComputeApiVersionService(H.Reader, NullLogger<ComputeApiVersionService>.Instance, H.Env, H.Messenger);
        _services =
        [
            H.Messenger, H.Env, H.Reader, H.Monitor, H.Settings, H.Connections, H.SystemInfo, Startup,
            new UserInfo(null, false, false), new AppState(),
            new GeneReaderService(H.Reader, log, H.Env, H.Messenger),
            new GeneOperationService(H.Reader, H.Monitor, log, H.Env),
            new ProjectManagementService(log),
            new IdentityClientOperationService(H.Reader, log, H.Env),
            new TutorialService(NullLogger<TutorialService>.Instance),
            new AccountService(log, H.Messenger),
            new ProductInfoService(H.SystemInfo, log),
            new ModulesInfoService(null!, log),          // PowerShell host: never reached here
            new ProductInstallationService(null!, log),
            new IdentityClientReaderService(H.Reader, log, H.Env, H.Messenger),
            new CatletDeploymentService(H.Reader, H.Monitor, NullLogger<CatletDeploymentService>.Instance, H.Env),
            new SpecificationNavigationState(),
            versions, new ConfigOptionsService(versions, NullLogger<ConfigOptionsService>.Instance),
            new CatletSpecificationReaderService(H.Reader, versions, NullLogger<CatletSpecificationReaderService>.Instance, H.Env),
            new CatletSpecificationOperationService(H.Reader, H.Monitor, NullLogger<CatletSpecificationOperationService>.Instance, H.Env),
        ];
        // Only these message types are recorded, so OfType never sees any other message. The
        // handlers receive the harness as r instead of capturing it.
        H.Messenger.Register<PageHarness, ShowConfirmationDialogMessage>(this, (r, m) => r.Dialogs.Enqueue(m));
        H.Messenger.Register<PageHarness, GotoPathMessage>(this, (r, m) => r.Sent.Enqueue(m));
        H.Messenger.Register<PageHarness, NavigateBackMessage>(this, (r, m) => r.Sent.Enqueue(m));
        H.Messenger.Register<PageHarness, ApplicationError>(this, (r, m) => r.Sent.Enqueue(m));
        H.Messenger.Register<PageHarness, AccountChanged>(this, (r, m) => r.Sent.Enqueue(m));
        H.Messenger.Register<PageHarness, PageStateChanged>(this, (r, m) => r.Sent.Enqueue(m));
    }

    /// <summary>
    /// First throws InvalidOperationException when no listed service is a T.
    /// </summary>
    public T Get<T>() => _services.OfType<T>().First();

    public TVm CreateViewModel<TVm>() where TVm : class, IViewModel => (TVm)CreateViewModel(typeof(TVm));

    public IViewModel CreateViewModel(Type type)
    {
        // When a view model has several constructors, the one with the most parameters is used.
        var ctor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
        return (IViewModel)ctor.Invoke(ctor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
    }

    /// <summary>
    /// An ILogger&lt;T&gt; parameter gets a NullLogger&lt;T&gt; built by reflection. A type
    /// matching no listed service makes First throw.
    /// </summary>
    private object Resolve(Type t) =>
        t == typeof(ILogger) ? NullLogger.Instance
        : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ILogger<>)
            ? Activator.CreateInstance(typeof(NullLogger<>).MakeGenericType(t.GetGenericArguments()))!
        : t == typeof(IViewModelFactory) ? this
        : _services.First(t.IsInstanceOfType);

    /// <summary>A page as the shell shows it: activation registers its IRecipient handlers. (Activation
    /// itself refreshes resource pages through the WPF dispatcher, and RegisterAll reflects over
    /// the generated registrators of WPF types, so the handlers are registered one by one.)</summary>
    public T Page<T>() where T : PageViewModel
    {
        var page = CreateViewModel<T>();
        // Selects the Register<TMessage>(IMessenger, IRecipient<TMessage>) overload by its shape:
        // one generic argument, two parameters, and a second parameter named IRecipient`1.
        var register = typeof(IMessengerExtensions).GetMethods().Single(m => m.Name == "Register"
            && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 2
            && m.GetParameters()[1].ParameterType.Name == "IRecipient`1");
        // Every IRecipient<M> the page implements is registered for its own M on the harness
        // messenger.
        foreach (var recipient in typeof(T).GetInterfaces().Where(i => i.Name == "IRecipient`1"))
            register.MakeGenericMethod(recipient.GetGenericArguments()).Invoke(null, [H.Messenger, page]);
        return page;
    }

    public IEnumerable<T> OfType<T>() => Sent.OfType<T>();

    /// <summary>The user's answer to the last dialog, sent back as DialogService does.</summary>
    public ShowConfirmationDialogMessage Answer(bool confirm)
    {
        // Only the most recent dialog is answered, and earlier ones stay in Dialogs, which lets
        // tests count them.
        var dialog = Dialogs.Last();
        dialog.ResponseMessage.Confirmed = confirm;
        // The response goes out on the same messenger the requesting page listens on.
        H.Messenger.SendTyped(dialog.ResponseMessage);
        return dialog;
    }

    /// <summary>What the browser page reads (with the options of Pelsara.App's BrowserAppBridge).</summary>
    public static JsonNode View(IViewDataProvider page) => JsonSerializer.SerializeToNode(page.GetViewData(),
        new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!;

    public static async Task Until(Func<bool> condition)
    {
        // Up to 200 checks 50 ms apart, about 10 seconds in all. The final assertion re-evaluates
        // the condition, so a timeout fails the test.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    public void Dispose() => H.Dispose();

    /// <summary>
    /// Both flags are fixed at false, so pages always see no background task and no update
    /// activation.
    /// </summary>
    private sealed class AppState : IApplicationStateService
    {
        public bool BackgroundTaskRunning => false;
        public bool PelsaraUpdateActivation => false;
    }
}
