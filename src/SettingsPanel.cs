/*
 * Drives a settings screen that mirrors and edits tuning values held by the Elronia2 singleton.
 * Start pulls every current value into sliders, toggles and two effect indices, then renders each
 * label. Inspector-wired callbacks push edited values back through Elronia2's setters and refresh
 * labels; reset groups do the same with fixed defaults. Fractions and seconds are shown as whole
 * percentages or milliseconds, so each getter and setter pair scales by 100 or 1000 in opposite
 * directions. The snare auto-set flow is a small state machine: a button starts polling hits in
 * Update, and the popup's OK or Cancel ends it.
 */
using UnityEngine.EventSystems;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using UnityEngine.UI;

/// <summary>
/// Each slider has a paired label and a Set*Text method that formats the slider's current value.
/// That is why label refreshes always come after the slider value is written.
/// </summary>
public class SettingsPanel : MonoBehaviour
{
    public Slider m_master_slider;
    public Slider m_drums_slider;
    public Slider m_music_slider;
    public Slider m_metronome_slider;
    public Slider m_bluetooth_slider;
    public Slider m_ui_slider;

    public TMP_Text m_master_text;
    public TMP_Text m_drums_text;
    public TMP_Text m_music_text;
    public TMP_Text m_metronome_text;
    public TMP_Text m_bluetooth_text;
    public TMP_Text m_ui_text;

    public Slider m_reverb_slider;
    public Slider m_snare_height_slider;
    public Slider m_hand_speed_threshold_slider;
    public Slider m_hand_speed_scale_slider;
    public Slider m_foot_speed_threshold_slider;
    public Slider m_dominant_foot_speed_scale_slider;
    public Slider m_other_foot_speed_scale_slider;
    public Toggle m_override_rimshot_threshold_toggle;
    public Slider m_rimshot_speed_threshold_slider;
    public Slider m_hotspot_distance_threshold_slider;
    public Slider m_drop_clutch_openness_slider;
    public Slider m_foot_spacing_slider;
    public Slider m_min_time_between_hits_slider;
    public Slider m_overhit_speed_fraction_slider;
    public Toggle m_show_hotspots_toggle;
    public Slider m_room_size_slider;
    public Slider m_reverberance_slider;
    public Slider m_time_scale_mean_slider;
    public Slider m_time_scale_variance_slider;
    public Toggle m_three_foot_markers_toggle;
    public TMP_Text m_reverb_text;
    public TMP_Text m_snare_height_text;
    public TMP_Text m_hand_speed_threshold_text;
    public TMP_Text m_hand_speed_scale_text;
    public TMP_Text m_foot_speed_threshold_text;
    public TMP_Text m_dominant_foot_speed_scale_text;
    public TMP_Text m_other_foot_speed_scale_text;
    public TMP_Text m_rimshot_speed_threshold_text;
    public TMP_Text m_hotspot_distance_threshold_text;
    public TMP_Text m_drop_clutch_openness_text;
    public TMP_Text m_foot_spacing_text;
    public TMP_Text m_min_time_between_hits_text;
    public TMP_Text m_overhit_speed_fraction_text;
    public TMP_Text m_room_size_text;
    public TMP_Text m_reverberance_text;
    public TMP_Text m_time_scale_mean_text;
    public TMP_Text m_time_scale_variance_text;
    public TMP_Text m_dsp_effect_text;
    public TMP_Text m_multi_trigger_effect_text;

    public GameObject m_message_box_popup;

    /// <summary>
    /// Index into DspEffect, kept in the range 0 to NUM_EFFECTS-1 by the Prev and Next methods and
    /// sent to Elronia2 by SetDsp.
    /// </summary>
    int m_dsp_effect;
    /// <summary>
    /// Index into MultiTriggerEffect, kept in range and sent the same way as m_dsp_effect.
    /// </summary>
    int m_multi_trigger_effect;
    /// <summary>
    /// True between SnareHeightAutoSetPressed and the popup's OK or Cancel; while set, Update scans
    /// the hit queue each frame.
    /// </summary>
    bool m_waiting_for_hit;
    /// <summary>
    /// Slider value captured when auto-set starts, so Cancel can restore it.
    /// </summary>
    float m_saved_snare_height;

