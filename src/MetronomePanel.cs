/*
 * Binds the metronome side panel to the settings stored on the shared instance. Start copies every
 * stored value into the sliders, draggers and toggles, converting units where the control scale
 * differs. The Restart methods are called from the controls, write values back, and call
 * StartMetronome again only while the metronome is running, tracked by a static flag. That flag
 * outlives the panel, so a rebuilt panel shows "Stop" until ResetStatics clears it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Elronia2;

/// 
///  The side panel that shows the metronome options.
/// 
public class MetronomePanel : MonoBehaviour
{
    // The metronome tempo.
    public Slider m_bpm_slider;
    public TMP_Text m_bpm_text;
    public Button m_start_button;

    // The metronome settings.
    public ValueDragger m_beats_per_bar_dragger;
    public ValueDragger m_clicks_per_beat_dragger;
    public Toggle m_human_toggle;

    // The swing-settings.
    public Slider m_swing_slider;
    public TMP_Text m_swing_text;
    public TMP_Text m_groove_text;

    // The bonus-feature settings.
    public Toggle m_gap_bars_toggle;
    public ValueDragger m_gap_bars_dragger;
    public Toggle m_beat_dropout_toggle;
    public Slider m_beat_dropout_slider;
    public TMP_Text m_beat_dropout_text;
    public Toggle m_gradual_dropout_toggle;
    public ValueDragger m_beat_dropout_mins_dragger;
    public Toggle m_tempo_changer_toggle;
    public Slider m_min_bpm_slider;
    public TMP_Text m_min_bpm_text;
    public Slider m_max_bpm_slider;
    public TMP_Text m_max_bpm_text;
    public ValueDragger m_tempo_changer_step_dragger;
    public ValueDragger m_tempo_changer_repetitions_dragger;
    public TMP_Text m_tempo_changer_text;

    /// <summary>
    /// Static so that closing and reopening the panel keeps the running state.
    /// </summary>
    private static bool m_metronome_started;

    void Start()
    {
        // Get the latest settings.
        m_bpm_slider.value = GetInstance().GetMetronomeTempo();
        SetBpmText();
        UiHelpers.EnableSlider(
            m_bpm_slider, !GetInstance().GetMetronomeTempoChangerEnabled());

        m_beats_per_bar_dragger.m_value =
            GetInstance().GetMetronomeBeatsPerBar();
        m_beats_per_bar_dragger.UpdateDisplay();
        m_clicks_per_beat_dragger.m_value =
            GetInstance().GetMetronomeSubdivsPerBeat();
        m_clicks_per_beat_dragger.UpdateDisplay();
        m_human_toggle.SetIsOnWithoutNotify(
            GetInstance().GetMetronomeHumanClick());
        UiHelpers.EnableDragger(
            m_clicks_per_beat_dragger, !m_human_toggle.isOn);

        // Stored swing is a ratio from 0.5 upward and the slider shows percent above straight,
        // e.g. 0.665 gives (0.165 × 200) = 33.
        m_swing_slider.value = Mathf.RoundToInt(
            (GetInstance().GetMetronomeSwing() - 0.5f) * 200f);
        SetSwingText();
        // Swing is editable only for non-human clicks with an even click count, e.g. 2 or 4 clicks
        // per beat but not 3.
        UiHelpers.EnableSlider(
            m_swing_slider, (!m_human_toggle.isOn) &&
            (Mathf.RoundToInt(m_clicks_per_beat_dragger.m_value) % 2 == 0));

        m_gap_bars_toggle.SetIsOnWithoutNotify(
            GetInstance().GetMetronomeGapBarsEnabled());
        m_gap_bars_dragger.m_value = GetInstance().GetMetronomeGapBars();
        m_gap_bars_dragger.UpdateDisplay();

        float beat_dropout = GetInstance().GetMetronomeBeatDropout();
        float beat_dropout_step =
            GetInstance().GetMetronomeBeatDropoutStep();

        m_beat_dropout_toggle.SetIsOnWithoutNotify(
            GetInstance().GetMetronomeBeatDropoutEnabled());
        // Stored dropout is a 0-1 fraction and the slider counts 5% steps, e.g. 0.35 becomes 7.
        m_beat_dropout_slider.value =
            Mathf.RoundToInt(beat_dropout * 20);
        SetBeatDropoutText();
        m_gradual_dropout_toggle.SetIsOnWithoutNotify(
            GetInstance().GetMetronomeGradualDropout());
        // Recovers the minutes from the stored per-beat step, the inverse of
        // RestartMetronomeForBeatDropout: dropout 0.5, step 0.5/480 and tempo 120 give 4 minutes,
        // clamped to 1-60.
        m_beat_dropout_mins_dragger.m_value = Mathf.Clamp(
            Mathf.RoundToInt(beat_dropout / beat_dropout_step /
            GetInstance().GetMetronomeTempo()), 1, 60);
        m_beat_dropout_mins_dragger.UpdateDisplay();

        m_tempo_changer_toggle.SetIsOnWithoutNotify(
            GetInstance().GetMetronomeTempoChangerEnabled());

        m_min_bpm_slider.value =
            GetInstance().GetMetronomeTempoChangerMinTempo();
        SetMinBpmText();

        m_max_bpm_slider.value =
            GetInstance().GetMetronomeTempoChangerMaxTempo();
        SetMaxBpmText();

        m_tempo_changer_step_dragger.m_value =
            GetInstance().GetMetronomeTempoChangerStep();
        m_tempo_changer_step_dragger.UpdateDisplay();
        m_tempo_changer_repetitions_dragger.m_value =
            GetInstance().GetMetronomeTempoChangerRepetitions();
        m_tempo_changer_repetitions_dragger.UpdateDisplay();
        SetTempoChangerText();

        if (m_metronome_started)
        {
            // Change the button label.
            m_start_button.GetComponentInChildren<TMP_Text>().text = "Stop";
        }
    }

    //  After any change in metronome options - restart, of course.
    public void RestartMetronome()
    {
        // Dragger values are floats, so they are rounded before being stored as counts.
        int beats_per_bar = Mathf.RoundToInt(
            m_beats_per_bar_dragger.m_value);
        int clicks_per_beat = Mathf.RoundToInt(
            m_clicks_per_beat_dragger.m_value);
        UiHelpers.EnableSlider(
            m_bpm_slider, !m_tempo_changer_toggle.isOn);
        UiHelpers.EnableSlider(
            m_swing_slider, (!m_human_toggle.isOn) &&
            (clicks_per_beat % 2 == 0));
        UiHelpers.EnableDragger(
            m_clicks_per_beat_dragger, !m_human_toggle.isOn);

        // Writes the main settings only; gap bar count, dropout amount and the tempo changer range
        // are written by their own Restart methods.
        GetInstance().SetMetronomeTempo(m_bpm_slider.value);
        GetInstance().SetMetronomeBeatsPerBar(beats_per_bar);
        GetInstance().SetMetronomeSubdivsPerBeat(clicks_per_beat);
        GetInstance().SetMetronomeHumanClick(m_human_toggle.isOn);
        // Inverse of the conversion in Start: slider 33 gives 0.5 + 0.165 = 0.665.
        GetInstance().SetMetronomeSwing(0.5f + m_swing_slider.value * 0.005f);
        GetInstance().SetMetronomeGapBarsEnabled(m_gap_bars_toggle.isOn);
        GetInstance().SetMetronomeBeatDropoutEnabled(
            m_beat_dropout_toggle.isOn);
        GetInstance().SetMetronomeTempoChangerEnabled(
            m_tempo_changer_toggle.isOn);
        // While stopped the new values are only stored.
        if (m_metronome_started)
        {
            GetInstance().StartMetronome();
        }
    }

    // Restart the metronome if the gap bars change, specifically.
    public void RestartMetronomeForGapBars()
    {
        GetInstance().SetMetronomeGapBars(
            Mathf.RoundToInt(m_gap_bars_dragger.m_value));
        // The gap count only affects playback when gap bars are on, so no restart is needed
        // otherwise.
        if (m_metronome_started && m_gap_bars_toggle.isOn)
        {
            GetInstance().StartMetronome();
        }
    }

    // Restart the metronome if the dropout changes, specifically.
    public void RestartMetronomeForBeatDropout()
    {
        float beat_dropout = 0.05f * m_beat_dropout_slider.value;
        // The dropout is spread over mins × bpm beats, rounded, e.g. 0.5 over 4 minutes at 120 bpm
        // gives 0.5 / 480 per beat.
        float beat_dropout_step = beat_dropout /
            Mathf.RoundToInt(m_beat_dropout_mins_dragger.m_value *
            m_bpm_slider.value);
        GetInstance().SetMetronomeBeatDropout(beat_dropout);
        GetInstance().SetMetronomeGradualDropout(
            m_gradual_dropout_toggle.isOn);
        GetInstance().SetMetronomeBeatDropoutStep(beat_dropout_step);
        if (m_metronome_started && m_beat_dropout_toggle.isOn)
        {
            GetInstance().StartMetronome();
        }
    }

    // Restart the metronome if tempos change, specifically.
    public void RestartMetronomeForTempoChanger()
    {
        GetInstance().SetMetronomeTempoChangerMinTempo(
            m_min_bpm_slider.value);
        GetInstance().SetMetronomeTempoChangerMaxTempo(
            m_max_bpm_slider.value);
        GetInstance().SetMetronomeTempoChangerStep(
            m_tempo_changer_step_dragger.m_value);
        GetInstance().SetMetronomeTempoChangerRepetitions(
            Mathf.RoundToInt(m_tempo_changer_repetitions_dragger.m_value));
        SetTempoChangerText();
        if (m_metronome_started && m_tempo_changer_toggle.isOn)
        {
            GetInstance().StartMetronome();
        }
    }

    public void RestartMetronomeForTempoChangerMinTempo()
    {
        // Keeps min ≤ max: moving min to 150 while max is 140 snaps it back to 140.
        if (m_min_bpm_slider.value > m_max_bpm_slider.value)
        {
            m_min_bpm_slider.value = m_max_bpm_slider.value;
            SetMinBpmText();
        }
        RestartMetronomeForTempoChanger();
    }

    public void RestartMetronomeForTempoChangerMaxTempo()
    {
        // Same rule from the other side: max never drops below min.
        if (m_max_bpm_slider.value < m_min_bpm_slider.value)
        {
            m_max_bpm_slider.value = m_min_bpm_slider.value;
            SetMaxBpmText();
        }
        RestartMetronomeForTempoChanger();
    }

    public void SetBpmText()
    {
        m_bpm_text.text = m_bpm_slider.value.ToString();
    }

    public void DecrementBpm()
    {
        // Slider assignment clamps to the slider's range, so pressing at the limit leaves the
        // value unchanged.
        m_bpm_slider.value = m_bpm_slider.value - 1;

        // For +/- we want to restart, other dials do not.
        RestartMetronome();
    }

    public void IncrementBpm()
    {
        m_bpm_slider.value = m_bpm_slider.value + 1;

        // For +/- we want to restart, other dials do not.
        RestartMetronome();
    }

    public void SetSwingText()
    {
        m_swing_text.text = m_swing_slider.value.ToString() + "%";
        // Float equality, so only exact whole values get a groove name; all others clear the name.
        switch (m_swing_slider.value)
        {
            case 0:
                m_groove_text.text = "'Straight'";
                break;
            case 14:
                m_groove_text.text = "'Septuplet Swing'";
                break;
            case 20:
                m_groove_text.text = "'Quintuplet Swing'";
                break;
            case 25:
                m_groove_text.text = "'Golden Ratio Swing'";
                break;
            case 33:
                m_groove_text.text = "'Triplet Swing'";
                break;
            case 50:
                m_groove_text.text = "'16th Note Swing'";
                break;
            case 75:
                m_groove_text.text = "'32nd Note Swing'";
                break;
            default:
                m_groove_text.text = "";
                break;
        }
    }

    public void SetBeatDropoutText()
    {
        // Remember, the slider goes from 0-20, and represents 0%-100%.
        m_beat_dropout_text.text = (5 * m_beat_dropout_slider.value)
            .ToString() + "%";
    }

    public void SetMinBpmText()
    {
        m_min_bpm_text.text = m_min_bpm_slider.value.ToString();
    }

    public void DecrementMinBpm()
    {
        m_min_bpm_slider.value = m_min_bpm_slider.value - 1;

        // For +/- we want to restart, other dials do not.
        RestartMetronomeForTempoChangerMinTempo();
    }

    public void IncrementMinBpm()
    {
        m_min_bpm_slider.value = m_min_bpm_slider.value + 1;

        // For +/- we want to restart, other dials do not.
        RestartMetronomeForTempoChangerMinTempo();
    }

    public void SetMaxBpmText()
    {
        m_max_bpm_text.text = m_max_bpm_slider.value.ToString();
    }

    public void DecrementMaxBpm()
    {
        m_max_bpm_slider.value = m_max_bpm_slider.value - 1;

        // For +/- we want to restart, other dials do not.
        RestartMetronomeForTempoChangerMaxTempo();
    }

    public void IncrementMaxBpm()
    {
        m_max_bpm_slider.value = m_max_bpm_slider.value + 1;

        // For +/- we want to restart, other dials do not.
        RestartMetronomeForTempoChangerMaxTempo();
    }

    // Toggle the metronome and update the Start/Stop button label.
    public void Start(TMP_Text label)
    {
        // The label text, not m_metronome_started, decides which way this toggles.
        if (label.text == "Start")
        {
            // Stop the song or the track you're metronoming to, because
            // having them play together is confusing.
            GetInstance().StopSong();
            GetInstance().StopPlaylist();
            MusicPanel.ResetStatics(true);

            // Change the button text first, so that RestartMetronome()
            // starts the music correctly.
            label.text = "Stop";
            // Set before RestartMetronome, since that method calls StartMetronome only when this
            // flag is true.
            m_metronome_started = true;
            RestartMetronome();
        }
        else
        {
            // Change the text and stop the metronome.
            label.text = "Start";
            m_metronome_started = false;
            GetInstance().StopMetronome();
        }
    }

    /// <summary>
    /// Reads the stored values rather than the controls, so callers must write the settings first,
    /// as RestartMetronomeForTempoChanger does.
    /// </summary>
    private void SetTempoChangerText()
    {
        int beats_per_bar = GetInstance().GetMetronomeBeatsPerBar();
        float min_bpm = GetInstance().GetMetronomeTempoChangerMinTempo();
        float max_bpm = GetInstance().GetMetronomeTempoChangerMaxTempo();
        float step = GetInstance().GetMetronomeTempoChangerStep();
        int repetitions =
            GetInstance().GetMetronomeTempoChangerRepetitions();
        float mins_needed = 0f;
        // Sums repetitions bars at each tempo from min up to but not including max; 4 beats,
        // 100→120 by 10, 50 repetitions gives 2 + 1.82 = 3.82, shown as 4 mins, and min equal to
        // max gives 0.
        for (float cur_bpm = min_bpm; cur_bpm < max_bpm; cur_bpm += step)
        {
            // One bar is this many minutes.
            float mins_per_bar = beats_per_bar / cur_bpm;
            mins_needed += mins_per_bar * repetitions;
        }
        m_tempo_changer_text.text = "bars (Min→Max takes " +
            Mathf.RoundToInt(mins_needed) + " mins)";
    }

    // Reset the static variables (used when a new scene is loaded)
    public static void ResetStatics()
    {
        m_metronome_started = false;
    }
}
