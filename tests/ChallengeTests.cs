using System.Linq;
using System.Net.Http;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The challenges: the menu and its launchers, the five minigames played with hits typed at the
// unit, their high scores on the unit and the leaderboard, and the leaderboard panel.
public class ChallengeTests
{
    static GameRun Connected(bool web = true)
    {
        var run = new GameRun();
        run.StartUnit();
        if (web)
            run.StartWeb();
        Assert.True(run.Shows("Connected to "));
        return run;
    }

    /// <summary>Challenge in the main menu, then the launcher: the game's intro shows once its kit has loaded.</summary>
    static T Launch<T>(GameRun run, string launcher) where T : MonoBehaviour
    {
        // Each click must give empty output from Commands.Run, so a missing object fails the test
        // here and not at a later wait.
        Assert.Equal("", Commands.Run("click Canvas/MainMenu/m_challenge_button"));
        Faded();
        Assert.Equal("", Commands.Run("click Canvas/ChallengesMenu/" + launcher));
        // Waits up to 15 s for both the fader to allow going on and the level's intro panel to
        // appear.
        Assert.True(PlayerLoop.RunUntil(() => SceneFader.s_ready_to_go && run.Screen.Contains("/introPanel/"), 15));
        Faded();
        // The level's component sits on a Canvas child named after its type. For example,
        // LevelReader is found at Canvas/LevelReader.
        return Commands.Find("Canvas/" + typeof(T).Name).GetComponent<T>();
    }

    /// <summary>The scene fade has ended (the screen takes clicks again).</summary>
    static void Faded() => Assert.True(PlayerLoop.RunUntil(() => GameObject.Find("SceneFaderCanvas") == null, 5));

    /// <summary>A firm hand hit starts the round; it runs once the countdown says GO!.</summary>
    static void Start(GameRun run, string game)
    {
        // The countdown has to be seen at "3" first, and "GO!" is then awaited for up to 8 s.
        run.Unit.Command("hit 1 1 2.5");
        Assert.True(run.Shows("Canvas/" + game + "/countdownText  Text \"3\""));
        Assert.True(run.Shows("Text \"GO!\"", 8));
    }

    static string Text(GameRun run, string path) => Commands.Find(path).GetComponent<TMPro.TMP_Text>().text;

    /// <summary>
    /// Joins, with commas, the payloads of every received message of the given type, each read as
    /// ASCII up to its first NUL. Callers take the last item to get the most recent one.
    /// </summary>
    static string ReceivedText(GameRun run, byte type) =>
        string.Join(",", run.Unit.GetReceived().Where(m => m.type == type).Select(m => Encoding.ASCII.GetString(m.payload).Split('\0')[0]));

    [Fact]
    public void TheChallengesMenuLaunchesEachGameInItsModeAndGoesBack()
    {
        using var run = Connected();
        Commands.Run("click Canvas/MainMenu/m_challenge_button");
        Assert.True(run.Shows("Text \"Challenges\""));
        Faded();
        // A player with a name gets no set-name prompt on the challenges menu.
        Assert.DoesNotContain("SetNameNow", run.Screen);

        Commands.Run("click Canvas/ChallengesMenu/WFASingles10s");
        Assert.True(PlayerLoop.RunUntil(() => SceneFader.s_ready_to_go && run.Screen.Contains("Single Strokes - Hands"), 15));
        Faded();
        var wfa = Commands.Find("Canvas/LevelWfa").GetComponent<LevelWfa>();
        // The mode and duration are compared as one tuple: Singles_10 must come with a duration of
        // 10.
        Assert.Equal((LevelWfa.GameMode.Singles_10, 10.0f), (wfa.currentMode, wfa.gameDuration));
        // Launching this game sends hidden_game_hands.a2k as the latest type-44 name. Escape later
        // sends Default.a2k back.
        Assert.Equal("hidden_game_hands.a2k", ReceivedText(run, 44).Split(',').Last());

        // Escape goes back to the challenges with the player's kit loaded again
        Commands.Run("key Escape");
        Assert.True(run.Shows("Button \"Reader Paradiddle\""));
        Faded();
        Assert.Equal("Default.a2k", ReceivedText(run, 44).Split(',').Last());
        Commands.Run("click Canvas/ChallengesMenu/ReaderParadiddle");
        Assert.True(run.Shows("Paras & Diddles", 15));
        Faded();
        Assert.Equal(LevelReader.GameMode.Paradiddle, Commands.Find("Canvas/LevelReader").GetComponent<LevelReader>().currentMode);
        Faded();
        Commands.Run("key Escape");
        Assert.True(run.Shows("Button \"Swim\""));
        Faded();
        Commands.Run("key Escape");
        Assert.True(run.Shows("Canvas/MainMenu/m_challenge_button"));
        Faded();

        // the anonymous title asks for a name: "set name now" opens the Config panel on the menu
        Elronia2.GetInstance().SetNickname("Anonymous");
        Commands.Run("click Canvas/MainMenu/m_challenge_button");
        Assert.True(run.Shows("Button \"Set name now\""));
        Faded();
        Assert.DoesNotContain("Text \"Challenges\"", run.Screen);
        Commands.Run("click Canvas/ChallengesMenu/m_title_anonymous/SetNameNow");
        Assert.True(run.Shows("Canvas/ConfigPanel(Clone)/"));
    }