    /// <summary>
    /// Member order fixes the integer passed to Elronia2. NUM_EFFECTS is the count (8) used for
    /// wrapping and for the "n / 8" label, so new effects go before it.
    /// </summary>
    enum DspEffect {
        DSP_NONE,
        DSP_CHIPTUNE,
        DSP_MACHINA,
        DSP_GLITCH,
        DSP_HORROR,
        DSP_DISTORTED,
        DSP_FUZZY,
        DSP_MUFFLED,
        NUM_EFFECTS
    }

    /// <summary>
    /// Same pattern as DspEffect, with NUM_EFFECTS equal to 3.
    /// </summary>
    enum MultiTriggerEffect {
        MT_NONE,
        MT_EPIC,
        MT_INDUSTRIAL,
        NUM_EFFECTS
    }

    /// <summary>
    /// All slider and toggle values are written first, and the label calls follow, because each
    /// Set*Text reads the slider it formats.
    /// </summary>
    void Start()
    {
        m_master_slider.value = Elronia2.GetInstance().GetMasterVolume();
        m_drums_slider.value = Elronia2.GetInstance().GetDrumsVolume();
        m_music_slider.value = Elronia2.GetInstance().GetSongVolume();
        m_metronome_slider.value = Elronia2.GetInstance().GetMetronomeVolume();
        m_bluetooth_slider.value = Elronia2.GetInstance().GetBluetoothVolume();
        m_ui_slider.value = Elronia2.GetInstance().GetUiVolume();
        // Fractions become whole-number percentages for the slider, for example 0.2 gives 20;
        // SetDsp multiplies by 0.01 to turn it back into 0.2.
        m_reverb_slider.value = Mathf.RoundToInt(Elronia2.GetInstance().GetReverb() * 100.0f);
        m_snare_height_slider.value = Elronia2.GetInstance().GetSnareHeight();
        m_hand_speed_threshold_slider.value = Elronia2.GetInstance().GetMinHandSpeedPx();
        m_hand_speed_scale_slider.value = Mathf.RoundToInt(Elronia2.GetInstance().GetHandSpeedScale() * 100.0f);
        m_foot_speed_threshold_slider.value = Elronia2.GetInstance().GetMinFootSpeedPx();
        m_dominant_foot_speed_scale_slider.value = Mathf.RoundToInt(Elronia2.GetInstance().GetDominantFootSpeedScale() * 100.0f);
        m_other_foot_speed_scale_slider.value = Mathf.RoundToInt(Elronia2.GetInstance().GetOtherFootSpeedScale() * 100.0f);
        m_override_rimshot_threshold_toggle.isOn = Elronia2.GetInstance().GetOverrideRimshotThreshold();
        m_rimshot_speed_threshold_slider.value = Elronia2.GetInstance().GetRimshotSpeedThreshold();
        m_hotspot_distance_threshold_slider.value = Elronia2.GetInstance().GetMaxHitDistance();
        m_drop_clutch_openness_slider.value = Elronia2.GetInstance().GetClutchOpenness();
        m_foot_spacing_slider.value = Mathf.RoundToInt(Elronia2.GetInstance().GetFootSpacing() * 100.0f);
        // Seconds become milliseconds, for example 0.05 gives 50; SetMinTimeBetweenHits multiplies
        // by 0.001 to reverse it.
        m_min_time_between_hits_slider.value = Mathf.RoundToInt(Elronia2.GetInstance().GetMinTimeBetweenHits() * 1000.0f);
        m_overhit_speed_fraction_slider.value = Mathf.RoundToInt(Elronia2.GetInstance().GetOverhitSpeedFrac() * 100.0f);
        m_show_hotspots_toggle.isOn = Elronia2.GetInstance().GetShowHotspots();
        m_room_size_slider.value = Mathf.RoundToInt(Elronia2.GetInstance().GetRoomSize() * 100.0f);
        m_reverberance_slider.value = Mathf.RoundToInt(Elronia2.GetInstance().GetReverberance() * 100.0f);
        m_time_scale_mean_slider.value = Elronia2.GetInstance().GetTimeScaleMean();
        m_time_scale_variance_slider.value = Elronia2.GetInstance().GetTimeScaleVariance();
        // Both effect getters are cast to int so the Prev and Next methods can do modular
        // arithmetic on them.
        m_dsp_effect = (int)Elronia2.GetInstance().GetDspEffect();
        m_multi_trigger_effect = (int)Elronia2.GetInstance().GetMultiTriggerEffect();
        m_three_foot_markers_toggle.isOn = Elronia2.GetInstance().GetThreeFootMarkers();

        SetMasterText();
        SetDrumsText();
        SetMusicText();
        SetMetronomeText();
        SetBluetoothText();
        SetUiText();
        SetReverbText();
        SetSnareHeightText();
        SetHandSpeedThresholdText();
        SetHandSpeedScaleText();
        SetFootSpeedThresholdText();
        SetDominantFootSpeedScaleText();
        SetOtherFootSpeedScaleText();
        SetRimshotSpeedThresholdText();
        SetHotspotDistanceThresholdText();
        SetDropClutchOpennessText();
        SetFootSpacingText();
        SetMinTimeBetweenHitsText();
        SetOverhitSpeedFractionText();
        SetRoomSizeText();
        SetReverberanceText();
        SetTimeScaleMeanText();
        SetTimeScaleVarianceText();
        SetDspEffectText();
        SetMultiTriggerEffectText();
    }

