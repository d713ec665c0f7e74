/// <summary>
/// Compile-time constants giving the build channel name and the server origin address.
/// </summary>
internal static class BelvonexBuild
{
    internal const string Channel = "dev";
    internal const string Origin = "https://portal.example";
}
