/// <summary>
/// Constants written at build time by the Nerdbank.GitVersioning build task, so hand edits here are
/// lost when the file is regenerated. The two commit dates are static readonly rather than const
/// because C# does not allow DateTime constants. The class is excluded from code coverage because
/// it holds only values and no logic.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
	/// <summary>The version recorded for AssemblyVersion.</summary>
	internal const string AssemblyVersion = "0.5.0.0";

	/// <summary>The version recorded for AssemblyInformationalVersion.</summary>
	internal const string AssemblyInformationalVersion = "0.5.2+1dd04bf5ba";

	/// <summary>The version recorded for AssemblyName.</summary>
	internal const string AssemblyName = "Pelsara.App.Dependencies";

	/// <summary>The version recorded for AssemblyFileVersion.</summary>
	internal const string AssemblyFileVersion = "0.5.2.7632";

	/// <summary>The version recorded for AssemblyConfiguration.</summary>
	internal const string AssemblyConfiguration = "Release";

	/// <summary>The version recorded for AssemblyTitle.</summary>
	internal const string AssemblyTitle = "Pelsara.App.Dependencies";

	/// <summary>The version recorded for RootNamespace.</summary>
	internal const string RootNamespace = "Pelsara.App.Dependencies";

	/// <summary>
	/// The Git commit ID of the most recent commit.
	/// </summary>
	internal const string GitCommitId = "1dd04bf5ba6babc7aa8e7f2b932412e10bd1259e";

	/// <summary>
	/// The date of the Git HEAD commit.
	/// </summary>
	internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(639275944770000000, global::System.DateTimeKind.Utc);

	/// <summary>
	/// The date the original Git commit was authored.
	/// </summary>
	internal static readonly global::System.DateTime GitCommitAuthorDate = new global::System.DateTime(639275944660000000, global::System.DateTimeKind.Utc);

	/// <summary>
	/// A value indicating whether this is a prerelease build.
	/// </summary>
	internal const bool IsPrerelease = false;

	/// <summary>
	/// A value indicating whether this is a public release.
	/// </summary>
	internal const bool IsPublicRelease = true;
}
