/*
 * Drives playback controls for a playlist: pause and resume, skipping, playback speed, and an
 * optional loop range. The loop range is chosen with two sliders that hold fractions of the song
 * length. Each frame, Update polls Elronia2 for skip gestures and, unless playback is paused, for
 * the song time. It then sizes the loop bar and the progress bar as spans of the canvas width.
 * OnSongStarted stores the duration and resets every control through the same handlers the widgets
 * call, so the labels and the Elronia2 settings follow. The time-text handlers keep the end slider
 * above the start slider.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class SongControls : MonoBehaviour {
    public Image m_pause_button_image;
    public Sprite m_pause_sprite;
    public Sprite m_resume_sprite;
    public TMP_Text m_speed_text;
    public Slider m_speed_slider;
    public Toggle m_loop_toggle;
    public TMP_Text m_start_time_text;
    public Slider m_start_time_slider;
    public TMP_Text m_end_time_text;
    public Slider m_end_time_slider;
    public Canvas m_canvas;

    public GameObject m_progress_bar;
    public GameObject m_loop_bar;

    /// <summary>
    /// Stays -1 until a song starts, so song_frac remains 0 and no progress is drawn.
    /// </summary>
    float m_song_duration = -1.0f;

    bool m_paused = false;

    float m_start_frac = 0.0f;
    float m_end_frac = 1.0f;

    /// <summary>
    /// Left unchanged while playback is paused, so the bar freezes.
    /// </summary>
    float m_song_time = 0.0f;

    // Update is called once per frame
    void Update() {
        if (MusicPanel.IsPlaying()) {
            var gesture = Elronia2.GetInstance().GetGesture();
            if (gesture == Elronia2.Gesture.BOTH_ABOVE_LEFT_SHOULDER) {
                SkipToPrevSong();
            }
            else if (gesture == Elronia2.Gesture.BOTH_ABOVE_RIGHT_SHOULDER) {
                SkipToNextSong();
            }
        }

        if (m_loop_toggle.isOn) {
            UpdateBar(m_loop_bar, m_start_frac, m_end_frac);
        }

        if (! m_paused) {
            m_song_time = Elronia2.GetInstance().GetSongTimeServer();
        }

        // For example, 30 s into a 120 s song gives 0.25.
        float song_frac = (m_song_time > 0.0f && m_song_duration > 0.0f) ? (m_song_time / m_song_duration) : 0.0f;
        if (song_frac > 0.0f) {
            float song_start_frac = 0.0f;
            float song_end_frac = song_frac;
            if (m_loop_toggle.isOn) {
                song_start_frac = m_start_frac;
                song_end_frac = song_frac;
                // Past the loop end, the bar collapses to zero width at the loop start.
                if (song_end_frac > m_end_frac) {
                    // Looping now always starts at start_frac, not end_frac
                    song_end_frac = song_start_frac;
                }
            }
            UpdateBar(m_progress_bar, song_start_frac, song_end_frac);
        }
    }

    public void OnStartStopPlaylist(bool start) {
        m_paused = false;
        m_pause_button_image.sprite = m_pause_sprite;
        UpdateBar(m_progress_bar, 0.0f, 0.0f);
        m_progress_bar.SetActive(start);
        m_loop_bar.SetActive(false);
    }

    public void OnSongStarted(string name, float duration) {
        m_song_duration = duration;

        // When starting a new song we reset the UI since it's needed by everything that sends the song more time
        m_speed_slider.SetValueWithoutNotify(10.0f);
        m_loop_toggle.SetIsOnWithoutNotify(false);
        m_start_time_slider.SetValueWithoutNotify(0.0f);
        m_end_time_slider.SetValueWithoutNotify(1.0f);
        m_start_frac = 0.0f;
        m_end_frac = 1.0f;
        m_song_time = 0.0f;
        // LoopChanged below sets this again from the toggle, which is now off.
        m_end_time_slider.interactable = false;

        SetSpeedText();
        SetSpeed();
        SetStartTimeText();
        SetEndTimeText();
        LoopChanged();
        UpdateBar(m_progress_bar, 0.0f, 0.0f);
    }

    public void SkipToPrevSong() {
        Elronia2.GetInstance().PlayUiSoundEffect(Elronia2.UiSoundEffect.BUTTON_PRESS);
        Elronia2.GetInstance().SkipToPrevSong();
    }

    public void SkipToNextSong() {
        Elronia2.GetInstance().PlayUiSoundEffect(Elronia2.UiSoundEffect.BUTTON_PRESS);
        Elronia2.GetInstance().SkipToNextSong();
    }

    public void PausePlaylist() {
        if (m_paused) {
            Elronia2.GetInstance().ResumePlaylist();
            m_pause_button_image.sprite = m_pause_sprite;
        }
        else {
            Elronia2.GetInstance().PausePlaylist();
            m_pause_button_image.sprite = m_resume_sprite;
        }
        // Flipped after the call, so m_paused records the state just requested.
        m_paused = !m_paused;
    }
    
    // On: Speed Slider
    public void SetSpeedText() {
        // For example, a slider value of 4 shows "70%".
        float percent = 50.0f + 5.0f * m_speed_slider.value;
        m_speed_text.text = percent.ToString() + "%";
    }

    // On: Speed Slider End Drag
    public void SetSpeed() {
        // Reciprocal of the shown percentage. For example, 50% gives a time scale of 2.
        float speed = 1.0f / (0.5f + 0.05f * m_speed_slider.value);
        Elronia2.GetInstance().SetSongTimeScale(speed);
    }

    // On: Loop Toggle
    public void LoopChanged() {
        m_end_time_slider.interactable = m_loop_toggle.isOn;
        m_loop_bar.SetActive(m_loop_toggle.isOn);

        // If loop is turned off we don't strictly need to call this, since we send the start/end times
        // in the function in the TimedMidiPlayer Update() thread anyway if loop is on
        Elronia2.GetInstance().SetSongLooping(m_loop_toggle.isOn, m_start_time_slider.value, m_end_time_slider.value, false);
    }

    // On: Start Time Slider
    public void SetStartTimeText() {
        // The end must exceed the start by 0.001 but is capped at 1.0. A start of 0.6 with an end
        // of 0.5 moves the end to 0.601, and a start of 1.0 leaves both sliders at 1.0.
        if (m_end_time_slider.value <= m_start_time_slider.value) {
            m_end_time_slider.value = Mathf.Min(m_start_time_slider.value + 0.001f, 1.0f);
        }
        int start_seconds = Mathf.RoundToInt(m_start_time_slider.value * m_song_duration);
        // For example, 125 seconds shows as "2:05".
        m_start_time_text.text = string.Format("{0:0}:{1:00}", start_seconds / 60, start_seconds % 60);
    }

    // On: Start Time Slider End Drag
    public void SetStartTime() {
        Elronia2.GetInstance().SetSongLooping(m_loop_toggle.isOn, m_start_time_slider.value, m_end_time_slider.value, true);
        m_start_frac = m_start_time_slider.value;
        // The end slider may have been pushed past the new start.
        m_end_frac = m_end_time_slider.value;
    }

    // On: End Time Slider (End Drag event is same)
    public void SetEndTimeText() {
        if (m_end_time_slider.value <= m_start_time_slider.value) {
            m_end_time_slider.value = Mathf.Min(m_start_time_slider.value + 0.001f, 1.0f);
        }
        int end_seconds = Mathf.RoundToInt(m_end_time_slider.value * m_song_duration);
        m_end_time_text.text = string.Format("{0:0}:{1:00}", end_seconds / 60, end_seconds % 60);
    }

    // On: End Time Slider End Drag
    public void SetEndTime() {
        // The loop is off, so the end slider is ignored.
        if (! m_end_time_slider.interactable) {
            return;
        }
        if (m_end_time_slider.value <= m_start_time_slider.value) {
            m_end_time_slider.value = Mathf.Min(m_start_time_slider.value + 0.001f, 1.0f);
        }
        Elronia2.GetInstance().SetSongLooping(m_loop_toggle.isOn, m_start_time_slider.value, m_end_time_slider.value, false);
        m_end_frac = m_end_time_slider.value;
    }

    /// <summary>
    /// The width is the canvas width times the span. The height is 1.3% of the canvas height, but
    /// never below 8. For example, on a 1280 by 720 canvas with a span from 0 to 0.5, the bar is
    /// 640 wide and 9.36 high at (-320, 355.32). These offsets are its centre relative to its
    /// anchor, which puts it against the top edge when the anchor is the canvas centre.
    /// </summary>
    void UpdateBar(GameObject bar, float start_frac, float end_frac) {
        Vector2 canvas_size = m_canvas.GetComponent<RectTransform>().sizeDelta;
        Vector2 bar_size = new Vector2(canvas_size.x * (end_frac - start_frac), Mathf.Max(8.0f, canvas_size.y * 0.013f));
        bar.GetComponent<RectTransform>().sizeDelta = bar_size;
        bar.GetComponent<RectTransform>().anchoredPosition = new Vector2(canvas_size.x * (-0.5f + start_frac + (end_frac - start_frac) * 0.5f), (canvas_size.y - bar_size.y) * 0.5f);
    }
}