    /// <summary>
    /// Polling runs only during the auto-set dialog; otherwise the frame does nothing.
    /// </summary>
    void Update()
    {
        if (m_waiting_for_hit) {
            HandleSnareHeightAutoSet();
        }
    }

    public void SetMasterText()
    {
        m_master_text.text = m_master_slider.value.ToString() + "%";
    }

    public void SetDrumsText()
    {
        m_drums_text.text = m_drums_slider.value.ToString() + "%";
    }

    public void SetMusicText()
    {
        m_music_text.text = m_music_slider.value.ToString() + "%";
    }

    public void SetMetronomeText()
    {
        m_metronome_text.text = m_metronome_slider.value.ToString() + "%";
    }

    public void SetBluetoothText()
    {
        m_bluetooth_text.text = m_bluetooth_slider.value.ToString() + "%";
    }

    public void SetUiText()
    {
        m_ui_text.text = m_ui_slider.value.ToString() + "%";
    }

    public void SetReverbText()
    {
        m_reverb_text.text = m_reverb_slider.value.ToString() + "%";
    }

    public void SetSnareHeightText()
    {
        // "0.##" drops trailing zeros, so 0.6 shows as "0.6 m" and 0.35 as "0.35 m".
        m_snare_height_text.text = m_snare_height_slider.value.ToString("0.##") + " m";
    }

    public void SetHandSpeedThresholdText()
    {
        // "F0" rounds to a whole number, so 50 shows as "50 px/s".
        m_hand_speed_threshold_text.text = m_hand_speed_threshold_slider.value.ToString("F0") + " px/s";
    }

    public void SetHandSpeedScaleText()
    {
        m_hand_speed_scale_text.text = m_hand_speed_scale_slider.value.ToString() + "%";
    }

    public void SetFootSpeedThresholdText()
    {
        m_foot_speed_threshold_text.text = m_foot_speed_threshold_slider.value.ToString("F0") + " px/s";
    }

    public void SetDominantFootSpeedScaleText()
    {
        m_dominant_foot_speed_scale_text.text = m_dominant_foot_speed_scale_slider.value.ToString() + "%";
    }

    public void SetOtherFootSpeedScaleText()
    {
        m_other_foot_speed_scale_text.text = m_other_foot_speed_scale_slider.value.ToString() + "%";
    }

    public void SetRimshotSpeedThresholdText()
    {
        // "0.#" keeps at most one decimal, so 8 shows as "8 m/s".
        m_rimshot_speed_threshold_text.text = m_rimshot_speed_threshold_slider.value.ToString("0.#") + " m/s";
    }

    public void SetHotspotDistanceThresholdText()
    {
        m_hotspot_distance_threshold_text.text = m_hotspot_distance_threshold_slider.value.ToString("0.##") + " m";
    }

    public void SetDropClutchOpennessText()
    {
        m_drop_clutch_openness_text.text = m_drop_clutch_openness_slider.value.ToString("0.##");
    }

