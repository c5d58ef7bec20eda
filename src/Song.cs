using System.Collections.Generic;

/// <summary>
/// A drum chart as SongLoader reads it from a .chart file: the resolution (ticks per beat), the
/// notes of each difficulty, the sync track (tempo and time-signature events) and the events
/// (sections and lyrics). Every list keeps the file's order, which is by tick.
/// </summary>
public class Song
{
    public class Note
    {
        public uint timestamp;
        public int fred;    // 0 kick, 1 to 4 the pads, 66 to 68 the cymbal flags of a chord
        public uint length;
    }

    /// <summary>
    /// "B": value is the tempo in thousandths of beats per minute; "TS": value is the beats per bar.
    /// </summary>
    public class SyncEvent
    {
        public uint timestamp;
        public string type;
        public uint value;
    }

    /// <summary>
    /// name is the event's text as written, quotes included, e.g. "lyric Hel-" with its quotes.
    /// </summary>
    public class Event
    {
        public uint timestamp;
        public string name;
    }

    public class Info
    {
        public uint resolution;
    }

    public class Notes
    {
        public List<Note> easy = new List<Note>();
        public List<Note> medium = new List<Note>();
        public List<Note> hard = new List<Note>();
        public List<Note> expert = new List<Note>();
    }

    public class Data
    {
        public Info info = new Info();
        public Notes notes = new Notes();
        public List<SyncEvent> syncTrack = new List<SyncEvent>();
        public List<Event> events = new List<Event>();
    }

    public Data data = new Data();

    /// <summary>
    /// The index of the first sync track event of the given type after idx (-1 starts from the
    /// beginning), or -1 when there is none.
    /// </summary>
    public int GetNextIdx(int idx, string type)
    {
        for (int i = idx + 1; i < data.syncTrack.Count; i++)
        {
            if (data.syncTrack[i].type == type)
                return i;
        }
        return -1;
    }
}
