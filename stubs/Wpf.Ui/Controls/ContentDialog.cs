// Replaces the WPF-UI package (Wpf.Ui): a stand-in written for this repo.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls;

public enum ContentDialogResult
{
    None,
    Primary,
    Secondary,
}

public class ContentDialogClosingEventArgs : RoutedEventArgs
{
    public ContentDialogResult Result { get; init; }
    public bool Cancel { get; set; }
}

// Shows itself inside the given host presenter until a button closes it.
public class ContentDialog : ContentControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(object), typeof(ContentDialog), new PropertyMetadata(null));

    public static readonly DependencyProperty PrimaryButtonTextProperty = DependencyProperty.Register(
        nameof(PrimaryButtonText), typeof(string), typeof(ContentDialog), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty CloseButtonTextProperty = DependencyProperty.Register(
        nameof(CloseButtonText), typeof(string), typeof(ContentDialog), new PropertyMetadata("Close"));

    private readonly ContentPresenter? _dialogHost;
    private TaskCompletionSource<ContentDialogResult>? _result;

    static ContentDialog()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ContentDialog),
            new FrameworkPropertyMetadata(typeof(ContentDialog)));
    }

    public ContentDialog(ContentPresenter? dialogHost)
    {
        _dialogHost = dialogHost;
    }

    public object? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string PrimaryButtonText
    {
        get => (string)GetValue(PrimaryButtonTextProperty);
        set => SetValue(PrimaryButtonTextProperty, value);
    }

    public string CloseButtonText
    {
        get => (string)GetValue(CloseButtonTextProperty);
        set => SetValue(CloseButtonTextProperty, value);
    }

    public event TypedEventHandler<ContentDialog, ContentDialogClosingEventArgs>? Closing;

    public async Task<ContentDialogResult> ShowAsync(CancellationToken cancellationToken = default)
    {
        if (_dialogHost == null)
            throw new InvalidOperationException("The dialog has no host to show in.");

        _result = new TaskCompletionSource<ContentDialogResult>();
        await using var registration = cancellationToken.Register(() =>
            Dispatcher.Invoke(() => Finish(ContentDialogResult.None)));

        _dialogHost.Content = this;
        try
        {
            return await _result.Task;
        }
        finally
        {
            if (ReferenceEquals(_dialogHost.Content, this))
                _dialogHost.Content = null;
        }
    }

    /// <summary>
    /// Only the primary and close buttons are wired here, so ShowAsync never returns Secondary.
    /// WPF-UI's ContentDialog also has a secondary button that yields that result.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_PrimaryButton") is ButtonBase primary)
            primary.Click += (_, _) => TryClose(ContentDialogResult.Primary);
        if (GetTemplateChild("PART_CloseButton") is ButtonBase close)
            close.Click += (_, _) => TryClose(ContentDialogResult.None);
    }

    private void TryClose(ContentDialogResult result)
    {
        var args = new ContentDialogClosingEventArgs { Result = result };
        Closing?.Invoke(this, args);
        if (!args.Cancel)
            Finish(result);
    }

    private void Finish(ContentDialogResult result) => _result?.TrySetResult(result);
}