    public void SetFootSpacingText()
    {
        m_foot_spacing_text.text = m_foot_spacing_slider.value.ToString() + "%";
    }

    public void SetMinTimeBetweenHitsText()
    {
        m_min_time_between_hits_text.text = m_min_time_between_hits_slider.value.ToString() + " ms";
    }

    public void SetOverhitSpeedFractionText()
    {
        m_overhit_speed_fraction_text.text = m_overhit_speed_fraction_slider.value.ToString() + "%";
    }

    public void SetRoomSizeText()
    {
        m_room_size_text.text = m_room_size_slider.value.ToString() + "%";
    }

    public void SetReverberanceText()
    {
        m_reverberance_text.text = m_reverberance_slider.value.ToString() + "%";
    }

    public void SetTimeScaleMeanText()
    {
        // "F2" always shows two decimals, so the default 1 shows as "1.00x".
        m_time_scale_mean_text.text = m_time_scale_mean_slider.value.ToString("F2") + "x";
    }

    public void SetTimeScaleVarianceText()
    {
        m_time_scale_variance_text.text = m_time_scale_variance_slider.value.ToString("F2") + "x";
    }

    public void SetDspEffectText()
    {
        // The label comes from the enum member name: "DSP_CHIPTUNE" loses its prefix, keeps its
        // first letter and lowercases the rest, giving "Chiptune".
        string effect_name = ((DspEffect)m_dsp_effect).ToString().Replace("DSP_", "");
        effect_name = effect_name[0].ToString() + effect_name.Substring(1).ToLower();
        // The second line is drawn smaller with a TextMeshPro size tag and shows a 1-based
        // position, for example index 1 gives "Chiptune\n<size=70%>2 / 8".
        m_dsp_effect_text.text = effect_name + "\n<size=70%>" + (m_dsp_effect + 1).ToString() + " / " + ((int)DspEffect.NUM_EFFECTS).ToString();
    }

    public void SetMultiTriggerEffectText()
    {
        // Same name-to-label conversion as the DSP label, so "MT_EPIC" becomes "Epic" with "2 / 3"
        // below it.
        string effect_name = ((MultiTriggerEffect)m_multi_trigger_effect).ToString().Replace("MT_", "");
        effect_name = effect_name[0].ToString() + effect_name.Substring(1).ToLower();
        m_multi_trigger_effect_text.text = effect_name + "\n<size=70%>" + (m_multi_trigger_effect + 1).ToString() + " / " + ((int)MultiTriggerEffect.NUM_EFFECTS).ToString();
    }

    public void SetMasterVolume()
    {
        // The slider value is rounded and cast to byte, so volume sliders need a range within
        // 0–255.
        Elronia2.GetInstance().SetVolume(Elronia2.VolumeType.MASTER_VOLUME, (byte)Mathf.RoundToInt(m_master_slider.value));
    }

    public void SetDrumsVolume()
    {
        Elronia2.GetInstance().SetVolume(Elronia2.VolumeType.DRUMS_VOLUME, (byte)Mathf.RoundToInt(m_drums_slider.value));
    }

    public void SetMusicVolume()
    {
        Elronia2.GetInstance().SetVolume(Elronia2.VolumeType.SONG_VOLUME, (byte)Mathf.RoundToInt(m_music_slider.value));
    }

    public void SetMetronomeVolume()
    {
        Elronia2.GetInstance().SetVolume(Elronia2.VolumeType.METRONOME_VOLUME, (byte)Mathf.RoundToInt(m_metronome_slider.value));
    }

    public void SetBluetoothVolume()
    {
        Elronia2.GetInstance().SetVolume(Elronia2.VolumeType.BLUETOOTH_VOLUME, (byte)Mathf.RoundToInt(m_bluetooth_slider.value));
    }

    public void SetUiVolume()
    {
        Elronia2.GetInstance().SetVolume(Elronia2.VolumeType.UI_VOLUME, (byte)Mathf.RoundToInt(m_ui_slider.value));
    }

    /// <summary>
    /// Every DSP-related setting goes in one call, so changing any one of them resends all the
    /// current slider values and both effect indices. Three sliders are converted from percent to
    /// fraction.
    /// </summary>
    public void SetDsp() {
        Elronia2.GetInstance().SetDsp(
            m_reverb_slider.value * 0.01f,
            m_room_size_slider.value * 0.01f,
            m_reverberance_slider.value * 0.01f,
            m_dsp_effect,
            m_time_scale_mean_slider.value,
            m_time_scale_variance_slider.value,
            m_multi_trigger_effect
            );
    }

