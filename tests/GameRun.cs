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
    public WebServer Web;

    static GameRun s_current;
    /// <summary>This run's folder: the unit's files in unit/, the app's in user/.</summary>
    public string Folder => m_folder;

    public GameRun()
    {
        // A run that a failed test left open goes first, so its ports are free again.
        s_current?.Dispose();
        s_current = this;
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(m_folder, "user"));
        Environment.SetEnvironmentVariable("ELRONIA_DISCOVERY_ADDRESS", "127.0.0.1");
        Environment.SetEnvironmentVariable("UNITY_HOSTS", "leaderboard.example:8080=127.0.0.1:8090,elronia.example=127.0.0.1:8090");
        PlayerLoop.Reset();
        // a fresh start has no scene fade running (a test may have ended during one)
        typeof(SceneFader).GetField("s_is_fade_running", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
        // nor a level that is ready to go (a level loaded without a fade waits for its kit's voices)
        SceneFader.s_ready_to_go = false;
        PlayerPrefs.Reload();
        Scenes.Register();
        PlayerLoop.LoadScene("main_menu");
    }

    public DrumUnit StartUnit(int firmware_version = 6, int min_app_version = 7)
    {
        Unit = new DrumUnit(UnitFolder, firmware_version, min_app_version);
        Unit.Start();
        return Unit;
    }

    public WebServer StartWeb()
    {
        Web = new WebServer(Path.Combine(m_folder, "web"));
        Web.Start();
        return Web;
    }

    /// <summary>The viewport x of the middle of the kit's outer collider edges, as the main camera shows them.</summary>
    public static float KitMiddle(GameObject kit)
    {
        var edges = kit.GetComponentsInChildren<Collider>().SelectMany(c => new[] { -1, 1 }.Select(side => c.bounds.center + Vector3.right * side * c.bounds.extents.x))
            .Select(p => Camera.main.WorldToViewportPoint(p).x).ToArray();
        return (edges.Min() + edges.Max()) / 2;
    }

    /// <summary>No scene fade is running (its overlay is off).</summary>
    public static bool FadeEnded => !PlayerLoop.RootObjects().Any(g => g.name == "SceneFaderCanvas" && g.activeSelf);

    public string UnitFolder => Path.Combine(m_folder, "unit");

    public string Screen => Commands.ShowScreen();

    public string Line(string path) => Screen.Split('\n').FirstOrDefault(l => l.StartsWith(path + "  ")) ?? "";

    /// <summary>Runs frames until the screen shows the text (up to the seconds given).</summary>
    public bool Shows(string text, float seconds = 10) => PlayerLoop.RunUntil(() => Screen.Contains(text), seconds);

    public void Dispose()
    {
        // The unit goes away first, so the menu is back to waiting as at a fresh start.
        Unit?.Stop();
        Web?.Stop();
        // (a level fades back to it; the fade ends before the next run starts)
        PlayerLoop.RunUntil(() => Screen.Contains("Waiting for connection") && FadeEnded, 5);
        PlayerLoop.Reset();
        if (s_current == this)
            s_current = null;
        if (Directory.Exists(m_folder))
            Directory.Delete(m_folder, true);
    }
}
