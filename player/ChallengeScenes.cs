// The challenges: the main menu's Challenge button, the challenges scene (ChallengesMenu and its
// launchers) and the minigames' scenes (reader, wfa, swim, tower, blueprint), each with its intro,
// HUD and game-over panels and a leaderboard button whose PopupOpener holds the LeaderboardPanel.
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    static void RegisterChallenges()
    {
        PlayerLoop.RegisterScene("challenges", ChallengesScene);
        PlayerLoop.RegisterScene("reader", () => Game<LevelReader>(nameof(LevelReader.LeaderboardPressed), game => game.hudPanel.gameObject.AddComponent<CanvasGroup>()));
        PlayerLoop.RegisterScene("wfa", () => Game<LevelWfa>(nameof(LevelWfa.LeaderboardPressed)));
        PlayerLoop.RegisterScene("swim", () => Game<LevelSwim>(nameof(LevelSwim.LeaderboardPressed)));
        PlayerLoop.RegisterScene("tower", () => Game<LevelTower>(nameof(LevelTower.LeaderboardPressed)));
        PlayerLoop.RegisterScene("blueprint", () => Game<LevelBlueprint>(nameof(LevelBlueprint.LeaderboardPressed)));
    }

    /// <summary>A button that fades to a scene through its SceneFader; a game's scene tells the fader when it is ready.</summary>
    static SceneFader Fader(Button button, string scene, string text)
    {
        Label(button, text);
        var fader = button.gameObject.AddComponent<SceneFader>();
        fader.m_scene_name = scene;
        fader.m_wait_until_scene_ready = scene != "main_menu" && scene != "challenges";
        return fader;
    }

    static void ChallengeButton(MainMenu menu) =>
        menu.m_challenge_button.onClick.AddPersistentListener(Fader(menu.m_challenge_button, "challenges", "Challenge"), nameof(SceneFader.FadeToScene));

    static void ChallengesScene()
    {
        var canvas = Canvas();
        var menu = Add<ChallengesMenu>(canvas, "ChallengesMenu");
        menu.m_canvas_scaler = canvas.GetComponent<CanvasScaler>();
        menu.gameObject.AddComponent<SceneFader>().m_scene_name = "main_menu";
        PlayerLoop.FillPlaceholders(menu.gameObject);
        Add<TextMeshProUGUI>(menu.m_title, "Text").text = "Challenges";
        Add<TextMeshProUGUI>(menu.m_title_anonymous, "Text").text = "Challenges: set a leaderboard name to rank your scores";
        var set_name = Add<Button>(menu.m_title_anonymous, "SetNameNow");
        Fader(set_name, "main_menu", "Set name now");
        set_name.onClick.AddPersistentListener(menu, nameof(ChallengesMenu.SetLeaderboardNameNow), set_name.gameObject);

        foreach (var (name, scene, launcher) in new[] {
            ("WFA Singles 10 s", "wfa", nameof(ChallengesMenu.LaunchWfa_Singles_10)), ("WFA Singles", "wfa", nameof(ChallengesMenu.LaunchWfa_Singles)),
            ("WFA Doubles", "wfa", nameof(ChallengesMenu.LaunchWfa_Doubles)), ("WFA Feet", "wfa", nameof(ChallengesMenu.LaunchWfa_Feet)),
            ("Reader Hands only", "reader", nameof(ChallengesMenu.LaunchReader_HandsOnly)), ("Reader Hands and kick", "reader", nameof(ChallengesMenu.LaunchReader_HandsAndKick)),
            ("Reader Paradiddle", "reader", nameof(ChallengesMenu.LaunchReader_Paradiddle)),
            ("Swim", "swim", null), ("Tower", "tower", null), ("Blueprint", "blueprint", null) })
        {
            var button = Add<Button>(menu.gameObject, name.Replace(" ", ""));
            var fader = Fader(button, scene, name);
            // the games without modes fade straight to their scene
            if (launcher == null)
                button.onClick.AddPersistentListener(fader, nameof(SceneFader.FadeToScene));
            else
                button.onClick.AddPersistentListener(menu, launcher, button.gameObject);
        }
    }

    /// <summary>
    /// A minigame's scene: the game on the canvas with its SceneFader back to challenges, its texts
    /// on the intro, HUD and game-over panels they belong to, and the leaderboard button.
    /// </summary>
    static void Game<T>(string leaderboard_pressed, Action<T> setup = null) where T : MonoBehaviour
    {
        var canvas = Canvas();
        var game = Add<T>(canvas, typeof(T).Name);
        game.gameObject.AddComponent<SceneFader>().m_scene_name = "challenges";
        var type = typeof(T);
        type.GetField("m_canvas_scaler").SetValue(game, canvas.GetComponent<CanvasScaler>());
        PlayerLoop.FillPlaceholders(game.gameObject);
        setup?.Invoke(game);

        GameObject Field(string name) => (type.GetField(name)?.GetValue(game) as Component)?.gameObject ?? type.GetField(name)?.GetValue(game) as GameObject;
        var hud = Field("hudPanel") ?? Field("m_hudCanvasGroup");
        foreach (var child in Enumerable.Range(0, game.transform.childCount).Select(game.transform.GetChild).ToList())
        {
            var name = child.name;
            var panel = name.StartsWith("intro") && name != "introPanel" ? "introPanel" : name.StartsWith("gameOver") && name != "gameOverPanel" ? "gameOverPanel" : null;
            if (panel != null)
                child.SetParent(Field(panel).transform, false);
            else if (name.EndsWith("Text") || name == "timerProgressRing" || name == "m_death_flash")
                child.SetParent(hud.transform, false);
        }
        Add<TextMeshProUGUI>(Field("gameOverNormalTitle"), "Text").text = "Game over";
        Add<TextMeshProUGUI>(Field("gameOverNewHighScoreTitle"), "Text").text = "New high score!";

        var leaderboard = Add<Button>(game.gameObject, "Leaderboard");
        Label(leaderboard, "Leaderboard");
        Opener<LeaderboardPanel>(leaderboard.gameObject, LeaderboardPrefab);
        leaderboard.onClick.AddPersistentListener(game, leaderboard_pressed, leaderboard.gameObject);
    }

    /// <summary>The leaderboard: a row of rank, flag, country, name and score per item (top five, five around the player), the "unavailable" content, Close.</summary>
    static void LeaderboardPrefab(GameObject popup)
    {
        var panel = popup.GetComponent<LeaderboardPanel>();
        foreach (var (items, list) in new[] { (panel.m_top_scores, "Top"), (panel.m_nearby_scores, "Nearby") })
        {
            for (int i = 0; i < items.Length; i++)
            {
                var row = PlayerLoop.NewChild(panel.m_leaderboard_content, list + i);
                foreach (var part in new Component[] { items[i].bg, items[i].rank, items[i].flag, items[i].country, items[i].name, items[i].score })
                    part.transform.SetParent(row.transform, false);
            }
        }
        Add<TextMeshProUGUI>(panel.m_unavailable_content, "Text").text = "The leaderboard is unavailable right now.";
        var close = Add<Button>(popup, "Close");
        Label(close, "Close");
        close.onClick.AddPersistentListener(popup.GetComponent<Popup>(), nameof(global::Popup.Close));
    }
}
