using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Free play: level00 from the main menu's Play button, its kit and status, the Metronome and Music
// panels, the song controls, recording, mute, and the Help panel's usage statistics.
public class PlayTests
{
    /// <summary>
    /// Each prefix ends with a slash, so a control's path is the prefix followed directly by its
    /// name.
    /// </summary>
    const string k_level = "Canvas/Level00/";
    const string k_music = "Canvas/MusicPanel(Clone)/";
    const string k_metronome = "Canvas/MetronomePanel(Clone)/";

    /// <summary>A connected run whose unit has the songs (each 2 s long), in level00 once it is ready.</summary>
    static GameRun InLevel00(params string[] songs)
    {
        var run = new GameRun();
        // The song folders and files are in place before StartUnit is called below.
        Directory.CreateDirectory(Path.Combine(run.UnitFolder, "song_durations"));
        Directory.CreateDirectory(Path.Combine(run.UnitFolder, "songs"));
        foreach (var song in songs)
        {
            // A song file holds only a header tag. Its length comes from
            // song_durations/<name>.txt, here "2" seconds, which the Music panel shows as 0:02.
            File.WriteAllText(Path.Combine(run.UnitFolder, "songs", song), "RIFF");
            File.WriteAllText(Path.Combine(run.UnitFolder, "song_durations", song + ".txt"), "2");
        }
        run.StartUnit();
        Assert.True(run.Shows("Connected to "));
        Play(run);
        return run;
    }

    static void Play(GameRun run)
    {
        Assert.True(run.Shows("Canvas/MainMenu/m_play_button  Button \"Play\" interactable"));
        Commands.Run("click Canvas/MainMenu/m_play_button");
        // Waits for three things: the level shows on screen, the fader is ready, and the fader
        // canvas is hidden. Clicks sent before the fade ends could land on the fader.
        Assert.True(PlayerLoop.RunUntil(() => run.Screen.Contains(k_level) && SceneFader.s_ready_to_go && Faded(), 10));
    }

    static bool Faded() => !Commands.Find("SceneFaderCanvas").activeSelf;

    /// <summary>
    /// Payloads are NUL-padded strings, so only the text before the first NUL is kept.
    /// </summary>
    static string[] Received(GameRun run, byte type) =>
        run.Unit.GetReceived().Where(m => m.type == type).Select(m => Encoding.UTF8.GetString(m.payload).Split('\0')[0]).ToArray();

    static bool Got(GameRun run, byte type, float seconds = 5) => PlayerLoop.RunUntil(() => Received(run, type).Length > 0, seconds);

    [Fact]
    public void FreePlayShowsTheKitAndTheUnitsStateAndEscapeStopsEverythingOnTheWayBackToTheMenu()
    {
        using var run = InLevel00();
        // the player's kit (a mesh kit by its name); a kick hit dips its head
        var kit = Commands.Find("Drumkit");
        Assert.True(kit.activeSelf && !Commands.Find("SpriteKit").activeSelf);
        run.Unit.Command("hit 0 3 9");
        // A hit shows as the kick head's lowest vertex going below -0.001 in y.
        Assert.True(PlayerLoop.RunUntil(() => kit.transform.Find("KICK1_0/Head").GetComponent<MeshFilter>().sharedMesh.vertices.Min(v => v.y) < -0.001f, 3));
        // the camera puts the middle of the kit's outer edges at x 1005 of 1920 (its outermost pieces differ in width)
        Assert.Equal(1005 / 1920.0f, GameRun.KitMiddle(kit), 3);

        // a sprite kit by its name: the spinner shows the voices loading, then the kit
        Elronia2.GetInstance().LoadDrumkit("Sprite.a2k");
        Assert.True(run.Shows(k_level + "m_spinner_text  Text \""));
        Assert.True(PlayerLoop.RunUntil(() => Commands.Find("SpriteKit").activeSelf && !Commands.Find(k_level + "m_spinner").activeSelf, 5));
        Assert.False(kit.activeSelf);

        // the Bluetooth track, then the metronome, in the status text
        run.Unit.Command("track 125.6 Song Of The Unit");
        // 125.6 s is 2:05.6, which is shown rounded as [2:06].
        Assert.True(run.Shows(k_level + "m_status_text  Text \"\"Song Of The Unit\" [2:06]\""));
        Elronia2.GetInstance().StartMetronome();
        Assert.True(run.Shows(k_level + "m_status_text  Text \"120 BPM\""));
        Assert.True(Commands.Find(k_level + "Metronome/Bg").activeSelf);

        Commands.Run("key Escape");
        Assert.True(run.Shows("Canvas/MainMenu/m_play_button"));
        // Every one of these message types must reach the unit after Escape, each within 5 s.
        foreach (var stop in new byte[] { 46, 57, 67, 69 })
            Assert.True(Got(run, stop), "message " + stop);
    }

