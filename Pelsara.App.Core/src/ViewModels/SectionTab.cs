/*
 * Immutable tab record holding a title, a path and its selection flag.
 */
namespace Pelsara.App.ViewModels;

public sealed record SectionTab(string Title, string Path, bool IsSelected);
