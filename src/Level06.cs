/*
 * Runs a one-minute round over a set of WamPipe objects while copying the two tracked sticks and
 * hands from the Elronia2 singleton onto prefab instances. Start shows the menu, spawns the sticks
 * and asks for a drum kit. Update holds back the shared SceneFader.s_ready_to_go flag until that
 * kit and its voices are loaded. StartPressed switches to the HUD and starts the pipes, after
 * which Update sums their scores and counts down until it restores the menu.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

[RequireComponent(typeof(SceneFader))]
public class Level06 : MonoBehaviour
{
    public WamPipe[] m_pipes;
    public Button m_start_button;
    public Button m_quit_button;
    public TMP_Text m_prestart_text;
    public TMP_Text m_score_text;
    public TMP_Text m_timer_text;
    public GameObject m_left_stick_prefab;
    public GameObject m_right_stick_prefab;

    /// <summary>
    /// Set by DelayedStart; until then Update neither checks loading nor raises the ready flag.
    /// </summary>
    private bool m_did_start = false;
    private GameObject m_left_stick, m_left_hand;
    private Quaternion m_left_hand_base_rot;
    private GameObject m_right_stick, m_right_hand;
    private Quaternion m_right_hand_base_rot;
    private float m_elapsed_time;

    /// <summary>
    /// Update tells menu from round by the start button's visibility, so hiding it here is what
    /// lets the HUD and timer run.
    /// </summary>
    public void StartPressed()
	{
        m_start_button.gameObject.SetActive(false);
        m_quit_button.gameObject.SetActive(false);
        m_prestart_text.gameObject.SetActive(false);
        m_score_text.gameObject.SetActive(true);
        m_timer_text.gameObject.SetActive(true);
        m_elapsed_time = 0;
        foreach (WamPipe wam in m_pipes)
        {
            wam.StartGame();
        }
	}

    void DelayedStart()
    {
        Elronia2.GetInstance().LoadDrumkit("hidden_wam.a2k");
        m_did_start = true;
    }

    void Start()
    {
        m_start_button.gameObject.SetActive(true);
        m_quit_button.gameObject.SetActive(true);
        m_prestart_text.gameObject.SetActive(true);
        m_score_text.gameObject.SetActive(false);
        m_timer_text.gameObject.SetActive(false);
        m_left_stick = Instantiate<GameObject>(m_left_stick_prefab);
        m_left_stick.name = "Left_stick";
        Transform lt = m_left_stick.transform.Find("hand");
        m_left_hand = lt.gameObject;
        // The prefab's own hand rotation is kept so Update can apply the tracked offset on top of
        // it instead of replacing it.
        m_left_hand_base_rot = lt.localRotation;
        m_right_stick = Instantiate<GameObject>(m_right_stick_prefab);
        m_right_stick.name = "Right_stick";
        Transform rt = m_right_stick.transform.Find("hand");
        m_right_hand = rt.gameObject;
        m_right_hand_base_rot = rt.localRotation;
        DelayedStart();
    }

    void Update()
    {
        // Waits for DelayedStart, then the drum kit load, then voice progress of 100, before
        // raising the flag; once it is set these checks are skipped.
        if (!SceneFader.s_ready_to_go)
        {
            if (!m_did_start)
                return;
            if (Elronia2.GetInstance().IsDrumkitLoading())
                return;
            // If using bluetooth for audio.
            if (Elronia2.GetInstance().GetVoiceLoadingProgress() != 100)
                return;
            SceneFader.s_ready_to_go = true;
        }

        // Exit if disconnected.
        if (!Elronia2.GetInstance().IsConnected() || Input.GetKeyDown(KeyCode.Escape))
        {
            GetComponent<SceneFader>().FadeToScene();
        }

        Vector3 pos;
        Vector3 dir;
        Vector3 hand_dir;
        pos = Elronia2.GetInstance().GetLeftStickPos();
        dir = Elronia2.GetInstance().GetLeftStickDir();
        hand_dir = Elronia2.GetInstance().GetLeftHandDir();
        m_left_stick.transform.localPosition = pos;
        // LookRotation(-dir) points the stick's forward axis against the tracked direction.
        m_left_stick.transform.localRotation = Quaternion.LookRotation(-dir);
        // The turn from stick direction to hand direction is applied before the prefab's base hand
        // rotation.
        m_left_hand.transform.localRotation = Quaternion.FromToRotation(dir, hand_dir) * m_left_hand_base_rot;
        pos = Elronia2.GetInstance().GetRightStickPos();
        dir = Elronia2.GetInstance().GetRightStickDir();
        hand_dir = Elronia2.GetInstance().GetRightHandDir();
        m_right_stick.transform.localPosition = pos;
        m_right_stick.transform.localRotation = Quaternion.LookRotation(-dir);
        m_right_hand.transform.localRotation = Quaternion.FromToRotation(dir, hand_dir) * m_right_hand_base_rot;

        // Don't run HUD during initial screen.
        if (m_start_button.gameObject.activeSelf)
            return;

        // Update score.
        int score = 0;
        // The total is rebuilt from every pipe each frame rather than kept here.
        foreach (WamPipe wam in m_pipes)
            score += wam.GetScore();

        // Update timer.
        m_elapsed_time += Time.deltaTime;
        // Showing the start button here also stops this HUD code on later frames until
        // StartPressed runs again.
        if (m_elapsed_time >= 60.0f)
        {
            m_prestart_text.text = "Game over - you scored " + score.ToString("n0") + " points!";
            m_start_button.gameObject.SetActive(true);
            m_quit_button.gameObject.SetActive(true);
            m_prestart_text.gameObject.SetActive(true);
            m_score_text.gameObject.SetActive(false);
            m_timer_text.gameObject.SetActive(false);
            foreach (WamPipe wam in m_pipes)
                wam.SetGameOver();
            return;
        }

        m_score_text.text = score.ToString("n0");
        // One decimal between tildes, e.g. 17.26 s left shows as "~ 17.3 ~"; Max keeps it from
        // going below zero.
        m_timer_text.text = Mathf.Max(0.0f, 60.0f - m_elapsed_time).ToString("~ 0.0 ~");
    }
}