    [Fact]
    public void TheMetronomePanelSendsItsOptionsOnStartAndShowsThemAgainAfterAReconnect()
    {
        using var run = InLevel00();
        Commands.Run("click " + k_level + "Metronome");
        Assert.True(run.Shows(k_metronome + "m_bpm_text  Text \"120\""));
        // Slider 100 followed by BpmPlus gives the 101 that is checked in the start payload.
        Commands.Run("set " + k_metronome + "m_bpm_slider 100");
        Commands.Run("click " + k_metronome + "BpmPlus");
        Commands.Run("click " + k_metronome + "m_beats_per_bar_dragger/m_plus_button");
        Commands.Run("click " + k_metronome + "m_clicks_per_beat_dragger/m_plus_button");
        Commands.Run("set " + k_metronome + "m_swing_slider 33");
        Commands.Run("set " + k_metronome + "m_gap_bars_toggle true");
        Commands.Run("click " + k_metronome + "m_gap_bars_dragger/m_plus_button");
        Commands.Run("set " + k_metronome + "m_beat_dropout_toggle true");
        // Dropout slider step 6 shows as 30% and is sent as 0.3.
        Commands.Run("set " + k_metronome + "m_beat_dropout_slider 6");
        Commands.Run("set " + k_metronome + "m_gradual_dropout_toggle true");
        // Max BPM slider value 50 shows as 60.
        Commands.Run("set " + k_metronome + "m_max_bpm_slider 50");
        Commands.Run("click " + k_metronome + "m_tempo_changer_repetitions_dragger/m_minus_button");
        Assert.Contains("'Triplet Swing'", run.Screen);
        Assert.Contains(k_metronome + "m_max_bpm_text  Text \"60\"", run.Screen);
        Commands.Run("click " + k_metronome + "m_start_button");
        Assert.True(run.Shows(k_metronome + "m_start_button  Button \"Stop\""));
        Assert.True(Got(run, 65));
        // The first three of these types arrive in order 46, 57, 65, so the first two come before
        // the start message.
        Assert.Equal(new byte[] { 46, 57, 65 }, run.Unit.GetReceived().Select(m => m.type).Where(t => t == 46 || t == 57 || t == 65).Take(3));
        var start = new BinaryReader(new MemoryStream(run.Unit.GetReceived().Last(m => m.type == 65).payload));
        // The payload is read as: BPM float, beats-per-bar int, clicks-per-beat int, swing float,
        // four flag bytes, gap-bars int, then dropout float.
        Assert.Equal(new float[] { 101, 5, 2 }, new[] { start.ReadSingle(), start.ReadInt32(), start.ReadInt32() });
        Assert.Equal(0.665f, start.ReadSingle(), 3);
        Assert.Equal(new byte[] { 1, 1, 1, 0 }, start.ReadBytes(4));
        Assert.Equal(2, start.ReadInt32());
        Assert.Equal(0.3f, start.ReadSingle(), 3);
        Commands.Run("click " + k_metronome + "m_start_button");
        Assert.True(Got(run, 67));

        // a lost connection goes back to the menu; reconnected, the panel shows what the unit kept
        run.Unit.Stop();
        Assert.True(run.Shows("Waiting for connection"));
        run.StartUnit();
        Assert.True(run.Shows("Connected to "));
        Play(run);
        Commands.Run("click " + k_level + "Metronome");
        Assert.True(run.Shows(k_metronome + "m_bpm_text  Text \"101\""));
        foreach (var line in new[] { "m_beats_per_bar_dragger  Text \"5\"", "m_clicks_per_beat_dragger  Text \"2\"", "m_swing_text  Text \"33%\"",
            "m_gap_bars_toggle  Toggle on", "m_gap_bars_dragger  Text \"2\"", "m_beat_dropout_text  Text \"30%\"", "m_gradual_dropout_toggle  Toggle on",
            "m_min_bpm_text  Text \"60\"", "m_max_bpm_text  Text \"60\"", "m_tempo_changer_repetitions_dragger  Text \"3\"" })
            Assert.Contains(k_metronome + line, run.Screen);
    }

