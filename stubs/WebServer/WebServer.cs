// Stand-in for the two web hosts the game calls: the leaderboard server (leaderboard.example:8080)
// and the firmware downloads (elronia.example). One HTTP server on 127.0.0.1: the leaderboard API
// that src/LeaderboardClient.cs calls, keeping players and each player's best score per minigame
// in leaderboard.json in its folder, and the files of its folder's firmware/ under /firmware/ (or,
// where that has none of the name, the shipped ones of stubs/WebServer/firmware/).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

/// <summary>
/// Handles requests one at a time on a background thread. Start loads leaderboard.json and opens
/// the listener. Loop passes each request to Handle and writes the bytes it returns. Stop closes
/// the listener, so the blocked GetContext throws and the thread ends. The leaderboard routes run
/// under m_lock and rewrite the whole file after each change. A missing field, a body that is not
/// JSON or a bad number gives 400, and any other route gives 404.
/// </summary>
public class WebServer
{
  static readonly JsonSerializerOptions s_json_options = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

  public class Player
  {
    public string nickname = "";
    public string countryCode = "";
  }

  public class Score
  {
    public string playerId;
    public uint score;
    public string date;
  }

  // What leaderboard.json holds: players by id, and the best scores by minigame.
  public class Data
  {
    public Dictionary<string, Player> players = new Dictionary<string, Player>();
    public Dictionary<string, List<Score>> scores = new Dictionary<string, List<Score>>();
  }

  string m_folder;
  int m_port;
  readonly object m_lock = new object();
  Data m_data;
  HttpListener m_listener;
  Thread m_thread;

  public WebServer(string folder, int port = 8090)
  {
    m_folder = folder;
    m_port = port;
  }

  public static WebServer FromEnvironment()
  {
    var folder = Environment.GetEnvironmentVariable("WEBSERVER_DIR");
    if (string.IsNullOrEmpty(folder))
      folder = Path.Combine(Directory.GetCurrentDirectory(), "webserver");
    int port;
    return new WebServer(folder, int.TryParse(Environment.GetEnvironmentVariable("WEBSERVER_PORT"), out port) ? port : 8090);
  }

  public void Start()
  {
    Directory.CreateDirectory(Path.Combine(m_folder, "firmware"));
    var data_path = Path.Combine(m_folder, "leaderboard.json");
    m_data = File.Exists(data_path) ? JsonSerializer.Deserialize<Data>(File.ReadAllText(data_path), s_json_options) : new Data();

    m_listener = new HttpListener();
    m_listener.Prefixes.Add("http://127.0.0.1:" + m_port + "/");
    m_listener.Start();
    m_thread = new Thread(Loop);
    m_thread.IsBackground = true;
    m_thread.Start();
    Console.WriteLine("web server started on 127.0.0.1:" + m_port + " in " + Path.GetFullPath(m_folder));
  }

  public void Stop()
  {
    if (m_listener == null)
      return;
    m_listener.Close();
    m_thread.Join();
    m_listener = null;
  }

