/*
 * Runs a stroke-sequence drill: the player plays a random run of 128 strokes, split between right
 * hand, left hand and right foot, as fast as possible while a timer and progress percentage
 * update. Start loads a drum kit and registers BeginDrumkit as the callback, and BeginDrumkit
 * switches the scene between a mesh kit and a sprite kit from the kit file header. StartPressed
 * builds the sequence. Update then feeds keyboard and queued drum hits to ProcessHit and redraws
 * the sequence and timer. m_curr_idx is shared across these methods: -1 means waiting for the
 * first stroke, 1 to 127 is the next expected stroke, and 128 means the drill is finished.
 */
using System.Collections;
using System.IO;
using UnityTemplateProjects;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

[RequireComponent(typeof(SceneFader))]
public class Level03 : MonoBehaviour
{
    /// <summary>
    /// Chance of a right-hand stroke in GetRandomLimb; m_lh_prob is the next slice of the range and
    /// the remainder goes to the right foot.
    /// </summary>
    public float m_rh_prob = 0.6f;
    public float m_lh_prob = 0.25f;

    public CanvasScaler m_canvas_scaler;
    public GameObject m_pillar_blocker_left;
    public GameObject m_pillar_blocker_right;
    public GameObject m_letterbox_blocker_top;
    public GameObject m_letterbox_blocker_bottom;
    public bool m_use_spritekit;
    public Light m_light;
    public Drumkit m_drumkit;
    public SpriteKit m_spritekit;
    public UnityEngine.Rendering.Volume m_postprocessing;
    public UnityEngine.Rendering.VolumeProfile m_drumkit_ppp;
    public UnityEngine.Rendering.VolumeProfile m_spritekit_ppp;
    public TMP_Text m_text;

    [Header("SRC")]
    public Button m_start_button;
    public TMP_Text m_sticking_text;
    public TMP_Text m_waiting_text;
    public TMP_Text m_timer_text;

    private bool m_did_start;
    private float m_fps_dt;
    private string m_last_used_kit;
    
    /// <summary>
    /// Index of the next expected stroke in m_seq; only values from 0 up to 128 are treated as an
    /// active run.
    /// </summary>
    private int m_curr_idx = -1;
    /// <summary>
    /// Its length of 128 matches the constant used throughout for the sequence length, the 32
    /// display groups of four, and the percentage.
    /// </summary>
    private Elronia2.Limb[] m_seq = new Elronia2.Limb[128];
    private bool m_waiting_for_hit;
    private float m_elapsed_time;

