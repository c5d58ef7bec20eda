using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

// Exporting a recording the unit made: Save WAV and Save MP4 from the Files panel's Recordings tab
// (the unit renders the WAV, MovieRecorder replays the .a2r and pipes frames to the machine's
// ffmpeg), and MovieRecorder's reader and its exits.
public class ExportTests
{
    const string k_tab = "Canvas/FilesPanel(Clone)/RecordingsTab/";
    const string k_wav = "Canvas/SaveWavPopup(Clone)/";

    /// <summary>Connected; the unit has recorded recordings/take.a2r: a hit, a marker packet, a foot hit.</summary>
    static GameRun Recorded(out string a2r)
    {
        var run = new GameRun();
        run.StartUnit();
        Assert.True(run.Shows("Connected to "));
        Elronia2.GetInstance().StartRecording("take");
        Assert.True(PlayerLoop.RunUntil(() => run.Unit.GetReceived().Any(m => m.type == 68), 3));
        run.Unit.Command("hit 1 1 5");
        run.Unit.Command("markers 0.2 0.8 0.3 0.1 0.2 0.1 0.2 -0.3 0.8 0.3 -0.1 0.2 -0.1 0.2 3 3 0 0.5 0 0 0 0.5 0.9");
        PlayerLoop.RunFor(0.5f);
        run.Unit.Command("hit 0 3 8");
        Elronia2.GetInstance().StopRecording();
        var path = a2r = Path.Combine(run.UnitFolder, "recordings", "take.a2r");
        Assert.True(PlayerLoop.RunUntil(() => File.Exists(path) && Elronia2.GetInstance().GetRecordingInfos().Count == 1, 3));
        return run;
    }

    static float Duration(string a2r) => BitConverter.ToSingle(File.ReadAllBytes(a2r), 8);

    static void Save(string button, string path)
    {
        Commands.Run("click Canvas/MainMenu/m_files_button");
        PlayerLoop.RunFor(0.3f);
        Commands.Run("click " + k_tab + button);
        Commands.Run(("dialog " + path).Trim());
    }

    static bool HitQueued(int idx) => PlayerLoop.RunUntil(() => Elronia2.GetInstance().GetHitQueue().Any(h => h.idx == idx), 3);

