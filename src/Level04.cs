/*
 * Runs a five-lane game in which lanes spawn zombies at speeds and intervals that tighten as the
 * run lasts longer, and it ends as soon as any lane reports game over. Start creates the lanes in
 * a fixed idle state. StartPressed hides the menu and starts every lane. Each Update shakes the
 * camera, spawns zombies per lane, turns keyboard keys or queued drum hits into shake, and keeps
 * the survival timer.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

[RequireComponent(typeof(SceneFader))]
public class Level04 : MonoBehaviour
{
    public GameObject m_lane_prefab;
    public Button m_start_button;
    public Button m_quit_button;
    public TMP_Text m_prestart_text;
    public TMP_Text m_timer_text;

    private bool m_did_start;
    /// <summary>
    /// One lane, one spawn time and one key per index 0 to 4; the drum index of each lane equals
    /// its position in the array.
    /// </summary>
    private ZombieLane[] m_lanes = new ZombieLane[5];
    private float[] m_next_spawn_time = new float[5];
    private float m_elapsed_time;

    /// <summary>
    /// m_target_shake grows by 1 per detected hit and decays each frame; m_smooth_shake follows it
    /// so the camera motion eases in.
    /// </summary>
    private float m_target_shake = 0.0f;
    private float m_smooth_shake = 0.0f;
    private bool m_game_over;

    public void StartPressed()
    {
        m_start_button.gameObject.SetActive(false);
        m_quit_button.gameObject.SetActive(false);
        m_prestart_text.gameObject.SetActive(false);
        m_timer_text.gameObject.SetActive(true);
        m_elapsed_time = 0.0f;
        m_game_over = false;

        // Each lane's first spawn falls at a random time within 4 seconds, so the lanes do not all
        // start together.
        for (int i = 0; i < 5; i++)
        {
            m_lanes[i].StartGame();
            m_next_spawn_time[i] = Time.time + Random.Range(0.0f, 4.0f);
        }
    }

    private void DelayedStart()
    {
        Elronia2.GetInstance().LoadDrumkit("hidden_zbs.a2k");
        m_did_start = true;
    }

    void Start()
    {
        KeyCode[] keys = { KeyCode.Z, KeyCode.X, KeyCode.C, KeyCode.V, KeyCode.B };

        for (int i = 0; i < 5; i++)
        {
            // Lanes sit along z at -0.5, -0.25, 0, 0.25 and 0.5. They start flagged game over, so
            // they stay idle until StartPressed.
            GameObject obj = Object.Instantiate(m_lane_prefab, new Vector3(0.0f, 0.0f, -0.5f + i*0.25f), Quaternion.identity);
            m_lanes[i] = obj.GetComponent<ZombieLane>();
            m_lanes[i].m_key = keys[i];
            m_lanes[i].m_drum_idx = i;
            m_lanes[i].m_game_over = true;
        }

        m_start_button.gameObject.SetActive(true);
        m_quit_button.gameObject.SetActive(true);
        m_prestart_text.gameObject.SetActive(true);
        m_timer_text.gameObject.SetActive(false);

        DelayedStart();
    }

    // Update is called once per frame
    void Update()
    {
        // Same gate as the other levels: the fader's shared ready flag is only set once the start
        // has run, the kit has loaded and voice loading has reached 100.
        if (!SceneFader.s_ready_to_go)
        {
            if (!m_did_start || Elronia2.GetInstance().IsDrumkitLoading() || Elronia2.GetInstance().GetVoiceLoadingProgress() != 100)
                return;
            SceneFader.s_ready_to_go = true;
        }

        if (!Elronia2.GetInstance().IsConnected() || Input.GetKeyDown(KeyCode.Escape))
        {
            GetComponent<SceneFader>().FadeToScene();
        }

        Vector3 smooth_shake_offset = Vector3.zero;
        if (m_target_shake > 0.0f)
        {
            // Each frame the smooth shake moves halfway toward the target. Three Perlin samples at
            // separate offsets give independent pitch, yaw and roll wobble in about -0.5 to 0.5.
            m_smooth_shake = 0.5f * m_target_shake + 0.5f * m_smooth_shake;

            float pitch_sn = Mathf.PerlinNoise(Time.time * 12.0f, 0.0f) - 0.5f;
            float yaw_sn = Mathf.PerlinNoise(Time.time * 12.0f + 314.0f, 0.0f) - 0.5f;
            float roll_sn = Mathf.PerlinNoise(Time.time * 12.0f + 573.0f, 0.0f) - 0.5f;
            smooth_shake_offset = new Vector3(1.0f * pitch_sn, 0.3f * yaw_sn, 0.7f * roll_sn) * 1.2f * m_smooth_shake;

            // Decay is proportional to the square of the shake, so large shakes fall quickly; for
            // example a shake of 1 with a 0.016 s frame drops to 0.52. Values below 0.005 snap to
            // zero so the shake stops.
            m_target_shake -= Time.deltaTime * m_target_shake * m_target_shake * 30.0f;
            if (m_target_shake < 0.005f)
                m_target_shake = 0.0f;
        }

        Camera.main.transform.rotation = Quaternion.Euler(new Vector3(15.0f, -90.0f, 0.0f) + smooth_shake_offset);

        // A visible start button means the game is before its first start or over, so spawning and
        // the timer stay frozen.
        if (m_start_button.gameObject.activeSelf)
            return;

        if (!m_game_over)
        {
            for (int i = 0; i < 5; i++)
            {
                // A single lane losing ends the game for every lane and shows the survival time
                // with the menu.
                if (m_lanes[i].m_game_over)
                {
                    for (int j = 0; j < 5; j++)
                        m_lanes[j].m_game_over = true;
                    m_game_over = true;
                    break;
                }
            }

            if (m_game_over)
            {
                m_prestart_text.text = "Game over! You held back the invasion for " + m_elapsed_time.ToString("0.0") + " seconds";
                m_start_button.gameObject.SetActive(true);
                m_quit_button.gameObject.SetActive(true);
                m_prestart_text.gameObject.SetActive(true);
                m_timer_text.gameObject.SetActive(false);
            }
        }

        if (!m_game_over)
        {
            for (int i = 0; i < 5; i++)
            {
                if (Time.time > m_next_spawn_time[i])
                {
                    // Speed limits grow with survival time; for example at 100 seconds zombies
                    // spawn between 1.0 and 2.0.
                    float rand_minspeed = 0.5f + m_elapsed_time*0.005f;
                    float rand_maxspeed = 0.5f + m_elapsed_time*0.015f;
                    m_lanes[i].SpawnZombie(Random.Range(rand_minspeed, rand_maxspeed));

                    // The shortest pause shrinks from 5 seconds by 0.1 per second of play and
                    // stays at 2 seconds from 30 seconds on, while the longest pause stays at 8
                    // seconds.
                    float rand_minpause = Time.time + Mathf.Max(2.0f, 5.0f - m_elapsed_time*0.1f);
                    float rand_maxpause = Time.time + 8.0f;
                    m_next_spawn_time[i] = Random.Range(rand_minpause, rand_maxpause);
                }

                bool is_hit = Input.GetKeyDown(m_lanes[i].m_key);
                foreach (Elronia2.Hit hit in Elronia2.GetInstance().GetHitQueue())
                {
                    // Only a queued hit on this lane's drum with speed at least 2.0 counts; the
                    // first one found is enough.
                    if (hit.idx == m_lanes[i].m_drum_idx && hit.speed >= 2.0f)
                    {
                        is_hit = true;
                        break;
                    }
                }
                
                if (is_hit)
                {
                    m_target_shake += 1.0f;
                }
            }
        }

        m_elapsed_time += Time.deltaTime;
        m_timer_text.text = m_elapsed_time.ToString("0.0");
    }
}
