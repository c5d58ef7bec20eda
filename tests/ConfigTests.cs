using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using UnityEngine;
using Xunit;

// The leaderboard nickname and country in the Config panel, with the unit and web stand-ins.
public class ConfigTests
{
    const string k_general = "Canvas/ConfigPanel(Clone)/General/";
    static readonly HttpClient s_http = new HttpClient();

    static GameRun OpenConfigPanel(bool web)
    {
        var run = new GameRun();
        if (web)
            run.StartWeb();
        run.StartUnit();
        Assert.True(run.Shows("Connected to 127.0.0.1"));
        Assert.Equal("", Commands.Run("click Canvas/MainMenu/m_config_button"));
        Assert.True(run.Shows(k_general + "m_nickname"));
        return run;
    }

    static string PlayerInfo() =>
        s_http.GetStringAsync("http://127.0.0.1:8090/player-info?playerId=" + Elronia2.GetInstance().GetPlayerId()).Result;

    static string Received(DrumUnit unit, byte type) =>
        Encoding.UTF8.GetString(unit.GetReceived().Last(m => m.type == type).payload).TrimEnd('\0');

    /// <summary>Picks the country named on a row of the popup that the country button opens.</summary>
    static void PickCountry(GameRun run, string name)
    {
        Assert.Equal("", Commands.Run("click " + k_general + "m_country_button"));
        Assert.True(run.Shows("Button \"" + name + "\""));
        var rows = run.Screen.Split('\n').Where(l => l.StartsWith("Canvas/SelectCountryPopup(Clone)/")).ToList();
        Assert.EndsWith("Button \"None\" interactable", rows[0]);
        Assert.True(rows.IndexOf(rows.First(l => l.Contains("\"Afghanistan\""))) < rows.IndexOf(rows.First(l => l.Contains("\"Zimbabwe\""))));
        Assert.Equal("", Commands.Run("click " + rows.First(l => l.Contains("\"" + name + "\"")).Split("  ")[0]));
        PlayerLoop.RunFor(0.5f);
    }

    [Fact]
    public void NicknameAndCountryReachTheUnitAndTheLeaderboard()
    {
        using var run = OpenConfigPanel(web: true);
        Assert.Contains("\"Select country...\"", run.Line(k_general + "m_country_button"));

        Commands.Run("set " + k_general + "m_nickname Drummer42");
        PickCountry(run, "Germany");
        Assert.Contains("\"        Germany\"", run.Line(k_general + "m_country_button"));
        Assert.True(PlayerLoop.RunUntil(() => PlayerInfo() == "{\"nickname\":\"Drummer42\",\"countryCode\":\"DE\"}", 5));
        Assert.Equal("Drummer42", Received(run.Unit, 87));
        Assert.Equal("DE", Received(run.Unit, 124));

        // The unit keeps them: they are back after a reconnect (the panel closes with the connection).
        run.Unit.Stop();
        Assert.True(run.Shows("Waiting for connection"));
        Assert.True(PlayerLoop.RunUntil(() => !run.Screen.Contains("ConfigPanel"), 2));
        run.Unit.Start();
        Assert.True(run.Shows("Connected to 127.0.0.1"));
        Commands.Run("click Canvas/MainMenu/m_config_button");
        Assert.True(run.Shows("\"        Germany\""));
        Assert.Contains("\"Drummer42\"", run.Line(k_general + "m_nickname"));

        // "None" clears the country.
        PickCountry(run, "None");
        Assert.Contains("\"Select country...\"", run.Line(k_general + "m_country_button"));
        Assert.Equal("", Received(run.Unit, 124));
    }

    [Fact]
    public void AtSyncAnUnsetCountryComesFromTheRegionAndTheLeaderboardGetsTheUnitsInfo()
    {
        var culture = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            CultureInfo.CurrentCulture.ClearCachedData();
            using var run = new GameRun();
            run.StartWeb();
            var unit = run.StartUnit();
            Assert.True(run.Shows("Connected to 127.0.0.1"));
            Assert.Equal("DE", Received(unit, 124));
            Assert.True(PlayerLoop.RunUntil(() => PlayerInfo() == "{\"nickname\":\"Player\",\"countryCode\":\"DE\"}", 5));

            // Other info on the leaderboard is set back to the unit's at the next sync.
            var body = "{\"playerId\":\"" + Elronia2.GetInstance().GetPlayerId() + "\",\"nickname\":\"Other\",\"countryCode\":\"FR\"}";
            s_http.PostAsync("http://127.0.0.1:8090/set-player-info", new StringContent(body)).Wait();
            unit.Stop();
            Assert.True(run.Shows("Waiting for connection"));
            Assert.Contains("Other", PlayerInfo());
            unit.Start();
            Assert.True(PlayerLoop.RunUntil(() => PlayerInfo() == "{\"nickname\":\"Player\",\"countryCode\":\"DE\"}", 10));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentCulture.ClearCachedData();
        }
    }

    [Fact]
    public void WithTheLeaderboardDownNicknameAndCountryStillReachTheUnit()
    {
        using var run = OpenConfigPanel(web: false);
        Commands.Run("set " + k_general + "m_nickname Offline");
        PickCountry(run, "Japan");
        Assert.Contains("\"        Japan\"", run.Line(k_general + "m_country_button"));
        Assert.Equal("Offline", Received(run.Unit, 87));
        Assert.Equal("JP", Received(run.Unit, 124));
    }
}
