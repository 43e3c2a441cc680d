using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Pelsara.App.Services;
using Pelsara.IdentityModel.Clients;
using Microsoft.Extensions.Logging;

namespace Pelsara.App.ViewModels.Pages;

/// <summary>
/// Base for detail views that drill within their section. <see cref="InitialId"/>
/// is the first entry of a stack of ids; <see cref="Drill"/> pushes a
/// concrete id onto that stack and refreshes the page. <see cref="TryHandleBack"/>
/// pops until the initial entry is reached.
/// </summary>
public abstract class PelsaraDrillDetailViewModelBase(
    IMessenger messenger,
    ILogger log,
    IEnvironment environment,
    IPelsaraConfigurationReaderService configurationReader)
    : PelsaraDetailViewModelBase(messenger, log, environment, configurationReader)
{
    protected abstract string InitialId { get; }

    private readonly List<string> _stack = [];

    /// <summary>
    /// With an empty stack this falls back to InitialId, which may be null or empty.
    /// </summary>
    protected string CurrentId => _stack.Count > 0 ? _stack[^1] : InitialId;

    protected int StackDepth => _stack.Count;

    protected override void OnActivated()
    {
        base.OnActivated();
        // Seeds the stack only when entering fresh; an empty InitialId leaves it empty, so back
        // handling falls through to the base.
        if (_stack.Count == 0 && !string.IsNullOrEmpty(InitialId))
            _stack.Add(InitialId);
    }

    /// <summary>
    /// Clear the drill stack on leaving, so the next entry starts fresh.
    /// </summary>
    protected override void OnDeactivated()
    {
        // Cleared before the base runs, so a later re-entry reseeds from InitialId.
        _stack.Clear();
        base.OnDeactivated();
    }

    /// <summary>
    /// Push <paramref name="id"/> as the drilled detail, if not already the
    /// current one (no push when already drilled or the id is empty).
    /// </summary>
    protected void Drill(string? id)
    {
        if (string.IsNullOrEmpty(id))
            return;
        // Only the top entry is checked, so an id deeper in the stack can still be pushed again.
        if (_stack.Count > 0 && _stack[^1] == id)
            return;

        _stack.Add(id);
        Messenger.Send(new PageStateChanged());
    }

    public override bool TryHandleBack()
    {
        // The initial entry is never popped; with one entry or none, back is left to the base
        // navigation.
        if (_stack.Count <= 1)
            return false;
        _stack.RemoveAt(_stack.Count - 1);
        Messenger.Send(new PageStateChanged());
        return true;
    }

    /// <summary>
    /// Step out of a drilled detail (one back step); leave to the list when
    /// there is nothing to step out of.
    /// </summary>
    protected void StepOutOrLeave()
    {
        if (!TryHandleBack())
            LeaveToList();
    }

    /// <summary>
    /// Pop drilled ids while <paramref name="exists"/> reports the displayed
    /// item is gone, then refresh the page, or leave to the list once nothing
    /// valid remains.
    /// </summary>
    protected void DropVanished(Func<string, bool> exists)
    {
        if (Leaving)
            return;
        // Pops the top entry while it is gone. Once the stack is empty CurrentId becomes
        // InitialId, which is checked again below. Example: stack [a,b,c] with only a existing
        // ends at [a].
        while (CurrentId != null && !exists(CurrentId) && _stack.Count > 0)
            _stack.RemoveAt(_stack.Count - 1);

        // An empty stack whose InitialId is also gone ends here and leaves to the list.
        if (CurrentId != null && exists(CurrentId))
            Messenger.Send(new PageStateChanged());
        else
            LeaveToList();
    }
}
