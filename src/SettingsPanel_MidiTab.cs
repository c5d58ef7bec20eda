/*
 * Edits the MIDI map held by the Elronia2 singleton and manages the list of saved map files. Start
 * adds one button per map file, reselects the file matching the current map name, and builds 29
 * piece rows. In each row, dragging updates only the labels, while releasing commits through
 * UpdateMidiMap. Start then fills every widget through LoadMidiMap. UpdateMidiMap copies the
 * widgets into the map and pushes it, and it puts an asterisk on the Save As label. LoadMidiMap
 * does the reverse and clears the asterisk. Load, Delete and SaveAs act on the item in
 * m_last_selected, and they keep the shared info list and the scroll list in step.
 */
using UnityEngine;
using UnityEngine.UI;
using Events = UnityEngine.Events;
using TMPro;

public class SettingsPanel_MidiTab : MonoBehaviour {
    /// <summary>
    /// Both map methods index the choke arrays from 0 up to this count, so each array needs at
    /// least this many entries.
    /// </summary>
    const int NUM_CHOKE_NOTES = 4;
    /// <summary>
    /// Sizes m_widgets. Start fills one entry per name in piece_names, which lists 29 pieces.
    /// </summary>
    const int NUM_PIECES = 29;

    /// <summary>
    /// Text colour of preset entries, restored when a preset item loses its highlight.
    /// </summary>
    static readonly Color PRESET_COLOR = new Color(1.0f, 0.6f, 0.0f, 1.0f);

    // Top bar

    public ScrollRect m_scroll_rect;
    public GameObject m_list_item_prefab;
    /// <summary>
    /// Raised for each map item added and lowered for each one deleted. This keeps the map items
    /// together ahead of the piece rows, which are appended after them.
    /// </summary>
    public int m_preset_list_sibling_idx; // Where to insert new list items
    public GameObject m_piece_prefab;

    // Side bar (up to Reverse hi-hat CC)

    public Toggle m_hihat_cc4_toggle;
    public Toggle m_snare_cc16_toggle;
    public Toggle m_ride_cc17_toggle;
    public Toggle m_hihat_pedal_close_toggle;
    public Toggle m_hihat_pedal_splash_toggle;
    public Toggle m_reverse_hihat_cc_toggle;
    public ValueDragger m_channel_dragger;

    public Slider m_min_speed_slider;
    public Slider m_max_speed_slider;
    public TMP_Text m_min_speed_text;
    public TMP_Text m_max_speed_text;

    // Bottom bar (Save As)

    public Button m_load_button;
    public Button m_delete_button;
    public Button m_save_as_button;
    public TMP_InputField m_save_as_name;

    struct PieceWidgets {
        public ValueDragger normal_note_dragger;
        public ValueDragger accent_note_dragger;
        public Slider speed_threshold_slider;
        public TMP_Text normal_note_text;
        public TMP_Text accent_note_text;
        public TMP_Text speed_threshold_text;
    };

    /// <summary>
    /// Highlighted list item, or null. Its label plus ".a2m" names the file that Load and Delete
    /// act on.
    /// </summary>
    GameObject m_last_selected = null;

    public ValueDragger[] m_choke_note_dragger = new ValueDragger[NUM_CHOKE_NOTES];
    public TMP_Text[] m_choke_note_text = new TMP_Text[NUM_CHOKE_NOTES];

    PieceWidgets[] m_widgets = new PieceWidgets[NUM_PIECES];

