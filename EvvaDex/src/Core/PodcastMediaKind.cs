/*
 * Two kinds of podcast media: audio or video.
 */
namespace EvvaDex.Core;

public enum PodcastMediaKind
{
    Audio,
    Video
}
