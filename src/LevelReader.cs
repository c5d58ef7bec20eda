using UnityEngine;
using static Elronia2;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine.UI;
using System;

/// <summary>
/// Runs the limb-reading minigame: generates and lays out the target sequence, checks strikes
/// against it, and drives the countdown, score, timer and intro and game-over panels for the mode
/// chosen before scene load.
/// </summary>
public class LevelReader : MonoBehaviour
{
    // -------------------------------------------------------------------------
    // PARADIDDLE DEFINITIONS
    // -------------------------------------------------------------------------
    public enum GameMode
    {
        HandsOnly,      // L R only
        HandsAndKick,   // L R K only
        AllFourLimbs,   // L R LF RF
        Paradiddle      // Paradiddle & Diddle focus
    }

    // The scene loader sets the mode before the scene loads.
    // Awake() runs after that assignment, so UI setup can read it directly.
    public static GameMode s_launch_mode;

    [Header("Difficulty Mode")]
    public GameMode currentMode = GameMode.HandsOnly;   // set from s_launch_mode in Awake()
    
    // -------------------------------------------------------------------------
    // PUBLIC INSPECTOR VARIABLES
    // -------------------------------------------------------------------------
    [Header("Block Sprites")]
    public Sprite leftHandSprite;
    public Sprite rightHandSprite;
    public Sprite leftFootSprite;
    public Sprite rightFootSprite;
    public Sprite paraSprite;    // Paradiddle visual background sprite
    public Sprite diddleSprite;  // Diddle visual background sprite
    public Sprite dimSprite;     // Dimmed sprite for paused countdown gates

    public bool allowConsecutiveFootHits = true;
    public bool enableKeyboardControls = true;

    [Header("Limb Probabilities")]
    [Range(0f, 1f)] public float m_rh_prob = 0.50f;
    [Range(0f, 1f)] public float m_lh_prob = 0.35f;
    [Range(0f, 1f)] public float m_rf_prob = 0.10f;

    // ---- Repetition Control (HandsOnly / HandsAndKick / AllFourLimbs only) ----
    // Controls how likely it is for the same limb to appear consecutively.
    // A single repeat is always allowed; after that the chance of another
    // repeat is consecutiveHitProbabilityFactor ^ (runLength - 1). So:
    //   1.0 = always repeat
    //   0.5 = 50 % chance for a third hit in a row, 25 % for a fourth, ...
    //   0.0 = never more than two in a row
    [Header("Repetition Control (non-Paradiddle modes)")]
    [Range(0f, 1f)]
    public float consecutiveHitProbabilityFactor = 0.5f;

    // ---- Paradiddle pattern mix ----
    // Chance that a generated Paradiddle pair becomes the beginning of one of
    // the predefined longer patterns instead of a normal random pair.
    // 0 = random pairs only, 1 = predefined patterns only.
    [Header("Paras & Diddles Pattern Mix")]
    [Range(0f, 1f)]
    public float predefinedPatternProportion = 0.25f;

    // Predefined Paradiddle note patterns, stored as pairs.
    private static readonly string[] s_predefinedParadiddlePatterns = new string[]
    {
        "RLRRLRLL",   // Single Paradiddle
        "RLRLRRLRLRLL", // Double Paradiddle
        "RLRLRLRRLRLRLRLL", // Triple Paradiddle
        "RLRRLL",        // Paradiddle-diddle
        "RRLRLLRL"
    };

    [Header("Game Settings")]
    public float gameDuration = 60.0f;
    public float glideSpeed = 15.0f;
    public int visibleTargets = 14;

    // ---- Panel slide animation ----
    // All panels share the same slide duration so transitions feel uniform.
    // Slide-in : from offscreen (panelOffscreenOffset) → on-screen
    // Slide-out: from on-screen → offscreen (panelOffscreenOffset)
    [Header("UI Transitions")]
    public float panelSlideDuration = 0.5f;
    public float panelOffscreenOffset = -2500f;

    // ---- Hit block exit effect ----
    // When a target block is registered as hit, the visible block gives a
    // small immediate punch and then falls downward with gravity.
    [Header("Hit Block Fall Effect")]
    public float fallDuration = 0.55f;
    [Min(0.01f)] public float punchShrinkDuration = 0.16f;
    public float fallInitialSpeed = 80f;
    public float fallGravity = 2400f;
    public float fallHorizontalSpeed = 35f;
    public float fallRotationSpeed = 120f;
    [Range(0f, 1f)] public float fallEndScale = 0.12f;
    [Range(0f, 1f)] public float fallEndBrightness = 0.55f;
    [Range(0f, 1f)] public float fallFadeStart = 0.65f;

    [Min(0.01f)] public float hitFeedbackDuration = 0.20f;
    [Range(0f, 1f)] public float hitFeedbackMaxAlpha = 1f;
    [Min(0.01f)] public float incorrectHitVignetteDuration = 0.20f;
    [Range(0f, 1f)] public float incorrectHitVignetteMaxAlpha = 0.22f;

    // -------------------------------------------------------------------------
    // SCREEN REFERENCES
    // -------------------------------------------------------------------------

    [Header("UI References")]
    public CanvasScaler m_canvas_scaler;
    public TextMeshProUGUI timerText;
    public TextMeshProUGUI scoreText;
    public Image m_death_flash;

    public RectTransform hudPanel;          // single HUD panel
    public GameObject introPanel;           // starting screen
    public GameObject gameOverPanel;        // unified end screen
    public GameObject gameOverNormalTitle;
    public GameObject gameOverNewHighScoreTitle;
    public Button playAgainButton;          // Not wired currently.

    // ---- Intro screen text fields ----
    // The label colour and font stay as-is; only the string content is set dynamically.
    public TextMeshProUGUI introSubtitleText;              // dynamic mode name

    public TextMeshProUGUI introInstructionsText;          // dynamic instruction paragraph

    public TextMeshProUGUI introHighScoreText;             // dynamic high score value only

    public TextMeshProUGUI gameOverScoreText;              // dynamic score value only

    public TextMeshProUGUI gameOverHighScoreText;          // dynamic high score value only

    public TextMeshProUGUI countdownText;
    public Image timerProgressRing;

    [Header("Block Holder Frames")]
    public Image normalBlockFrame;
    public Image paradiddleBlockFrame;

    [Header("Incorrect Hit Feedback")]
    public Image normalIncorrectHitOverlay;
    public Image paradiddleIncorrectHitOverlay;

    // -------------------------------------------------------------------------
    // PARADIDDLE TIMING LAYOUT
    // -------------------------------------------------------------------------
    [Header("Paradiddle Layout")]
    // Negative values shift the pair slots to the left.
    public float paradiddleHorizontalOffset = -50f;
    [Min(1f)] public float paradiddlePairSpacing = 189f;
    [Min(1f)] public float paradiddleBlockSpacing = 82f;

    // -------------------------------------------------------------------------
    // INTERNAL STATE
    // -------------------------------------------------------------------------
    readonly Vector2 m_anchorPos = new Vector2(-405f, 0f);
    private List<Limb> m_targetSequence = new List<Limb>();
    private List<RectTransform> m_targetRects = new List<RectTransform>();
    private bool m_lefty;
    private float m_timer;
    private int m_score;
    private bool m_gameActive;
    private bool m_gameEnded;
    private bool m_isLocked;
    private bool m_inMenuState = true;
    private bool m_canRestart = true;
    private bool m_canStickRestart = true;

    private GameObject m_leaderboardPopup;
    private bool m_canPlay = false;
    /// <summary>
    /// -2 keeps every countdown branch idle. StartSequenceRoutine sets it to 0 only after song time
    /// has come back near zero, which then starts the "3".
    /// </summary>
    private int m_countdownPhase = -2;

    // High score loaded when the board is prepared; compared to m_score at game end.
    // If m_score > m_startHighScore a new high score is registered.
    private uint m_startHighScore = 0;
    private bool m_highScoreBeaten = false;   // true if the player set a new high score this session

    // Panel positions and running transition coroutines
    private RectTransform m_introPanelRect;
    private RectTransform m_gameOverPanelRect;
    private Vector2 m_introPanelPosOnScreen;
    private Vector2 m_gameOverPanelPosOnScreen;
    private Coroutine m_introSlideRoutine;
    private Coroutine m_gameOverSlideRoutine;
    private Coroutine m_introFadeRoutine;
    private Coroutine m_popCoroutine;
    private Coroutine m_startDelayRoutine;
    private Coroutine m_incorrectHitRoutine;

