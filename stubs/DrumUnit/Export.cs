// Stand-in for the drum unit, its WAV export: SAVE_WAV renders a recording (recordings/NAME.a2r, as
// Play.cs writes it and MovieRecorder reads it) to temp/dump.wav, a 16-bit mono WAV of the
// recording's duration with a click per hit (louder the faster), a quarter at a time, answering
// SAVE_WAV_PROGRESS as it goes (100 once the file is written); CANCEL_SAVE_WAV stops it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public partial class DrumUnit
{
  const byte CLIENT_SAVE_WAV_PROGRESS = 31;
  const int WAV_RATE = 22050;

  // Each SAVE_WAV and CANCEL_SAVE_WAV takes the next number; a rendering goes on while its number is the last.
  int m_wav_render;

  void ExportMessage(Socket client, byte type, byte[] payload)
  {
    (string name, int size) message;
    var name = s_server_messages.TryGetValue(type, out message) ? message.name : "";
    if (name != "SAVE_WAV" && name != "CANCEL_SAVE_WAV")
      return;
    int render = Interlocked.Increment(ref m_wav_render);
    if (name == "CANCEL_SAVE_WAV")
      Log("wav rendering cancelled");
    else
    {
      var recording = ReadFixedString(new BinaryReader(new MemoryStream(payload)), 64);
      StartThread(() => RenderWav(client, recording, render));
    }
  }

  void RenderWav(Socket client, string recording, int render)
  {
    try
    {
      var path = FolderPath("recordings/" + recording);
      if (path == null || !File.Exists(path))
      {
        Log("no recording to render: " + recording);
        return;
      }
      float duration;
      var hits = ReadHits(File.ReadAllBytes(path), out duration);
      var samples = new short[(int)(Math.Max(duration, 0.0f) * WAV_RATE)];
      for (int quarter = 1; quarter <= 4; quarter++)
      {
        // a click (a 1 kHz tone dying away over 20 ms) for each hit in this quarter
        foreach (var (time, speed) in hits.Where(h => h.time * 4 >= (quarter - 1) * duration && h.time * 4 < quarter * duration))
          for (int i = 0, start = (int)(time * WAV_RATE); i < WAV_RATE / 50 && start + i < samples.Length; i++)
            samples[start + i] = (short)Math.Clamp(samples[start + i] + Math.Min(1.0f, speed / 10.0f) * 20000 * (1 - i * 50.0f / WAV_RATE) * Math.Sin(2 * Math.PI * 1000 * i / WAV_RATE), short.MinValue, short.MaxValue);
        Thread.Sleep(150);
        if (render != m_wav_render)
          return;
        if (quarter == 4)
          WriteWav(Path.Combine(m_folder, "temp", "dump.wav"), samples);
        Send(client, new[] { CLIENT_SAVE_WAV_PROGRESS }.Concat(BitConverter.GetBytes(quarter * 25)).ToArray());
      }
      Log("rendered " + recording + " to temp/dump.wav (" + hits.Count + " hits)");
    }
    catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { }
  }

  // The hits of an .a2r (their time and speed; a choke's negative idx is none) and its duration; the
  // other events are skipped by their sizes as MovieRecorder skips them.
  static List<(float time, float speed)> ReadHits(byte[] a2r, out float duration)
  {
    var r = new BinaryReader(new MemoryStream(a2r));
    var hits = new List<(float time, float speed)>();
    duration = 0.0f;
    if (a2r.Length < 12 || Encoding.ASCII.GetString(r.ReadBytes(4)) != "A2R0")
      return hits;
    int num_events = r.ReadInt32();
    duration = r.ReadSingle();
    r.ReadBytes(r.ReadInt32()); // label
    for (int i = r.ReadInt32(); i > 0; i--)
      r.ReadBytes(4 + r.ReadInt32()); // thermometer and its label
    for (int i = 0; i < num_events; i++)
    {
      float time = r.ReadSingle();
      switch (r.ReadInt32())
      {
        case 0: case 4: r.ReadBytes(8); break;             // ADJUST_VOLUME, FADE_VOICE
        case 1: r.ReadBytes(r.ReadInt32() + 8); break;     // PLAY_SONG
        case 3: r.ReadBytes(24); break;                    // TRIGGER_VOICE
        case MARKERS_EVENT: r.ReadBytes(88); break;
        case HIT_DRUM_EVENT:
          r.ReadUInt32(); // packet_idx
          bool hit = r.ReadInt32() >= 0;
          r.ReadSingle(); // timestamp
          float speed = r.ReadSingle();
          r.ReadBytes(2); // limb, openness
          if (hit)
            hits.Add((time, speed));
          break;
      }
    }
    return hits;
  }

  static void WriteWav(string path, short[] samples)
  {
    using (var w = new BinaryWriter(File.Create(path)))
    {
      w.Write(Encoding.ASCII.GetBytes("RIFF"));
      w.Write(36 + samples.Length * 2);
      w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
      w.Write(16);
      w.Write((short)1); // PCM
      w.Write((short)1); // mono
      w.Write(WAV_RATE);
      w.Write(WAV_RATE * 2);
      w.Write((short)2);
      w.Write((short)16);
      w.Write(Encoding.ASCII.GetBytes("data"));
      w.Write(samples.Length * 2);
      foreach (var sample in samples)
        w.Write(sample);
    }
  }
}
