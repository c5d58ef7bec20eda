/*
 * Runs a timed drumming speed challenge: the player picks one of six limb patterns and presses
 * Start, and the first hard hit starts a 60-second countdown. Each hit with the expected limb
 * advances the pattern, raises the counter and adds to a per-second bin drawn as a bar graph.
 * Start registers BeginDrumkit as the drumkit callback with Elronia2 and loads a kit. That
 * callback reads camera offsets from the kit's .a2s data and switches the scene between sprite-kit
 * and mesh-kit visuals. Update holds off until loading is finished, then drains Elronia2's hit
 * queue each frame while a round is armed or running.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>
/// HomePressed fetches this SceneFader with GetComponent to fade out of the scene.
/// </summary>
[RequireComponent(typeof(SceneFader))]
public class Level02 : MonoBehaviour
{
    public CanvasScaler m_canvas_scaler;
    public GameObject m_pillar_blocker_left;
    public GameObject m_pillar_blocker_right;
    public GameObject m_letterbox_blocker_top;
    public GameObject m_letterbox_blocker_bottom;

    /// <summary>
    /// Overwritten in BeginDrumkit from the kit file's extension, so any value set in the inspector
    /// lasts only until a kit loads.
    /// </summary>
    public bool m_use_spritekit;
    public Light m_light;
    public Drumkit m_drumkit;
    public SpriteKit m_spritekit;
    public Volume m_postprocessing;
    public VolumeProfile m_drumkit_ppp;
    public VolumeProfile m_spritekit_ppp;
    public TMP_Text m_text;

    [Header("WFD")]
    public Button m_start_button;
    public TMP_Text m_title_text;
    public TMP_Text m_waiting_text;
    public TMP_Text m_timer_text;
    public TMP_Text m_counter_text;
    public TMP_Text m_pattern_text;
    public Canvas m_graph_canvas;
    public Sprite m_1x1_sprite;

    private bool   m_did_start = false;
    private float  m_fps_dt = 0.0f;
    private string m_last_used_kit;

    /// <summary>
    /// Stays -1 until the first hit of a round sets it to 60. A round counts as running while this
    /// is above zero or m_waiting_for_hit is true.
    /// </summary>
    private float m_time_left = -1.0f;
    private bool  m_waiting_for_hit = false;
    private int   m_hit_count = 0;
    /// <summary>
    /// Filled in Start; each index must line up with the same index in m_pattern_names.
    /// </summary>
    private Elronia2.Limb[][] m_patterns = new Elronia2.Limb[6][];
    private string[] m_pattern_names =
    {
        "Single Strokes",
        "Double Strokes",
        "Paradiddles",
        "Singles on Feet",
        "Doubles on Feet",
        "Hands & Feet",
    };
    /// <summary>
    /// Set by PatternButtonPressed without a range check, so callers must pass 0 to 5.
    /// </summary>
    private int   m_pattern_idx = 0;
    /// <summary>
    /// Index of the next limb the player must hit in the current pattern; wraps to 0 after the last
    /// step.
    /// </summary>
    private int   m_pattern_pos = 0;
    /// <summary>
    /// Time of the last counted hit, which drives the highlight animation. A negative value turns
    /// the highlight off.
    /// </summary>
    private float m_hit_time = -1.0f;

    private const int NUM_BINS = 60; // 1 bin per "second"
    /// <summary>
    /// One bin and one graph bar per second, NUM_BINS of each.
    /// </summary>
    private int[] m_bins = new int[NUM_BINS];
    /// <summary>
    /// Created in Start; Reset and UpdateGraph index them, so Start must build them before its call
    /// to Reset.
    /// </summary>
    private GameObject[] m_bars = new GameObject[NUM_BINS];

    private void BeginDrumkit(string a2s_name)
    {
        // Parse .a2s camera data
        {
            // When no file can be opened the parse is skipped and the camera offset is left as it
            // was.
            BinaryReader br = SpriteKit.OpenA2s(a2s_name);
            if (br != null)
            {
                byte[] header_bytes = br.ReadBytes(4);
                // Anything other than the 4-byte "A2S0" header skips every read below, and the
                // stream is just closed.
                if (header_bytes[0] == 'A' && header_bytes[1] == '2' && header_bytes[2] == 'S' && header_bytes[3] == '0')
                {
                    bool has_face_keypoints  = (br.ReadByte() != 0);
                    bool has_hands_keypoints = (br.ReadByte() != 0);
                    bool has_feet_keypoints  = (br.ReadByte() != 0);
                    if (has_face_keypoints)
                    {
                        // xy keypoints
                        int num_keypoint_bytes = br.ReadInt32();
                        // Each optional keypoint block is an Int32 byte count followed by that
                        // many bytes, so seeking past the count skips the block.
                        br.BaseStream.Seek(num_keypoint_bytes, SeekOrigin.Current);
                    }
                    if (has_hands_keypoints)
                    {
                        // xy keypoints
                        int num_keypoint_bytes = br.ReadInt32();
                        br.BaseStream.Seek(num_keypoint_bytes, SeekOrigin.Current);
                    }
                    if (has_feet_keypoints)
                    {
                        // xy keypoints
                        int num_keypoint_bytes = br.ReadInt32();
                        br.BaseStream.Seek(num_keypoint_bytes, SeekOrigin.Current);
                    }
                    int num_annotation_bytes = br.ReadInt32();
                    br.BaseStream.Seek(num_annotation_bytes, SeekOrigin.Current);
                    int num_video_clip_bytes = br.ReadInt32();
                    // Skips the video clip plus 8 more bytes, which puts the stream at the four
                    // camera floats.
                    br.BaseStream.Seek(num_video_clip_bytes + 8, SeekOrigin.Current);
                    float cam01_x = br.ReadSingle();
                    float cam01_y = br.ReadSingle();
                    float cam23_x = br.ReadSingle();
                    float cam23_y = br.ReadSingle();
                    // Left-handed mode takes the second pair of camera values; otherwise the first
                    // pair is used.
                    Vector2 camera_offs = Elronia2.GetInstance().GetLefty() ? new Vector2(cam23_x, cam23_y) :
                                                                                new Vector2(cam01_x, cam01_y);
                    Elronia2.GetInstance().ApplyCameraOffset(camera_offs);
                }
                br.Close();
            }
        }

        // Apply different effect styles for each kit
        m_use_spritekit = a2s_name.EndsWith(".a2s");
        // Only names ending in ".a2s" select the sprite kit; any other name takes the mesh-kit
        // path and its delayed camera centring.
        if (m_use_spritekit)
        {
            // Disable the simple camera controller on some scenes
            UnityTemplateProjects.SimpleCameraController cc = Camera.main.gameObject.GetComponent<UnityTemplateProjects.SimpleCameraController>();
            if (cc != null)
                Destroy(cc);
        }
        else
        {
            // Adjust camera offset to perfectly center MeshKit's drums
            StartCoroutine(WaitAndSetMeshKitCameraOffset());
        }

        // Always destroy all drums before reloading
        m_spritekit.UnloadDrumkit();
        // Both kits are emptied before the active one is chosen, so drums from the previous kit
        // never stay loaded.
        m_drumkit.ClearDrums();

        // Configure effects
        m_pillar_blocker_left.SetActive(!m_use_spritekit);
        m_pillar_blocker_right.SetActive(!m_use_spritekit);
        m_letterbox_blocker_top.SetActive(!m_use_spritekit);
        m_letterbox_blocker_bottom.SetActive(!m_use_spritekit);
        m_light.gameObject.SetActive(!m_use_spritekit);
        m_drumkit.gameObject.SetActive(!m_use_spritekit);
        m_spritekit.gameObject.SetActive(m_use_spritekit);
        m_spritekit.m_canvas.gameObject.SetActive(m_use_spritekit);
        bool is16x9 = Mathf.Approximately((float)Screen.width/(float)Screen.height, 16.0f/9.0f);
        // The sprite kit at exactly 16:9 skips clearing the frame; other aspect ratios clear to a
        // solid colour.
        Camera.main.clearFlags = m_use_spritekit && is16x9 ? CameraClearFlags.Nothing : CameraClearFlags.SolidColor;
        Camera.main.backgroundColor = m_use_spritekit ? Color.black : new Color(0.4627451f, 0.4627451f, 0.43529412f);//#76766F
        m_postprocessing.profile = m_use_spritekit ? m_spritekit_ppp : m_drumkit_ppp;
        RenderSettings.fog = !m_use_spritekit;

        // Register the appropriate drumkit so Elronia2.cs can forward update callbacks (e.g. OnHitAll)
        Elronia2.GetInstance().SetDrumkit(m_use_spritekit ? (BaseDrumkit)m_spritekit : m_drumkit);
    }

    /// <summary>
    /// Centres the mesh kit horizontally by measuring the span its colliders cover on screen and
    /// shifting the camera offset to match.
    /// </summary>
    private IEnumerator WaitAndSetMeshKitCameraOffset()
    {
        // Wait for the next physics step
        yield return new WaitForFixedUpdate();
        // Zeroing the offset first measures the drums at their unshifted position, so older
        // offsets do not build up.
        Elronia2.GetInstance().ApplyCameraOffset(Vector2.zero);
        Camera cam = Camera.main;
        // Sentinels far outside the 0 to 1 viewport range so the first collider replaces both
        // ends.
        float l = 1000.0f;
        float r = -1000.0f;
        foreach (Collider c in m_drumkit.GetComponentsInChildren<Collider>())
        {
            float cx_l = cam.WorldToViewportPoint(c.bounds.center - Vector3.right * c.bounds.extents.x).x;
            float cx_r = cam.WorldToViewportPoint(c.bounds.center + Vector3.right * c.bounds.extents.x).x;
            l = Mathf.Min(l, cx_l);
            r = Mathf.Max(r, cx_r);
        }
        float center = (l + r) * 0.5f;
        // Example: drums spanning viewport x 0.40 to 0.60 give centre 0.5 and offset 1005 - 960 =
        // 45. With no colliders the centre is 0 and the offset is 1005.
        float offs = 1005.0f - 1920.0f * center;
        Elronia2.GetInstance().ApplyCameraOffset(new Vector2(offs, 0));
    }

    /// <summary>
    /// Arms a round without starting the clock; ProcessHit starts the timer on the first hard hit.
    /// </summary>
    public void StartPressed()
    {
        m_start_button.GetComponentInChildren<TMP_Text>().text = "Restart";
        m_waiting_text.gameObject.SetActive(true);
        m_waiting_for_hit = true;
        // One second in the past makes UpdatePatternText's animate value clamp straight to 1.
        m_hit_time = Time.time - 1.0f; // Start fully animated so the colors don't flicker.
        Reset();
    }

    /// <summary>
    /// Chooses a pattern and returns to the idle state. A negative m_hit_time hides the step
    /// highlight until Start is pressed.
    /// </summary>
    public void PatternButtonPressed(int pattern)
    {
        // Reset the game and tell the player that they need to hit to start the game
        m_start_button.GetComponentInChildren<TMP_Text>().text = "Start";
        m_waiting_text.gameObject.SetActive(false);
        m_waiting_for_hit = false;
        m_hit_time = -1.0f;
        m_pattern_idx = pattern;
        Reset();
    }

    /// <summary>
    /// Clears the round's timer, counter, pattern position and graph, then resizes the pattern text
    /// for the chosen pattern's length.
    /// </summary>
    private void Reset()
    {
        m_title_text.text = "Speed Challenge: " + m_pattern_names[m_pattern_idx];
        m_time_left = -1.0f;
        m_timer_text.text = "60.0";
        m_hit_count = 0;
        m_counter_text.text = "0000";
        m_counter_text.color = new Color(0.1254902f, 0.1254902f, 0.1254902f);
        RectTransform rt = m_pattern_text.GetComponent<RectTransform>();
        float n = (float)m_patterns[m_pattern_idx].Length;
        // Width grows with step count: n=2 gives 100, n=4 gives 275, and the 8-step paradiddle
        // gives -600 + 1150 - 150 = 400.
        float w = (-9.375f*n*n+143.75f*n-150.0f);
        rt.sizeDelta = new Vector2(w, rt.sizeDelta.y);
        m_pattern_text.fontSize = n < 8 ? 65 : 45;
        m_pattern_pos = 0;
        UpdatePatternText();
        for (int i = 0; i < m_bins.Length; i++)
        {
            m_bins[i] = 0;
            m_bars[i].SetActive(false);
        }
    }

    /// <summary>
    /// Rebuilds the pattern as TextMeshPro rich text, with each step spread evenly across the line,
    /// coloured by hand or foot and labelled L or R.
    /// </summary>
    private void UpdatePatternText()
    {
        // Rises from 0 to 1 over 0.05 seconds after a hit, so each highlight tweens quickly.
        float animate = Mathf.Clamp01((Time.time - m_hit_time)*20.0f);
        // Spacing between steps as a percentage: a 2-step pattern sits at 0% and 100%, and an
        // 8-step one steps by about 14.29%.
        float percent = 100.0f/(m_patterns[m_pattern_idx].Length-1);
        // Ranges 0 to 127, so the alpha values below sweep between hex 80 and FF.
        byte alpha = (byte)(animate*127.9f);
        string pattern = "";
        for (int i = 0; i < m_patterns[m_pattern_idx].Length; i++)
        {
            float position = i*percent;
            pattern += "<pos=" + position + "%><color=";
            if (m_patterns[m_pattern_idx][i] == Elronia2.Limb.LEFT_HAND ||
                m_patterns[m_pattern_idx][i] == Elronia2.Limb.RIGHT_HAND)
                pattern += "#D7AF5180>";
            else
                pattern += "#5D737380>";
            // The step just hit fades from alpha FF to 80 and shrinks from 150% to 100%. When the
            // position has wrapped to 0, that step is the last one.
            if (m_hit_time >= 0.0f &&
                (i == m_pattern_pos-1 || i == m_patterns[m_pattern_idx].Length-1 && m_pattern_pos == 0))
            {
                pattern += "<alpha=#" + (255-alpha).ToString("X2") + "><size=" + (150-50*animate) + "%>";
            }
            else if (m_hit_time >= 0.0f && i == m_pattern_pos)
            {
                // The next expected step grows from 100% to 150% and brightens from alpha 80 to
                // FF.
                pattern += "<alpha=#" + (128+alpha).ToString("X2") + "><size=" + (100+50*animate) + "%>";
            }
            else
            {
                pattern += "<size=100%>";
            }
            if (m_patterns[m_pattern_idx][i] == Elronia2.Limb.LEFT_HAND ||
                m_patterns[m_pattern_idx][i] == Elronia2.Limb.LEFT_FOOT)
                pattern += "L";
            else
                pattern += "R";
        }
        m_pattern_text.text = pattern;
    }

    /// <summary>
    /// Filters one queued hit: soft hits and hits outside a round are dropped, and the hit that
    /// starts the clock still counts if it matches the pattern.
    /// </summary>
    private void ProcessHit(Elronia2.Hit hit)
    {
        if (hit.speed < 1.0f)
            return; // Ignore soft hits
        if (!m_waiting_for_hit && m_time_left <= 0.0f)
            return; // Game is not running
        if (m_waiting_for_hit)
        {
            // Start timer
            m_waiting_for_hit = false;
            m_waiting_text.gameObject.SetActive(false);
            m_time_left = 60.0f;
        }
        // A wrong limb is ignored and leaves the pattern position where it was.
        if (hit.limb == m_patterns[m_pattern_idx][m_pattern_pos])
            RegisterHit();
    }

    private void RegisterHit()
    {
        m_hit_count++;
        m_counter_text.text = m_hit_count.ToString("0000");
        // Elapsed whole seconds pick the bin: 60 left gives bin 0, 59.5 gives 0, 0.3 gives 59. The
        // clamp keeps the index in 0 to 59.
        int i = Mathf.Clamp((int)(NUM_BINS-m_time_left), 0, NUM_BINS-1);
        m_bins[i]++;
        m_pattern_pos++;
        if (m_pattern_pos == m_patterns[m_pattern_idx].Length)
            m_pattern_pos = 0;
        m_hit_time = Time.time;
    }

    /// <summary>
    /// Places bar idx on the graph canvas from a 1920x1080 layout, with height proportional to that
    /// second's hit count.
    /// </summary>
    private void UpdateGraph(int idx)
    {
        // 60 bars at 7.0833 px spacing span 425 px, matching the background panel made in Start.
        float x = 1425+idx*7.0833335f;
        float y = 600;
        float w = 5.666667f;
        // 15 px per hit, so 20 hits in one second fill the panel's 300 px height.
        float h = 0+m_bins[idx]*15.0f;
        Vector2 screen_offset = Elronia2.GetInstance().GetScreenOffset();
        Vector2 screen_scale = Elronia2.GetInstance().GetScreenScale();
        RectTransform rt = m_bars[idx].GetComponent<RectTransform>();
        // Converts layout pixels to 0 to 1 units with y flipped from top-down to bottom-up, then
        // applies Elronia2's screen scale and offset.
        rt.anchoredPosition3D = (new Vector3(x/1920.0f, (1080.0f-y)/1080.0f, 0.0f))*screen_scale + screen_offset;
        rt.sizeDelta = new Vector2(w/1920.0f, h/1080.0f)*screen_scale;
        m_bars[idx].SetActive(true);
    }

    /// <summary>
    /// Sets m_did_start at the end, which Update waits for before it lets the scene run.
    /// </summary>
    private void DelayedStart()
    {
        // Needs to be in a function because SceneFader enables/disables certain things,
        // which would immediately disable the streamers in Start()
        Elronia2 ad2 = Elronia2.GetInstance();
        ad2.SetBeginDrumkitCallback(BeginDrumkit);
        ad2.SetDrumkit(m_spritekit);
        // Saves the kit in use before this scene loads its own, so HomePressed can load it again.
        m_last_used_kit = ad2.GetDrumkitName();
        ad2.LoadDrumkit("hidden_wfd.a2k");
        m_did_start = true;
    }

    /// <summary>
    /// Clears the drumkit registration, loads the saved kit and fades out of the scene.
    /// </summary>
    public void HomePressed()
    {
        Elronia2.GetInstance().SetDrumkit(null);
        Elronia2.GetInstance().LoadDrumkit(m_last_used_kit);
        GetComponent<SceneFader>().FadeToScene();
    }

    private void Awake()
    {
        float aspect_ratio = (float)Screen.width/(float)Screen.height;
        float target_ratio = 16.0f/9.0f;
        // Screens narrower than 16:9 match the canvas to width; 16:9 and wider match to height.
        m_canvas_scaler.matchWidthOrHeight = aspect_ratio < target_ratio ? 0.0f : 1.0f;
        if (aspect_ratio > target_ratio) // wider than 16:9
        {
            Camera.main.gateFit = Camera.GateFitMode.Vertical;
            // Sensor height is taken from the width at 16:9, for example width 36 gives height
            // 20.25, so vertical gate fit keeps the full height.
            Camera.main.sensorSize = new Vector2(Camera.main.sensorSize.x, Camera.main.sensorSize.x/target_ratio);
        }
    }

    private void Start()
    {
        // Runs before the patterns and bars exist; nothing in DelayedStart uses them.
        DelayedStart();

        // Setup patterns
        m_patterns[0] = new Elronia2.Limb[]{Elronia2.Limb.RIGHT_HAND, Elronia2.Limb.LEFT_HAND};
        m_patterns[1] = new Elronia2.Limb[]{Elronia2.Limb.RIGHT_HAND, Elronia2.Limb.RIGHT_HAND,
                                              Elronia2.Limb.LEFT_HAND,  Elronia2.Limb.LEFT_HAND};
        m_patterns[2] = new Elronia2.Limb[]{Elronia2.Limb.RIGHT_HAND, Elronia2.Limb.LEFT_HAND,
                                              Elronia2.Limb.RIGHT_HAND, Elronia2.Limb.RIGHT_HAND,
                                              Elronia2.Limb.LEFT_HAND,  Elronia2.Limb.RIGHT_HAND,
                                              Elronia2.Limb.LEFT_HAND,  Elronia2.Limb.LEFT_HAND};
        m_patterns[3] = new Elronia2.Limb[]{Elronia2.Limb.RIGHT_FOOT, Elronia2.Limb.LEFT_FOOT};
        m_patterns[4] = new Elronia2.Limb[]{Elronia2.Limb.RIGHT_FOOT, Elronia2.Limb.RIGHT_FOOT,
                                              Elronia2.Limb.LEFT_FOOT,  Elronia2.Limb.LEFT_FOOT};
        m_patterns[5] = new Elronia2.Limb[]{Elronia2.Limb.RIGHT_HAND, Elronia2.Limb.LEFT_HAND,
                                              Elronia2.Limb.RIGHT_FOOT, Elronia2.Limb.LEFT_FOOT};

        // Background panel behind the graph bars
        {
            // Shares the bars' origin at (1425, 600) and their full 425x300 area, so it sits
            // behind the whole graph.
            GameObject img_go = new GameObject("Panel");
            RectTransform rt = img_go.AddComponent<RectTransform>();
            rt.transform.SetParent(m_graph_canvas.transform, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            Image img = img_go.AddComponent<Image>();
            img.sprite = m_1x1_sprite;
            img.color = new Color(0.2f,0.2f,0.2f,0.2f);
            Vector2 screen_offset = Elronia2.GetInstance().GetScreenOffset();
            Vector2 screen_scale = Elronia2.GetInstance().GetScreenScale();
            rt.anchoredPosition3D = (new Vector3(1425f/1920.0f, (1080.0f-600.0f)/1080.0f, 0.0f))*screen_scale + screen_offset;
            rt.sizeDelta = new Vector2(425.0f/1920.0f, 300.0f/1080.0f)*screen_scale;
        }

        Color col = new Color(0.39215687f, 0.654902f, 0.38431373f);
        for (int i = 0; i < m_bars.Length; i++)
        {
            m_bars[i] = new GameObject("Bar" + i.ToString("D2"));
            RectTransform rt = m_bars[i].AddComponent<RectTransform>();
            rt.transform.SetParent(m_graph_canvas.transform, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            Image img = m_bars[i].AddComponent<Image>();
            img.sprite = m_1x1_sprite;
            img.color = col;
            // Bars stay hidden until UpdateGraph first draws them.
            m_bars[i].SetActive(false);
        }

        m_waiting_text.gameObject.SetActive(false);

        // Needs both the patterns and the bars created above.
        Reset();
    }

    private void Update()
    {
        // Until the drumkit and its voices have finished loading, the frame ends here. Once they
        // have, the SceneFader flag is set and this check is skipped.
        if (!SceneFader.s_ready_to_go)
        {
            if (!m_did_start ||
                 Elronia2.GetInstance().IsDrumkitLoading() ||
                 Elronia2.GetInstance().GetVoiceLoadingProgress() != 100)
            {
                return;
            }
            SceneFader.s_ready_to_go = true;
        }

        // Escape means return to main menu. We also return to the main menu if the game disconnects out of the blue.
        if (!Elronia2.GetInstance().IsConnected() || Input.GetKeyDown(KeyCode.Escape))
            HomePressed();

        // DEBUG: FPS
        float sensitivity = 0.1f;
        // Exponential smoothing: each frame moves the average frame time 10% toward the latest
        // delta.
        m_fps_dt += (Time.deltaTime-m_fps_dt)*sensitivity;
        m_text.text = "FPS: " + (1.0f/m_fps_dt).ToString("0.0");

        // Process hits
        if (!m_waiting_for_hit && m_time_left <= 0.0f)
            return; // Game is not running
        // The hit queue is read only while a round is armed or running.
        foreach (Elronia2.Hit hit in Elronia2.GetInstance().GetHitQueue())
            ProcessHit(hit);

        // Game logic
        if (m_time_left > 0.0f)
        {
            m_time_left -= Time.deltaTime;
            m_timer_text.text = Mathf.Max(0.0f, m_time_left).ToString("00.0");
            // At the end the counter turns green, and a negative m_hit_time removes the pattern
            // highlight.
            if (m_time_left <= 0.0f)
            {
                m_counter_text.color = new Color(0.39215687f, 0.654902f, 0.38431373f);
                m_hit_time = -1.0f;
            }
            // Uses the same bin formula as RegisterHit, so the bar for the current second is
            // redrawn every frame, including the last one.
            int idx = Mathf.Clamp((int)(NUM_BINS-m_time_left), 0, NUM_BINS-1);
            UpdateGraph(idx);
            UpdatePatternText();
        }
    }

    /// <summary>
    /// Clears the callback so Elronia2 stops calling BeginDrumkit on this destroyed scene.
    /// </summary>
    private void OnDestroy()
    {
        // Reset callback once this scene is done with it
        Elronia2.GetInstance().SetBeginDrumkitCallback(null);
    }
}