    /// <summary>
    /// "[i]" picks the i-th Song(Clone) row, counting from 0.
    /// </summary>
    static string Row(int i) => k_music + "m_scroll_rect/Content/Song(Clone)[" + i + "]";

    static void OpenMusic(GameRun run, string tab = null)
    {
        Commands.Run("click " + k_level + "Music");
        Assert.True(run.Shows(k_music + "Close"));
        if (tab != null)
            Commands.Run("click " + k_music + tab);
        // Gives the panel 0.3 s of frames before the caller reads or clicks it.
        PlayerLoop.RunFor(0.3f);
    }

    [Fact]
    public void TheMusicPanelSavesItsPlaylistOnCloseAndPlaysItStoppingTheMetronome()
    {
        using var run = InLevel00("a.wav", "b.wav", "c.wav");
        OpenMusic(run, "Tab_1");
        Assert.True(run.Shows(Row(2) + "/Enabled  Toggle on"));
        // Row 1 (b.wav) is disabled. Then c.wav is selected and moved up, which gives the order a,
        // c, b.
        Commands.Run("set " + Row(1) + "/Enabled false");
        Commands.Run("click " + Row(2));
        Commands.Run("click " + k_music + "m_move_up_button");
        Commands.Run("click " + k_music + "Close");
        var saved = Path.Combine(run.UnitFolder, "playlists", "1.txt");
        Assert.True(PlayerLoop.RunUntil(() => File.Exists(saved), 5));
        // Each saved line is the enabled flag followed by the song name. Tab_1 saves to 1.txt.
        Assert.Equal(new[] { "1 a.wav", "1 c.wav", "0 b.wav" }, File.ReadAllLines(saved));

        Elronia2.GetInstance().StartMetronome();
        // Reopening with no tab click still lists the saved order: row 2 is b.wav, which stays
        // disabled.
        OpenMusic(run);
        Assert.True(run.Shows(Row(2) + "  Button \"b.wav\" \"0:02\""));
        Assert.Contains(Row(2) + "/Enabled  Toggle off", run.Screen);
        Commands.Run("click " + k_music + "m_play_button");
        Assert.True(run.Shows(k_level + "m_status_text  Text \"\"c.wav\"\""));
        // Exactly one type-56 message was sent, and it names c.wav.
        Assert.Equal("c.wav", Received(run, 56).Single());
        // Starting a song while the metronome runs must send type 67.
        Assert.True(Got(run, 67));
        Assert.Contains(k_music + "m_play_button  Button \"Stop\"", run.Screen);
        Commands.Run("click " + Row(0));
        Assert.True(run.Shows(k_level + "m_status_text  Text \"\"a.wav\"\""));
        Commands.Run("click " + k_music + "m_play_button");
        Assert.True(Got(run, 57));
        Assert.True(run.Shows(k_music + "m_play_button  Button \"Play\""));
        // Once stopped, the status text is gone entirely.
        Assert.DoesNotContain("m_status_text", run.Screen);
    }

    [Fact]
    public void AfterTheMusicPanelWasOpenAReconnectSyncsAndTheMenuComesBack()
    {
        using var run = InLevel00("a.wav");
        OpenMusic(run);
        Assert.True(run.Shows(k_music + "m_scroll_rect/Content/Song(Clone)  Button \"a.wav\""));
        Commands.Run("click " + k_music + "Close");
        run.Unit.Stop();
        Assert.True(run.Shows("Waiting for connection"));
        run.StartUnit();
        Play(run);
    }