    private bool IsLeaderboardShowing()
    {
        // The leaderboard is visible whenever the stored popup object is active.
        return m_leaderboardPopup != null && m_leaderboardPopup.activeInHierarchy;
    }

    private string GetMinigameId()
    {
        // Each mode has its own id, so high scores and leaderboards are kept separately per mode.
        return "READER_" + currentMode.ToString();
    }

    private void DelayedStart()
    {
        Elronia2.GetInstance().LoadSfx("game_over.wav");
        Elronia2.GetInstance().LoadSfx("game_over_nhs.wav");

        // The player's current kit is remembered before the minigame kit replaces it, so
        // GoBackToMenu can load it again.
        m_last_used_kit = Elronia2.GetInstance().GetDrumkitName();

        // Only the modes with feet load the full kit. Paradiddle uses the hands-only kit.
        string kit_file = "hidden_game_hands.a2k"; // Default for HandsOnly/Paradiddle
        if (currentMode == GameMode.HandsAndKick || currentMode == GameMode.AllFourLimbs)
        {
            kit_file = "hidden_game.a2k";
        }

        Elronia2.GetInstance().LoadDrumkit(kit_file);

        m_did_start = true;
    }

    private string m_last_used_kit = null;

    // Tracking state for procedural generation in all modes
    private Limb m_lastGeneratedLimb;
    private int m_generatedRunLength = 0;

    // Paradiddle Pair Tracking State
    private bool m_generatingSecondNoteOfPair = false;
    private Limb m_currentPairFirstLimb;
    private Limb m_lastCompletedPairLimb2;
    private readonly Queue<Limb> m_pendingPredefinedNotes = new Queue<Limb>();

    // -------------------------------------------------------------------------
    // LIFECYCLE
    // -------------------------------------------------------------------------
    void Awake()
    {
        // The mode is copied before any UI text is set, so the mode chosen before scene load
        // decides everything that follows, including the minigame id.
        currentMode = s_launch_mode;

        // --- Update dynamic text content per game mode ---
        // Label colour, font and position are set in the inspector and never touched here.
        // We only set the text of the single value TMP field.
        switch (currentMode)
        {
            case GameMode.HandsOnly:
                introSubtitleText.text       = "Left & Right";
                introInstructionsText.text   = "Follow the sequence of left and right hand strokes as quickly as you can for 60 seconds.";
                break;

            case GameMode.HandsAndKick:
                introSubtitleText.text       = "Hands & Kick";
                introInstructionsText.text   = "Follow the sequence of hand and kick strokes\nas quickly as you can for 60 seconds.";
                break;

            case GameMode.AllFourLimbs:
                introSubtitleText.text       = "Hands & Feet";
                introInstructionsText.text   = "Follow the sequence of hand and foot strokes as quickly as you can for 60 seconds.";
                break;

            case GameMode.Paradiddle:
                introSubtitleText.text       = "Paras & Diddles";
                introInstructionsText.text   = "Follow the sequence of paradiddles as quickly and accurately as you can for 60 seconds.";
                break;
        }

        introInstructionsText.text += "<size=60%><br><br><size=120%><color=#2B4C76>Strike with your drumstick to start!";

        // Handle UI Scaling
        float screen_ratio = ((float)Screen.width) / ((float)Screen.height);
        float target_ratio = 1280.0f / 720.0f;
        // A screen narrower than 16:9 (e.g. 4:3) matches the canvas to width, so the 1280-wide
        // layout is never cut off at the sides. Wider screens match to height.
        m_canvas_scaler.matchWidthOrHeight = (screen_ratio < target_ratio) ? 0.0f : 1.0f;

        // Cache the HUD's CanvasGroup so we can fade it without re-fetching each frame.
        m_hudCanvasGroup = hudPanel != null ? hudPanel.GetComponent<CanvasGroup>() : null;

        // Cache each panel's RectTransform and its "on-screen" anchoredPosition so
        // we always know where to slide to, even after panels have been hidden.
        if (introPanel != null)
        {
            m_introPanelRect     = introPanel.GetComponent<RectTransform>();
            // The on-screen positions are taken from the inspector layout here, before Start or
            // any slide moves the panels.
            m_introPanelPosOnScreen = m_introPanelRect.anchoredPosition;
        }
        if (gameOverPanel != null)
        {
            m_gameOverPanelRect     = gameOverPanel.GetComponent<RectTransform>();
            m_gameOverPanelPosOnScreen = m_gameOverPanelRect.anchoredPosition;
        }
    }

    void Start()
    {
        CreateProceduralUI();
        UpdateBlockFrames();
        // The board starts hidden in Menu state.
        m_inMenuState = true;
        PrepareBoard();

        // Show intro panel immediately at its resting position (no intro animation on startup).
        if (introPanel != null)
        {
            introPanel.SetActive(true);
            m_introPanelRect.anchoredPosition = m_introPanelPosOnScreen;
        }
        if (gameOverPanel != null) { gameOverPanel.SetActive(false); }

        DelayedStart();
    }

    void OnDestroy()
    {
        // Restore normal hit-distance checking now that the reader is no longer active.
        Elronia2.GetInstance().SetCheckHandDistance(true);

        Elronia2.GetInstance().StopMetronome();
        Elronia2.GetInstance().UnloadSfx("game_over.wav");
        Elronia2.GetInstance().UnloadSfx("game_over_nhs.wav");
    }
    bool m_did_start = false;

