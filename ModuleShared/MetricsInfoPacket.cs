/*
 * Serialises a metrics report to JSON, wraps it in a signed binary frame, and parses such frames
 * back. Parse checks a five-byte magic, reads the length-prefixed HMAC-SHA256 signature and JSON,
 * and deserialises the report. When a key source is given, it looks up the key by the report's
 * instance ID and keeps the report only if the recomputed HMAC matches. Unframed packets can still
 * be read as plain JSON when legacy parsing is enabled and no key source is supplied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace ModuleShared;

public sealed class MetricsInfoPacket : IEquatable<MetricsInfoPacket>
{
    /// <summary>
    /// Null members and members at their default values are left out of the JSON, which keeps the
    /// frame short.
    /// </summary>
    private static readonly JsonSerializerSettings FormatterSettings = new JsonSerializerSettings
    {
        NullValueHandling = NullValueHandling.Ignore,
        DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate
    };

    /// <summary>
    /// Shared by every parse in the process; switching it off makes Parse drop any packet without
    /// the magic.
    /// </summary>
    public static bool AllowLegacyPacketParsing { get; set; } = true;

    public Guid InstanceID { get; set; }
    public IDictionary<string, MetricInfo> Metrics { get; set; }
    public SimpleTimespan Uptime { get; }
    public ApplicationState State { get; set; }

    /// <summary>
    /// The parameter names match the property names, which lets Json.NET build the packet through
    /// this constructor and so fill Uptime, which has no setter.
    /// </summary>
    public MetricsInfoPacket(Guid InstanceID, ApplicationState State, IDictionary<string, MetricInfo> Metrics,
        SimpleTimespan Uptime)
    {
        this.InstanceID = InstanceID;
        this.Metrics = Metrics;
        this.Uptime = Uptime;
        this.State = State;
    }

    public byte[] GetBytes(string HMACKey)
    {
        var json = Newtonsoft.Json.JsonConvert.SerializeObject(this, Formatting.None, FormatterSettings);

        // Convert the JSON string to bytes
        byte[] messageBytes = Encoding.UTF8.GetBytes(json);

        // Generate the HMAC signature for the message
        byte[] hmacSignature = GenerateHmac(messageBytes, HMACKey);

        // Create a memory stream to store the combined data (HMAC + message)
        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (BinaryWriter writer = new BinaryWriter(memoryStream))
            {
                writer.Write(Encoding.ASCII.GetBytes("AMP64")); //use this as a magic value to validate that this is indeed an AMP64 frame
                // Write the HMAC signature length and the HMAC signature
                writer.Write(hmacSignature.Length);
                writer.Write(hmacSignature);

                // Write the message length and the message
                writer.Write(messageBytes.Length);
                // The byte array for the magic is written raw, with no length prefix, and each int
                // is four little-endian bytes. A 100-byte JSON therefore gives a 5 + 4 + 32 + 4 +
                // 100 = 145-byte frame.
                writer.Write(messageBytes);

                writer.Flush();
                return memoryStream.ToArray();
            }
        }
    }

    public static byte[] GenerateHmac(byte[] messageBytes, string secretKey)
    {
        ASCIIEncoding encoding = new ASCIIEncoding();
        // The secret is encoded as ASCII, so sender and receiver must use the same key string for
        // their signatures to match.
        byte[] keyByte = encoding.GetBytes(secretKey);

        using (HMACSHA256 hmac = new HMACSHA256(keyByte))
        {
            byte[] computedHash = hmac.ComputeHash(messageBytes);
            return computedHash;
        }
    }

    public static bool ValidateHmac(byte[] receivedMessage, byte[] receivedHmacSignature, string secretKey)
    {
        // Generate the HMAC for the received message using the same secret key
        byte[] computedHmacSignature = GenerateHmac(receivedMessage, secretKey);

        // Compare the received HMAC with the computed HMAC
        return computedHmacSignature.SequenceEqual(receivedHmacSignature);
    }

    public static MetricsInfoPacket Parse(byte[] packet, Func<Guid, string> HMAKKeySource)
    {
        try
        {
            // Anything shorter than 32 bytes is rejected before the magic is read.
            if (packet.Length < 32) return null; // Too short to be an AMP-64 packet - we're done here

            using (MemoryStream memoryStream = new MemoryStream(packet))
            {
                using (BinaryReader reader = new BinaryReader(memoryStream))
                {
                    // Read the magic value
                    var m = reader.ReadBytes(5);
                    if (System.Text.Encoding.ASCII.GetString(m) != "AMP64")
                    {
                        // In the legacy case the whole packet is read as unsigned JSON, and only
                        // when there is no key source.
                        if (AllowLegacyPacketParsing && HMAKKeySource == null)
                        {
                            return Newtonsoft.Json.JsonConvert.DeserializeObject<MetricsInfoPacket>(
                                System.Text.Encoding.UTF8.GetString(packet));
                        }

                        return null;
                    }

                    // Read the HMAC signature
                    int hmacLength = reader.ReadInt32();
                    byte[] receivedHmacSignature = reader.ReadBytes(hmacLength);

                    // Read the message length
                    int messageLength = reader.ReadInt32();
                    byte[] receivedMessage = reader.ReadBytes(messageLength);
                    var rx = System.Text.Encoding.UTF8.GetString(receivedMessage);
                    var p = Newtonsoft.Json.JsonConvert.DeserializeObject<MetricsInfoPacket>(rx);

                    // With no key source the report is returned as read; the signature bytes were
                    // read only to reach the message.
                    if (HMAKKeySource == null) return p;

                    // The key is chosen by the instance ID in the still-unverified JSON, so each
                    // sender can have its own key; an unknown ID gives null.
                    var key = HMAKKeySource(p.InstanceID);
                    if (key == null) return null; // we don't have a key. Not for us.

                    return ValidateHmac(receivedMessage, receivedHmacSignature, key) ? p : null;
                }
            }
        }
        catch (Exception e)
        {
            // A truncated frame, bad JSON or a failing key source all end here, so callers get
            // either a packet or null.
            return null;
        }
    }

    public override int GetHashCode()
    {
        unchecked
        {
            int hash = InstanceID.GetHashCode();
            hash = hash * 397 ^ State.GetHashCode();
            hash = hash * 397 ^ Uptime.GetHashCode();
            if (Metrics != null)
            {
                foreach (var kvp in Metrics)
                {
                    hash = hash * 397 ^ (kvp.Key?.GetHashCode() ?? 0);
                    hash = hash * 397 ^ (kvp.Value?.GetHashCode() ?? 0);
                }
            }

            return hash;
        }
    }

    public override bool Equals(object obj)
    {
        if (obj is MetricsInfoPacket other)
            return Equals(other);

        return false;
    }

    public bool Equals(MetricsInfoPacket other)
    {
        if (other == null)
            return false;

        if (ReferenceEquals(this, other))
            return true;

        if (this.InstanceID != other.InstanceID)
            return false;

        if (this.State != other.State)
            return false;

        if (this.Uptime != other.Uptime)
            return false;

        int? metricsCount1 = this.Metrics?.Count;
        int? metricsCount2 = other.Metrics?.Count;

        if (metricsCount1 != metricsCount2)
            return false;

        // Equal counts, plus every key here being present in the other packet with an equal
        // MetricInfo, means the maps are equal. Two null maps compare equal, because both counts
        // are null and the loop runs over an empty dictionary.
        foreach (var kvp in this.Metrics ?? new Dictionary<string, MetricInfo>())
        {
            if (!other.Metrics.TryGetValue(kvp.Key, out var value) || !kvp.Value.Equals(value))
                return false;
        }

        return true;
    }
}
