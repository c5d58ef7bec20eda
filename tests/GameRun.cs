using System;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// A run of the game as the player starts it: the start's scenes, the main menu, frames, and the
/// drum unit stand-in on loopback in this process, each with a fresh folder.
/// </summary>
public sealed class GameRun : IDisposable
{
    readonly string m_folder = Path.Combine(Path.GetTempPath(), "game-run-" + Guid.NewGuid().ToString("N"));
    public DrumUnit Unit;
    /// <summary>This run's folder: the unit's files in unit/, the app's in user/.</summary>
    public string Folder => m_folder;

    public GameRun()
    {
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(m_folder, "user"));
        Environment.SetEnvironmentVariable("ELRONIA_DISCOVERY_ADDRESS", "127.0.0.1");
        PlayerLoop.Reset();
        PlayerPrefs.Reload();
        Scenes.Register();
        PlayerLoop.LoadScene("main_menu");
    }

    public DrumUnit StartUnit(int firmware_version = 6, int min_app_version = 7)
    {
        Unit = new DrumUnit(Path.Combine(m_folder, "unit"), firmware_version, min_app_version);
        Unit.Start();
        return Unit;
    }

    public string Screen => Commands.ShowScreen();

    public string Line(string path) => Screen.Split('\n').FirstOrDefault(l => l.StartsWith(path + "  ")) ?? "";

    /// <summary>Runs frames until the screen shows the text (up to the seconds given).</summary>
    public bool Shows(string text, float seconds = 10) => PlayerLoop.RunUntil(() => Screen.Contains(text), seconds);

    public void Dispose()
    {
        // The unit goes away first, so the menu is back to waiting as at a fresh start.
        Unit?.Stop();
        Shows("Waiting for connection", 5);
        PlayerLoop.Reset();
        Directory.Delete(m_folder, true);
    }
}
