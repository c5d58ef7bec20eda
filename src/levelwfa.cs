/*
 * Runs a timed Unity drumming minigame: hits from Elronia2's hit queue, or the Z/X/C/V keys, are
 * matched against a repeating sticking pattern, and each correct stroke scores a point and drops a
 * block onto the left or right tower. Update waits for the kit and voices to load and then shows
 * the intro. A firm hand hit calls RestartGame, which clears the tower, runs PrepareBoard and
 * starts StartSequenceRoutine, whose metronome time drives the countdown. Update then runs the
 * timer down to EndGame, which saves a beaten score. Blocks, milestones, the high-score line and
 * effects all share one tower container that PrepareBoard empties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class LevelWfa : MonoBehaviour
{
    /// <summary>
    /// Each mode picks its intro text in Awake, its stroke list in SetupPattern and its score key
    /// through GetMinigameId. Singles_10 also shortens gameDuration to 10 seconds.
    /// </summary>
    public enum GameMode { Singles_10, Singles, Doubles, Feet, Paradiddle }
    /// <summary>
    /// Static, so it must be set before this scene's Awake runs, which copies it into currentMode.
    /// </summary>
    public static GameMode s_launch_mode = GameMode.Singles;

    [Header("Gameplay")]
    public GameMode currentMode;

    [Header("Game Metrics")]
    public float gameDuration = 60.0f;
    /// <summary>
    /// Blocks stack every blockSize.y units (0.5 by default), and milestone labels, the high-score
    /// line and the camera maths all measure height with this same step. The x value sets the tower
    /// border positions.
    /// </summary>
    public Vector2 blockSize = new Vector2(2f, 0.5f);     
    /// <summary>
    /// Drawn size of each block. At 0.65 high with a 0.5 stack step, neighbours overlap by 0.15,
    /// which SpawnBlock settles by giving higher blocks a higher sorting order.
    /// </summary>
    public Vector2 blockVisualSize = new Vector2(2f, 0.65f); 
    /// <summary>
    /// The two columns sit at plus and minus half this value on x, so 2.5 puts them at -1.25 and
    /// 1.25.
    /// </summary>
    public float columnSpacing = 2.5f;                   
    public float towerBorderMargin = 0.4f;              
    public float towerBorderWidth = 0.05f;              
    public Color towerBorderColor = new Color(1f, 1f, 1f, 0.15f);
    public bool enableKeyboardControls = true;        

    [Header("Sprite Assets")]
    public Sprite platformSprite;
    public Sprite refBlockSprite;

    [Header("Limb Colors")]
    public Color rightHandColor = Color.red;
    public Color leftHandColor = Color.blue;
    public Color rightFootColor = Color.green;
    public Color leftFootColor = Color.yellow;

    [Header("Camera Logic")]
    public float minOrthoSize = 5.0f;
    public float cameraSmoothSpeed = 4.0f;
    public float cameraPadding = 2.0f;           
    /// <summary>
    /// Extra half-height added per unit of stack above the top bound in UpdateCameraTarget. With
    /// 0.08, three units of overshoot widen the view by 0.24.
    /// </summary>
    public float gameplayZoomOutRate = 0.08f;    

    [Header("UI Transitions")]
    public float panelSlideDuration = 0.5f;       
    /// <summary>
    /// Added to the x of a panel's on-screen anchored position to park it to the left, both when
    /// hiding the game-over panel and before sliding it in.
    /// </summary>
    public float panelOffscreenOffset = -2500f;   
    
    [Header("Milestone Settings")]
    public int milestoneInterval = 25;
    public int maxMilestoneScore = 1500;
    public float milestoneFontSize = 1.8f;
    /// <summary>
    /// Pixel gap between the right tower border and the milestone labels. It is applied in screen
    /// space, so it stays the same at any zoom.
    /// </summary>
    public float screenPixelGutter = 6f;

    [Header("Animation Settings")]
    public float animDuration = 0.06f;
    public float fallDistance = 2f;
    public float flashDuration = 0.1f;

    [Header("UI References")]
    public CanvasScaler m_canvas_scaler;
    public TextMeshProUGUI timerText;
    public TextMeshProUGUI counterText;
    public TextMeshProUGUI patternText;
    public TextMeshProUGUI countdownText;
    public Sprite blockSprite;
    public Image m_death_flash;
    public CanvasGroup m_hudCanvasGroup;
    public GameObject introPanel;
    public GameObject gameOverPanel;
    public GameObject gameOverNormalTitle;
    public GameObject gameOverNewHighScoreTitle;
    public Button playAgainButton;
    public TextMeshProUGUI introSubtitleText;
    public TextMeshProUGUI introInstructionsText;
    public TextMeshProUGUI introHighScoreText;
    public TextMeshProUGUI gameOverScoreText;
    public TextMeshProUGUI gameOverHighScoreText;
    public Image timerProgressRing;

    /// <summary>
    /// Built by SetupPattern. m_patternIndex points at the stroke expected next and wraps modulo
    /// the list's count.
    /// </summary>
    private List<Elronia2.Limb> m_pattern = new List<Elronia2.Limb>();
    private int m_patternIndex = 0;

    private int m_score = 0;
    /// <summary>
    /// Blocks in each column. The larger count sets the tower height used by UpdateCameraTarget.
    /// </summary>
    private int m_leftStackCount = 0, m_rightStackCount = 0;
    private float m_timer;
    private bool m_gameActive = false;
    private bool m_gameEnded = false;
    /// <summary>
    /// Set by LeaderboardPressed. While this popup is active in the hierarchy, both stick and
    /// button restarts are ignored.
    /// </summary>
    private GameObject m_leaderboardPopup;
    
    /// <summary>
    /// Best score read in PrepareBoard before the round. Comparisons during and after play use this
    /// value, not one updated mid-round.
    /// </summary>
    private uint m_startHighScore = 0;
    private bool m_highScoreBeaten = false;

    private bool m_inMenuState = true;
    /// <summary>
    /// A stick hit restarts only when both flags are true. RestartGame clears them until
    /// StartSequenceRoutine finishes. EndGame clears only the stick flag for 1.5 seconds, so hits
    /// landing as time runs out do not start a new round at once, while the button path stays open.
    /// </summary>
    private bool m_canRestart = true;
    private bool m_canStickRestart = true;
    /// <summary>
    /// Above 1 on screens narrower than 16:9. Camera sizes are multiplied by it and
    /// GetContentHalfHeight divides it back out, so the 16:9 layout stays fully visible.
    /// </summary>
    private float m_aspectRatioSizeMultiplier = 1.0f;

    private bool IsLeaderboardShowing()
    {
        return m_leaderboardPopup != null && m_leaderboardPopup.activeInHierarchy;
    }

    private const float TARGET_ASPECT = 16.0f / 9.0f;
    
    /// <summary>
    /// Goal that Update eases the camera toward each frame. Only UpdateCameraTarget writes these
    /// two fields.
    /// </summary>
    private Vector3 m_cameraTargetPos;
    private float m_cameraTargetOrthoSize;
    
    /// <summary>
    /// Parent of everything PrepareBoard destroys on reset. The ground and borders are parented to
    /// this object instead, so they survive every reset.
    /// </summary>
    private Transform m_towerContainer;
    private List<Transform> m_rightMilestones = new List<Transform>();

    private RectTransform m_introPanelRect;
    private RectTransform m_gameOverPanelRect;
    private Vector2 m_introPanelPosOnScreen;
    private Vector2 m_gameOverPanelPosOnScreen;

    private Coroutine m_introSlideRoutine;
    private Coroutine m_gameOverSlideRoutine;
    private Coroutine m_hudFadeRoutine;

    private TMPro.TextMeshPro m_highScoreMarkerText;
    private SpriteRenderer m_highScoreLineRenderer;

    private bool m_canPlay = false;
    /// <summary>
    /// At -2 the countdown is idle, since no branch in Update matches it. StartSequenceRoutine sets
    /// it to 0, Update steps it through 1 to 4 as metronome time passes, and 5 means GO has shown.
    /// </summary>
    private int m_countdownPhase = -2;

    /// <summary>
    /// Builds the score and leaderboard key from the enum name, for example "WFA_Doubles", so each
    /// mode keeps its own best score.
    /// </summary>
    private string GetMinigameId()
    {
        return $"WFA_{currentMode}";
    }

    /// <summary>
    /// Runs at the end of Start. It preloads the three sound effects, remembers the current kit so
    /// GoBackToMenu can restore it, and loads the feet kit for Feet mode or the hands kit
    /// otherwise. Setting m_did_start lets Update's loading gate begin checking.
    /// </summary>
    private void DelayedStart()
    {
        Elronia2.GetInstance().LoadSfx( "wfa_confetti.wav" );
        Elronia2.GetInstance().LoadSfx( "game_over.wav" );
        Elronia2.GetInstance().LoadSfx( "game_over_nhs.wav" );
        m_last_used_kit = Elronia2.GetInstance().GetDrumkitName();
        string kit_name = currentMode == GameMode.Feet ? "hidden_game_feet.a2k" : "hidden_game_hands.a2k";
        Elronia2.GetInstance().LoadDrumkit( kit_name );
        m_did_start = true;
    }

    void Awake()
    {
        currentMode = s_launch_mode;
        switch ( currentMode )
        {
            case GameMode.Singles_10:
                introSubtitleText.text = "Single Strokes - Hands";
                introInstructionsText.text = "Alternate left and right strokes as\nfast as you can for 10 seconds.";
                gameDuration = 10.0f;
                break;
            case GameMode.Singles:
                introSubtitleText.text = "Single Strokes - Hands";
                introInstructionsText.text = "Alternate left and right strokes as\nfast as you can for 60 seconds.";
                break;
            case GameMode.Doubles:
                introSubtitleText.text = "Double Strokes - Hands";
                introInstructionsText.text = "Play two strokes with each hand as\nfast as you can for 60 seconds.";
                break;
            case GameMode.Feet:
                introSubtitleText.text = "Single Strokes - Feet";
                introInstructionsText.text = "Alternate left and right foot strokes\nas fast as you can for 60 seconds.";
                break;
            case GameMode.Paradiddle:
                introSubtitleText.text = "Paradiddles - Hands";
                introInstructionsText.text = "Play paradiddles as fast as you can for 60 seconds.";
                break;
        }
        // Appends rich-text tags so the call to action sits below the instructions, after two
        // small line breaks, larger and tinted.
        introInstructionsText.text += "<size=60%>" + "<br>" + "<br>" + "<size=120%>" + "<color=#2B4C76>" + "Strike with your drumstick to start!";

        // Chooses how the canvas scales and how far the camera widens. On a 4:3 screen, aspect
        // 1.333 is below 1.778, so the scaler matches width and the multiplier is 1.778 / 1.333 =
        // 1.333. A 5-unit ortho size then becomes 6.67, so the 16:9 content width still fits.
        float currentAspect = (float)Screen.width / (float)Screen.height;
        m_canvas_scaler.matchWidthOrHeight = ( currentAspect < TARGET_ASPECT ) ? 0.0f : 1.0f;
        m_aspectRatioSizeMultiplier = ( currentAspect < TARGET_ASPECT ) ? (TARGET_ASPECT / currentAspect) : 1.0f;

        if ( introPanel != null )
        {
            // Stores the scene-placed positions as the on-screen targets that every later slide
            // returns to.
            m_introPanelRect = introPanel.GetComponent<RectTransform>();
            m_introPanelPosOnScreen = m_introPanelRect.anchoredPosition;
        }

        if ( gameOverPanel != null )
        {
            m_gameOverPanelRect = gameOverPanel.GetComponent<RectTransform>();
            m_gameOverPanelPosOnScreen = m_gameOverPanelRect.anchoredPosition;
        }
    }

    private bool m_did_start = false;
    private string m_last_used_kit;

    void Start()
    {
        // Created at runtime, so each scene load starts with an empty container.
        m_towerContainer = new GameObject("TowerContainer").transform;
        CreateGround();
        CreateTowerBorders();
        
        m_inMenuState = true;
        
        // First board build. Update calls PrepareBoard again once loading finishes, so the stored
        // high score is read again at that point.
        PrepareBoard();
        
        // Snaps instead of easing, so the first frame already shows the menu framing.
        Camera.main.transform.position = m_cameraTargetPos;
        Camera.main.orthographicSize = m_cameraTargetOrthoSize;
        
        if ( introPanel != null )
        {
            introPanel.SetActive(true);
            m_introPanelRect.anchoredPosition = m_introPanelPosOnScreen; 
        }
        
        if ( gameOverPanel != null )
        {
            gameOverPanel.SetActive(false);
        }
        DelayedStart();
    }

    void OnDestroy()
    {
        // Undoes settings made while this scene ran: ShowIntroScreen turned hand-distance checking
        // off, and StartSequenceRoutine started the metronome.
        Elronia2.GetInstance().SetCheckHandDistance( true );
        Elronia2.GetInstance().StopMetronome();
        Elronia2.GetInstance().UnloadSfx( "wfa_confetti.wav" );
        Elronia2.GetInstance().UnloadSfx( "game_over.wav" );
        Elronia2.GetInstance().UnloadSfx( "game_over_nhs.wav" );
    }

    void Update()
    {
        // Until the kit has loaded and voice loading reports 100, all of Update returns early, so
        // no input, camera or timer work happens. Within this code the static flag is set only
        // here.
        if ( !SceneFader.s_ready_to_go )
        {
            if ( !m_did_start || Elronia2.GetInstance().IsDrumkitLoading() || Elronia2.GetInstance().GetVoiceLoadingProgress() != 100 )
                return;
            SceneFader.s_ready_to_go = true;
            
            // Re-run setup so that PrepareBoard() catches the newly loaded high scores!
            PrepareBoard();
            
            ShowIntroScreen( true ); // instant=true to skip sliding animation on initial load
        }

        // Leaves on Escape or when Elronia2 reports no connection. This check runs every frame
        // once loading is done.
        if ( !Elronia2.GetInstance().IsConnected() || Input.GetKeyDown( KeyCode.Escape ) )
        {
            GoBackToMenu();
        }
        
        if ( !IsLeaderboardShowing() )
        {
            // A stick hit can restart only from the menu or game-over state, and only a hand hit
            // at least as fast as the firm threshold counts; feet never restart. Returning at once
            // skips the rest of this frame, including HandleInput's pass over the same queue.
            if ( m_inMenuState || m_gameEnded )
            {
                if ( m_canRestart && m_canStickRestart )
                {
                    foreach ( Elronia2.Hit h in Elronia2.GetInstance().GetHitQueue() )
                    {
                        if ( ( h.limb == Elronia2.Limb.LEFT_HAND || h.limb == Elronia2.Limb.RIGHT_HAND ) &&
                             h.speed >= Constants.FIRM_HIT_SPEED_THRESHOLD )
                        {
                            RestartGame();
                            return;
                        }
                    }
                }
            }
        }

        // Countdown before play, timed by metronome song time in steps of 0.75 seconds. "3" shows
        // at 0, "2" at 0.75 and "1" at 1.5; the text clears at 2.0625 and "GO!" shows at 2.25.
        // Each branch advances the phase, so every step fires once.
        if ( !m_canPlay )
        {
            float tick = 0.75f;
            float time = Elronia2.GetInstance().GetSongTimeClient();

            if ( m_countdownPhase == 0 && time >= 0.0f )
            {
                TriggerPop( "3", 2.5f );
                m_countdownPhase = 1;
            }
            else if ( m_countdownPhase == 1 && time >= tick * 1 )
            {
                TriggerPop( "2", 2.5f );
                m_countdownPhase = 2;
            }
            else if ( m_countdownPhase == 2 && time >= tick * 2 )
            {
                TriggerPop( "1", 2.5f );
                m_countdownPhase = 3;
            }
            else if ( m_countdownPhase == 3 && time >= tick * 2.75f )
            {
                countdownText.text = "";
                m_countdownPhase = 4;
            }
            else if ( m_countdownPhase == 4 )
            {
                // GO also fires if song time has fallen back to 0.1 or less, which ends the
                // countdown even if the clock restarts before reaching 2.25. Setting m_gameActive
                // here starts the timer at GO, not at the first hit.
                if ( time >= tick * 3.0f || time <= 0.1f )
                {
                    TriggerPop( "GO!", 3.5f );
                    m_countdownPhase = 5;
                    m_canPlay = true;
                    m_gameActive = true;
                    StartCoroutine( HideGoRoutine() );
                }
            }
        }

        // Camera Lerp
        float nextX = Mathf.Lerp( Camera.main.transform.position.x, m_cameraTargetPos.x, Time.deltaTime * cameraSmoothSpeed );
        float nextY = Mathf.Lerp( Camera.main.transform.position.y, m_cameraTargetPos.y, Time.deltaTime * cameraSmoothSpeed );
        // Each frame closes a fraction of the remaining gap, so the camera slows as it nears the
        // goal. Z stays at -10, keeping the camera in front of the sprites at z 0.
        Camera.main.transform.position = new Vector3( nextX, nextY, -10f );
        Camera.main.orthographicSize = Mathf.Lerp( Camera.main.orthographicSize, m_cameraTargetOrthoSize, Time.deltaTime * cameraSmoothSpeed );

        // Dynamic Border and Milestone Math scaling
        float referenceContentHalfHeight = minOrthoSize * m_aspectRatioSizeMultiplier;
        // Current ortho size relative to the starting one. At 1 the labels keep scale 1. If the
        // camera has zoomed out to 1.2 times, the labels scale by 1.2 and keep the same size on
        // screen.
        float actualCameraScaleRatio = Camera.main.orthographicSize / referenceContentHalfHeight;

        // Outer X positions of the tower borders
        float scaledVisualRightX = (columnSpacing * 0.5f) + (blockSize.x * 0.5f) + towerBorderMargin;
        float scaledVisualLeftX = -(columnSpacing * 0.5f) - (blockSize.x * 0.5f) - towerBorderMargin;

        // Pre-calculate the screen pixel coordinates of border edges
        Vector3 rightBorderScreenVec = Camera.main.WorldToScreenPoint(new Vector3(scaledVisualRightX, 0, 0));
        Vector3 leftBorderScreenVec = Camera.main.WorldToScreenPoint(new Vector3(scaledVisualLeftX, 0, 0));

        // Update milestones
        foreach ( Transform milestone in m_rightMilestones )
        {
            if ( milestone != null )
            {
                milestone.localScale = new Vector3(actualCameraScaleRatio, actualCameraScaleRatio, 1.0f);
                
                // Position milestone outside the right edge of the tower container, with a screen-space gutter
                Vector3 milestonePixelScreen = new Vector3( rightBorderScreenVec.x + screenPixelGutter, 0, 0 );
                // Going through screen space keeps each label the same number of pixels right of
                // the border at any zoom. Only x is taken, so every label keeps its own height.
                Vector3 milestoneWorldPos = Camera.main.ScreenToWorldPoint( milestonePixelScreen );
                
                milestone.position = new Vector3( milestoneWorldPos.x, milestone.position.y, 0 );
            }
        }

        // After EndGame the camera and milestones keep updating, but input and the timer stop.
        if ( m_gameEnded )
            return;

        HandleInput();
        if ( m_gameActive )
        {
            // The timer runs only after GO. When it reaches zero EndGame fires, and UpdateUI still
            // runs that frame, showing 00.0 because it clamps at zero.
            m_timer -= Time.deltaTime;
            if ( m_timer <= 0 )
                EndGame();
            UpdateUI();
        }
    }

    /// <summary>
    /// Resets round state and rebuilds the tower container for a fresh board. Unity defers Destroy
    /// to the end of the frame, so old children still exist while the new milestones and marker are
    /// added. The high score is read here, so every later comparison in the round uses this value.
    /// Finally the camera goal is recomputed from the zeroed stacks.
    /// </summary>
    void PrepareBoard()
    {
        SetupPattern();
        m_score = 0;
        m_leftStackCount = 0;
        m_rightStackCount = 0;
        m_timer = gameDuration;
        m_gameActive = false;
        m_gameEnded = false;
        m_highScoreBeaten = false;
        m_canPlay = false;
        m_countdownPhase = -2;

        // Restores full alpha in case a fade of this text was left partway.
        countdownText.text = "";
        Color c1 = countdownText.color;
        c1.a = 1f;
        countdownText.color = c1;

        foreach ( Transform child in m_towerContainer )
            Destroy(child.gameObject);

        m_rightMilestones.Clear();

        m_startHighScore = Elronia2.GetInstance().GetMinigameScore( GetMinigameId() );
        PrecreateRightMilestones();
        SetupHighScoreMarker();

        UpdateCameraTarget();
    }

    /// <summary>
    /// Starts a new round from the menu or game-over screen. It clears both restart flags, so no
    /// second restart begins until StartSequenceRoutine finishes. It also stops a pending start
    /// sequence, zeroes the round, hides the intro and game-over panels and shows the HUD. The
    /// board rebuild and the start sequence wait until ClearTowerRoutine has shrunk the old blocks
    /// away.
    /// </summary>
    public void RestartGame()
    {
        if ( !m_canRestart || IsLeaderboardShowing() )
            return;

        m_canRestart = false;
        m_canStickRestart = false;
        m_inMenuState = false;
        
        if ( m_startDelayRoutine != null )
            StopCoroutine( m_startDelayRoutine );

        m_gameActive = false;
        m_canPlay = false;
        m_countdownPhase = -2;
        m_score = 0;
        m_leftStackCount = 0;
        m_rightStackCount = 0;
        m_timer = gameDuration;
        m_patternIndex = 0;
        m_gameEnded = false;
        
        UpdateUI();
        // With m_gameEnded now false and the stacks at zero, the goal returns to the gameplay
        // framing. StartSequenceRoutine waits for the camera to arrive there.
        UpdateCameraTarget();

        TriggerIntroFadeOut( 0.3f );
        
        if ( gameOverPanel != null && gameOverPanel.activeSelf )
        {
            // Slides the panel out to the left offset and deactivates it when it arrives.
            TriggerSlide( m_gameOverPanelRect, m_gameOverPanelPosOnScreen + new Vector2(panelOffscreenOffset, 0), true, ref m_gameOverSlideRoutine );
        }
        
        TriggerHUDFade(1f);

        // Clears any flash still visible from a wrong hit at the end of the last round.
        if ( m_death_flash != null )
        {
            Color c = m_death_flash.color;
            c.a = 0f;
            m_death_flash.color = c;
        }

        StartCoroutine( ClearTowerRoutine( () => 
        {
            PrepareBoard();
            m_startDelayRoutine = StartCoroutine( StartSequenceRoutine() );
        } ));
    }

    private Coroutine m_startDelayRoutine;

    /// <summary>
    /// Runs three steps in order. It waits until the camera is within 0.15 units of its goal in
    /// both position and ortho size, starts the metronome, then waits for the song time to read
    /// below 0.1 before arming the countdown. Only here are restarts allowed again after
    /// RestartGame.
    /// </summary>
    private System.Collections.IEnumerator StartSequenceRoutine()
    {
        // 1. Wait until Camera has completed moving and zooming back to gameplay coordinates
        yield return new WaitUntil( () => {
            Vector3 camPos = Camera.main.transform.position;
            bool posReached = Mathf.Abs(camPos.x - m_cameraTargetPos.x) < 0.15f && Mathf.Abs(camPos.y - m_cameraTargetPos.y) < 0.15f;
            bool sizeReached = Mathf.Abs(Camera.main.orthographicSize - m_cameraTargetOrthoSize) < 0.15f;
            return posReached && sizeReached;
        });

        // 2. Once ready to play, start the metronome and wait for its time to restart
        Elronia2.GetInstance().StartMetronomeNoSave( 80.0f, false, true );

        // Waiting for song time near zero makes the countdown's 0, 0.75 and 1.5 marks count from
        // the metronome's start.
        yield return new WaitUntil( () => {
            return Elronia2.GetInstance().GetSongTimeClient() < 0.1f;
        });

        m_countdownPhase = 0;
        m_canRestart = true;
        m_canStickRestart = true;
    }

    /// <summary>
    /// Puts the game in the menu state and turns hand-distance checking off until OnDestroy. With
    /// instant set, as on first load, the panel, HUD and camera snap into place; otherwise the
    /// panel slides in and the HUD fades out.
    /// </summary>
    private void ShowIntroScreen( bool instant = false )
    {
        Elronia2.GetInstance().SetCheckHandDistance( false );
        m_gameActive = false;
        m_gameEnded = false;
        m_canPlay = false;
        m_inMenuState = true;
        
        UpdateCameraTarget();

        if ( introPanel != null )
        {
            introPanel.SetActive(true);
            if ( instant )
            {
                m_introPanelRect.anchoredPosition = m_introPanelPosOnScreen;
            }
            else
            {
                TriggerSlide( m_introPanelRect, m_introPanelPosOnScreen, false, ref m_introSlideRoutine );
            }
        }

        if ( introHighScoreText != null )
        {
            // Shows the best score read by PrepareBoard, which Update calls just before this on
            // first load.
            introHighScoreText.text = m_startHighScore.ToString();
        }

        if ( instant )
        {
            SetHUDAlpha(0f);
        }
        else
        {
            TriggerHUDFade(0f);
        }

        if ( instant )
        {
            Camera.main.transform.position = m_cameraTargetPos;
            Camera.main.orthographicSize = m_cameraTargetOrthoSize;
        }
    }

    /// <summary>
    /// When the record was beaten, the high-score field shows this round's score, since
    /// m_startHighScore still holds the old best. With an old best of 120 and a score of 130, both
    /// fields show 130.
    /// </summary>
    private void SetEndGameScoreText( int score )
    {
        uint highScore = m_highScoreBeaten ? ((uint)score) : m_startHighScore;
        if ( gameOverScoreText != null )
        {
            gameOverScoreText.text = score.ToString();
        }
        if ( gameOverHighScoreText != null )
        {
            gameOverHighScoreText.text = highScore.ToString();
        }
    }

    /// <summary>
    /// Ends the round. Setting m_gameEnded makes UpdateCameraTarget pick the game-over framing and
    /// makes Update skip input and the timer. The score is registered only when it beats the
    /// starting best; with no earlier score that best is 0, so any positive score registers. Stick
    /// restart stays locked until GameOverSequenceRoutine opens it after 1.5 seconds.
    /// </summary>
    void EndGame()
    {
        m_gameActive = false;
        m_gameEnded = true;
        m_canPlay = false;
        m_inMenuState = true;
        m_canRestart = true;
        m_canStickRestart = false;
        
        UpdateCameraTarget();
        TriggerHUDFade(0f);

        if ( m_score > m_startHighScore )
        {
            Elronia2.GetInstance().RegisterMinigameScore( GetMinigameId(), (uint)m_score, false, false );
            m_highScoreBeaten = true;
        }

        Elronia2.GetInstance().PlaySfx( (m_highScoreBeaten) ? "game_over_nhs.wav" : "game_over.wav", 0.15f );

        SetEndGameScoreText( m_score );

        if ( gameOverNormalTitle != null )
        {
            gameOverNormalTitle.SetActive(!m_highScoreBeaten);
        }
        if ( gameOverNewHighScoreTitle != null )
        {
            gameOverNewHighScoreTitle.SetActive(m_highScoreBeaten);
        }

        if ( gameOverPanel != null )
        {
            gameOverPanel.SetActive(true);
            // Parks the panel at the left offset first, so it always slides in from the same side.
            m_gameOverPanelRect.anchoredPosition = m_gameOverPanelPosOnScreen + new Vector2(panelOffscreenOffset, 0);
            TriggerSlide( m_gameOverPanelRect, m_gameOverPanelPosOnScreen, false, ref m_gameOverSlideRoutine );
        }

        StartCoroutine( GameOverSequenceRoutine() );
    }

    private System.Collections.IEnumerator GameOverSequenceRoutine()
    {
        yield return new WaitForSeconds(1.5f);
        m_canStickRestart = true;
    }

    /// <summary>
    /// Stops any slide already tracked in this field, so a new slide replaces the earlier one.
    /// Passing by ref writes the new coroutine back to the caller's field. Nothing starts if the
    /// panel is inactive in the hierarchy.
    /// </summary>
    void TriggerSlide( RectTransform panel, Vector2 targetPos, bool disableOnComplete, ref Coroutine tracker )
    {
        if ( tracker != null )
            StopCoroutine(tracker);
        if ( panel.gameObject.activeInHierarchy )
            tracker = StartCoroutine( SlidePanelRoutine( panel, targetPos, disableOnComplete ) );
    }

    /// <summary>
    /// Moves from the current position to the goal over panelSlideDuration with SmoothStep easing.
    /// The final assignment places the panel exactly on the goal whatever the last frame's step,
    /// then optionally deactivates it.
    /// </summary>
    System.Collections.IEnumerator SlidePanelRoutine( RectTransform panel, Vector2 targetPos, bool disableOnComplete )
    {
        Vector2 startPos = panel.anchoredPosition;
        float elapsed = 0f;

        while ( elapsed < panelSlideDuration )
        {
            elapsed += Time.deltaTime;
            float t = elapsed / panelSlideDuration;
            float easeProgress = Mathf.SmoothStep(0f, 1f, t);
            panel.anchoredPosition = Vector2.Lerp(startPos, targetPos, easeProgress);
            yield return null;
        }

        panel.anchoredPosition = targetPos;
        if ( disableOnComplete )
            panel.gameObject.SetActive(false);
    }

    /// <summary>
    /// Undoes the aspect widening: on 4:3, an ortho size of 6.67 gives back the 5-unit half-height
    /// of the 16:9 content area.
    /// </summary>
    private float GetContentHalfHeight( float cameraOrthoSize )
    {
        return cameraOrthoSize / m_aspectRatioSizeMultiplier;
    }

    /// <summary>
    /// Half width of that content area. A 5-unit half-height gives 5 * 1.778 = 8.89.
    /// </summary>
    private float GetContentHalfWidth( float cameraOrthoSize )
    {
        return GetContentHalfHeight(cameraOrthoSize) * TARGET_ASPECT;
    }

    private void UpdateCameraTarget()
    {
        // Height of the taller column in world units; 20 blocks on one side gives 10.
        float maxStackHeight = Mathf.Max( m_leftStackCount, m_rightStackCount ) * blockSize.y;
        float groundOffset = 1f;

        float targetX = 0f;
        float targetY = 0f;

        // Game-over framing for a stack 10 tall: the half-height is (10 + 2 + 1) * 0.5 = 6.5 and y
        // is 5.5, so the view spans -1 to 12. Then x = -(6.5 * 1.778) * 0.5 = -5.78, which shifts
        // the tower into the right half of the screen. Short towers clamp to minOrthoSize.
        if ( m_gameEnded )
        {
            float requiredHalfHeight = (maxStackHeight + cameraPadding + groundOffset) * 0.5f;
            float clampedHeight = Mathf.Max(minOrthoSize, requiredHalfHeight);
            m_cameraTargetOrthoSize = clampedHeight * m_aspectRatioSizeMultiplier;

            targetY = clampedHeight - groundOffset;
            targetX = -GetContentHalfWidth(m_cameraTargetOrthoSize) * 0.5f;
        }
        else
        {
            // Gameplay framing with the defaults gives a top bound of 5 * 2 - 2 - 1 = 7. For a
            // stack of 10, the overshoot of 3 gives a half-height of 5 + 3 * 0.08 = 5.24, and
            // pinned y = 10 + 2 - 5.24 = 6.76, so the view's top sits cameraPadding above the
            // stack. Until the stack reaches 7, y stays at baseCamY 4.
            float idealTopBound = minOrthoSize * 2f - cameraPadding - groundOffset;
            float buildingHeightAtTopMargin = Mathf.Max(0f, maxStackHeight - idealTopBound);
            float requiredHalfHeight = minOrthoSize + buildingHeightAtTopMargin * gameplayZoomOutRate;
            
            m_cameraTargetOrthoSize = requiredHalfHeight * m_aspectRatioSizeMultiplier;
            
            float baseCamY = minOrthoSize - groundOffset;
            float contentHalfHeight = GetContentHalfHeight(m_cameraTargetOrthoSize);
            float pinnedCamY = maxStackHeight + cameraPadding - contentHalfHeight;
            
            targetY = Mathf.Max(baseCamY, pinnedCamY);
        }

        m_cameraTargetPos = new Vector3( targetX, targetY, -10f );
    }

    /// <summary>
    /// Rebuilds the pattern from the start for the current mode. Every stroke goes through
    /// AddStroke, so lefty mirroring applies. Paradiddle holds eight strokes, Doubles four, and the
    /// other modes two.
    /// </summary>
    void SetupPattern()
    {
        m_pattern.Clear();
        m_patternIndex = 0;
        switch ( currentMode )
        {
            case GameMode.Singles_10:
            case GameMode.Singles:
                AddStroke(Elronia2.Limb.RIGHT_HAND);
                AddStroke(Elronia2.Limb.LEFT_HAND);
                break;
            case GameMode.Doubles:
                AddStroke(Elronia2.Limb.RIGHT_HAND);
                AddStroke(Elronia2.Limb.RIGHT_HAND);
                AddStroke(Elronia2.Limb.LEFT_HAND);
                AddStroke(Elronia2.Limb.LEFT_HAND);
                break;
            case GameMode.Feet:
                AddStroke(Elronia2.Limb.RIGHT_FOOT);
                AddStroke(Elronia2.Limb.LEFT_FOOT);
                break;
            case GameMode.Paradiddle:
                AddStroke(Elronia2.Limb.RIGHT_HAND);
                AddStroke(Elronia2.Limb.LEFT_HAND);
                AddStroke(Elronia2.Limb.RIGHT_HAND);
                AddStroke(Elronia2.Limb.RIGHT_HAND);
                AddStroke(Elronia2.Limb.LEFT_HAND);
                AddStroke(Elronia2.Limb.RIGHT_HAND);
                AddStroke(Elronia2.Limb.LEFT_HAND);
                AddStroke(Elronia2.Limb.LEFT_HAND);
                break;
        }
    }

    /// <summary>
    /// Swaps left and right for hands and for feet. Any other limb value comes back unchanged.
    /// </summary>
    private static Elronia2.Limb SwapLimb( Elronia2.Limb limb )
    {
        switch ( limb )
        {
            case Elronia2.Limb.LEFT_HAND:
                return Elronia2.Limb.RIGHT_HAND;
            case Elronia2.Limb.RIGHT_HAND:
                return Elronia2.Limb.LEFT_HAND;
            case Elronia2.Limb.LEFT_FOOT:
                return Elronia2.Limb.RIGHT_FOOT;
            case Elronia2.Limb.RIGHT_FOOT:
                return Elronia2.Limb.LEFT_FOOT;
        }

        return limb;
    }

    private void AddStroke( Elronia2.Limb limb )
    {
        // The lefty setting is read only when the pattern is built, so a change takes effect at
        // the next SetupPattern.
        m_pattern.Add(Elronia2.GetInstance().GetLefty() ? SwapLimb(limb) : limb);
    }

    /// <summary>
    /// Builds the rich-text sticking line for the HUD. Each stroke is coloured by its limb, and the
    /// expected one is bold at double size. For Paradiddle the letters read R L R R, then L R L L,
    /// with one letter enlarged. A limb outside the four cases prints nothing.
    /// </summary>
    string GetStickingPatternString()
    {
        if ( m_pattern == null || m_pattern.Count == 0 )
            return "";

        StringBuilder sb = new StringBuilder();
        for ( int i = 0; i < m_pattern.Count; i++ )
        {
            Elronia2.Limb limb = m_pattern[i];
            string displayStr = "";
            string colorStr = "#FFFFFF";

            switch ( limb )
            {
                case Elronia2.Limb.RIGHT_HAND:
                    displayStr = "R";
                    colorStr = "#" + ColorUtility.ToHtmlStringRGB(rightHandColor);
                    break;
                case Elronia2.Limb.LEFT_HAND:
                    displayStr = "L";
                    colorStr = "#" + ColorUtility.ToHtmlStringRGB(leftHandColor);
                    break;
                case Elronia2.Limb.RIGHT_FOOT:
                    displayStr = "RF";
                    colorStr = "#" + ColorUtility.ToHtmlStringRGB(rightFootColor);
                    break;
                case Elronia2.Limb.LEFT_FOOT:
                    displayStr = "LF";
                    colorStr = "#" + ColorUtility.ToHtmlStringRGB(leftFootColor);
                    break;
            }

            if ( i == m_patternIndex )
            {
                sb.Append($"<size=200%><color={colorStr}><b>{displayStr}</b></color></size>");
            }
            else
            {
                sb.Append($"<color={colorStr}>{displayStr}</color>");
            }

            // Four spaces after every fourth stroke and two between the others, with nothing after
            // the last.
            if ( (i + 1) % 4 == 0 && i != m_pattern.Count - 1 )
                sb.Append("    ");
            else if ( i != m_pattern.Count - 1 )
                sb.Append("  ");
        }
        return sb.ToString();
    }
    
    /// <summary>
    /// Creates one label per milestone under the tower container. Each is left-pivoted so Update
    /// can place its left edge just past the right border. The height is level * 0.5 * blockSize.y,
    /// because a score of N fills each column N/2 blocks high when strokes split evenly; 100 lands
    /// at 25 units.
    /// </summary>
    void PrecreateRightMilestones()
    {
        int level = milestoneInterval;
        while ( level <= maxMilestoneScore )
        {
            // Right milestone
            GameObject rMilestoneObj = new GameObject($"Milestone_{level}");
            rMilestoneObj.transform.SetParent(m_towerContainer);
            TextMeshPro rText = rMilestoneObj.AddComponent<TextMeshPro>();
            rText.text = "— " + level.ToString();
            rText.fontSize = milestoneFontSize; 
            rText.enableWordWrapping = false;
            rText.overflowMode = TextOverflowModes.Overflow;
            rText.alignment = TextAlignmentOptions.Left;
            rText.rectTransform.pivot = new Vector2(0f, 0.5f);
            rText.color = new Color(1f, 1f, 1f, 0.6f);

            float levelY = (level * 0.5f) * blockSize.y;
            rMilestoneObj.transform.position = new Vector3(0f, levelY, 0f);
            
            m_rightMilestones.Add(rMilestoneObj.transform);

            level += milestoneInterval;
        }
    }

    /// <summary>
    /// Drops the old references first, since PrepareBoard has destroyed their objects. With no
    /// stored score no line is made, and later effects receive a null renderer.
    /// </summary>
    void SetupHighScoreMarker()
    {
        m_highScoreMarkerText = null;
        m_highScoreLineRenderer = null;

        if ( m_startHighScore > 0 )
        {
            CreateHighScoreLine( $"HIGH SCORE: {m_startHighScore}", m_startHighScore, new Color(0.8f, 1.0f, 0.2f, 0.85f), out m_highScoreMarkerText, out m_highScoreLineRenderer );
        }
    }

    /// <summary>
    /// Builds the high-score marker under the tower container: a sprite line scaled to the tower's
    /// width, with a centred black label on top. It uses the same height rule as the milestones, so
    /// 120 sits at 30 units. The default width is 2.5 + 2 + 0.8 = 5.3, matching the gap between the
    /// outer borders at -2.65 and 2.65.
    /// </summary>
    private void CreateHighScoreLine( string labelText, uint score, Color lineColor, out TMPro.TextMeshPro textComponent, out SpriteRenderer lineRenderer )
    {
        float levelY = (score * 0.5f) * blockSize.y;
        
        // Line spans both columns plus the border margins
        float markerVisualWidth = columnSpacing + blockSize.x + (towerBorderMargin * 2.0f);

        GameObject markerObj = new GameObject($"BestLine_{score}");
        markerObj.transform.SetParent(m_towerContainer);
        markerObj.transform.position = new Vector3(0f, levelY, 0f);

        float linePixelHeight = 0.5f; 

        // 1. Line Visual (Sprite Renderer)
        GameObject lineObj = new GameObject("LineSprite");
        lineObj.transform.SetParent(markerObj.transform);
        lineObj.transform.localPosition = Vector3.zero;
        lineObj.transform.localScale = new Vector3(markerVisualWidth, linePixelHeight, 1f);
        lineRenderer = lineObj.AddComponent<SpriteRenderer>();
        lineRenderer.sprite = blockSprite;
        lineRenderer.color = lineColor;

        // 2. High Score Text, centred on the line
        GameObject textObj = new GameObject("LabelText");
        textObj.transform.SetParent(markerObj.transform);
        textObj.transform.localPosition = Vector3.zero;
        textComponent = textObj.AddComponent<TextMeshPro>();
        textComponent.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        textComponent.rectTransform.sizeDelta = new Vector2(markerVisualWidth, linePixelHeight); 
        textComponent.enableWordWrapping = false;
        textComponent.overflowMode = TextOverflowModes.Overflow;
        textComponent.text = labelText;
        textComponent.fontSize = 4.0f; 
        textComponent.alignment = TextAlignmentOptions.Center;
        textComponent.color = Color.black;

        // Sort orders over blocks
        lineRenderer.sortingOrder = 9000;
        textComponent.sortingOrder = 9001;
    }
    
    /// <summary>
    /// Keys used for each limb: Z for left hand, X for right hand, C for left foot, V for right
    /// foot. Any other limb gets None.
    /// </summary>
    KeyCode GetKeyForLimb( Elronia2.Limb limb )
    {
        switch ( limb )
        {
            case Elronia2.Limb.LEFT_HAND:
                return KeyCode.Z;
            case Elronia2.Limb.RIGHT_HAND:
                return KeyCode.X;
            case Elronia2.Limb.LEFT_FOOT:
                return KeyCode.C;
            case Elronia2.Limb.RIGHT_FOOT:
                return KeyCode.V;
        }
        return KeyCode.None;
    }

    /// <summary>
    /// Matches input to the expected stroke only once GO has enabled play. Each stick hit at speed
    /// 1.5 or more either scores and advances the index, or, on the wrong limb, starts the flash
    /// without advancing or losing points. A stick hit below 1.5 is ignored.
    /// </summary>
    void HandleInput()
    {
        if ( !m_canPlay )
            return;

        float triggerSpeed = 1.5f;

        foreach ( var hit in Elronia2.GetInstance().GetHitQueue() )
        {
            if ( hit.speed >= triggerSpeed )
            {
                Elronia2.Limb expected = m_pattern[ m_patternIndex ];
                if ( hit.limb == expected )
                {
                    ProcessPatternHit( expected );
                    // Wraps the index, so in Doubles it runs 0, 1, 2, 3, 0.
                    m_patternIndex = ( m_patternIndex + 1 ) % m_pattern.Count;
                }
                else
                {
                    StartCoroutine( DoDeathFlash() );
                }
            }
        }
        // The expected key is tested first, so pressing it together with a wrong key in the same
        // frame counts as a hit.
        if ( enableKeyboardControls && Input.anyKeyDown )
        {
            Elronia2.Limb expected = m_pattern[ m_patternIndex ];
            if ( Input.GetKeyDown( GetKeyForLimb( expected ) ) )
            {
                ProcessPatternHit( expected );
                m_patternIndex = ( m_patternIndex + 1 ) % m_pattern.Count;
            }
            else if ( Input.GetKeyDown( KeyCode.X ) || Input.GetKeyDown( KeyCode.Z ) ||
                      Input.GetKeyDown( KeyCode.V ) || Input.GetKeyDown( KeyCode.C ) )
            {
                StartCoroutine( DoDeathFlash() );
            }
        }
    }

    /// <summary>
    /// Scores one stroke. Right limbs add to the right column and left limbs to the left. It then
    /// checks for a new record and refreshes the camera goal, so the view follows the tower.
    /// </summary>
    void ProcessPatternHit( Elronia2.Limb limb )
    {
        if ( !m_gameActive ) 
        {
            m_gameActive = true;
        }
        
        m_score++;
        char side = ( limb == Elronia2.Limb.RIGHT_HAND || limb == Elronia2.Limb.RIGHT_FOOT ) ? 'r' : 'l';
        SpawnBlock( side );

        CheckHighScoreBreak();

        UpdateCameraTarget();
    }
    
    /// <summary>
    /// Fires once per round, when the score first passes a nonzero stored best. It relabels the
    /// line and starts the sound, confetti, banner pulse and streamers around it. A first-ever
    /// score sets no flag here; EndGame handles that case.
    /// </summary>
    private void CheckHighScoreBreak()
    {
        if ( m_startHighScore > 0 && m_score > m_startHighScore && !m_highScoreBeaten )
        {
            m_highScoreBeaten = true;

            // Update marker text to NEW HIGH SCORE!
            if ( m_highScoreMarkerText != null )
            {
                m_highScoreMarkerText.text = "NEW HIGH SCORE!";
            }

            // Fire confetti burst
            Elronia2.GetInstance().PlaySfx("wfa_confetti.wav", 0.15f);
            StartCoroutine( SpawnConfettiBurstRoutine(m_highScoreLineRenderer) );
            StartCoroutine( PulseBannerRoutine(m_highScoreLineRenderer) );
            StartCoroutine( SpawnStreamerBurstRoutine(m_highScoreLineRenderer) );
        }
    }

    /// <summary>
    /// The sign of x picks the side. Feet mode uses the foot colours and every other mode the hand
    /// colours.
    /// </summary>
    Color GetBlockColor( float xPosition )
    {
        bool isLeft = ( xPosition < 0 );

        if ( currentMode == GameMode.Feet )
            return isLeft ? leftFootColor : rightFootColor;

        return isLeft ? leftHandColor : rightHandColor;
    }

    /// <summary>
    /// Creates a block and drops it onto its column. For the first left block with the camera at y
    /// 4 and half-height 5: target y = 0 * 0.5 + 0.25 = 0.25 and start = max(4 + 5 + 0.5, 0.25 + 1)
    /// = 9.5. It falls 9.25 units at 40 units per second, about 0.23 seconds. The count rises at
    /// once, so a block spawned mid-fall already targets the next slot.
    /// </summary>
    void SpawnBlock( char side )
    {
        GameObject block = new GameObject($"Block_{m_score}");
        block.transform.SetParent(m_towerContainer);

        float targetX;
        float stackHeight;

        if ( side == 'l' )
        {
            targetX = -columnSpacing * 0.5f;
            stackHeight = m_leftStackCount;
            m_leftStackCount++;
        }
        else
        {
            targetX = columnSpacing * 0.5f;
            stackHeight = m_rightStackCount;
            m_rightStackCount++;
        }

        SpriteRenderer sr = block.AddComponent<SpriteRenderer>();
        sr.sprite = refBlockSprite;
        sr.color = GetBlockColor( targetX );
        // Higher blocks get a higher order, so where the taller visual size overlaps, the upper
        // block is drawn on top.
        sr.sortingOrder = 2 + (int)stackHeight;

        float targetY = (stackHeight * blockSize.y) + (blockSize.y * 0.5f); // Exact block center pos
        Vector3 targetPos = new Vector3( targetX, targetY, 0 );

        // Start above the visible area
        float currentCamY = Camera.main.transform.position.y;
        float currentCamHalfH = GetContentHalfHeight(Camera.main.orthographicSize);
        float cameraTopVisibleY = currentCamY + currentCamHalfH + blockSize.y; // Visual buffer strip

        // Start at least two blocks above the target
        float fallStart = Mathf.Max( cameraTopVisibleY, targetY + blockSize.y * 2.0f );
        Vector3 startPos = new Vector3( targetX, fallStart, 0 );

        // Scale block transform to the visual block size
        float scaleX = blockVisualSize.x / sr.sprite.bounds.size.x;
        float scaleY = blockVisualSize.y / sr.sprite.bounds.size.y;
        block.transform.localScale = new Vector3( scaleX, scaleY, 1f );

        float totalFallDist = fallStart - targetY;
        float fallSpeed = 40f;
        float duration = totalFallDist / fallSpeed;

        StartCoroutine( AnimateBlock( block.transform, startPos, targetPos, duration ) );
    }

    /// <summary>
    /// Moves from start to end on t squared, so speed grows as in a fall. The loop stops quietly if
    /// the block is destroyed mid-fall, as PrepareBoard does on reset.
    /// </summary>
    private IEnumerator AnimateBlock( Transform b, Vector3 start, Vector3 end, float duration )
    {
        float elapsed = 0f;
        while ( elapsed < duration )
        {
            if ( b == null ) yield break;
            elapsed += Time.deltaTime;
            float t = elapsed / duration;
            
            // Add easing acceleration (gravity simulation)
            float easeT = t * t;
            b.position = Vector3.Lerp( start, end, easeT );
            yield return null;
        }
        if ( b == null ) yield break;
        b.position = end;
    }

    /// <summary>
    /// Parented to this object, not the tower container, so resets keep it. It is scaled from the
    /// sprite bounds to 5 * 2.5 = 12.5 units wide and 1 unit high, with order -1 so it draws behind
    /// the blocks.
    /// </summary>
    void CreateGround()
    {
        GameObject go = new GameObject("Ground");
        go.transform.SetParent(transform);
        SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = platformSprite;
        sr.color = Color.white;
        sr.sortingOrder = -1;
        go.transform.position = new Vector3( 0, -0.45f, 0f );
        
        float targetScaleX = (columnSpacing * 5.0f) / platformSprite.bounds.size.x;
        float targetScaleY = 1.0f / platformSprite.bounds.size.y;
        go.transform.localScale = new Vector3( targetScaleX, targetScaleY, 1f );
    }

    /// <summary>
    /// Thin lines at x of plus and minus 2.65 with the defaults: half the column gap, plus half a
    /// block, plus the margin. They are scaled 2000 on y and centred at 1000, so a unit-high sprite
    /// spans 0 to 2000. Parenting them to this object keeps them through resets.
    /// </summary>
    void CreateTowerBorders()
    {
        float visualX = ( columnSpacing * 0.5f ) + ( blockSize.x * 0.5f );
        float leftBorderX = -visualX - towerBorderMargin;
        float rightBorderX = visualX + towerBorderMargin;
        float borderHeightValue = 2000f; 

        GameObject leftBorder = new GameObject("LeftBorder");
        leftBorder.transform.SetParent(transform);
        SpriteRenderer lsr = leftBorder.AddComponent<SpriteRenderer>();
        lsr.sprite = blockSprite;
        lsr.color = towerBorderColor;
        lsr.sortingOrder = -1;
        leftBorder.transform.position = new Vector3( leftBorderX, borderHeightValue * 0.5f, 0 );
        leftBorder.transform.localScale = new Vector3( towerBorderWidth, borderHeightValue, 1f );

        GameObject rightBorder = new GameObject("RightBorder");
        rightBorder.transform.SetParent(transform);
        SpriteRenderer rsr = rightBorder.AddComponent<SpriteRenderer>();
        rsr.sprite = blockSprite;
        rsr.color = towerBorderColor;
        rsr.sortingOrder = -1;
        rightBorder.transform.position = new Vector3( rightBorderX, borderHeightValue * 0.5f, 0 );
        rightBorder.transform.localScale = new Vector3( towerBorderWidth, borderHeightValue, 1f );
    }

    /// <summary>
    /// The counter is padded to four digits, so 42 shows as "0042". The timer shows one decimal and
    /// never goes below zero. The ring fills as time runs out; with 60 seconds and 15 left it reads
    /// 0.75.
    /// </summary>
    void UpdateUI()
    {
        counterText.text = m_score.ToString( "0000" );
        timerText.text = Mathf.Max( 0f, m_timer ).ToString( "00.0" );
        patternText.text = GetStickingPatternString();

        timerProgressRing.fillAmount = 1.0f - (m_timer / gameDuration);
    }

    /// <summary>
    /// Clears the current kit, reloads the one noted in DelayedStart, then fades out through the
    /// SceneFader on the same object.
    /// </summary>
    public void GoBackToMenu()
    {
        Elronia2.GetInstance().SetDrumkit( null );
        Elronia2.GetInstance().LoadDrumkit( m_last_used_kit );
        SceneFader sf = GetComponent<SceneFader>();
        sf.FadeToScene();
    }

    /// <summary>
    /// Alpha rises from 0 to 0.9 over 0.05 seconds on t squared, then falls back over 0.2 seconds
    /// on the square root of t, so most of the drop comes early. Elapsed is added after each yield,
    /// so the first frame starts at zero alpha. The alpha ends at exactly 0.
    /// </summary>
    IEnumerator DoDeathFlash()
    {
        Color c = m_death_flash.color;

        float elapsed = 0f;
        while ( elapsed < 0.05f )
        {
            float t = elapsed / 0.05f;
            c.a = Mathf.Lerp( 0f, 0.9f, t * t );
            m_death_flash.color = c;
            yield return null;
            elapsed += Time.deltaTime;
        }
        c.a = 0.9f;
        m_death_flash.color = c;

        elapsed = 0f;
        while ( elapsed < 0.2f )
        {
            float t = elapsed / 0.2f;
            c.a = Mathf.Lerp( 0.9f, 0f, Mathf.Sqrt( t ) );
            m_death_flash.color = c;
            yield return null;
            elapsed += Time.deltaTime;
        }
        c.a = 0f;
        m_death_flash.color = c;
    }

    /// <summary>
    /// Stops any running pop, so only the newest text animates the shared countdown label.
    /// </summary>
    private void TriggerPop( string text, float scale )
    {
        countdownText.text = text;
        if ( m_popCoroutine != null ) StopCoroutine( m_popCoroutine );
        m_popCoroutine = StartCoroutine( AnimateTextPop( countdownText, scale, 0.15f ) );
    }

    /// <summary>
    /// Shrinks from startScale to 1 while fading in over the given duration. The cubic ease-out
    /// does most of the motion early: "3" starts at 2.5 times size and is near 1 well before 0.15
    /// seconds.
    /// </summary>
    IEnumerator AnimateTextPop( TextMeshProUGUI textElement, float startScale, float duration )
    {
        float elapsed = 0f;
        Color c = textElement.color;

        while ( elapsed < duration )
        {
            elapsed += Time.deltaTime;
            float t = elapsed / duration;
            float easeOut = 1f - Mathf.Pow( 1f - t, 3f );

            textElement.rectTransform.localScale = Vector3.Lerp( Vector3.one * startScale, Vector3.one, easeOut );
            c.a = Mathf.Lerp( 0f, 1f, easeOut );
            textElement.color = c;
            yield return null;
        }

        textElement.rectTransform.localScale = Vector3.one;
        c.a = 1f;
        textElement.color = c;
    }

    private Coroutine m_popCoroutine;

    /// <summary>
    /// Holds GO for 0.5 seconds, then fades it at 3 alpha per second, about a third of a second
    /// from full. It then clears the text and restores alpha for the next countdown.
    /// </summary>
    IEnumerator HideGoRoutine()
    {
        yield return new WaitForSeconds( 0.5f );
        Color c = countdownText.color;
        while ( c.a > 0f )
        {
            c.a -= Time.deltaTime * 3f;
            countdownText.color = c;
            yield return null;
        }
        countdownText.text = "";
        c.a = 1f;
        countdownText.color = c;
    }

    void SetHUDAlpha( float alpha )
    {
        if ( m_hudCanvasGroup != null )
        {
            m_hudCanvasGroup.alpha = alpha;
        }
    }

    /// <summary>
    /// Unity cannot start coroutines on an inactive object, hence the check. A new fade replaces
    /// any one already running.
    /// </summary>
    void TriggerHUDFade( float targetAlpha )
    {
        if ( m_hudFadeRoutine != null )
            StopCoroutine( m_hudFadeRoutine );
        
        if ( gameObject.activeInHierarchy )
            m_hudFadeRoutine = StartCoroutine( FadeHUDRoutine( targetAlpha, panelSlideDuration ) );
    }

    /// <summary>
    /// Eases from the current alpha, not a fixed one, so cutting in on an earlier fade causes no
    /// jump. SmoothStep eases both ends, and the final assignment lands exactly on the target.
    /// </summary>
    IEnumerator FadeHUDRoutine( float targetAlpha, float duration )
    {
        if ( m_hudCanvasGroup == null )
            yield break;

        float startAlpha = m_hudCanvasGroup.alpha;
        float elapsed = 0f;

        while ( elapsed < duration )
        {
            elapsed += Time.deltaTime;
            float t = elapsed / duration;
            float easeProgress = Mathf.SmoothStep(0f, 1f, t);
            SetHUDAlpha(Mathf.Lerp(startAlpha, targetAlpha, easeProgress));
            yield return null;
        }

        SetHUDAlpha(targetAlpha);
    }

    /// <summary>
    /// Picks blocks by the "Block" name prefix that SpawnBlock gives them, so milestones, the
    /// marker and effects are left alone. Blocks shrink to zero scale and fade over 0.25 seconds on
    /// t squared, then are destroyed before the callback runs. With no blocks, nothing yields, so
    /// the callback runs inside the StartCoroutine call.
    /// </summary>
    IEnumerator ClearTowerRoutine( Action onComplete )
    {
        List<Transform> blocks = new List<Transform>();
        List<SpriteRenderer> renderers = new List<SpriteRenderer>();
        foreach ( Transform child in m_towerContainer )
        {
            if ( child.name.StartsWith("Block") )
            {
                SpriteRenderer sr = child.GetComponent<SpriteRenderer>();
                if ( sr != null )
                {
                    blocks.Add(child);
                    renderers.Add(sr);
                }
            }
        }

        if ( blocks.Count > 0 )
        {
            float duration = 0.25f;
            float elapsed = 0f;
            List<Vector3> startScales = new List<Vector3>();
            List<Color> startColors = new List<Color>();
            for ( int i = 0; i < blocks.Count; i++ )
            {
                startScales.Add(blocks[i].localScale);
                startColors.Add(renderers[i].color);
            }

            // Shrink and fade all blocks together
            while ( elapsed < duration )
            {
                elapsed += Time.deltaTime;
                float t = elapsed / duration;
                float easeIn = t * t;
                for ( int i = 0; i < blocks.Count; i++ )
                {
                    if ( blocks[i] != null )
                    {
                        blocks[i].localScale = Vector3.Lerp(startScales[i], Vector3.zero, easeIn);
                        Color c = startColors[i];
                        c.a = Mathf.Lerp(c.a, 0f, easeIn);
                        renderers[i].color = c;
                    }
                }
                yield return null;
            }
        }

        foreach ( Transform child in m_towerContainer )
        {
            if ( child.name.StartsWith("Block") )
                Destroy(child.gameObject);
        }

        onComplete?.Invoke();
    }

    /// <summary>
    /// Over 0.2 seconds the banner grows to 1.05 times width and 1.5 times height on a sine
    /// ease-out while shifting to white. Over another 0.2 seconds it returns linearly. Each frame
    /// checks the renderer, so a reset that destroys the marker just ends the routine.
    /// </summary>
    IEnumerator PulseBannerRoutine( SpriteRenderer bannerRenderer )
    {
        if ( bannerRenderer == null )
            yield break;

        Transform banner = bannerRenderer.transform;
        Vector3 origScale = banner.localScale;
        Vector3 punchScale = new Vector3(origScale.x * 1.05f, origScale.y * 1.5f, origScale.z);
        Color origColor = bannerRenderer.color;
        Color flashColor = Color.white;
        
        float duration = 0.2f;
        float elapsed = 0f;

        // 1. Punch Out (Grow in vertical thickness & flash white)
        while ( elapsed < duration )
        {
            if ( bannerRenderer == null )
                yield break;

            elapsed += Time.deltaTime;
            float t = elapsed / duration;
            float easeOut = Mathf.Sin(t * Mathf.PI * 0.5f); // Sine curve ease out

            banner.localScale = Vector3.Lerp(origScale, punchScale, easeOut);
            bannerRenderer.color = Color.Lerp(origColor, flashColor, easeOut);
            yield return null;
        }

        // 2. Punch Back In (Return to normal thickness & color)
        elapsed = 0f;
        while ( elapsed < duration )
        {
            if ( bannerRenderer == null )
                yield break;

            elapsed += Time.deltaTime;
            float t = elapsed / duration;

            banner.localScale = Vector3.Lerp(punchScale, origScale, t);
            bannerRenderer.color = Color.Lerp(flashColor, origColor, t);
            yield return null;
        }

        if ( bannerRenderer != null )
        {
            banner.localScale = origScale;
            bannerRenderer.color = origColor;
        }
    }

    /// <summary>
    /// Launches 12 ribbons from random points inside the banner's bounds. The fallback box is
    /// placed at the current score's height when no banner exists. Each ribbon's head flies under
    /// gravity of -14 for 3 seconds while the other 14 points trail behind, then all ribbons are
    /// destroyed with their shared material.
    /// </summary>
    IEnumerator SpawnStreamerBurstRoutine( SpriteRenderer bannerRenderer )
    {
        int streamerCount = 12;
        int pointsPerStreamer = 15;
        float duration = 3.0f;

        List<LineRenderer> lineRenderers = new List<LineRenderer>();
        List<Vector3[]> streamerSpines = new List<Vector3[]>();
        List<Vector3[]> renderPoints = new List<Vector3[]>();
        List<Vector3> velocities = new List<Vector3>();
        List<float> waveSpeeds = new List<float>();
        List<float> waveAmplitudes = new List<float>();
        List<Color> baseColors = new List<Color>();

        Bounds spawnBounds = bannerRenderer != null ? bannerRenderer.bounds : new Bounds(new Vector3(0, m_score * 0.5f * blockSize.y, 0), new Vector3(columnSpacing + blockSize.x + towerBorderMargin * 2.0f, 0.5f, 0));

        Color[] palette = new Color[] {
            new Color(1.0f, 0.2f, 0.3f), // Red
            new Color(0.2f, 0.8f, 1.0f), // Blue
            new Color(1.0f, 0.85f, 0.1f), // Gold
            new Color(0.3f, 0.9f, 0.3f), // Green
            new Color(0.8f, 0.3f, 1.0f), // Purple
            new Color(1.0f, 0.5f, 0.0f)  // Orange
        };

        // One material shared by every ribbon, destroyed at the end of this routine.
        Material lineMaterial = new Material(Shader.Find("Sprites/Default"));

        for ( int i = 0; i < streamerCount; i++ )
        {
            Vector3 origin = new Vector3(
                UnityEngine.Random.Range(spawnBounds.min.x, spawnBounds.max.x),
                UnityEngine.Random.Range(spawnBounds.min.y, spawnBounds.max.y),
                spawnBounds.center.z
            );

            GameObject ribbon = new GameObject($"StreamerRibbon_{i}");
            ribbon.transform.SetParent(m_towerContainer);
            ribbon.transform.position = origin;

            LineRenderer lr = ribbon.AddComponent<LineRenderer>();
            lr.material = lineMaterial;
            // About 15 percent go to order 1, behind the blocks, whose order starts at 2; the rest
            // draw in front at 10000.
            lr.sortingOrder = (UnityEngine.Random.value < 0.15f) ? 1 : 10000;
            lr.positionCount = pointsPerStreamer;
            lr.numCapVertices = 4;
            lr.numCornerVertices = 4;
            lr.startWidth = 0.18f;
            lr.endWidth = 0.12f;

            Color color = palette[UnityEngine.Random.Range(0, palette.Length)];
            baseColors.Add(color);
            lr.startColor = color;
            lr.endColor = new Color(color.r, color.g, color.b, 0.1f);

            lineRenderers.Add(lr);

            Vector3[] spine = new Vector3[pointsPerStreamer];
            Vector3[] render = new Vector3[pointsPerStreamer];
            for ( int j = 0; j < pointsPerStreamer; j++ )
            {
                spine[j] = origin;
                render[j] = origin;
            }
            streamerSpines.Add(spine);
            renderPoints.Add(render);

            float burstVx = UnityEngine.Random.Range(-7.0f, 7.0f);
            float burstVy = UnityEngine.Random.Range(5.0f, 10.0f);
            velocities.Add(new Vector3(burstVx, burstVy, 0));

            waveSpeeds.Add(UnityEngine.Random.Range(10.0f, 20.0f));
            waveAmplitudes.Add(UnityEngine.Random.Range(0.2f, 0.45f));
        }

        float gravity = -14.0f;
        float elapsed = 0f;

        while ( elapsed < duration )
        {
            elapsed += Time.deltaTime;
            float t = elapsed / duration;

            for ( int i = 0; i < streamerCount; i++ )
            {
                if ( lineRenderers[i] == null )
                    continue;

                Vector3 vel = velocities[i];
                vel.y += gravity * Time.deltaTime;
                vel.x *= 0.9995f;
                velocities[i] = vel;

                Vector3[] spine = streamerSpines[i];
                // Only the head moves by velocity. Each later point moves toward the point ahead
                // by 20 * deltaTime of the gap, forming a tail that lags the head.
                spine[0] += vel * Time.deltaTime;

                for ( int j = 1; j < pointsPerStreamer; j++ )
                {
                    spine[j] = Vector3.Lerp(spine[j], spine[j - 1], Time.deltaTime * 20.0f);
                }

                Vector3[] render = renderPoints[i];
                for ( int j = 0; j < pointsPerStreamer; j++ )
                {
                    render[j] = spine[j];
                    float tailAlpha = j / (float)pointsPerStreamer;
                    // The wobble grows along the ribbon: point 0 gets none, and point 14 gets
                    // 14/15 of the amplitude. The minus j * 0.6 phase makes the wave travel down
                    // the tail.
                    float waveOffset = Mathf.Sin(elapsed * waveSpeeds[i] - j * 0.6f) * waveAmplitudes[i] * tailAlpha;
                    render[j].x += waveOffset;
                }

                lineRenderers[i].SetPositions(render);

                if ( t > 0.5f )
                {
                    // Fades only in the second half: at t 0.75 the head alpha is 0.5 and the tail
                    // 0.05, and both reach 0 at t 1.
                    float fadeProgress = Mathf.InverseLerp(1.0f, 0.5f, t);
                    Color c = baseColors[i];
                    c.a = fadeProgress;
                    lineRenderers[i].startColor = c;
                    lineRenderers[i].endColor = new Color(c.r, c.g, c.b, fadeProgress * 0.1f);
                }
            }

            yield return null;
        }

        foreach ( var lr in lineRenderers )
        {
            if ( lr != null )
                Destroy(lr.gameObject);
        }
        Destroy(lineMaterial);
    }

    /// <summary>
    /// Throws 55 rectangles from random points inside the banner bounds, each with its own colour,
    /// upward burst, spin and size. Every frame they fall under gravity of -15 with slight drag.
    /// After 3 seconds the remaining pieces are destroyed.
    /// </summary>
    IEnumerator SpawnConfettiBurstRoutine( SpriteRenderer bannerRenderer )
    {
        int confettiCount = 55;
        List<Transform> confettiList = new List<Transform>();
        List<Vector3> velocities = new List<Vector3>();
        List<float> rotSpeeds = new List<float>();
        List<SpriteRenderer> renderers = new List<SpriteRenderer>();

        Bounds spawnBounds = bannerRenderer != null ? bannerRenderer.bounds : new Bounds(new Vector3(0, m_score * 0.5f * blockSize.y, 0), new Vector3(columnSpacing + blockSize.x + towerBorderMargin * 2.0f, 0.5f, 0));

        Color[] palette = new Color[] {
            new Color(1.0f, 0.2f, 0.3f), // Red
            new Color(0.2f, 0.8f, 1.0f), // Blue
            new Color(1.0f, 0.85f, 0.1f), // Gold
            new Color(0.3f, 0.9f, 0.3f), // Green
            new Color(0.8f, 0.3f, 1.0f), // Purple
            new Color(1.0f, 0.5f, 0.0f)  // Orange
        };

        for ( int i = 0; i < confettiCount; i++ )
        {
            Vector3 origin = new Vector3(
                UnityEngine.Random.Range(spawnBounds.min.x, spawnBounds.max.x),
                UnityEngine.Random.Range(spawnBounds.min.y, spawnBounds.max.y),
                spawnBounds.center.z
            );

            GameObject confetti = new GameObject("Confetti");
            confetti.transform.SetParent(m_towerContainer);
            confetti.transform.position = origin;
            confetti.transform.localScale = new Vector3( UnityEngine.Random.Range( 0.12f, 0.25f ), UnityEngine.Random.Range( 0.08f, 0.16f ), 1f ) * 2.0f;

            SpriteRenderer csr = confetti.AddComponent<SpriteRenderer>();
            csr.sprite = blockSprite;
            csr.color = palette[UnityEngine.Random.Range(0, palette.Length)];
            csr.sortingOrder = (UnityEngine.Random.value < 0.15f) ? 1 : 10000;

            confettiList.Add(confetti.transform);
            renderers.Add(csr);

            float burstVx = UnityEngine.Random.Range(-5.0f, 5.0f);
            float burstVy = UnityEngine.Random.Range(3.0f, 9.0f);
            velocities.Add(new Vector3(burstVx, burstVy, 0));

            rotSpeeds.Add(UnityEngine.Random.Range(-400f, 400f));
        }

        float gravity = -15.0f;
        float duration = 3.0f; // Longer duration to fall to bottom of screen
        float elapsed = 0f;

        while ( elapsed < duration )
        {
            elapsed += Time.deltaTime;
            float t = elapsed / duration;

            for ( int i = 0; i < confettiList.Count; i++ )
            {
                if ( confettiList[i] == null )
                    continue;

                Vector3 vel = velocities[i];
                vel.y += gravity * Time.deltaTime;
                vel.x *= 0.9995f; 
                vel.y *= 0.9985f; 
                velocities[i] = vel;

                confettiList[i].position += vel * Time.deltaTime;
                confettiList[i].Rotate(0, 0, rotSpeeds[i] * Time.deltaTime);

                Vector3 s = confettiList[i].localScale;
                // The x scale swings between -0.2 and 0.2, replacing the starting width; negative
                // values mirror the sprite.
                s.x = Mathf.Sin(elapsed * 14.0f + i) * 0.2f;
                confettiList[i].localScale = s;

                if ( renderers[i] != null )
                {
                    Color c = renderers[i].color;
                    // Alpha stays 1 until t 0.6, then falls: 0.5 at t 0.8 and 0 at t 1.
                    c.a = Mathf.InverseLerp(1.0f, 0.6f, t);
                    renderers[i].color = c;
                }
            }

            yield return null;
        }

        foreach ( var c in confettiList )
        {
            if ( c != null )
                Destroy(c.gameObject);
        }
    }

    private Coroutine m_introFadeRoutine;

    /// <summary>
    /// Fades the intro out only if it is showing, adding a CanvasGroup when the panel lacks one.
    /// When the fade ends, the panel is deactivated and alpha reset to 1, so the next
    /// ShowIntroScreen shows it fully opaque.
    /// </summary>
    private void TriggerIntroFadeOut( float duration = 0.3f )
    {
        if ( introPanel == null || !introPanel.activeSelf )
            return;
            
        if ( m_introFadeRoutine != null )
            StopCoroutine(m_introFadeRoutine);

        CanvasGroup cg = introPanel.GetComponent<CanvasGroup>();
        if ( cg == null )
        {
            cg = introPanel.AddComponent<CanvasGroup>();
        }

        m_introFadeRoutine = StartCoroutine( FadePanelRoutine( cg, 1.0f, 0.0f, duration, () => {
            introPanel.SetActive(false);
            cg.alpha = 1.0f;
        }));
    }

    /// <summary>
    /// Sets the start alpha first, then fades linearly over the duration, lands on the target, and
    /// runs the optional callback.
    /// </summary>
    private System.Collections.IEnumerator FadePanelRoutine( CanvasGroup cg, float startAlpha, float targetAlpha, float duration, Action onComplete = null )
    {
        float elapsed = 0f;
        cg.alpha = startAlpha;

        while ( elapsed < duration )
        {
            elapsed += Time.deltaTime;
            cg.alpha = Mathf.Lerp(startAlpha, targetAlpha, elapsed / duration);
            yield return null;
        }

        cg.alpha = targetAlpha;
        onComplete?.Invoke();
    }

    /// <summary>
    /// Opens the popup and keeps its reference, which blocks restarts while it is active. It then
    /// awaits the leaderboard for this mode's key.
    /// </summary>
    public async void LeaderboardPressed( GameObject go )
    {
        GameObject popup = go.GetComponent<PopupOpener>().Open();
        m_leaderboardPopup = popup;
        LeaderboardPanel lp = popup.GetComponent<LeaderboardPanel>();
        await lp.ShowLeaderboard( GetMinigameId() );
    }
}