    void Update()
    {
        // Wait until the drum kit and voices have finished loading before showing the intro
        if (!SceneFader.s_ready_to_go)
        {
            // Nothing below runs until the kit and voices are loaded, and that includes the Escape
            // and disconnect handling.
            if (!m_did_start || Elronia2.GetInstance().IsDrumkitLoading() || Elronia2.GetInstance().GetVoiceLoadingProgress() != 100)
            {
                return;
            }
            else
            {
                SceneFader.s_ready_to_go = true;

                // The incoming/outgoing scene transition can cover Start().
                // Rebuild once after that cover is clear so every rectangle is
                // at its intended menu position before the player can start.
                PrepareBoard();
                ShowIntroScreen(instant: true);
            }
        }

        // Losing the device connection leaves the minigame the same way as Escape.
        if (!Elronia2.GetInstance().IsConnected() || Input.GetKeyDown(KeyCode.Escape))
        {
            GoBackToMenu();
            return;
        }

        // During gameplay, hits are handled by HandleInput().
        // Only handle restart polling when the game is NOT active.
        if (!IsLeaderboardShowing() && (m_inMenuState || m_gameEnded) && m_canRestart && m_canStickRestart)
        {
            Queue<Hit> eventQueue = Elronia2.GetInstance().GetHitQueue();

            foreach (Hit h in eventQueue)
            {
                // Restart needs a hand strike of speed 2.0 or more, firmer than the 1.5 that
                // counts as a note in HandsInput. Foot strikes never restart.
                if ((h.limb == Limb.LEFT_HAND || h.limb == Limb.RIGHT_HAND) && h.speed >= Constants.FIRM_HIT_SPEED_THRESHOLD)
                {
                    RestartGame();
                    return;
                }
            }
        }

        // Countdown lock sequence
        if (!m_canPlay)
        {
            float metroDelay = 0.75f;
            float songTime = Elronia2.GetInstance().GetSongTimeClient();

            // Countdown timing at 80 bpm: one beat is 60 / 80 = 0.75 s. "3" shows at 0 s, "2" at
            // 0.75 s, "1" at 1.5 s, the text clears at 2.0625 s and "GO!" shows at 2.25 s of song
            // time. The phases advance at most one per frame and only in order.
            if (m_countdownPhase == 0 && songTime >= 0f) 
            { 
                TriggerPop("3", 2.5f);       
                m_countdownPhase = 1; 
            }
            else if (m_countdownPhase == 1 && songTime >= metroDelay) 
            { 
                TriggerPop("2", 2.5f);       
                m_countdownPhase = 2; 
            }
            else if (m_countdownPhase == 2 && songTime >= (metroDelay * 2f)) 
            { 
                TriggerPop("1", 2.5f);       
                m_countdownPhase = 3; 
            }
            else if (m_countdownPhase == 3 && songTime >= (metroDelay * 2.75f)) 
            { 
                countdownText.text = "";      
                m_countdownPhase = 4; 
            }
            else if (m_countdownPhase == 4 && (songTime >= (metroDelay * 3) || songTime <= 0.1f)) 
            { 
                TriggerPop("GO!", 3.5f);
                m_countdownPhase = 5; 

                // Now activate the game state simultaneously with the "GO!"
                m_canPlay = true;
                m_gameActive = true;
                m_isLocked = false;

                // Restore the initial sequence colors to bright white once the game goes active
                for (int i = 0; i < m_targetRects.Count && i < m_targetSequence.Count; i++)
                {
                    UpdateVisuals(m_targetRects[i], m_targetSequence[i]);
                }

                StartCoroutine(HideGoRoutine()); 
            }
        }

        if (!m_gameEnded && m_gameActive)
        {
            HandleInput();
            m_timer -= Time.deltaTime;
            if (m_timer <= 0)
            {
                m_timer = 0;
                EndGame();
            }
            UpdateUI();
        }

        // Apply visual pair positions, or smooth glide for other modes
        for (int i = 0; i < m_targetRects.Count; i++)
        {
            RectTransform rect = m_targetRects[i];
            Vector2 targetPos;

            if (currentMode == GameMode.Paradiddle)
            {
                // Worked example for index 3 (pair 1, second note) with the default values: 189 +
                // 82 - 50 = 221, so the target x is -405 + 221 = -184.
                int pairIndex = i / 2;
                bool isSecond = (i % 2 != 0);

                // pair slot, optional second-note shim, then the negative global nudge:
                // paradiddleHorizontalOffset is useful when the slots are uniformly too
                // far right for the local hitbox, while the pair shim still controls
                // only the spacing seen by the player.
                float dynamicPairs = pairIndex * paradiddlePairSpacing;
                float secondNoteShim = isSecond ? paradiddleBlockSpacing : 0f;
                targetPos = m_anchorPos + new Vector2(dynamicPairs + secondNoteShim + paradiddleHorizontalOffset, 0);
            }
            else
            {
                targetPos = m_anchorPos + new Vector2(i * GetSpacing(), 0);
            }

            // The lerp factor is frame-rate dependent. At 60 fps, 0.0167 * 15 closes about a
            // quarter of the remaining distance each frame. A factor at or above 1 snaps straight
            // to the target.
            rect.anchoredPosition = Vector2.Lerp(rect.anchoredPosition, targetPos, Time.deltaTime * glideSpeed);

            // After the game ends, every block, including ones still gliding, eases towards grey,
            // and its label follows at 85 % of the block colour.
            if (m_gameEnded)
            {
                Image img = rect.GetComponent<Image>();
                img.color = Color.Lerp(img.color, new Color(0.4f, 0.4f, 0.4f, 1f), Time.deltaTime * glideSpeed);
                rect.GetComponentInChildren<TextMeshProUGUI>().color = Color.Lerp(Color.white, img.color, 0.85f);
            }
        }
    }

    // -------------------------------------------------------------------------
    // TARGET GENERATION & CHECKING
    // -------------------------------------------------------------------------
    Limb MapLimbForHandedness(Limb limb)
    {
        // Lefty players get every generated target mirrored. Pad hits come as the limbs that
        // struck, so they are compared with the mirrored targets as they are.
        if (!m_lefty)
        {
            return limb;
        }

        switch (limb)
        {
            case Limb.RIGHT_HAND:
                return Limb.LEFT_HAND;
            case Limb.LEFT_HAND:
                return Limb.RIGHT_HAND;
            case Limb.RIGHT_FOOT:
                return Limb.LEFT_FOOT;
            case Limb.LEFT_FOOT:
                return Limb.RIGHT_FOOT;
            default:
                return limb;
        }
    }

    Limb GetRandomLimb()
    {
        // Purely weighted random, independent generation, not considering last played limb
        float random = UnityEngine.Random.value;

        switch (currentMode)
        {
            case GameMode.HandsOnly:
                // Worked example with the defaults: only the hand weights count, so the right hand
                // gets 0.5 / 0.85 ≈ 58.8 %.
                float handTotal = m_rh_prob + m_lh_prob;
                float rhNorm = m_rh_prob / handTotal;
                return MapLimbForHandedness(random < rhNorm ? Limb.RIGHT_HAND : Limb.LEFT_HAND);

            case GameMode.HandsAndKick:
                // Worked example with the defaults: the total is 0.95, so right hand is about 52.6
                // %, left hand 36.8 % and kick 10.5 %.
                float total1 = m_rh_prob + m_lh_prob + m_rf_prob;
                if (random < m_rh_prob / total1) return MapLimbForHandedness(Limb.RIGHT_HAND);
                if (random < (m_rh_prob + m_lh_prob) / total1) return MapLimbForHandedness(Limb.LEFT_HAND);
                return MapLimbForHandedness(Limb.RIGHT_FOOT);

            default: // AllFourLimbs
                // The weights are used raw here, and the left foot takes the rest of the range.
                // With the defaults that is 1 - 0.95 = 5 %.
                if (random < m_rh_prob) return MapLimbForHandedness(Limb.RIGHT_HAND);
                if (random < m_rh_prob + m_lh_prob) return MapLimbForHandedness(Limb.LEFT_HAND);
                if (random < m_rh_prob + m_lh_prob + m_rf_prob) return MapLimbForHandedness(Limb.RIGHT_FOOT);
                return MapLimbForHandedness(Limb.LEFT_FOOT);
        }
    }

    private static Limb OppositeHand(Limb limb)
    {
        return (limb == Limb.RIGHT_HAND) ? Limb.LEFT_HAND : Limb.RIGHT_HAND;
    }

    float GetPredefinedPatternStartChance()
    {
        float proportion = Mathf.Clamp01(predefinedPatternProportion);
        float totalPairs = 0f;
        foreach (string pattern in s_predefinedParadiddlePatterns)
        {
            totalPairs += pattern.Length / 2f;
        }
        // Pairs are counted as length / 2 in floating point, so an odd-length pattern would add a
        // half pair to the mean.
        float meanPairsPerPattern = totalPairs / s_predefinedParadiddlePatterns.Length;

        // proportion is the fraction of generated pairs belonging to predefined patterns.
        // Weight by expected pattern length so "most pairs" remains valid when longer
        // patterns (e.g. triple paradiddle) are available.
        return proportion / (proportion + (1f - proportion) * meanPairsPerPattern);
    }

    void StartPredefinedParadiddlePattern()
    {
        string pattern = s_predefinedParadiddlePatterns[UnityEngine.Random.Range(0, s_predefinedParadiddlePatterns.Length)];
        // The next pair opens on the hand opposite the previous pair's second note. When that is
        // the left hand, the pattern (written right-first) is mirrored note by note so the
        // sticking stays continuous.
        bool previousPairStartsOnLeft = OppositeHand(m_lastCompletedPairLimb2) == Limb.LEFT_HAND;

        // If the next pair would start on the left hand, mirror every note of the pattern
        // so it still follows on from the previous pair.
        foreach (char note in pattern)
        {
            Limb noteLimb = note == 'R' ? Limb.RIGHT_HAND : Limb.LEFT_HAND;
            m_pendingPredefinedNotes.Enqueue(previousPairStartsOnLeft ? OppositeHand(noteLimb) : noteLimb);
        }
    }