    /// <summary>
    /// Receives the kit file name through the callback registered in DelayedStart. It first reads a
    /// camera offset from the file header, then picks the kit type by extension and turns the
    /// matching scene objects, background, post-processing and fog on or off.
    /// </summary>
    void BeginDrumkit(string a2s_name) 
    {
        // read the camera offset from the a2s header before loading
        BinaryReader reader = SpriteKit.OpenA2s(a2s_name);
        if (reader != null)
        {
            // Only a header that starts with the expected four magic bytes is parsed; otherwise no
            // offset is applied here and the stream is just closed.
            byte[] header_bytes = reader.ReadBytes(4);
            if (header_bytes[0] == 65 && header_bytes[1] == 50 && header_bytes[2] == 83 && header_bytes[3] == 48) // A2S0
            {
                // Three flag bytes follow the magic and say which optional length-prefixed blocks
                // come next; each present block is skipped by its stored byte count.
                bool has_bg = reader.ReadByte() != 0;
                bool has_cam_offset = reader.ReadByte() != 0;
                bool has_cam_offset_lefty = reader.ReadByte() != 0;

                if (has_bg)
                {
                    int bg_num_bytes = reader.ReadInt32();
                    reader.BaseStream.Seek(bg_num_bytes, SeekOrigin.Current);
                }

                float offset_x, offset_y, offset_x_lefty, offset_y_lefty;

                if (has_cam_offset)
                {
                    int num_bytes = reader.ReadInt32();
                    reader.BaseStream.Seek(num_bytes, SeekOrigin.Current);
                }
                if (has_cam_offset_lefty)
                {
                    int num_bytes = reader.ReadInt32();
                    reader.BaseStream.Seek(num_bytes, SeekOrigin.Current);
                }

                // The image and sound blocks are always present and are skipped the same way, with
                // 8 extra bytes skipped after the sounds, so the reader lands on the four offset
                // floats.
                int num_images = reader.ReadInt32();
                reader.BaseStream.Seek(num_images, SeekOrigin.Current);

                int num_sounds = reader.ReadInt32();
                reader.BaseStream.Seek(num_sounds + 8, SeekOrigin.Current);

                offset_x = reader.ReadSingle();
                offset_y = reader.ReadSingle();
                offset_x_lefty = reader.ReadSingle();
                offset_y_lefty = reader.ReadSingle();

                // The lefty pair is used when the player is set to lefty; otherwise the normal
                // pair is used.
                Vector2 offset = Elronia2.GetInstance().GetLefty() ? new Vector2(offset_x_lefty, offset_y_lefty) : new Vector2(offset_x, offset_y);
                Elronia2.GetInstance().ApplyCameraOffset(offset);
            }
            reader.Close();
        }

        // The check is case-sensitive, so only a lowercase .a2s extension selects the sprite kit.
        m_use_spritekit = a2s_name.EndsWith(".a2s");
        if (!m_use_spritekit)
        {
            // A mesh kit gets its offset computed from its collider bounds after a physics step,
            // replacing any offset read from the header.
            StartCoroutine(WaitAndSetMeshKitCameraOffset());
        }
        else
        {
            // With a sprite kit the free-look camera controller is removed from the main camera.
            SimpleCameraController camera_controller = Camera.main.gameObject.GetComponent<SimpleCameraController>();
            if (camera_controller != null)
            {
                Destroy(camera_controller);
            }
        }

        m_spritekit.UnloadDrumkit();
        m_drumkit.ClearDrums();

        m_pillar_blocker_left.SetActive(!m_use_spritekit);
        m_pillar_blocker_right.SetActive(!m_use_spritekit);
        m_letterbox_blocker_top.SetActive(!m_use_spritekit);
        m_letterbox_blocker_bottom.SetActive(!m_use_spritekit);
        m_light.gameObject.SetActive(!m_use_spritekit);
        m_drumkit.gameObject.SetActive(!m_use_spritekit);
        m_spritekit.gameObject.SetActive(m_use_spritekit);
        m_spritekit.m_canvas.gameObject.SetActive(m_use_spritekit);

        // Mathf.Approximately tolerates float rounding, so a 1920x1080 screen counts as 16:9. Only
        // a sprite kit on such a screen skips clearing the camera; every other case clears to a
        // solid colour.
        bool aspect_is_16_9 = Mathf.Approximately((float)Screen.width / (float)Screen.height, 16.0f / 9.0f);
        Camera.main.clearFlags = m_use_spritekit && aspect_is_16_9 ? CameraClearFlags.Nothing : CameraClearFlags.SolidColor;
        Camera.main.backgroundColor = m_use_spritekit ? Color.black : new Color(118.0f/255.0f, 118.0f/255.0f, 111.0f/255.0f, 1.0f);
        m_postprocessing.profile = m_use_spritekit ? m_spritekit_ppp : m_drumkit_ppp;
        RenderSettings.fog = !m_use_spritekit;
        Elronia2.GetInstance().SetDrumkit(m_use_spritekit ? (BaseDrumkit)m_spritekit : m_drumkit);
    }

    /// <summary>
    /// Centres the mesh kit horizontally: it projects every drum collider into viewport space,
    /// finds the leftmost and rightmost edges, and derives an x offset from their midpoint.
    /// </summary>
    private IEnumerator WaitAndSetMeshKitCameraOffset()
    {
        // Waits one fixed update, then zeroes the offset so the projections are taken from the
        // unshifted camera.
        yield return new WaitForFixedUpdate();
        Elronia2.GetInstance().ApplyCameraOffset(Vector2.zero);

        Camera camera = Camera.main;
        // Start values lie outside the usual 0 to 1 viewport range, so the first collider always
        // replaces them; with no colliders dx is 0 and the offset is 1005.
        float l = 1000.0f, r = -1000.0f;

        Collider[] colliders = m_drumkit.GetComponentsInChildren<Collider>();
        foreach (Collider collider in colliders)
        {
            // Each collider reaches half its width on both sides, so the span is the colliders'.
            float minx = camera.WorldToViewportPoint(collider.bounds.center - Vector3.right*collider.bounds.extents.x).x;
            float maxx = camera.WorldToViewportPoint(collider.bounds.center + Vector3.right*collider.bounds.extents.x).x;
            l = Mathf.Min(l, minx);
            r = Mathf.Max(r, maxx);
        }

        float dx = (l + r) * 0.5f;
        // Example: edges at 0.2 and 0.6 give dx = 0.4, so offset_x = 1005 - 768 = 237.
        float offset_x = 1005.0f - 1920.0f*dx;
        Elronia2.GetInstance().ApplyCameraOffset(new Vector2(offset_x, 0.0f));
    }

