using System.Collections.Generic;

/// <summary>
/// Reads a .chart file, handed over as its lines, into a Song. Sections start with a "[Name]" line;
/// entries are "KEY = VALUE" lines: in [Song] "Resolution = 192", in [SyncTrack] "TICK = B 120000"
/// and "TICK = TS 4", in [Events] "TICK = E TEXT", and in [EasyDrums], [MediumDrums], [HardDrums]
/// and [ExpertDrums] "TICK = N FRET LENGTH". A value is taken as it stands after the '='; other
/// sections and lines are skipped.
/// </summary>
public class SongLoader
{
    public void Parse(string[] lines, ref Song song)
    {
        string section = "";
        foreach (string line in lines)
        {
            string trimmed = line.Trim();
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                section = trimmed.Substring(1, trimmed.Length - 2);
                continue;
            }
            int eq = line.IndexOf('=');
            if (eq < 0)
                continue;
            string key = line.Substring(0, eq).Trim();
            string value = line.Substring(eq + 1).TrimStart();
            string[] words = value.Split(' ');
            uint tick;
            if (section == "Song")
            {
                if (key == "Resolution")
                    song.data.info.resolution = uint.Parse(value);
            }
            else if (!uint.TryParse(key, out tick))
                continue;
            else if (section == "SyncTrack" && words.Length >= 2)
                song.data.syncTrack.Add(new Song.SyncEvent { timestamp = tick, type = words[0], value = uint.Parse(words[1]) });
            else if (section == "Events" && words[0] == "E")
                song.data.events.Add(new Song.Event { timestamp = tick, name = value.Substring(2) });
            else if (words[0] == "N" && words.Length >= 3 && NotesOf(song, section) != null)
                NotesOf(song, section).Add(new Song.Note { timestamp = tick, fred = int.Parse(words[1]), length = uint.Parse(words[2]) });
        }
    }

    // The difficulty's note list that a drum section fills, null for any other section.
    List<Song.Note> NotesOf(Song song, string section)
    {
        switch (section)
        {
            case "EasyDrums": return song.data.notes.easy;
            case "MediumDrums": return song.data.notes.medium;
            case "HardDrums": return song.data.notes.hard;
            case "ExpertDrums": return song.data.notes.expert;
        }
        return null;
    }
}