    /// <summary>
    /// Produces one note at a time and alternates between a pair's first and second note. It must
    /// be called in pairs so that even indices stay first notes.
    /// </summary>
    Limb GenerateParadiddleNote()
    {
        // FIRST NOTE OF THE PAIR
        if (!m_generatingSecondNoteOfPair)
        {
            // A new pattern is only considered at the start of a pair with nothing queued. Every
            // built-in pattern has an even length, so queued notes always end on a second note and
            // never split a pair.
            if (m_pendingPredefinedNotes.Count == 0 &&
                UnityEngine.Random.value < GetPredefinedPatternStartChance())
            {
                StartPredefinedParadiddlePattern();
            }

            // Without a pattern, the first note always opposes the previous pair's second note.
            // That keeps the lead hand alternating across pairs.
            Limb firstLimb = m_pendingPredefinedNotes.Count > 0
                ? m_pendingPredefinedNotes.Dequeue()
                : OppositeHand(m_lastCompletedPairLimb2);

            m_currentPairFirstLimb = firstLimb;
            m_generatingSecondNoteOfPair = true;

            return firstLimb;
        }
        // SECOND NOTE OF THE PAIR
        else
        {
            Limb secondLimb;

            if (m_pendingPredefinedNotes.Count > 0)
            {
                secondLimb = m_pendingPredefinedNotes.Dequeue();
            }
            else
            {
                // No pending predefined notes, so random chance for Paradiddle vs Diddle
                bool isParadiddle = UnityEngine.Random.value > 0.5f;
                // An even 50/50 split: a different hand gives a "para" pair (e.g. R L), the same
                // hand gives a "diddle" pair (e.g. R R).
                secondLimb = isParadiddle ? OppositeHand(m_currentPairFirstLimb) : m_currentPairFirstLimb;
            }

            // Recorded after every second note, including pattern notes, so the next pair's lead
            // hand and any pattern mirroring follow on from it.
            m_lastCompletedPairLimb2 = secondLimb;

            // Reset state for next pair
            m_generatingSecondNoteOfPair = false;

            return secondLimb;
        }
    }

    /// <summary>
    /// Appends count targets to the end of m_targetSequence. It uses and updates the generator
    /// state, which PrepareBoard resets.
    /// </summary>
    void GenerateTarget(int count)
    {
        for (int hit_index = 0; hit_index < count; hit_index++)
        {
            if (currentMode == GameMode.Paradiddle)
            {
                m_targetSequence.Add(GenerateParadiddleNote());
            }
            else
            {
                // Probabilistic procedural limb generation with repetition control
                Limb type;
                int fail_safe = 0;
                do 
                {
                    type = GetRandomLimb();

                    // First hit is always free
                    if (m_generatedRunLength == 0 || type != m_lastGeneratedLimb) break;

                    // Decide whether this consecutive repetition is allowed
                    bool isFoot = (type == Limb.LEFT_FOOT || type == Limb.RIGHT_FOOT);
                    bool rejectRepeat = false;

                    // With foot repeats disallowed, a foot repeat is rejected on its second hit
                    // already, not just its third. Hands still get their one free repeat.
                    if (isFoot && !allowConsecutiveFootHits)
                    {
                        // Feet always forced alternating when the boolean is off
                        rejectRepeat = true;
                    }
                    else if (m_generatedRunLength >= 2)
                    {
                        // Once the limb has repeated, each further repeat is kept
                        // with a chance of factor ^ (runLength - 1).
                        int nextLength = m_generatedRunLength - 2 + 1; // = generatedRunLength - 1
                        // Worked example with factor 0.5: a third hit in a row (run length 2) is
                        // kept with 0.5^1 = 50 %, and a fourth (run length 3) with 0.5^2 = 25 %.
                        // Factor 0 gives 0^1 = 0, so a third repeat is never kept. Factor 1 keeps
                        // every repeat.
                        float keepChance = Mathf.Pow(consecutiveHitProbabilityFactor, nextLength);
                        rejectRepeat = UnityEngine.Random.value >= keepChance;
                    }

                    if (!rejectRepeat) break;

                    fail_safe++;
                } while (fail_safe < 100);

                // If still stuck on a repeat, force-alternate
                if (fail_safe >= 100)
                {
                    // The fallback always produces a hand: right hand unless the last limb was the
                    // left hand. After a foot run it therefore yields a left hand, and it ignores
                    // handedness mapping.
                    type = (m_lastGeneratedLimb == Limb.LEFT_HAND) ? Limb.RIGHT_HAND : Limb.LEFT_HAND;
                }

                // Update generator tracking
                if (m_generatedRunLength > 0 && type == m_lastGeneratedLimb)
                {
                    m_generatedRunLength++;
                }
                else
                {
                    m_lastGeneratedLimb = type;
                    m_generatedRunLength = 1;
                }

                m_targetSequence.Add(type);
            }
        }
    }

    void HandleInput()
    {
        if (!m_gameActive || m_isLocked) return;

        // Read strikes from the hit queue
        Queue<Hit> eventQueue = Elronia2.GetInstance().GetHitQueue();

        foreach (Hit singleHit in eventQueue)
        {
            // Each hit is checked in turn, so one frame's queue can score several notes. Once the
            // board is locked, any remaining queued hits are ignored.
            if (m_isLocked) break;

            // Only natural active strikes
            if (singleHit.speed >= 1.5f)
            {
                CheckHit(singleHit.limb);
            }
        }

        // Secondary keyboard fallback layer
        if (m_isLocked || !enableKeyboardControls) return;

        // Only one key counts per frame. If several keys are pressed on the same frame, the later
        // check wins (X over Z over S over A). Keys are not mapped for handedness, as pad hits
        // are not.
        Limb? keyboardHit = null;
        if (Input.GetKeyDown(KeyCode.A)) keyboardHit = Limb.LEFT_HAND;
        if (Input.GetKeyDown(KeyCode.S)) keyboardHit = Limb.RIGHT_HAND;
        if (Input.GetKeyDown(KeyCode.Z)) keyboardHit = Limb.LEFT_FOOT;
        if (Input.GetKeyDown(KeyCode.X)) keyboardHit = Limb.RIGHT_FOOT;

        if (keyboardHit.HasValue) CheckHit(keyboardHit.Value);
    }

    /// <summary>
    /// Checks one strike against the front target. A correct strike scores and recycles the block
    /// (or the whole pair in paradiddle mode); a wrong one costs a point.
    /// </summary>
    void CheckHit(Limb hit)
    {
        if (!m_gameActive || m_isLocked) return;

        if (m_targetSequence.Count > 0)
        {
            if (currentMode == GameMode.Paradiddle)
            {
                // Paradiddle mode: players must clear one full visible Paradiddle/Diddle block,
                // made up of two note blocks, before the targets shift.
                int expectedIndex = m_leftHalfHitCleared ? 1 : 0;

                // In paradiddle mode only index 0 or 1 is ever the target. The pair stays at the
                // front until both of its notes are hit.
                if (m_targetSequence[expectedIndex] == hit)
                {
                    m_score++;

                    RectTransform hitRect = m_targetRects[expectedIndex];
                    StartCoroutine(FallHitBlockRoutine(hitRect));

                    if (!m_leftHalfHitCleared)
                    {
                        // First half hit: This specific block disappears.
                        m_leftHalfHitCleared = true;

                        // Refresh the visuals of the current pair
                        if (m_targetRects.Count > 1)
                        {
                            UpdateVisuals(m_targetRects[0], m_targetSequence[0]);
                            UpdateVisuals(m_targetRects[1], m_targetSequence[1]);
                        }
                    }
                    else
                    {
                        // Second half hit: Both the Paradiddle and Diddle have disappeared (cleared).
                        RectTransform firstClearedRect = m_targetRects[0];
                        RectTransform secondClearedRect = m_targetRects[1];

                        // 1. Shift logical lists by two notes (one full Paradiddle block)
                        m_targetSequence.RemoveAt(1);
                        m_targetSequence.RemoveAt(0);
                        m_targetRects.RemoveAt(1);
                        m_targetRects.RemoveAt(0);

                        // Two new notes are generated so the sequence keeps the same count as the
                        // reused rects and the pair alignment (even index = first note) is kept.
                        GenerateTarget(2);

                        // 2. Attach clean-slate instances of the cleared blocks to the back of the lane
                        float dynamicVisualTarget = paradiddleHorizontalOffset + ((visibleTargets / 2) * paradiddlePairSpacing);
                        firstClearedRect.anchoredPosition = m_anchorPos + new Vector2(dynamicVisualTarget, 0);
                        secondClearedRect.anchoredPosition = m_anchorPos + new Vector2(dynamicVisualTarget + paradiddleBlockSpacing, 0);

                        m_targetRects.Add(firstClearedRect);
                        m_targetRects.Add(secondClearedRect);

                        // 3. Paint the fresh targets
                        int lastIndex = m_targetRects.Count;
                        UpdateVisuals(m_targetRects[lastIndex - 2], m_targetSequence[lastIndex - 2]);
                        UpdateVisuals(m_targetRects[lastIndex - 1], m_targetSequence[lastIndex - 1]);

                        // Reset flag for the next Paradiddle pair cycle
                        m_leftHalfHitCleared = false;

                        // Immediately update the frontmost pair so its header is emphasised again.
                        if (m_targetRects.Count > 1)
                        {
                            UpdateVisuals(m_targetRects[0], m_targetSequence[0]);
                            UpdateVisuals(m_targetRects[1], m_targetSequence[1]);
                        }
                    }
                }
                else if (m_targetRects.Count > expectedIndex)
                {
                    // A miss is only counted when the expected block exists. A wrong limb costs
                    // one point, and the floor is zero.
                    RegisterIncorrectHit();
                }
            }
            else
            {
                // Standard HandsOnly / HandsAndKick / AllFourLimbs mode sequence matching
                if (m_targetSequence[0] == hit)
                {
                    m_score++;

                    RectTransform hitRect = m_targetRects[0];
                    StartCoroutine(FallHitBlockRoutine(hitRect));

                    // The hit rect is reused rather than destroyed. FallHitBlockRoutine animates a
                    // clone, so the original can be moved to the back straight away.
                    RectTransform reusedRect = m_targetRects[0];
                    m_targetSequence.RemoveAt(0);
                    m_targetRects.RemoveAt(0);

                    GenerateTarget(1);
                    Limb newLimb = m_targetSequence[m_targetSequence.Count - 1];

                    // Worked example: 14 * 130 = 1820, so the reused block lands at x = 1415, one
                    // slot past the last visible slot (13 * 130 - 405 = 1285), and glides in from
                    // there.
                    reusedRect.anchoredPosition = m_anchorPos + new Vector2(visibleTargets * GetSpacing(), 0);
                    m_targetRects.Add(reusedRect);

                    UpdateVisuals(reusedRect, newLimb);
                }
                else if (m_targetRects.Count > 0)
                {
                    RegisterIncorrectHit();
                }
            }
        }
    }