    /// <summary>
    /// Builds a new random 128-stroke sequence and resets the run to the waiting state. The first
    /// four strokes are shown as a hint.
    /// </summary>
    public void StartPressed()
    {
        m_seq[0] = GetRandomLimb();
        m_seq[1] = GetRandomLimb();
        for (int i = 2; i < 128; i++)
        {
            m_seq[i] = GetRandomLimb();
            // After two equal strokes in a row the next one is rerolled until it differs, so no
            // limb appears three times in a row; for example R R forces the third stroke to be L
            // or K.
            if (m_seq[i - 2] == m_seq[i - 1])
            {
                while (m_seq[i] == m_seq[i - 1])
                    m_seq[i] = GetRandomLimb();
            }
        }

        // Every limb other than the two hands is shown as K.
        string first_strokes_str = "";
        for (int i = 0; i < 4; i++)
            first_strokes_str += m_seq[i] == Elronia2.Limb.RIGHT_HAND ? "R" : m_seq[i] == Elronia2.Limb.LEFT_HAND ? "L" : "K";

        m_start_button.GetComponentInChildren<TMP_Text>().text = "Restart";
        m_sticking_text.gameObject.SetActive(false);
        m_waiting_text.gameObject.SetActive(true);
        m_timer_text.gameObject.SetActive(false);
        m_waiting_text.text = "Starts with " + first_strokes_str + ", waiting for first hit...";

        m_waiting_for_hit = true;
        m_elapsed_time = 0.0f;
        // -1 keeps Update from drawing the sequence or running the timer until ProcessHit sees the
        // first stroke.
        m_curr_idx = -1;
    }

    /// <summary>
    /// Runs once from Start. It hooks BeginDrumkit into kit loading, makes the sprite kit current,
    /// and remembers the player's previous kit so HomePressed can restore it.
    /// </summary>
    private void DelayedStart()
    {
        Elronia2.GetInstance().SetBeginDrumkitCallback(BeginDrumkit);
        Elronia2.GetInstance().SetDrumkit(m_spritekit);
        m_last_used_kit = Elronia2.GetInstance().GetDrumkitName();
        Elronia2.GetInstance().LoadDrumkit("hidden_wfd.a2k");
        m_sticking_text.gameObject.SetActive(false);
        m_waiting_text.gameObject.SetActive(false);
        m_timer_text.gameObject.SetActive(false);
        m_did_start = true;
    }

    /// <summary>
    /// Clears the current kit before reloading the remembered one, then fades out of the scene.
    /// </summary>
    public void HomePressed()
    {
        Elronia2.GetInstance().SetDrumkit(null);
        Elronia2.GetInstance().LoadDrumkit(m_last_used_kit);
        GetComponent<SceneFader>().FadeToScene();
    }

    void ProcessHit(Elronia2.Hit hit)
    {
        // Hits slower than 2.0 and left-foot hits are ignored entirely; the keyboard test hits in
        // Update use exactly 2.0, so they pass.
        if (hit.speed < 2.0f || hit.limb == Elronia2.Limb.LEFT_FOOT)
            return;

        if (m_waiting_for_hit)
        {
            // While waiting, any hit that is not the first stroke is ignored. A matching hit
            // starts the run at index 1 because stroke 0 has just been played.
            if (hit.limb == m_seq[0])
            {
                m_waiting_for_hit = false;
                m_sticking_text.gameObject.SetActive(true);
                m_waiting_text.gameObject.SetActive(false);
                m_timer_text.gameObject.SetActive(true);
                m_timer_text.text = "0.00 - 0%";
                m_timer_text.fontStyle &= ~FontStyles.Underline;
                m_curr_idx = 1;
            }
        }
        else
        {
            // Past the last stroke (index 128) further hits change nothing.
            if (m_curr_idx >= 0 && m_curr_idx < 128)
            {
                if (hit.limb == m_seq[m_curr_idx])
                {
                    m_curr_idx++;
                    // Reaching 128 freezes the final time at 100% and underlines it; Update stops
                    // processing hits and timing from then on.
                    if (m_curr_idx == 128)
                    {
                        m_timer_text.text = m_elapsed_time.ToString("0.00") + " - 100%";
                        m_timer_text.fontStyle |= FontStyles.Underline;
                    }
                }
                else
                {
                    // A wrong limb sends the run back to waiting for the first stroke with the
                    // time reset. The timer text stays visible with its last value.
                    m_sticking_text.gameObject.SetActive(false);
                    m_waiting_text.gameObject.SetActive(true);
                    m_waiting_for_hit = true;
                    m_elapsed_time = 0.0f;
                    m_curr_idx = -1;
                }
            }
        }
    }

