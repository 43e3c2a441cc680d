/*
 * Record holding one ClientId string; instances with equal ids compare equal.
 */
namespace Pelsara.App.Messages;

public record CompletedOperationsChanged(string ClientId);