    /// <summary>
    /// Paints one block from its limb and from the game state. Paradiddle styling depends on the
    /// rect's list index, so it must be called after the lists are updated.
    /// </summary>
    void UpdateVisuals(RectTransform rect, Limb type)
    {
        Image image = rect.GetComponent<Image>();
        TextMeshProUGUI label = rect.GetComponentInChildren<TextMeshProUGUI>();
        // GetChild(1) depends on the child order made in CreateProceduralUI: "Label" is child 0
        // and "SyllableHeader" is child 1. GetComponentInChildren above returns the label because
        // the block root has no text component.
        TextMeshProUGUI sideHeader = rect.transform.GetChild(1).GetComponent<TextMeshProUGUI>();
        Sprite blockSprite = null;
        Color blockColor = Color.white;

        if (currentMode == GameMode.Paradiddle)
        {
            sideHeader.gameObject.SetActive(true);

            // Layout depends on the rect's current place in m_targetRects. A rect that is no
            // longer in the list keeps its sprite and label but gets no pair styling.
            int index = m_targetRects.IndexOf(rect);
            if (index != -1)
            {
                // The already-hit first note of the current pair stays invisible.
                if (index == 0 && m_leftHalfHitCleared && !m_gameEnded)
                {
                    image.color = Color.clear;
                    label.color = Color.clear;
                    sideHeader.color = Color.clear;
                    return;
                }

                // Determine if this specific note is the Paradiddle or the Diddle
                int otherIndex = (index % 2 == 0) ? index + 1 : index - 1;
                // The last odd index has no partner until the board is full. In that case the
                // block keeps a null sprite and a white colour.
                if (otherIndex < m_targetSequence.Count)
                {
                    Limb myType = m_targetSequence[Mathf.Min(index, otherIndex)];
                    Limb otherType = m_targetSequence[Mathf.Max(index, otherIndex)];
                    bool isParadiddle = (myType != otherType);

                    blockSprite = isParadiddle ? paraSprite : diddleSprite;
                    blockColor = isParadiddle ? new Color(0.7f, 0.2f, 0.7f) : new Color(0.2f, 0.7f, 0.4f);

                    // PA/RA for Paradiddle, DID/DLE for Diddle
                    sideHeader.text = (index % 2 == 0) ? (isParadiddle ? "PA" : "DID") : (isParadiddle ? "RA" : "DLE");
                }

                // The header of the note to play next is emphasised; the others are dimmed.
                int firstCardIndex = m_leftHalfHitCleared ? 1 : 0;
                bool isFrontmostCard = (index == firstCardIndex);

                if (isFrontmostCard && !m_gameEnded)
                {
                    sideHeader.fontSize = 32f;
                    sideHeader.color = Color.white;
                    sideHeader.fontStyle = FontStyles.Bold;
                    sideHeader.rectTransform.anchoredPosition = new Vector2(0f, 8f);
                }
                else
                {
                    sideHeader.fontSize = 22f;
                    sideHeader.color = new Color(1f, 1f, 1f, 0.5f);
                    sideHeader.fontStyle = FontStyles.Normal;
                    sideHeader.rectTransform.anchoredPosition = new Vector2(0f, 3f);
                }
            }

            // Paradiddle mode only ever generates hands, so every note is labelled L or R.
            label.text = (type == Limb.LEFT_HAND) ? "L" : "R";
        }
        else
        {
            sideHeader.gameObject.SetActive(false);

            switch (type)
            {
                case Limb.LEFT_HAND: blockSprite = leftHandSprite; blockColor = Color.red; label.text = "L"; break;
                case Limb.RIGHT_HAND: blockSprite = rightHandSprite; blockColor = Color.blue; label.text = "R"; break;
                case Limb.LEFT_FOOT: blockSprite = leftFootSprite; blockColor = Color.yellow; label.text = "LF"; break;
                case Limb.RIGHT_FOOT: blockSprite = rightFootSprite; blockColor = Color.green; label.text = "RF"; break;
            }

            if (currentMode == GameMode.HandsAndKick)
            {
                // With handedness mapping, the single kick can come out as LEFT_FOOT. Both feet
                // are drawn as the same green "K" kick block.
                if (type == Limb.LEFT_FOOT || type == Limb.RIGHT_FOOT)
                {
                    blockSprite = rightFootSprite; blockColor = Color.green; label.text = "K";
                }
            }
        }

        image.sprite = blockSprite;
        // Keep sprite art unchanged: Image.color tints pixels on top of the sprite.
        image.color = (blockSprite != null) ? Color.white : blockColor;
        label.color = Color.white;

        // Before "GO!" every block is drawn as a dimmed gate with hidden text. Update repaints the
        // sequence when play starts.
        if (!m_canPlay && !m_gameEnded)
        {
            image.sprite = dimSprite;
            image.color = (dimSprite != null) ? Color.white : new Color(0.44f, 0.49f, 0.56f, 1f);
            label.color = Color.clear;
            sideHeader.color = Color.clear;
        }
    }

    // -------------------------------------------------------------------------
    // UI & GAME CONTROLLER
    // -------------------------------------------------------------------------
    void CreateProceduralUI()
    {
        bool isPara = (currentMode == GameMode.Paradiddle);

        GameObject container = new GameObject("TaikoContainer", typeof(RectTransform));
        container.transform.SetParent(hudPanel, false);
        // The container is the HUD's first child, so the blocks draw behind every other HUD
        // element.
        container.transform.SetAsFirstSibling();

        // Create the visible block holders; Paradiddle notes use a narrower block.
        for (int i = 0; i < visibleTargets; i++)
        {
            GameObject targetObj = new GameObject("Target");
            targetObj.transform.SetParent(container.transform, false);

            RectTransform rect = targetObj.AddComponent<Image>().rectTransform;
            // Paradiddle blocks are narrower (80 wide) so two notes fit inside one pair slot of
            // 189 with 82 between them.
            rect.sizeDelta = isPara ? new Vector2(80, 100) : new Vector2(110, 110);

            GameObject noteLabel = new GameObject("Label");
            noteLabel.transform.SetParent(targetObj.transform, false);
            TextMeshProUGUI labelTmp = noteLabel.AddComponent<TextMeshProUGUI>();
            labelTmp.alignment = TextAlignmentOptions.Center;
            labelTmp.fontSize = isPara ? 36 : 40;
            labelTmp.fontStyle = FontStyles.Bold;
            labelTmp.rectTransform.anchorMin = Vector2.zero;
            labelTmp.rectTransform.anchorMax = Vector2.one;

            GameObject header = new GameObject("SyllableHeader");
            header.transform.SetParent(targetObj.transform, false);
            TextMeshProUGUI headerText = header.AddComponent<TextMeshProUGUI>();
            headerText.alignment = TextAlignmentOptions.Center;
            headerText.fontSize = 22;
            headerText.fontStyle = FontStyles.Bold;
            headerText.color = Color.white;

            RectTransform headerRect = headerText.rectTransform;
            headerRect.anchorMin = new Vector2(0f, 1f);
            headerRect.anchorMax = new Vector2(1f, 1f);
            headerRect.pivot = new Vector2(0.5f, 0f);
            headerRect.anchoredPosition = new Vector2(0f, 8f);

            m_targetRects.Add(rect);
        }
    }