    [Fact]
    public void TheSongControlsPauseSkipSlowDownAndLoopThePlayingSongAndTheBarFollowsIt()
    {
        using var run = InLevel00("a.wav", "b.wav");
        OpenMusic(run);
        Commands.Run("click " + k_music + "m_play_button");
        Commands.Run("click " + k_music + "Close");
        Assert.True(run.Shows(k_level + "m_status_text  Text \"\"a.wav\"\""));
        var bar = Commands.Find(k_level + "m_progress_bar").GetComponent<RectTransform>();
        Assert.True(PlayerLoop.RunUntil(() => bar.sizeDelta.x > 100, 3));

        Commands.Run("click " + k_level + "Pause");
        Assert.True(Got(run, 58));
        // Two readings of the song time 0.3 s apart must be equal while paused.
        PlayerLoop.RunFor(0.2f);
        float paused = Elronia2.GetInstance().GetSongTimeServer();
        PlayerLoop.RunFor(0.3f);
        Assert.Equal(paused, Elronia2.GetInstance().GetSongTimeServer());
        Commands.Run("click " + k_level + "Pause");
        Assert.True(PlayerLoop.RunUntil(() => Elronia2.GetInstance().GetSongTimeServer() > paused, 3));

        Commands.Run("click " + k_level + "Next");
        Assert.True(run.Shows(k_level + "m_status_text  Text \"\"b.wav\"\""));
        // Gesture 1 from the unit goes back to the previous song.
        run.Unit.Command("gesture 1");
        Assert.True(run.Shows(k_level + "m_status_text  Text \"\"a.wav\"\""));

        // 70 %, looping from 0.5 s to 1 s of the 2 s song
        Commands.Run("click " + k_level + "Settings");
        // Speed slider step 4 shows as 70%.
        Commands.Run("set " + k_level + "SongSettings/Speed 4");
        Assert.Contains(k_level + "SongSettings/m_speed_text  Text \"70%\"", run.Screen);
        Commands.Run("set " + k_level + "SongSettings/Loop true");
        // Start and end are fractions of the 2 s song: 0.25 is 0.5 s and 0.5 is 1 s, which shows
        // as 0:01.
        Commands.Run("set " + k_level + "SongSettings/Start 0.25");
        Commands.Run("set " + k_level + "SongSettings/End 0.5");
        Assert.Contains(k_level + "SongSettings/m_end_time_text  Text \"0:01\"", run.Screen);
        // Waits for at least four type-64 messages before sampling.
        Assert.True(PlayerLoop.RunUntil(() => run.Unit.GetReceived().Count(m => m.type == 64) >= 4, 3));
        // At 70% the rate sent is 1 / 0.7 ≈ 1.429.
        Assert.Equal(1 / 0.7f, System.BitConverter.ToSingle(run.Unit.GetReceived().Last(m => m.type == 63).payload, 0), 3);
        // Twenty samples 0.1 s apart cover 2 s, which is more than three passes of the 0.5 s loop.
        var times = Enumerable.Range(0, 20).Select(i => { PlayerLoop.RunFor(0.1f); return Elronia2.GetInstance().GetSongTimeServer(); }).ToArray();
        // The loop bounds 0.5–1 s get 0.05 s of slack on each side.
        Assert.All(times, t => Assert.InRange(t, 0.45f, 1.05f));
        Assert.Contains(k_level + "m_status_text  Text \"\"a.wav\"\"", run.Screen);
    }

    [Fact]
    public void TheRecordButtonRecordsOnTheUnitAndTheRecordingsTabListsIt()
    {
        using var run = InLevel00();
        Commands.Run("click " + k_level + "Record");
        Assert.True(run.Shows(k_level + "m_recording_text  Text \"Recording \"rec_"));
        // Splitting Recording "rec_x.a2r" at the quotes gives ["… Text ", "Recording ",
        // "rec_x.a2r", …], so index 2 is the file name.
        var name = run.Line(k_level + "m_recording_text").Split('"')[2];
        Assert.True(Got(run, 68));
        Assert.Matches(@"^rec_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d\.a2r$", name);
        run.Unit.Command("hit 0 3 9");
        run.Unit.Command("markers 0.2 0.8 0.3 0.1 0.2 0.1 0.2 -0.3 0.8 0.3 -0.1 0.2 -0.1 0.2 3 3 0 0.5 0 0 0 0.5 0.9");
        PlayerLoop.RunFor(0.2f);
        Commands.Run("click " + k_level + "Record");
        Assert.True(PlayerLoop.RunUntil(() => !run.Screen.Contains(k_level + "m_recording_text"), 3));
        var path = Path.Combine(run.UnitFolder, "recordings", name);
        Assert.True(PlayerLoop.RunUntil(() => File.Exists(path), 3));
        // as MovieRecorder reads it: the tag, 2 events, the label, no thermometers, a hit then markers
        var r = new BinaryReader(new MemoryStream(File.ReadAllBytes(path)));
        Assert.Equal("A2R0", Encoding.ASCII.GetString(r.ReadBytes(4)));
        Assert.Equal(2, r.ReadInt32());
        r.ReadSingle();
        r.ReadBytes(r.ReadInt32());
        Assert.Equal(0, r.ReadInt32());
        r.ReadSingle();
        Assert.Equal(5, r.ReadInt32());
        r.ReadBytes(18);
        r.ReadSingle();
        Assert.Equal(6, r.ReadInt32());
        // Exactly 88 bytes must remain for the markers event. Any added or dropped field changes
        // this count.
        Assert.Equal(88, r.BaseStream.Length - r.BaseStream.Position);

        Commands.Run("key Escape");
        Assert.True(run.Shows("Canvas/MainMenu/m_files_button"));
        Commands.Run("click Canvas/MainMenu/m_files_button");
        // The Files list shows the name without ".a2r" (name[..^4]).
        Assert.True(run.Shows("Canvas/FilesPanel(Clone)/RecordingsTab/m_scroll_rect/Content/Item(Clone)  Button \"" + name[..^4] + "\""));
    }

