using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    internal const string AssemblyConfiguration = @"Release";
    internal const string AssemblyFileVersion = @"1.0.3.31308";
    internal const string AssemblyInformationalVersion = @"1.0.3+7a4c9554d1";
    internal const string AssemblyName = @"Resto.Front.Api.FoodCardPlugin";
    internal const string AssemblyTitle = @"Resto.Front.Api.FoodCardPlugin";
    internal const string AssemblyVersion = @"1.0.0.0";
    internal const string GitCommitId = @"7a4c9554d1cd0aede7433d675f2f63dca4eeaa36";
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;
    internal const string RootNamespace = @"Resto.Front.Api.FoodCardPlugin";
    internal static readonly System.DateTime GitCommitAuthorDate = new System.DateTime(639065624600000000L, System.DateTimeKind.Utc);
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(639065624600000000L, System.DateTimeKind.Utc);
}