    // Start is called before the first frame update
    void Start() {
        GameObject last_selected = null;

        foreach (Elronia2.MidiMapInfo midi_map_info in Elronia2.GetInstance().GetMidiMapInfos()) {
            string filename = midi_map_info.name;
            // Expects every file name to end in a four-character extension such as ".a2m".
            string name = filename.Substring(0, filename.Length - 4);

            // Add an entry for this midi map
            var new_list_item = Instantiate(m_list_item_prefab);
            new_list_item.transform.SetParent(m_scroll_rect.content.transform, false);
            // Post-increment: the next item goes one slot after this one.
            new_list_item.transform.SetSiblingIndex(m_preset_list_sibling_idx++);
            TMP_Text text_item = new_list_item.GetComponentInChildren<TMP_Text>();
            text_item.text = name;
            if (midi_map_info.is_preset) {
                text_item.color = PRESET_COLOR;
            }
            // new_list_item is declared inside the loop, so each delegate captures its own item.
            new_list_item.GetComponent<Button>().onClick.AddListener(delegate { HandleButtonPress(new_list_item); });

            // Restore the last active midi map
            if (filename == Elronia2.GetInstance().GetMidiMapName()) {
                last_selected = new_list_item;
            }
        }

        if (last_selected != null) {
            // Selecting highlights the item and fills the Save As field. The list is then scrolled
            // so the item is centred.
            HandleButtonPress(last_selected);
            RectTransform item_rect = last_selected.GetComponent<RectTransform>();
            m_scroll_rect.GetComponent<CenterOnItem>().CenterVertically(item_rect);
        }

        string[] piece_names = { "KICK 1", "KICK 2", "SNARE 1", "SNARE 2", "CROSS-STICK", "TOM 8\"", "TOM 10\"", "TOM 12\"",
                                 "TOM 14\"", "TOM 16\"", "HH CLOSED/CC4", "HH OPEN", "HH PEDAL", "HH SPLASH",
                                 "CRASH 1", "CRASH 2", "CRASH 3", "SPLASH 1", "SPLASH 2", "RIDE", "RIDE BELL", "CHINA",
                                 "STACK", "COWBELL", "CUSTOM HAND 1", "CUSTOM HAND 2", "CUSTOM HAND 3", "CUSTOM FOOT",
                                 "CUSTOM HAND-AND-FOOT" };
        for (int i = 0; i < piece_names.Length; i++ ) {
            var new_piece = Instantiate(m_piece_prefab);
            new_piece.transform.SetParent(m_scroll_rect.content.transform, false);
            // The indices below follow the order of components in the piece prefab. Dragger 0 is
            // the normal note and dragger 1 the accent note. Labels 0, 2, 4 and 5 are the piece
            // name, the normal note, the accent note and the speed threshold.
            ValueDragger[] value_draggers = new_piece.GetComponentsInChildren<ValueDragger>();
            Slider speed_threshold_slider = new_piece.GetComponentInChildren<Slider>();
            TMP_Text[] text = new_piece.GetComponentsInChildren<TMP_Text>();

            int idx = i;    // For lambda capturing

            text[0].text = piece_names[i];
            // Dragging only relabels the note. The map is rebuilt and pushed once, when the
            // pointer is released.
            value_draggers[0].m_on_drag_event.AddListener(delegate {UpdateNormalNoteText(idx);});
            value_draggers[0].m_on_pointer_up_event.AddListener(delegate {UpdateMidiMap();});
            value_draggers[1].m_on_drag_event.AddListener(delegate {UpdateAccentNoteText(idx);});
            value_draggers[1].m_on_pointer_up_event.AddListener(delegate {UpdateMidiMap();});
            // The slider relabels on every value change but commits only when the drag ends.
            speed_threshold_slider.onValueChanged.AddListener(delegate(float thresh) {UpdateSpeedThresholdText(idx); });
            speed_threshold_slider.GetComponent<SliderEndDrag>().m_end_drag_event.AddListener(delegate {UpdateMidiMap();});

            m_widgets[i].normal_note_dragger = value_draggers[0];
            m_widgets[i].accent_note_dragger = value_draggers[1];
            m_widgets[i].speed_threshold_slider = speed_threshold_slider;
            m_widgets[i].normal_note_text = text[2];
            m_widgets[i].accent_note_text = text[4];
            m_widgets[i].speed_threshold_text = text[5];
        }

        // Registered after the items are selected above, so the Save As text set during Start is
        // not passed through SaveAsNameChanged.
        m_save_as_name.onValueChanged.AddListener(SaveAsNameChanged);

        LoadMidiMap();
    }

