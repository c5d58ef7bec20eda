using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Lessons: the level01 scene's Level01, Lesson and Notation on the lesson files, played along with
// hits typed at the unit stand-in at chosen song times.
public class LessonTests
{
    const int KICK = 0, SNARE = 1; // the ids of the unit's standard kit (Default.a2k), tracks 0 and 2
    const string k_next = "Canvas/Next Button";

    /// <summary>The lesson scene on lesson 1 of the shipped lessons (or of the files given), connected to the unit, once Level01 is ready.</summary>
    static GameRun OpenLesson(params (string name, byte[] bytes)[] files)
    {
        var run = new GameRun();
        run.StartUnit();
        Assert.True(run.Shows("Connected to "));
        var folder = Elronia2.GetInstance().GetPath("lessons");
        Directory.CreateDirectory(folder);
        foreach (var shipped in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "lessons"), "*.dat"))
            File.Copy(shipped, Path.Combine(folder, Path.GetFileName(shipped)));
        foreach (var file in files)
            File.WriteAllBytes(Path.Combine(folder, file.name), file.bytes);
        Level01.m_lesson_num = 1;
        Commands.Run("scene level01");
        Assert.True(run.Shows("Canvas/Page Num Text  Text \"1 / "));
        // Level01 takes keys once the unit has reported the kit's voices loaded; it then shows its FPS
        Assert.True(run.Shows("Level01/m_text  Text \"FPS: "));
        return run;
    }

    /// <summary>A lesson file: a title page and a play page of one snare note a beat, in bars of the lengths given.</summary>
    static byte[] LessonFile(string title, int[] bar_lengths, float[] beatstamps = null)
    {
        var notation = new MemoryStream();
        var n = new BinaryWriter(notation);
        var data = new MemoryStream();
        n.Write(0); n.Write(0.0f); n.Write(150.0f); n.Write(1.0f); n.Write(0);  // no song, 150 bpm, time scale 1, no count-in
        n.Write(beatstamps?.Length ?? 0);
        foreach (var t in beatstamps ?? new float[0])
            n.Write(t);
        n.Write(23);
        for (int k = 0; k < 23; k++)
            n.Write(2.0f);
        n.Write(1u << 2);                                                       // the snare's track
        n.Write(bar_lengths.Length);
        foreach (var length in bar_lengths)
        {
            n.Write(1.0f); n.Write(1.0f); n.Write(length);
            for (int k = 0; k < length; k++)
            {
                n.Write((int)data.Length); n.Write(8.0f);
                data.Write(new byte[] { 1, 0, 2, 100, 0 });                      // one note on the beat
            }
        }
        n.Write(1); n.Write(0); n.Write(0); n.Write(0); n.Write(bar_lengths.Length - 1); // a strip of every bar, blank
        n.Write((int)data.Length); n.Write(data.ToArray());

        var file = new MemoryStream();
        var w = new BinaryWriter(file);
        void Text(string s) { w.Write(Encoding.UTF8.GetByteCount(s)); w.Write(Encoding.UTF8.GetBytes(s)); }
        Text(title); Text("Default.a2k");
        w.Write(1); w.Write(0); w.Write((int)notation.Length);
        w.Write((int)notation.Length); w.Write(notation.ToArray());
        w.Write(0);                                                             // no images
        w.Write(2);
        w.Write(-1); w.Write(0); Text(title);
        w.Write(0); w.Write(1); w.Write(-1.0f); w.Write(-1.0f); w.Write(100.0f); w.Write(0); Text("Play");
        return file.ToArray();
    }

    /// <summary>Types a hit at the unit when its song time reaches the time given (frames run until shortly before).</summary>
    static void HitAt(GameRun run, float song_time, int id)
    {
        Assert.True(PlayerLoop.RunUntil(() => run.Unit.SongTime() >= song_time - 0.25f, 15));
        while (run.Unit.SongTime() < song_time)
            Thread.Yield();
        run.Unit.Hit(id, (byte)(id == KICK ? 3 : 1), 5.0f);
    }

    static string Count(GameRun run, string grade) =>
        Regex.Match(run.Line("Canvas/Text"), @"(\d{5})<color=""black""></b> <size=60%>" + grade).Groups[1].Value;

    static void Turn(GameRun run, string command, string page)
    {
        Assert.Equal("", Commands.Run(command));
        Assert.True(run.Shows("Canvas/Page Num Text  Text \"" + page + "\"", 3), command);
    }

    [Fact]
    public void ALessonsPagesTurnByKeysButtonsAndGesturesAndCVAndSetLessonChooseTheInstalledLesson()
    {
        using var run = OpenLesson();
        Assert.Contains("Canvas/Title  Text \"Lesson 1: Kick and Snare\"", run.Screen);
        Assert.EndsWith("not-interactable", run.Line("Canvas/Prev Button"));
        Turn(run, "key X", "2 / 2");
        Turn(run, "key Z", "1 / 2");
        Turn(run, "click " + k_next, "2 / 2");
        Turn(run, "click Canvas/Prev Button", "1 / 2");
        run.Unit.Command("gesture 3");
        Assert.True(run.Shows("Text \"2 / 2\"", 3));
        run.Unit.Command("gesture 1");
        Assert.True(run.Shows("Text \"1 / 2\"", 3));

        // V and C step through the shipped lessons, each on its title page
        for (int n = 2; n <= 11; n++)
        {
            Commands.Run("key V");
            Assert.True(run.Shows("Canvas/Title  Text \"Lesson " + n + ": ", 3), "lesson " + n);
            Assert.Contains("Canvas/Page Num Text  Text \"1 / 2\"", run.Screen);
        }
        Commands.Run("key C");
        Assert.True(run.Shows("Canvas/Title  Text \"Lesson 10: Bars of Two and Three\"", 3));
        Commands.Run("call SetLesson.SetLessonNumber 2");
        Commands.Run("scene level01");
        Assert.True(run.Shows("Canvas/Title  Text \"Lesson 2: Snare on Every Beat\"", 3));
    }

    [Fact]
    public void APlayPageGradesTheUnitsHitsFailsAndItsReplayPasses()
    {
        using var run = OpenLesson();
        Commands.Run("click " + k_next);
        // the count-in: a bar of 4 at 120 bpm before the first note; notes on every beat (0.5 s)
        Assert.True(PlayerLoop.RunUntil(() => run.Unit.SongTime() > -2.0f && run.Unit.SongTime() < 0, 3));
        Assert.True(run.Shows("Canvas/Corner Text  Text \"   = 120\\n- / 3\"", 1));
        Assert.True(Commands.Find("Canvas/Digit").activeSelf);

        HitAt(run, 0.0f, KICK);            // on time: PERFECT
        HitAt(run, 0.5f - 0.075f, SNARE);  // early
        HitAt(run, 1.0f + 0.075f, KICK);   // late
        HitAt(run, 1.5f + 0.12f, SNARE);   // too far off: MISSED
        HitAt(run, 2.0f, SNARE);           // the wrong drum: MISHIT (and the kick is MISSED)
        Assert.True(run.Shows("FAILED!", 8));
        Assert.Equal(new[] { "00001", "00001", "00001", "00001", "00007" },
            new[] { "PERFECT", "EARLY", "LATE", "MISHIT", "MISSED" }.Select(g => Count(run, g)));
        Assert.Contains("Hit: <size=120%>30.00%", run.Line("Canvas/Text"));
        var lesson = Commands.Find("Canvas/Lesson").GetComponent<Lesson>();
        Assert.Same(lesson.m_replay_button_tex, Commands.Find(k_next).GetComponent<RawImage>().texture);

        // once the unit has stopped the lesson, replay repeats the page; every note on time passes
        Assert.True(PlayerLoop.RunUntil(() => run.Unit.SongTime() < -999, 2));
        PlayerLoop.RunFor(0.2f);
        Assert.Equal("", Commands.Run("click " + k_next));
        Assert.True(run.Shows("Canvas/Corner Text  Text \"   = 120\\n- / 3\"", 3));
        var beats = new[] { KICK, SNARE, KICK, SNARE, KICK, SNARE, KICK, SNARE, KICK, SNARE };
        for (int k = 0; k < beats.Length; k++)
            HitAt(run, k * 0.5f, beats[k]);
        Assert.True(run.Shows("PASSED!", 3));
        Assert.Equal("00010", Count(run, "PERFECT"));
        Assert.Equal("00000", Count(run, "MISSED"));
        Assert.Same(lesson.m_next_button_tex, Commands.Find(k_next).GetComponent<RawImage>().texture);
        Assert.EndsWith(" interactable", run.Line(k_next));
    }

    [Fact]
    public void NotationFollowsBeatstampsAcrossBarsOfDifferentLengths()
    {
        // variable tempo: 9 beats in bars of 2, 4 and 3, each bar's previous bar of another length
        var beatstamps = new[] { 0.0f, 0.4f, 0.8f, 1.15f, 1.5f, 1.85f, 2.2f, 2.6f, 3.0f, 3.4f };
        using var run = OpenLesson(("lesson02.dat", LessonFile("Variable", new[] { 2, 4, 3 }, beatstamps)));
        Commands.Run("key V");
        Assert.True(run.Shows("Canvas/Title  Text \"Variable\"", 3));
        Commands.Run("click " + k_next);
        Assert.True(PlayerLoop.RunUntil(() => run.Unit.SongTime() > -1, 3));
        foreach (var t in beatstamps.Take(9))
            HitAt(run, t, SNARE);
        Assert.True(run.Shows("PASSED!", 3));
        Assert.Equal("00009", Count(run, "PERFECT"));
        Assert.Equal("00000", Count(run, "MISHIT"));
    }

    [Fact]
    public void HAndLToggleLimbsAndCharacterPSavesAScreenshotAndLeavingStopsTheLesson()
    {
        using var run = OpenLesson();
        Assert.True(PlayerLoop.RunUntil(() => GameObject.Find("Left_foot") != null, 5));
        var hand = Commands.Find("Drumkit/Left_stick/hand");
        Commands.Run("key H");
        Assert.True(PlayerLoop.RunUntil(() => !hand.activeSelf && !Commands.Find("Drumkit/Left_foot").activeSelf, 1));
        Commands.Run("key L");
        Assert.True(PlayerLoop.RunUntil(() => Commands.Find("Drumkit/Character").activeSelf, 1));
        // the feet stay hidden behind the character while the unit's markers move them
        run.Unit.Command("markers 0.2 0.8 0.3 0 0 0 0 -0.3 0.8 0.3 0 0 0 0 2 2 0 0.5 0 0 0 0.5 0");
        Assert.True(PlayerLoop.RunUntil(() => Commands.Find("Drumkit/Left_stick").transform.localPosition == new Vector3(0.2f, 0.8f, 0.3f), 3));
        Assert.False(Commands.Find("Drumkit/Left_foot").activeSelf || Commands.Find("Drumkit/Right_foot").activeSelf);

        File.Delete("screenshot.png");
        Commands.Run("key P");
        Assert.True(PlayerLoop.RunUntil(() => File.Exists("screenshot.png"), 1));
        Assert.Equal(0x89, File.ReadAllBytes("screenshot.png")[0]);
        File.Delete("screenshot.png");

        Commands.Run("click " + k_next);
        Assert.True(PlayerLoop.RunUntil(() => run.Unit.SongTime() > -3, 3));
        Commands.Run("key Escape");
        Assert.True(run.Shows("Canvas/MainMenu", 5));
        Assert.True(PlayerLoop.RunUntil(() => run.Unit.SongTime() < -999, 2));
        Assert.Contains(run.Unit.GetReceived(), m => m.type == 73);
    }
}
