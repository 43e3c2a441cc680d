using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Pelsara.App.ViewModels.Pages;

/// <summary>
/// Per-spec content shown as the deploy-dialog body: the variable inputs plus source/architecture
/// info. It also carries the optional target environment field and the redeploy note (redeploying
/// over an already-deployed environment).
/// </summary>
public partial class SpecDeployContent : ObservableObject
{
    public required string SpecificationName { get; init; }
    public required string Architecture { get; init; }

    /// <summary>Whether the target environment field is shown.</summary>
    public bool ShowEnvironment { get; init; } = true;

    /// <summary>Known environments offered to pick from.</summary>
    public IReadOnlyList<string> KnownEnvironments { get; init; } = [];

    /// <summary>Editable target environment.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRedeploy))]
    [NotifyPropertyChangedFor(nameof(Intro))]
    [NotifyPropertyChangedFor(nameof(HasIntro))]
    private string _environment = "default";

    /// <summary>The environment the deploy targets; defaults to "default" when left blank.</summary>
    public string EffectiveEnvironment =>
        string.IsNullOrWhiteSpace(Environment) ? "default" : Environment.Trim().ToLowerInvariant();

    /// <summary>Environments this spec is already deployed in.</summary>
    public required IReadOnlyCollection<string> DeployedEnvironments { get; init; }

    /// <summary>
    /// True when the chosen environment is already deployed for this spec,
    /// driving the redeploy note. Comparison is case-insensitive against the effective value.
    /// </summary>
    public bool IsRedeploy => DeployedEnvironments.Contains(EffectiveEnvironment,
        StringComparer.OrdinalIgnoreCase);

    /// <summary>The redeploy note shown above the variables, or null when this is not a redeploy.</summary>
    public string? Intro => IsRedeploy
        ? $"This specification is already deployed in the '{EffectiveEnvironment}' environment. " +
          "Redeploying destroys the existing catlet and recreates it from the latest version. The current catlet and its data will be removed."
        : null;

    /// <summary>
    /// Lets the view bind visibility without a null converter.
    /// </summary>
    public bool HasIntro => Intro is not null;

    /// <summary>
    /// Each input validates itself; this object only aggregates them.
    /// </summary>
    public required ObservableCollection<DeployVariableInput> Variables { get; init; }

    public bool HasVariables => Variables.Count > 0;

    /// <summary>True when every variable input is valid (no error surfaced).</summary>
    public bool IsValid => Variables.All(v => v.CheckValid());

    /// <summary>Surfaces validation errors on every variable input that is invalid.</summary>
    public void ValidateAndMarkError()
    {
        // Every input is visited with no early exit, so all errors appear at once.
        foreach (var v in Variables)
            v.Validate();
    }
}