    void OnDestroy() {
        m_save_as_name.onValueChanged.RemoveAllListeners();
    }

    public void Load() {
        if (m_last_selected == null) {
            return;
        }
        string fname = m_last_selected.GetComponentInChildren<TMP_Text>().text + ".a2m";
        // LoadMidiMap is passed as the callback so the widgets can be refilled from the newly
        // loaded map.
        Elronia2.GetInstance().LoadMidiMap(fname, new Elronia2.LoadMidiMapCallback(LoadMidiMap));
    }

    public void Delete() {
        if (m_last_selected == null) {
            return;
        }

        string name = m_last_selected.GetComponentInChildren<TMP_Text>().text;
        string filename = name + ".a2m";

        Elronia2.GetInstance().DeleteFile("midi_maps/" + filename);

        var info_list = Elronia2.GetInstance().GetMidiMapInfos();
        // Removes only the first match found from the end, so one entry goes per delete.
        for (int i = info_list.Count - 1; i >= 0; i--) {
            if (info_list[i].name == filename) {
                info_list.RemoveAt(i);
                break;
            }
        }

        // Remove list item and update selection to either the prev or next item
        Transform new_last_selected = null;
        // Each non-matching child becomes the candidate, so deleting B from A, B, C selects A. If
        // the match is child 0, there is no earlier candidate, so child 1 is taken instead, if it
        // exists.
        for (int i = 0; i < m_scroll_rect.content.transform.childCount; i++) {
            var transform = m_scroll_rect.content.transform.GetChild(i);
            if (transform.GetComponentInChildren<TMP_Text>().text == name) {
                if (new_last_selected == null && i + 1 < m_scroll_rect.content.transform.childCount) {
                    new_last_selected = m_scroll_rect.content.transform.GetChild(i + 1);
                }
                transform.gameObject.SetActive(false); // To prevent layout flickering for one frame
                Destroy(transform.gameObject);
                m_last_selected = null; // Hidden now, so there is nothing left to unhighlight
                // Keeps the insertion point one slot after the remaining map items.
                m_preset_list_sibling_idx--;
                break;
            }
            else {
                new_last_selected = transform;
            }
        }

        if (new_last_selected == null) {
            m_last_selected = null;
        }
        else {
            HandleButtonPress(new_last_selected.gameObject);
        }

        // No asterisk: the widgets still show the map as it was before the delete.
        m_save_as_button.GetComponentInChildren<TMP_Text>().text = "Save As:";
    }

    public void SaveAs() {
        string name = m_save_as_name.text;
        string filename = name + ".a2m";

        // Saves the current map under the typed name plus ".a2m".
        Elronia2.GetInstance().SaveMidiMap(filename);

        var info_list = Elronia2.GetInstance().GetMidiMapInfos();
        bool found = false;
        // Saving over an existing name adds no list item and leaves the selection as it is.
        foreach (var info in info_list) {
            if (info.name == filename) {
                found = true;
                break;
            }
        }
        if (!found) {
            Elronia2.MidiMapInfo info = new Elronia2.MidiMapInfo();
            info.name = filename;
            info.is_preset = false;
            info_list.Add(info);

            var new_list_item = Instantiate(m_list_item_prefab);
            new_list_item.transform.SetParent(m_scroll_rect.content.transform, false);
            new_list_item.transform.SetSiblingIndex(m_preset_list_sibling_idx++);
            new_list_item.GetComponentInChildren<TMP_Text>().text = name;
            new_list_item.GetComponent<Button>().onClick.AddListener(delegate { HandleButtonPress(new_list_item); });
            // The new item is not a preset, so selecting it turns on the Delete button.
            HandleButtonPress(new_list_item);
        }

        m_save_as_button.GetComponentInChildren<TMP_Text>().text = "Save As:";
    }