    public void SetSnareHeight() {
        Elronia2.GetInstance().SetSnareHeight(m_snare_height_slider.value);
    }

    public void SetHandSpeedThreshold() {
        Elronia2.GetInstance().SetMinHandSpeedPx(m_hand_speed_threshold_slider.value);
    }

    public void SetHandSpeedScale() {
        Elronia2.GetInstance().SetHandSpeedScale(m_hand_speed_scale_slider.value * 0.01f);
    }

    public void SetFootSpeedThreshold() {
        Elronia2.GetInstance().SetMinFootSpeedPx(m_foot_speed_threshold_slider.value);
    }

    public void SetDominantFootSpeedScale() {
        Elronia2.GetInstance().SetDominantFootSpeedScale(m_dominant_foot_speed_scale_slider.value * 0.01f);
    }

    public void SetOtherFootSpeedScale() {
        Elronia2.GetInstance().SetOtherFootSpeedScale(m_other_foot_speed_scale_slider.value * 0.01f);
    }

    /// <summary>
    /// Stores the toggle state and passes it to UiHelpers.EnableSlider together with the rimshot
    /// slider.
    /// </summary>
    public void OverrideRimshotThresholdChanged() {
        Elronia2.GetInstance().SetOverrideRimshotThreshold(m_override_rimshot_threshold_toggle.isOn);
        UiHelpers.EnableSlider(m_rimshot_speed_threshold_slider, m_override_rimshot_threshold_toggle.isOn);
    }

    public void SetRimshotSpeedThreshold() {
        Elronia2.GetInstance().SetRimshotSpeedThreshold(m_rimshot_speed_threshold_slider.value);
    }

    public void SetHotspotDistanceThreshold() {
        Elronia2.GetInstance().SetMaxHitDistance(m_hotspot_distance_threshold_slider.value);
    }

    public void SetDropClutchOpenness() {
        Elronia2.GetInstance().SetClutchOpenness(m_drop_clutch_openness_slider.value);
    }

    public void SetFootSpacing() {
        Elronia2.GetInstance().SetFootSpacing(m_foot_spacing_slider.value * 0.01f);
    }

    public void SetMinTimeBetweenHits() {
        Elronia2.GetInstance().SetMinTimeBetweenHits(m_min_time_between_hits_slider.value * 0.001f);
    }

    public void SetOverhitSpeedFraction() {
        Elronia2.GetInstance().SetOverhitSpeedFrac(m_overhit_speed_fraction_slider.value * 0.01f);
    }

    public void ShowHotspotsChanged() {
        Elronia2.GetInstance().SetShowHotspots(m_show_hotspots_toggle.isOn);
    }

    public void PrevDspEffect() {
        // Adding NUM_EFFECTS-1 and then taking the modulus steps back one without a negative
        // result, which C#'s % would keep. For example, 0 + 7 = 7, and 7 % 8 = 7 wraps to the last
        // effect.
        m_dsp_effect += (int)DspEffect.NUM_EFFECTS - 1;
        m_dsp_effect %= ((int)DspEffect.NUM_EFFECTS);
        SetDspEffectText();
        SetDsp();
    }

    /// <summary>
    /// Steps forward with wrap-around, for example 7 + 1 = 8, and 8 % 8 = 0.
    /// </summary>
    public void NextDspEffect() {
        m_dsp_effect += 1;
        m_dsp_effect %= ((int)DspEffect.NUM_EFFECTS);
        // The label is updated before SetDsp, which sends the new index to Elronia2.
        SetDspEffectText();
        SetDsp();
    }

    /// <summary>
    /// Same wrap-back rule as PrevDspEffect with a count of 3, so 0 goes to 2.
    /// </summary>
    public void PrevMultiTriggerEffect() {
        m_multi_trigger_effect += ((int)MultiTriggerEffect.NUM_EFFECTS) - 1;
        m_multi_trigger_effect %= ((int)MultiTriggerEffect.NUM_EFFECTS);
        SetMultiTriggerEffectText();
        SetDsp();
    }

