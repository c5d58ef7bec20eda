/*
 * Runs a challenges menu screen. On wake it picks the canvas scaling mode from the screen's aspect
 * ratio and shows one of two titles, depending on whether Elronia2 reports the nickname
 * "Anonymous". Each frame it leaves through this object's SceneFader if the connection drops or
 * Escape is pressed. Each button handler first stores a static flag or launch mode on another
 * class, then fades using the SceneFader on the clicked button, so that button's fader decides
 * which scene loads.
 */
using UnityEngine;
using UnityEngine.UI;

public class ChallengesMenu : MonoBehaviour
{
    public CanvasScaler m_canvas_scaler;
    public GameObject m_title;
    public GameObject m_title_anonymous;

    private void Awake()
    {
        float screen_ratio = (float)Screen.width / (float)Screen.height;
        float limit_ratio = 16f/9f;

        // Value 0 makes the canvas match width and 1 makes it match height. A 4:3 screen (ratio
        // 1.33 < 1.78) matches width, and 21:9 (about 2.33) matches height.
        m_canvas_scaler.matchWidthOrHeight = screen_ratio < limit_ratio ? 0f : 1f;

        bool anon = Elronia2.GetInstance().GetNickname() == "Anonymous";
        m_title.SetActive(!anon);
        m_title_anonymous.SetActive(anon);
    }

    private void Update()
    {
        // This is checked every frame, so losing the connection exits the menu immediately, even
        // with no input.
        if (!Elronia2.GetInstance().IsConnected() || Input.GetKeyDown(KeyCode.Escape))
        {
            GetComponent<SceneFader>().FadeToScene();
        }
    }

    public void SetLeaderboardNameNow(GameObject button)
    {
        // Set before the fade starts, so MainMenu.s_launch_config_panel already holds true while
        // the button's scene loads.
        MainMenu.s_launch_config_panel = true;
        button.GetComponent<SceneFader>().FadeToScene();
    }

    public void LaunchWfa_Singles_10(GameObject button)
    {
        LevelWfa.s_launch_mode = LevelWfa.GameMode.Singles_10;
        button.GetComponent<SceneFader>().FadeToScene();
    }

    public void LaunchWfa_Singles(GameObject button)
    {
        LevelWfa.s_launch_mode = LevelWfa.GameMode.Singles;
        button.GetComponent<SceneFader>().FadeToScene();
    }

    public void LaunchWfa_Doubles(GameObject button)
    {
        LevelWfa.s_launch_mode = LevelWfa.GameMode.Doubles;
        button.GetComponent<SceneFader>().FadeToScene();
    }

    public void LaunchWfa_Feet(GameObject button)
    {
        LevelWfa.s_launch_mode = LevelWfa.GameMode.Feet;
        button.GetComponent<SceneFader>().FadeToScene();
    }

    public void LaunchReader_HandsOnly(GameObject button)
    {
        LevelReader.s_launch_mode = LevelReader.GameMode.HandsOnly;
        button.GetComponent<SceneFader>().FadeToScene();
    }

    public void LaunchReader_HandsAndKick(GameObject button)
    {
        LevelReader.s_launch_mode = LevelReader.GameMode.HandsAndKick;
        button.GetComponent<SceneFader>().FadeToScene();
    }

    public void LaunchReader_Paradiddle(GameObject button)
    {
        LevelReader.s_launch_mode = LevelReader.GameMode.Paradiddle;
        button.GetComponent<SceneFader>().FadeToScene();
    }
}