    [Fact]
    public void TheMuteButtonsMuteAndUnmuteTheUnitAndShowWhichItIs()
    {
        var run = new GameRun();
        using (run)
        {
            run.StartUnit();
            Assert.True(run.Shows("Connected to "));
            var menu_mute = Commands.Find("Canvas/MainMenu/m_mute_button").GetComponent<MuteButton>();
            // While unmuted, the button shows the mute sprite, which is the action a click would
            // take.
            Assert.Equal(menu_mute.m_mute_sprite, menu_mute.GetComponent<Image>().sprite);
            Commands.Run("click Canvas/MainMenu/m_mute_button");
            Assert.True(Got(run, 101));
            Assert.Equal(1, run.Unit.GetReceived().Last(m => m.type == 101).payload[0]);
            Assert.Equal(menu_mute.m_unmute_sprite, menu_mute.GetComponent<Image>().sprite);

            Play(run);
            var mute = Commands.Find(k_level + "Mute").GetComponent<MuteButton>();
            // The mute state from the menu carries into the level button.
            Assert.Equal(mute.m_unmute_sprite, mute.GetComponent<Image>().sprite);
            Commands.Run("click " + k_level + "Mute");
            // An earlier type-101 message carrying 1 already exists, so Got would return at once.
            // This waits instead for the last one to carry 0.
            Assert.True(PlayerLoop.RunUntil(() => run.Unit.GetReceived().Last(m => m.type == 101).payload[0] == 0, 3));
            Assert.Equal(mute.m_mute_sprite, mute.GetComponent<Image>().sprite);
        }
    }

    [Fact]
    public void TheHelpPanelsStatsTabShowsTheUnitsStatisticsAndThoseSinceConnecting()
    {
        using var run = new GameRun();
        run.StartUnit();
        Assert.True(run.Shows("Connected to "));
        run.Unit.Command("hit 0 1 5");
        run.Unit.Command("hit 0 1 5");
        run.Unit.Command("hit 0 2 5");
        // Gives the unit 1 s to count the three hits before it stops.
        PlayerLoop.RunFor(1.0f);
        run.Unit.Stop();
        Assert.True(run.Shows("Waiting for connection"));
        run.StartUnit();
        Assert.True(run.Shows("Connected to "));
        run.Unit.Command("hit 0 0 5");
        Commands.Run("click Canvas/MainMenu/Help");
        var text = "";
        // Waits for the count from the hit after the reconnect, since the text can show before
        // that hit is counted.
        Assert.True(PlayerLoop.RunUntil(() => (text = Commands.Find("Canvas/HelpPanel(Clone)/StatsTab/m_text").GetComponent<TMPro.TMP_Text>().text).Contains("0 + 1  (25%)"), 5));
        var lines = text.Split('\n');
        Assert.Equal("2", lines[0]);
        // Four hits in all, so 2 hits show as 50% and 1 hit as 25%. The left number counts hits
        // before this connection, the right one hits since.
        Assert.Equal(new[] { "2 + 0  (50%)", "0 + 1  (25%)", "0 + 0  (0%)", "1 + 0  (25%)" }, lines[8..]);
    }
}
