/*
 * Runs a rhythm stacking game: a block swings left and right above the tower in time with a 75 BPM
 * song clock. Each kick-drum hit, or Space or a click, chops the block down to its overlap with
 * the block below and drops the cut part as falling debris. Update first waits for the drumkit and
 * voices to load. After that it handles leaving, restarts from hits in the menu or at game over,
 * camera easing, and finally per-frame gameplay. A restart rebuilds the board, waits for the
 * camera to settle, then starts the lesson and waits for the song clock before accepting chops. A
 * miss ends the run, records any new high score, frames the whole tower and slides the game-over
 * panel in.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/*
    This script handles a rhythmic tower-stacking game synchronized with a drum backing track.
    One beat every 0.8 seconds (75 BPM).
*/
public class LevelTower : MonoBehaviour
{
	/// <summary>
	/// Space and left-click chop at the current client song time, alongside the kick-drum hits read
	/// in UpdateTowerGameplay.
	/// </summary>
	[Header("Gameplay")]
	public bool enableKeyboardControls = true;
	public bool enableMouseControls = true;
	public float blockHeight = 0.5f;
	public float startingWidth = 4f;
	/// <summary>
	/// A chop that leaves less overlap than this counts as a miss and ends the game; it is also the
	/// width at which gameplay zoom is strongest.
	/// </summary>
	public float minBlockWidth = 0.1f;
	
	[Header("Block Metrics")]
	public Sprite blockSprite;
	
    /// <summary>
    /// The sliding block moves between -swingWidth and +swingWidth from the previous block's x,
    /// making one full sweep per beat.
    /// </summary>
    [Header("Rhythm Settings")]
    public float swingWidth = 5f; // Extreme swing magnitude
    
    // Strict synchronization variables
    private const float TEMPO = 75.0f;
    private const float SECS_PER_BEAT = 60.0f / TEMPO; // 0.8s
    /// <summary>
    /// Song time of the last accepted chop; it starts at -999 so the first hit of a run clears the
    /// minTimeBetweenHits debounce.
    /// </summary>
    private float m_lastChopServerTime = -999f;
    public float minTimeBetweenHits = 0.15f;
    /// <summary>
    /// Minimum hit speed, used both for restarting and for chopping.
    /// </summary>
    private const float HIT_SPEED_THRESHOLD = 2.0f;

	[Header("Camera Logic")]
	public float minOrthoSize = 5f;
	public float cameraSmoothSpeed = 4f;
	/// <summary>
	/// Zoom starts once the block width drops below this fraction of startingWidth, then eases
	/// toward gameplayMinZoomScale as the width nears minBlockWidth.
	/// </summary>
	[Range(0.05f, 1f)]
	public float gameplayZoomStartWidthFraction = 0.35f;
	[Range(0.5f, 1f)]
	public float gameplayMinZoomScale = 0.88f;

	[Header("UI References")]
	public CanvasScaler m_canvas_scaler;
	public TextMeshProUGUI counterText;
	public CanvasGroup m_hudCanvasGroup;
	public GameObject introPanel;
	public GameObject gameOverPanel;
	public GameObject gameOverNormalTitle;
	public GameObject gameOverNewHighScoreTitle;
	public Button playAgainButton;
	public TextMeshProUGUI introHighScoreText;
	public TextMeshProUGUI gameOverScoreText;
	public TextMeshProUGUI gameOverHighScoreText;

	[Header("UI Transitions")]
	public float panelSlideDuration = 0.5f;
	/// <summary>
	/// Horizontal offset of the hidden game-over panel from its on-screen spot; a negative value
	/// puts it to the left.
	/// </summary>
	public float panelOffscreenOffset = -2500f;

	// Game State
	private int m_score = 0;
    private bool m_inMenuState = true;
    private bool m_gameActive = false;
    private bool m_gameEnded = false;
    /// <summary>
    /// m_canRestart stays false while a start sequence runs; m_canStickRestart also blocks drum
    /// restarts for 1.5 s after game over; a hit restarts only when both are true.
    /// </summary>
    private bool m_canRestart = true;
    private bool m_canStickRestart = true;
	/// <summary>
	/// Set by LeaderboardPressed; while this popup is active, restarts are ignored.
	/// </summary>
	private GameObject m_leaderboardPopup;

	// Blocks
	private GameObject m_currentBlock;
	private GameObject m_previousBlock;
	private GameObject m_towerContainer;
	private GameObject m_debrisContainer;
	
	private float m_currentWidth;

    /// <summary>
    /// Set when the lesson starts; UpdateTowerGameplay clears it once the server song time first
    /// reaches -100 or more.
    /// </summary>
    private bool m_waiting_for_song = false;

    /// <summary>
    /// High score read when the board is prepared; only a strictly higher score counts as a new
    /// record.
    /// </summary>
    uint m_startHighScore;
    bool m_highScoreBeaten = false;
	private const float TARGET_ASPECT = 1.7777778f;
	/// <summary>
	/// Greater than 1 only on screens narrower than 16:9, where it enlarges the ortho size so the
	/// full 16:9 content width stays visible.
	/// </summary>
	float m_aspectRatioSizeMultiplier = 1.0f;

	// Cameras / Transitions
	private Vector3 m_cameraTargetPos;
	private float m_cameraTargetOrthoSize;
	