    /// <summary>
    /// Rebuilds the whole run state and a fresh sequence. It is called at start, after loading, and
    /// on every restart.
    /// </summary>
    void PrepareBoard()
    {
        m_lefty = Elronia2.GetInstance().GetLefty();

        // Clear any temporary strike indicator before the replacement sequence is built.
        StopIncorrectHitFeedback();
        // The mode-specific frames and overlays are switched on before the replacement sequence is
        // shown.
        UpdateBlockFrames();

        m_score = 0;
        m_timer = gameDuration;
        // Resets every per-run flag. Generation state must be cleared before GenerateTarget, or a
        // new board would carry on the previous run's pattern or repeat run.
        m_gameActive = false;
        m_gameEnded = false;
        m_isLocked = false;
        m_highScoreBeaten = false;
        m_canPlay = false;
        m_countdownPhase = -2;
        m_generatingSecondNoteOfPair = false; 
        m_pendingPredefinedNotes.Clear();
        m_leftHalfHitCleared = false;
        // Seeding the last pair's second note as the (handedness-mapped) left hand makes the first
        // generated pair open on the mapped right hand.
        m_lastCompletedPairLimb2 = MapLimbForHandedness(Limb.LEFT_HAND);

        m_targetSequence.Clear();
        m_generatedRunLength = 0;    // Reset generator tracking

        // Exactly visibleTargets notes are generated, one per block created in CreateProceduralUI.
        GenerateTarget(visibleTargets);

        for (int i = 0; i < visibleTargets && i < m_targetRects.Count; i++)
        {
            UpdateVisuals(m_targetRects[i], m_targetSequence[i]);
        }

        if (countdownText != null)
        {
            countdownText.text = "";
            Color c = countdownText.color;
            c.a = 1f;
            countdownText.color = c;
        }

        // Load the stored high score for this mode so we only register a new one if beaten.
        m_startHighScore = Elronia2.GetInstance().GetMinigameScore(GetMinigameId());

        UpdateUI();
    }

    public void RestartGame()
    {
        // This is also a public UI entry point, so it repeats the restart and leaderboard guards
        // that the stick polling already applies.
        if (!m_canRestart || IsLeaderboardShowing()) return;

        m_canRestart = false;
        m_canStickRestart = false;
        m_inMenuState = false;     // Transition out of menu into actual session

        // A still-pending start sequence is stopped so two metronome starts cannot overlap.
        if (m_startDelayRoutine != null) StopCoroutine(m_startDelayRoutine);

        m_gameActive = false;
        m_canPlay = false;
        m_countdownPhase = -2;
        PrepareBoard();

        // Fade the intro panel out.
        TriggerIntroFadeOut(0.3f);

        // Slide the Game Over panel off-screen to the left.
        if (gameOverPanel != null && gameOverPanel.activeSelf)
        {
            TriggerSlide(m_gameOverPanelRect, m_gameOverPanelPosOnScreen + new Vector2(panelOffscreenOffset, 0), true, ref m_gameOverSlideRoutine);
        }

        // Fade the HUD back in so the player can see it during the countdown.
        TriggerHUDFade(1f);
        // Leftover miss feedback from the end of the previous run is cleared before the countdown.
        HideIncorrectHitFeedback();

        m_startDelayRoutine = StartCoroutine(StartSequenceRoutine());
    }

    float GetSpacing()
    {
        // Used only by the non-paradiddle layout; paradiddle positions use the pair spacings
        // instead.
        return (currentMode == GameMode.Paradiddle) ? 115f : 130f;
    }

    void UpdateBlockFrames()
    {
        // Keep the HUD's inspector-assigned rectangle hierarchy intact, but show
        // only the block holder that matches the active game mode.
        if (normalBlockFrame != null)
        {
            normalBlockFrame.gameObject.SetActive(currentMode != GameMode.Paradiddle);
        }

        if (paradiddleBlockFrame != null)
        {
            paradiddleBlockFrame.gameObject.SetActive(currentMode == GameMode.Paradiddle);
        }

        if (normalIncorrectHitOverlay != null)
        {
            normalIncorrectHitOverlay.gameObject.SetActive(currentMode != GameMode.Paradiddle);
        }

        if (paradiddleIncorrectHitOverlay != null)
        {
            paradiddleIncorrectHitOverlay.gameObject.SetActive(currentMode == GameMode.Paradiddle);
        }
    }

    bool m_leftHalfHitCleared = false; // Tracks Paradiddle progress: false = first note of the pair is next, true = second note

    /// <summary>
    /// Freezes the board, stores any new high score and slides the populated game-over panel in.
    /// </summary>
    void EndGame()
    {
        m_gameEnded = true; 
        m_gameActive = false;
        m_canPlay = false;
        m_inMenuState = true; // Transition back to menu state

        m_canRestart = true;
        // Stick restarts stay blocked until GameOverSequenceRoutine runs, so late strikes from
        // play cannot restart straight away. Button restarts are allowed at once.
        m_canStickRestart = false;
        // The lock makes HandleInput and CheckHit return early, so strikes after time-up cannot
        // change the final score.
        m_isLocked = true;

        // Touch up the final items to ensure everything is dim and locked
        if (currentMode == GameMode.Paradiddle && m_targetRects.Count > 1)
        {
            UpdateVisuals(m_targetRects[0], m_targetSequence[0]);
            UpdateVisuals(m_targetRects[1], m_targetSequence[1]);
        }

        // Fade the HUD out.
        TriggerHUDFade(0f);

        // Register a new high score before the panel is shown so every field is set.
        if (m_score > (long)m_startHighScore)
        {
            Elronia2.GetInstance().RegisterMinigameScore(GetMinigameId(), (uint) m_score, false, false);
            m_highScoreBeaten = true;
        }

        Elronia2.GetInstance().PlaySfx(m_highScoreBeaten ? "game_over_nhs.wav" : "game_over.wav", 0.15f);

        // Populate score fields while the panel is still offscreen and hidden.
        SetEndGameScoreText(m_score);
        if (gameOverNormalTitle != null) gameOverNormalTitle.SetActive(!m_highScoreBeaten);
        if (gameOverNewHighScoreTitle != null) gameOverNewHighScoreTitle.SetActive(m_highScoreBeaten);

        // Position the panel offscreen, enable it (text is already set), then slide in.
        // The player sees a fully-populated panel sliding in from the left.
        if (gameOverPanel != null)
        {
            gameOverPanel.SetActive(true);
            m_gameOverPanelRect.anchoredPosition = m_gameOverPanelPosOnScreen + new Vector2(panelOffscreenOffset, 0);
            TriggerSlide(m_gameOverPanelRect, m_gameOverPanelPosOnScreen, false, ref m_gameOverSlideRoutine);
        }

        // Unblock restart gesture after the slide-in has settled.
        StartCoroutine(GameOverSequenceRoutine());
    }

    void UpdateUI()
    {
        // The score is padded to three digits (e.g. 7 shows as 007). The timer shows one decimal
        // place.
        if (scoreText != null) scoreText.text = m_score.ToString("000");
        if (timerText != null) timerText.text = Mathf.Max(0, m_timer).ToString("00.0");
        // The ring goes from 0 at the start to 1 when time runs out. Example: 15 s left of 60
        // gives a fill of 0.75.
        if (timerProgressRing != null) timerProgressRing.fillAmount = 1f - Mathf.Clamp01(m_timer / gameDuration);
    }

