using System;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

// The song games, played as a user plays them: level08 (blocks sliced by the sticks, the shipped
// song map) and level12 (drum hits on the shipped chart's notes), with the unit's song time.
public class SongGamesTests
{
    static GameRun Connected(string scene)
    {
        var run = new GameRun();
        run.StartUnit();
        Assert.True(run.Shows("Connected to "));
        Commands.Run("scene " + scene);
        Assert.True(run.Shows("Button \"basics"));
        Assert.True(PlayerLoop.RunUntil(() => SceneFader.s_ready_to_go, 5)); // the scene has started, its kit's voices loaded
        return run;
    }

    // stick tips at (lx, ly, 0) and (rx, ry, 0), pointing ahead; no foot on a pedal
    static string Markers(float lx, float ly, float rx, float ry) =>
        FormattableString.Invariant($"markers {lx} {ly} 0 0 0 0 0 {rx} {ry} 0 0 0 0 0 255 255 0 0 255 255 0 0 0");

    /// <summary>Frames run until just before the unit's song time; the rest passes without frames, so a hit then is stamped at that time.</summary>
    static void At(GameRun run, float time)
    {
        Assert.True(PlayerLoop.RunUntil(() => run.Unit.SongTime() >= time - 0.1f, 10));
        Assert.True(SpinWait.SpinUntil(() => run.Unit.SongTime() >= time, 1000));
    }

    [Fact]
    public void TheBlockSlicerScoresBlocksCutByTheirOwnHandsStickAndEndsWithTheScore()
    {
        using var run = Connected("level08");
        // the song ends at 5.5 s, before the last block (at 5 s) has passed
        System.IO.File.WriteAllText(System.IO.Path.Combine(run.UnitFolder, "song_durations", "basics.ogg.txt"), "5.5");
        Commands.Run("click Canvas/m_start_song_1_button");
        // the left stick where the first block (left hand, lane 1, layer 1) comes at 2 s
        run.Unit.Command(Markers(-0.15f, 0.415f, 1, 2));
        Assert.True(run.Shows("m_score_text  Text \"10\""));
        Assert.NotNull(Commands.Find("LeftSlicedBlock(Clone)"));
        Assert.StartsWith("basics.ogg\0", System.Text.Encoding.ASCII.GetString(run.Unit.GetReceived().Single(m => m.type == 45).payload));

        // the right hand's dot block at 3 s (lane 2, layer 1); then the left stick in the way of the
        // right hand's last block, which it doesn't cut
        run.Unit.Command(Markers(-0.15f, 0.415f, 0.15f, 0.415f));
        Assert.True(run.Shows("m_score_text  Text \"20\""));
        run.Unit.Command(Markers(0.45f, 0.665f, 1, 2));
        Assert.True(run.Shows("Game over - you scored 20 points!"));
        // the block still coming goes with the song, so the next song has only its own
        Assert.Equal(0, Commands.Find("Level08").transform.childCount);
    }

    [Fact]
    public void ChartDrumsScrollTheChosenDifficultyWithItsLyricsAndGoBackToSongSelectAtTheEnd()
    {
        using var run = Connected("level12");
        foreach (var difficulty in new[] { "Medium", "Hard", "Expert", "Easy", "Medium", "Hard", "Expert" })
        {
            Commands.Run("click Canvas/m_difficulty_button");
            Assert.Contains("\"" + difficulty + "\"", run.Line("Canvas/m_difficulty_button"));
        }
        Commands.Run("click Canvas/Song_basics");

        // 5 s ahead the whole chart is on the board: cymbal flags move a chord's pads to lanes 5-7;
        // 120 BPM, 3/4 from beat 8, 150 BPM from beat 8.5, the last note after the last whole beat
        Assert.True(PlayerLoop.RunUntil(() => run.Unit.SongTime() >= 1.8f, 10));
        var items = Commands.Find("Level12").GetComponentsInChildren<BoardItem>();
        Assert.Equal(new[] { "0 2.00", "5 2.00", "1 2.50", "3 3.00", "1 3.50", "7 4.00", "1 4.65", "6 5.25", "1 6.05", "0 6.65" },
            items.Where(i => i.m_type >= 0).OrderBy(i => i.m_time).ThenBy(i => i.m_type).Select(i => FormattableString.Invariant($"{i.m_type} {i.m_time:0.00}")));
        Assert.Equal(new[] { "2.00", "4.00", "5.25", "6.45" },
            items.Where(i => i.name == "Barline(Clone)" && i.m_time > 1).Select(i => i.m_time.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));

        // the snare (kit index 0) on its note: perfect; the phrase's sung syllables are coloured
        At(run, 2.5f);
        run.Unit.Hit(0, 1, 5);
        Assert.True(run.Shows("m_score_text  Text \"10\"", 2));
        Assert.Contains("Perfect: 1", run.Line("Canvas/m_score_debug_text"));
        Assert.True(run.Shows("m_lyrics_text  Text \"<color=#ff6600>Hello </color>drummer\"", 1));
        Assert.True(((RectTransform)Commands.Find("Canvas/m_song_progress_bar").transform).sizeDelta.x > 0);
        Assert.True(Commands.Find("Level12").GetComponent<UnityEngine.Video.VideoPlayer>().isPlaying);
        Assert.StartsWith("basics.mp3\0", System.Text.Encoding.ASCII.GetString(run.Unit.GetReceived().Single(m => m.type == 45).payload));

        Assert.True(run.Shows("m_home_button  Button \"Home\"", 8));
        Assert.DoesNotContain("m_back_button", run.Screen);
        Assert.DoesNotContain("m_score_text", run.Screen);
    }

