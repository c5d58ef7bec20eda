// Stand-in for the drum unit, its song clock: SONG_PLAY (answered with SONG_STARTED in Files.cs)
// starts the song's time at the time scale the app asks for; while the song plays the unit sends a
// marker packet about 60 times a second (Kit.cs's Markers, with the last markers typed) carrying the
// song's time, and when the song ends or SONG_STOP stops it, one with a negative time, as the games
// read it. A sync sends one such packet too (no song: negative), as the unit's marker stream tells
// the app before any song (Play.cs's SongTime joins this clock with the others). Hits are stamped
// with the song's time while a song plays. The preset
// songs (songs/ empty) are the ones the games play, each with its duration.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

public partial class DrumUnit
{
  const byte SERVER_SONG_PLAY = 45;
  const byte SERVER_SONG_STOP = 46;

  static readonly (string name, float duration)[] s_preset_songs = { ("basics.ogg", 6.5f), ("basics.mp3", 7.5f) };

  readonly Stopwatch m_single_song_clock = new Stopwatch();
  float m_song_length;
  float m_song_time_scale = 1.0f;
  int m_song_run;

  void SeedSongs()
  {
    if (ListFiles("songs", "*").Length > 0)
      return;
    Directory.CreateDirectory(Path.Combine(m_folder, "song_durations"));
    foreach (var song in s_preset_songs)
    {
      File.WriteAllBytes(Path.Combine(m_folder, "songs", song.name), new byte[0]);
      File.WriteAllText(Path.Combine(m_folder, "song_durations", song.name + ".txt"), song.duration.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
  }

  void SongTimeMessage(byte type, byte[] payload)
  {
    if (type == SERVER_SONG_PLAY)
    {
      var r = new BinaryReader(new MemoryStream(payload));
      var name = ReadFixedString(r, 64);
      lock (m_lock)
      {
        m_song_length = SongDuration(name);
        m_song_time_scale = r.ReadSingle();
        m_single_song_clock.Restart();
      }
      int run = Interlocked.Increment(ref m_song_run);
      StreamMarkers(() => run == m_song_run, () => SongTime() >= 0, null);
    }
    else if (type == SERVER_SONG_STOP)
      lock (m_lock) m_single_song_clock.Reset();
    else if (type == SERVER_REQUEST_SYNC)
      Markers(m_markers);
  }

  // The song SONG_PLAY plays: its time in seconds, false when none plays (or it has ended).
  bool SingleSongTime(out float time)
  {
    time = (float)m_single_song_clock.Elapsed.TotalSeconds * m_song_time_scale;
    return m_single_song_clock.IsRunning && time < m_song_length;
  }
}
