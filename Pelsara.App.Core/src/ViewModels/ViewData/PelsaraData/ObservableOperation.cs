/*
 * Wraps a ComputeOperation for binding. Replacing Value raises change notices for both Value and
 * FormattedTime, while UpdateFormattedTime re-raises only FormattedTime, so the text can age
 * without a new value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Pelsara.App.Models;

namespace Pelsara.App.ViewModels.ViewData.PelsaraData;

/// <summary>
/// One operation row of the operations panel; FormattedTime is the time since the operation was
/// created, refreshed by UpdateFormattedTime.
/// </summary>
public partial class ObservableOperation : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormattedTime))]
    private ComputeOperation _value;

    public ObservableOperation(ComputeOperation operation)
    {
        _value = operation;
    }

    public string Id => Value.Id;

    public string CredentialsId => Value.CredentialsId;

    public string FormattedTime
    {
        get
        {
            // Measured from EndedAt when it is set, otherwise from CreatedAt, and truncated. For
            // example, 90 minutes gives "1 h ago" and 59 seconds gives "just now"; a time in the
            // future also gives "just now".
            var elapsed = DateTimeOffset.Now - (Value.EndedAt ?? Value.CreatedAt);
            return elapsed.TotalMinutes < 1 ? "just now"
                : elapsed.TotalHours < 1 ? $"{(int)elapsed.TotalMinutes} min ago"
                : elapsed.TotalDays < 1 ? $"{(int)elapsed.TotalHours} h ago"
                : $"{(int)elapsed.TotalDays} d ago";
        }
    }

    public void UpdateFormattedTime() => OnPropertyChanged(nameof(FormattedTime));

    public void Update(ObservableOperation other)
    {
        Value = other.Value;
    }
}
