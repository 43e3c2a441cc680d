/*
 * Holds the main window's state: a title carrying the product version, the current content view,
 * and the operations and account child view models. Activating it builds the title, hands the
 * content view getter to the accessor and activates both children; deactivating it turns both
 * children off again.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Dbosoft.MVVM;
using Pelsara.App.ViewModels.Account;
using Pelsara.App.ViewModels.Operations;

namespace Pelsara.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private readonly IViewModelAccessor<IContentView> _contentViewAccessor;
    private IContentView _contentView;

    /// <summary>
    /// The source generator turns this field into a Title property that raises change notification.
    /// </summary>
    [ObservableProperty] 
    private string _title;
    public MainViewModel(
        IMessenger messenger,
        IViewModelAccessor<IContentView> contentViewAccessor,
        OperationsViewModel operationsViewModel,
        AccountIndicatorViewModel accountViewModel)
        : base(messenger)
    {
        _contentViewAccessor = contentViewAccessor;
        Operations = operationsViewModel;
        Account = accountViewModel;
        // Placeholder title until OnActivated appends the version.
        Title = "pelsara App";
    }

    public IContentView ContentView
    {
        get => _contentView;
        set => SetProperty(ref _contentView, value);
    }

  
    public OperationsViewModel Operations { get; }

    public AccountIndicatorViewModel Account { get; }
    protected override void OnActivated()
    {
        // Reads the version of pelsara-app.exe beside the app; GetVersionInfo throws if that file
        // is absent.
        var version = FileVersionInfo
                          .GetVersionInfo(Path.Combine(AppContext.BaseDirectory, "pelsara-app.exe"))
                          .ProductVersion ?? "";

        // Drops build metadata after '+', so "1.2.3+abc" shows as "1.2.3". A version without '+'
        // is kept whole; a missing ProductVersion leaves "", giving the title "pelsara App ".
        if (version.Contains('+'))
        {
            var parts = version.Split("+");
            if(parts.Length > 1)
                version = parts[0];
        }

        Title = $"pelsara App {version}";

        // Passes a delegate, so the accessor reads whatever ContentView holds when it calls it,
        // not the value at this moment.
        _contentViewAccessor.AttachCurrent(() => ContentView);

        Operations.IsActive = true;
        Account.IsActive = true;
        base.OnActivated();
    }

    protected override void OnDeactivated()
    {
        // Mirrors OnActivated, so the children stay active only while this view model is.
        Operations.IsActive = false;
        Account.IsActive = false;
        base.OnDeactivated();
    }
}
