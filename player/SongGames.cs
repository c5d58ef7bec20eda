// The start's song games: level08 (the block slicer, song maps in level08_bsr/) and level12 (chart
// drums, .chart files in level12_rbc/). Each game's object holds only what it spawns (blocks, notes),
// so its UI is set on the canvas and its prefabs are assets: blank primitives named after what they
// stand for. Leaving either game goes back to the main menu.
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public static partial class Scenes
{
    // The block slicer's five song buttons: the map of the one shipped song.
    static readonly string[] k_level08_maps = { "basics/Easy.dat", "basics/Easy.dat", "basics/Easy.dat", "basics/Easy.dat", "basics/Easy.dat" };
    /// <summary>
    /// One entry per song; the array's length sets how many song buttons Level12Scene makes.
    /// </summary>
    static readonly string[] k_level12_songs = { "basics" };

    /// <summary>
    /// Adds both games under the names the menu and the command line can load.
    /// </summary>
    static void RegisterSongGames()
    {
        PlayerLoop.RegisterScene("level08", Level08Scene);
        PlayerLoop.RegisterScene("level12", Level12Scene);
    }

    /// <summary>
    /// args are stored with the persistent listener and passed to method on click, so StartSong and
    /// SelectSong get their song without one handler per button.
    /// </summary>
    static Button SceneButton(GameObject canvas, string name, string text, Object target, string method, params object[] args)
    {
        var button = Add<Button>(canvas, name);
        Label(button, text);
        button.onClick.AddPersistentListener(target, method, args);
        return button;
    }

    static void Level08Scene()
    {
        var canvas = Canvas();
        // No SceneFader is added here; the next line reads it straight after Level08 is added.
        // Quitting fades to the scene name set there.
        var level = new GameObject("Level08").AddComponent<Level08>();
        level.GetComponent<SceneFader>().m_scene_name = "main_menu";
        var buttons = new Button[5];
        // For i = 0 the button is named "m_start_song_1_button", shows "basics/Easy.dat" and calls
        // StartSong("basics/Easy.dat"). All five map to the same song.
        for (int i = 0; i < 5; i++)
            buttons[i] = SceneButton(canvas, "m_start_song_" + (i + 1) + "_button", k_level08_maps[i], level, nameof(Level08.StartSong), k_level08_maps[i]);
        level.m_start_song_1_button = buttons[0];
        level.m_start_song_2_button = buttons[1];
        level.m_start_song_3_button = buttons[2];
        level.m_start_song_4_button = buttons[3];
        level.m_start_song_5_button = buttons[4];
        // FadeToScene takes no argument; the target comes from the fader's m_scene_name, set above
        // to main_menu.
        level.m_quit_button = SceneButton(canvas, "m_quit_button", "Quit", level.GetComponent<SceneFader>(), nameof(SceneFader.FadeToScene));
        level.m_prestart_text = Add<TextMeshProUGUI>(canvas, "m_prestart_text");
        level.m_prestart_text.text = "Pick a song, then slice each block with the stick of its colour";
        level.m_score_text = Add<TextMeshProUGUI>(canvas, "m_score_text");
        level.m_left_stick_trail_material = new Material();
        level.m_right_stick_trail_material = new Material();
        level.m_debug_quad_material = new Material();
        // The sticks, blocks and ring are built as assets, so they can be spawned during play
        // rather than being scene objects.
        using (PlayerLoop.BuildingAssets())
        {
            level.m_left_stick_prefab = Stick("LeftStick");
            level.m_right_stick_prefab = Stick("RightStick");
            level.m_left_block_prefab = Asset("LeftBlock", PrimitiveType.Cube);
            level.m_right_block_prefab = Asset("RightBlock", PrimitiveType.Cube);
            level.m_left_block_dot_prefab = Asset("LeftDotBlock", PrimitiveType.Cube);
            level.m_right_block_dot_prefab = Asset("RightDotBlock", PrimitiveType.Cube);
            level.m_left_block_sliced_prefab = Asset("LeftSlicedBlock", PrimitiveType.Cube);
            level.m_right_block_sliced_prefab = Asset("RightSlicedBlock", PrimitiveType.Cube);
            level.m_ring_prefab = Asset("Ring", PrimitiveType.Cylinder);
        }
    }

    static void Level12Scene()
    {
        var canvas = Canvas();
        // The VideoPlayer is on the object from creation, before Level12 is added.
        var level = new GameObject("Level12", typeof(VideoPlayer)).AddComponent<Level12>();
        level.GetComponent<SceneFader>().m_scene_name = "main_menu";
        level.m_board = new GameObject("Board").transform;
        level.m_canvas = canvas.GetComponent<Canvas>();
        level.m_home_button = SceneButton(canvas, "m_home_button", "Home", level, nameof(Level12.HomePressed));
        level.m_back_button = SceneButton(canvas, "m_back_button", "Back", level, nameof(Level12.ReturnToSongSelect));
        // Built by hand rather than with SceneButton, so its Text child can be kept in
        // m_difficulty_text; it starts at "Easy".
        level.m_difficulty_button = Add<Button>(canvas, "m_difficulty_button");
        level.m_difficulty_button.onClick.AddPersistentListener(level, nameof(Level12.CycleDifficulty));
        level.m_difficulty_text = Add<TextMeshProUGUI>(level.m_difficulty_button.gameObject, "Text");
        level.m_difficulty_text.text = "Easy";
        // For "basics" the button is named "Song_basics" and calls SelectSong("basics").
        level.m_song_buttons = new Button[k_level12_songs.Length];
        for (int i = 0; i < k_level12_songs.Length; i++)
            level.m_song_buttons[i] = SceneButton(canvas, "Song_" + k_level12_songs[i], k_level12_songs[i], level, nameof(Level12.SelectSong), k_level12_songs[i]);
        level.m_score_text = Add<TextMeshProUGUI>(canvas, "m_score_text");
        level.m_combo_text = Add<TextMeshProUGUI>(canvas, "m_combo_text");
        level.m_score_debug_text = Add<TextMeshProUGUI>(canvas, "m_score_debug_text");
        level.m_lyrics_text = Add<TextMeshProUGUI>(canvas, "m_lyrics_text");
        level.m_text = Add<TextMeshProUGUI>(canvas, "m_text");
        // Only the bar's GameObject is kept, so the level can show or hide it.
        level.m_song_progress_bar = Add<Image>(canvas, "m_song_progress_bar").gameObject;
        // The song select shows; the song's texts and bar show while a song plays.
        foreach (var go in new[] { level.m_back_button.gameObject, level.m_score_text.gameObject, level.m_combo_text.gameObject,
            level.m_score_debug_text.gameObject, level.m_lyrics_text.gameObject, level.m_song_progress_bar })
            go.SetActive(false);
        level.m_default_video = new VideoClip();
        level.m_combat_baby_video = new VideoClip();
        using (PlayerLoop.BuildingAssets())
        {
            level.m_barline_prefab = Asset("Barline", PrimitiveType.Cube);
            level.m_nonbarline_prefab = Asset("Beatline", PrimitiveType.Cube);
            // m_note_prefab is indexed here, not created, so it must already have at least eight
            // slots; the loop count is fixed at 8 to match the eight names.
            var names = new[] { "Kick", "Red", "BoxYellow", "XYellow", "BellBlue", "Tom1Yellow", "Tom2Blue", "LowTomOrange" };
            for (int i = 0; i < 8; i++)
            {
                // each lane at its own place across the board
                level.m_note_prefab[i] = Asset(names[i], PrimitiveType.Cube);
                // x = (i − 3.5) × 0.2 spaces the lanes 0.2 apart around zero: i = 0 gives −0.7, i
                // = 3 gives −0.1 and i = 7 gives 0.7.
                level.m_note_prefab[i].transform.position = new Vector3((i - 3.5f) * 0.2f, 0, 0);
            }
        }
    }
}
