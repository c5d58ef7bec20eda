/*
 * Wraps an HTTP leaderboard service in async methods that each build a path and hand it to Get or
 * Post. Those two helpers prefix the base URL, set a five second timeout, poll the request until
 * it finishes and throw on any result other than Success. Request objects are turned into JSON
 * with JsonUtility, and response bodies are parsed into the nested serializable classes.
 * IsServerReachable and SubmitScore turn any exception into false, and SetPlayerInfo discards it,
 * while the three getters let it reach the awaiting caller.
 */
using UnityEngine;
using UnityEngine.Networking;
using System;
using System.Text;
using System.Threading.Tasks;

public class LeaderboardClient
{
    /// <summary>
    /// JsonUtility maps public fields by exact name, so these field names must match the JSON keys
    /// the server sends.
    /// </summary>
    [Serializable] public class Entry {
        public int rank;
        public string nickname, countryCode;
        public uint score;
        public string date;
    }
    [Serializable]
    public class LeaderboardResponse {
        public Entry[] entries;
        public int playerRank;
    }

    [Serializable]
    public class PlayerInfoResponse {
        public string nickname;
        public string countryCode;
    } 
    
    [Serializable] public class PingResponse { public bool ok; }
    /// <summary>
    /// Joined to each path by plain concatenation; every path starts with a slash, so a base ending
    /// in one would produce a doubled slash.
    /// </summary>
    private readonly string m_server_url;

    public LeaderboardClient(string url)
    {
        m_server_url = url;
    }
    /// <summary>
    /// Returns true only when /ping completes with Success and its JSON has ok set to true;
    /// timeouts, network errors and parse failures all return false.
    /// </summary>
    public async Task<bool> IsServerReachable()
    {
        try
        {
            string ping_json = await Get("/ping");
            PingResponse r = JsonUtility.FromJson<PingResponse>(ping_json);
            // The null check covers a body that parses to no object, which would otherwise throw
            // on r.ok.
            return r != null && r.ok;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Serialized with JsonUtility, so these field names become the keys of the POST body.
    /// </summary>
    [Serializable]
    class SubmitScoreRequest
    {
        public string playerId;
        public string minigameId;
        public uint score;
    }
    [Serializable]
    class PlayerInfoRequest
    {
        public string playerId;
        public string nickname;
        public string countryCode;
    }
    /// <summary>
    /// Any failure is swallowed, so the caller cannot tell whether the info was stored.
    /// </summary>
    public async Task SetPlayerInfo(string playerId, string nickname, string countryCode)
    {
        try
        {
            PlayerInfoRequest request = new PlayerInfoRequest
            {
                playerId = playerId,
                nickname = nickname,
                countryCode = countryCode
            };
            await Post("/set-player-info", JsonUtility.ToJson(request));
        }
        catch
        {
        }
    }

    // public methods
    public async Task<bool> SubmitScore(string playerId, string minigameId, uint score)
    {
        try
        {
            SubmitScoreRequest request = new SubmitScoreRequest
            {
                playerId = playerId,
                minigameId = minigameId,
                score = score
            };
            // The response body is ignored; true means only that the request finished with
            // Success.
            await Post("/submit-score", JsonUtility.ToJson(request));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Errors from Get are not caught here, so the awaiting caller receives the exception.
    /// </summary>
    public async Task<LeaderboardResponse> GetLeaderboard(string minigameId, int count = 20)
    {
        string url = $"/leaderboard?minigameId={minigameId}&count={count}";
        string json = await Get(url);
        return JsonUtility.FromJson<LeaderboardResponse>(json);
    }

    public async Task<LeaderboardResponse> GetAroundPlayer(string playerId, string minigameId, int range = 5)
    {
        string url = $"/around-player?minigameId={minigameId}&playerId={playerId}&range={range}";
        string json = await Get(url);
        return JsonUtility.FromJson<LeaderboardResponse>(json);
    }

    public async Task<PlayerInfoResponse> GetPlayerInfo(string playerId)
    {
        string url = $"/player-info?playerId={playerId}";
        string json = await Get(url);
        return JsonUtility.FromJson<PlayerInfoResponse>(json);
    }

    // private methods
    async Task<string> Get(string path)
    {
        using var req = UnityWebRequest.Get(m_server_url + path);
        req.timeout = 5; // seconds

        var op = req.SendWebRequest();
        while (!op.isDone) await Task.Yield();
        // Result covers connection failures and HTTP error statuses alike; both become an
        // exception carrying req.error.
        if (req.result != UnityWebRequest.Result.Success)
            throw new Exception(req.error);
        return req.downloadHandler.text;
    }

    async Task<string> Post(string path, string json)
    {
        // This constructor form sets no handlers, so the upload and download handlers below are
        // needed to send the body and to read downloadHandler.text.
        using var req = new UnityWebRequest(m_server_url + path, "POST");
        byte[] body = Encoding.UTF8.GetBytes(json);
        req.uploadHandler = new UploadHandlerRaw(body);
        req.downloadHandler = new DownloadHandlerBuffer();
        req.SetRequestHeader("Content-Type", "application/json");
        req.timeout = 5;

        var op = req.SendWebRequest();
        while (!op.isDone) await Task.Yield();
        if (req.result != UnityWebRequest.Result.Success)
            throw new Exception(req.error);
        return req.downloadHandler.text;
    }
}
