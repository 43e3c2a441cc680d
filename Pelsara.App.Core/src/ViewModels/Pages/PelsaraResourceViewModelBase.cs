/*
 * Base view model for pages that list one kind of resource for the selected client. On activation
 * it hooks collection and property change events, then RefreshAll copies the configured clients
 * and current client on the UI dispatcher, refreshes the client list and lets the subclass load
 * resources. Changing CurrentClient saves its scope key to settings and recomputes
 * PendingOperations, which PendingOperationsChanged messages for the current credentials scope
 * also refresh. Changes to clients, resources, resource properties and any property of this view
 * model send PageStateChanged. OnActivated and OnDeactivated add and remove the same event
 * handlers, so they must stay paired.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.App.ViewModels.Pages.Catlets;
using Pelsara.App.ViewModels.ViewData.PelsaraData;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;
using Dbosoft.MVVM;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Models;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.Generic;

namespace Pelsara.App.ViewModels.Pages;

public abstract partial class PelsaraResourceViewModelBase<TObservableResource> : PelsaraClientViewModelBase,
    IRecipient<PendingOperationsChanged>  , IRecipient<CurrentPelsaraClientChanged>
    where TObservableResource: ObservableObject, IEquatable<TObservableResource>, IUpdateable<TObservableResource>
{
    /// <summary>
    /// Supplies pending operations, looked up by connection scope key.
    /// </summary>
    protected readonly IOperationMonitorService OperationMonitorService;
    /// <summary>
    /// Holds the saved PelsaraClientId, written only when the current client changes.
    /// </summary>
    protected readonly ISettings Settings;

    [ObservableProperty]
    private ClientWithConfiguration? _currentClient;

    /// <summary>
    /// Starts as an empty array so it is never null, and is replaced whole rather than changed in
    /// place.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyCollection<ComputeOperation> _pendingOperations;



    [ObservableProperty]
    private bool _isLoadingResources;

    /// <summary>
    /// Subclasses fill ResourceCollection here; it runs last in RefreshAll, inside its try, so a
    /// failure is only logged.
    /// </summary>
    protected abstract Task LoadResourcesAsync();


    protected PelsaraResourceViewModelBase(
        IMessenger messenger,
        ILogger logger,
        IEnvironment environment,
        IPelsaraConfigurationReaderService configurationReaderService,
        IOperationMonitorService operationMonitorService,
        ISettings settings)
        : base(messenger, logger, environment, configurationReaderService)
    {
        OperationMonitorService = operationMonitorService;
        Settings = settings;
        Clients = new ObservableCollection<ClientWithConfiguration>();

        _pendingOperations = Array.Empty<ComputeOperation>();
        ResourceCollection = new ObservableCollection<TObservableResource>();
    }

    public ObservableCollection<ClientWithConfiguration> Clients { get; }

    protected  ObservableCollection<TObservableResource> ResourceCollection { get; }

    /// <summary>
    /// Adds this class's properties to the view state properties reported by the base.
    /// </summary>
    protected override string[] GetViewStateProperties()
    {
        return [..base.GetViewStateProperties(),
            nameof(IsLoadingResources), nameof(Clients), nameof(CurrentClient),
            nameof(PendingOperations), nameof(ResourceCollection)];
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        
        // Handlers are attached before RefreshAll starts, so items added while loading get their
        // PropertyChanged hooked through ResourcesCollectionChanged.
        Clients.CollectionChanged += ClientsCollectionChanged;
        ResourceCollection.CollectionChanged += ResourcesCollectionChanged;
        // Covers items already in ResourceCollection from an earlier activation, which raise no
        // add event.
        RegisterResourcePropertyChanges();
        _ = RefreshAll();
    }

    protected override void OnDeactivated()
    {
        Clients.CollectionChanged -= ClientsCollectionChanged;
        ResourceCollection.CollectionChanged -= ResourcesCollectionChanged;
        // Detaches existing items so a deactivated page no longer sends PageStateChanged when they
        // change.
        UnregisterResourcePropertyChanges();
        base.OnDeactivated();
    }

    public async Task RefreshAll()
    {
        IsLoadingResources = true;
        try
        {
            // Runs synchronously on the UI thread because Clients and CurrentClient are bound to
            // the view; setting CurrentClient here also runs the OnPropertyChanged path below.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Clients.ReplaceWith(ConfigurationReader.Clients);
                CurrentClient = ConfigurationReader.CurrentClient;
            });

            
            // Exceptions from either await are logged at debug level and swallowed; the finally
            // always clears IsLoadingResources.
            await ConfigurationReader.RefreshClients(CancellationToken);
            await LoadResourcesAsync();
        }
        catch (Exception e)
        {
            Logger.LogDebug(e,
                "Refresh all in {ViewModelName} failed", GetType().Name);
        }
        finally
        {
            IsLoadingResources = false;
        }
    }


    /// <summary>
    /// Keeps PropertyChanged subscriptions in step with items added to or removed from
    /// ResourceCollection.
    /// </summary>
    private void ResourcesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
            foreach (TObservableResource resource in e.NewItems)
            {
                if(resource is INotifyPropertyChanged newItem)
                    newItem.PropertyChanged += OnResourcePropertyChanged;
            }

        if (e.OldItems != null)
            foreach (TObservableResource resource in e.OldItems)
            {
                if (resource is INotifyPropertyChanged oldItem)
                    oldItem.PropertyChanged -= OnResourcePropertyChanged;
            }

        // Mark page state as modified when resource collection changes
        Messenger.Send(new PageStateChanged());
    }

    private void ClientsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Messenger.Send(new PageStateChanged());
    }

    private void OnResourcePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Mark page state as modified when a resource property changes
        Messenger.Send(new PageStateChanged());
    }

    protected void RegisterResourcePropertyChanges()
    {
        foreach (var resource in ResourceCollection)
        {
            if (resource is INotifyPropertyChanged newResource)
                newResource.PropertyChanged += OnResourcePropertyChanged;
        }
    }

    protected void UnregisterResourcePropertyChanges()
    {
        foreach (var resource in ResourceCollection)
        {
            if (resource is INotifyPropertyChanged oldResource)
                oldResource.PropertyChanged -= OnResourcePropertyChanged;
        }
    }
    
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CurrentClient))
        {
            // Builds the key as configuration, a semicolon, then id, so configuration "a" and id
            // "b" give "a;b"; no client gives an empty string.
            var newClientId = CurrentClient is not null
                ? CurrentClient.Configuration + ";" + CurrentClient.Id
                : "";

            // Saves only when the key differs, so setting the same client again does not write
            // settings.
            if (Settings.PelsaraClientId != newClientId)
            {
                Settings.PelsaraClientId = newClientId;
                Settings.Save();
            }

            var credentials = ConfigurationReader.GetCurrentCredentials();

            // Pending operations are only looked up when there are both credentials and a current
            // client; otherwise the list becomes empty.
            PendingOperations = credentials is not null 
                ? CurrentClient is not null ? FilterPendingOperations(OperationMonitorService.GetPendingOperations(ConnectionScope.Key(credentials)).ToArray()) : []
                : [];
        }

        // Setting PendingOperations above re-enters this method for that property, so two
        // PageStateChanged messages can be sent.
        base.OnPropertyChanged(e);
        Messenger.Send(new PageStateChanged());
    }



    public override void HandleCommand(string command, string? data)
    {
        switch (command)
        {
            case "refresh":
                _ = RefreshAll();
                break;
            case "set_current_client":
                // Data that ConnectionScope.TryParse accepts is matched on configuration and id;
                // any other data is matched on id alone; no match sets CurrentClient to null.
                CurrentClient =
                    data != null && ConnectionScope.TryParse(data, out var parsedConfiguration, out var parsedClientId)
                        ? Clients.FirstOrDefault(x =>
                            x.Configuration == parsedConfiguration && x.Id == parsedClientId)
                        : Clients.FirstOrDefault(x => x.Id == data);
                break;

            // PageName goes into the payload so the elevated app can reopen this page.
            case "restart_as_admin":

                // signal the application to restart elevated
                Messenger.Send(new ApplicationMessage()
                {
                    Type = ApplicationMessageType.Elevate,
                    Payload = new StartupAppState
                    {
                        Path = PageName
                    }
                });
                break;
            default:
                base.HandleCommand(command, data);
                break;
        }
    }

    /// <summary>
    /// Lets subclasses narrow the operations shown; the default returns them all unchanged.
    /// </summary>
    protected virtual ComputeOperation[] FilterPendingOperations(ComputeOperation[] operations)
    {
        return operations;
    }

    public void Receive(PendingOperationsChanged message)
    {
        // Without credentials the scope is null, so only a message whose ClientId is null gets
        // past the check below.
        var currentScope = ConfigurationReader.GetCurrentCredentials() is { } c
            ? ConnectionScope.Key(c)
            : null;

        // Messages for any other scope are ignored.
        if (message.ClientId != currentScope)
            return;

        var operations = OperationMonitorService.GetPendingOperations(message.ClientId);
        PendingOperations = FilterPendingOperations(operations.ToArray());
    }

    /// <summary>
    /// Setting CurrentClient runs the OnPropertyChanged path, which saves settings and reloads
    /// pending operations.
    /// </summary>
    public virtual void Receive(CurrentPelsaraClientChanged message)
    {
        CurrentClient = message.NewClient;
    }

}
