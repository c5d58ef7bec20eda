/*
 * Runs the free-play drum scene around the Elronia2 singleton. Start registers this component's
 * handlers as Elronia2 callbacks, shows the current Bluetooth track and loads the saved kit.
 * BeginDrumkit, the begin-kit callback, reads camera offsets from the kit file and switches the
 * scene between the sprite kit and the mesh kit. Update holds the scene until loading finishes and
 * then sets SceneFader.s_ready_to_go. After that, each frame it fades out on disconnect or Escape,
 * runs the loading spinner, smooths an FPS readout and draws stick-to-hotspot guides. The
 * playlist, metronome and recording handlers share the status line, and OnDestroy clears every
 * callback and stops playback.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using System.IO;
using UnityEngine.Rendering;
using System;
using System.Collections;
using UnityTemplateProjects;
using TMPro;

[RequireComponent(typeof(SceneFader))]
public class Level00 : MonoBehaviour
{
    [Header("Assign in Inspector — UI")]
    public CanvasScaler m_canvas_scaler;

    /// <summary>
    /// Each of these three backgrounds is switched on while its feature (playlist, metronome,
    /// recording) is running and serves as its on indicator.
    /// </summary>
    public GameObject m_music_button_bg;
    public GameObject m_metronome_button_bg;
    public GameObject m_record_button_bg;
    public GameObject m_song_controls_separator;
    public GameObject m_song_prev_button;
    public GameObject m_song_pause_button;
    public GameObject m_song_next_button;
    public GameObject m_song_settings_button;
    public TMP_Text m_status_text;
    public TMP_Text m_recording_text;

    public GameObject m_spinner;
    public GameObject m_spinner_text;

    [Header("Assign in Inspector — Scene")]
    public GameObject m_pillar_blocker_left;
    public GameObject m_pillar_blocker_right;
    public GameObject m_letterbox_blocker_top;
    public GameObject m_letterbox_blocker_bottom;
    /// <summary>
    /// BeginDrumkit overwrites this from the kit name's extension, so the Inspector value matters
    /// only until the first kit begins; UpdateHotspotViz reads it each frame.
    /// </summary>
    public bool m_use_spritekit = false;
    public Light m_light;
    public Drumkit m_drumkit;
    public SpriteKit m_spritekit;

    [Header("Assign in Inspector — Post Processing")]
    public Volume m_postprocessing;
    public VolumeProfile m_drumkit_ppp;
    public VolumeProfile m_spritekit_ppp;

    [Header("Assign in Inspector — Info Panel")]
    public TMP_Text m_text;

    /// <summary>
    /// Passed by value to UpdateHotspotViz, but its fields are references, so changes made through
    /// the copy reach the scene objects.
    /// </summary>
    [System.Serializable]
    public struct HotspotViz
    {
        public GameObject sphere;
        public LineRenderer line_renderer;
        public TMP_Text bg;
        public TMP_Text label;
    }
    [Header("Assign in Inspector — Hotspots")]
    public HotspotViz m_hotspot_viz_lh;
    public HotspotViz m_hotspot_viz_rh;
    /// <summary>
    /// Set at the end of DelayedStart; Update will not release the fade gate before then.
    /// </summary>
    private bool m_did_start = false;
    /// <summary>
    /// Smoothed frame time, starting at 0 and moved a tenth of the way toward each new deltaTime.
    /// </summary>
    private float m_fps_dt;

    /// <summary>
    /// Reads the kit header only to find the camera offset, then switches the scene between the
    /// sprite kit and the mesh kit; the name's extension decides which.
    /// </summary>
    private void BeginDrumkit(string a2s_name)
    {
        /* PARSE FILE */

        // either the fixed mesh or the a2s sprite
        using var reader = SpriteKit.OpenA2s(a2s_name);

        // With no reader, the header is skipped and the camera offset is left as it was, but the
        // scene switch below still runs.
        if (reader != null)
        {
            byte[] magic = reader.ReadBytes(4);
            if (magic[0] == 'A' && magic[1] == '2' && magic[2] == 'S' && magic[3] == '0')
            {
                // Each flag is one byte, and any nonzero value means true; together they decide
                // which optional sections follow.
                bool has_background_frost_image = reader.ReadByte() != 0;
                bool has_menu_blur_image = reader.ReadByte() != 0;
                bool has_individual_bg_offsets = reader.ReadByte() != 0;

                // frost image 
                if (has_background_frost_image)
                {
                    // Each section is an Int32 length followed by that many bytes, skipped with a
                    // relative seek. For example, a length of 1000 read at position 20 leaves the
                    // stream at 24, and the seek moves it to 1024.
                    Int32 frost_image_size = reader.ReadInt32();
                    reader.BaseStream.Seek(frost_image_size, SeekOrigin.Current);
                }

                // menu blur image
                if (has_menu_blur_image)
                {
                    Int32 menu_blur_image_size = reader.ReadInt32();
                    reader.BaseStream.Seek(menu_blur_image_size, SeekOrigin.Current);
                }

                // lefty background
                if (has_individual_bg_offsets)
                {
                    Int32 lefty_bg_size = reader.ReadInt32();
                    reader.BaseStream.Seek(lefty_bg_size, SeekOrigin.Current);
                }

                // background
                Int32 bg_size = reader.ReadInt32();
                reader.BaseStream.Seek(bg_size, SeekOrigin.Current);

                // sprites
                Int32 sprites_size = reader.ReadInt32();
                // The extra 8 bytes after the sprites section are skipped unread before the
                // camera offset floats.
                reader.BaseStream.Seek(sprites_size + 8, SeekOrigin.Current);

                // camera offsets
                float righty_offset_x = reader.ReadSingle();
                float righty_offset_y = reader.ReadSingle();
                float lefty_offset_x = reader.ReadSingle();
                float lefty_offset_y = reader.ReadSingle();
                // Left-handed layout anchors the camera to the second offset, otherwise to the
                // first.
                Vector2 offset = Elronia2.GetInstance().GetLefty() ? new Vector2(lefty_offset_x, lefty_offset_y) : new Vector2(righty_offset_x, righty_offset_y);
                Elronia2.GetInstance().ApplyCameraOffset(offset);
            }
            reader.Close();
        }

        /* PRE-INITIALIZE */
        m_use_spritekit = a2s_name.EndsWith(".a2s");
        if (m_use_spritekit)
        {
            // spritekit camera moves around, that's supposed to be the way it looks
            SimpleCameraController cam_controller = Camera.main.gameObject.GetComponent<SimpleCameraController>();
            if (cam_controller != null)
                Destroy(cam_controller);
        }
        else
        {
            // The mesh kit's offset is measured from its colliders one fixed update later, in
            // WaitAndSetMeshKitCameraOffset.
            StartCoroutine(WaitAndSetMeshKitCameraOffset());
        }

        // clear all loaded model/sprite objects
        m_spritekit.UnloadDrumkit();
        m_drumkit.ClearDrums();

        // show/hide objects
        m_pillar_blocker_left.SetActive(!m_use_spritekit);
        m_pillar_blocker_right.SetActive(!m_use_spritekit);
        m_letterbox_blocker_top.SetActive(!m_use_spritekit);
        m_letterbox_blocker_bottom.SetActive(!m_use_spritekit);
        m_light.gameObject.SetActive(!m_use_spritekit);
        m_drumkit.gameObject.SetActive(!m_use_spritekit);
        m_spritekit.gameObject.SetActive(m_use_spritekit);
        m_spritekit.m_canvas.gameObject.SetActive(m_use_spritekit);

        // set up the post-processing
        bool is_fullscreen = Mathf.Approximately(((float)Screen.width / (float)Screen.height), (16.0f / 9.0f));
        Camera.main.clearFlags = m_use_spritekit && is_fullscreen ? CameraClearFlags.Nothing : CameraClearFlags.SolidColor;
        Camera.main.backgroundColor = m_use_spritekit ? Color.black : new Color(0.4627451f, 0.4627451f, 0.4352941f, 1.0f);
        m_postprocessing.profile = m_use_spritekit ? m_spritekit_ppp : m_drumkit_ppp;
        RenderSettings.fog = !m_use_spritekit;

        // initialize
        Elronia2.GetInstance().SetDrumkit(m_use_spritekit ? m_spritekit : (BaseDrumkit)m_drumkit);
    }

    /// <summary>
    /// Clearing the status text keeps an old title or BPM from showing when the line is shown
    /// again. The recording label sits at y -290 when the status line is shown and at -330
    /// otherwise.
    /// </summary>
    private void StartStopPlaylist(bool start)
    {
        m_song_controls_separator.SetActive(start);
        m_song_prev_button.SetActive(start);
        m_song_pause_button.SetActive(start);
        m_song_next_button.SetActive(start);
        m_song_settings_button.SetActive(start);
        m_status_text.gameObject.SetActive(start);
        m_status_text.text = "";
        GetComponent<SongControls>().OnStartStopPlaylist(start);
        if (m_recording_text.gameObject.activeSelf) // if recording
            m_recording_text.GetComponent<RectTransform>().anchoredPosition3D = new Vector3(0, start ? -290 : -330, 0);
        m_music_button_bg.SetActive(start);
    }

    private void StartStopMetronome(bool start, float tempo) // callback (start: bool, tempo: float)
    {
        // Holds the negated getter, so the BPM line appears only when the metronome starts and
        // GetMetronomeTempoChangerEnabled returns false.
        bool tempo_changer_enabled = !Elronia2.GetInstance().GetMetronomeTempoChangerEnabled();
        m_status_text.gameObject.SetActive(start && tempo_changer_enabled);
        // The text is written on stop as well, while the line is hidden.
        m_status_text.text = tempo.ToString() + " BPM";
        if (m_recording_text.gameObject.activeSelf) // if recording
            m_recording_text.GetComponent<RectTransform>().anchoredPosition3D = new Vector3(0, start ? -290 : -330, 0);
        m_metronome_button_bg.SetActive(start);
    }

    private void StartStopRecording(bool start, string name) // callback (start: bool, name: string)
    {
        m_recording_text.gameObject.SetActive(start);
        m_recording_text.text = "Recording \"" + name + "\"";
        // Placed by the status line's current visibility, using the same -290 and -330 heights as
        // the playlist and metronome handlers.
        m_recording_text.GetComponent<RectTransform>().anchoredPosition3D = new Vector3(0, m_status_text.gameObject.activeSelf ? -290 : -330, 0);
        m_record_button_bg.SetActive(start);
    }

    private void SongStarted(string name, float duration)
    {
        m_status_text.text = "\"" + name + "\"";
        // Only the text changes here; the status line's visibility is left to StartStopPlaylist.
        GetComponent<SongControls>().OnSongStarted(name, duration);
    }

    private void BluetoothTrackChanged(string name, float duration)
    {
        // An empty name or a near-zero duration hides the line and leaves its old text in place.
        if (string.IsNullOrEmpty(name) || duration < 0.00001f)
        {
            m_status_text.gameObject.SetActive(false);
            return;
        }
        m_status_text.gameObject.SetActive(true);
        // The duration is rounded to whole seconds. Under an hour, 225.4 becomes "3:45"; at an
        // hour or more, 3725 becomes "1:02:05".
        TimeSpan ts = TimeSpan.FromSeconds(Mathf.RoundToInt(duration));
        string duration_string = ts.TotalHours >= 1
            ? ts.ToString(@"h\:mm\:ss")
            : $"{(int)ts.TotalMinutes}:{ts.Seconds:D2}";
        string status_text = "\"" + name + "\"" + " [" + duration_string + "]";
        if (status_text.Length > 50)
        {
            // Keeps the line to 50 characters: 6 are reserved for the quotes, the " [" and "]"
            // and the ellipsis; with "3:45" the name keeps 40.
            int chars_to_keep = Mathf.Max(0, 50 - duration_string.Length - 6);
            // This branch is reached only when the name is longer than 45 minus the duration
            // length, so the name is always longer than chars_to_keep. The rebuilt line comes to
            // exactly 50 characters.
            name = name.Substring(0, chars_to_keep) + "…";
            status_text = "\"" + name + "\"" + " [" + duration_string + "]";
        }
        m_status_text.text = status_text;
    }

    /// <summary>
    /// Callbacks are registered before LoadDrumkit, and the sprite kit is set as a placeholder, so
    /// that BeginDrumkit can pick the final kit. The Bluetooth handler is called directly so the
    /// current track shows without waiting for a callback.
    /// </summary>
    private void DelayedStart()
    {
        Elronia2.GetInstance().SetBeginDrumkitCallback(new Elronia2.BeginDrumkitCallback(BeginDrumkit));
        Elronia2.GetInstance().SetStartStopPlaylistCallback(new Elronia2.StartStopPlaylistCallback(StartStopPlaylist));
        Elronia2.GetInstance().SetStartStopMetronomeCallback(new Elronia2.StartStopMetronomeCallback(StartStopMetronome));
        Elronia2.GetInstance().SetStartStopRecordingCallback(new Elronia2.StartStopRecordingCallback(StartStopRecording));
        Elronia2.GetInstance().SetSongStartedCallback(new Elronia2.SongStartedCallback(SongStarted));
        Elronia2.GetInstance().SetBluetoothTrackChangedCallback(new Elronia2.BluetoothTrackChangedCallback(BluetoothTrackChanged));
        BluetoothTrackChanged(Elronia2.GetInstance().GetBluetoothTrackName(), Elronia2.GetInstance().GetBluetoothTrackDuration());
        Elronia2.GetInstance().SetDrumkit(m_spritekit);
        Elronia2.GetInstance().LoadDrumkit(Elronia2.GetInstance().GetDrumkitName());
        m_did_start = true;
    }

    private void UpdateHotspotViz(HotspotViz viz, Vector3 stick_pos)
    {
        bool is_mesh_kit = !m_use_spritekit;
        // The stick position and the closest hotspot are both shifted by the active kit's position
        // into world space before the distance is measured.
        Vector3 offset = is_mesh_kit ? m_drumkit.transform.position : m_spritekit.transform.position;
        Vector3 stick_pos_w = stick_pos + offset;
        Vector3 hotspot_pos = Elronia2.GetInstance().GetClosestHotspot(stick_pos) + offset;
        float dist = Vector3.Distance(stick_pos_w, hotspot_pos);
        bool viz_active = dist < 50.0f; // safeguard to avoid a measurement of 0 (that can happen in Unity Editor when there is no positional data sent by controllers) to mess up the visualization
        viz.sphere.SetActive(viz_active);
        viz.line_renderer.gameObject.SetActive(viz_active);
        viz.bg.gameObject.transform.parent.gameObject.SetActive(viz_active);
        if (!viz_active) return;

        viz.sphere.transform.position = hotspot_pos;
        viz.line_renderer.SetPosition(0, stick_pos_w);
        viz.line_renderer.SetPosition(1, hotspot_pos);
        // Shows the distance times 100 as centimetres, so 0.234 becomes "23cm".
        viz.label.text = Mathf.RoundToInt(dist * 100).ToString() + "<size=60%>cm";
        // The label's parent is placed at the midpoint of the line.
        viz.label.gameObject.transform.parent.transform.position = (stick_pos_w + hotspot_pos) * 0.5f;

        // Gray marks a stick that is farther than the maximum hit distance; yellow marks one
        // within reach.
        bool beyond_hit_distance = dist > Elronia2.GetInstance().GetMaxHitDistance();
        Color viz_color = beyond_hit_distance ? Color.gray : Color.yellow;
        Gradient new_gradient = new Gradient();
        new_gradient.SetKeys(
            new GradientColorKey[] { new GradientColorKey(viz_color, 0.0f), new GradientColorKey(viz_color, 1.0f) },
            new GradientAlphaKey[] { new GradientAlphaKey(1.0f, 0.0f), new GradientAlphaKey(1.0f, 1.0f) }
        );
        // Renderer.material gives this renderer its own material instance, so only this sphere
        // changes colour.
        viz.sphere.GetComponent<Renderer>().material.SetColor("_BaseColor", viz_color);
        viz.line_renderer.colorGradient = new_gradient;
        // Uses the TMP mark tag to give the label background the same gray or yellow as the line,
        // partly transparent.
        viz.bg.text = "<mark=#" + (beyond_hit_distance ? "808080B4" : "FFFF00B4") + ">         <size=0%>.";
    }

    private System.Collections.IEnumerator WaitAndSetMeshKitCameraOffset()
    {
        // The offset is reset to zero before measuring so that the earlier offset does not skew
        // the viewport projections.
        yield return new WaitForFixedUpdate();
        Elronia2.GetInstance().ApplyCameraOffset(Vector2.zero);
        var cam = Camera.main;
        // The bounds start at ±1000 so the first collider replaces both. With no colliders,
        // centre_x becomes 0 and offset_x becomes 1005.
        float lo = 1000.0f;
        float hi = -1000.0f;
        foreach (var col in m_drumkit.GetComponentsInChildren<Collider>())
        {
            // Extends half the bounds width on each side of the centre, so the span measured is
            // the collider's.
            float left_x = cam.WorldToViewportPoint(col.bounds.center - Vector3.right * col.bounds.extents.x).x;
            float right_x = cam.WorldToViewportPoint(col.bounds.center + Vector3.right * col.bounds.extents.x).x;
            lo = Mathf.Min(lo, left_x);
            hi = Mathf.Max(hi, right_x);
        }
        float centre_x = (lo + hi) * 0.5f;
        // For example, lo 0.3 and hi 0.6 give centre_x 0.45 and offset_x 1005 − 864 = 141.
        float offset_x = 1005.0f - 1920.0f * centre_x;
        Elronia2.GetInstance().ApplyCameraOffset(new Vector2(offset_x, 0.0f));
    }

    void Awake()
    {
        // A screen narrower than 16:9 has the canvas match width (0); otherwise it matches height
        // (1). A wider screen also fits the camera gate vertically, with sensor height set to
        // width ÷ 16/9, so an x of 36 gives a y of 20.25.
        float current_resolution = (float)UnityEngine.Screen.width / UnityEngine.Screen.height;
        float target_resolution = 16.0f / 9.0f;
        m_canvas_scaler.matchWidthOrHeight = current_resolution < target_resolution ? 0.0f : 1.0f;
        if (current_resolution > target_resolution)
        {
            Camera.main.gateFit = Camera.GateFitMode.Vertical;
            Camera.main.sensorSize = new Vector2(Camera.main.sensorSize.x, Camera.main.sensorSize.x / target_resolution);
        }
        MusicPanel.ResetStatics(false);
        MetronomePanel.ResetStatics();
    }

    void Start()
    {
        DelayedStart();
    }

    void Update()
    {
        // when the scene loads, we did not start yet, we use it as a delay to be!
        if (!SceneFader.s_ready_to_go)
        {
            // Until the gate opens, the whole rest of Update is skipped: no disconnect check,
            // spinner, FPS or hotspots. It opens once DelayedStart has run, no kit is loading and
            // voice progress is 100.
            if (!m_did_start || Elronia2.GetInstance().IsDrumkitLoading() || Elronia2.GetInstance().GetVoiceLoadingProgress() != 100)
                return;
            SceneFader.s_ready_to_go = true;
        }

        // return to MainMenu if the drums are not connected
        if (!Elronia2.GetInstance().IsConnected() || Input.GetKeyDown(KeyCode.Escape))
        {
            GetComponent<SceneFader>().FadeToScene();
        }

        // loading spinner
        int voice_progress = Elronia2.GetInstance().GetVoiceLoadingProgress();
        if (voice_progress != 100)
        {
            m_spinner.SetActive(true);
            m_spinner_text.SetActive(true);
            m_spinner_text.GetComponent<TMP_Text>().text = voice_progress.ToString() + "%";
            m_spinner.transform.Rotate(0.0f, 0.0f, Constants.SPINNER_ROTATION_SPEED * Time.deltaTime);
        }
        else
        {
            m_spinner.SetActive(false);
            m_spinner_text.SetActive(false);
        }

        // fps
        float t = 0.1f;
        // Exponential moving average: from 0.016 with a new dt of 0.033, it becomes 0.0177, shown
        // as 56.5 FPS.
        m_fps_dt = m_fps_dt + ((Time.deltaTime - m_fps_dt) * t);
        m_text.text = "FPS: " + (1.0f / m_fps_dt).ToString("0.0");

        // visualize hotspot if needed
        bool hotspots_visible = Elronia2.GetInstance().GetShowHotspots();
        // Visibility of the guides is switched through the left sphere's parent object.
        m_hotspot_viz_lh.sphere.transform.parent.gameObject.SetActive(hotspots_visible);
        if (hotspots_visible)
        {
            UpdateHotspotViz(m_hotspot_viz_lh, Elronia2.GetInstance().GetLeftStickPos());
            UpdateHotspotViz(m_hotspot_viz_rh, Elronia2.GetInstance().GetRightStickPos());
        }
    }

    void OnDestroy()
    {
        // The callbacks are cleared first, so the singleton keeps no delegates pointing at this
        // destroyed component.
        Elronia2.GetInstance().SetBeginDrumkitCallback(null);
        Elronia2.GetInstance().SetStartStopPlaylistCallback(null);
        Elronia2.GetInstance().SetStartStopMetronomeCallback(null);
        Elronia2.GetInstance().SetStartStopRecordingCallback(null);
        Elronia2.GetInstance().SetSongStartedCallback(null);
        Elronia2.GetInstance().SetBluetoothTrackChangedCallback(null);
        Elronia2.GetInstance().StopSong();
        Elronia2.GetInstance().StopPlaylist();
        Elronia2.GetInstance().StopMetronome();
        Elronia2.GetInstance().StopRecording();
    }
}
