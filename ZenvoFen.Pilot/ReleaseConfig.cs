/// <summary>
/// Holds the release version as a compile-time string constant.
/// </summary>
static class ReleaseConfig
{
    public const string MomentumVersion = "1.3.35";
}