	private RectTransform m_introPanelRect;
	private RectTransform m_gameOverPanelRect;
	private Vector2 m_introPanelPosOnScreen;
	private Vector2 m_gameOverPanelPosOnScreen;
	
	private Coroutine m_introSlideRoutine;
	private Coroutine m_gameOverSlideRoutine;
	private Coroutine m_hudFadeRoutine;
    private Coroutine m_introFadeRoutine;
    private Coroutine m_startDelayRoutine;


	bool IsLeaderboardShowing()
	{
		return m_leaderboardPopup != null && m_leaderboardPopup.activeInHierarchy;
	}

	string GetMinigameId()
	{
		return "TOWER";
	}

    bool m_did_start = false;
    string m_last_used_kit;

	/// <summary>
	/// Preloads both game-over sounds and records the current drumkit name so GoBackToMenu can
	/// restore it, then loads this game's kit; m_did_start lets Update begin polling for load
	/// completion.
	/// </summary>
	void DelayedStart()
	{
		Elronia2.GetInstance().LoadSfx("game_over.wav");
		Elronia2.GetInstance().LoadSfx("game_over_nhs.wav");

		m_last_used_kit = Elronia2.GetInstance().GetDrumkitName();

		Elronia2.GetInstance().LoadDrumkit("hidden_game_hands.a2k");

		m_did_start = true;
	}

    void Awake()
    {
		// Example: a 4:3 screen (1.333) is narrower than 16:9, so the canvas matches width and the
		// multiplier becomes 1.7778 / 1.3333 = 1.333, turning an ortho size of 5 into about 6.67;
		// at 16:9 or wider it matches height and the multiplier stays 1.
		float aspect_ratio = (float)Screen.width / Screen.height;
		m_canvas_scaler.matchWidthOrHeight = aspect_ratio < TARGET_ASPECT ? 0f : 1f;

		m_aspectRatioSizeMultiplier = aspect_ratio < TARGET_ASPECT ? TARGET_ASPECT / aspect_ratio : 1.0f;

		// The on-screen anchored positions are captured before anything moves the panels, and
		// later serve as slide targets and as the base for the off-screen offset.
		if (introPanel != null)
		{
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
		// Ensure 2D collisions are as tight as possible for stacking perfectly
		Physics2D.defaultContactOffset = 0.001f;

        // The containers exist before PrepareBoard so ResetTower can parent new blocks to them and
        // clear them on later resets.
        m_towerContainer = new GameObject ("Tower Container");
        m_debrisContainer = new GameObject ("Debris Container");

        m_inMenuState = true;
        PrepareBoard ();

        // Snaps the camera to its target so the first frames do not ease from the scene's own
        // camera placement.
        Camera.main.transform.position = m_cameraTargetPos;
        Camera.main.orthographicSize = m_cameraTargetOrthoSize;
        
        if (introPanel != null) 
        {
            introPanel.SetActive(true);
            m_introPanelRect.anchoredPosition = m_introPanelPosOnScreen;
        }
        if (gameOverPanel != null) 
        {
            gameOverPanel.SetActive(false);
        }

        DelayedStart ();
	}

    void OnDestroy()
    {
        Elronia2.GetInstance().SetCheckHandDistance (true);

		Elronia2.GetInstance().StopLesson();
        
		Elronia2.GetInstance().UnloadSfx("game_over.wav");
		Elronia2.GetInstance().UnloadSfx("game_over_nhs.wav");
    }

	void Update()
	{
		// Until the drumkit has loaded and voice loading progress reads 100, nothing else runs;
		// the first ready frame sets the shared SceneFader flag, rebuilds the board and shows the
		// intro without sliding.
		if (!SceneFader.s_ready_to_go)
		{
			if (!m_did_start || Elronia2.GetInstance().IsDrumkitLoading() || Elronia2.GetInstance().GetVoiceLoadingProgress() != 100)
			{
				return;
			}

			SceneFader.s_ready_to_go = true;

			PrepareBoard();
			ShowIntroScreen(true);
		}

        // Handle Back
        if (!Elronia2.GetInstance().IsConnected() || Input.GetKeyDown(KeyCode.Escape))
        {
            // Runs on any frame where the connection is down or Escape is pressed, and skips
            // restarts, camera and gameplay for that frame.
            GoBackToMenu();
            return;
        }

        if (!IsLeaderboardShowing())
        {
			// Check restart
			if (m_inMenuState || m_gameEnded)
		    {
		        // A hit from an AUTO or RIGHT_HAND limb at or above the speed threshold restarts
		        // on any drum index, whereas chopping reads only index 0.
		        if (m_canRestart && m_canStickRestart)
		        {
					foreach (Elronia2.Hit hit in Elronia2.GetInstance().GetHitQueue())
					{
						if ((hit.limb == Elronia2.Limb.AUTO || hit.limb == Elronia2.Limb.RIGHT_HAND) && hit.speed >= HIT_SPEED_THRESHOLD)
						{
		                    RestartGame();
		                    return;
		                }
					}
		        }
		    }
        }

		// Frame-rate dependent easing: each frame closes deltaTime × speed of the remaining gap,
		// with x at twice the rate of y and zoom; StartSequenceRoutine waits for this easing to
		// come within 0.15.
		float camX = Mathf.Lerp(Camera.main.transform.position.x, m_cameraTargetPos.x, Time.deltaTime * cameraSmoothSpeed * 2.0f); // Horizontal move faster
		float camY = Mathf.Lerp(Camera.main.transform.position.y, m_cameraTargetPos.y, Time.deltaTime * cameraSmoothSpeed);
		
		Camera.main.transform.position = new Vector3(camX, camY, -10f);
		Camera.main.orthographicSize = Mathf.Lerp(Camera.main.orthographicSize, m_cameraTargetOrthoSize, Time.deltaTime * cameraSmoothSpeed);

		if (m_gameEnded || !m_gameActive) {
			return;
		}

		UpdateTowerGameplay();
	}

	/// <summary>
	/// Resets the score and flags, rereads the stored high score and rebuilds the tower; it runs on
	/// first load and again at the start of each restart.
	/// </summary>
	void PrepareBoard()
	{
        m_score = 0;
        m_gameActive = false;
        m_gameEnded = false;
        m_highScoreBeaten = false;

        m_waiting_for_song = false;

        m_startHighScore = Elronia2.GetInstance().GetMinigameScore (GetMinigameId ());

		ResetTower();
        UpdateUI();
        UpdateCameraTarget();
	}
	
	/// <summary>
	/// Callable from the UI as well as by a drum hit. It clears both restart flags until
	/// StartSequenceRoutine finishes, and stops any pending start sequence and the running lesson.
	/// It then rebuilds the board, fades the intro out, slides an open game-over panel off to the
	/// left and hides it, and fades the HUD in.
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

        if (m_startDelayRoutine != null)
        {
            StopCoroutine(m_startDelayRoutine);
        }

        Elronia2.GetInstance().StopLesson();
        m_gameActive = false;
        m_gameEnded = false;
        
        PrepareBoard();
        UpdateUI();
        UpdateCameraTarget();

        TriggerIntroFadeOut();
		if (gameOverPanel != null && gameOverPanel.activeSelf) {
            TriggerSlide(m_gameOverPanelRect, m_gameOverPanelPosOnScreen + new Vector2(panelOffscreenOffset, 0f), true, ref m_gameOverSlideRoutine);
        }
		TriggerHUDFade(1.0f);

        m_startDelayRoutine = StartCoroutine(StartSequenceRoutine());
	}

