/*
 * Data record for one event: its id, its state in the acknowledgement lifecycle, time, title,
 * description, source and user.
 */
using System.Xml.Serialization;

namespace ModuleShared;

public class EventEntry {
    public enum EventState {
        None = 0,
        AwaitingAcknowledgement = 1,
        Acknowledged = 2,
        Dismissed = 3
    }

    public Guid       EventID      { get; set; }
    public EventState CurrentState { get; set; }
    public DateTime   Timestamp    { get; set; }
    public string     Title        { get; set; }
    public string     Description  { get; set; }
    public string     Source       { get; set; }
    public string     User         { get; set; }
}
