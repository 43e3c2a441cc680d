// Replaces the Dbosoft.Functional package (a stand-in written for this repo).
namespace Dbosoft.Functional.Validations;

public record ValidationIssue(string Member, string Message);
