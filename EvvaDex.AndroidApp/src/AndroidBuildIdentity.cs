/*
 * Holds the fixed strings for the app title, build badge, licence introduction text and podcast
 * authority.
 */
namespace EvvaDex.AndroidApp;

internal static class AndroidBuildIdentity 
{
    public const string Title = "EvvaDex";
    public const string Badge = "ANDROID • RC7";
    public const string LicenceIntroduction = "Your media. Your way.\nRelease candidate — local device testing only.";
    public const string PodcastAuthority = "uk.co.evvadex.android.podcasts";
}