    IEnumerator StartSequenceRoutine()
    {
        Elronia2.GetInstance().StartMetronomeNoSave(80f, human_click: false, minigame_countdown: true);
        // Waiting for song time below 0.1 s means a time left over from an earlier run cannot let
        // several phases fire on their first frames.
        yield return new WaitUntil(() => Elronia2.GetInstance().GetSongTimeClient() < 0.1f); 
        
        m_countdownPhase = 0;
        // Restart is re-enabled only here, so a second strike during the metronome start-up cannot
        // restart the board again.
        m_canRestart = true;
        m_canStickRestart = true;
    }

    void ShowIntroScreen(bool instant = false)
    {
        // Skip distance checking while the reader is active so that hits at varying
        // table distances are all counted. Cleaned up in OnDestroy.
        Elronia2.GetInstance().SetCheckHandDistance(false);

        m_gameActive = false;
        m_gameEnded = false;
        m_canPlay = false;
        m_inMenuState = true; // Shared board, countdown hit checks and HUD remain hidden
        
        // Slide the Intro panel in (skipped on startup: instant = true).
        if (introPanel != null)
        {
            introPanel.SetActive(true);
            if (instant)
            {
                m_introPanelRect.anchoredPosition = m_introPanelPosOnScreen;
            }
            else
            {
                TriggerSlide(m_introPanelRect, m_introPanelPosOnScreen, false, ref m_introSlideRoutine);
            }
        }

        // The high score is already loaded in PrepareBoard(); display the cached value
        // rather than calling GetMinigameScore() again.
        if (introHighScoreText) introHighScoreText.text = m_startHighScore.ToString();

        // HUD starts hidden until the player begins a session (instant skips the fade coroutine).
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
        // Show the best of (this session, start high score). m_highScoreBeaten
        // is only true if this session's score strictly exceeds the start value,
        // so the best score can never go down regardless of performance.
        uint displayedHighScore = m_highScoreBeaten ? (uint) score : m_startHighScore;
        if (gameOverScoreText != null) gameOverScoreText.text = score.ToString();
        if (gameOverHighScoreText != null) gameOverHighScoreText.text = displayedHighScore.ToString();
    }

    IEnumerator GameOverSequenceRoutine()
    {
        yield return new WaitForSeconds(1.5f);
        m_canStickRestart = true;
    }

    // Starts a panel slide, cancelling any already-running slide on that panel first.
    void TriggerSlide(RectTransform panel, Vector2 targetPos, bool disableOnComplete, ref Coroutine tracker)
    {
        if (tracker != null) StopCoroutine(tracker);
        // The previous slide is stopped even when the panel is inactive. In that case no new slide
        // starts and the panel stays where it is.
        if (panel != null && panel.gameObject.activeInHierarchy)
        {
            tracker = StartCoroutine(SlidePanelRoutine(panel, targetPos, disableOnComplete));
        }
    }

