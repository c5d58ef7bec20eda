// Stand-in for the drum unit, its kit editor side: EDIT_KIT (EditKitData) applies each command to
// the kit it loaded last (add, remove, move the hand, the foot or both, the hand and foot volume,
// pan and time scale, the sound), and COMMAND_SAVE_A2K writes that kit to drumkits/NAME in its text
// form (Kit.cs), refusing a preset's name. Adding, removing or moving a piece drops the kit's .a2s
// name: its pre-rendered graphics no longer apply.
using System;
using System.IO;
using System.Linq;

public partial class DrumUnit
{
  const byte SERVER_EDIT_KIT = 113;

  // EditKitCommand: add, remove, move hand, move foot, move hand and foot, set hand / foot volume,
  // pan, time scale (5..10, hand and foot alternating), set a2p, save a2k.
  const byte COMMAND_ADD = 0, COMMAND_REMOVE = 1, COMMAND_MOVE_HAND = 2, COMMAND_MOVE_FOOT = 3, COMMAND_MOVE_HAND_AND_FOOT = 4;
  const byte COMMAND_SET_HAND_VOLUME = 5, COMMAND_SET_A2P = 11, COMMAND_SAVE_A2K = 12;

  void EditKitMessage(byte type, byte[] payload)
  {
    if (type != SERVER_EDIT_KIT)
      return;
    var r = new BinaryReader(new MemoryStream(payload));
    byte cmd = r.ReadByte();
    r.ReadBytes(3);
    int idx_or_type = r.ReadInt32();
    var hand = Enumerable.Range(0, 6).Select(i => r.ReadSingle()).ToArray(); // position, rotation
    var foot = Enumerable.Range(0, 6).Select(i => r.ReadSingle()).ToArray();
    var hotspot = Enumerable.Range(0, 3).Select(i => r.ReadSingle()).ToArray();
    float param = r.ReadSingle();
    var file_name = ReadFixedString(r, 64);

    lock (m_lock)
    {
      var piece = m_kit.FirstOrDefault(p => p.id == idx_or_type);
      bool foot_drum = piece != null && piece.pose.Length == 6 && s_foot_types.Contains(piece.type);
      if (cmd == COMMAND_ADD && idx_or_type >= 0 && idx_or_type < s_drum_types.Length)
      {
        var drum_type = s_drum_types[idx_or_type];
        bool hand_and_foot = drum_type == "HIHATS" || drum_type == "CUSTOM_HAND_AND_FOOT";
        var pose = hand_and_foot ? hand.Concat(foot).ToArray() : s_foot_types.Contains(drum_type) ? foot : hand;
        var sound = hotspot.Concat(new[] { 0.5f, 0.0f, 1.0f, 0.5f, 0.0f, 1.0f }).ToArray();
        m_kit.Add(new KitPiece { id = m_kit_next_id++, type = drum_type, pose = pose, sound = sound, a2p = file_name });
        m_kit_a2s_name = "";
      }
      else if (cmd == COMMAND_SAVE_A2K)
        SaveKit(file_name);
      else if (piece == null)
        Log("edit kit: no piece " + idx_or_type);
      else if (cmd == COMMAND_REMOVE)
        m_kit.Remove(piece);
      else if (cmd >= COMMAND_MOVE_HAND && cmd <= COMMAND_MOVE_HAND_AND_FOOT)
      {
        // a foot drum's pose is its pedal's; a hand and foot drum's foot half follows its hand half
        if (cmd != COMMAND_MOVE_FOOT && !foot_drum)
        {
          Array.Copy(hand, piece.pose, 6);
          Array.Copy(hotspot, piece.sound, 3);
        }
        if (cmd != COMMAND_MOVE_HAND)
          Array.Copy(foot, 0, piece.pose, foot_drum ? 0 : 6, Math.Min(6, piece.pose.Length - (foot_drum ? 0 : 6)));
      }
      else if (cmd >= COMMAND_SET_HAND_VOLUME && cmd < COMMAND_SET_A2P)
        piece.sound[3 + (cmd - COMMAND_SET_HAND_VOLUME) / 2 + (cmd - COMMAND_SET_HAND_VOLUME) % 2 * 3] = param;
      else if (cmd == COMMAND_SET_A2P)
        piece.a2p = file_name;
      if (cmd == COMMAND_REMOVE || (cmd >= COMMAND_MOVE_HAND && cmd <= COMMAND_MOVE_HAND_AND_FOOT))
        m_kit_a2s_name = "";
    }
    Log("edit kit " + cmd + " " + idx_or_type + (file_name.Length > 0 ? " " + file_name : ""));
  }

  // The kit in its text form, under the name given (a preset's name is refused).
  void SaveKit(string name)
  {
    name = Path.GetFileName(name);
    if (IsPresetKit(name) == 1 || name.Length == 0)
    {
      Log("edit kit: " + name + " is not saved");
      return;
    }
    File.WriteAllLines(Path.Combine(m_folder, "drumkits", name), new[] { m_kit_a2s_name }.Concat(m_kit.Select(WritePiece)));
    m_settings.drumkit_name = name;
    SaveSettings();
  }

  /// <summary>The kit it loaded last, as it would save it.</summary>
  public string[] KitLines()
  {
    lock (m_lock) return new[] { m_kit_a2s_name }.Concat(m_kit.Select(WritePiece)).ToArray();
  }
}