    /// <summary>
    /// Forward wrap with a count of 3, so 2 goes to 0.
    /// </summary>
    public void NextMultiTriggerEffect() {
        m_multi_trigger_effect += 1;
        m_multi_trigger_effect %= ((int)MultiTriggerEffect.NUM_EFFECTS);
        SetMultiTriggerEffectText();
        SetDsp();
    }

    public void ThreeFootMarkersChanged() {
        Elronia2.GetInstance().SetThreeFootMarkers(m_three_foot_markers_toggle.isOn);
    }

    /// <summary>
    /// Each reset writes default slider values, pushes them through the normal setters, then
    /// refreshes the labels. This keeps Elronia2 and the UI matching without relying on slider
    /// events.
    /// </summary>
    public void ResetToDefaults_General()
    {
        m_snare_height_slider.value = 0.6f;
        m_hotspot_distance_threshold_slider.value = 0.35f;
        m_show_hotspots_toggle.isOn = false;
        SetSnareHeight();
        SetHotspotDistanceThreshold();
        ShowHotspotsChanged();
        SetSnareHeightText();
        SetHotspotDistanceThresholdText();
    }

    /// <summary>
    /// Every volume is reset to 50, which the labels show as "50%".
    /// </summary>
    public void ResetToDefaults_Volumes()
    {
        m_master_slider.value = 50;
        m_drums_slider.value = 50;
        m_music_slider.value = 50;
        m_metronome_slider.value = 50;
        m_bluetooth_slider.value = 50;
        m_ui_slider.value = 50;
        SetMasterVolume();
        SetDrumsVolume();
        SetMusicVolume();
        SetMetronomeVolume();
        SetBluetoothVolume();
        SetUiVolume();
        SetMasterText();
        SetDrumsText();
        SetMusicText();
        SetMetronomeText();
        SetBluetoothText();
        SetUiText();
    }

    /// <summary>
    /// Defaults are in slider units, so they are later scaled by 0.01 or 0.001 in the setters.
    /// </summary>
    public void ResetToDefaults_Hands()
    {
        m_hand_speed_threshold_slider.value = 50;
        m_hand_speed_scale_slider.value = 100;                      // 100 = 1.0x
        m_override_rimshot_threshold_toggle.isOn = false;
        m_rimshot_speed_threshold_slider.value = 8;                 // 8 = 8 m/s
        m_min_time_between_hits_slider.value = 0;                   // 0 = unlimited
        m_overhit_speed_fraction_slider.value = 50;                 // 50 = 0.5
        SetHandSpeedThreshold();
        SetHandSpeedScale();
        // Calling this after clearing the toggle sends false to Elronia2 and passes the new state
        // for the rimshot slider to UiHelpers.
        OverrideRimshotThresholdChanged();
        SetRimshotSpeedThreshold();
        SetMinTimeBetweenHits();
        SetOverhitSpeedFraction();
        SetHandSpeedThresholdText();
        SetHandSpeedScaleText();
        SetRimshotSpeedThresholdText();
        SetMinTimeBetweenHitsText();
        SetOverhitSpeedFractionText();
    }

    /// <summary>
    /// The clutch default 0.5 is not scaled, because SetDropClutchOpenness passes the raw slider
    /// value through.
    /// </summary>
    public void ResetToDefaults_Feet()
    {
        m_foot_speed_threshold_slider.value = 50;
        m_dominant_foot_speed_scale_slider.value = 100;             // 100 = 1.0x
        m_other_foot_speed_scale_slider.value = 100;                // 100 = 1.0x
        m_drop_clutch_openness_slider.value = 0.5f;
        m_foot_spacing_slider.value = 100;                          // 100 = 1.0
        m_three_foot_markers_toggle.isOn = false;
        SetFootSpeedThreshold();
        SetDominantFootSpeedScale();
        SetOtherFootSpeedScale();
        SetDropClutchOpenness();
        SetFootSpacing();
        SetFootSpeedThresholdText();
        SetDominantFootSpeedScaleText();
        SetOtherFootSpeedScaleText();
        SetDropClutchOpennessText();
        SetFootSpacingText();
    }

