/*
 * Builds a 2D scene from a background, a character sprite and an empty platform container, then
 * starts the Elronia2 metronome at 100 BPM and shows a count of 1 to 4 driven by the client song
 * time. Start builds the objects and calls Reset, which clears the platforms, shows the tempo and
 * restarts the metronome. Update does nothing until the container exists and a song time under
 * four beats has been seen.
 */
using UnityEngine;
using TMPro;

[RequireComponent(typeof(SceneFader))]
public class Level07 : MonoBehaviour
{
    public int m_num_beats = 28;
    public float m_hit_tolerance = 0.1f;
    public Sprite m_background;
    public Sprite m_platform;
    public Sprite m_character;
    public TMP_Text m_countdown_text;
    public TMP_Text m_tempo_text;

    private GameObject m_char_go;
    private GameObject m_platforms;
    private Vector2 m_world_space_screen_size;
    private bool m_waiting_to_start;
    private int m_tempo;
    private int m_last_beat_idx;
    private bool m_hit;

    void Reset()
	{
        // DestroyImmediate removes the child at once so childCount drops each pass; Destroy waits
        // until the end of the frame, so with it this loop would not end.
        while (m_platforms.transform.childCount > 0)
        {
            DestroyImmediate(m_platforms.transform.GetChild(0).gameObject);
        }
        m_tempo_text.text = "Tempo: " + m_tempo.ToString();
        m_waiting_to_start = true;
        m_last_beat_idx = -1;
        m_hit = false;
        Elronia2.GetInstance().StartMetronomeNoSave(m_tempo, false, false);
    }

    void DelayedStart()
    {
        GameObject bg_go = new GameObject();
        bg_go.name = "Background";
        SpriteRenderer bg_sr = bg_go.AddComponent<SpriteRenderer>();
        bg_sr.sprite = m_background;
        bg_sr.sortingOrder = -1;

        m_char_go = new GameObject();
        m_char_go.name = "Character";
        SpriteRenderer char_sr = m_char_go.AddComponent<SpriteRenderer>();
        char_sr.sprite = m_character;
        char_sr.sortingOrder = 1;

        m_platforms = new GameObject();
        m_platforms.name = "Platforms";

        // The top-right screen corner in world space, doubled, gives the visible width and height
        // when the view is centred on the world origin.
        m_world_space_screen_size = Camera.main.ScreenToWorldPoint(new Vector3(Screen.width, Screen.height, Camera.main.transform.position.z));
        m_world_space_screen_size = 2 * m_world_space_screen_size;
        float scale_x = m_world_space_screen_size.x / m_background.bounds.size.x;
        float scale_y = m_world_space_screen_size.y / m_background.bounds.size.y;

        // Ensure that the background covers the entire screen, maintaining its aspect ratio.
        if (scale_x > scale_y)
            scale_y = scale_x;
        else
            scale_x = scale_y;
        bg_go.transform.localScale = new Vector3(scale_x, scale_y, 1.0f);

        m_tempo = 100;

        Reset();

        SceneFader.s_ready_to_go = true;
    }

    void Start()
    {
        DelayedStart();
	}

    void Update()
    {
        // Exit if disconnected.
        if (!Elronia2.GetInstance().IsConnected() || Input.GetKeyDown(KeyCode.Escape))
        {
            GetComponent<SceneFader>().FadeToScene();
        }

        if (m_platforms == null)
            return;

        float spb = 60.0f / m_tempo;    // seconds per beat

        float song_time = Elronia2.GetInstance().GetSongTimeClient();
        // Clears the waiting flag Reset set once the time falls within the first four beats, e.g.
        // under 2.4 s at 100 BPM.
        if (song_time < 4 * spb)
        {
            m_waiting_to_start = false;
        }
        if (m_waiting_to_start)
            return;

        int current_beat_int_idx = (int)(song_time / spb);
        float current_beat_frac = (song_time - current_beat_int_idx * spb) / spb;

        m_countdown_text.gameObject.SetActive(true);
        int countdown = current_beat_int_idx;
        // Beat indexes 0, 1, 2, 3, 4 show 1, 2, 3, 4, 1.
        countdown = (countdown % 4) + 1;
        m_countdown_text.text = countdown.ToString();
    }

    void OnDestroy()
    {
        Elronia2.GetInstance().StopMetronome();
    }
}
