/*
 * Holds the game site address as a compile-time string constant.
 */
namespace QuareVik
{
    static class BuildConfig
    {
        public const string SiteUrl = "https://game-site.example";
    }
}