    /// <summary>
    /// Works in three stages: wait until the eased camera is within 0.15 of its target position and
    /// size, start the lesson at TEMPO, then wait for the client song time to read below 0.1 before
    /// enabling chops and restarts.
    /// </summary>
    IEnumerator StartSequenceRoutine()
    {
        yield return new WaitUntil(() => 
        {
            Vector3 pos = Camera.main.transform.position;
            bool camPos = Mathf.Abs(pos.x - m_cameraTargetPos.x) < 0.15f && Mathf.Abs(pos.y - m_cameraTargetPos.y) < 0.15f;
            bool camSize = Mathf.Abs(Camera.main.orthographicSize - m_cameraTargetOrthoSize) < 0.15f;
            return camPos && camSize;
        });
        
        Elronia2.GetInstance().StartLesson("", 0, TEMPO, 4, 10000, 1, false);
        m_waiting_for_song = true;

        yield return new WaitUntil(() => Elronia2.GetInstance().GetSongTimeClient() < 0.1f);
        
        m_gameActive = true;
        m_canRestart = true;
        m_canStickRestart = true;
    }

    /// <summary>
    /// Enters menu state and turns off the hand distance check, which OnDestroy turns back on; with
    /// instant, the panel, HUD alpha and camera snap to their targets, otherwise the panel slides
    /// and the HUD fades.
    /// </summary>
    private void ShowIntroScreen(bool instant = false)
	{
        Elronia2.GetInstance().SetCheckHandDistance (false);
        
        m_gameActive = false;
        m_gameEnded = false; 
		m_inMenuState = true;

        UpdateCameraTarget();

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

        if (introHighScoreText != null)
        {
            introHighScoreText.text = m_startHighScore.ToString();
        }

        if (instant) SetHUDAlpha(0f);
        else TriggerHUDFade(0f);
        
        if (instant)
        {
            Camera.main.transform.position = m_cameraTargetPos;
            Camera.main.orthographicSize = m_cameraTargetOrthoSize;
        }
	}

    void SetEndGameScoreText(int score)
    {
        // When the stored record was beaten, the finished score is shown as the high score.
        uint high_score = m_highScoreBeaten ? (uint)score : m_startHighScore;
        if (gameOverScoreText) gameOverScoreText.text = score.ToString();
        if (gameOverHighScoreText) gameOverHighScoreText.text = high_score.ToString();
    }

