namespace Pelsara.App.Services;

/// <summary>
/// Summary of an pelsara project as returned by the Compute API.
/// Used for the project picker list view.
/// </summary>
public class ProjectInfo
{
    /// <summary>
    /// `required` makes object initializers set Id and Name, so neither is ever left unset at
    /// construction.
    /// </summary>
    public required string Id { get; set; }
    public required string Name { get; set; }
}
