/*
 * A timed drum-coordination minigame in Unity: four on-screen indicators show which limbs must
 * strike together, and each matching chord scores a point. Start builds the indicators and resets
 * the board. Update waits until the drum kit and voices have loaded, then shows the intro. A firm
 * hand hit at the intro or game-over screen calls RestartGame, which starts the metronome; Update
 * then runs a 3-2-1-GO countdown from the song clock. During play, hits are buffered each frame,
 * grouped by timestamp into one chord, checked against the required pattern, and followed by a new
 * pattern. When the timer reaches zero, EndGame records any new high score and slides in the
 * game-over panel, while m_canRestart and m_canStickRestart gate the next round.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Video;
using TMPro;

public class LevelSwim : MonoBehaviour
{
    [Header("Game")]
    public float gameDuration = 60f;
    /// <summary>
    /// When false, a pattern needs at least two limbs (11 of the 15 non-empty masks qualify); when
    /// true, all 15 qualify.
    /// </summary>
    public bool allowSingleLimb = false;
    /// <summary>
    /// Replaces drum hits with the A, S, Z and X keys and turns off the left-handed limb swap in
    /// EvaluateElroniaPattern.
    /// </summary>
    public bool useMockInput = false;

    [Header("Limb Sprites")]
    public Sprite leftHandSprite, rightHandSprite, leftFootSprite, rightFootSprite, dimSprite;

    [Header("Incorrect Hit Feedback")]
    public Sprite incorrectHitOverlaySprite;

    [Header("Coordination Gameplay")]
    public float unisonWindow = 0.05f;
    /// <summary>
    /// Seconds of Unity time with no new buffered hit, after which the buffer is evaluated even if
    /// its span never exceeded unisonWindow.
    /// </summary>
    public float inactivityWindow = 0.25f;
    /// <summary>
    /// The overlay fades in over the first quarter of this time and out over the rest.
    /// </summary>
    public float hitFeedbackDuration = 0.2f;
    [Range(0f, 1f)]
    public float hitFeedbackMaxAlpha = 1f;
    /// <summary>
    /// Multiplies the 200x200 indicator size to size the incorrect-hit overlay.
    /// </summary>
    public float hitFeedbackOverlayScale = 1.1f;
    [Range(0f, 1f)]
    public float incorrectHitVignetteMaxAlpha = 0.22f;
    public float incorrectHitVignetteDuration = 0.2f;

    [Header("UI References")]
    public CanvasScaler m_canvas_scaler;
    public TextMeshProUGUI timerText, counterText, countdownText;
    /// <summary>
    /// Its alpha is driven only by the incorrect-hit vignette helpers and is zeroed on restart.
    /// </summary>
    public Image m_death_flash;

    // HUD canvas group
    public CanvasGroup m_hudCanvasGroup;

    public GameObject introPanel;
    public GameObject gameOverPanel, gameOverNormalTitle, gameOverNewHighScoreTitle;
    public Button playAgainButton;
    public TextMeshProUGUI introHighScoreText, gameOverScoreText, gameOverHighScoreText;
    [Header("UI Transitions")]
    public float panelSlideDuration = 0.5f;
    /// <summary>
    /// Horizontal offset added to a panel's cached on-screen position to get its off-screen
    /// position. The game-over panel enters from there and returns there on restart.
    /// </summary>
    public float panelOffscreenOffset = -2500f;

    // Progress Visualization Hook
    public Image timerProgressRing;

    /// <summary>
    /// Points for the current round; one per correctly matched chord.
    /// </summary>
    private int m_score;
    private float m_timer;
    /// <summary>
    /// m_gameActive is true while hits are scored and the timer runs. m_gameEnded blocks gameplay
    /// in Update after time runs out, until a restart clears it.
    /// </summary>
    private bool m_gameActive, m_gameEnded;

    /// <summary>
    /// Set by LeaderboardPressed; drum and direct restarts are ignored while the popup is active in
    /// the hierarchy.
    /// </summary>
    private GameObject m_leaderboardPopup;
    private bool IsLeaderboardShowing()
    {
        return m_leaderboardPopup != null && m_leaderboardPopup.activeInHierarchy;
    }


    private string GetMinigameId()
    {
        // The same id is used to read and register the high score and to open the leaderboard.
        return "SWIM";
    }

    // Menu flow control
    private bool m_inMenuState = true;
    /// <summary>
    /// Cleared when a restart begins, so a second restart cannot interrupt it. StartSequenceRoutine
    /// sets it again once the countdown is armed, and EndGame sets it too.
    /// </summary>
    private bool m_canRestart = true;
    /// <summary>
    /// Also required for drum-hit restarts. EndGame clears it and GameOverSequenceRoutine sets it
    /// 1.5 s later, so the hits that end a round don't also restart it.
    /// </summary>
    private bool m_canStickRestart = true;

    /// <summary>
    /// Index order is LH, RH, LF, RF, the same as m_indexToLimb and the bit positions of a pattern
    /// mask.
    /// </summary>
    private LimbUI[] m_indicators = new LimbUI[4];
    /// <summary>
    /// Element i is true when bit i of the chosen pattern mask is set.
    /// </summary>
    private bool[] m_requiredPattern = new bool[4];
    /// <summary>
    /// -1 matches no mask, so the first pattern of a round can be any valid mask.
    /// </summary>
    private int m_lastPatternMask = -1;

    /// <summary>
    /// Filtered hits collected over one or more frames until ProcessHitBuffer decides a chord is
    /// complete.
    /// </summary>
    private List<Elronia2.Hit> m_hitBuffer = new List<Elronia2.Hit>();
    /// <summary>
    /// Maps pattern index and mask bit to a limb: bit 0 is LEFT_HAND, bit 1 RIGHT_HAND, bit 2
    /// LEFT_FOOT, bit 3 RIGHT_FOOT.
    /// </summary>
    private Elronia2.Limb[] m_indexToLimb = new Elronia2.Limb[] {
        Elronia2.Limb.LEFT_HAND, Elronia2.Limb.RIGHT_HAND, Elronia2.Limb.LEFT_FOOT, Elronia2.Limb.RIGHT_FOOT
    };

    /// <summary>
    /// Unity time of the last buffered hit or evaluation; the inactivity window is measured from
    /// it.
    /// </summary>
    private float m_lastHitReceivedUnityTime;
    /// <summary>
    /// Kept so a new wrong chord can stop running feedback before starting its own, instead of two
    /// animations writing the same alphas.
    /// </summary>
    private Coroutine m_feedbackCoroutine;
    /// <summary>
    /// Read in PrepareBoard and compared with m_score in EndGame.
    /// </summary>
    private uint m_startHighScore;
    private bool m_highScoreBeaten;

    private RectTransform m_introPanelRect, m_gameOverPanelRect;
    /// <summary>
    /// On-screen anchored positions cached in Awake, before any slide moves the panels.
    /// </summary>
    private Vector2 m_introPanelPosOnScreen, m_gameOverPanelPosOnScreen;
    private Coroutine m_introSlideRoutine, m_gameOverSlideRoutine, m_hudFadeRoutine;

    /// <summary>
    /// False until the countdown reaches GO; while false, Update keeps advancing countdown phases.
    /// </summary>
    private bool m_canPlay = false;
    private Coroutine m_introFadeRoutine, m_popCoroutine, m_startDelayRoutine;
    /// <summary>
    /// -2 means no countdown, and StartSequenceRoutine sets 0 to arm it. Phases 1 to 4 follow the
    /// 3, 2, 1 and blank steps, and 5 means GO was shown.
    /// </summary>
    private int m_countdownPhase = -2;

    /// <summary>
    /// Lets Update wait for loading only after the kit load has been requested.
    /// </summary>
    private bool m_did_start = false;

    /// <summary>
    /// Kit name recorded before loading this game's kit, so GoBackToMenu can load it again.
    /// </summary>
    private string m_last_used_kit;

    /// <summary>
    /// References to one indicator's background, incorrect-hit overlay and label.
    /// </summary>
    class LimbUI
    {
        public Image Background;
        public Image FeedbackOverlay;
        public TextMeshProUGUI Label;
    }

    /// <summary>
    /// Loads the three sound effects, records the current kit name, requests this game's kit, then
    /// sets m_did_start so Update's loading check can begin. It is called synchronously at the end
    /// of Start.
    /// </summary>
    void DelayedStart()
    {
        Elronia2.GetInstance().LoadSfx("ss_buzzer.wav");
        Elronia2.GetInstance().LoadSfx("game_over.wav");
        Elronia2.GetInstance().LoadSfx("game_over_nhs.wav");
        m_last_used_kit = Elronia2.GetInstance().GetDrumkitName();
        Elronia2.GetInstance().LoadDrumkit("hidden_game.a2k");
        m_did_start = true;
    }

    /// <summary>
    /// Makes the canvas scaler match width on screens narrower than 16:9 and height otherwise; for
    /// example 4:3 gives 1.33 &lt; 1.78, so width.
    /// </summary>
    void Awake()
    {
        // Adjust scaling for different aspect ratios
        float screenAspect = (float)Screen.width / (float)Screen.height;
        float refAspect = 16.0f / 9.0f;

        m_canvas_scaler.matchWidthOrHeight = screenAspect < refAspect ? 0.0f : 1.0f;

        // Cache panel anchored positions on startup to restore them reliably
        if (introPanel != null)
        {
            // Positions are cached here so later slides can always return a panel to its authored
            // place.
            m_introPanelRect = introPanel.GetComponent<RectTransform>();
            m_introPanelPosOnScreen = m_introPanelRect.anchoredPosition;
        }
        if (gameOverPanel != null)
        {
            m_gameOverPanelRect = gameOverPanel.GetComponent<RectTransform>();
            m_gameOverPanelPosOnScreen = m_gameOverPanelRect.anchoredPosition;
        }
    }

    void Start()
    {
        // The indicators must exist before PrepareBoard, because ResetIndicators and UpdateUI
        // style them.
        CreateProceduralUI();
        m_inMenuState = true;
        PrepareBoard();

        if (introPanel != null)
        {
            introPanel.SetActive(true);
            m_introPanelRect.anchoredPosition = m_introPanelPosOnScreen;
        }

        if (gameOverPanel != null)
        {
            gameOverPanel.SetActive(false);
        }

        DelayedStart();
    }

    /// <summary>
    /// Restores the hand-distance check that ShowIntroScreen turns off, stops the metronome and
    /// unloads the sound effects loaded in DelayedStart.
    /// </summary>
    void OnDestroy()
    {
        Elronia2.GetInstance().SetCheckHandDistance(true);
        Elronia2.GetInstance().StopMetronome();
        Elronia2.GetInstance().UnloadSfx("ss_buzzer.wav");
        Elronia2.GetInstance().UnloadSfx("game_over.wav");
        Elronia2.GetInstance().UnloadSfx("game_over_nhs.wav");
    }

    void Update()
    {
        // SceneFader.s_ready_to_go is a static flag. Until loading finishes, this frame does
        // nothing more; once the flag is set, this block is skipped on every later frame.
        if (!SceneFader.s_ready_to_go)
        {
            if (!m_did_start || Elronia2.GetInstance().IsDrumkitLoading() || Elronia2.GetInstance().GetVoiceLoadingProgress() != 100)
            {
                return;
            }

            SceneFader.s_ready_to_go = true;
            // Rebuilds the board after loading and re-reads the stored high score before the intro
            // displays it.
            PrepareBoard();
            ShowIntroScreen(true);
        }

        // Leaving the scene on disconnect or Escape takes priority over every other branch.
        if (!Elronia2.GetInstance().IsConnected() || Input.GetKeyDown(KeyCode.Escape))
        {
            GoBackToMenu();
            return;
        }

        // Trigger a manual reset using a top-level restart hit while at menus
        if (!IsLeaderboardShowing())
        {
            // Drum restarts are allowed only on the intro or game-over screens, and only when both
            // restart flags are set.
            if (m_inMenuState || m_gameEnded)
            {
                if (m_canRestart && m_canStickRestart)
                {
                    foreach (Elronia2.Hit hit in Elronia2.GetInstance().GetHitQueue())
                    {
                        // Only a left- or right-hand hit at or above FIRM_HIT_SPEED_THRESHOLD
                        // restarts; feet and soft hits are ignored.
                        if ((hit.limb == Elronia2.Limb.LEFT_HAND || hit.limb == Elronia2.Limb.RIGHT_HAND) && hit.speed >= Constants.FIRM_HIT_SPEED_THRESHOLD)
                        {
                            RestartGame();
                            return;
                        }
                    }
                }
            }
        }

        if (!m_canPlay)
        {
            // 80 beats per minute matches the tempo passed to the metronome in
            // StartSequenceRoutine.
            float timePerBeat = 60f / 80f; // 0.75s per beat
            float elapsedTime = Elronia2.GetInstance().GetSongTimeClient();

            // The else-if chain advances at most one phase per frame. At 0.75 s per beat, "3"
            // shows at 0 s, "2" at 0.75 s, "1" at 1.5 s, and the text clears at 2.0625 s. GO shows
            // at 2.25 s, or once the song clock has fallen back to 0.1 s or less.
            if (m_countdownPhase == 0 && elapsedTime >= 0f)                { TriggerPop("3", 2.5f); m_countdownPhase = 1; }
            else if (m_countdownPhase == 1 && elapsedTime >= timePerBeat * 1)   { TriggerPop("2", 2.5f); m_countdownPhase = 2; }
            else if (m_countdownPhase == 2 && elapsedTime >= timePerBeat * 2)   { TriggerPop("1", 2.5f); m_countdownPhase = 3; }
            else if (m_countdownPhase == 3 && elapsedTime >= timePerBeat * 2.75f) { countdownText.text = ""; m_countdownPhase = 4; }
            else if (m_countdownPhase == 4 && (elapsedTime >= timePerBeat * 3 || elapsedTime <= 0.1f))
            {
                // Starting play draws the first pattern and empties the buffer. It also resets the
                // inactivity clock, so hits before GO are not scored.
                TriggerPop("GO!", 3.5f);
                m_countdownPhase = 5;
                GenerateNewPattern();
                m_canPlay = true;
                m_gameActive = true;
                m_hitBuffer.Clear();
                m_lastHitReceivedUnityTime = Time.time;
                StartCoroutine(HideGoRoutine());
            }
        }

        // After the round ends, the countdown code above can still run but no scoring or timing
        // happens.
        if (m_gameEnded) return;

        if (m_gameActive)
        {
            // Hits are collected before evaluation so a chord completed this frame is judged in
            // the same frame, before the timer can end the round.
            HandleCoordinationInput();
            ProcessHitBuffer();
            m_timer -= Time.deltaTime;
            if (m_timer <= 0)
            {
                // Clamped so the display never shows a negative time.
                m_timer = 0;
                EndGame();
            }
            UpdateUI();
        }
    }

    /// <summary>
    /// Resets round state without starting a round and reads the stored high score for this
    /// minigame.
    /// </summary>
    void PrepareBoard()
    {
        m_score = 0;
        m_timer = gameDuration;
        m_gameActive = false;
        m_gameEnded = false;
        m_highScoreBeaten = false;
        m_canPlay = false;
        m_countdownPhase = -2;
        m_hitBuffer.Clear();
        m_lastPatternMask = -1;
        m_lastHitReceivedUnityTime = Time.time;

        if (countdownText != null)
        {
            countdownText.text = "";
            // Restores full opacity in case a countdown fade left the text transparent.
            Color c = countdownText.color; c.a = 1f; countdownText.color = c;
        }

        HideFeedbackOverlays();
        HideIncorrectHitVignette();
        m_startHighScore = Elronia2.GetInstance().GetMinigameScore(GetMinigameId());
        ResetIndicators();
        UpdateUI();
    }

    /// <summary>
    /// Public entry for both drum restarts and any direct caller. Only m_canRestart and the
    /// leaderboard are checked here, not m_canStickRestart.
    /// </summary>
    public void RestartGame()
    {
        if (!m_canRestart || IsLeaderboardShowing())
        {
            return;
        }

        m_canRestart = false;
        m_canStickRestart = false;
        m_inMenuState = false;

        // Stops a start sequence left over from an earlier restart, so two sequences cannot arm
        // the countdown.
        if (m_startDelayRoutine != null)
        {
            StopCoroutine(m_startDelayRoutine);
        }

        m_gameActive = false;
        m_canPlay = false;
        m_countdownPhase = -2;
        m_score = 0;
        m_timer = gameDuration;
        m_gameEnded = false;
        m_hitBuffer.Clear();
        m_lastPatternMask = -1;
        m_lastHitReceivedUnityTime = Time.time;

        if (m_feedbackCoroutine != null)
        {
            StopCoroutine(m_feedbackCoroutine);
            m_feedbackCoroutine = null;
        }
        HideFeedbackOverlays();
        HideIncorrectHitVignette();
        ResetIndicators();
        UpdateUI();

        // The intro fades out over 0.3 s and is then deactivated; this does nothing if the intro
        // is already hidden.
        TriggerIntroFadeOut(0.3f);

        if (gameOverPanel != null && gameOverPanel.activeSelf)
        {
            // Slides the game-over panel back off-screen and deactivates it when the slide
            // finishes.
            TriggerSlide(m_gameOverPanelRect, m_gameOverPanelPosOnScreen + new Vector2(panelOffscreenOffset, 0), true, ref m_gameOverSlideRoutine);
        }

        // Fade and restore HUD visibility alongside restart transitions
        TriggerHUDFade(1f);

        if (m_death_flash != null)
        {
            Color c = m_death_flash.color;
            c.a = 0;
            m_death_flash.color = c;
        }

        // The countdown begins only when this routine sets m_countdownPhase to 0.
        m_startDelayRoutine = StartCoroutine(StartSequenceRoutine());
    }

    /// <summary>
    /// Starts the 80 bpm metronome and waits until the client song time is below 0.1 s. It then
    /// arms the countdown and re-enables both kinds of restart.
    /// </summary>
    IEnumerator StartSequenceRoutine()
    {
        Elronia2.GetInstance().StartMetronomeNoSave(80, false, true);
        yield return new WaitUntil(() => Elronia2.GetInstance().GetSongTimeClient() < 0.1f);
        m_countdownPhase = 0;
        m_canRestart = true;
        m_canStickRestart = true;
    }

    void ShowIntroScreen(bool instant = false)
    {
        // Turns off the hand-distance check while in this scene; OnDestroy turns it back on.
        Elronia2.GetInstance().SetCheckHandDistance(false);
        m_gameActive = false;
        m_gameEnded = false;
        m_canPlay = false;
        m_inMenuState = true;

        if (introPanel != null)
        {
            introPanel.SetActive(true);
            // With instant, the panel snaps into place and the HUD is hidden at once; otherwise
            // both are animated.
            if (instant)
            {
                m_introPanelRect.anchoredPosition = m_introPanelPosOnScreen;
            }
            else
            {
                TriggerSlide(m_introPanelRect, m_introPanelPosOnScreen, false, ref m_introSlideRoutine);
            }
        }

        if (introHighScoreText != null)
        {
            introHighScoreText.text = m_startHighScore.ToString();
        }

        if (instant)
        {
            SetHUDAlpha(0f);
        }
        else
        {
            TriggerHUDFade(0f);
        }
    }

    void SetEndGameScoreText(int score)
    {
        // For example, with a stored best of 12, a score of 15 shows 15 and 15, while a score of 9
        // shows 9 and 12.
        uint highScore = m_highScoreBeaten ? (uint)score : m_startHighScore;

        if (gameOverScoreText != null)
        {
            gameOverScoreText.text = score.ToString();
        }
        if (gameOverHighScoreText != null)
        {
            gameOverHighScoreText.text = highScore.ToString();
        }
    }

    /// <summary>
    /// Stops play and shows the game-over screen. Drum restarts stay blocked for 1.5 s through
    /// m_canStickRestart.
    /// </summary>
    void EndGame()
    {
        m_gameActive = false;
        m_gameEnded = true;
        m_canPlay = false;
        m_inMenuState = true;
        m_canRestart = true;
        m_canStickRestart = false;
        m_hitBuffer.Clear();

        ResetIndicators();

        // Fade UI down before gameover slide
        TriggerHUDFade(0f);

        // Only a strictly higher score is registered; tying the stored best does not count as
        // beaten.
        if (m_score > m_startHighScore)
        {
            Elronia2.GetInstance().RegisterMinigameScore(GetMinigameId(), (uint)m_score, false, false);
            m_highScoreBeaten = true;
        }

        Elronia2.GetInstance().PlaySfx(m_highScoreBeaten ? "game_over_nhs.wav" : "game_over.wav", 0.15f);

        SetEndGameScoreText(m_score);

        if (gameOverNormalTitle != null)
        {
            gameOverNormalTitle.SetActive(!m_highScoreBeaten);
        }
        if (gameOverNewHighScoreTitle != null)
        {
            gameOverNewHighScoreTitle.SetActive(m_highScoreBeaten);
        }

        if (gameOverPanel != null)
        {
            gameOverPanel.SetActive(true);
            // The panel is placed off-screen first so the slide always starts from the offset
            // position.
            m_gameOverPanelRect.anchoredPosition = m_gameOverPanelPosOnScreen + new Vector2(panelOffscreenOffset, 0);
            TriggerSlide(m_gameOverPanelRect, m_gameOverPanelPosOnScreen, false, ref m_gameOverSlideRoutine);
        }

        StartCoroutine(GameOverSequenceRoutine());
    }

    IEnumerator GameOverSequenceRoutine()
    {
        yield return new WaitForSeconds(1.5f);
        m_canStickRestart = true;
    }

    /// <summary>
    /// Stops any slide already stored in the tracker so two slides don't move the same panel. The
    /// ref parameter stores the new routine in the caller's field. An inactive panel is not moved
    /// at all.
    /// </summary>
    void TriggerSlide(RectTransform panel, Vector2 targetPos, bool disableOnComplete, ref Coroutine tracker)
    {
        if (tracker != null) StopCoroutine(tracker);
        if (panel.gameObject.activeInHierarchy)
        {
            tracker = StartCoroutine(SlidePanelRoutine(panel, targetPos, disableOnComplete));
        }
    }

    /// <summary>
    /// Eases with SmoothStep from the panel's current position. SmoothStep clamps t, so the last
    /// frame cannot overshoot, and the final assignment snaps the panel exactly onto the target.
    /// </summary>
    IEnumerator SlidePanelRoutine(RectTransform panel, Vector2 targetPos, bool disableOnComplete)
    {
        Vector2 startPos = panel.anchoredPosition;
        float elapsed = 0f;

        while (elapsed < panelSlideDuration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / panelSlideDuration;
            float smoothT = Mathf.SmoothStep(0f, 1f, t);
            panel.anchoredPosition = Vector2.Lerp(startPos, targetPos, smoothT);
            yield return null;
        }

        panel.anchoredPosition = targetPos;
        if (disableOnComplete)
        {
            panel.gameObject.SetActive(false);
        }
    }

    void HandleInput()
    {
    }

    /// <summary>
    /// Mirrors left and right for hands and feet; any other limb value is returned unchanged.
    /// </summary>
    static Elronia2.Limb SwapLimb(Elronia2.Limb limb)
    {
        switch (limb)
        {
            case Elronia2.Limb.LEFT_HAND:  return Elronia2.Limb.RIGHT_HAND;
            case Elronia2.Limb.RIGHT_HAND: return Elronia2.Limb.LEFT_HAND;
            case Elronia2.Limb.LEFT_FOOT:  return Elronia2.Limb.RIGHT_FOOT;
            case Elronia2.Limb.RIGHT_FOOT: return Elronia2.Limb.LEFT_FOOT;
            default: return limb;
        }
    }

    void HandleCoordinationInput()
    {
        // With mock input, keyboard hits replace the drum hit queue for this frame.
        foreach (Elronia2.Hit hit in useMockInput ? GetMockHitQueue() : Elronia2.GetInstance().GetHitQueue())
        {
            // Ignore impossibly slight, accidental casual taps
            if (hit.speed < 1.5f) continue;

            m_hitBuffer.Add(hit);
            // Every accepted hit restarts the inactivity window.
            m_lastHitReceivedUnityTime = Time.time;
        }
    }

    /// <summary>
    /// A chord is judged once the buffer spans more than unisonWindow or input has gone quiet. With
    /// a 0.05 s window, hits at 10.00 and 10.03 wait for 0.25 s of silence, but a third hit at
    /// 10.08 makes the span 0.08 s and triggers evaluation at once.
    /// </summary>
    void ProcessHitBuffer()
    {
        if (m_hitBuffer.Count == 0) return;

        float anchorTime = m_hitBuffer[0].timestamp;
        // Measured between the first and last buffered hits, so the buffer order is assumed to
        // follow timestamps.
        bool isCluster = (m_hitBuffer[m_hitBuffer.Count - 1].timestamp - anchorTime) > unisonWindow;
        bool inactivityWindowExpired = (Time.time - m_lastHitReceivedUnityTime) > inactivityWindow;

        if (isCluster || inactivityWindowExpired)
        {
            EvaluateElroniaPattern(anchorTime);
        }
    }

    /// <summary>
    /// Collects the limbs hit up to anchorTime + unisonWindow, mirrored for left-handed players,
    /// and compares them with the required pattern. It scores a point or shows feedback, then
    /// always draws a new pattern.
    /// </summary>
    void EvaluateElroniaPattern(float anchorTime)
    {
        HashSet<Elronia2.Limb> hitLimbs = new HashSet<Elronia2.Limb>();
        float clusterLimit = anchorTime + unisonWindow;
        bool invert = !useMockInput && Elronia2.GetInstance().GetLefty();

        // Iterates backwards so RemoveAt does not shift unvisited entries; duplicate hits on one
        // limb collapse in the set.
        for (int i = m_hitBuffer.Count - 1; i >= 0; i--)
        {
            if (m_hitBuffer[i].timestamp <= clusterLimit)
            {
                Elronia2.Limb limb = m_hitBuffer[i].limb;
                hitLimbs.Add(invert ? SwapLimb(limb) : limb);
                m_hitBuffer.RemoveAt(i);
            }
        }

        bool correct = true;
        int requiredCount = 0;

        for (int i = 0; i < 4; i++)
        {
            Elronia2.Limb limb = m_indexToLimb[i];
            if (m_requiredPattern[i])
            {
                requiredCount++;
                if (!hitLimbs.Contains(limb))
                {
                    correct = false;
                }
            }
            else
            {
                if (hitLimbs.Contains(limb))
                {
                    correct = false;
                }
            }
        }

        // Catches limb values outside m_indexToLimb, which the loop above never inspects.
        if (hitLimbs.Count != requiredCount)
        {
            correct = false;
        }

        bool[] limbFeedbackMask = null;
        if (correct)
        {
            m_score++;
            UpdateUI();
        }
        else
        {
            // A flag is set where a required limb was missed or an unrequired limb was hit. For
            // example, required LH+RF with hits on LH+LF flags LF and RF.
            limbFeedbackMask = new bool[4];
            for (int i = 0; i < 4; i++)
            {
                bool limbWasHit = hitLimbs.Contains(m_indexToLimb[i]);
                limbFeedbackMask[i] = (m_requiredPattern[i] != limbWasHit);
            }

            if (m_feedbackCoroutine != null)
            {
                StopCoroutine(m_feedbackCoroutine);
            }
            m_feedbackCoroutine = StartCoroutine(ShowIncorrectHitFeedback(limbFeedbackMask));
        }

        m_lastHitReceivedUnityTime = Time.time;
        // Hits after the cluster limit are discarded with the rest, so the next chord starts from
        // an empty buffer.
        m_hitBuffer.Clear();
        GenerateNewPattern();
    }

    /// <summary>
    /// Lists every 4-bit mask from 1 to 15 with enough set bits, excluding the previous mask, so a
    /// pattern never repeats twice in a row. Without single limbs, 11 masks qualify and 10 remain
    /// after the exclusion, so the list is never empty.
    /// </summary>
    void GenerateNewPattern()
    {
        List<int> validMasks = new List<int>();
        for (int i = 1; i < 16; i++)
        {
            int count = 0;
            for (int b = 0; b < 4; b++)
            {
                if ((i & (1 << b)) != 0)
                {
                    count++;
                }
            }

            bool isValid = allowSingleLimb ? (count > 0) : (count > 1);
            if (isValid && i != m_lastPatternMask)
            {
                validMasks.Add(i);
            }
        }

        // Random.Range with int arguments excludes the upper bound, so every list entry can be
        // picked.
        int chosenMask = validMasks[Random.Range(0, validMasks.Count)];
        for (int i = 0; i < 4; i++)
        {
            m_requiredPattern[i] = (chosenMask & (1 << i)) != 0;
        }

        m_lastPatternMask = chosenMask;
        UpdateIndicators();
    }

    void CreateProceduralUI()
    {
        // Needs a GameObject named "Canvas" in the scene. The four positions form a 2x2 grid with
        // hands on top and feet below.
        Transform canvasTrans = GameObject.Find("Canvas").transform;
        Vector2[] positions = new Vector2[] { new Vector2(-120, 120), new Vector2(120, 120), new Vector2(-120, -120), new Vector2(120, -120) };
        string[] labels = new string[] { "LH", "RH", "LF", "RF" };

        for (int i = 0; i < 4; i++)
        {
            GameObject go = new GameObject("Indicator_" + labels[i]);
            go.transform.SetParent(canvasTrans, false);

            // Keep indicators below the panels so the intro and gameover views cover them
            go.transform.SetAsFirstSibling();

            Image bg = go.AddComponent<Image>();
            bg.rectTransform.sizeDelta = new Vector2(200, 200);
            bg.rectTransform.anchoredPosition = positions[i];
            bg.sprite = dimSprite;
            bg.color = Color.white;
            bg.type = Image.Type.Simple;

            GameObject feedbackOverlayGo = new GameObject("Hit Feedback Overlay");
            feedbackOverlayGo.transform.SetParent(go.transform, false);
            Image feedbackOverlayImage = feedbackOverlayGo.AddComponent<Image>();
            feedbackOverlayImage.sprite = incorrectHitOverlaySprite;
            feedbackOverlayImage.color = new Color(1f, 1f, 1f, 0f);
            feedbackOverlayImage.raycastTarget = false;
            feedbackOverlayImage.type = Image.Type.Simple;
            feedbackOverlayImage.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            feedbackOverlayImage.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            feedbackOverlayImage.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            feedbackOverlayImage.rectTransform.anchoredPosition = Vector2.zero;
            // Centered on the indicator and scaled so it can extend past the background's edge.
            feedbackOverlayImage.rectTransform.sizeDelta = new Vector2(200, 200) * hitFeedbackOverlayScale;

            GameObject labelGo = new GameObject("Label");
            labelGo.transform.SetParent(go.transform, false);
            TextMeshProUGUI text = labelGo.AddComponent<TextMeshProUGUI>();
            text.text = labels[i];
            text.fontSize = 68;
            text.alignment = TextAlignmentOptions.Center;
            text.rectTransform.sizeDelta = new Vector2(200, 100);

            m_indicators[i] = new LimbUI { Background = bg, FeedbackOverlay = feedbackOverlayImage, Label = text };
        }
    }

    /// <summary>
    /// Required limbs show their own sprite and a fully opaque label; the others show the dim
    /// sprite and a label at alpha 0.05.
    /// </summary>
    void UpdateIndicators()
    {
        Sprite[] sprites = new Sprite[] { leftHandSprite, rightHandSprite, leftFootSprite, rightFootSprite };
        for (int i = 0; i < 4; i++)
        {
            bool active = m_requiredPattern[i];
            var ui = m_indicators[i];
            if (ui != null)
            {
                ui.Background.sprite = active ? sprites[i] : dimSprite;
                ui.Background.color = Color.white;
                ui.Label.alpha = active ? 1f : 0.05f;
            }
        }
    }

    /// <summary>
    /// Dims every indicator and hides every overlay, leaving no pattern visible between rounds.
    /// </summary>
    void ResetIndicators()
    {
        if (m_indicators == null) return;
        for (int i = 0; i < m_indicators.Length; i++)
        {
            if (m_indicators[i] != null)
            {
                m_indicators[i].Background.sprite = dimSprite;
                m_indicators[i].Background.color = Color.white;
                if (m_indicators[i].FeedbackOverlay != null)
                {
                    Color overlayColor = m_indicators[i].FeedbackOverlay.color;
                    overlayColor.a = 0f;
                    m_indicators[i].FeedbackOverlay.color = overlayColor;
                }
                m_indicators[i].Label.alpha = 0.05f;
            }
        }
    }

    /// <summary>
    /// Plays the buzzer and zeroes all overlays, then animates the flagged overlays and the
    /// vignette together. The default 0.2 s gives a 0.05 s fade-in and a 0.15 s fade-out. The loop
    /// runs for the longer of the two durations, and the other effect holds at 0 once its fade-out
    /// ends.
    /// </summary>
    IEnumerator ShowIncorrectHitFeedback(bool[] affectedLimbs)
    {
        Elronia2.GetInstance().PlaySfx("ss_buzzer.wav", 0.15f);

        for (int i = 0; i < m_indicators.Length; i++)
        {
            LimbUI ui = m_indicators[i];
            if (ui == null || ui.FeedbackOverlay == null) continue;
            ui.FeedbackOverlay.sprite = incorrectHitOverlaySprite;

            Color overlayColor = Color.white;
            overlayColor.a = 0f;
            ui.FeedbackOverlay.color = overlayColor;
        }

        HideIncorrectHitVignette();
        // The 0.01 s floor prevents division by zero when a duration is set to 0.
        float overlayFadeInDuration = Mathf.Max(0.01f, hitFeedbackDuration * 0.25f);
        float overlayFadeOutDuration = Mathf.Max(0.01f, hitFeedbackDuration - overlayFadeInDuration);
        float vignetteFadeInDuration = Mathf.Max(0.01f, incorrectHitVignetteDuration * 0.25f);
        float vignetteFadeOutDuration = Mathf.Max(0.01f, incorrectHitVignetteDuration - vignetteFadeInDuration);
        float feedbackDuration = Mathf.Max(hitFeedbackDuration, incorrectHitVignetteDuration);
        float t = 0f;
        while (t < feedbackDuration)
        {
            float overlayAlpha;
            if (t < overlayFadeInDuration)
            {
                overlayAlpha = Mathf.Lerp(0f, hitFeedbackMaxAlpha, Mathf.Clamp01(t / overlayFadeInDuration));
            }
            else
            {
                overlayAlpha = Mathf.Lerp(hitFeedbackMaxAlpha, 0f, Mathf.Clamp01((t - overlayFadeInDuration) / overlayFadeOutDuration));
            }

            float vignetteAlpha;
            if (t < vignetteFadeInDuration)
            {
                vignetteAlpha = Mathf.Lerp(0f, incorrectHitVignetteMaxAlpha, Mathf.Clamp01(t / vignetteFadeInDuration));
            }
            else
            {
                vignetteAlpha = Mathf.Lerp(incorrectHitVignetteMaxAlpha, 0f, Mathf.Clamp01((t - vignetteFadeInDuration) / vignetteFadeOutDuration));
            }

            SetFeedbackOverlayAlpha(affectedLimbs, overlayAlpha);
            SetIncorrectHitVignetteAlpha(vignetteAlpha);
            // Yielding before advancing t means the first frame draws t = 0, with both alphas at
            // 0.
            yield return null;
            t += Time.deltaTime;
        }

        HideFeedbackOverlays();
        HideIncorrectHitVignette();
        // Cleared so the next wrong chord does not try to stop a finished routine.
        m_feedbackCoroutine = null;
    }

    /// <summary>
    /// Only indicators whose flag is true change; a null or short mask leaves the others untouched.
    /// </summary>
    void SetFeedbackOverlayAlpha(bool[] affectedLimbs, float alpha)
    {
        for (int i = 0; i < m_indicators.Length; i++)
        {
            if (affectedLimbs == null || i >= affectedLimbs.Length || !affectedLimbs[i]) continue;

            LimbUI ui = m_indicators[i];
            if (ui == null || ui.FeedbackOverlay == null) continue;

            Color overlayColor = ui.FeedbackOverlay.color;
            overlayColor.a = alpha;
            ui.FeedbackOverlay.color = overlayColor;
        }
    }

    void HideFeedbackOverlays()
    {
        if (m_indicators == null) return;

        for (int i = 0; i < m_indicators.Length; i++)
        {
            LimbUI ui = m_indicators[i];
            if (ui == null || ui.FeedbackOverlay == null) continue;

            Color overlayColor = ui.FeedbackOverlay.color;
            overlayColor.a = 0f;
            ui.FeedbackOverlay.color = overlayColor;
        }
    }

    void SetIncorrectHitVignetteAlpha(float alpha)
    {
        if (m_death_flash == null) return;

        Color flashColor = m_death_flash.color;
        flashColor.a = alpha;
        m_death_flash.color = flashColor;
    }

    void HideIncorrectHitVignette()
    {
        SetIncorrectHitVignetteAlpha(0f);
    }

    /// <summary>
    /// Builds a fresh queue each frame: A, S, Z and X map to indices 0 to 3. A speed of 5 passes
    /// the 1.5 filter, and the timestamp is Unity time, not the song clock.
    /// </summary>
    Queue<Elronia2.Hit> GetMockHitQueue()
    {
        Queue<Elronia2.Hit> hitQueue = new Queue<Elronia2.Hit>();
        KeyCode[] keys = new KeyCode[] { KeyCode.A, KeyCode.S, KeyCode.Z, KeyCode.X };

        for (int i = 0; i < keys.Length; i++)
        {
            if (Input.GetKeyDown(keys[i]))
            {
                hitQueue.Enqueue(new Elronia2.Hit
                {
                    limb = m_indexToLimb[i],
                    timestamp = Time.time,
                    speed = 5.0f
                });
            }
        }

        return hitQueue;
    }

    void UpdateUI()
    {
        // For example, a score of 7 shows "007" and 9.46 s left shows "09.5".
        if (counterText != null) counterText.text = m_score.ToString("000");
        if (timerText != null) timerText.text = Mathf.Max(0, m_timer).ToString("00.0");

        if (timerProgressRing != null)
        {
            // The ring fills as time runs out: 45 s left of 60 gives 0.25.
            timerProgressRing.fillAmount = 1f - Mathf.Clamp01(m_timer / gameDuration);
        }
    }

    /// <summary>
    /// Clears the current kit, reloads the kit recorded in DelayedStart if there was one, and fades
    /// to the next scene.
    /// </summary>
    public void GoBackToMenu()
    {
        Elronia2.GetInstance().SetDrumkit(null);
        if (!string.IsNullOrEmpty(m_last_used_kit))
        {
            Elronia2.GetInstance().LoadDrumkit(m_last_used_kit);
        }
        GetComponent<SceneFader>().FadeToScene();
    }

    // --- COUNTDOWN HELPERS ---
    private void TriggerPop(string text, float scale)
    {
        // A running pop is stopped first so each countdown step starts its animation from the full
        // start scale.
        countdownText.text = text;
        if (m_popCoroutine != null) StopCoroutine(m_popCoroutine);
        m_popCoroutine = StartCoroutine(AnimateTextPop(countdownText, scale, 0.15f));
    }

    /// <summary>
    /// Cubic ease-out from startScale to 1 while alpha rises from 0 to 1. At t = 0.5 the ease is
    /// 0.875, so a 2.5 start scale becomes 1.1875.
    /// </summary>
    private IEnumerator AnimateTextPop(TextMeshProUGUI textElement, float startScale, float duration)
    {
        float elapsed = 0f;
        Color col = textElement.color;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / duration;
            float easeOut = 1f - Mathf.Pow(1f - t, 3);
            textElement.rectTransform.localScale = Vector3.Lerp(Vector3.one * startScale, Vector3.one, easeOut);
            col.a = Mathf.Lerp(0f, 1f, easeOut);
            textElement.color = col;
            yield return null;
        }
        textElement.rectTransform.localScale = Vector3.one;
        col.a = 1f;
        textElement.color = col;
    }

    private IEnumerator HideGoRoutine()
    {
        // Shows GO for 0.5 s, then fades at 3 alpha per second, about 0.33 s. Afterwards it clears
        // the text and restores full alpha for the next countdown.
        yield return new WaitForSeconds(0.5f);
        Color col = countdownText.color;
        while (col.a > 0f)
        {
            col.a -= Time.deltaTime * 3f;
            countdownText.color = col;
            yield return null;
        }
        countdownText.text = "";
        col.a = 1f;
        countdownText.color = col;
    }

    // --- HUD FADE HELPERS ---
    void SetHUDAlpha(float alpha)
    {
        // Does nothing when no HUD canvas group is assigned.
        if (m_hudCanvasGroup != null) m_hudCanvasGroup.alpha = alpha;
    }

    void TriggerHUDFade(float targetAlpha)
    {
        // Stopping the previous fade lets a new target take over from the current alpha instead of
        // competing with it.
        if (m_hudFadeRoutine != null) StopCoroutine(m_hudFadeRoutine);
        if (gameObject.activeInHierarchy)
        {
            m_hudFadeRoutine = StartCoroutine(FadeHUDRoutine(targetAlpha, panelSlideDuration));
        }
    }

    IEnumerator FadeHUDRoutine(float targetAlpha, float duration)
    {
        // Starts from the current alpha, so a fade interrupted halfway continues smoothly.
        if (m_hudCanvasGroup == null) yield break;

        float startAlpha = m_hudCanvasGroup.alpha;
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float smoothT = Mathf.SmoothStep(0f, 1f, elapsed / duration);
            SetHUDAlpha(Mathf.Lerp(startAlpha, targetAlpha, smoothT));
            yield return null;
        }
        SetHUDAlpha(targetAlpha);
    }

    // --- INTRO PANEL FADE ---
    void TriggerIntroFadeOut(float duration = 0.3f)
    {
        // Runs only while the intro is visible. A CanvasGroup is added if missing, so the whole
        // panel fades as one.
        if (introPanel == null || !introPanel.activeSelf) return;
        if (m_introFadeRoutine != null) StopCoroutine(m_introFadeRoutine);

        CanvasGroup cg = introPanel.GetComponent<CanvasGroup>();
        if (cg == null) cg = introPanel.AddComponent<CanvasGroup>();

        m_introFadeRoutine = StartCoroutine(FadePanelRoutine(cg, 1f, 0f, duration, () =>
        {
            introPanel.SetActive(false);
            // Alpha is reset after deactivation so the next ShowIntroScreen shows the panel fully
            // opaque.
            cg.alpha = 1f;
        }));
    }

    /// <summary>
    /// A linear fade. The target alpha is set exactly after the loop, before the optional callback
    /// runs.
    /// </summary>
    IEnumerator FadePanelRoutine(CanvasGroup cg, float startAlpha, float targetAlpha, float duration, System.Action onComplete = null)
    {
        float elapsed = 0f;
        cg.alpha = startAlpha;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            cg.alpha = Mathf.Lerp(startAlpha, targetAlpha, elapsed / duration);
            yield return null;
        }
        cg.alpha = targetAlpha;
        onComplete?.Invoke();
    }

    /// <summary>
    /// Opens the popup through the given object's PopupOpener and stores it so restarts are blocked
    /// while it is shown. It then awaits the leaderboard for this minigame's id.
    /// </summary>
    public async void LeaderboardPressed(GameObject go)
    {
        GameObject leaderboardPopup = go.GetComponent<PopupOpener>().Open();
        m_leaderboardPopup = leaderboardPopup;
        LeaderboardPanel leaderboardPanel = leaderboardPopup.GetComponent<LeaderboardPanel>();
        await leaderboardPanel.ShowLeaderboard(GetMinigameId());
    }
}