	void EndGame()
	{
		// Guards against a second call in the same run, so the score is registered and the sound
		// played only once.
		if (m_gameEnded) return;
        
        Elronia2.GetInstance().StopLesson();

		m_gameActive = false;
		m_gameEnded = true;
        m_inMenuState = true; // Allow restart logic
        m_canRestart = true; // Enable restart but need delay
        m_canStickRestart = false;

        FrameCompletedTower();
        TriggerHUDFade(0f);

        // Only a strictly higher score is registered; equalling the record plays the normal sound
        // and shows the normal title.
        if (m_score > m_startHighScore)
        {
            Elronia2.GetInstance().RegisterMinigameScore(GetMinigameId(), (uint)m_score, false, false);
            m_highScoreBeaten = true;
        }
        
		Elronia2.GetInstance().PlaySfx(m_highScoreBeaten ? "game_over_nhs.wav" : "game_over.wav", 0.15f);

        SetEndGameScoreText(m_score);
        if (gameOverNormalTitle != null) gameOverNormalTitle.SetActive(!m_highScoreBeaten);
        if (gameOverNewHighScoreTitle != null) gameOverNewHighScoreTitle.SetActive(m_highScoreBeaten);

        if (gameOverPanel != null)
        {
            gameOverPanel.SetActive(true);
            // The panel is first placed off to the left, so the slide always enters from that side
            // whatever its previous position.
            m_gameOverPanelRect.anchoredPosition = m_gameOverPanelPosOnScreen + new Vector2(panelOffscreenOffset, 0f);
            TriggerSlide(m_gameOverPanelRect, m_gameOverPanelPosOnScreen, false, ref m_gameOverSlideRoutine);
        }
        
		// Delay stick restart
		StartCoroutine(GameOverSequenceRoutine());
	}

	IEnumerator GameOverSequenceRoutine()
	{
		// Drum restarts in Update stay blocked for 1.5 s after game over; RestartGame called from
		// the UI checks only m_canRestart.
		yield return new WaitForSeconds(1.5f);
		m_canStickRestart = true;
	}
	
    /// <summary>
    /// Stops the routine held in tracker before starting another; an inactive panel gets no new
    /// slide.
    /// </summary>
    void TriggerSlide(RectTransform panel, Vector2 targetPos, bool disableOnComplete, ref Coroutine tracker)
    {
        if (tracker != null) StopCoroutine(tracker);
        if (panel.gameObject.activeInHierarchy) tracker = StartCoroutine (SlidePanelRoutine (panel, targetPos, disableOnComplete));
    }

