/*
 * Each test seeds files into the unit's folder, starts and connects the unit, opens the Files
 * panel, and then drives the UI by hierarchy path through Commands. Text, Wav and A2z build the
 * bytes of the files to install, Write puts them on disk, and Install types a path or URL into the
 * General tab and waits for its status line to change. Results are then read back three ways:
 * files under unit/ and user/ in the run folder, lines of the rendered screen, and the message
 * types the unit received.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

// The Files panel's jobs, run as a user runs them: the main menu's Files button, the panel's
// buttons and fields, the file dialog, and the unit stand-in's folder.
public class FilesTests
{
    /// <summary>
    /// Prefix of the panel's hierarchy paths, used both as click and set targets and to find lines
    /// in run.Screen.
    /// </summary>
    const string k_panel = "Canvas/FilesPanel(Clone)/";
    const string k_general = k_panel + "GeneralTab/";

    /// <summary>Starts the unit with the given files in its folder and opens the Files panel.</summary>
    static GameRun OpenPanel(params (string path, byte[] content)[] unit_files)
    {
        var run = new GameRun();
        // Files are written before StartUnit, so they are already in the unit's folder when it
        // connects and the panel first lists them.
        foreach (var (path, content) in unit_files)
            Write(Path.Combine(run.Folder, "unit", path), content);
        run.StartUnit();
        Assert.True(run.Shows("Connected to "));
        Commands.Run("click Canvas/MainMenu/m_files_button");
        // Half a second of frames lets the panel open and fill its tabs before a test reads the
        // screen.
        PlayerLoop.RunFor(0.5f);
        return run;
    }

    internal static string Write(string path, byte[] content)
    {
        // Creates missing parent folders first, so nested paths like drumkits/Rock.a2k work.
        // Returning the path lets callers pass the result straight to Install.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// ASCII gives one byte per character, which the size checks rely on: "Default.a2s\n" is 12
    /// bytes and shows as "12.0 B".
    /// </summary>
    internal static byte[] Text(string text) => Encoding.ASCII.GetBytes(text);

    /// <summary>An .a2z package: header, then each command ('s' to the unit, 'b' to the unit and a local path, 'c' local only).</summary>
    internal static byte[] A2z(int firmware, int app, params (char cmd, string path, string dir, byte[] content)[] commands)
    {
        // BinaryWriter writes each int as four little-endian bytes, so the header is 16 bytes:
        // "A2Z0", firmware, app and the command count. Each command is then its char as a byte, a
        // zero byte, and length-prefixed path and content. The lengths come from string.Length,
        // which matches the byte count only because Text is ASCII. For example, ('s',
        // "drumkits/X.a2k", null, "x") takes 1+1+4+14+4+1 = 25 bytes.
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write(Text("A2Z0"));
        w.Write(firmware);
        w.Write(app);
        w.Write(commands.Length);
        foreach (var (cmd, path, dir, content) in commands)
        {
            w.Write((byte)cmd);
            w.Write((byte)0);
            w.Write(path.Length);
            w.Write(Text(path));
            // Only 'b' commands carry the second, local path, so the null dir passed with 's' and
            // 'c' is never read.
            if (cmd == 'b')
            {
                w.Write(dir.Length);
                w.Write(Text(dir));
            }
            w.Write(content.Length);
            w.Write(content);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Writes a 44-byte PCM header (format 1, mono, 8000 Hz, byte rate 16000, block align 2, 16
    /// bits) followed by data_bytes zero bytes. The file is therefore 44 + data_bytes long, so
    /// Wav(3000) is 3044 bytes.
    /// </summary>
    static byte[] Wav(int data_bytes)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write(Text("RIFF"));
        // The RIFF size counts everything after its own field: the 36 header bytes that follow
        // plus the data.
        w.Write(36 + data_bytes);
        w.Write(Text("WAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write(Text("data"));
        w.Write(data_bytes);
        w.Write(new byte[data_bytes]);
        return stream.ToArray();
    }

    static void Install(GameRun run, string url_or_path)
    {
        // The helper waits for any change of the status text rather than a set message, so it
        // serves successes and errors alike. An install whose status reads exactly as before fails
        // the wait after 10 seconds.
        var before = Status(run);
        Commands.Run("set " + k_general + "m_url " + url_or_path);
        Commands.Run("click " + k_general + "m_install_button");
        Assert.True(PlayerLoop.RunUntil(() => Status(run) != before, 10));
    }

    static string Status(GameRun run) => run.Line(k_general + "m_status_text");

    [Fact]
    public void MemoryUseShowsTheUnitsSpacePerKind()
    {
        // The kit file is 12 bytes and the song is Wav(3000), 3044 bytes, which gives the two
        // expected sizes.
        using var run = OpenPanel(("drumkits/Default.a2k", Text("Default.a2s\n")), ("songs/a.wav", Wav(3000)));
        Assert.Contains("\"12.0 B\"", run.Line(k_general + "m_drum_kits_memory_text"));
        Assert.Contains("\"" + UiHelpers.GetHumanReadableFileSize(3044) + "\"", run.Line(k_general + "m_songs_memory_text"));
        Assert.Contains("\"0.0 B\"", run.Line(k_general + "m_pieces_memory_text"));
        Assert.Contains("Memory Usage  (", run.Line(k_general + "m_memory_usage_title_text"));
    }

    [Fact]
    public void APackageInstallsEachFileOnTheUnitOrLocallyAndTheTabsShowThem()
    {
        using var run = OpenPanel();
        var kit = Text("Rock.a2s\nsnare.a2p\n" + new string('x', 10000)); // more than one chunk
        // The asserts below show where each command lands: 'c' goes under user/, 's' goes under
        // unit/, and 'b' goes to unit/ at its path and to user/ at its dir.
        var package = Write(Path.Combine(run.Folder, "kit.a2z"), A2z(1, 1,
            ('c', "local/readme.txt", null, Text("hello")), ('s', "drumkits/Rock.a2k", null, kit), ('b', "pieces/snare.a2p", "cache/snare.a2p", Text("SNARE"))));
        Install(run, package);

        Assert.Contains("Successfully installed \"kit.a2z\"", Status(run));
        Assert.Equal(kit, File.ReadAllBytes(Path.Combine(run.Folder, "unit/drumkits/Rock.a2k")));
        Assert.Equal("SNARE", File.ReadAllText(Path.Combine(run.Folder, "unit/pieces/snare.a2p")));
        Assert.Equal("SNARE", File.ReadAllText(Path.Combine(run.Folder, "user/cache/snare.a2p")));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(run.Folder, "user/local/readme.txt")));
        Assert.True(run.Shows("Button \"Rock\""));
        // The Pieces tab lists snare with the 5-byte size of "SNARE".
        Assert.Contains(run.Screen.Split('\n'), l => l.StartsWith(k_panel + "PiecesTab/m_scroll_rect/Content/Item(Clone)") && l.Contains("Button \"snare\" \"5.0 B\""));
    }

    [Fact]
    public void APackageOrSongDownloadedFromAUrlInstalls()
    {
        using var run = OpenPanel();
        run.StartWeb();
        // The package sits under the web folder at the same path the URL names.
        Write(Path.Combine(run.Folder, "web", "firmware", "kit.a2z"), A2z(1, 1, ('s', "drumkits/Web.a2k", null, Text("Web.a2s\n"))));
        Install(run, "https://elronia.example/firmware/kit.a2z");
        Assert.Contains("Successfully installed", Status(run));
        Assert.True(File.Exists(Path.Combine(run.Folder, "unit/drumkits/Web.a2k")));
        // The downloaded copy is removed once installed.
        Assert.True(PlayerLoop.RunUntil(() => !File.Exists(Path.Combine(run.Folder, "user/kit.a2z")), 2));
    }

    [Theory]
    [InlineData("new_firmware.a2z", 99, 1, "Error: firmware v99+ is required")]
    [InlineData("new_app.a2z", 1, 99, "Error: app v99+ is required")]
    [InlineData("not_a_package.a2z", -2, 0, "Error: invalid .a2z file")]
    [InlineData("not_a_song.mp3", 0, 0, "Error: invalid song file")]
    [InlineData("notes.txt", 0, 0, "Error: unsupported file type")]
    [InlineData("a_song_whose_name_is_far_too_long_to_be_kept_on_the_drum_unit_at_all.wav", 0, 0, "Error: file name must be less than 64 characters")]
    public void AFileThatCannotBeInstalledSaysWhy(string name, int firmware, int app, string message)
    {
        using var run = OpenPanel();
        // A firmware of -2 selects 16 bytes ("NOPE" and 12 zeros), the length of a package header
        // but with a different tag. Other .a2z names get a real package with the given versions,
        // and every other name gets plain text.
        var content = firmware == -2 ? Text("NOPE" + new string('\0', 12)) : name.EndsWith(".a2z") ? A2z(firmware, app, ('s', "drumkits/X.a2k", null, Text("x"))) : Text("hello world!");
        Install(run, Write(Path.Combine(run.Folder, name), content));
        Assert.Contains(message, Status(run));
        // Only packages here write X.a2k, so its absence shows that nothing from a refused package
        // was installed.
        Assert.False(File.Exists(Path.Combine(run.Folder, "unit/drumkits/X.a2k")));
    }

    [Fact]
    public void ASongIsCheckedSentToSongsListedAndRefusedWhenItIsThere()
    {
        using var run = OpenPanel();
        var song = Write(Path.Combine(run.Folder, "song.wav"), Wav(1600));
        Install(run, song);
        Assert.Contains("Successfully installed", Status(run));
        Assert.True(File.Exists(Path.Combine(run.Folder, "unit/songs/song.wav")));
        Assert.True(PlayerLoop.RunUntil(() => run.Screen.Contains("Button \"song.wav\""), 5));

        // The same file again is refused, because song.wav is now on the unit.
        Install(run, song);
        Assert.Contains("Song \"song.wav\" aleady exists", Status(run));
    }

    [Fact]
    public void BrowseInstallsEachChosenFileAndCancelDoesNothing()
    {
        using var run = OpenPanel();
        var song = Write(Path.Combine(run.Folder, "b.wav"), Wav(100));
        var package = Write(Path.Combine(run.Folder, "a.a2z"), A2z(1, 1, ('s', "pieces/tom.a2p", null, Text("TOM"))));

        Commands.Run("click " + k_general + "m_browse_button");
        // An empty dialog answer cancels the dialog. The status then ends in an empty quoted name,
        // and the next dialog command finds none open.
        Assert.Equal("", Commands.Run("dialog"));
        PlayerLoop.RunFor(0.3f);
        Assert.EndsWith("\"\"", Status(run));
        Assert.Equal("no file dialog is open\n", Commands.Run("dialog"));

        Commands.Run("click " + k_general + "m_browse_button");
        // Two paths separated by a space choose two files, and the summary counts both as
        // installed.
        Commands.Run("dialog " + song + " " + package);
        Assert.True(run.Shows("Installed 2 out of 2 files"));
        Assert.True(File.Exists(Path.Combine(run.Folder, "unit/songs/b.wav")));
        Assert.True(File.Exists(Path.Combine(run.Folder, "unit/pieces/tom.a2p")));
        Assert.True(run.Shows("Button \"tom\""));
    }

    [Fact]
    public void DrumkitsDeleteRemovesAKitButNotTheOneInUse()
    {
        // settings.json names Beta.a2k as the kit in use. "Alpha.a2s\n" is 10 bytes, hence "10.0
        // B".
        using var run = OpenPanel(("drumkits/Alpha.a2k", Text("Alpha.a2s\n")), ("drumkits/Beta.a2k", Text("Beta.a2s\n")), ("settings.json", Text("{\"drumkit_name\":\"Beta.a2k\"}")));
        Assert.Contains("Button \"Alpha\" \"10.0 B\"", run.Screen);
        Commands.Run("click " + k_panel + "DrumkitsTab/m_delete_button");
        Assert.True(PlayerLoop.RunUntil(() => !File.Exists(Path.Combine(run.Folder, "unit/drumkits/Alpha.a2k")), 5));
        PlayerLoop.RunFor(0.2f);
        Assert.DoesNotContain("Button \"Alpha\"", run.Screen);

        // With Alpha gone, the delete now targets Beta, which is refused because it is the kit in
        // use.
        Commands.Run("click " + k_panel + "DrumkitsTab/m_delete_button");
        Assert.True(run.Shows("Cannot delete a kit that is currently in use."));
        Assert.True(File.Exists(Path.Combine(run.Folder, "unit/drumkits/Beta.a2k")));
    }

    [Fact]
    public void PiecesDeleteRemovesAnUnusedPieceAndAsksForOneThatKitsUse()
    {
        // Rock.a2k lists snare.a2p, so snare is used by a kit and cowbell is not.
        using var run = OpenPanel(("drumkits/Rock.a2k", Text("Rock.a2s\nsnare.a2p\n")), ("pieces/cowbell.a2p", Text("C")), ("pieces/snare.a2p", Text("S")));
        var snare = Path.Combine(run.Folder, "unit/pieces/snare.a2p");
        // an installed piece refreshes the list, which selects its first piece again
        Install(run, Write(Path.Combine(run.Folder, "bell.a2z"), A2z(1, 1, ('s', "pieces/bell.a2p", null, Text("B")))));
        Assert.True(run.Shows("Button \"bell\""));
        // The clicks take bell, then cowbell, then snare in turn. The first two have no kit using
        // them, so they go without a question.
        Commands.Run("click " + k_panel + "PiecesTab/m_delete_button");
        Assert.True(PlayerLoop.RunUntil(() => !run.Screen.Contains("Button \"bell\""), 5));
        Commands.Run("click " + k_panel + "PiecesTab/m_delete_button");
        Assert.True(PlayerLoop.RunUntil(() => !run.Screen.Contains("Button \"cowbell\""), 5));
        Assert.False(File.Exists(Path.Combine(run.Folder, "unit/pieces/cowbell.a2p")));

        Commands.Run("click " + k_panel + "PiecesTab/m_delete_button");
        Assert.True(run.Shows("This piece is used by drumkit \"Rock\". Are you sure you want to delete it?"));
        // Answering No leaves both the file and its list entry.
        Commands.Run("click Canvas/MessageBoxPopup(Clone)/m_yes_no/No");
        PlayerLoop.RunFor(0.5f);
        Assert.True(File.Exists(snare));
        Assert.Contains("Button \"snare\"", run.Screen);

        Commands.Run("click " + k_panel + "PiecesTab/m_delete_button");
        Assert.True(run.Shows("Are you sure"));
        Commands.Run("click Canvas/MessageBoxPopup(Clone)/m_yes_no/Yes");
        Assert.True(PlayerLoop.RunUntil(() => !File.Exists(snare), 5));
        PlayerLoop.RunFor(0.5f);
        Assert.DoesNotContain("Button \"snare\"", run.Screen);
        // Once no piece is left, the delete button is no longer interactable.
        Assert.EndsWith("not-interactable", run.Line(k_panel + "PiecesTab/m_delete_button"));
    }

    [Fact]
    public void SongsPlayStopAndDelete()
    {
        // The duration file holds the 0.1 that GetSongDuration reports once the song plays.
        using var run = OpenPanel(("songs/a.wav", Wav(1600)), ("song_durations/a.wav.txt", Text("0.1")));
        Assert.True(run.Shows("Button \"a.wav\""));
        Commands.Run("click " + k_panel + "SongsTab/m_play_button");
        Assert.Contains("Button \"Stop\"", run.Line(k_panel + "SongsTab/m_play_button"));
        Assert.True(PlayerLoop.RunUntil(() => Elronia2.GetInstance().GetSongDuration() == 0.1f, 5));
        Assert.Equal("a.wav", Elronia2.GetInstance().GetSongName());

        Commands.Run("click " + k_panel + "SongsTab/m_play_button");
        Assert.Contains("Button \"Play\"", run.Line(k_panel + "SongsTab/m_play_button"));
        // Deleting a song also removes its duration file under song_durations.
        Commands.Run("click " + k_panel + "SongsTab/m_delete_button");
        Assert.True(PlayerLoop.RunUntil(() => !run.Screen.Contains("Button \"a.wav\""), 5));
        Assert.False(File.Exists(Path.Combine(run.Folder, "unit/songs/a.wav")));
        Assert.False(File.Exists(Path.Combine(run.Folder, "unit/song_durations/a.wav.txt")));
        Assert.Contains(run.Unit.GetReceived(), m => m.type == 46); // SONG_STOP
    }

    [Fact]
    public void RecordingsPlayStopAndDelete()
    {
        using var run = OpenPanel(("recordings/take1.a2r", Text("R")));
        Commands.Run("click " + k_panel + "RecordingsTab/m_play_button");
        Assert.Contains("Button \"Stop\"", run.Line(k_panel + "RecordingsTab/m_play_button"));
        Commands.Run("click " + k_panel + "RecordingsTab/m_play_button");
        Commands.Run("click " + k_panel + "RecordingsTab/m_delete_button");
        Assert.True(PlayerLoop.RunUntil(() => !File.Exists(Path.Combine(run.Folder, "unit/recordings/take1.a2r")), 5));
        Assert.DoesNotContain("Button \"take1\"", run.Screen);
        var received = run.Unit.GetReceived().Select(m => m.type).ToList();
        // IndexOf finds the first occurrence of each type. Start must be present and come before
        // the first stop, and a missing stop gives -1, which fails the check.
        Assert.True(received.IndexOf(70) >= 0 && received.IndexOf(70) < received.IndexOf(71)); // PLAYBACK_START, then STOP
    }
}
