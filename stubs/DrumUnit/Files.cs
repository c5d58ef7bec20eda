// Stand-in for the drum unit, its files: receiving files from the app (RECEIVE_FILE_FROM_CLIENT and
// its chunks), INSTALLATION_COMPLETE, deleting files, kits and pieces, playing songs and recordings,
// and the playlists. Everything is kept in its folder; the memory sizes are computed from it.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

public partial class DrumUnit
{
  const byte CLIENT_TRANSFER_FILE_ALREADY_EXISTS = 3;
  const byte CLIENT_SONG_STARTED = 27;
  const byte CLIENT_DELETE_PIECE_RESULT = 41;
  const byte CLIENT_TRANSFER_FILE_PROGRESS = 123;

  // The file being received: its path in the folder, its bytes and how many have come.
  string m_receive_path;
  byte[] m_receive_data;
  int m_receive_pos;
  string m_song_playing;
  string m_recording_playing;

  bool HandleFileMessage(Socket client, byte type, byte[] payload)
  {
    var r = new BinaryReader(new MemoryStream(payload));
    (string name, int size) message;
    switch (s_server_messages.TryGetValue(type, out message) ? message.name : "")
    {
      case "RECEIVE_FILE_FROM_CLIENT":
      {
        var name = ReadFixedString(r, 64);
        int size = r.ReadInt32();
        bool force_overwrite = r.ReadByte() != 0;
        var path = FolderPath(name);
        m_receive_data = null;
        if (path == null || size < 0)
          Log("refused to receive " + name);
        else if (File.Exists(path) && !force_overwrite)
        {
          Send(client, new[] { CLIENT_TRANSFER_FILE_ALREADY_EXISTS });
          Log(name + " already exists");
        }
        else
        {
          m_receive_path = path;
          m_receive_data = new byte[size];
          m_receive_pos = 0;
          if (size == 0)
            ReceiveComplete(client);
        }
        return true;
      }
      case "RECEIVE_FILE_CHUNK_FROM_CLIENT":
      {
        if (m_receive_data == null)
          return true; // the rest of a file it refused or that was cancelled
        var data = r.ReadBytes(4092);
        int count = Math.Min(r.ReadInt32(), m_receive_data.Length - m_receive_pos);
        Buffer.BlockCopy(data, 0, m_receive_data, m_receive_pos, Math.Max(count, 0));
        m_receive_pos += Math.Max(count, 0);
        if (m_receive_pos == m_receive_data.Length)
          ReceiveComplete(client);
        else
          Send(client, new byte[] { CLIENT_TRANSFER_FILE_PROGRESS, (byte)Math.Min(99, m_receive_pos * 100L / m_receive_data.Length), 0 });
        return true;
      }
      case "CANCEL_RECEIVE_FROM_CLIENT":
        m_receive_data = null;
        return true;
      case "INSTALLATION_COMPLETE":
      {
        var touched = r.ReadBytes(4); // drumkits, pieces, songs, MIDI maps
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        // Song infos go only to the app's LOAD_PLAYLIST and RESEND_PLAYLIST: it hands them to the
        // callback of the last one it sent.
        byte[] kinds = { CLIENT_BEGIN_DRUMKIT_INFOS, CLIENT_BEGIN_PIECE_INFOS, CLIENT_BEGIN_SONG_INFOS, CLIENT_BEGIN_MIDI_MAP_INFOS };
        for (int i = 0; i < kinds.Length; i++)
          if (touched[i] != 0 && kinds[i] != CLIENT_BEGIN_SONG_INFOS)
            WriteKindInfos(w, kinds[i]);
        // The infos come first: the app refreshes its lists when the memory sizes arrive.
        WriteMemorySizes(w, touched[0] != 0, touched[1] != 0, false, touched[2] != 0);
        Send(client, stream.ToArray());
        Log("installation complete");
        if (payload[4] != 0) InstallFirmware(client); // update_firmware
        return true;
      }
      case "DELETE_FILE":
      case "DELETE_DRUMKIT":
      {
        var name = ReadFixedString(r, 64);
        if (name != "midi_maps/" + PRESET_MIDI_MAP)
          DeleteInFolder(type == 52 ? "drumkits/" + name : name);
        return true;
      }
      case "DELETE_PIECE":
      {
        var name = ReadFixedString(r, 64);
        bool force_delete = r.ReadByte() != 0;
        // A kit uses a piece when its file names it.
        var kits = ListFiles("drumkits", "*.a2k").Where(kit => File.ReadAllText(kit.FullName).Contains(name)).ToArray();
        bool success = kits.Length == 0 || force_delete;
        if (success)
          DeleteInFolder("pieces/" + name);
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write(CLIENT_DELETE_PIECE_RESULT);
        WriteFixedString(w, kits.Length > 0 ? kits[0].Name : "", 64);
        w.Write(kits.Length);
        w.Write(new byte[] { (byte)(success ? 1 : 0), 0, 0, 0 }); // success, pad0-2
        Send(client, stream.ToArray());
        return true;
      }
      case "SONG_PLAY":
      {
        m_song_playing = ReadFixedString(r, 64);
        float duration = SongDuration(m_song_playing);
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write(CLIENT_SONG_STARTED);
        WriteFixedString(w, m_song_playing, 64);
        w.Write(duration);
        Send(client, stream.ToArray());
        Log("song " + m_song_playing + " playing (" + duration.ToString(CultureInfo.InvariantCulture) + " s)");
        return true;
      }
      case "SONG_STOP":
        Log("song " + m_song_playing + " stopped");
        m_song_playing = null;
        return true;
      case "PLAYBACK_START":
        m_recording_playing = ReadFixedString(r, 64);
        Log("recording " + m_recording_playing + (File.Exists(Path.Combine(m_folder, "recordings", m_recording_playing)) ? " playing" : " not found"));
        return true;
      case "PLAYBACK_STOP":
        Log("recording " + m_recording_playing + " stopped");
        m_recording_playing = null;
        return true;
      case "UPDATE_PLAYLISTS":
        // Playlist 0 holds every song in songs/, as each LOAD_PLAYLIST reads it: nothing to answer.
        return true;
    }
    return false;
  }