    public void SetMinSpeedText() {
        // Min may not exceed max. For example, a value of 3.14 is shown as "3.1 m/s".
        if (m_min_speed_slider.value > m_max_speed_slider.value) {
            m_min_speed_slider.value = m_max_speed_slider.value;
        }
        m_min_speed_text.text = m_min_speed_slider.value.ToString("F1") + " m/s";
    }

    public void SetMaxSpeedText() {
        if (m_max_speed_slider.value < m_min_speed_slider.value) {
            m_max_speed_slider.value = m_min_speed_slider.value;
        }
        m_max_speed_text.text = m_max_speed_slider.value.ToString("F1") + " m/s";
    }

    public void UpdateMidiMap() {
        // Taken by reference, so each assignment below changes the map Elronia2 holds rather than
        // a copy.
        ref Elronia2.UpdateMidiMapData map = ref Elronia2.GetInstance().GetMidiMap();
        map.min_speed = m_min_speed_slider.value;
        map.max_speed = m_max_speed_slider.value;
        map.send_hihat_cc4 = m_hihat_cc4_toggle.isOn ? (byte)1 : (byte)0;
        map.send_snare_cc16 = m_snare_cc16_toggle.isOn ? (byte)1 : (byte)0;
        map.send_ride_cc17 = m_ride_cc17_toggle.isOn ? (byte)1 : (byte)0;
        map.send_hihat_pedal_close = m_hihat_pedal_close_toggle.isOn ? (byte)1 : (byte)0;
        map.send_hihat_pedal_splash = m_hihat_pedal_splash_toggle.isOn ? (byte)1 : (byte)0;
        map.reverse_hihat_cc = m_reverse_hihat_cc_toggle.isOn ? (byte)1 : (byte)0;
        map.channel = (byte)(Mathf.RoundToInt(m_channel_dragger.m_value) - 1);

        for (int i = 0; i < NUM_CHOKE_NOTES; i++) {
            // Rounded before narrowing to a byte. For example, 37.6 is stored as 38.
            map.choke_note[i] = (byte)Mathf.RoundToInt(m_choke_note_dragger[i].m_value);
        }

        for (int i = 0; i < m_widgets.Length; i++) {
            map.normal_note[i] = (byte)Mathf.RoundToInt(m_widgets[i].normal_note_dragger.m_value);
            map.accent_note[i] = (byte)Mathf.RoundToInt(m_widgets[i].accent_note_dragger.m_value);
            map.speed_threshold[i] = m_widgets[i].speed_threshold_slider.value;
        }

        Elronia2.GetInstance().UpdateMidiMap();

        // The asterisk marks changes that have not been saved to a file.
        m_save_as_button.GetComponentInChildren<TMP_Text>().text = "*Save As:";
    }

    void LoadMidiMap() {
        ref Elronia2.UpdateMidiMapData map = ref Elronia2.GetInstance().GetMidiMap();
        // Both values are written before the text methods run, so their clamping compares the new
        // pair and not a new min against the old max.
        m_min_speed_slider.value = map.min_speed;
        m_max_speed_slider.value = map.max_speed;
        SetMinSpeedText();
        SetMaxSpeedText();

        // Update the toggles and notes from the map

        m_hihat_cc4_toggle.SetIsOnWithoutNotify(map.send_hihat_cc4 != 0);
        m_snare_cc16_toggle.SetIsOnWithoutNotify(map.send_snare_cc16 != 0);
        m_ride_cc17_toggle.SetIsOnWithoutNotify(map.send_ride_cc17 != 0);
        m_hihat_pedal_close_toggle.SetIsOnWithoutNotify(map.send_hihat_pedal_close != 0);
        m_hihat_pedal_splash_toggle.SetIsOnWithoutNotify(map.send_hihat_pedal_splash != 0);
        m_reverse_hihat_cc_toggle.SetIsOnWithoutNotify(map.reverse_hihat_cc != 0);
        m_channel_dragger.m_value = map.channel + 1;
        // m_value is set directly, so the display must be refreshed by hand.
        m_channel_dragger.UpdateDisplay();

        for (int i = 0; i < NUM_CHOKE_NOTES; i++) {
            m_choke_note_dragger[i].m_value = map.choke_note[i];
            m_choke_note_dragger[i].UpdateDisplay();
            UpdateChokeNoteText(i);
        }

        for (int i = 0; i < m_widgets.Length; i++) {
            m_widgets[i].normal_note_dragger.m_value = map.normal_note[i];
            m_widgets[i].normal_note_dragger.UpdateDisplay();

            m_widgets[i].accent_note_dragger.m_value = map.accent_note[i];
            m_widgets[i].accent_note_dragger.UpdateDisplay();

            // Unity fires onValueChanged only when the value actually changes, so the explicit
            // text update below covers an unchanged value.
            m_widgets[i].speed_threshold_slider.value = map.speed_threshold[i];

            UpdateNormalNoteText(i);
            UpdateAccentNoteText(i);
            UpdateSpeedThresholdText(i);
        }

        m_save_as_button.GetComponentInChildren<TMP_Text>().text = "Save As:";
    }

