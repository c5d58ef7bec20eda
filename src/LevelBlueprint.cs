/*
 * Runs one timed round of a minigame. It moves from an intro menu, through a camera settle and a
 * countdown paced by the metronome's song time, to a play period where Space raises the score and
 * any other key flashes the screen, and ends on a game-over panel that records a new high score.
 * Update drives most of this: it waits for loading, leaves the scene on Escape or disconnect,
 * turns firm hand hits into restarts, steps the countdown, eases the camera and ticks the timer.
 * RestartGame resets state and starts StartSequenceRoutine, which arms the countdown. Each
 * animation stores its coroutine handle so that a new slide, fade or pop first stops the one
 * running.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.Collections;

public class LevelBlueprint : MonoBehaviour {

    [Header("Game")]
    public float gameDuration = 60f;
    public bool enableKeyboardControls = true;

    [Header("UI References")]
    public CanvasScaler m_canvas_scaler;
    public TextMeshProUGUI timerText;
    public TextMeshProUGUI counterText;
    public TextMeshProUGUI countdownText;
    public Image m_death_flash;
    public CanvasGroup m_hudCanvasGroup;
    public GameObject introPanel;
    public GameObject gameOverPanel;
    public GameObject gameOverNormalTitle;
    public GameObject gameOverNewHighScoreTitle;
    public Button playAgainButton;
    public TextMeshProUGUI introHighScoreText;
    public TextMeshProUGUI gameOverScoreText;
    public TextMeshProUGUI gameOverHighScoreText;
    public Image timerProgressRing;

    [Header("Camera Logic")]
    public float minOrthoSize = 5f;
    public float cameraSmoothSpeed = 4f;

    [Header("UI Transitions")]
    public float panelSlideDuration = 0.5f;
    public float panelOffscreenOffset = -2500f; // Distance panels slide off-screen horizontally

    private int m_score;
    private float m_timer;
    private bool m_gameActive = false;
    private bool m_gameEnded = false;
    private GameObject m_leaderboardPopup;
    /// <summary>
    /// High score read in PrepareBoard; EndGame compares the final score against it, and it is
    /// shown on the intro and game-over panels.
    /// </summary>
    private uint m_startHighScore;
    private bool m_highScoreBeaten;
    
    private bool m_inMenuState = true;
    /// <summary>
    /// Restarts need m_canRestart and, for drum hits, m_canStickRestart as well; RestartGame clears
    /// both and StartSequenceRoutine sets them again.
    /// </summary>
    private bool m_canRestart = true;
    private bool m_canStickRestart = true;

    private Vector3 m_cameraTargetPos;
    private float m_cameraTargetOrthoSize;
    private float m_aspectRatioSizeMultiplier = 1.0f;

    private RectTransform m_introPanelRect;
    private RectTransform m_gameOverPanelRect;
    private Vector2 m_introPanelPosOnScreen;
    private Vector2 m_gameOverPanelPosOnScreen;
    private Coroutine m_introSlideRoutine;
    private Coroutine m_gameOverSlideRoutine;

    private Coroutine m_hudFadeRoutine;
    private bool m_canPlay = false;

    private Coroutine m_introFadeRoutine;
    /// <summary>
    /// -2 is idle and matches no branch in Update; StartSequenceRoutine sets 0, and Update steps it
    /// up to 5 as song time passes.
    /// </summary>
    private int m_countdownPhase = -2;
    private Coroutine m_popCoroutine;
    private Coroutine m_startDelayRoutine;
    private bool m_did_start = false;
    /// <summary>
    /// Kit that was active before this scene replaced it, loaded again by GoBackToMenu.
    /// </summary>
    private string m_last_used_kit;

    private bool IsLeaderboardShowing() => m_leaderboardPopup != null && m_leaderboardPopup.activeInHierarchy;

    private string GetMinigameId() => "BLUEPRINT";

    /// <summary>
    /// Called at the end of Start; m_did_start is one of the conditions Update waits on before
    /// leaving the loading state. The two sounds loaded here are played by EndGame and unloaded in
    /// OnDestroy.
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

        // Screens narrower than 16:9 match the canvas to width and grow the camera size by
        // target_ar / screen_ar. On a 4:3 screen (1.333) the multiplier is 1.333, so a size of 5
        // becomes 6.67 and the visible width is 2 * 6.67 * 1.333 = 17.8, the same as at 16:9 with
        // size 5. Wider screens match height and keep 1.
        float screen_ar = (float)Screen.width / (float)Screen.height;
        float target_ar = 1.7777778f;

        m_canvas_scaler.matchWidthOrHeight = ((screen_ar < target_ar)? 0f : 1f);
        m_aspectRatioSizeMultiplier = ((screen_ar < target_ar)? target_ar / screen_ar : 1f);

        // The anchored positions set in the scene become the on-screen targets for later slides,
        // so they must be read here, before any slide moves the panels.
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
        m_inMenuState = true;
        
        PrepareBoard();

        // Snaps the camera to its target so the first frames do not ease in from wherever the
        // scene placed it.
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

        DelayedStart();
    }

    void OnDestroy()
    {
        // Undoes the hand-distance setting that ShowIntroScreen turns off and stops the metronome
        // that StartSequenceRoutine starts.
        Elronia2.GetInstance().SetCheckHandDistance(true);
        Elronia2.GetInstance().StopMetronome();
        Elronia2.GetInstance().UnloadSfx("game_over.wav");
        Elronia2.GetInstance().UnloadSfx("game_over_nhs.wav");
    }

    void Update()
    {
        // SceneFader.s_ready_to_go is static. While it is false, every frame returns here until
        // DelayedStart has run, no drum kit is loading and voice loading reports 100.
        if (!SceneFader.s_ready_to_go)
        {
            if (!m_did_start || 
                Elronia2.GetInstance().IsDrumkitLoading() || 
                Elronia2.GetInstance().GetVoiceLoadingProgress() != 100)
            {
                return;
            }

            SceneFader.s_ready_to_go = true;
            // Runs PrepareBoard again now that loading is done, so the high score is read again
            // before the intro shows it.
            PrepareBoard();

            ShowIntroScreen(instant: true);
        }

        if (!Elronia2.GetInstance().IsConnected() || Input.GetKeyDown(KeyCode.Escape))
        {
            GoBackToMenu();
        }

        if (!IsLeaderboardShowing()) 
        {
            // Drum-hit restarts work only in the menu or after the game ends, only while both
            // restart flags are set, and never while the leaderboard popup is active. The first
            // firm left- or right-hand hit restarts the game and returns, so the rest of the queue
            // is not read this frame.
            if ((m_inMenuState || m_gameEnded) && m_canRestart && m_canStickRestart) 
            {
                foreach (Elronia2.Hit hit in Elronia2.GetInstance().GetHitQueue()) 
                {
                    if ((hit.limb == Elronia2.Limb.LEFT_HAND || hit.limb == Elronia2.Limb.RIGHT_HAND) && hit.speed >= Constants.FIRM_HIT_SPEED_THRESHOLD) 
                    {
                        RestartGame();
                        return;
                    }
                }
            }
        }

        if (!m_canPlay) 
        {
            // With a 0.75 s step the pops come at song time 0 ("3"), 0.75 ("2") and 1.5 ("1"). The
            // text is cleared at 2.0625 and "GO!" shows at 2.25, or as soon as song time reads 0.1
            // or less. Only "GO!" enables play and the timer.
            float delay = 0.75f;
            
            float song_time = Elronia2.GetInstance().GetSongTimeClient();
            if (m_countdownPhase == 0 && song_time >= 0f)
            {
                TriggerPop("3", 2.5f);
                m_countdownPhase = 1;
            }
            else if (m_countdownPhase == 1 && song_time >= delay) 
            {
                TriggerPop("2", 2.5f);
                m_countdownPhase = 2;
            }
            else if (m_countdownPhase == 2 && song_time >= delay * 2)
            {
                TriggerPop("1", 2.5f);
                m_countdownPhase = 3; 
            }
            else if (m_countdownPhase == 3 && song_time >= delay * 2.75f)
            {
                countdownText.text = "";
                m_countdownPhase = 4;
            }
            else if (m_countdownPhase == 4 && (song_time >= (delay * 3) || song_time <= 0.1f))
            {
                TriggerPop("GO!", 3.5f);
                m_countdownPhase = 5;
                m_canPlay = true;
                m_gameActive = true;
                StartCoroutine(HideGoRoutine());
            }
        }

        // Lerp by deltaTime * speed closes a fixed share of the remaining gap each frame. At 60
        // fps with speed 4, that is about 6.7% per frame, so the camera slows as it nears the
        // target. Z is always forced to -10.
        float camX = Mathf.Lerp(Camera.main.transform.position.x, m_cameraTargetPos.x, Time.deltaTime * cameraSmoothSpeed);
        float camY = Mathf.Lerp(Camera.main.transform.position.y, m_cameraTargetPos.y, Time.deltaTime * cameraSmoothSpeed);
        Camera.main.transform.position = new Vector3(camX, camY, -10f);
        Camera.main.orthographicSize = Mathf.Lerp(Camera.main.orthographicSize, m_cameraTargetOrthoSize, Time.deltaTime * cameraSmoothSpeed);

        // After the game ends only the camera keeps easing; input, the timer and the HUD text stop
        // changing.
        if (m_gameEnded) 
        {
            return;
        }

        HandleInput();

        if (m_gameActive)
        {
            // EndGame sets m_gameEnded, so the early return above means it runs once per round.
            // UpdateUI still runs this frame, and it shows the timer clamped at 0.
            m_timer -= Time.deltaTime;
            if (m_timer <= 0f)
            {
                EndGame();
            }
            
            UpdateUI();
        }
    }

    /// <summary>
    /// Resets the per-round values but leaves m_inMenuState and the restart flags to the caller.
    /// The countdown text alpha is set back to 1 because a pop or the GO fade may have left it
    /// lower.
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
        countdownText.text = "";
        Color col = countdownText.color;
        col.a = 1f;
        countdownText.color = col;

        m_startHighScore = Elronia2.GetInstance().GetMinigameScore(GetMinigameId());
        
        UpdateUI();
        UpdateCameraTarget();
    }

    /// <summary>
    /// The flags are cleared first, so further hits or calls are rejected until
    /// StartSequenceRoutine finishes. Any earlier start routine is stopped so that two cannot both
    /// arm the countdown.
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

        m_gameActive = false;
        m_canPlay = false;
        m_countdownPhase = -2;
        m_score = 0;
        m_timer = gameDuration;
        m_gameEnded = false;

        UpdateUI();
        // With m_gameEnded now false the target X returns to 0, so after a game over
        // StartSequenceRoutine waits while the camera travels back from its offset.
        UpdateCameraTarget();

        TriggerIntroFadeOut();

        if (gameOverPanel != null && gameOverPanel.activeSelf) 
        {
            // Slides the game-over panel out by panelOffscreenOffset and deactivates it once it
            // arrives.
            TriggerSlide(m_gameOverPanelRect, m_gameOverPanelPosOnScreen + new Vector2(panelOffscreenOffset, 0), true, ref m_gameOverSlideRoutine);
        }

        TriggerHUDFade(1f);

        if (m_death_flash != null)
        {
            Color col = m_death_flash.color;
            col.a = 0f;
            m_death_flash.color = col;
        }

        PrepareBoard();

        m_startDelayRoutine = StartCoroutine(StartSequenceRoutine());
    }

    /// <summary>
    /// Waits until the camera is within 0.15 of its target in X, Y and orthographic size. It then
    /// starts the metronome, waits for song time to read below 0.1, and only then arms the
    /// countdown and allows restarts again.
    /// </summary>
    IEnumerator StartSequenceRoutine()
    {
        yield return new WaitUntil(() => {
            Vector3 cam_pos = Camera.main.transform.position;
            bool pos_reached = Mathf.Abs(cam_pos.x - m_cameraTargetPos.x) < 0.15f &&
                            Mathf.Abs(cam_pos.y - m_cameraTargetPos.y) < 0.15f;
            bool ortho_reached = Mathf.Abs(Camera.main.orthographicSize - m_cameraTargetOrthoSize) < 0.15f;
            return pos_reached && ortho_reached;
        });

        Elronia2.GetInstance().StartMetronomeNoSave(80f, false, true);
        
        yield return new WaitUntil(() => Elronia2.GetInstance().GetSongTimeClient() < 0.1f );

        m_countdownPhase = 0;
        m_canRestart = true;
        m_canStickRestart = true;
    }

    /// <summary>
    /// The instant path snaps the panel, HUD alpha and camera into place; otherwise the panel
    /// slides in and the HUD fades out over panelSlideDuration.
    /// </summary>
    void ShowIntroScreen(bool instant = false)
    {
        Elronia2.GetInstance().SetCheckHandDistance(false);

        m_gameActive = false;
        m_gameEnded = false;
        m_canPlay = false;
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

        if (instant) 
        {
            SetHUDAlpha(0f);
        } 
        else
        {
            TriggerHUDFade(0f);
        }

        if (instant) 
        {
            Camera.main.transform.position = m_cameraTargetPos;
            Camera.main.orthographicSize = m_cameraTargetOrthoSize;
        }
    }

    void SetEndGameScoreText(int score) 
    {
        // Once the high score is beaten, the new score is also shown as the high score, because
        // m_startHighScore still holds the old value.
        uint high_score = m_highScoreBeaten ? (uint)score : m_startHighScore;
        if (gameOverScoreText != null)
        {
            gameOverScoreText.text = score.ToString();
        }
        if (gameOverHighScoreText != null) 
        {
            gameOverHighScoreText.text = high_score.ToString();
        }
    }

    void EndGame()
    {
        m_gameActive = false;
        m_gameEnded = true;
        m_canPlay = false;
        m_inMenuState = true;
        m_canRestart = true;
        // Restart is allowed at once, but drum hits stay ignored until GameOverSequenceRoutine
        // sets m_canStickRestart after 1.5 s. Direct RestartGame calls check only m_canRestart.
        m_canStickRestart = false;
        UpdateCameraTarget();

        TriggerHUDFade(0f);
        
        // Only a strictly higher score is registered; a tie keeps the normal title and sound.
        if (m_score > m_startHighScore) 
        {
            Elronia2.GetInstance().RegisterMinigameScore(GetMinigameId(), (uint)m_score, false, false);
            m_highScoreBeaten = true;
        }

        Elronia2.GetInstance().PlaySfx(m_highScoreBeaten ? "game_over_nhs.wav" : "game_over.wav", 0.15f);

        SetEndGameScoreText(m_score);

        if (gameOverNormalTitle != null)
            gameOverNormalTitle.SetActive(!m_highScoreBeaten);
        if (gameOverNewHighScoreTitle != null) 
            gameOverNewHighScoreTitle.SetActive(m_highScoreBeaten);
        
        if (gameOverPanel != null)
        {
            gameOverPanel.SetActive(true);
            // Placing the panel at the offscreen offset first makes it always slide in from the
            // same side, whatever position it was left in.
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
    /// The tracker is passed by ref so the caller's field holds the new handle. If the panel is
    /// inactive the old slide is still stopped, but no new one starts.
    /// </summary>
    void TriggerSlide(RectTransform panel, Vector2 targetPos, bool disableOnComplete, ref Coroutine tracker)
    {
        if (tracker != null) 
        {
            StopCoroutine(tracker);
        }

        if (panel.gameObject.activeInHierarchy) 
        {
            tracker = StartCoroutine(SlidePanelRoutine(panel, targetPos, disableOnComplete));
        }
    }

    IEnumerator SlidePanelRoutine(RectTransform panel, Vector2 targetPos, bool disableOnComplete)
    {
        Vector2 startPos = panel.anchoredPosition;
        float elapsed = 0f;

        // SmoothStep eases both ends of the slide. The last frame can push t past 1, and the
        // assignment after the loop puts the panel exactly on the target.
        while (elapsed < panelSlideDuration) {
            elapsed += Time.deltaTime;
            float t = elapsed / panelSlideDuration;
            float smoothT = Mathf.SmoothStep(0f, 1f, t); // Eases in and out smoothly
            panel.anchoredPosition = Vector2.Lerp(startPos, targetPos, smoothT);
            yield return null;
        }

        panel.anchoredPosition = targetPos;

        if (disableOnComplete) 
        {
            panel.gameObject.SetActive(false);
        }
    }

    void UpdateCameraTarget() 
    {
        float currentX = 0f;
        float currentY = 0f;

        // The orthographic size depends only on the aspect multiplier, not on game state.
        m_cameraTargetOrthoSize = minOrthoSize * m_aspectRatioSizeMultiplier;

        if (m_gameEnded) 
        {
            // After a game over the camera shifts left by half of size * aspect. With size 5 at
            // 16:9 that is 5 * 1.778 * 0.5 = 4.44 units, a quarter of the visible width.
            currentX = -((m_cameraTargetOrthoSize * Camera.main.aspect) * 0.5f);
        }

        m_cameraTargetPos = new Vector3(currentX, currentY, -10f);
    }

    void HandleInput()
    {
        // Space adds a point and returns, so it never flashes. Any other key pressed that frame
        // starts a new flash coroutine, and earlier flashes are not stopped.
        if (!m_canPlay || !enableKeyboardControls) return;

        if (Input.GetKeyDown(KeyCode.Space))
        {
            m_score++;
            UpdateUI();
            return;
        }

        if (Input.anyKeyDown)
        {
            StartCoroutine(DoDeathFlash());
        }
    }

    void UpdateUI()
    {
        // "0000" pads the score to four digits (7 shows "0007"). "00.0" shows 5.27 s as "05.3".
        // The ring fills as time runs down: 45 s left of 60 gives 0.25.
        counterText.text = m_score.ToString("0000");
        timerText.text = Mathf.Max(0f, m_timer).ToString("00.0");
        
        timerProgressRing.fillAmount = 1f - (m_timer / gameDuration);
    }

    public void GoBackToMenu()
    {
        // Clears this scene's kit and, when a previous kit name was saved, loads it again before
        // fading out.
        Elronia2.GetInstance().SetDrumkit(null);
        if (!string.IsNullOrEmpty(m_last_used_kit))
        {
            Elronia2.GetInstance().LoadDrumkit(m_last_used_kit);
        }

        GetComponent<SceneFader>().FadeToScene();
    }

    IEnumerator DoDeathFlash()
    {
        float flashDuration = 0.05f;
        float decayDuration = 0.2f;
        Color col = m_death_flash.color;
        
        float t = 0;
        // Alpha rises to 0.9 over 0.05 s on a squared curve, so most of the rise comes late.
        while (t < flashDuration)
        {
            float lerpRatio = t / flashDuration;
            col.a = Mathf.Lerp(0f, 0.9f, lerpRatio * lerpRatio); 
            m_death_flash.color = col;
            yield return null;
            t += Time.deltaTime;
        }
        col.a = 0.9f;
        m_death_flash.color = col;

        t = 0;
        // The fall uses a square root, so most of the drop is early: halfway through the 0.2 s,
        // alpha is 0.9 * (1 - 0.707), about 0.26.
        while (t < decayDuration)
        {
            float linear = t / decayDuration;
            col.a = Mathf.Lerp(0.9f, 0f, Mathf.Sqrt(linear));
            m_death_flash.color = col;
            yield return null;
            t += Time.deltaTime;
        }

        col.a = 0f;
        m_death_flash.color = col;
    }

    void TriggerPop(string text, float scale)
    {
        countdownText.text = text;
        // Stops any running pop so that only one coroutine writes the countdown text's scale and
        // alpha.
        if (m_popCoroutine != null) 
        {
            StopCoroutine(m_popCoroutine);
        }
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
            // Cubic ease-out: at t = 0.5 smoothT is 0.875, so a pop starting at 2.5 is at scale
            // 1.19. The lines after the loop snap the text to scale 1 and full alpha.
            float smoothT = 1f - Mathf.Pow(1f - t, 3f);
            
            textElement.rectTransform.localScale = Vector3.Lerp(Vector3.one * startScale, Vector3.one, smoothT);
            
            col.a = Mathf.Lerp(0f, 1f, smoothT);
            textElement.color = col;

            yield return null;
        }

        textElement.rectTransform.localScale = Vector3.one;
        col.a = 1f;
        textElement.color = col;
    }

    IEnumerator HideGoRoutine()
    {
        // Holds "GO!" for 0.5 s, then fades it at 3 alpha per second, about a third of a second.
        // It then clears the text and restores alpha 1 so the next pop starts visible.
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

    void SetHUDAlpha(float alpha) 
    {
        if (m_hudCanvasGroup != null) 
        {
            m_hudCanvasGroup.alpha = alpha;
        }
    }

    /// <summary>
    /// HUD fades use panelSlideDuration so they keep time with the panel slides. Nothing starts
    /// while this object is inactive.
    /// </summary>
    void TriggerHUDFade(float targetAlpha) 
    {
        if (m_hudFadeRoutine != null) 
        {
            StopCoroutine(m_hudFadeRoutine);
        }

        if (gameObject.activeInHierarchy) 
        {
            m_hudFadeRoutine = StartCoroutine(FadeHUDRoutine(targetAlpha, panelSlideDuration));
        }
    }

    IEnumerator FadeHUDRoutine(float targetAlpha, float duration) 
    {
        if (m_hudCanvasGroup == null) yield break;
        
        // Starting from the current alpha lets a fade that replaces a stopped one go on from where
        // that one left off.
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

    /// <summary>
    /// Runs only while the intro panel is active. It adds a CanvasGroup if the panel lacks one,
    /// fades it linearly to 0, then deactivates the panel and resets alpha to 1 so it is opaque
    /// next time it is shown.
    /// </summary>
    void TriggerIntroFadeOut(float duration = 0.3f) 
    {
        if (introPanel != null && introPanel.activeSelf) 
        {
            if (m_introFadeRoutine != null) 
            {
                StopCoroutine(m_introFadeRoutine);
            }
            
            CanvasGroup cg = introPanel.GetComponent<CanvasGroup>();
            if (cg == null) 
                cg = introPanel.AddComponent<CanvasGroup>();
            
            m_introFadeRoutine = StartCoroutine(FadePanelRoutine(cg, 1f, 0f, duration, () => {
                introPanel.SetActive(false);
                cg.alpha = 1f;
            }));
        }
    }

    IEnumerator FadePanelRoutine(CanvasGroup cg, float startAlpha, float targetAlpha, float duration, System.Action onComplete = null) 
    {
        float elapsed = 0f;
        // The start alpha is set before the first wait, so the fade begins from a known value
        // whatever alpha was showing.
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

    public async void LeaderboardPressed(GameObject go) 
    {
        GameObject popup = go.GetComponent<PopupOpener>().Open();
        // Keeping the popup lets IsLeaderboardShowing block restarts for as long as it stays
        // active.
        m_leaderboardPopup = popup;
        await popup.GetComponent<LeaderboardPanel>().ShowLeaderboard(GetMinigameId());
    }
}