    /// <summary>
    /// The effect indices are plain fields rather than sliders, so they are reset directly. A
    /// single SetDsp call then sends everything.
    /// </summary>
    public void ResetToDefaults_Dsp()
    {
        m_reverb_slider.value = 20;             // 20 = 20%
        m_room_size_slider.value = 100;         // 100 = 100%
        m_reverberance_slider.value = 50;       // 50 = 50%
        m_time_scale_mean_slider.value = 1;     // 1.0 = 100% = no scaling
        m_time_scale_variance_slider.value = 0; // 0 = no variance / randomness
        m_dsp_effect = (int)DspEffect.DSP_NONE; // None = play back as-is
        m_multi_trigger_effect = ((int)MultiTriggerEffect.MT_NONE); // None = transmit hit as-is
        SetDsp();
        SetReverbText();
        SetRoomSizeText();
        SetReverberanceText();
        SetTimeScaleMeanText();
        SetTimeScaleVarianceText();
        SetDspEffectText();
        SetMultiTriggerEffectText();
    }

    /// <summary>
    /// Takes the first hand hit in the queue whose speed is at least 2.0 as the snare sample, and
    /// ignores foot hits and slower swings.
    /// </summary>
    void HandleSnareHeightAutoSet()
    {
        foreach (var hit in Elronia2.GetInstance().GetHitQueue())
        {
            if (hit.speed >= 2.0f && (hit.limb == Elronia2.Limb.LEFT_HAND || hit.limb == Elronia2.Limb.RIGHT_HAND))
            {
                // The stick position is read from the same hand that produced the hit.
                Vector3 stick_pos = hit.limb == Elronia2.Limb.LEFT_HAND ? Elronia2.GetInstance().GetLeftStickPos() : Elronia2.GetInstance().GetRightStickPos();
                // The new height is the stick's y added to the current snare height. For example,
                // a current height of 0.6 and a stick y of -0.1 give 0.5. Because SetSnareHeight
                // runs right away, later hits in the same dialog build on the updated height.
                m_snare_height_slider.value = stick_pos.y + Elronia2.GetInstance().GetSnareHeight();
                SetSnareHeight();
                SetSnareHeightText();
                // Only one hit is applied per frame, so one queue full of hits cannot shift the
                // height several times in a single frame.
                return;
            }
        }
    }

    public void SnareHeightAutoSetPressed()
    {
        Elronia2.GetInstance().SetCheckHandDistance(false);   // Prevent accidental hits during dialog

        // The flag and the saved value are set before the popup opens. Polling starts on the next
        // Update, and Cancel always has a value to restore.
        m_waiting_for_hit = true;
        m_saved_snare_height = m_snare_height_slider.value;
        // The popup is created through the PopupOpener on m_message_box_popup. Its OK and Cancel
        // buttons are wired to the two private handlers below, which are the only places that
        // clear m_waiting_for_hit.
        MessageBoxPopup message_box = m_message_box_popup.GetComponent<PopupOpener>().Open().GetComponent<MessageBoxPopup>();
        message_box.SetButtonConfig(MessageBoxPopup.ButtonConfig.OK_CANCEL);
        message_box.SetOkYesListener(SnareHeightAutoSetOk);
        message_box.SetCancelNoListener(SnareHeightAutoSetCancel);
        message_box.SetText("Hit the air firmly at the desired height of the snare drum. For an accurate result, bring your stick to an abrupt stop rather than following through.\n\nPress OK when done or Cancel to undo.");
    }

    /// <summary>
    /// OK keeps whatever height polling last applied, because each accepted hit was already sent to
    /// Elronia2. It only turns hand-distance checking back on and stops polling.
    /// </summary>
    void SnareHeightAutoSetOk()
    {
        Elronia2.GetInstance().SetCheckHandDistance(true);
        m_waiting_for_hit = false;
    }

    /// <summary>
    /// Cancel writes the saved value back to the slider, Elronia2 and the label before turning
    /// hand-distance checking back on and stopping polling.
    /// </summary>
    void SnareHeightAutoSetCancel()
    {
        m_snare_height_slider.value = m_saved_snare_height;
        SetSnareHeight();
        SetSnareHeightText();
        Elronia2.GetInstance().SetCheckHandDistance(true);

        m_waiting_for_hit = false;
    }
}
