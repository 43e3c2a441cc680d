/*
 * Record with no members, so every instance compares equal to every other.
 */
namespace Pelsara.App.Messages;

public record NavigateBackMessage;