    // Slides a RectTransform panel to targetPos over panelSlideDuration using SmoothStep.
    // If disableOnComplete is true the GameObject is deactivated after the slide finishes
    // (used when closing panels so they don't linger on screen).
    IEnumerator SlidePanelRoutine(RectTransform panel, Vector2 targetPos, bool disableOnComplete)
    {
        
        Vector2 startPos = panel.anchoredPosition;
        float elapsed = 0f;
        while (elapsed < panelSlideDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, elapsed / panelSlideDuration);
            panel.anchoredPosition = Vector2.Lerp(startPos, targetPos, t);
            yield return null;
        }
        panel.anchoredPosition = targetPos;
        // Deactivation only happens after the panel has reached its target, so a slide that is cut
        // short leaves the panel active.
        if (disableOnComplete) panel.gameObject.SetActive(false);
    }

    void TriggerPop(string text, float scale)
    {
        countdownText.text = text;
        
        // Stop the previous animation so it doesn't get stuck in the middle of a reset
        if (m_popCoroutine != null) 
        {
            StopCoroutine(m_popCoroutine);
        }

        // Start the new pop animation
        m_popCoroutine = StartCoroutine(AnimateTextPop(countdownText, scale, 0.15f));
    }

    IEnumerator AnimateTextPop(TextMeshProUGUI textElement, float startScale, float duration)
    {
        float elapsed = 0f;
        Color col = textElement.color;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / duration;
            
            // Ease-Out Cubic curve (shrinks fast, then slows down at the end)
            float easeOut = 1f - Mathf.Pow(1f - t, 3f);

            // Interpolate between the start scale (e.g. 2.5) and normal scale (1.0)
            textElement.rectTransform.localScale = Vector3.Lerp(new Vector3(startScale, startScale, startScale), Vector3.one, easeOut);
            
            // Also fade it in as it shrinks
            col.a = Mathf.Lerp(0f, 1f, easeOut);
            textElement.color = col;
            
            yield return null;
        }

        // Lock it into its final resting state
        textElement.rectTransform.localScale = Vector3.one;
        col.a = 1f;
        textElement.color = col;
    }

    IEnumerator HideGoRoutine()
    {
        yield return new WaitForSeconds(0.5f); 
        Color col = countdownText.color;
        while (col.a > 0)
        {
            // A fade rate of 3 per second clears "GO!" in about a third of a second after a 0.5 s
            // hold. Alpha is then restored so the next countdown text is visible.
            col.a -= Time.deltaTime * 3f;
            countdownText.color = col;
            yield return null;
        }
        countdownText.text = "";
        col.a = 1f;
        countdownText.color = col;
    }

    // -------------------------------------------------------------------------
    // HUD FADE
    // -------------------------------------------------------------------------
    // The CanvasGroup on hudPanel is cached in Awake so we never pay a
    // GetComponent cost inside coroutines.
    private CanvasGroup m_hudCanvasGroup;
    private Coroutine m_hudFadeRoutine;

    // Sets the HUD CanvasGroup alpha directly (used for instant startup transitions).
    void SetHUDAlpha(float alpha)
    {
        if (m_hudCanvasGroup != null) m_hudCanvasGroup.alpha = alpha;
    }

    void TriggerHUDFade(float targetAlpha)
    {
        if (m_hudFadeRoutine != null) { StopCoroutine(m_hudFadeRoutine); }
        if (gameObject.activeInHierarchy)
            m_hudFadeRoutine = StartCoroutine(FadeHUDRoutine(targetAlpha, panelSlideDuration));
    }

    IEnumerator FadeHUDRoutine(float targetAlpha, float duration)
    {
        if (m_hudCanvasGroup == null) yield break;

        float startAlpha = m_hudCanvasGroup.alpha;
        float elapsed    = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, elapsed / duration);
            SetHUDAlpha(Mathf.Lerp(startAlpha, targetAlpha, t));
            yield return null;
        }
        SetHUDAlpha(targetAlpha);
    }

    // -------------------------------------------------------------------------
    // INTRO FADE-OUT
    // -------------------------------------------------------------------------
    // Fades the intro panel out and disables it once the fade completes.
    // This is called when a session starts, as the in-game HUD fades in.
    void TriggerIntroFadeOut(float duration = 0.3f)
    {
        // Nothing happens if the intro is already hidden, so repeated restarts do not start fades
        // on an inactive panel.
        if (introPanel == null || !introPanel.activeSelf) return;

        if (m_introFadeRoutine != null) { StopCoroutine(m_introFadeRoutine); }
        CanvasGroup cg = introPanel.GetComponent<CanvasGroup>();
        if (cg == null) { cg = introPanel.AddComponent<CanvasGroup>(); }
        // The callback both hides the panel and restores full alpha, so the next ShowIntroScreen
        // does not show a transparent panel.
        m_introFadeRoutine = StartCoroutine(FadePanelRoutine(cg, 1f, 0f, duration, () =>
        {
            introPanel.SetActive(false);
            // Reset alpha so the panel is at full opacity the next time it opens.
            cg.alpha = 1f;
        }));
    }

    // Generic panel fade routine — works on any CanvasGroup.
    // Calls onComplete on finish.
    IEnumerator FadePanelRoutine(CanvasGroup cg, float startAlpha, float targetAlpha, float duration, Action onComplete = null)
    {
        float elapsed = 0f;
        cg.alpha = startAlpha;
        while (elapsed < duration)
        {
            elapsed  += Time.deltaTime;
            cg.alpha  = Mathf.Lerp(startAlpha, targetAlpha, elapsed / duration);
            yield return null;
        }
        cg.alpha = targetAlpha;
        onComplete?.Invoke();
    }

    // Restores the previously used drum kit and returns to the menu scene.
    public void GoBackToMenu()
    {
        // The minigame kit is cleared before the remembered kit is loaded. With no remembered kit,
        // none is loaded.
        Elronia2.GetInstance().SetDrumkit(null);

        if (!String.IsNullOrEmpty(m_last_used_kit))
        {
            Elronia2.GetInstance().LoadDrumkit(m_last_used_kit);
        }

        GetComponent<SceneFader>().FadeToScene();
    }

    public async void LeaderboardPressed(GameObject go)
    {
        var leaderboard_popup = go.GetComponent<PopupOpener>().Open();
        // The popup is stored so IsLeaderboardShowing can block stick restarts while it stays
        // active.
        m_leaderboardPopup = leaderboard_popup;

        await leaderboard_popup.GetComponent<LeaderboardPanel>().ShowLeaderboard(GetMinigameId());
    }

    private void RegisterIncorrectHit()
    {
        // The score floor is zero, so misses on 0 points cost nothing.
        m_score = Mathf.Max(0, m_score - 1);
        UpdateUI();
        TriggerIncorrectHitFeedback();
    }

    private void TriggerIncorrectHitFeedback()
    {

        if (m_incorrectHitRoutine != null)
        {
            StopCoroutine(m_incorrectHitRoutine);
        }

        // A new miss restarts the flash from zero instead of stacking onto the one already
        // running.
        HideIncorrectHitFeedback();
        m_incorrectHitRoutine = StartCoroutine(ShowIncorrectHitFeedback());
    }

    private IEnumerator ShowIncorrectHitFeedback()
    {
        // One loop drives both effects, so it runs for the longer of the two durations. Each curve
        // returns 0 once past its own duration.
        float duration = Mathf.Max(hitFeedbackDuration, incorrectHitVignetteDuration);
        float elapsed = 0f;

        while (elapsed < duration)
        {
            float targetAlpha = FlashAlpha(elapsed, hitFeedbackDuration, hitFeedbackMaxAlpha);

            // Drive only the block holder's separate red overlay. Do not change
            // the block colour or the existing whole-HUD strike indicator.
            SetImageAlpha(normalIncorrectHitOverlay, currentMode == GameMode.Paradiddle ? 0f : targetAlpha);
            SetImageAlpha(paradiddleIncorrectHitOverlay, currentMode == GameMode.Paradiddle ? targetAlpha : 0f);

            SetImageAlpha(m_death_flash, FlashAlpha(elapsed, incorrectHitVignetteDuration, incorrectHitVignetteMaxAlpha));

            elapsed += Time.deltaTime;
            yield return null;
        }

        HideIncorrectHitFeedback();
        m_incorrectHitRoutine = null;
    }

    /// <summary>
    /// The flash rises over the first quarter of its duration, then falls linearly. Worked example
    /// with duration 0.2 s: it peaks at 0.05 s, and at 0.125 s it is 1 - 0.075 / 0.15 = 50 % of
    /// maxAlpha. From 0.2 s on it is 0.
    /// </summary>
    private static float FlashAlpha(float elapsed, float duration, float maxAlpha)
    {
        // The 0.001 floor keeps a zero duration from causing a division by zero.
        float attackTime = Mathf.Max(0.001f, duration * 0.25f);

        if (elapsed >= duration)
        {
            return 0f;
        }

        if (elapsed < attackTime)
        {
            return maxAlpha * Mathf.Clamp01(elapsed / attackTime);
        }

        return maxAlpha * (1f - Mathf.Clamp01((elapsed - attackTime) / Mathf.Max(0.001f, duration - attackTime)));
    }

    private static void SetImageAlpha(Image image, float alpha)
    {
        if (image == null) return;

        Color c = image.color;
        c.a = alpha;
        image.color = c;
    }

    private void HideIncorrectHitFeedback()
    {
        SetImageAlpha(normalIncorrectHitOverlay, 0f);
        SetImageAlpha(paradiddleIncorrectHitOverlay, 0f);
        SetImageAlpha(m_death_flash, 0f);
    }

    private void StopIncorrectHitFeedback()
    {
        if (m_incorrectHitRoutine != null)
        {
            StopCoroutine(m_incorrectHitRoutine);
            m_incorrectHitRoutine = null;
        }

        HideIncorrectHitFeedback();
    }

    IEnumerator FallHitBlockRoutine(RectTransform referenceRect)
    {
        // Clone the exact visible block, label and ParaDiddle header, so the animation
        // uses the same local sizes and offsets without changing the logical target order.
        GameObject fallClone = Instantiate(referenceRect.gameObject, referenceRect.parent);
        fallClone.name = "FallingHitBlock";
        // The first sibling draws behind the live blocks that slide past.
        fallClone.transform.SetAsFirstSibling();

        RectTransform cloneRt = fallClone.GetComponent<RectTransform>();
        cloneRt.anchoredPosition = referenceRect.anchoredPosition;
        cloneRt.localScale = referenceRect.localScale;
        cloneRt.localRotation = referenceRect.localRotation;

        // The clone and its texts ignore raycasts, so a falling block never captures UI pointer
        // input.
        Graphic[] cloneGraphics = fallClone.GetComponentsInChildren<Graphic>(true);
        foreach (Graphic graphic in cloneGraphics)
        {
            graphic.raycastTarget = false;
        }

        CanvasGroup canvasGroup = fallClone.GetComponent<CanvasGroup>();
        if (canvasGroup == null) canvasGroup = fallClone.AddComponent<CanvasGroup>();
        canvasGroup.alpha = 1f;
        canvasGroup.interactable = false;
        canvasGroup.blocksRaycasts = false;

        Vector2 velocity = new Vector2(
            UnityEngine.Random.Range(-fallHorizontalSpeed, fallHorizontalSpeed),
            -fallInitialSpeed);
        float angularVelocity = UnityEngine.Random.Range(-fallRotationSpeed, fallRotationSpeed);

        Color[] initialColors = new Color[cloneGraphics.Length];
        for (int i = 0; i < cloneGraphics.Length; i++)
        {
            initialColors[i] = cloneGraphics[i].color;
        }

        Vector3 initialScale = cloneRt.localScale;
        float elapsed = 0f;
        float duration = Mathf.Max(0.01f, fallDuration);
        // Worked example with the defaults: 0.55 * 0.65 = 0.3575 s of plain fall, then a fade to
        // zero alpha over the last 0.19 s.
        float fadeStartTime = duration * Mathf.Clamp01(fallFadeStart);

        while (elapsed < duration)
        {
            float deltaTime = Time.deltaTime;
            elapsed += deltaTime;

            // Semi-implicit Euler: velocity is updated before position. With 2400 gravity and an
            // initial speed of 80, after 0.3 s the block is falling at about 800 units/s.
            velocity.y -= fallGravity * deltaTime;
            cloneRt.anchoredPosition += velocity * deltaTime;
            cloneRt.Rotate(0f, 0f, angularVelocity * deltaTime);

            // First part of the exit reads as an immediate striking punch; the rest is a fall.
            float punchProgress = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, punchShrinkDuration));
            // The punch ends after punchShrinkDuration, which is shorter than the fall. After that
            // the scale and brightness stay at their end values.
            float shrinkProgress = 1f - Mathf.Pow(1f - punchProgress, 3f);
            cloneRt.localScale = initialScale * Mathf.Lerp(1f, fallEndScale, shrinkProgress);

            float brightness = Mathf.Lerp(1f, fallEndBrightness, shrinkProgress);
            for (int i = 0; i < cloneGraphics.Length; i++)
            {
                Color initial = initialColors[i];
                cloneGraphics[i].color = new Color(
                    initial.r * brightness,
                    initial.g * brightness,
                    initial.b * brightness,
                    initial.a);
            }

            if (elapsed >= fadeStartTime)
            {
                float fadeDuration = Mathf.Max(0.01f, duration - fadeStartTime);
                float fadeProgress = Mathf.Clamp01((elapsed - fadeStartTime) / fadeDuration);
                canvasGroup.alpha = 1f - fadeProgress;
            }

            yield return null;
        }

        // The clone is destroyed when the loop ends. If the reader is destroyed mid-fall, the
        // coroutine stops and the clone goes with the hierarchy.
        Destroy(fallClone);
    }
}
