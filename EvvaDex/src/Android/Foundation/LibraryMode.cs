/*
 * Six library modes: media, jukebox, karaoke, IPTV, radio and podcasts.
 */
namespace EvvaDex.Android.Foundation;

public enum LibraryMode { Media, Jukebox, Karaoke, Iptv, Radio, Podcasts }
