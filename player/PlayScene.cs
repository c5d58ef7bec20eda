// Free play: the main menu's Play button (a SceneFader naming level00, which waits for the scene to
// be ready), its Mute button (a MuteButton) and its Help panel with the stats tab; and the level00
// scene: Level00 with its SceneFader back to the menu and SongControls on its object, the kit, the
// song buttons and song settings, the Music and Metronome panel openers, the record and mute buttons.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    /// <summary>
    /// Gives the main menu's Play, Mute and Help buttons their behaviour; Play and Mute are the
    /// menu's own buttons, while Help is a new button added under the menu object.
    /// </summary>
    static void PlayButtons(MainMenu menu)
    {
        // The fader sits on the Play button itself and names level00, with
        // m_wait_until_scene_ready set just as the Make button's fader sets it.
        var fader = menu.m_play_button.gameObject.AddComponent<SceneFader>();
        fader.m_scene_name = "level00";
        fader.m_wait_until_scene_ready = true;
        Wired(menu.m_play_button, "Play", fader, nameof(SceneFader.FadeToScene));
        // This calls the static helper below, not the component of the same name; the level00
        // scene's Mute button goes through the same helper.
        MuteButton(menu.m_mute_button);
        var help = Add<Button>(menu.gameObject, "Help");
        // The Help panel prefab is built here, once, and the click calls OpenPopup on this opener.
        var opener = help.gameObject.AddComponent<PopupOpener>();
        opener.m_prefab = HelpPanel();
        Wired(help, "Help", opener, nameof(PopupOpener.OpenPopup));
    }

    static void MuteButton(Button button)
    {
        button.gameObject.AddComponent<Image>();
        // Inside Scenes the bare name MuteButton resolves to this method, so global:: is needed to
        // reach the component type and its ToggleMute.
        Wired(button, "Mute", button.gameObject.AddComponent<MuteButton>(), nameof(global::MuteButton.ToggleMute));
    }

    /// <summary>The Help panel: its stats tab (the values, beside their names) and Close.</summary>
    static GameObject HelpPanel()
    {
        // The panel is returned from inside the using block; the scope is disposed only after the
        // return value has been taken.
        using (PlayerLoop.BuildingAssets())
        {
            // This panel carries Popup directly instead of being made by Popup<T>(), so its Close
            // button targets that component.
            var panel = new GameObject("HelpPanel", typeof(RectTransform), typeof(Popup));
            var stats = Add<HelpPanel_StatsTab>(panel, "StatsTab");
            // The blank lines split the names into three blocks: the session count and total time,
            // the four session lengths, and the four limbs.
            Add<TextMeshProUGUI>(stats.gameObject, "Names").text = "Sessions\nTotal time\n\nThis session\nLast session\nAverage session\nLongest session\n\n"
                + "Right hand\nLeft hand\nRight foot\nLeft foot";
            PlayerLoop.FillPlaceholders(panel);
            Wired(Add<Button>(panel, "Close"), "Close", panel.GetComponent<global::Popup>(), nameof(global::Popup.Close));
            return panel;
        }
    }

    /// <summary>
    /// Builds level00 around one Level00 object on the canvas, which holds the fader, Level00 and
    /// SongControls so that the buttons below can target them.
    /// </summary>
    static void Level00Scene()
    {
        var canvas = Canvas();
        // the canvas's size at the reference resolution (the song bars are drawn across it)
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920, 1080);
        // SceneFader, Level00 and SongControls share this one object, and every button below is
        // added under it.
        var go = PlayerLoop.NewChild(canvas, "Level00");
        go.AddComponent<SceneFader>().m_scene_name = "main_menu";
        var level = go.AddComponent<Level00>();
        var song = go.AddComponent<SongControls>();
        level.m_canvas_scaler = canvas.GetComponent<CanvasScaler>();
        song.m_canvas = canvas.GetComponent<Canvas>();
        // Both kits come back inactive from Kits, unlike the make scene, which activates its
        // drumkit at once.
        Kits(out level.m_drumkit, out level.m_spritekit);
        level.m_spinner_text = Add<TextMeshProUGUI>(go, "m_spinner_text").gameObject;
        // Here Hotspots is a new root object outside the canvas, whereas the make scene makes it a
        // child of LevelMake.
        var hotspots = new GameObject("Hotspots");
        // This is the Level00 helper further down, not MakeHotspotViz.
        level.m_hotspot_viz_lh = HotspotViz(hotspots, "Left");
        level.m_hotspot_viz_rh = HotspotViz(hotspots, "Right");

        // the buttons, each with its highlight that shows while its part runs
        var music = Add<Button>(go, "Music");
        // MusicPanelPrefab is handed over as a callback taking the popup object; it fills the
        // panel's fields there.
        Opener<MusicPanel>(music.gameObject, MusicPanelPrefab);
        // Wired returns the button, so its object gets a hidden Bg child, which Level00 keeps as
        // m_music_button_bg.
        level.m_music_button_bg = Hidden(Wired(music, "Music", music.GetComponent<PopupOpener>(), nameof(PopupOpener.OpenPopup)).gameObject, "Bg");
        var metronome = Add<Button>(go, "Metronome");
        Opener<MetronomePanel>(metronome.gameObject, MetronomePanelPrefab);
        level.m_metronome_button_bg = Hidden(Wired(metronome, "Metronome", metronome.GetComponent<PopupOpener>(), nameof(PopupOpener.OpenPopup)).gameObject, "Bg");
        var record = Add<Button>(go, "Record");
        // The click target here is a RecordButton component on the button itself, not a
        // PopupOpener.
        level.m_record_button_bg = Hidden(Wired(record, "Record", record.gameObject.AddComponent<RecordButton>(), nameof(RecordButton.ToggleRecord)).gameObject, "Bg");
        MuteButton(Add<Button>(go, "Mute"));
        level.m_recording_text = Hidden(go, "m_recording_text").AddComponent<TextMeshProUGUI>();
        level.m_song_controls_separator = Hidden(go, "m_song_controls_separator");

        // the song buttons, shown while a playlist plays, and the song settings they open
        level.m_song_prev_button = Wired(Add<Button>(go, "Prev"), "Prev", song, nameof(SongControls.SkipToPrevSong)).gameObject;
        // SongControls keeps this Image as m_pause_button_image, while Level00 keeps the same
        // button's object.
        var pause = Wired(Add<Button>(go, "Pause"), "Pause", song, nameof(SongControls.PausePlaylist));
        song.m_pause_button_image = pause.gameObject.AddComponent<Image>();
        level.m_song_pause_button = pause.gameObject;
        level.m_song_next_button = Wired(Add<Button>(go, "Next"), "Next", song, nameof(SongControls.SkipToNextSong)).gameObject;
        // Settings and its Close child both call SetActive on this hidden object, with true and
        // false as the stored argument.
        var settings = Hidden(go, "SongSettings");
        var open = Add<Button>(go, "Settings");
        Label(open, "Settings");
        open.onClick.AddPersistentListener(settings, nameof(GameObject.SetActive), true);
        level.m_song_settings_button = open.gameObject;
        var close = Add<Button>(settings, "Close");
        Label(close, "Close");
        close.onClick.AddPersistentListener(settings, nameof(GameObject.SetActive), false);
        // The four buttons are wired first and hidden afterwards; Level00 holds each one as a
        // GameObject to show later.
        foreach (var button in new[] { level.m_song_prev_button, level.m_song_pause_button, level.m_song_next_button, level.m_song_settings_button })
            button.SetActive(false);
        song.m_speed_slider = Add<Slider>(settings, "Speed");
        // Speed runs from 0 to 10, with its text handler and its value handler passed in that
        // order, as in every Slider call.
        Slider(song, song.m_speed_slider, 0, 10, nameof(SongControls.SetSpeedText), nameof(SongControls.SetSpeed));
        song.m_loop_toggle = Add<Toggle>(settings, "Loop");
        song.m_loop_toggle.onValueChanged.AddPersistentListener(song, nameof(SongControls.LoopChanged));
        song.m_start_time_slider = Add<Slider>(settings, "Start");
        // Start and End share the 0 to 1 range and pass false as the last argument, as the edit
        // popup's pan and time scale sliders do.
        Slider(song, song.m_start_time_slider, 0, 1, nameof(SongControls.SetStartTimeText), nameof(SongControls.SetStartTime), false);
        song.m_end_time_slider = Add<Slider>(settings, "End");
        Slider(song, song.m_end_time_slider, 0, 1, nameof(SongControls.SetEndTimeText), nameof(SongControls.SetEndTime), false);
        // End starts at its maximum, 1; SetValueWithoutNotify keeps SetEndTime from firing while
        // the scene is built.
        song.m_end_time_slider.SetValueWithoutNotify(1);
        song.m_speed_text = Add<TextMeshProUGUI>(settings, "m_speed_text");
        song.m_start_time_text = Add<TextMeshProUGUI>(settings, "m_start_time_text");
        song.m_end_time_text = Add<TextMeshProUGUI>(settings, "m_end_time_text");
    }

    /// <summary>A child that the scene starts hidden.</summary>
    static GameObject Hidden(GameObject parent, string name)
    {
        // Returns the object so that callers can add components to it or store it.
        var go = PlayerLoop.NewChild(parent, name);
        go.SetActive(false);
        return go;
    }

    /// <summary>A hotspot's sphere and line, and its label on a backdrop, under the object that shows them.</summary>
    static Level00.HotspotViz HotspotViz(GameObject parent, string name)
    {
        // Each part is made with Part, so it sits under the parent at local position zero.
        var viz = new Level00.HotspotViz { sphere = Part(parent, name + "Sphere", PrimitiveType.Sphere) };
        viz.line_renderer = Part(parent, name + "Line").AddComponent<LineRenderer>();
        // Two points give the line a single segment.
        viz.line_renderer.positionCount = 2;
        var label = Part(parent, name + "Label");
        // Bg and Text are world-space TextMeshPro objects under one label object, so moving the
        // label moves both.
        viz.bg = Part(label, "Bg").AddComponent<TextMeshPro>();
        viz.label = Part(label, "Text").AddComponent<TextMeshPro>();
        return viz;
    }

    /// <summary>
    /// The Music panel: the playlist tabs (0 is every song), the song rows (name, duration, enable
    /// toggle), move up and down, Play / Stop; Close saves the playlist.
    /// </summary>
    static void MusicPanelPrefab(GameObject popup)
    {
        // This assumes the popup object already carries MusicPanel.
        var panel = popup.GetComponent<MusicPanel>();
        ListView(panel.m_scroll_rect);
        var row = ListItem();
        row.name = "Song";
        // Find needs ListItem to have made a direct child named Size; without one this line
        // throws.
        row.transform.Find("Size").name = "Duration";
        using (PlayerLoop.BuildingAssets())
            Add<Toggle>(row, "Enabled");
        panel.m_prefab = row;
        panel.m_no_songs_text.text = "No songs";
        Wired(panel.m_move_up_button, "Up", panel, nameof(MusicPanel.MoveUp));
        Wired(panel.m_move_down_button, "Down", panel, nameof(MusicPanel.MoveDown));
        Label(panel.m_play_button, "Play");
        // Play receives the button's label text as its argument; GetComponentInChildren finds it
        // only because Label ran first.
        panel.m_play_button.onClick.AddPersistentListener(panel, nameof(MusicPanel.Play), panel.m_play_button.GetComponentInChildren<TMP_Text>());
        var tabs = new[] { "All", "List 1", "List 2", "List 3" };
        // Tab i calls ChangePlaylist(i), so All is 0 and List 2 is 2; the objects are named by
        // index (Tab_0 to Tab_3), unlike the Drumkits panel's Tab_All.
        panel.m_playlist_buttons = tabs.Select((tab, i) =>
        {
            var button = Add<Button>(popup, "Tab_" + i);
            Label(button, tab);
            button.onClick.AddPersistentListener(panel, nameof(MusicPanel.ChangePlaylist), i);
            button.gameObject.AddComponent<Image>();
            return button;
        }).ToArray();
        // Close gets two listeners, added in this order: MusicPanel.Close, then Popup.Close.
        var close = Wired(Add<Button>(popup, "Close"), "Close", panel, nameof(MusicPanel.Close));
        close.onClick.AddPersistentListener(popup.GetComponent<global::Popup>(), nameof(global::Popup.Close));
    }

    /// <summary>The Metronome panel: each option's slider or stepper, +/- for the tempos, Start / Stop, Close.</summary>
    static void MetronomePanelPrefab(GameObject popup)
    {
        var panel = popup.GetComponent<MetronomePanel>();
        // The BPM slider runs from 30 to 300, the same range as the min and max tempo sliders
        // below.
        Slider(panel, panel.m_bpm_slider, 30, 300, nameof(MetronomePanel.SetBpmText), nameof(MetronomePanel.RestartMetronome));
        Button(popup, "BpmMinus", panel, nameof(MetronomePanel.DecrementBpm), "-");
        Button(popup, "BpmPlus", panel, nameof(MetronomePanel.IncrementBpm), "+");
        Label(panel.m_start_button, "Start");
        // As with Play, Start receives its button's label text, found after Label has made it.
        panel.m_start_button.onClick.AddPersistentListener(panel, nameof(MetronomePanel.Start), panel.m_start_button.GetComponentInChildren<TMP_Text>());
        // Beats per bar step from 1 to 16 and clicks per beat from 1 to 8; both restart the
        // metronome.
        Stepper(panel, panel.m_beats_per_bar_dragger, 1, 16, nameof(MetronomePanel.RestartMetronome));
        Stepper(panel, panel.m_clicks_per_beat_dragger, 1, 8, nameof(MetronomePanel.RestartMetronome));
        panel.m_human_toggle.onValueChanged.AddPersistentListener(panel, nameof(MetronomePanel.RestartMetronome));
        Slider(panel, panel.m_swing_slider, 0, 75, nameof(MetronomePanel.SetSwingText), nameof(MetronomePanel.RestartMetronome));
        panel.m_gap_bars_toggle.onValueChanged.AddPersistentListener(panel, nameof(MetronomePanel.RestartMetronome));
        // Gap bars, beat dropout and the tempo changer each call their own restart handler instead
        // of RestartMetronome.
        Stepper(panel, panel.m_gap_bars_dragger, 1, 16, nameof(MetronomePanel.RestartMetronomeForGapBars));
        panel.m_beat_dropout_toggle.onValueChanged.AddPersistentListener(panel, nameof(MetronomePanel.RestartMetronome));
        Slider(panel, panel.m_beat_dropout_slider, 0, 20, nameof(MetronomePanel.SetBeatDropoutText), nameof(MetronomePanel.RestartMetronomeForBeatDropout));
        panel.m_gradual_dropout_toggle.onValueChanged.AddPersistentListener(panel, nameof(MetronomePanel.RestartMetronomeForBeatDropout));
        Stepper(panel, panel.m_beat_dropout_mins_dragger, 1, 60, nameof(MetronomePanel.RestartMetronomeForBeatDropout));
        panel.m_tempo_changer_toggle.onValueChanged.AddPersistentListener(panel, nameof(MetronomePanel.RestartMetronome));
        Slider(panel, panel.m_min_bpm_slider, 30, 300, nameof(MetronomePanel.SetMinBpmText), nameof(MetronomePanel.RestartMetronomeForTempoChangerMinTempo));
        Button(popup, "MinBpmMinus", panel, nameof(MetronomePanel.DecrementMinBpm), "-");
        Button(popup, "MinBpmPlus", panel, nameof(MetronomePanel.IncrementMinBpm), "+");
        Slider(panel, panel.m_max_bpm_slider, 30, 300, nameof(MetronomePanel.SetMaxBpmText), nameof(MetronomePanel.RestartMetronomeForTempoChangerMaxTempo));
        Button(popup, "MaxBpmMinus", panel, nameof(MetronomePanel.DecrementMaxBpm), "-");
        Button(popup, "MaxBpmPlus", panel, nameof(MetronomePanel.IncrementMaxBpm), "+");
        Stepper(panel, panel.m_tempo_changer_step_dragger, 1, 20, nameof(MetronomePanel.RestartMetronomeForTempoChanger));
        Stepper(panel, panel.m_tempo_changer_repetitions_dragger, 1, 16, nameof(MetronomePanel.RestartMetronomeForTempoChanger));
        Wired(Add<Button>(popup, "Close"), "Close", popup.GetComponent<global::Popup>(), nameof(global::Popup.Close));
    }

    /// <summary>A stepper whose steps (and release) call the panel's handler.</summary>
    static void Stepper(MetronomePanel panel, ValueDragger dragger, float min, float max, string handler)
    {
        // Dragger applies the range and returns the dragger; a fresh UnityEvent replaces any
        // pointer-up event already set before the handler is added.
        Dragger(dragger, min, max).m_on_pointer_up_event = new UnityEngine.Events.UnityEvent();
        Label(dragger.m_minus_button, "-");
        Label(dragger.m_plus_button, "+");
        dragger.m_on_pointer_up_event.AddPersistentListener(panel, handler);
    }
}