    private Elronia2.Limb GetRandomLimb()
    {
        // Random.value lies between 0 and 1 inclusive. With the defaults, below 0.6 gives right
        // hand, 0.6 to just under 0.85 gives left hand, and the rest (about 15%) gives right foot.
        float r = Random.value;
        if (r < m_rh_prob) return Elronia2.Limb.RIGHT_HAND;
        if (r < m_rh_prob + m_lh_prob) return Elronia2.Limb.LEFT_HAND;
        return Elronia2.Limb.RIGHT_FOOT;
    }

    void Awake()
    {
        // A screen narrower than 16:9 makes the canvas match width, otherwise height. A wider
        // screen switches to vertical gate fit with a 16:9 sensor, for example 36 wide by 20.25
        // high.
        float aspect_ratio = (float)Screen.width / (float)Screen.height;
        float target_ratio = 16.0f / 9.0f;
        m_canvas_scaler.matchWidthOrHeight = (aspect_ratio < target_ratio) ? 0.0f : 1.0f;

        if (aspect_ratio > target_ratio)
        {
            Camera.main.gateFit = Camera.GateFitMode.Vertical;
            Camera.main.sensorSize = new Vector2(Camera.main.sensorSize.x, Camera.main.sensorSize.x / target_ratio);
        }
    }

    void Start()
    {
        DelayedStart();
    }

    // Update is called once per frame
    void Update()
    {
        // Until the fader's shared ready flag is set, the frame returns early while the start has
        // not run, the kit is still loading, or voice loading is below 100.
        if (!SceneFader.s_ready_to_go)
        {
            if (!m_did_start || Elronia2.GetInstance().IsDrumkitLoading() || Elronia2.GetInstance().GetVoiceLoadingProgress() != 100)
                return;
            SceneFader.s_ready_to_go = true;
        }

        if (!Elronia2.GetInstance().IsConnected() || Input.GetKeyDown(KeyCode.Escape))
        {
            HomePressed();
        }

        // sensitivity 1 = no smoothness, as value -> 0 fps gets more smooth though
        float sensitivity = 0.1f;
        // Exponential moving average of frame time; example: average 0.016 and a 0.020 frame gives
        // 0.016 + 0.0004 = 0.0164.
        m_fps_dt += ((Time.deltaTime - m_fps_dt) * sensitivity);
        m_text.text = "FPS: " + (1.0f/m_fps_dt).ToString("0.0");

        // Once all 128 strokes are played, input, redraw and timing all stop, so the final text
        // stays.
        if (m_curr_idx != 128)
        {
            // testing with keyboard
            if (Input.GetKeyDown(KeyCode.Z)) ProcessHit(new Elronia2.Hit { speed = 2.0f, limb = Elronia2.Limb.LEFT_HAND });
            else if (Input.GetKeyDown(KeyCode.X)) ProcessHit(new Elronia2.Hit { speed = 2.0f, limb = Elronia2.Limb.RIGHT_HAND });
            else if (Input.GetKeyDown(KeyCode.C)) ProcessHit(new Elronia2.Hit { speed = 2.0f, limb = Elronia2.Limb.RIGHT_FOOT });

            foreach (Elronia2.Hit hit in Elronia2.GetInstance().GetHitQueue())
                ProcessHit(hit);
            
            if (m_curr_idx >= 0)
            {
                // The sequence is drawn monospaced at low alpha. At the current stroke the alpha
                // is raised and never lowered again, so played strokes stay faint, the current one
                // is blue and underlined, and later ones are opaque.
                string seq_str = "<mspace=0.7em><alpha=#11>";
                int seq_str_idx = 0;
                for (int i = 0; i < (128 / 4); i++)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        if (seq_str_idx == m_curr_idx)
                            seq_str += "<alpha=#ff><color=#007ac9><u>";
                        seq_str += m_seq[seq_str_idx] == Elronia2.Limb.RIGHT_HAND ? "R" : m_seq[seq_str_idx] == Elronia2.Limb.LEFT_HAND ? "L" : "K";
                        if (seq_str_idx == m_curr_idx)
                            seq_str += "</u></color>";
                        seq_str_idx++;
                    }
                    // Groups of four strokes are separated by spaces, with a line break after
                    // every fourth group, giving 8 lines of 16 strokes.
                    seq_str += i % 4 == 3 ? "\n" : " ";
                }

                m_sticking_text.text = seq_str;

                m_elapsed_time += Time.deltaTime;
                // Progress is the count of strokes played out of 128, rounded; for example index
                // 64 shows 50%.
                m_timer_text.text = m_elapsed_time.ToString("0.00") + " - " + Mathf.RoundToInt(m_curr_idx / 128.0f * 100.0f) + "%";
            }
            
        }
    }

    private void OnDestroy()
    {
        // Unregisters the kit callback so kit loading no longer calls into this destroyed object.
        Elronia2.GetInstance().SetBeginDrumkitCallback(null);
    }
}
