/*
 * Playlist record holding an id, a name and a count.
 */
namespace DralaDor.Core;

public sealed record Playlist(long Id, string Name, int Count);
