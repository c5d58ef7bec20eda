// Stand-in for the drum unit's lessons: LESSON_START starts the lesson's song and metronome (no
// sound here: a song clock), LESSON_STOP stops them. While a lesson plays, the unit streams marker
// packets (the last typed markers) carrying the song time, from minus one bar's count-in, at the
// lesson's time scale; hits carry it as their timestamp. With no song, lesson or countdown the song
// time is k_no_song_time, which the unit also sends at each sync so the app knows no lesson plays.
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

public partial class DrumUnit
{
  const byte SERVER_LESSON_START = 72;
  const byte SERVER_LESSON_STOP = 73;
  const float k_no_song_time = -1000000.0f;

  readonly Stopwatch m_lesson_clock = new Stopwatch();
  volatile bool m_lesson_playing;
  volatile int m_lesson_id;
  float m_lesson_start_time;
  float m_lesson_time_scale = 1.0f;

  // The lesson's song time: seconds of its song (negative in the count-in).
  float LessonTime()
  {
    lock (m_lesson_clock)
      return m_lesson_start_time + (float)m_lesson_clock.Elapsed.TotalSeconds * m_lesson_time_scale;
  }

  void LessonMessage(byte type, byte[] payload)
  {
    if (type == SERVER_REQUEST_SYNC)
      SendMarkers();
    if (type == SERVER_LESSON_STOP && m_lesson_playing)
    {
      m_lesson_playing = false;
      SendMarkers();
      Log("lesson stopped");
    }
    if (type != SERVER_LESSON_START)
      return;

    var r = new BinaryReader(new MemoryStream(payload));
    var song = ReadFixedString(r, 64);
    r.ReadSingle(); // song_offset
    float bpm = r.ReadSingle();
    int beats_per_bar = r.ReadInt32();
    r.ReadInt32(); // num_metronome_bars
    float time_scale = r.ReadSingle();
    bool count_in = r.ReadByte() != 0;
    int id;
    lock (m_lesson_clock)
    {
      id = ++m_lesson_id;
      m_lesson_start_time = count_in ? -beats_per_bar * 60.0f / bpm : 0.0f;
      m_lesson_time_scale = time_scale > 0.0f ? time_scale : 1.0f;
      m_lesson_clock.Restart();
      m_lesson_playing = true;
    }
    Log("lesson started (" + (song.Length > 0 ? song : "metronome") + ", " + bpm + " bpm" + (count_in ? ", count-in" : "") + ")");
    StartThread(() => StreamLessonMarkers(id));
  }

  // Each lesson's stream ends with it, or with the app's connection (which stops the lesson).
  void StreamLessonMarkers(int id)
  {
    while (m_lesson_playing && id == m_lesson_id && IsClientConnected)
    {
      SendMarkers();
      Thread.Sleep(10);
    }
    if (id == m_lesson_id && !IsClientConnected)
      m_lesson_playing = false;
  }

  void SendMarkers()
  {
    try { Markers(m_markers); }
    catch (SocketException) { }
    catch (System.ObjectDisposedException) { }
  }
}
