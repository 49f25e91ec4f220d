/*
 * Three media filters: everything, music only, or video only.
 */
namespace EvvaDex.Android.Foundation;

public enum MediaFilter { All, Music, Video }
