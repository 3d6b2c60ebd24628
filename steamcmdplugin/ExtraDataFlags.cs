/*
 * Byte-sized bit flags, combinable with bitwise OR; None means no bits set.
 */
using System;

namespace steamcmdplugin
{
    /// <summary>
    /// Flags makes ToString list combined names, such as "HasGameID, HasTags" for 0x21.
    /// </summary>
    [Flags]
    public enum ExtraDataFlags : byte
    {
        None = 0,
        HasGameID = 0x01,
        ServerSteamIDAvailable = 0x10,
        HasTags = 0x20,
        SourceTV = 0x40,
        PortNumberAvailable = 0x80
    }
}