    /// <summary>An ffmpeg this process started has not exited yet (/proc/PID/stat: "PID (NAME) STATE PPID ...").</summary>
    static bool FfmpegRuns() => Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)).Select(d => Path.Combine(d, "stat")).Any(stat =>
        {
            try
            {
                var text = File.ReadAllText(stat);
                var rest = text.Substring(text.LastIndexOf(')') + 2).Split(' ');
                return text.Contains(" (ffmpeg) ") && rest[1] == Environment.ProcessId.ToString() && rest[0] != "Z";
            }
            catch (IOException) { return false; }
        });

    [Fact]
    public void SaveWavRendersTheRecordingOnTheUnitAndDownloadsItCancelStopsIt()
    {
        using var run = Recorded(out var a2r);
        var wav = Path.Combine(run.Folder, "take.wav");
        var dump = Path.Combine(run.UnitFolder, "temp", "dump.wav");

        // the dialog cancelled: nothing
        Save("m_save_wav_button", "");
        PlayerLoop.RunFor(0.3f);
        Assert.DoesNotContain("SaveWavPopup", run.Screen);

        // Cancel while the unit renders stops it there
        Commands.Run("click " + k_tab + "m_save_wav_button");
        Commands.Run("dialog " + wav);
        Assert.True(run.Shows(k_wav + "m_label_text  Text \"1/2 Rendering .wav file... "));
        Commands.Run("click " + k_wav + "Cancel");
        Assert.True(PlayerLoop.RunUntil(() => run.Unit.GetReceived().Any(m => m.type == 79), 3));
        PlayerLoop.RunFor(1);
        Assert.False(File.Exists(dump));
        Assert.False(File.Exists(wav));

        // saved: the unit's rendering, then the download; the WAV lasts as long as the recording
        Commands.Run("click " + k_tab + "m_save_wav_button");
        Commands.Run("dialog " + wav);
        Assert.True(run.Shows(k_wav + "m_label_text  Text \"2/2 Transferring .wav file... "));
        Assert.True(PlayerLoop.RunUntil(() => !run.Screen.Contains("SaveWavPopup") && !File.Exists(dump), 5));
        var bytes = File.ReadAllBytes(wav);
        Assert.InRange(BitConverter.ToInt32(bytes, 40) / (float)BitConverter.ToInt32(bytes, 28), Duration(a2r) - 0.001f, Duration(a2r) + 0.001f);
    }

    [Fact]
    public void MovieRecorderReadsTheUnitsRecordingAndWithoutFfmpegOrWhenItEndsEarlyLeavesLiveHitsOn()
    {
        using var run = Recorded(out var a2r);
        var recorder = Elronia2.GetInstance().gameObject.AddComponent<MovieRecorder>();
        object Field(string name) => typeof(MovieRecorder).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(recorder);
        Assert.True((bool)typeof(MovieRecorder).GetMethod("LoadRecording", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(recorder, new object[] { a2r }));
        Assert.Equal(3, Field("m_num_events"));
        Assert.Equal(Duration(a2r), Field("m_duration"));
        Assert.Equal(2 * (8 + 18) + 8 + 88, ((byte[])Field("m_event_buf")).Length);

        // no ffmpeg where MovieRecorder runs it: the dump ends and live hits reach the kit again
        Environment.SetEnvironmentVariable("UNITY_DATA_PATH", Path.Combine(run.Folder, "no-ffmpeg"));
        Elronia2.GetInstance().SaveFrames(a2r, Path.Combine(run.Folder, "take.mp4"));
        PlayerLoop.RunFor(0.3f);
        Environment.SetEnvironmentVariable("UNITY_DATA_PATH", null);
        Assert.False(MovieRecorder.IsDumping());
        Assert.Equal(0, Time.captureFramerate);
        run.Unit.Command("hit 2 0 4");
        Assert.True(HitQueued(2));

        // ffmpeg reads the first frame, can't open the output and ends before the next: the dump ends too
        Elronia2.GetInstance().SaveFrames(a2r, Path.Combine(run.Folder, "no-folder", "take.mp4"));
        Assert.True(PlayerLoop.RunUntil(() => (int)Field("m_frames_written") == 1, 5));
        Assert.True(SpinWait.SpinUntil(() => !FfmpegRuns(), 5000));
        Assert.True(PlayerLoop.RunUntil(() => !MovieRecorder.IsDumping(), 5));
        Assert.Equal(0, Time.captureFramerate);
        run.Unit.Command("hit 3 1 4");
        Assert.True(HitQueued(3));
    }

    [Fact]
    public void SaveMp4RendersTheRecordingWithItsAudioThroughFfmpegAndHandsHitsBack()
    {
        using var run = Recorded(out var a2r);
        Elronia2.GetInstance().SetMp460Fps(true);
        Elronia2.GetInstance().SetMp4MblurSamples(2);
        var mp4 = Path.Combine(run.Folder, "take.mp4");
        Save("m_save_mp4_button", mp4);
        Assert.True(run.Shows("Canvas/SaveMp4Popup(Clone)/m_label_text  Text \"5/5 Rendering frames... ", 20));
        // the frames put the middle of the kit's outer edges at the middle of the capture (its outermost pieces, the hi-hats and the ride, differ in width)
        Assert.Equal(0.5f, GameRun.KitMiddle(Commands.Find("Drumkit")), 3);
        // the recording's hits replay through the kit while the frames render
        Assert.True(PlayerLoop.RunUntil(() => MovieRecorder.IsDumping() && Elronia2.GetInstance().GetHitQueue().Any(h => h.idx == 1), 5));
        Assert.True(PlayerLoop.RunUntil(() => !run.Screen.Contains("SaveMp4Popup"), 30));

        var ffprobe = Process.Start(new ProcessStartInfo("ffprobe", "-v error -show_entries format=duration:stream=codec_type,r_frame_rate -of csv=p=0 \"" + mp4 + "\"") { RedirectStandardOutput = true });
        var info = ffprobe.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        ffprobe.WaitForExit();
        Assert.Equal(new[] { "video,60/1", "audio,0/0" }, info.Take(2));
        Assert.InRange(float.Parse(info[2], System.Globalization.CultureInfo.InvariantCulture), Duration(a2r) - 0.1f, Duration(a2r) + 0.1f);

        // the temp files are gone, live hits reach the kit again
        Assert.True(PlayerLoop.RunUntil(() => !File.Exists(Elronia2.GetInstance().GetPath("temp.wav")), 7));
        Assert.False(File.Exists(Elronia2.GetInstance().GetPath("temp.a2r")));
        Assert.False(File.Exists(Path.Combine(run.UnitFolder, "temp", "dump.wav")));
        run.Unit.Command("hit 2 0 4");
        Assert.True(HitQueued(2));

        // no ffmpeg, so no frame renders; the connection dropping then cancels the export: the popup
        // closes and the temp files go
        Environment.SetEnvironmentVariable("UNITY_DATA_PATH", Path.Combine(run.Folder, "no-ffmpeg"));
        Commands.Run("click " + k_tab + "m_save_mp4_button");
        Commands.Run("dialog " + mp4);
        Assert.True(run.Shows("Canvas/SaveMp4Popup(Clone)/m_label_text  Text \"5/5 Rendering frames... ", 20));
        run.Unit.Stop();
        Assert.True(PlayerLoop.RunUntil(() => !run.Screen.Contains("SaveMp4Popup") && !File.Exists(Elronia2.GetInstance().GetPath("temp.wav")), 10));
        Environment.SetEnvironmentVariable("UNITY_DATA_PATH", null);
        Assert.False(File.Exists(Elronia2.GetInstance().GetPath("temp.a2r")));
    }
}