  void Loop()
  {
    while (true)
    {
      HttpListenerContext context;
      try { context = m_listener.GetContext(); }
      catch (HttpListenerException) { return; }
      catch (ObjectDisposedException) { return; }
      catch (InvalidOperationException) { return; }

      var response = context.Response;
      int status = 200;
      byte[] body;
      try { body = Handle(context.Request, ref status); }
      catch (Exception e) when (e is JsonException || e is KeyNotFoundException || e is FormatException || e is InvalidOperationException)
      {
        status = 400;
        body = new byte[0];
      }
      Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " " + status);
      // The app may have gone (a timeout, the end of a run) before the answer is written.
      try
      {
        response.StatusCode = status;
        response.ContentLength64 = body.Length; // so a download's progress can be told
        response.OutputStream.Write(body);
        response.Close();
      }
      catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { }
    }
  }

  byte[] Handle(HttpListenerRequest request, ref int status)
  {
    var path = request.Url.AbsolutePath;
    var query = request.QueryString;
    if (request.HttpMethod == "GET" && path.StartsWith("/firmware/"))
    {
      // The folder's own files first, then the shipped ones beside the server (stubs/WebServer/firmware/).
      foreach (var root in new[] { Path.GetFullPath(Path.Combine(m_folder, "firmware")), Path.Combine(AppContext.BaseDirectory, "firmware") })
      {
        var file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(path.Substring("/firmware/".Length))));
        if (file.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(file))
          return File.ReadAllBytes(file);
      }
      status = 404;
      return new byte[0];
    }

    lock (m_lock)
    {
      switch (request.HttpMethod + " " + path)
      {
        case "GET /ping":
          return Json(new { ok = true });

        case "POST /set-player-info":
          {
            var body = ReadBody(request);
            var player = new Player { nickname = body.GetProperty("nickname").GetString(), countryCode = body.GetProperty("countryCode").GetString() };
            m_data.players[body.GetProperty("playerId").GetString()] = player;
            Save();
            return Json(new { ok = true });
          }

        case "POST /submit-score":
          {
            var body = ReadBody(request);
            var player_id = body.GetProperty("playerId").GetString();
            var score = body.GetProperty("score").GetUInt32();
            List<Score> scores;
            if (!m_data.scores.TryGetValue(body.GetProperty("minigameId").GetString(), out scores))
              m_data.scores[body.GetProperty("minigameId").GetString()] = scores = new List<Score>();
            var best = scores.FirstOrDefault(s => s.playerId == player_id);
            if (best == null)
              scores.Add(new Score { playerId = player_id, score = score, date = DateTime.UtcNow.ToString("yyyy-MM-dd") });
            else if (score > best.score)
            {
              best.score = score;
              best.date = DateTime.UtcNow.ToString("yyyy-MM-dd");
            }
            Save();
            return Json(new { ok = true });
          }

        case "GET /leaderboard":
          return Json(new { entries = Ranked(query["minigameId"]).Take(int.Parse(query["count"] ?? "20")).ToArray(), playerRank = 0 });

        case "GET /around-player":
          {
            var ranked = Ranked(query["minigameId"]);
            int idx = Array.FindIndex(ranked, e => e.playerId == query["playerId"]);
            int range = int.Parse(query["range"] ?? "5");
            var entries = idx < 0 ? new Entry[0] : ranked.Skip(Math.Max(0, idx - range)).Take(idx - Math.Max(0, idx - range) + range + 1).ToArray();
            return Json(new { entries = entries, playerRank = idx + 1 });
          }

        case "GET /player-info":
          {
            // A player the server doesn't know has empty info, so the game's sync sets it.
            Player player;
            if (!m_data.players.TryGetValue(query["playerId"] ?? "", out player))
              player = new Player();
            return Json(new { nickname = player.nickname, countryCode = player.countryCode });
          }
      }
    }
    status = 404;
    return new byte[0];
  }

  public class Entry
  {
    public int rank { get; set; }
    public string nickname { get; set; }
    public string countryCode { get; set; }
    public uint score { get; set; }
    public string date { get; set; }
    [System.Text.Json.Serialization.JsonIgnore] public string playerId;
  }

  // A minigame's best scores, highest first (an earlier date first among equal scores), ranked from 1.
  Entry[] Ranked(string minigame_id)
  {
    List<Score> scores;
    if (minigame_id == null || !m_data.scores.TryGetValue(minigame_id, out scores))
      return new Entry[0];
    return scores.OrderByDescending(s => s.score).ThenBy(s => s.date, StringComparer.Ordinal).Select((s, i) =>
    {
      Player player;
      m_data.players.TryGetValue(s.playerId, out player);
      return new Entry { rank = i + 1, nickname = player?.nickname ?? "", countryCode = player?.countryCode ?? "", score = s.score, date = s.date, playerId = s.playerId };
    }).ToArray();
  }

  static JsonElement ReadBody(HttpListenerRequest request)
  {
    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
      return JsonDocument.Parse(reader.ReadToEnd()).RootElement;
  }

  static byte[] Json(object value)
  {
    return JsonSerializer.SerializeToUtf8Bytes(value);
  }

  void Save()
  {
    File.WriteAllText(Path.Combine(m_folder, "leaderboard.json"), JsonSerializer.Serialize(m_data, s_json_options));
  }
}
