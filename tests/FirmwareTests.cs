using System;
using System.Formats.Tar;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using Xunit;

// The firmware and cache jobs, run as a user runs them: the main menu's version check against the
// web stand-in, its firmware update boxes and button, the popups, and the unit stand-in's folder.
public class FirmwareTests
{
    const string k_menu = "Canvas/MainMenu/";
    const string k_box_ok = "click Canvas/MessageBoxPopup(Clone)/m_ok_button";

    /// <summary>Starts the web stand-in, with the given versions.txt in place of the shipped one.</summary>
    static void StartWeb(GameRun run, string versions)
    {
        run.StartWeb();
        if (versions != null)
            File.WriteAllText(Path.Combine(run.Folder, "web", "firmware", "versions.txt"), versions);
    }

    /// <summary>A firmware package: update.tar naming the version, and update.sig (its SHA-256).</summary>
    static byte[] Firmware(int required_firmware, int version)
    {
        var tar = new MemoryStream();
        using (var writer = new TarWriter(tar, true))
            writer.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, "version") { DataStream = new MemoryStream(FilesTests.Text(version + "\n")) });
        var sig = FilesTests.Text(Convert.ToHexString(SHA256.HashData(tar.ToArray())));
        return FilesTests.A2z(required_firmware, 0, ('s', "update.tar", null, tar.ToArray()), ('s', "update.sig", null, sig));
    }

    [Theory]
    [InlineData(null, "NOTE: could not connect to Elronia server to check for updates.")]
    [InlineData("", "")] // the shipped versions.txt: up to date
    [InlineData("7 7 1 6 6 6 6 6 7", "\"Firmware v7 is now available. Click below to update the firmware from v6 to v7.")]
    [InlineData("6 8", "\"App v8 is now available from the Google Play Store")]
    public void TheVersionCheckSaysWhatTheWebOffers(string versions, string message)
    {
        using var run = new GameRun();
        if (versions != null)
            StartWeb(run, versions == "" ? null : versions);
        run.StartUnit();
        Assert.True(run.Shows("Connected to HomeNetwork"));
        if (message == "")
        {
            PlayerLoop.RunFor(2);
            Assert.Equal("", run.Line(k_menu + "m_check_for_updates_text"));
        }
        else
            Assert.True(run.Shows(message));
        Assert.Equal(versions != null && versions.StartsWith("7"), run.Line(k_menu + "m_update_firmware_button").EndsWith(" interactable"));
    }

    [Fact]
    public void UpdateFirmwareDownloadsAndInstallsItAndTheUnitRebootsToIt()
    {
        using var run = new GameRun();
        StartWeb(run, "7 7 1 6 6 6 6 6 7");
        FilesTests.Write(Path.Combine(run.Folder, "web", "firmware", "firmware_v7.a2z"), Firmware(6, 7));
        var unit = run.StartUnit();
        Assert.True(run.Shows("Firmware v7 is now available"));

        Commands.Run("click " + k_menu + "m_update_firmware_button");
        Assert.Contains("Downloading file (", run.Screen);
        Assert.True(run.Shows("Installing file 1/2... "));
        Assert.True(run.Shows("\"App v7\\nFirmware v7\""));
        Assert.True(run.Shows("Connected to HomeNetwork"));
        Assert.Equal(2, unit.GetReceived().Count(m => m.type == 9));
        Assert.False(File.Exists(Path.Combine(run.UnitFolder, "update.tar")));
    }

    [Theory]
    [InlineData(5, true, 6, "Connected to HomeNetwork")] // the package that versions.txt names, from the web
    [InlineData(0, false, 1, "The update could not be downloaded because no internet connection is available.")] // the bundled firmware_v1
    public void FirmwareTooOldIsOfferedTheUpdateAndTheUnitRebootsToIt(int firmware, bool web, int installed, string then)
    {
        using var run = new GameRun();
        if (web)
            run.StartWeb();
        run.StartUnit(firmware);
        Assert.True(run.Shows("Click below to update the firmware from v" + firmware + " to v" + installed + "."));
        Assert.EndsWith(" not-interactable", run.Line(k_menu + "m_play_button"));

        Commands.Run(k_box_ok);
        Assert.True(run.Shows("\"App v7\\nFirmware v" + installed + "\""));
        Assert.True(run.Shows(then));
    }

    [Fact]
    public void WithoutTheWebTheFirmwareIsDownloadedAtTheNextStartAndThenInstalledFromThatFile()
    {
        using var run = new GameRun();
        var unit = run.StartUnit(5);
        Assert.True(run.Shows("The update could not be downloaded because no internet connection is available."));
        Assert.Equal(6, PlayerPrefs.GetInt("firmware_version_to_download", -1));

        // The next start, away from the unit and with the web there.
        unit.Stop();
        Assert.True(run.Shows("Waiting for connection"));
        PlayerLoop.Reset();
        PlayerPrefs.Reload();
        PlayerLoop.LoadScene("main_menu");
        run.StartWeb();
        Assert.True(run.Shows("Firmware update downloaded"));
        Assert.True(File.Exists(Path.Combine(run.Folder, "user", "firmware_v6.a2z")));
        Assert.Equal(-1, PlayerPrefs.GetInt("firmware_version_to_download", -1));

        // Back at the unit, without the web.
        Commands.Run(k_box_ok);
        run.Web.Stop();
        unit.Start();
        Assert.True(run.Shows("Click below to update the firmware from v5 to v6."));
        Commands.Run(k_box_ok);
        Assert.True(run.Shows("\"App v7\\nFirmware v6\""));
        Assert.True(run.Shows("Connected to HomeNetwork"));
    }

    [Fact]
    public void AnAppTooOldForTheUnitIsToldWhichVersionItNeeds()
    {
        using var run = new GameRun();
        run.StartWeb();
        var unit = run.StartUnit(6, 8);
        Assert.True(run.Shows("\"The version of the firmware you are running requires updating the app to v8."));
        Assert.Contains("ERROR: the version of the firmware you are running requires updating the app to v8", run.Line(k_menu + "m_check_for_updates_text"));
        Assert.DoesNotContain(unit.GetReceived(), m => m.type == 9);
    }

    [Theory]
    [InlineData("6")]         // fewer than two numbers
    [InlineData("six 7")]     // not a number
    [InlineData("6 7 1 6 6")] // no firmware to install named for an older unit's version
    public void AVersionsFileThatCannotBeParsedSaysSo(string versions)
    {
        using var run = new GameRun();
        StartWeb(run, versions);
        run.StartUnit(5);
        Assert.True(run.Shows("ERROR: could not parse versions file from Elronia server. Please contact Elronia support."));
        Assert.DoesNotContain("MessageBoxPopup", run.Screen);
    }

    [Fact]
    public void AfterSyncTheCacheFetchesNewAndStaleSpriteKitsAndDropsUnlistedOnes()
    {
        using var run = new GameRun();
        var big = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
        string unit_kits = Path.Combine(run.UnitFolder, "spritekits"), cache = Path.Combine(run.Folder, "user", "spritekit_cache");
        FilesTests.Write(Path.Combine(unit_kits, "Big.a2s"), big);
        FilesTests.Write(Path.Combine(unit_kits, "Stale.a2s"), FilesTests.Text("new kit"));
        FilesTests.Write(Path.Combine(unit_kits, "Kept.a2s"), FilesTests.Text("kept"));
        FilesTests.Write(Path.Combine(cache, "Stale.a2s"), FilesTests.Text("old"));
        FilesTests.Write(Path.Combine(cache, "Kept.a2s"), FilesTests.Text("kept"));
        FilesTests.Write(Path.Combine(cache, "Gone.a2s"), FilesTests.Text("gone"));
        run.StartUnit();

        Assert.True(run.Shows("1/2  - \"Big.a2s\" - "));
        Assert.True(PlayerLoop.RunUntil(() => File.Exists(Path.Combine(cache, "Stale.a2s")) && File.ReadAllText(Path.Combine(cache, "Stale.a2s")) == "new kit", 10));
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(cache, "Big.a2s")));
        Assert.False(File.Exists(Path.Combine(cache, "Gone.a2s")));
        Assert.Equal(2, run.Unit.GetReceived().Count(m => m.type == 5)); // SEND_FILE_TO_CLIENT: Big and Stale only
    }
}