    /// <summary>
    /// Eases with SmoothStep from the panel's current position, so an interrupted slide resumes
    /// from mid-way; t can pass 1 on the last frame, and the final assignment lands exactly on
    /// target.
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
        if (disableOnComplete) panel.gameObject.SetActive(false);
    }

    /// <summary>
    /// Resting target: centered on the origin, with the base ortho size scaled by the aspect
    /// multiplier.
    /// </summary>
    void UpdateCameraTarget()
	{
		m_cameraTargetPos = new Vector3(0f, 0f, -10f); // Center camera on the ground so the tower grows out of it
        m_cameraTargetOrthoSize = minOrthoSize * m_aspectRatioSizeMultiplier;
	}

    void UpdateGameplayZoomTarget()
	{
        // Base size including aspect ratio
        float base_size = minOrthoSize * m_aspectRatioSizeMultiplier;

        // Zoom only in the bottom portion of the stack (e.g. last 25%).
        float start_width = startingWidth * gameplayZoomStartWidthFraction;

        if (m_currentWidth >= start_width)
        {
            m_cameraTargetOrthoSize = base_size;
            return;
        }

        // Avoid divide-by-zero if minBlockWidth is 0.
        float denom = Mathf.Max(start_width - minBlockWidth, 1e-4f);
        float t = Mathf.Clamp01((start_width - m_currentWidth) / denom); // 0..1 closer to 1 as width -> minBlockWidth

        // Smoothly towards a slightly smaller ortho size (zoom in).
        float zoom_scale = Mathf.Lerp(1.0f, gameplayMinZoomScale, t);
        // Example with defaults: start_width = 4 × 0.35 = 1.4 and denom = 1.4 − 0.1 = 1.3; a width
        // of 0.75 gives t = 0.65 / 1.3 = 0.5, zoom_scale = 0.94 and an ortho size of 4.7 at 16:9.
        m_cameraTargetOrthoSize = base_size * zoom_scale;
	}

	/// <summary>
	/// Example: an ortho size of 6.67 on a 4:3 screen, where the multiplier is 1.333, returns 5.
	/// </summary>
	float GetContentHalfHeight(float cameraOrthoSize)
	{
		// In Unity 2D, orthographicSize is the "half height" of the camera view :)
		// Also, since the camera is scaled equally in the x and y axis we need to divide with the aspect ratio multiplier
		return cameraOrthoSize / m_aspectRatioSizeMultiplier;
	}

	/// <summary>
	/// Half width of the 16:9 content: a half height of 5 gives about 8.89.
	/// </summary>
	float GetContentHalfWidth(float cameraOrthoSize)
	{
		return GetContentHalfHeight(cameraOrthoSize) * TARGET_ASPECT;
	}

	void HandleInput()
	{
	}

	void ResetTower()
	{
		m_score = 0;
		m_currentWidth = startingWidth;
		m_lastChopServerTime = -999f;
		
		m_currentBlock = null;
		m_previousBlock = null;
		
		// Cleanup any old blocks
		if (m_towerContainer != null)
		{
			// Destroy takes effect at the end of the frame, so destroying children while iterating
			// them does not disturb the loop.
			foreach (Transform child in m_towerContainer.transform)
			{
				Destroy(child.gameObject);
			}
		}
		if (m_debrisContainer != null)
		{
			foreach (Transform child in m_debrisContainer.transform)
			{
				Destroy(child.gameObject);
			}
		}
		
		// Create the ground block
		float top_visible_surface = -3.0f;
		
		// Shift the ground block downwards by half the block height + 2 units of space to build out of it
		float y_pos = top_visible_surface - (blockHeight * 0.5f) - 2f;
		// With blockHeight 0.5 the ground is centered at -5.22 and, being 4 tall, its top sits at
		// -3.22, overlapping the base block's bottom at -3.25 by 0.03.
		y_pos += 0.03f; // lift ground slightly

		// Ground Block (Visual foundation)
		GameObject groundBlock = CreateBlock("Ground Block", new Color(0.45490196f, 0.5137255f, 0.5921569f, 1.0f), m_towerContainer);
		groundBlock.transform.position = new Vector3(0, y_pos, 0);
		SetBlockSize(groundBlock, 20f, 4.0f);
		AddBlockCollider(groundBlock);
		
		// Base Block (The landing target for the first placed block)
		m_previousBlock = CreateBlock("Base Block", new Color(0.5764706f, 0.6509804f, 0.7490196f, 1.0f), m_towerContainer);
		// The base block has startingWidth and becomes m_previousBlock, so the first swing is
		// centered on x 0.
		m_previousBlock.transform.position = new Vector3(0, top_visible_surface, 0); 
		SetBlockSize(m_previousBlock, startingWidth, blockHeight);
		
		// Ensure the base block has a collider
		AddBlockCollider(m_previousBlock);

		UpdateCameraTarget();
		// SpawnNewBlock reads m_previousBlock for its height, so it must run after the base block
		// is assigned.
		SpawnNewBlock();
	}

	void UpdateTowerGameplay()
	{
		float song_time_server = Elronia2.GetInstance().GetSongTimeServer();
		float song_time_client = Elronia2.GetInstance().GetSongTimeClient();

        // A server song time below -100 is treated as no song running: gameplay frames are
        // skipped, and after StartLesson nothing moves until the time reaches -100.
        if (m_waiting_for_song)
        {
			if (song_time_server >= -100f)
            {
                m_waiting_for_song = false;
            }
            else
            {
                return;
            }
        }

		if (song_time_server < -100f)
		{
			return;
		}

		UpdateSlidingBlock(song_time_client);

		foreach (Elronia2.Hit hit in Elronia2.GetInstance().GetHitQueue())
		{
			// Only check kick drum (idx 0)
			if (hit.idx == 0 && hit.speed >= HIT_SPEED_THRESHOLD && (hit.limb == Elronia2.Limb.AUTO || hit.limb == Elronia2.Limb.RIGHT_HAND))
			{
				// Each kick hit is chopped at its own timestamp, and the loop stops once a miss
				// ends the game, so later hits in the queue are not processed.
				ChopBlock(hit.timestamp);

				if (m_gameEnded)
				{
					return;
				}
			}
		}
		// Fallback manual controls for testing
		if (enableKeyboardControls && Input.GetKeyDown(KeyCode.Space) || enableMouseControls && Input.GetMouseButtonDown(0))
		{
			// Manual chops use the client song time, since there is no hit timestamp.
			ChopBlock(song_time_client);
		}
	}

    /// <summary>
    /// One sweep between the extremes takes one beat. Because of the 0.5 shift, the block is
    /// centered over the previous one at song times 0, 0.8, 1.6 and so on. It reaches +swingWidth
    /// at 0.4 and 2.0, and -swingWidth at 1.2 and 2.8.
    /// </summary>
    float GetSlidingOffsetAtTime(float songTime)
    {
        float beat_time = songTime / SECS_PER_BEAT + 0.5f; // Shift so it starts LEFT
        float pingpong = Mathf.PingPong(beat_time, 1f);
        
        return Mathf.Lerp(-swingWidth, swingWidth, pingpong);
    }

    /// <summary>
    /// Runs every active frame on client time, so the displayed position follows the client clock
    /// while chops recompute it from hit timestamps.
    /// </summary>
    void UpdateSlidingBlock(float songTimeClient)
	{
		if (m_currentBlock == null || m_previousBlock == null)
		{
			return;
		}

        float offsetX = GetSlidingOffsetAtTime(songTimeClient);

        float prevX = m_previousBlock.transform.position.x;
        m_currentBlock.transform.position = new Vector3(prevX + offsetX, m_currentBlock.transform.position.y, 0f);
	}

	void ChopBlock(float songTimeServer)
	{
		if (m_currentBlock == null || m_previousBlock == null || m_gameEnded)
		{
			return;
		}

        // Prevent debounced double triggers
        if (songTimeServer - m_lastChopServerTime < minTimeBetweenHits)
        {
            return;
        }
        m_lastChopServerTime = songTimeServer;

        // Determine exact calculation for the chop.
        // We instantly calculate the exact snap position instead of waiting for next frame update.
        // This ensures no ghost hits or "audio sync 1 frame behind" bugs.
        float prevX = m_previousBlock.transform.position.x;
        float offsetX = GetSlidingOffsetAtTime(songTimeServer);
        float currentX = prevX + offsetX;

        m_currentBlock.transform.position = new Vector3(currentX, m_currentBlock.transform.position.y, 0f);

        float delta = currentX - prevX;
		float absDelta = Mathf.Abs(delta);
		float remainingWidth = m_currentWidth - absDelta;
		
        // The overlap is the current width minus the horizontal offset; below minBlockWidth the
        // block is thrown off instead of cut.
        if (remainingWidth < minBlockWidth)
        {
            // Completely missed the block
            DropMissedBlock(songTimeServer);
            EndGame();
            return;
        }

		// cutWidth equals absDelta. Example: prevX 0, width 4 and delta 1.5 give a remaining width
		// of 2.5, a cut of 1.5 and a new center of 0.75 (spanning −0.5 to 2), with debris centered
		// at 2.75 (spanning 2 to 3.5).
		float cutWidth = m_currentWidth - remainingWidth;
		float newCenterX = prevX + delta * 0.5f;
		
		m_currentBlock.transform.position = new Vector3(newCenterX, m_currentBlock.transform.position.y, 0f);
		// Adding a collider here also stops FadeInBlock from overwriting the new width.
		SetBlockSize(m_currentBlock, remainingWidth, blockHeight);
		AddBlockCollider(m_currentBlock);
		
		// Spawn debris
		if (cutWidth > 0.05f)
		{
			// Debris is entirely to the left or right of the new center block
			float direction = (delta > 0) ? 1f : -1f;
			// Cuts of 0.05 or less spawn no debris; otherwise the debris sits beside the kept
			// part, on the side toward which the block overshot.
			float debrisCenterX = newCenterX + direction * ((remainingWidth * 0.5f) + (cutWidth * 0.5f));
			
			Color debrisColor = m_currentBlock.GetComponent<SpriteRenderer>().color;
			debrisColor.a = 1f;
			
			SpawnFallingDebris(debrisCenterX, m_currentBlock.transform.position.y, cutWidth, debrisColor);
		}
		
		// Anchor this chopped block
		m_currentWidth = remainingWidth;
		m_previousBlock = m_currentBlock;
		
		m_score++;
		UpdateGameplayZoomTarget();
		UpdateUI();
		// The camera follows the top block's x at once, but follows its y only after more than
		// five blocks are placed.
		m_cameraTargetPos = new Vector3(m_previousBlock.transform.position.x, m_score > 5 ? m_previousBlock.transform.position.y : 0.0f, -10f);
		
		SpawnNewBlock();
	}

	void SpawnNewBlock()
	{
		// The block spawns at x 0; UpdateSlidingBlock moves it onto the swing path on the next
		// active frame.
		m_currentBlock = CreateBlock($"Block {m_score + 1}", GetBlockColor(), m_towerContainer);
		
		float spawnY = m_previousBlock.transform.position.y + blockHeight;
		
		m_currentBlock.transform.position = new Vector3(0, spawnY, 0);
		SetBlockSize(m_currentBlock, m_currentWidth, blockHeight);
		
		// Coloring and fading block
		float fadeDuration = SECS_PER_BEAT / 2f;
		
		// The fade lasts half a beat (0.4 s). TopTowerY, set just after, is shared by every
		// DebrisOptimizer as its reference for sleeping.
		StartCoroutine(FadeInBlock(m_currentBlock, fadeDuration));
		
		// Setup physics optimizer
		DebrisOptimizer.TopTowerY = m_currentBlock.transform.position.y;
	}

	void SpawnFallingDebris(float x, float y, float width, Color color)
	{
		// Split into multiple debris pieces depending on the width, so they don't look stretched
		// Blocks with width less than 40% of their height should split
		int numPieces = 1;
		float heightThreshold = blockHeight * 0.4f;
		if (width < heightThreshold)
		{
			// Example with blockHeight 0.5: the threshold is 0.2, so a 0.15-wide cut becomes
			// ceil(1.33) = 2 pieces 0.25 tall, and a 0.06 cut becomes ceil(3.33) = 4 pieces 0.125
			// tall, capped at 4.
			numPieces = Mathf.Clamp(Mathf.CeilToInt(heightThreshold / width), 1, 4);
		}
		
		float pieceHeight = blockHeight / numPieces;
		float bottomOfCut = y - (blockHeight * 0.5f);
		
		for (int i = 0; i < numPieces; i++)
		{
			// Distribute from bottom up
			float pieceY = bottomOfCut + (pieceHeight * 0.5f) + (i * pieceHeight);
			
			GameObject debris = CreateBlock($"Debris {i + 1}", color, m_debrisContainer);
			debris.transform.position = new Vector3(x, pieceY, 0);
			SetBlockSize(debris, width, pieceHeight);
			AddBlockCollider(debris);
			
			// Each piece falls at triple gravity with a random spin, and later freezes through
			// DebrisOptimizer.
			Rigidbody2D rb = debris.AddComponent<Rigidbody2D>();
			rb.gravityScale = 3.0f;
			rb.AddTorque(Random.Range(-50f, 50f)); // Spin the piece
			
			// Auto-sleep physics when offscreen/resting
			debris.AddComponent<DebrisOptimizer>();
		}
	}

	/// <summary>
	/// Grows the new block's width from 0 and fades its alpha from 0 to 1 on an ease-out curve,
	/// using the color and size captured at the start as targets.
	/// </summary>
	IEnumerator FadeInBlock(GameObject block, float duration)
	{
		var sr = block.GetComponent<SpriteRenderer>();
		if (sr == null) yield break;
		
		Color startCol = sr.color;
		Vector2 targetSize = sr.size;
		
		// Start fully transparent
		sr.color = new Color(startCol.r, startCol.g, startCol.b, 0f);
		sr.size = new Vector2(0f, targetSize.y);
		
		float elapsed = 0f;
		while (elapsed < duration)
		{
			if (block == null) yield break; // safety check in case block was destroyed immediately
			
			elapsed += Time.deltaTime;
			float t = Mathf.Clamp01(elapsed / duration);
			
			// Ease out for a crisp "snap" feel
			float easeOut = 1f - (1f - t) * (1f - t);
			
			sr.color = new Color(startCol.r, startCol.g, startCol.b, easeOut);
			// A block chopped or dropped meanwhile has its collider and keeps the width it was given.
			if (block.GetComponent<BoxCollider2D>() == null)
				sr.size = new Vector2(targetSize.x * easeOut, targetSize.y);
			
			yield return null;
		}
		
		if (block != null)
		{
			sr.color = new Color(startCol.r, startCol.g, startCol.b, 1f);
			if (block.GetComponent<BoxCollider2D>() == null)
				sr.size = targetSize;
		}
	}

	void DropMissedBlock(float songTime)
	{
		if (m_currentBlock == null)
		{
			return;
		}

        // Add physics
        AddBlockCollider(m_currentBlock);
		// The collider is added from the block's current sprite size, so the thrown block can
		// strike the tower and ground.
		Rigidbody2D rb = m_currentBlock.AddComponent<Rigidbody2D>();
		rb.gravityScale = 3.0f;
        
        // Drop towards the nearest side relative to center (0)
        bool cursorAtLeft = (Mathf.FloorToInt(songTime / SECS_PER_BEAT + 0.5f) % 2 == 0);
		
		// An even floor of songTime / SECS_PER_BEAT + 0.5 is the rising half of PingPong in
		// GetSlidingOffsetAtTime, when the block moves right, so it is thrown right; an odd floor
		// throws it left. The speed 2 × swingWidth / 0.8 (12.5 with defaults) matches the block's
		// own sweep.
		float throwSpeed = (swingWidth * 2f) / SECS_PER_BEAT; // Normalized mapping to physics speed
		float throwX = cursorAtLeft ? throwSpeed : -throwSpeed;
		rb.linearVelocity = new Vector2(throwX, 2f);
		rb.AddTorque(-throwX);
		
		m_currentBlock.AddComponent<DebrisOptimizer>();
	}

	/// <summary>
	/// Example with blockHeight 0.5 and score 20: the top block sits at 7 with its top at 7.25,
	/// giving a total height of 10.5, a center of 2.0 and a size of max(5, 6.75) = 6.75. At 16:9
	/// the half width is then 12, so the camera moves 6 left and the tower sits right of center.
	/// </summary>
	void FrameCompletedTower()
	{
		if (m_score > 5 && m_previousBlock != null)
		{
			// Calculate bounds from the cutoff off-screen bottom (-3.25) to the peak block's top
			float bottomOfSmashed = -3.25f;
			float currentTopY = m_previousBlock.transform.position.y + (blockHeight * 0.5f);
			float totalHeight = currentTopY - bottomOfSmashed;
			
			float newCenterY = bottomOfSmashed + (totalHeight * 0.5f);
			
			float targetSize = Mathf.Max(minOrthoSize, totalHeight * 0.5f + 1.5f);
			m_cameraTargetOrthoSize = targetSize * m_aspectRatioSizeMultiplier;
			m_cameraTargetPos = new Vector3(0f, newCenterY, -10f);
		}
		else
		{
			UpdateCameraTarget();
		}

		// Add horizontal shift then translate by the actual content mid coordinate
		float halfWidth = GetContentHalfWidth(m_cameraTargetOrthoSize);

		m_cameraTargetPos = new Vector3(m_cameraTargetPos.x - halfWidth * 0.5f, m_cameraTargetPos.y, -10f);
	}

	Color GetBlockColor()
	{
		// Tight monochromatic palette
		float lightness = Random.Range(0.7f, 0.8f);
		// Hue and saturation are fixed and the value ranges from 0.7 to 0.8, giving slight shade
		// differences between blocks.
		Color blockColor = Color.HSVToRGB(0.595f, 0.232f, lightness);
		blockColor.a = 1f;
		
		return blockColor;
	}

	GameObject CreateBlock(string name, Color col, GameObject parent = null)
	{
		GameObject block = new GameObject(name);
		block.transform.SetParent(parent ? parent.transform : null);

		SpriteRenderer sr = block.AddComponent<SpriteRenderer>();
		sr.sprite = blockSprite;
        sr.color = col;
        // In sliced draw mode sr.size, not the scale, sets the drawn size; SetBlockSize and
        // AddBlockCollider both work through it.
        sr.drawMode = SpriteDrawMode.Sliced;
		
		// Collider is now handled manually where needed (e.g. placed blocks and debris)
		
		block.transform.localScale = Vector3.one;
		return block;
	}

	void SetBlockSize(GameObject block, float width, float height)
	{
		SpriteRenderer sr = block.GetComponent<SpriteRenderer>();
		if (sr == null)
		{
			return;
		}

		sr.size = new Vector2(width, height);
		// Ensure local scale stays 1 so it physically renders/collides at its exact pixel size
		block.transform.localScale = Vector3.one; 
	}

	/// <summary>
	/// The collider size is copied from the sprite's current size, so call this after SetBlockSize;
	/// each call adds another BoxCollider2D.
	/// </summary>
	BoxCollider2D AddBlockCollider(GameObject block)
	{
		BoxCollider2D col = block.AddComponent<BoxCollider2D>();
		SpriteRenderer sr = block.GetComponent<SpriteRenderer>();
		if (sr != null)
		{
			col.size = sr.size;
		}
		return col;
	}

	void UpdateUI()
	{
		if (counterText != null)
		{
			counterText.text = m_score.ToString();
		}
	}

	/// <summary>
	/// Stops the lesson and sets the default kit, then reloads the kit recorded in DelayedStart
	/// before fading out of the scene.
	/// </summary>
	public void GoBackToMenu()
	{
        Elronia2.GetInstance().StopLesson();
        Elronia2.GetInstance().SetDrumkit(null); // use default kit

        // Restore previous selected drumkit
        if (!string.IsNullOrEmpty (m_last_used_kit))
        {
			Elronia2.GetInstance().LoadDrumkit(m_last_used_kit);
        }

		GetComponent<SceneFader>().FadeToScene();
	}

    private void SetHUDAlpha(float alpha)
    {
        if (m_hudCanvasGroup != null)
        {
            m_hudCanvasGroup.alpha = alpha;
        }
    }

    private void TriggerHUDFade(float targetAlpha)
    {
        if (m_hudFadeRoutine != null) StopCoroutine(m_hudFadeRoutine);
        // The HUD fade reuses panelSlideDuration as its length, and starts only while this object
        // is active.
        if (gameObject.activeInHierarchy) m_hudFadeRoutine = StartCoroutine(FadeHUDRoutine(targetAlpha, panelSlideDuration));
    }

    private IEnumerator FadeHUDRoutine(float targetAlpha, float duration)
    {
        if (m_hudCanvasGroup == null) yield break;
        
        float startAlpha = m_hudCanvasGroup.alpha;
        float elapsed = 0f;
        
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / duration;
            float smoothT = Mathf.SmoothStep(0f, 1f, t);
            SetHUDAlpha(Mathf.Lerp(startAlpha, targetAlpha, smoothT));
            yield return null;
        }
        SetHUDAlpha(targetAlpha);
    }

    private void TriggerIntroFadeOut(float duration = 0.3f)
    {
        // An inactive panel has nothing to fade.
        if (introPanel == null || !introPanel.activeSelf) return;
        if (m_introFadeRoutine != null) StopCoroutine(m_introFadeRoutine);

        CanvasGroup cg = introPanel.GetComponent<CanvasGroup>();
        if (cg == null) cg = introPanel.AddComponent<CanvasGroup>();

        m_introFadeRoutine = StartCoroutine(FadePanelRoutine(cg, 1f, 0f, duration, () => 
        {
            introPanel.SetActive(false);
            cg.alpha = 1f; // Reset for next time
        }));
    }

    /// <summary>
    /// A linear fade, unlike the SmoothStep used for slides and the HUD; onComplete runs only if
    /// the routine reaches its end without being stopped.
    /// </summary>
    private IEnumerator FadePanelRoutine(CanvasGroup cg, float startAlpha, float targetAlpha, float duration, System.Action onComplete = null)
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
	/// Keeps the popup reference so IsLeaderboardShowing can block restarts while the popup is
	/// open.
	/// </summary>
	public async void LeaderboardPressed(GameObject go)
	{
		GameObject popup = go.GetComponent<PopupOpener>().Open();
		m_leaderboardPopup = popup;

		await popup.GetComponent<LeaderboardPanel>().ShowLeaderboard(GetMinigameId());
	}

	// Debris Optimization class for putting tower pieces to sleep
	public class DebrisOptimizer : MonoBehaviour
	{
		/// <summary>
		/// Shared by all instances and updated by SpawnNewBlock to each new block's y.
		/// </summary>
		public static float TopTowerY = 0f;
		public static float ActivePhysicsRange = 3f; // How far below the top of the tower it stays active
		
		private Rigidbody2D m_rb;
		private float m_sleepThreshold = 0.02f;
		private float m_timeToSleep = 1.0f;
		private float m_checkTimer = 0f;
		
		void Awake()
		{
			m_rb = GetComponent<Rigidbody2D>();
		}
		
		/// <summary>
		/// Freezes a piece once it is at least ActivePhysicsRange below TopTowerY and both its
		/// linear and angular speed stay under 0.02 for a continuous second; any faster frame
		/// resets the timer. Once frozen, the body is kinematic and the component disables itself.
		/// </summary>
		void Update()
		{
			if (m_rb == null || m_rb.bodyType == RigidbodyType2D.Kinematic) return;
			
			// Keep physics active if it hasn't fallen deeply below the active tower margin
			if (TopTowerY - transform.position.y < ActivePhysicsRange)
			{
				m_checkTimer = 0f;
				return;
			}
			
			// Put to sleep if resting completely without excessive spin
			if (m_rb.linearVelocity.magnitude < m_sleepThreshold && Mathf.Abs(m_rb.angularVelocity) < m_sleepThreshold)
			{
				m_checkTimer += Time.deltaTime;
				if (m_checkTimer >= m_timeToSleep)
				{
					m_rb.linearVelocity = Vector2.zero;
					m_rb.angularVelocity = 0f;
					m_rb.bodyType = RigidbodyType2D.Kinematic;
					this.enabled = false; // Stop running update loop
				}
			}
			else
			{
				m_checkTimer = 0f;
			}
		}
	}
}
