// The Settings panel, as the Unity scene wires it: the main menu's Settings button opens the
// panel's prefab through its PopupOpener. The prefab holds the panel's sliders, toggles and
// steppers wired to SettingsPanel's public handlers (a slider's label follows its value, and its
// release sends it), its message-box popup, and the MIDI tab with its list and the list-item and
// piece prefabs carrying the widgets that SettingsPanel_MidiTab indexes.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    /// <summary>
    /// Builds the panel as an asset inside BuildingAssets, in an order that matters. The MIDI tab's
    /// list-item prefab, piece prefab and scroll rect are set first, and only then does
    /// FillPlaceholders(popup) run, so the fields set by hand are the tab's real objects. Every
    /// slider, toggle, dragger and button read after that is one that FillPlaceholders provided, on
    /// the panel or on the tab below it. The returned popup becomes the Settings button's
    /// PopupOpener prefab in MainMenuScene.
    /// </summary>
    static GameObject SettingsPanelPrefab()
    {
        using (PlayerLoop.BuildingAssets())
        {
            // The Popup component sits next to SettingsPanel on the root, which is what the Close
            // button targets further down.
            var popup = new GameObject("SettingsPanel", typeof(RectTransform), typeof(Popup), typeof(SettingsPanel));
            var panel = popup.GetComponent<SettingsPanel>();
            var tab = Add<SettingsPanel_MidiTab>(popup, "MidiTab");
            // A bare object with a Button, and a Text child whose label is empty, so the list item
            // carries no text of its own.
            tab.m_list_item_prefab = new GameObject("MidiMap", typeof(RectTransform), typeof(Button));
            Label(tab.m_list_item_prefab.GetComponent<Button>(), "");
            // PiecePrefab runs inside this method's BuildingAssets scope, because it opens none of
            // its own.
            tab.m_piece_prefab = PiecePrefab();
            tab.m_scroll_rect = Add<ScrollRect>(tab.gameObject, "List");
            tab.m_scroll_rect.content = (RectTransform)PlayerLoop.NewChild(tab.m_scroll_rect.gameObject, "Content").transform;
            tab.m_scroll_rect.gameObject.AddComponent<CenterOnItem>();
            // Fills the panel's and the tab's other serialized references, so it must come after
            // the fields set by hand and before any control below is read.
            PlayerLoop.FillPlaceholders(popup);
            // Gives the panel's message-box holder a PopupOpener whose prefab is a MessageBoxPopup
            // with its Ok, Yes and No buttons wired by Popup<T>.
            Opener<MessageBoxPopup>(panel.m_message_box_popup);

            // Volumes and percentages are whole numbers; the rest are plain values.
            Slider(panel, panel.m_master_slider, 0, 100, nameof(SettingsPanel.SetMasterText), nameof(SettingsPanel.SetMasterVolume));
            Slider(panel, panel.m_drums_slider, 0, 100, nameof(SettingsPanel.SetDrumsText), nameof(SettingsPanel.SetDrumsVolume));
            Slider(panel, panel.m_music_slider, 0, 100, nameof(SettingsPanel.SetMusicText), nameof(SettingsPanel.SetMusicVolume));
            Slider(panel, panel.m_metronome_slider, 0, 100, nameof(SettingsPanel.SetMetronomeText), nameof(SettingsPanel.SetMetronomeVolume));
            Slider(panel, panel.m_bluetooth_slider, 0, 100, nameof(SettingsPanel.SetBluetoothText), nameof(SettingsPanel.SetBluetoothVolume));
            Slider(panel, panel.m_ui_slider, 0, 100, nameof(SettingsPanel.SetUiText), nameof(SettingsPanel.SetUiVolume));
            // Reverb, room size, reverberance and both time-scale sliders all send SetDsp on
            // release, so one handler takes every DSP value while each slider keeps its own label
            // handler.
            Slider(panel, panel.m_reverb_slider, 0, 100, nameof(SettingsPanel.SetReverbText), nameof(SettingsPanel.SetDsp));
            Slider(panel, panel.m_room_size_slider, 0, 100, nameof(SettingsPanel.SetRoomSizeText), nameof(SettingsPanel.SetDsp));
            Slider(panel, panel.m_reverberance_slider, 0, 100, nameof(SettingsPanel.SetReverberanceText), nameof(SettingsPanel.SetDsp));
            // The time scale runs from 0.25 to 4 with whole set to false, so values like 1.5 are
            // kept rather than rounded.
            Slider(panel, panel.m_time_scale_mean_slider, 0.25f, 4, nameof(SettingsPanel.SetTimeScaleMeanText), nameof(SettingsPanel.SetDsp), false);
            Slider(panel, panel.m_time_scale_variance_slider, 0, 1, nameof(SettingsPanel.SetTimeScaleVarianceText), nameof(SettingsPanel.SetDsp), false);
            Slider(panel, panel.m_snare_height_slider, 0.2f, 1.2f, nameof(SettingsPanel.SetSnareHeightText), nameof(SettingsPanel.SetSnareHeight), false);
            Slider(panel, panel.m_hand_speed_threshold_slider, 0, 500, nameof(SettingsPanel.SetHandSpeedThresholdText), nameof(SettingsPanel.SetHandSpeedThreshold));
            Slider(panel, panel.m_hand_speed_scale_slider, 10, 300, nameof(SettingsPanel.SetHandSpeedScaleText), nameof(SettingsPanel.SetHandSpeedScale));
            Slider(panel, panel.m_foot_speed_threshold_slider, 0, 500, nameof(SettingsPanel.SetFootSpeedThresholdText), nameof(SettingsPanel.SetFootSpeedThreshold));
            Slider(panel, panel.m_dominant_foot_speed_scale_slider, 10, 300, nameof(SettingsPanel.SetDominantFootSpeedScaleText), nameof(SettingsPanel.SetDominantFootSpeedScale));
            Slider(panel, panel.m_other_foot_speed_scale_slider, 10, 300, nameof(SettingsPanel.SetOtherFootSpeedScaleText), nameof(SettingsPanel.SetOtherFootSpeedScale));
            Slider(panel, panel.m_rimshot_speed_threshold_slider, 1, 20, nameof(SettingsPanel.SetRimshotSpeedThresholdText), nameof(SettingsPanel.SetRimshotSpeedThreshold), false);
            Slider(panel, panel.m_hotspot_distance_threshold_slider, 0.05f, 1, nameof(SettingsPanel.SetHotspotDistanceThresholdText), nameof(SettingsPanel.SetHotspotDistanceThreshold), false);
            Slider(panel, panel.m_drop_clutch_openness_slider, 0, 1, nameof(SettingsPanel.SetDropClutchOpennessText), nameof(SettingsPanel.SetDropClutchOpenness), false);
            Slider(panel, panel.m_foot_spacing_slider, 10, 300, nameof(SettingsPanel.SetFootSpacingText), nameof(SettingsPanel.SetFootSpacing));
            Slider(panel, panel.m_min_time_between_hits_slider, 0, 200, nameof(SettingsPanel.SetMinTimeBetweenHitsText), nameof(SettingsPanel.SetMinTimeBetweenHits));
            Slider(panel, panel.m_overhit_speed_fraction_slider, 0, 100, nameof(SettingsPanel.SetOverhitSpeedFractionText), nameof(SettingsPanel.SetOverhitSpeedFraction));
            // The rimshot threshold starts off, as its override toggle does; the toggle enables it.
            UiHelpers.EnableSlider(panel.m_rimshot_speed_threshold_slider, false);
            // These toggles call their handler on every change of value, with no release step as
            // the sliders have.
            panel.m_override_rimshot_threshold_toggle.onValueChanged.AddPersistentListener(panel, nameof(SettingsPanel.OverrideRimshotThresholdChanged));
            panel.m_show_hotspots_toggle.onValueChanged.AddPersistentListener(panel, nameof(SettingsPanel.ShowHotspotsChanged));
            panel.m_three_foot_markers_toggle.onValueChanged.AddPersistentListener(panel, nameof(SettingsPanel.ThreeFootMarkersChanged));
            // Each name is both the button's object name and the SettingsPanel method it calls, so
            // a name must match a public handler. The label follows the prefix:
            // "ResetToDefaults_Feet" gives "Reset to defaults", "PrevDspEffect" gives "<",
            // "NextMultiTriggerEffect" gives ">", and "SnareHeightAutoSetPressed" falls through to
            // "Auto-set".
            foreach (var handler in new[] { "PrevDspEffect", "NextDspEffect", "PrevMultiTriggerEffect", "NextMultiTriggerEffect", "SnareHeightAutoSetPressed",
                                            "ResetToDefaults_General", "ResetToDefaults_Volumes", "ResetToDefaults_Hands", "ResetToDefaults_Feet", "ResetToDefaults_Dsp" })
                Button(popup, handler, panel, handler, handler.StartsWith("Reset") ? "Reset to defaults" : handler.StartsWith("Prev") ? "<" : handler.StartsWith("Next") ? ">" : "Auto-set");
            // Inside Scenes the name Popup is also the method Popup<T>, so global:: is needed to
            // reach the Popup type's Close.
            Button(popup, "Close", popup.GetComponent<Popup>(), nameof(global::Popup.Close), "Close");

            // Any of the six mapping toggles rebuilds the MIDI map at once.
            foreach (var toggle in new[] { tab.m_hihat_cc4_toggle, tab.m_snare_cc16_toggle, tab.m_ride_cc17_toggle, tab.m_hihat_pedal_close_toggle, tab.m_hihat_pedal_splash_toggle, tab.m_reverse_hihat_cc_toggle })
                toggle.onValueChanged.AddPersistentListener(tab, nameof(SettingsPanel_MidiTab.UpdateMidiMap));
            // The channel steps from 1 to 16, and the map is rebuilt only when the pointer is
            // released, not while dragging.
            Dragger(tab.m_channel_dragger, 1, 16).m_on_pointer_up_event.AddPersistentListener(tab, nameof(SettingsPanel_MidiTab.UpdateMidiMap));
            for (int i = 0; i < tab.m_choke_note_dragger.Length; i++)
            {
                // Choke notes span the MIDI note range 0 to 127, and the map is rebuilt on
                // release.
                Dragger(tab.m_choke_note_dragger[i], 0, 127).m_on_pointer_up_event.AddPersistentListener(tab, nameof(SettingsPanel_MidiTab.UpdateMidiMap));
                // The index i is passed as the listener's argument when this line runs, so the
                // first dragger's drag sends 0, the second sends 1, and so on, telling
                // UpdateChokeNoteText which text to change.
                tab.m_choke_note_dragger[i].m_on_drag_event.AddPersistentListener(tab, nameof(SettingsPanel_MidiTab.UpdateChokeNoteText), i);
            }
            // The speed labels clamp the two speeds against each other when a slider is released.
            Slider(tab, tab.m_min_speed_slider, 0, 10, nameof(SettingsPanel_MidiTab.SetMinSpeedText), nameof(SettingsPanel_MidiTab.UpdateMidiMap), false, true);
            // As with the minimum, label_on_release puts SetMaxSpeedText on the release event
            // ahead of UpdateMidiMap.
            Slider(tab, tab.m_max_speed_slider, 0, 10, nameof(SettingsPanel_MidiTab.SetMaxSpeedText), nameof(SettingsPanel_MidiTab.UpdateMidiMap), false, true);
            Label(tab.m_load_button, "Load");
            tab.m_load_button.onClick.AddPersistentListener(tab, nameof(SettingsPanel_MidiTab.Load));
            Label(tab.m_delete_button, "Delete");
            tab.m_delete_button.onClick.AddPersistentListener(tab, nameof(SettingsPanel_MidiTab.Delete));
            // Load, Delete and Save As each call the tab method of the same name when clicked.
            Label(tab.m_save_as_button, "Save As:");
            tab.m_save_as_button.onClick.AddPersistentListener(tab, nameof(SettingsPanel_MidiTab.SaveAs));
            return popup;
        }
    }

    /// <summary>A slider's range, its label handler on each change and its value handler on release (or both on release).</summary>
    static void Slider(Component target, Slider slider, float min, float max, string on_change, string on_release, bool whole = true, bool label_on_release = false)
    {
        slider.minValue = min;
        slider.maxValue = max;
        // whole defaults to true, so the volume sliders pass only their range and snap to
        // integers.
        slider.wholeNumbers = whole;
        // SliderEndDrag supplies the release event, which is created here so that the listeners
        // below have an event to join.
        var end_drag = slider.gameObject.AddComponent<SliderEndDrag>();
        end_drag.m_end_drag_event = new UnityEngine.Events.UnityEvent();
        // With label_on_release, the label handler moves from onValueChanged to the release event
        // and is added there before on_release.
        if (label_on_release)
            end_drag.m_end_drag_event.AddPersistentListener(target, on_change);
        else
            slider.onValueChanged.AddPersistentListener(target, on_change);
        // The value handler is always on the release event, whichever event carries the label.
        end_drag.m_end_drag_event.AddPersistentListener(target, on_release);
    }

    /// <summary>
    /// A named child button with a text label whose click calls handler on target.
    /// </summary>
    static void Button(GameObject parent, string name, Component target, string handler, string label)
    {
        var button = Add<Button>(parent, name);
        Label(button, label);
        button.onClick.AddPersistentListener(target, handler);
    }

    /// <summary>A MIDI note or channel stepper: the value shows on its own text; minus and plus step it.</summary>
    static ValueDragger Dragger(ValueDragger dragger, float min, float max)
    {
        // The value's text lives on the dragger's own object rather than on a child.
        dragger.gameObject.AddComponent<TextMeshProUGUI>();
        dragger.m_min_value = min;
        dragger.m_max_value = max;
        // Zero decimal places, so a channel shows as 1 to 16 and a note as 0 to 127.
        dragger.m_num_decimal_places = 0;
        // m_minus_button and m_plus_button must already be set, which is why PiecePrefab fills
        // placeholders before calling Dragger.
        dragger.m_minus_button.onClick.AddPersistentListener(dragger, nameof(ValueDragger.DecrementValue));
        dragger.m_plus_button.onClick.AddPersistentListener(dragger, nameof(ValueDragger.IncrementValue));
        return dragger;
    }

    /// <summary>One piece's row: its texts in the order the tab indexes them (title, normal note, its name, accent note, its name, speed threshold).</summary>
    static GameObject PiecePrefab()
    {
        var piece = new GameObject("Piece", typeof(RectTransform));
        Add<TextMeshProUGUI>(piece, "Title");
        // The loop adds each note dragger before its name text, giving Title, NormalNote,
        // NormalNoteName, AccentNote, AccentNoteName in child order.
        foreach (var note in new[] { "NormalNote", "AccentNote" })
        {
            Add<ValueDragger>(piece, note);
            Add<TextMeshProUGUI>(piece, note + "Name");
        }
        // The top of 10 matches the 0 to 10 range of the tab's minimum and maximum speed sliders.
        var slider = Add<Slider>(piece, "SpeedThreshold");
        slider.maxValue = 10;
        slider.gameObject.AddComponent<SliderEndDrag>();
        Add<TextMeshProUGUI>(piece, "SpeedThresholdText");
        PlayerLoop.FillPlaceholders(piece);
        // includeInactive is true, so both note draggers get the 0 to 127 range even if one is
        // inactive.
        foreach (var dragger in piece.GetComponentsInChildren<ValueDragger>(true))
            Dragger(dragger, 0, 127);
        return piece;
    }
}
