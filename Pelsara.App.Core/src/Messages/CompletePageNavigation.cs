/*
 * Record holding one Page string; instances with equal strings compare equal.
 */
namespace Pelsara.App.Messages;

public record CompletePageNavigation(string Page);
