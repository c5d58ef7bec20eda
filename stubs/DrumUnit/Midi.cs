// Stand-in for the drum unit's MIDI maps: .a2m files in its midi_maps/ folder, each the bytes of
// the app's UpdateMidiMapData (196 bytes). The active map is the one the app edits
// (UPDATE_MIDI_MAP) and gets at each sync; LOAD_MIDI_MAP makes a file the active map and sends it
// back, SAVE_MIDI_MAP writes the active map under a name (DELETE_FILE, in Files.cs, removes a user
// map). The folder starts with the preset map, which can't be deleted.
using System.IO;
using System.Net.Sockets;

public partial class DrumUnit
{
  const byte SERVER_LOAD_MIDI_MAP = 74;
  const byte SERVER_SAVE_MIDI_MAP = 75;
  const byte SERVER_UPDATE_MIDI_MAP = 76;
  const byte CLIENT_UPDATE_MIDI_MAP = 36;
  const int MIDI_MAP_SIZE = 196;
  const string PRESET_MIDI_MAP = "Default.a2m";

  // General MIDI drum notes for the app's 29 pieces, KICK 1 to CUSTOM HAND-AND-FOOT.
  static readonly byte[] s_gm_notes = { 36, 35, 38, 40, 37, 50, 48, 47, 45, 43, 42, 46, 44, 44, 49, 57, 49, 55, 55, 51, 53, 52,
                                        52, 56, 60, 61, 62, 64, 63 };

  byte[] m_midi_map;

  static byte[] PresetMidiMap()
  {
    var stream = new MemoryStream();
    var w = new BinaryWriter(stream);
    w.Write(1.0f);                            // min_speed
    w.Write(8.0f);                            // max_speed
    w.Write(new byte[] { 1, 0, 0, 0, 0, 0 }); // send_hihat_cc4 .. reverse_hihat_cc
    w.Write(s_gm_notes);                      // normal_note
    w.Write(s_gm_notes);                      // accent_note
    foreach (var note in s_gm_notes)
      w.Write(6.0f);                          // speed_threshold
    w.Write(new byte[] { 49, 57, 55, 51 });   // choke_note
    w.Write((byte)9);                         // channel 10
    w.Write(new byte[3]);                     // padding to the struct's size
    return stream.ToArray();
  }

  string MidiMapPath(string name)
  {
    return Path.Combine(m_folder, "midi_maps", Path.GetFileName(name));
  }

  void WritePresetMidiMap()
  {
    if (!File.Exists(MidiMapPath(PRESET_MIDI_MAP)))
      File.WriteAllBytes(MidiMapPath(PRESET_MIDI_MAP), PresetMidiMap());
  }

  // The active map: the one named in the settings until the app sends or loads another.
  byte[] ActiveMidiMap()
  {
    if (m_midi_map == null)
    {
      var path = MidiMapPath(m_settings.midi_map_name);
      m_midi_map = File.Exists(path) && new FileInfo(path).Length == MIDI_MAP_SIZE ? File.ReadAllBytes(path) : PresetMidiMap();
    }
    return m_midi_map;
  }

  void WriteActiveMidiMap(BinaryWriter w)
  {
    w.Write(CLIENT_UPDATE_MIDI_MAP);
    w.Write(ActiveMidiMap());
  }

  void SetMidiMapName(string name)
  {
    lock (m_lock)
    {
      m_settings.midi_map_name = name;
      SaveSettings();
    }
  }

  void HandleMidiMap(Socket client, byte type, byte[] payload)
  {
    if (type == SERVER_UPDATE_MIDI_MAP)
    {
      m_midi_map = payload;
      return;
    }
    if (type != SERVER_LOAD_MIDI_MAP && type != SERVER_SAVE_MIDI_MAP)
      return;

    var name = ReadFixedString(new BinaryReader(new MemoryStream(payload)), 64);
    if (type == SERVER_LOAD_MIDI_MAP)
    {
      var path = MidiMapPath(name);
      if (!File.Exists(path) || new FileInfo(path).Length != MIDI_MAP_SIZE)
      {
        Log("no midi map " + name);
        return;
      }
      m_midi_map = File.ReadAllBytes(path);
      SetMidiMapName(name);
      var stream = new MemoryStream();
      WriteActiveMidiMap(new BinaryWriter(stream));
      Send(client, stream.ToArray());
    }
    else
    {
      File.WriteAllBytes(MidiMapPath(name), ActiveMidiMap());
      SetMidiMapName(name);
    }
  }
}
