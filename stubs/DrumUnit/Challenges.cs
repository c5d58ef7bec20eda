// The drum unit stand-in's part for the minigames: the games' sound effects (LOAD_SFX, PLAY_SFX,
// UNLOAD_SFX: accepted and logged, no sound), the metronome's song time (started from Play.cs's
// METRONOME_START and METRONOME_START_NO_SAVE: marker packets carrying the time since the metronome
// started, for a minigame countdown its four beats only; METRONOME_STOP ends it; a lesson's, which
// Tower plays on, is Lesson.cs's), hits stamped with the song time while one runs, and the high scores
// (SAVE_MINIGAME_SCORE stores the score with its uploaded flag in minigame_scores.json; sync sends
// each back as ADD_MINIGAME_SCORE).
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;

public partial class DrumUnit
{
  const byte SERVER_LOAD_SFX = 126;
  const byte SERVER_PLAY_SFX = 127;
  const byte SERVER_UNLOAD_SFX = 128;
  const byte CLIENT_ADD_MINIGAME_SCORE = 129;
  const byte SERVER_SAVE_MINIGAME_SCORE = 130;

  public class MinigameScore
  {
    public uint highscore;
    public bool webserver_updated;
  }

  int m_countdown_run;
  readonly Stopwatch m_song_clock = new Stopwatch();

  void ChallengeMessage(byte type, byte[] payload)
  {
    var r = new BinaryReader(new MemoryStream(payload));
    switch (type)
    {
      case SERVER_LOAD_SFX:
      case SERVER_PLAY_SFX:
      case SERVER_UNLOAD_SFX:
        Log("sfx " + ReadFixedString(r, 64) + (type == SERVER_LOAD_SFX ? " loaded" : type == SERVER_PLAY_SFX ? " played" : " unloaded"));
        break;


      case SERVER_SAVE_MINIGAME_SCORE:
        {
          var id = ReadFixedString(r, 32);
          var score = new MinigameScore { highscore = r.ReadUInt32(), webserver_updated = r.ReadByte() != 0 };
          lock (m_lock)
          {
            var scores = LoadMinigameScores();
            scores[id] = score;
            File.WriteAllText(MinigameScoresPath(), JsonSerializer.Serialize(scores, s_json_options));
          }
          Log("minigame score " + id + " " + score.highscore + (score.webserver_updated ? " (uploaded)" : " (not uploaded)"));
        }
        break;
    }
  }

  // Song time from 0 for the seconds given (then 0, as it stops), sent as marker packets (the last
  // markers typed) about 60 times a second.
  void StartSongTime(float seconds)
  {
    int run = Interlocked.Increment(ref m_countdown_run);
    m_song_clock.Restart();
    StreamMarkers(() => run == m_countdown_run, () => m_song_clock.Elapsed.TotalSeconds < seconds, () => m_song_clock.Reset());
  }

  void StopSongTime()
  {
    Interlocked.Increment(ref m_countdown_run);
    m_song_clock.Reset();
  }

  // A hit's timestamp: the song time while one runs, else the unit's clock.
  float HitTime()
  {
    float time = SongTime();
    return time != k_no_song_time ? time : (float)m_clock.Elapsed.TotalSeconds;
  }

  string MinigameScoresPath()
  {
    return Path.Combine(m_folder, "minigame_scores.json");
  }

  Dictionary<string, MinigameScore> LoadMinigameScores()
  {
    lock (m_lock)
      return File.Exists(MinigameScoresPath())
        ? JsonSerializer.Deserialize<Dictionary<string, MinigameScore>>(File.ReadAllText(MinigameScoresPath()), s_json_options)
        : new Dictionary<string, MinigameScore>();
  }

  // One ADD_MINIGAME_SCORE (AddMinigameScoreData, 40 bytes) per stored score.
  void WriteMinigameScores(BinaryWriter w)
  {
    foreach (var score in LoadMinigameScores())
    {
      w.Write(CLIENT_ADD_MINIGAME_SCORE);
      WriteFixedString(w, score.Key, 32);
      w.Write(score.Value.highscore);
      w.Write((byte)(score.Value.webserver_updated ? 1 : 0));
      w.Write(new byte[3]);
    }
  }
}
