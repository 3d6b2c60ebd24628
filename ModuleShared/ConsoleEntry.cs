/*
 * One line of console output, stamped with the UTC creation time and defaulting to source and type
 * "Console". ToString gives, for example, "[Console] [Console] hello".
 */
namespace ModuleShared;

[System.Serializable]
public class ConsoleEntry
{
    public string SourceId { get; set; }
    public string Contents { get; set; }

    public System.DateTime Timestamp { get; set; } = System.DateTime.UtcNow;
    public string Source { get; set; } = "Console";
    public string Type { get; set; } = "Console";

    public override string ToString() => $"[{Source}] [{Type}] {Contents}";
}
