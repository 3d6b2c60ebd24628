namespace ModuleShared;

/// <summary>
/// Maps port field types to the protocol a <see cref="PortRequirement"/> contends for.
/// </summary>
public static class PortProtocolHelper
{
    /// <summary>
    /// Maps a <c>customFieldType</c> string to the protocol it implies.
    /// </summary>
    /// <remarks>
    /// Only "TCPPort" and "UDPPort" map to a single protocol. Anything else, null included,
    /// resolves to <see cref="PortProtocol.Both"/>.
    /// </remarks>
    public static PortProtocol FromFieldType(string customFieldType) => customFieldType switch
    {
        "TCPPort" => PortProtocol.TCP,
        "UDPPort" => PortProtocol.UDP,
        _ => PortProtocol.Both
    };
}
