using System;

/// <summary>
/// Build metadata constants produced by Nerdbank.GitVersioning during each build, so hand edits
/// here are overwritten by the next build. Code can read the version, commit and release flags
/// directly from these constants instead of reading assembly attributes at runtime. Change
/// versioning through the build setup, not here.
/// </summary>
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
[global::System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.4.220.64166")]
internal static class ThisAssembly
{
    /// <summary>
    /// The value of the MSBuild 'Configuration' property for this build.
    /// </summary>
    internal const string AssemblyConfiguration = "Debug";

    /// <summary>
    /// The value of the MSBuild 'Version' property for this build.
    /// </summary>
    internal const string AssemblyFileVersion = "1.1.15.61779";

    /// <summary>
    /// The value of the MSBuild 'InformationalVersion' property for this build.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.1.15+53f162e180";

    /// <summary>
    /// The value of the MSBuild 'AssemblyName' property for this build.
    /// </summary>
    internal const string AssemblyName = "TelriRo";

    /// <summary>
    /// The value of the MSBuild 'AssemblyTitle' property for this build.
    /// </summary>
    internal const string AssemblyTitle = "TelriRo";

    /// <summary>
    /// The value of the MSBuild 'Version' property for this build.
    /// </summary>
    internal const string AssemblyVersion = "1.1.15.61779";

    /// <summary>
    /// The SHA-1 commit ID of the most recent commit to touch the project directory.
    /// </summary>
    internal const string GitCommitId = "53f162e180883acde814b26ceb7cce7f2ef9bf8f";

    /// <summary>
    /// The date of the most recent commit to touch the project directory.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(637692813030000000, global::System.DateTimeKind.Utc);

    /// <summary>
    /// Indicates whether this build is a prerelease.
    /// </summary>
    internal const bool IsPrerelease = false;

    /// <summary>
    /// Indicates whether this build is a public release.
    /// </summary>
    internal const bool IsPublicRelease = true;

    /// <summary>
    /// The value assigned to the RootNamespace MSBuild property of this project. If RootNamespace was not defined, this defaults to the AssemblyName.
    /// </summary>
    internal const string RootNamespace = "Ixdalin.CertificateTool.Wpf";
}