    [Fact]
    public void ChartDrumsGradeHitsByTheirDistanceFromTheNoteAndBackStopsTheSong()
    {
        using var run = Connected("level12");
        for (int i = 0; i < 3; i++)
            Commands.Run("click Canvas/m_difficulty_button");
        Commands.Run("click Canvas/Song_basics");

        // the chord at 2 s passes unhit: two misses
        At(run, 2.4f);
        run.Unit.Hit(0, 1, 5); // snare 0.1 s early: +5
        At(run, 2.75f);
        run.Unit.Hit(3, 3, 5); // kick with no kick note near: a mishit
        At(run, 3.08f);
        run.Unit.Hit(2, 1, 5); // the blue pad 0.08 s late: +5
        At(run, 3.68f);
        run.Unit.Hit(0, 1, 5); // snare 0.18 s late: a miss, the combo goes
        PlayerLoop.RunFor(0.1f);
        Assert.Contains("\"10\"", run.Line("Canvas/m_score_text"));
        Assert.Contains("\"0\\n2\"", run.Line("Canvas/m_combo_text"));
        Assert.Contains("\"<color=green>Perfect: 0</color>\\nToo Late: 1\\nToo Early: 1\\n<color=red>Missed: 3</color>\\nMishit: 1\"", run.Line("Canvas/m_score_debug_text"));

        Commands.Run("click Canvas/m_back_button");
        Assert.True(run.Shows("m_home_button  Button \"Home\"", 2));
        Assert.True(PlayerLoop.RunUntil(() => run.Unit.SongTime() < 0, 2));
        Assert.Equal(0, Commands.Find("Level12").transform.childCount);
        Assert.False(Commands.Find("Level12").GetComponent<UnityEngine.Video.VideoPlayer>().isPlaying);
    }

    [Fact]
    public void TheShippedChartSongInfoAndBeatMapAreReadWhole()
    {
        var song = new Song();
        new SongLoader().Parse(Resources.Load<TextAsset>("level12_rbc/basics.chart").text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries), ref song);
        Assert.Equal(192u, song.data.info.resolution);
        Assert.Equal(new[] { 3, 5, 7, 13 }, new[] { song.data.notes.easy, song.data.notes.medium, song.data.notes.hard, song.data.notes.expert }.Select(n => n.Count));
        Assert.Equal(new[] { 66, 68, 67 }, song.data.notes.expert.Select(n => n.fred).Where(f => f > 4));
        Assert.Equal(new[] { "0 TS 4", "0 B 120000", "1536 TS 3", "1632 B 150000" }, song.data.syncTrack.Select(e => e.timestamp + " " + e.type + " " + e.value));
        Assert.Equal(new[] { 1, 3, -1 }, new[] { song.GetNextIdx(-1, "B"), song.GetNextIdx(1, "B"), song.GetNextIdx(3, "B") });
        Assert.Equal("\"lyric Hel-\"", song.data.events[2].name);
        Assert.Equal(960u, song.data.events[3].timestamp);

        var info = new SongInfo(Resources.Load<TextAsset>("level08_bsr/basics/info.dat").text);
        Assert.Equal(120f, info.beatsPerMinute);
        Assert.Equal("Easy.dat", info.difficultyBeatmapSets[0].difficultyBeatmaps[0].beatmapFilename);
        Assert.Equal(1, info.difficultyBeatmapSets[0].difficultyBeatmaps[0].difficultyRank);
        // the map's notes in time order (the file lists one out of order), dots among them
        var map = new BeatMap(Resources.Load<TextAsset>("level08_bsr/basics/Easy.dat").text);
        Assert.Equal(new[] { "4 0 1", "6 1 8", "8 0 8", "10 1 0" }, map.notes.Select(n => n.time + " " + n.type + " " + n.cutDirection));
    }
}
