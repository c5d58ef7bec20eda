/*
 * Runs a lesson scene. DelayedStart picks the mesh or sprite presentation from the Inspector flag,
 * hands the chosen kit to Elronia2 and loads the lesson file named by the static lesson number.
 * Update waits for loading before setting SceneFader.s_ready_to_go, then leaves the scene on
 * disconnect or Escape and updates the FPS readout. It also handles keys: H and L toggle limbs and
 * character on the mesh kit, P takes a screenshot, C and V step through lessons 1 to 11 and
 * reload, and Z and X change the page.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityTemplateProjects;
using TMPro;

[RequireComponent(typeof(SceneFader))]
public class Level01 : MonoBehaviour
{
    /// <summary>
    /// Static, so the selected lesson survives reloads of this scene. The C and V keys keep it
    /// between 1 and 11.
    /// </summary>
    public static int m_lesson_num = 1;

    [Header("Assign in Inspector — UI")]
    public CanvasScaler m_canvas_scaler;

    [Header("Assign in Inspector — Scene")]
    public bool m_use_spritekit = false;
    public Drumkit m_drumkit;
    public SpriteKit m_spritekit;

    [Header("Assign in Inspector — Post Processing")]
    public Volume m_postprocessing;
    public VolumeProfile m_drumkit_ppp;
    public VolumeProfile m_spritekit_ppp;

    [Header("Assign in Inspector — Info Panel")]
    public TMP_Text m_text;

    [Header("Assign in Inspector — Lessons")]
    public Lesson m_lesson;

    // private
    private bool m_did_start = false;
    /// <summary>
    /// Limbs start shown and the character hidden; the H and L keys flip these flags.
    /// </summary>
    private bool m_showing_limbs = true;
    private bool m_showing_character = false;
    private float m_fps_dt;

    private void DelayedStart()
    {
        if (!m_use_spritekit)
        {
            // Only the mesh kit gets a free camera controller and a character placed at a fixed
            // position.
            Camera.main.gameObject.AddComponent<SimpleCameraController>();
            m_drumkit.AddCharacter(new Vector3(0.0f, -0.50f, -0.395f), Quaternion.identity, false);
        }

        // set up the lights
        Light[] lights = UnityEngine.Object.FindObjectsOfType<Light>();
        foreach (Light light in lights)
            light.gameObject.SetActive(!m_use_spritekit);

        // show/hide objects
        m_drumkit.gameObject.SetActive(!m_use_spritekit);
        m_spritekit.gameObject.SetActive(m_use_spritekit);
        m_spritekit.m_canvas.gameObject.SetActive(m_use_spritekit);

        // set up the post-processing
        bool is_fullscreen = Mathf.Approximately(((float)Screen.width / (float)Screen.height), (16.0f / 9.0f));
        // The sprite kit leaves the camera uncleared at exactly 16:9 and clears to solid colour
        // otherwise; the mesh kit uses the skybox.
        Camera.main.clearFlags = m_use_spritekit
            ? is_fullscreen ? CameraClearFlags.Nothing : CameraClearFlags.SolidColor
            : CameraClearFlags.Skybox;
        m_postprocessing.profile = m_use_spritekit ? m_spritekit_ppp : m_drumkit_ppp;

        // initialize
        Elronia2.GetInstance().SetDrumkit(m_use_spritekit ? m_spritekit : (BaseDrumkit)m_drumkit);
        // The "00" format pads to two digits, so 3 gives "lesson03.dat" and 11 gives
        // "lesson11.dat".
        string filename = "lesson" + m_lesson_num.ToString("00") + ".dat";
        m_lesson.Load(filename);

        m_did_start = true;
    }

    void Awake()
    {
        float current_resolution = (float)UnityEngine.Screen.width / UnityEngine.Screen.height;
        float target_resolution = 16.0f / 9.0f;
        m_canvas_scaler.matchWidthOrHeight = current_resolution < target_resolution ? 0.0f : 1.0f;
        if (current_resolution > target_resolution)
        {
            Camera.main.gateFit = Camera.GateFitMode.Vertical;
            Camera.main.sensorSize = new Vector2(Camera.main.sensorSize.x, Camera.main.sensorSize.x / target_resolution);
        }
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
            // The rest of Update is skipped until setup has run, no kit is loading and voice
            // progress is 100.
            if (!m_did_start || Elronia2.GetInstance().IsDrumkitLoading() || Elronia2.GetInstance().GetVoiceLoadingProgress() != 100)
                return;
            SceneFader.s_ready_to_go = true;
        }

        // return to MainMenu if the drums are not connected
        if (!Elronia2.GetInstance().IsConnected() || Input.GetKeyDown(KeyCode.Escape))
        {
            GetComponent<SceneFader>().FadeToScene();
        }

        // fps
        float t = 0.1f;
        m_fps_dt = m_fps_dt + ((Time.deltaTime - m_fps_dt) * t);
        m_text.text = "FPS: " + (1.0f / m_fps_dt).ToString("0.0");

        // show/hide character
        if (!m_use_spritekit)
        {
            // Because of the else-if, pressing H and L in the same frame toggles only the limbs.
            if (Input.GetKeyDown(KeyCode.H))
            {
                m_showing_limbs = !m_showing_limbs;
                m_drumkit.ShowLimbs(m_showing_limbs);
            }
            else if (Input.GetKeyDown(KeyCode.L))
            {
                m_showing_character = !m_showing_character;
                m_drumkit.ShowCharacter(m_showing_character);
            }
        }

        if (Input.GetKeyDown(KeyCode.P))
        {
            // Each press writes to the same file name, replacing the previous screenshot.
            ScreenCapture.CaptureScreenshot("screenshot.png");
        }

        // switching lessons
        int orig_lesson_num = m_lesson_num;
        // The file is reloaded only when the number actually changed, so C on lesson 1 or V on
        // lesson 11 does nothing.
        if (Input.GetKeyDown(KeyCode.C) && m_lesson_num > 1)
            m_lesson_num--;
        else if (Input.GetKeyDown(KeyCode.V) && m_lesson_num < 11)
            m_lesson_num++;
        if (m_lesson_num != orig_lesson_num)
        {
            string filename = "lesson" + m_lesson_num.ToString("00") + ".dat";
            m_lesson.Load(filename);
        }

        // switching lesson pagess
        int curr_page = m_lesson.GetPage();
        // The page is set to curr_page ± 1 with no range check in this method.
        if (Input.GetKeyDown(KeyCode.Z))
            m_lesson.SetPage(curr_page - 1);
        else if (Input.GetKeyDown(KeyCode.X))
            m_lesson.SetPage(curr_page + 1);
    }

    void OnDestroy()
    {
        // Stops the running lesson when the scene is torn down.
        Elronia2.GetInstance().StopLesson();
    }
}
