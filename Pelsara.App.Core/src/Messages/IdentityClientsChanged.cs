/*
 * Record carrying a single Loading flag; two instances with the same flag compare equal.
 */
namespace Pelsara.App.Messages;

public record IdentityClientsChanged(bool Loading);
