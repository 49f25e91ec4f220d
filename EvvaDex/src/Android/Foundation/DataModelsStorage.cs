/*
 * Positional records group named playlists of location strings, and library plus queue items,
 * under top-level records that each carry an int Version.
 */
namespace EvvaDex.Android.Foundation;

public sealed record LocalPlaylist(string Name, string[] Locations);
public sealed record PlaylistFile(int Version, LocalPlaylist[] Playlists);

public sealed record SavedLibrary(int Version, LibraryItem[] Library, LibraryItem[] Queue);
