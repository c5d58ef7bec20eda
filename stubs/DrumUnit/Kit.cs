// Stand-in for the drum unit (its kits): LOAD_DRUMKIT answers BEGIN_DRUMKIT, one ADD_*_DRUM per
// piece and END_DRUMKIT for the named kit, and typed commands send marker packets and chokes.
// A kit it can read is a text file in drumkits/: its first line is the kit's .a2s name (empty for
// a mesh kit), then one piece a line, "TYPE x y z rx ry rz" (a hand drum, or a foot drum for the
// kicks and CUSTOM_FOOT) or "TYPE hx hy hz hrx hry hrz fx fy fz frx fry frz" (a hand and foot
// drum), optionally followed by "| hsx hsy hsz hvol hpan hts fvol fpan fts | SOUND.a2p" (the
// hotspot, the hand and foot volume, pan and time scale, the sound; without it the hotspot is the
// hand position, volumes 1, pans 0, time scales 1, the sound type.a2p); ids count from 0 in line
// order. Any other kit file gives the standard kit. Its pieces/ folder starts with an empty .a2p
// sound for each piece type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public partial class DrumUnit
{
  const byte SERVER_LOAD_DRUMKIT = 44;
  const byte CLIENT_BEGIN_DRUMKIT = 10;
  const byte CLIENT_ADD_HAND_DRUM = 11;
  const byte CLIENT_ADD_FOOT_DRUM = 12;
  const byte CLIENT_ADD_HAND_AND_FOOT_DRUM = 13;
  const byte CLIENT_END_DRUMKIT = 14;

  // The unit's piece types, in the order of their values (DrumType in the app).
  static readonly string[] s_drum_types = { "KICK1", "KICK2", "SNARE1", "SNARE2", "CROSS_STICK", "RACK_TOM_8", "RACK_TOM_10",
    "RACK_TOM_12", "FLOOR_TOM_14", "FLOOR_TOM_16", "HIHATS", "CRASH1", "CRASH2", "CRASH3", "SPLASH1", "SPLASH2", "RIDE",
    "RIDE_BELL", "CHINA", "STACK", "COWBELL", "CUSTOM_HAND", "CUSTOM_HAND2", "CUSTOM_HAND3", "CUSTOM_FOOT", "CUSTOM_HAND_AND_FOOT" };
  static readonly string[] s_foot_types = { "KICK1", "KICK2", "CUSTOM_FOOT" };

  // kick, snare, hi-hats, two rack toms, floor tom, crash, ride with its bell
  static readonly string[] s_standard_kit =
  {
    "KICK1 0.1 0 0.35 0 0 0",
    "SNARE1 -0.1 0.65 0.3 10 0 0",
    "HIHATS -0.45 0.9 0.35 0 0 0 -0.3 0 0.25 0 0 0",
    "RACK_TOM_10 -0.05 0.85 0.55 20 0 0",
    "RACK_TOM_12 0.2 0.85 0.55 20 0 0",
    "FLOOR_TOM_16 0.45 0.55 0.3 5 0 0",
    "CRASH1 -0.35 1.15 0.65 15 0 0",
    "RIDE 0.55 1.05 0.55 12 0 0",
    "RIDE_BELL 0.5 1.08 0.5 12 0 0",
  };

  // The kits its folder starts with (its presets): a mesh kit and the sprite kit the app ships.
  static readonly (string name, string a2s_name)[] s_preset_kits = { ("Default.a2k", ""), ("Sprite.a2k", "Sprite.a2s") };

  int m_markers_packet_idx;

  // A piece of the kit it loaded last: its id, type, pose (6 numbers: a hand or foot drum; 12: a
  // hand and foot drum), hotspot and hand and foot volume, pan and time scale (9 numbers), sound.
  class KitPiece
  {
    public int id;
    public string type;
    public float[] pose;
    public float[] sound;
    public string a2p;
  }

  List<KitPiece> m_kit = new List<KitPiece>();
  string m_kit_a2s_name = "";
  int m_kit_next_id;

  void SeedKits()
  {
    if (ListFiles("pieces", "*.a2p").Length == 0)
      foreach (var type in s_drum_types)
        File.WriteAllBytes(Path.Combine(m_folder, "pieces", type.ToLowerInvariant() + ".a2p"), new byte[0]);
    if (ListFiles("drumkits", "*.a2k").Length > 0)
      return;
    foreach (var kit in s_preset_kits)
      File.WriteAllLines(Path.Combine(m_folder, "drumkits", kit.name), new[] { kit.a2s_name }.Concat(s_standard_kit));
  }

  static byte IsPresetKit(string name)
  {
    return (byte)(s_preset_kits.Any(k => k.name == name) ? 1 : 0);
  }

  void KitMessage(Socket client, byte type, byte[] payload)
  {
    if (type != SERVER_LOAD_DRUMKIT)
      return;
    var name = ReadFixedString(new BinaryReader(new MemoryStream(payload)), 64);
    lock (m_lock)
    {
      m_settings.drumkit_name = name;
      SaveSettings();
    }
    Send(client, BuildKit(name));
  }

  // The kit file's .a2s name and pieces, or null where it is not a kit file the unit can read.
  (string a2s_name, KitPiece[] pieces)? ReadKit(string name)
  {
    var path = Path.Combine(m_folder, "drumkits", Path.GetFileName(name));
    if (!File.Exists(path))
      return null;
    var lines = File.ReadAllLines(path);
    var pieces = lines.Skip(1).Where(l => l.Trim().Length > 0).Select(ReadPiece).ToArray();
    bool readable = lines.Length > 0 && lines[0].All(c => c >= ' ' && c < 127) && pieces.Length > 0 && pieces.All(p => p != null);
    return readable ? (lines[0].Trim(), pieces) : ((string, KitPiece[])?)null;
  }

  // A piece line (see the top), null where it is none.
  static KitPiece ReadPiece(string line, int id)
  {
    var parts = line.Split('|');
    var p = parts[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var pose = ReadNumbers(p.Skip(1));
    if (p.Length == 0 || Array.IndexOf(s_drum_types, p[0]) < 0 || pose == null || (pose.Length != 6 && pose.Length != 12) || (parts.Length != 1 && parts.Length != 3))
      return null;
    var sound = parts.Length == 3 ? ReadNumbers(parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries)) : pose.Take(3).Concat(new[] { 1.0f, 0.0f, 1.0f, 1.0f, 0.0f, 1.0f }).ToArray();
    var a2p = parts.Length == 3 ? parts[2].Trim() : p[0].ToLowerInvariant() + ".a2p";
    if (sound == null || sound.Length != 9 || a2p.Length == 0)
      return null;
    return new KitPiece { id = id, type = p[0], pose = pose, sound = sound, a2p = a2p };
  }

  static float[] ReadNumbers(IEnumerable<string> words)
  {
    var numbers = words.Select(x => { float f; return float.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : float.NaN; }).ToArray();
    return numbers.Any(float.IsNaN) ? null : numbers;
  }

  static string WritePiece(KitPiece p)
  {
    Func<float[], string> join = numbers => string.Join(" ", numbers.Select(f => f.ToString(CultureInfo.InvariantCulture)));
    return p.type + " " + join(p.pose) + " | " + join(p.sound) + " | " + p.a2p;
  }

  byte[] BuildKit(string name)
  {
    var kit = HiddenKit(name) ?? ReadKit(name) ?? ("", s_standard_kit.Select(ReadPiece).ToArray());
    var pieces = kit.pieces;
    lock (m_lock)
    {
      m_kit = pieces.ToList();
      m_kit_a2s_name = kit.a2s_name;
      m_kit_next_id = pieces.Length;
    }
    var stream = new MemoryStream();
    var w = new BinaryWriter(stream);

    // BeginDrumkitData: the .a2s name, the camera (focal length, position, rotation), the kit's
    // pose, and the hi-hat's id
    w.Write(CLIENT_BEGIN_DRUMKIT);
    WriteFixedString(w, kit.a2s_name, 64);
    foreach (var f in new[] { 35.0f, 0.0f, 1.6f, -1.4f, 25.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f })
      w.Write(f);
    w.Write(Array.FindIndex(pieces, p => p.type == "HIHATS"));

    foreach (var p in pieces)
    {
      bool hand_and_foot = p.pose.Length == 12;
      bool foot = !hand_and_foot && s_foot_types.Contains(p.type);
      w.Write(hand_and_foot ? CLIENT_ADD_HAND_AND_FOOT_DRUM : foot ? CLIENT_ADD_FOOT_DRUM : CLIENT_ADD_HAND_DRUM);
      WriteFixedString(w, p.a2p, 64);
      w.Write(p.id);
      w.Write(Array.IndexOf(s_drum_types, p.type));
      foreach (var f in p.pose)
        w.Write(f);
      // the hotspot, hand volume, pan and time scale; foot volume, pan and time scale
      foreach (var f in p.sound.Skip(foot ? 6 : 0).Take(hand_and_foot ? 9 : foot ? 3 : 6))
        w.Write(f);
    }

    w.Write(CLIENT_END_DRUMKIT);
    Log("kit " + name + " sent (" + pieces.Length + " pieces" + (kit.a2s_name.Length > 0 ? ", " + kit.a2s_name : "") + ")");
    return stream.ToArray();
  }

  // markers LSX LSY LSZ LSDX LSDY LHDX LHDY RSX RSY RSZ RSDX RSDY RHDX RHDY LF0 LF1 LFFRAC LFY RF0 RF1 RFFRAC RFY OPENNESS
  // (one MarkersPacket: stick positions and directions, foot pedal ids and fractions, hi-hat
  // openness); choke IDX (a HitDrumPacket with the id negated).
  bool KitCommand(string[] parts)
  {
    var numbers = parts.Skip(1).Select(x => { float f; return float.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : float.NaN; }).ToArray();
    if (numbers.Any(float.IsNaN))
      return false;
    if (parts[0] == "choke" && numbers.Length == 1)
      Hit(-(int)numbers[0], 1, 0.0f);
    else if (parts[0] == "markers" && numbers.Length == 23)
      Markers(numbers);
    else
      return false;
    return true;
  }

  // Marker packets with the last markers, about 60 a second, while the stream is still the current
  // one and `playing` holds; then one more that ends it (after `end`). Quiet when the app goes.
  void StreamMarkers(Func<bool> current, Func<bool> playing, Action end)
  {
    StartThread(() =>
    {
      try
      {
        while (current() && playing())
        {
          Markers(m_markers);
          Thread.Sleep(16);
        }
        if (current())
        {
          end?.Invoke();
          Markers(m_markers);
        }
      }
      catch (SocketException) { }
      catch (ObjectDisposedException) { }
    });
  }

  public void Markers(float[] m)
  {
    var stream = new MemoryStream();
    var w = new BinaryWriter(stream);
    w.Write(new byte[] { (byte)'A', (byte)'E', (byte)'R', 1 });
    w.Write((uint)Interlocked.Increment(ref m_markers_packet_idx));
    for (int i = 0; i < 14; i++)
      w.Write(m[i]);
    w.Write(new[] { (byte)m[14], (byte)m[15], (byte)m[18], (byte)m[19] });
    w.Write(m[16]);
    w.Write(m[17]);
    w.Write(m[20]);
    w.Write(m[21]);
    w.Write(m[22]);
    w.Write(SongTime()); // song time
    m_udp_socket.SendTo(stream.ToArray(), m_app_udp_ep);
    m_markers = m;
    Played(stream.ToArray());
  }
}
