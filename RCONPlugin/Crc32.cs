namespace RCONPlugin;

/// <summary>
/// The CRC-32 that BattlEye packets carry.
/// </summary>
internal static class Crc32
{
    public static uint Compute(byte[] buffer, int offset, int count) => System.IO.Hashing.Crc32.HashToUInt32(buffer.AsSpan(offset, count));
}