  // The whole file has come: it is written (a song with its duration file) and reported at 100%.
  void ReceiveComplete(Socket client)
  {
    Directory.CreateDirectory(Path.GetDirectoryName(m_receive_path));
    File.WriteAllBytes(m_receive_path, m_receive_data);
    var rel_path = Path.GetRelativePath(m_folder, m_receive_path).Replace('\\', '/');
    if (rel_path.StartsWith("songs/"))
    {
      var duration_path = Path.Combine(m_folder, "song_durations", Path.GetFileName(m_receive_path) + ".txt");
      Directory.CreateDirectory(Path.GetDirectoryName(duration_path));
      File.WriteAllText(duration_path, WavDuration(m_receive_data).ToString(CultureInfo.InvariantCulture));
    }
    m_receive_data = null;
    Send(client, new byte[] { CLIENT_TRANSFER_FILE_PROGRESS, 100, 0 });
    Log("received " + rel_path);
  }

  // The infos of one kind of file, as the sync sends them.
  void WriteKindInfos(BinaryWriter w, byte begin)
  {
    switch (begin)
    {
      case CLIENT_BEGIN_DRUMKIT_INFOS:
        WriteInfos(w, begin, ListFiles("drumkits", "*.a2k"), file =>
        {
          WriteFixedString(w, ReadFirstLine(file), 64);
          w.Write((int)file.Length);
          w.Write(new byte[] { IsPresetKit(file.Name), 0, 0, 0 }); // is_preset, pad0-2
        });
        break;
      case CLIENT_BEGIN_PIECE_INFOS:
        WriteInfos(w, begin, ListFiles("pieces", "*.a2p"), file =>
        {
          w.Write((int)file.Length);
          w.Write(new byte[4]); // is_preset, pad0-2
        });
        break;
      case CLIENT_BEGIN_MIDI_MAP_INFOS:
        WriteInfos(w, begin, ListFiles("midi_maps", "*"), file => w.Write(new byte[] { file.Name == PRESET_MIDI_MAP ? (byte)1 : (byte)0, 0, 0, 0 })); // is_preset, pad0-2
        break;
    }
  }

  // MemorySizesData: the size of each kind's folder, -1 for a kind left out, then the free space.
  void WriteMemorySizes(BinaryWriter w, bool drumkits, bool pieces, bool recordings, bool songs)
  {
    w.Write(CLIENT_MEMORY_SIZES);
    w.Write(drumkits ? FolderSize("drumkits") : -1L);
    w.Write(pieces ? FolderSize("pieces") : -1L);
    w.Write(recordings ? FolderSize("recordings") : -1L);
    w.Write(songs ? FolderSize("songs") : -1L);
    w.Write(new DriveInfo(Path.GetFullPath(m_folder)).AvailableFreeSpace);
  }

  // A path the app names, inside the folder; null for one that leads out of it.
  string FolderPath(string rel_path)
  {
    var root = Path.GetFullPath(m_folder) + Path.DirectorySeparatorChar;
    var path = Path.GetFullPath(Path.Combine(root, rel_path));
    return rel_path.Length > 0 && path.StartsWith(root) ? path : null;
  }

  void DeleteInFolder(string rel_path)
  {
    var path = FolderPath(rel_path);
    bool found = path != null && File.Exists(path);
    if (found)
      File.Delete(path);
    Log((found ? "deleted " : "no file to delete: ") + rel_path);
  }

  float SongDuration(string name)
  {
    float duration;
    var path = Path.Combine(m_folder, "song_durations", name + ".txt");
    return File.Exists(path) && float.TryParse(File.ReadAllText(path), NumberStyles.Float, CultureInfo.InvariantCulture, out duration) ? duration : 0.0f;
  }

  // Seconds of sound in a .wav (its data chunk over the format's bytes per second); 0 when it is no
  // .wav it can read (it decodes no other format).
  static float WavDuration(byte[] bytes)
  {
    if (bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
      return 0.0f;
    int byte_rate = 0;
    for (int pos = 12; pos + 8 <= bytes.Length; )
    {
      var id = Encoding.ASCII.GetString(bytes, pos, 4);
      int size = BitConverter.ToInt32(bytes, pos + 4);
      if (id == "fmt " && pos + 20 <= bytes.Length)
        byte_rate = BitConverter.ToInt32(bytes, pos + 16);
      else if (id == "data")
        return byte_rate > 0 ? Math.Min(size, bytes.Length - pos - 8) / (float)byte_rate : 0.0f;
      if (size < 0)
        break;
      pos += 8 + size + (size & 1);
    }
    return 0.0f;
  }
}