    /// <summary>
    /// Selects an item. Delete is enabled only for non-presets, and the previous item is returned
    /// to orange or white according to its preset flag. The Save As field offers "Copy of" plus the
    /// name for a preset, and the name itself otherwise.
    /// </summary>
    void HandleButtonPress(GameObject go) {
        string name = go.GetComponentInChildren<TMP_Text>().text;
        string filename = name + ".a2m";
        bool is_preset = false;

        var info_list = Elronia2.GetInstance().GetMidiMapInfos();
        foreach (var info in info_list) {
            if (info.name == filename) {
                is_preset = info.is_preset;
                break;
            }
        }

        UiHelpers.SetButtonInteractable(m_delete_button, ! is_preset);
        // Null after a delete, so no unhighlight is attempted.
        if (m_last_selected != null) {
            bool last_is_preset = false;
            filename = m_last_selected.GetComponentInChildren<TMP_Text>().text + ".a2m";
            foreach (var info in info_list) {
                if (info.name == filename) {
                    last_is_preset = info.is_preset;
                    break;
                }
            }
            UiHelpers.SetListItemButtonHighlight(m_last_selected, false, last_is_preset ? PRESET_COLOR : Color.white);
        }

        UiHelpers.SetListItemButtonHighlight(go, true);

        m_last_selected = go;

        // Once Start has registered it, this assignment also runs SaveAsNameChanged.
        m_save_as_name.text = (is_preset) ? "Copy of " + name : name;
    }

    string GetNoteName(int note_number) {
        string[] note_names = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
        // Octave is the note number divided by 12, minus 2. For example, 60 gives "C3", 61 gives
        // "C#3" and 0 gives "C-2".
        return note_names[note_number % 12] + (note_number / 12 - 2).ToString();
    }

    public void UpdateChokeNoteText(int idx) {
        int note_number = Mathf.RoundToInt(m_choke_note_dragger[idx].m_value);
        m_choke_note_text[idx].text = GetNoteName(note_number);
    }

    void UpdateNormalNoteText(int idx) {
        int note_number = Mathf.RoundToInt(m_widgets[idx].normal_note_dragger.m_value);
        m_widgets[idx].normal_note_text.text = GetNoteName(note_number);
    }

    void UpdateAccentNoteText(int idx) {
        int note_number = Mathf.RoundToInt(m_widgets[idx].accent_note_dragger.m_value);
        m_widgets[idx].accent_note_text.text = GetNoteName(note_number);
    }

    void UpdateSpeedThresholdText(int idx) {
        m_widgets[idx].speed_threshold_text.text = "Speed threshold: " + m_widgets[idx].speed_threshold_slider.value.ToString("F1") + " m/s";
    }

    private void SaveAsNameChanged(string text) {
        // Writing without notify keeps this handler from calling itself.
        m_save_as_name.SetTextWithoutNotify(UiHelpers.RemoveUnprintableCharacters(text));
    }
}
