/*
 * Defines the two service regions and the three playback repeat modes.
 */
namespace DralaDor.Core.Models;

public enum Region
{
    China,
    Overseas,
}

public enum RepeatMode
{
    Off,
    All,
    One,
}
