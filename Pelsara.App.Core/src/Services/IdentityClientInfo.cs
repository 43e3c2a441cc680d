namespace Pelsara.App.Services;

/// <summary>
/// Summary of an identity client as returned by the Identity API.
/// Used for the client listing view.
/// </summary>
public class IdentityClientInfo
{
    /// <summary>
    /// Both properties are `required`, so any initializer must set Id and Name together.
    /// </summary>
    public required string Id { get; set; }
    public required string Name { get; set; }
}