    [Fact]
    public void ReaderScoresTheFrontBlocksLimbAndEndsWithTheBestAndALeftHandedPlayerPlaysTheMirroredBlocksAsShown()
    {
        using var run = Connected();
        var reader = Launch<LevelReader>(run, "ReaderHandsonly");
        Assert.Equal(LevelReader.GameMode.HandsOnly, reader.currentMode);
        // A 4 s round is long enough for the six hits and ends soon after, so the game-over panel
        // can be awaited.
        reader.gameDuration = 4;
        Start(run, "LevelReader/hudPanel");

        // the front block is the leftmost; a wrong limb costs a point, never below 0
        string Front() => reader.hudPanel.Find("TaikoContainer").GetComponentsInChildren<RectTransform>().Where(r => r.name == "Target")
            .OrderBy(r => r.anchoredPosition.x).First().GetComponentInChildren<TMPro.TMP_Text>().text;
        var expected = 0;
        foreach (var right in new[] { true, false, true, true, false, true })
        {
            // Trace for right = T, F, T, T, F, T: expected goes 1, 0 (clamped, not -1), 1, 2, 1,
            // 2, which ends at "002".
            expected = System.Math.Max(0, expected + (right ? 1 : -1));
            // On a right turn the hit uses limb 1 when the front shows R, else 0. On a wrong turn
            // it uses the other one.
            run.Unit.Command("hit 1 " + ((Front() == "R") == right ? 1 : 0) + " 1.5");
            Assert.True(PlayerLoop.RunUntil(() => Text(run, "Canvas/LevelReader/hudPanel/scoreText") == expected.ToString("000"), 2));
            PlayerLoop.RunFor(0.1f);
        }
        Assert.Equal("002", Text(run, "Canvas/LevelReader/hudPanel/scoreText"));

        // The final 2 beats no earlier best, so it becomes the high score and the new-high-score
        // title shows.
        Assert.True(run.Shows("gameOverPanel/gameOverScoreText  Text \"2\"", 8));
        Assert.Contains("gameOverPanel/gameOverHighScoreText  Text \"2\"", run.Screen);
        Assert.Contains("gameOverNewHighScoreTitle/Text  Text \"New high score!\"", run.Screen);
        // The game-over sound name reaches the unit among its type-127 messages.
        Assert.True(PlayerLoop.RunUntil(() => ReceivedText(run, 127).Contains("game_over_nhs.wav"), 2));

        // a left-handed player's blocks are mirrored when made: a stick hit restarts once the
        // game-over panel has settled, and each block played with the hand it shows scores
        Elronia2.GetInstance().SetLefty(true);
        // The private restart flag is read by reflection, and the restart hit is sent only once it
        // is true.
        var can_stick_restart = typeof(LevelReader).GetField("m_canStickRestart", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        Assert.True(PlayerLoop.RunUntil(() => (bool)can_stick_restart.GetValue(reader), 5));
        Start(run, "LevelReader/hudPanel");
        for (var expected_lefty = 1; expected_lefty <= 2; expected_lefty++)
        {
            // A lefty scores by hitting limb 1 on blocks labelled R, the hand the block shows. The
            // score goes 1, then 2.
            run.Unit.Command("hit 1 " + (Front() == "R" ? 1 : 0) + " 1.5");
            Assert.True(PlayerLoop.RunUntil(() => Text(run, "Canvas/LevelReader/hudPanel/scoreText") == expected_lefty.ToString("000"), 2));
            PlayerLoop.RunFor(0.1f);
        }
    }

    [Fact]
    public void WfaStacksEachCorrectStrokeOnItsSidesColumn()
    {
        using var run = Connected();
        // A stored best of 2 puts a best line at height 2 on the tower before play starts.
        Elronia2.GetInstance().RegisterMinigameScore("WFA_Singles", 2);
        var wfa = Launch<LevelWfa>(run, "WFASingles");
        wfa.gameDuration = 3;
        Assert.Contains("Text \"— 25\"", run.Screen);
        Assert.NotNull(GameObject.Find("BestLine_2"));
        Start(run, "LevelWfa/m_hudCanvasGroup");

        // right, left, a second right (wrong: no score), left, right: beyond the best of 2
        foreach (var (limb, score) in new[] { (1, "0001"), (0, "0002"), (0, "0002"), (1, "0003"), (0, "0004") })
        {
            run.Unit.Command("hit 1 " + limb + " 1.5");
            Assert.True(run.Shows("counterText  Text \"" + score + "\"", 2));
            PlayerLoop.RunFor(0.1f);
        }
        var blocks = GameObject.Find("TowerContainer").GetComponentsInChildren<SpriteRenderer>().Where(b => b.name.StartsWith("Block_")).ToList();
        // The four counted blocks split evenly: two left of x = 0 and two right of it.
        Assert.Equal((2, 2), (blocks.Count(b => b.transform.position.x < 0), blocks.Count(b => b.transform.position.x > 0)));
        Assert.Contains("NEW HIGH SCORE!", run.Screen);
        Assert.True(run.Shows("gameOverScoreText  Text \"4\"", 6));
    }

    [Fact]
    public void WfaMirrorsThePatternForALeftHandedPlayerWhoPlaysItAsShown()
    {
        using var run = Connected();
        Elronia2.GetInstance().SetLefty(true);
        var wfa = Launch<LevelWfa>(run, "WFASingles");
        wfa.gameDuration = 3;
        Start(run, "LevelWfa/m_hudCanvasGroup");

        // the singles start with the left hand: left, then right
        foreach (var (limb, score) in new[] { (0, "0001"), (1, "0002") })
        {
            run.Unit.Command("hit 1 " + limb + " 1.5");
            Assert.True(run.Shows("counterText  Text \"" + score + "\"", 2));
            PlayerLoop.RunFor(0.1f);
        }
    }

    [Fact]
    public void SwimScoresAnExactCombinationAndMarksAWrongOne()
    {
        using var run = Connected();
        var swim = Launch<LevelSwim>(run, "Swim");
        swim.gameDuration = 4;
        Start(run, "LevelSwim/m_hudCanvasGroup");
        var sprites = new[] { swim.leftHandSprite, swim.rightHandSprite, swim.leftFootSprite, swim.rightFootSprite };
        var names = new[] { "LH", "RH", "LF", "RF" };
        // An indicator counts as shown when its Image has its own limb's sprite. The order is LH,
        // RH, LF, RF, which is the limb index used in the hits.
        bool[] Shown() => names.Select((n, i) => Commands.Find("Canvas/Indicator_" + n).GetComponent<Image>().sprite == sprites[i]).ToArray();

        var pattern = Shown();
        // A combination needs at least two limbs, so hitting one of them is always a short, wrong
        // answer.
        Assert.True(pattern.Count(x => x) >= 2);
        foreach (var limb in Enumerable.Range(0, 4).Where(i => pattern[i]))
            run.Unit.Command("hit " + limb + " " + limb + " 2");
        Assert.True(run.Shows("counterText  Text \"001\"", 2));
        // Scoring moves on to a new combination; the wait ends once the indicators change.
        Assert.True(PlayerLoop.RunUntil(() => !Shown().SequenceEqual(pattern), 2));

        // one limb short: the buzzer, and the limbs that went wrong are marked
        pattern = Shown();
        // Only the first limb of the new combination is hit, which leaves it at least one limb
        // short.
        var first = System.Array.IndexOf(pattern, true);
        run.Unit.Command("hit " + first + " " + first + " 2");
        Assert.True(PlayerLoop.RunUntil(() => ReceivedText(run, 127).Contains("ss_buzzer.wav"), 2));
        Assert.True(Enumerable.Range(0, 4).Any(i => Commands.Find("Canvas/Indicator_" + names[i] + "/Hit Feedback Overlay").GetComponent<Image>().color.a > 0));
        // A wrong combination keeps the counter at 001.
        Assert.Contains("counterText  Text \"001\"", run.Screen);
    }

    [Fact]
    public void TowerChopsTheSwingingBlockAndAFullMissEndsTheGame()
    {
        using var run = Connected();
        var tower = Launch<LevelTower>(run, "Tower");
        // Tower has no countdown helper here; this hit starts the song.
        run.Unit.Command("hit 0 1 2.5");
        // Waits until the song clock is past 0.2 s and below 100 before timing any hit against it.
        Assert.True(PlayerLoop.RunUntil(() => Elronia2.GetInstance().GetSongTimeClient() > 0.2f && Elronia2.GetInstance().GetSongTimeClient() < 100, 8));

        // the block swings a beat (0.8 s) from side to side over the one below, centred at each whole
        // beat: hit near the middle twice, then at its far side
        void HitAt(float phase)
        {
            // Waits until the song time modulo the 0.8 s beat is within 0.03 s of phase. For
            // example, at 2.31 s Repeat gives 0.71, which is within 0.03 of phase 0.7, so the hit
            // is sent.
            Assert.True(PlayerLoop.RunUntil(() => Mathf.Abs(Mathf.Repeat(Elronia2.GetInstance().GetSongTimeClient(), 0.8f) - phase) < 0.03f, 3));
            run.Unit.Command("hit 0 1 2.5");
        }
        HitAt(0.7f);
        Assert.True(run.Shows("counterText  Text \"1\"", 2));
        // the overhang falls off as debris
        Assert.InRange(GameObject.Find("Debris Container").GetComponentsInChildren<SpriteRenderer>().Sum(d => d.size.x), 0.5f, 2.0f);
        // the next block, chopped 0.2 s later while it still fades in (0.4 s), keeps the width of its collider
        HitAt(0.1f);
        Assert.True(run.Shows("counterText  Text \"2\"", 2));
        var block = GameObject.Find("Block 2").GetComponent<SpriteRenderer>();
        Assert.True(PlayerLoop.RunUntil(() => block.color.a == 1, 2));
        // The block's drawn width must match its collider width to 3 decimals once it is fully
        // opaque.
        Assert.Equal(block.GetComponent<BoxCollider2D>().size.x, block.size.x, 3);
        HitAt(0.4f);
        // A hit at phase 0.4 misses the block below entirely, so the game ends with the 2 blocks
        // already placed.
        Assert.True(run.Shows("gameOverScoreText  Text \"2\"", 3));
    }

    [Fact]
    public void BlueprintCountsSpaceForItsTimeAndAHitRestartsIt()
    {
        using var run = Connected();
        var blueprint = Launch<LevelBlueprint>(run, "Blueprint");
        blueprint.gameDuration = 2;
        Start(run, "LevelBlueprint/m_hudCanvasGroup");
        // Space, A, Space: the counter reaches 0002, so the A key in between adds nothing.
        Commands.Run("key Space");
        PlayerLoop.RunFor(0.1f);
        Commands.Run("key A");
        PlayerLoop.RunFor(0.1f);
        Commands.Run("key Space");
        Assert.True(run.Shows("counterText  Text \"0002\"", 2));
        Assert.True(run.Shows("gameOverScoreText  Text \"2\"", 4));

        // a stick hit restarts once the game-over panel has settled; a lost connection goes back
        PlayerLoop.RunFor(1.6f);
        Start(run, "LevelBlueprint/m_hudCanvasGroup");
        // The restarted round begins from 0000.
        Assert.Contains("counterText  Text \"0000\"", run.Screen);
        // Stopping the unit mid-game leads back to the waiting screen.
        run.Unit.Stop();
        Assert.True(run.Shows("Waiting for connection", 10));
    }

    static void Reconnect(GameRun run)
    {
        // Stops the unit and starts a new one with StartUnit. Then 0.5 s of frames lets the
        // connection's sync run.
        run.Unit.Stop();
        Assert.True(run.Shows("Waiting for connection"));
        run.StartUnit();
        Assert.True(run.Shows("Connected to "));
        PlayerLoop.RunFor(0.5f);
    }

    /// <summary>
    /// Spaces and newlines are stripped, so the asserts can match compact JSON however the file is
    /// indented.
    /// </summary>
    static string UnitScores(GameRun run) => System.IO.File.ReadAllText(System.IO.Path.Combine(run.UnitFolder, "minigame_scores.json")).Replace(" ", "").Replace("\n", "");

    static string Board(string minigame) => new HttpClient().GetStringAsync("http://127.0.0.1:8090/leaderboard?minigameId=" + minigame).Result;

    [Fact]
    public void ABestIsSavedOnTheUnitAndSubmittedOnceAndOneTheWebMissedGoesUpAtTheNextSync()
    {
        using var run = Connected();
        var game = Elronia2.GetInstance();
        game.RegisterMinigameScore("SWIM", 7);
        // A new best of 7 sends one type-130 message to the unit.
        Assert.True(PlayerLoop.RunUntil(() => run.Unit.GetReceived().Any(m => m.type == 130), 3));
        // The unit's file records the best and marks it as uploaded, and the leaderboard has it.
        Assert.Contains("\"SWIM\":{\"highscore\":7,\"webserver_updated\":true}", UnitScores(run));
        Assert.Contains("\"score\":7", Board("SWIM"));
        // A lower score of 5 sends nothing: there is still only one type-130 message.
        game.RegisterMinigameScore("SWIM", 5);
        PlayerLoop.RunFor(0.5f);
        Assert.Equal(1, run.Unit.GetReceived().Count(m => m.type == 130));

        // after a reconnect the unit gives the best back, already uploaded: nothing is saved again
        Reconnect(run);
        // The game gets 7 back from the unit after reconnecting, and no type-130 message is sent,
        // since nothing new is saved.
        Assert.Equal(7u, game.GetMinigameScore("SWIM"));
        Assert.DoesNotContain(run.Unit.GetReceived(), m => m.type == 130);

        // with the web down the best stays on the unit, not uploaded, until a sync finds the web again
        run.Web.Stop();
        // With the web stopped, the unit still saves TOWER, but with webserver_updated false.
        game.RegisterMinigameScore("TOWER", 3);
        Assert.True(PlayerLoop.RunUntil(() => UnitScores(run).Contains("\"TOWER\":{\"highscore\":3,\"webserver_updated\":false}"), 5));
        run.StartWeb();
        Reconnect(run);
        // After the web is back and the unit reconnects, the sync uploads the score and sets the
        // flag to true.
        Assert.True(PlayerLoop.RunUntil(() => UnitScores(run).Contains("\"TOWER\":{\"highscore\":3,\"webserver_updated\":true}"), 5));
        Assert.Contains("\"score\":3", Board("TOWER"));
    }

    [Fact]
    public void TheLeaderboardShowsTheTopFiveAndThoseAroundThePlayerOrThatItIsUnavailable()
    {
        using var run = Connected();
        var http = new HttpClient();
        // Seeds p1 to p7 with scores 10 to 70, all with country DE.
        for (int i = 1; i <= 7; i++)
        {
            http.PostAsync("http://127.0.0.1:8090/set-player-info", new StringContent("{\"playerId\":\"p" + i + "\",\"nickname\":\"Drummer" + i + "\",\"countryCode\":\"DE\"}")).Wait();
            http.PostAsync("http://127.0.0.1:8090/submit-score", new StringContent("{\"playerId\":\"p" + i + "\",\"minigameId\":\"TOWER\",\"score\":" + (i * 10) + "}")).Wait();
        }
        // The player's 25 ranks against the seeded scores as 70, 60, 50, 40, 30, 25, 20, 10, which
        // makes it 6th.
        Elronia2.GetInstance().RegisterMinigameScore("TOWER", 25);
        PlayerLoop.RunFor(0.5f);
        Launch<LevelTower>(run, "Tower");
        Commands.Run("click Canvas/LevelTower/Leaderboard");
        const string rows = "Canvas/LeaderboardPanel(Clone)/m_leaderboard_content/";
        // The top five run from Drummer7 (70) to Drummer3 (30), which fills row Top4.
        Assert.True(run.Shows(rows + "Top0/name  Text \"Drummer7\""));
        Assert.Contains(rows + "Top4/score  Text \"30\"", run.Screen);
        Assert.Contains(rows + "Top0/rank  Text \"1\"", run.Screen);
        // The flag row's sprite is named by the country code.
        Assert.Equal("DE", Commands.Find(rows + "Top0/flag").GetComponent<Image>().sprite.name);
        // the player is 6th: two above, two below
        Assert.True(run.Shows(rows + "Nearby2/rank  Text \"6\""));
        // Around rank 6 are Drummer4 (40) and Drummer3 (30) above, and Drummer2 (20) and Drummer1
        // (10) below. Nearby2 is the player.
        Assert.Contains(rows + "Nearby0/name  Text \"Drummer4\"", run.Screen);
        Assert.Contains(rows + "Nearby4/score  Text \"10\"", run.Screen);

        Commands.Run("click Canvas/LeaderboardPanel(Clone)/Close");
        PlayerLoop.RunFor(0.5f);
        // With the web stopped, reopening the panel shows the unavailable text and no names.
        run.Web.Stop();
        Commands.Run("click Canvas/LevelTower/Leaderboard");
        Assert.True(run.Shows("m_unavailable_content/Text  Text \"The leaderboard is unavailable right now.\""));
        Assert.DoesNotContain("Drummer", run.Screen);
    }
}
