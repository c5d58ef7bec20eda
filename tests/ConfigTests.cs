using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using UnityEngine;
using UnityEngine.UI;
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
        Assert.True(run.Shows("Connected to "));
        Assert.Equal("", Commands.Run("click Canvas/MainMenu/m_config_button"));
        Assert.True(run.Shows(k_general + "m_nickname"));
        return run;
    }

    static string Run(string command)
    {
        // The command must give empty output. The 0.3 s of frames afterwards lets the change reach
        // the unit before the next step.
        var output = Commands.Run(command);
        Assert.Equal("", output);
        PlayerLoop.RunFor(0.3f);
        return output;
    }

    /// <summary>The unit goes away and comes back; the panel, closed with the connection, is opened again.</summary>
    static void Reconnect(GameRun run)
    {
        run.Unit.Stop();
        Assert.True(run.Shows("Waiting for connection"));
        // Restarts the same DrumUnit object, which keeps what it was sent before it stopped.
        run.Unit.Start();
        Assert.True(run.Shows("Connected to "));
        Run("click Canvas/MainMenu/m_config_button");
        Assert.True(run.Shows(k_general + "m_nickname"));
    }

    static string PlayerInfo() =>
        s_http.GetStringAsync("http://127.0.0.1:8090/player-info?playerId=" + Elronia2.GetInstance().GetPlayerId()).Result;

    /// <summary>
    /// Takes the newest message of the given type as UTF-8 text without its trailing NULs. Last
    /// throws if no such message came.
    /// </summary>
    static string Received(DrumUnit unit, byte type) =>
        Encoding.UTF8.GetString(unit.GetReceived().Last(m => m.type == type).payload).TrimEnd('\0');

    /// <summary>Picks the country named on a row of the popup that the country button opens.</summary>
    static void PickCountry(GameRun run, string name)
    {
        Assert.Equal("", Commands.Run("click " + k_general + "m_country_button"));
        Assert.True(run.Shows("Button \"" + name + "\""));
        // The popup's rows are the screen-dump lines under its clone.
        var rows = run.Screen.Split('\n').Where(l => l.StartsWith("Canvas/SelectCountryPopup(Clone)/")).ToList();
        // "None" must be the first row, and Afghanistan must come before Zimbabwe in the list.
        Assert.EndsWith("Button \"None\" interactable", rows[0]);
        Assert.True(rows.IndexOf(rows.First(l => l.Contains("\"Afghanistan\""))) < rows.IndexOf(rows.First(l => l.Contains("\"Zimbabwe\""))));
        // The object path is the part of the dump line before the first double space.
        Assert.Equal("", Commands.Run("click " + rows.First(l => l.Contains("\"" + name + "\"")).Split("  ")[0]));
        PlayerLoop.RunFor(0.5f);
    }

    [Fact]
    public void NicknameAndCountryReachTheUnitAndTheLeaderboard()
    {
        using var run = OpenConfigPanel(web: true);
        Assert.Contains("\"Select country...\"", run.Line(k_general + "m_country_button"));
        // The info that the sync and the opened panel send goes first (the app doesn't wait for it).
        PlayerLoop.RunFor(1.5f);

        // Setting the nickname alone reaches the leaderboard, without waiting for a country.
        Commands.Run("set " + k_general + "m_nickname Drummer42");
        Assert.True(PlayerLoop.RunUntil(() => PlayerInfo().Contains("Drummer42"), 5));
        PickCountry(run, "Germany");
        Assert.Contains("\"        Germany\"", run.Line(k_general + "m_country_button"));
        // The player info must match exactly: both fields, with the ISO code DE for Germany.
        Assert.True(PlayerLoop.RunUntil(() => PlayerInfo() == "{\"nickname\":\"Drummer42\",\"countryCode\":\"DE\"}", 5));
        // The unit gets the nickname as a type-87 message and the country code as a type-124
        // message.
        Assert.Equal("Drummer42", Received(run.Unit, 87));
        Assert.Equal("DE", Received(run.Unit, 124));

        // The unit keeps them: they are back after a reconnect (the panel closes with the connection).
        run.Unit.Stop();
        Assert.True(run.Shows("Waiting for connection"));
        // The panel closes on its own once the connection is lost.
        Assert.True(PlayerLoop.RunUntil(() => !run.Screen.Contains("ConfigPanel"), 2));
        run.Unit.Start();
        Assert.True(run.Shows("Connected to "));
        Commands.Run("click Canvas/MainMenu/m_config_button");
        Assert.True(run.Shows("\"        Germany\""));
        Assert.Contains("\"Drummer42\"", run.Line(k_general + "m_nickname"));

        // "None" clears the country.
        PickCountry(run, "None");
        Assert.Contains("\"Select country...\"", run.Line(k_general + "m_country_button"));
        // Picking "None" sends an empty country code to the unit.
        Assert.Equal("", Received(run.Unit, 124));
    }

    [Fact]
    public void AtSyncAnUnsetCountryComesFromTheRegionAndTheLeaderboardGetsTheUnitsInfo()
    {
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // With the culture set to de-DE, an unset country resolves to DE. The cached culture
            // data is cleared so the new region is read.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            CultureInfo.CurrentCulture.ClearCachedData();
            using var run = new GameRun();
            run.StartWeb();
            var unit = run.StartUnit();
            Assert.True(run.Shows("Connected to "));
            // The region's country reaches the unit during the first sync, with no panel opened.
            Assert.Equal("DE", Received(unit, 124));
            // An unchanged nickname reaches the leaderboard as "Player".
            Assert.True(PlayerLoop.RunUntil(() => PlayerInfo() == "{\"nickname\":\"Player\",\"countryCode\":\"DE\"}", 5));

            // Other info on the leaderboard is set back to the unit's at the next sync.
            var body = "{\"playerId\":\"" + Elronia2.GetInstance().GetPlayerId() + "\",\"nickname\":\"Other\",\"countryCode\":\"FR\"}";
            s_http.PostAsync("http://127.0.0.1:8090/set-player-info", new StringContent(body)).Wait();
            unit.Stop();
            Assert.True(run.Shows("Waiting for connection"));
            Assert.Contains("Other", PlayerInfo());
            unit.Start();
            // The reconnect's sync writes the unit's nickname and country back over "Other" and
            // "FR".
            Assert.True(PlayerLoop.RunUntil(() => PlayerInfo() == "{\"nickname\":\"Player\",\"countryCode\":\"DE\"}", 10));
        }
        finally
        {
            // Restores the culture for the tests that follow in the same process.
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

    [Fact]
    public void OptionsReachTheUnitAndShowTheStoredValuesWhenOpenedAgain()
    {
        using var run = OpenConfigPanel(web: false);
        string[] toggles = { "m_lefty_toggle", "m_lasers_toggle", "m_gestures_toggle", "m_choking_toggle", "m_mp4_60fps_toggle", "m_mp4_mblur_toggle", "m_autoconnect_toggle" };
        // These are the values each toggle should show after the reconnect, in the same order as
        // toggles.
        string[] stored = { "on", "off", "off", "off", "on", "on", "on" };
        for (int i = 0; i < toggles.Length; i++)
            Run("set " + k_general + toggles[i] + " " + stored[i]);
        Run("set " + k_general + "m_a2r_prefix take");
        // After these settings and the "take" prefix, the first byte of the last type-120 message
        // is 4. Turning motion blur off later makes it 1.
        Assert.Equal(4, run.Unit.GetReceived().Last(m => m.type == 120).payload[0]);

        Reconnect(run);
        for (int i = 0; i < toggles.Length; i++)
            Assert.Contains("Toggle " + stored[i], run.Line(k_general + toggles[i]));
        Assert.Contains("\"take\"", run.Line(k_general + "m_a2r_prefix"));

        Run("set " + k_general + "m_mp4_mblur_toggle off");
        Assert.Equal(1, run.Unit.GetReceived().Last(m => m.type == 120).payload[0]);
    }

    [Fact]
    public void WithFirmwareTheAppDoesNotAcceptOnlyTabOneIsUsable()
    {
        using var run = new GameRun();
        // Firmware 5 is below the v6 that the app asks for, so only the WiFi tab stays usable.
        run.StartUnit(firmware_version: 5);
        Assert.True(run.Shows("ERROR: this version of the app requires firmware v6"));
        Run("click Canvas/MainMenu/m_config_button");
        Assert.True(run.Shows("Canvas/ConfigPanel(Clone)/WiFi/m_join_hotspot_button"));
        Assert.DoesNotContain(k_general, run.Screen);
        foreach (var tab in new[] { "GeneralTab", "SyncTab", "LightingTab" })
            Assert.EndsWith("not-interactable", run.Line("Canvas/ConfigPanel(Clone)/" + tab));
        Assert.EndsWith(" interactable", run.Line("Canvas/ConfigPanel(Clone)/WiFiTab"));
    }

    [Fact]
    public void PairingCountsDownAndEndsWhenTheUnitPairsOrIsStopped()
    {
        using var run = OpenConfigPanel(web: false);
        Run("click " + k_general + "m_pairing_button");
        // The pairing popup counts down from 60 s.
        Assert.True(run.Shows("Pairing in progress (60s)"));
        Run("click Canvas/MessageBoxPopup(Clone)/m_ok_button");
        // Clicking Ok sends a type-108 message, and the popup goes away.
        Assert.Contains(run.Unit.GetReceived(), m => m.type == 108);
        Assert.True(PlayerLoop.RunUntil(() => !run.Screen.Contains("MessageBoxPopup"), 2));

        Run("click " + k_general + "m_pairing_button");
        Assert.True(run.Shows("Pairing in progress"));
        // A pair on the unit's side ends the countdown with the success message.
        run.Unit.Command("pair");
        Assert.True(run.Shows("Pairing successful!"));
        Assert.Contains("Button \"Ok\"", run.Line("Canvas/MessageBoxPopup(Clone)/m_ok_button"));
        try
        {
            // A second of the game's time a frame: the popup stays open past the minute from its start.
            Time.captureFramerate = 1;
            for (int i = 0; i < 61; i++)
                PlayerLoop.RunFrame();
            Assert.Contains("Pairing successful!", run.Screen);
        }
        finally
        {
            // Real-time frames are restored for the following tests.
            Time.captureFramerate = 0;
        }
    }

    [Fact]
    public void PairingThatNoDeviceAnswersTimesOut()
    {
        using var run = OpenConfigPanel(web: false);
        // The unit answers after 3 s of its own, but the app's 60 s of frame time passes first.
        run.Unit.m_pairing_seconds = 3;
        Run("click " + k_general + "m_pairing_button");
        try
        {
            // A second of the game's time a frame: a minute passes here before the unit's three seconds.
            Time.captureFramerate = 1;
            for (int i = 0; i < 61; i++)
                PlayerLoop.RunFrame();
            // The countdown must reach 0s and then give way to the timeout message.
            Assert.Contains("Pairing in progress (0s)", run.Screen);
            Assert.True(run.Shows("Pairing timed out."));
        }
        finally
        {
            Time.captureFramerate = 0;
        }
    }

    [Fact]
    public void WiFiChangesTheUnitsNetworksAndTheTabShowsThem()
    {
        const string wifi = "Canvas/ConfigPanel(Clone)/WiFi/";
        using var run = OpenConfigPanel(web: false);
        Run("click Canvas/ConfigPanel(Clone)/WiFiTab");
        Assert.Contains("\"Active connection: HomeNetwork\"", run.Line(wifi + "m_active_connection"));
        Run("set " + wifi + "m_ssid_to_add Cafe");
        Run("set " + wifi + "m_password secret");
        // The join is clicked without Run's 0.3 s wait, so the "Please wait" popup can still be
        // caught on screen.
        Assert.Equal("", Commands.Run("click " + wifi + "m_add_and_join_button"));
        Assert.True(run.Shows("Please wait while switching connection..."));
        Assert.True(PlayerLoop.RunUntil(() => !run.Screen.Contains("MessageBoxPopup"), 5));

        Assert.True(run.Shows("Connected to Cafe"));
        Run("click Canvas/MainMenu/m_config_button");
        Run("click Canvas/ConfigPanel(Clone)/WiFiTab");
        // The active network, Cafe, is listed first, and its Join button is disabled.
        Assert.Contains("\"Cafe\"", run.Line(wifi + "Ssid0/Name"));
        Assert.EndsWith("not-interactable", run.Line(wifi + "Ssid0/Join"));
        Assert.Contains("\"HomeNetwork\"", run.Line(wifi + "Ssid1/Name"));

        // Forgetting a network not in use only changes the list; the hotspot toggle is kept.
        Run("click " + wifi + "Ssid1/Forget");
        // Forgetting HomeNetwork empties the Ssid1 row.
        Assert.True(PlayerLoop.RunUntil(() => run.Line(wifi + "Ssid1/Name").Contains("\"\""), 2));
        Run("set " + wifi + "m_hotspot_toggle on");
        // Turning the hotspot on sends a type-106 message whose first byte is 1.
        Assert.Equal(1, run.Unit.GetReceived().Last(m => m.type == 106).payload[0]);

        Run("click " + wifi + "m_join_hotspot_button");
        Assert.True(run.Shows("Connected to Hotspot"));
        Run("click Canvas/MainMenu/m_config_button");
        Run("click Canvas/ConfigPanel(Clone)/WiFiTab");
        Assert.Contains("\"Active connection: Hotspot\"", run.Line(wifi + "m_active_connection"));
        // While the hotspot is the active connection, its join button is disabled, and the toggle
        // set before the switch is still on.
        Assert.EndsWith("not-interactable", run.Line(wifi + "m_join_hotspot_button"));
        Assert.Contains("Toggle on", run.Line(wifi + "m_hotspot_toggle"));
    }

    [Fact]
    public void SyncTabRunsTheMetronomeMarksHitsAndKeepsTheOffsets()
    {
        const string sync = "Canvas/ConfigPanel(Clone)/Sync/";
        using var run = OpenConfigPanel(web: false);
        Run("click Canvas/ConfigPanel(Clone)/SyncTab");
        var start = run.Unit.GetReceived().Last(m => m.type == 66).payload;
        // Opening the Sync tab sends a type-66 message whose payload starts with the float 100.
        Assert.Equal(100f, System.BitConverter.ToSingle(start, 0));

        var markers = Commands.Find(sync + "HitCursor_0").transform.parent.GetComponentsInChildren<RawImage>();
        // A hit whose last value is 1 marks nothing; one with 3 makes a marker visible.
        run.Unit.Command("hit 1 1 1");
        PlayerLoop.RunFor(0.3f);
        Assert.All(markers, m => Assert.Equal(0f, m.color.a));
        run.Unit.Command("hit 1 1 3");
        Assert.True(PlayerLoop.RunUntil(() => markers.Any(m => m.color.a > 0), 2));

        Run("set " + sync + "m_manual_sync_offset_toggle off");
        Assert.Contains("(auto network)", run.Line(sync + "m_text"));
        Run("set " + sync + "m_manual_sync_offset_toggle on");
        Run("click " + sync + "m_sync_offset_dragger/m_plus_button");
        Run("click " + sync + "m_sync_offset_dragger/m_plus_button");
        Run("click " + sync + "m_tv_offset_dragger/m_plus_button");
        // Two presses of plus on the network offset and one on the TV offset give 2 ms manual and
        // 1 ms.
        Assert.Contains("= <color=white>2 ms</color> <size=80%>(manual network)</size> + <color=white>1 ms</color>", run.Line(sync + "m_text"));

        Run("click Canvas/ConfigPanel(Clone)/Close");
        // Closing the panel sends a type-67 message.
        Assert.True(PlayerLoop.RunUntil(() => run.Unit.GetReceived().Any(m => m.type == 67), 2));

        Reconnect(run);
        Run("click Canvas/ConfigPanel(Clone)/SyncTab");
        Assert.Contains("Text \"2\"", run.Line(sync + "m_sync_offset_dragger"));
        Assert.Contains("Text \"1\"", run.Line(sync + "m_tv_offset_dragger"));
        Assert.Contains("Toggle on", run.Line(sync + "m_manual_sync_offset_toggle"));
    }

    [Fact]
    public void LightingTabShowsTheCameraStreamUntilThePanelCloses()
    {
        using var run = OpenConfigPanel(web: false);
        Run("click Canvas/ConfigPanel(Clone)/LightingTab");
        var lighting = Commands.Find("Canvas/ConfigPanel(Clone)/Lighting").GetComponent<ConfigPanel_Lighting>();
        // The private pixel array is read once by reflection, and the following waits watch that
        // same array.
        var pixels = (Color[])typeof(ConfigPanel_Lighting).GetField("m_pixels", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(lighting);
        // The stream has arrived once more than 1000 pixels are white.
        Assert.True(PlayerLoop.RunUntil(() => pixels.Count(p => p == Color.white) > 1000, 3));
        Assert.True(lighting.m_disk_lh.enabled && lighting.m_disk_rf.enabled);
        var position = lighting.m_disk_lh.rectTransform.anchoredPosition;
        Assert.True(PlayerLoop.RunUntil(() => lighting.m_disk_lh.rectTransform.anchoredPosition != position, 2));
        var frame = lighting.m_frame.rectTransform;
        // The frame's lower-left corner is its anchored position plus its rect origin, and the
        // upper-right corner is that plus its size.
        var low = frame.anchoredPosition + new Vector2(frame.rect.x, frame.rect.y);
        var high = low + frame.sizeDelta;
        foreach (var disk in new[] { lighting.m_disk_lh, lighting.m_disk_rh, lighting.m_disk_lf, lighting.m_disk_mf, lighting.m_disk_rf }.Select(d => d.rectTransform))
        {
            // Moves from the pivot to the middle of the disk. For example, pivot (0, 0), size (20,
            // 20) and position (100, 50) give a centre of (110, 60).
            var centre = disk.anchoredPosition + Vector2.Scale(new Vector2(0.5f, 0.5f) - disk.pivot, disk.sizeDelta);
            Assert.True(centre.x > low.x && centre.x < high.x && centre.y > low.y && centre.y < high.y, $"{disk.name} at {centre}");
        }

        Run("click Canvas/ConfigPanel(Clone)/Close");
        // Closing the panel sends a type-110 message, which ends the camera stream.
        Assert.True(PlayerLoop.RunUntil(() => run.Unit.GetReceived().Any(m => m.type == 110), 2));
    }
}
