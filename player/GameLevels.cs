// The drum-game levels, each its own scene as the Unity scenes hold them: the speed challenge
// (level02), the sticking run (level03), the zombie lanes (level04), the tracking view (level05),
// whack-a-mole (level06), the platformer countdown (level07) and the xylophone (level09). Each
// level's SceneFader goes back to the main menu; its buttons are wired to the level's handlers.
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    static readonly string[] k_wfd_patterns = { "Single Strokes", "Double Strokes", "Paradiddles", "Singles on Feet", "Doubles on Feet", "Hands & Feet" };
    static readonly KeyCode[] k_pipe_keys = { KeyCode.Z, KeyCode.X, KeyCode.C, KeyCode.V, KeyCode.B };

    static void RegisterLevels()
    {
        PlayerLoop.RegisterScene("level02", Level02Scene);
        PlayerLoop.RegisterScene("level03", Level03Scene);
        PlayerLoop.RegisterScene("level04", Level04Scene);
        PlayerLoop.RegisterScene("level05", () => Level<Level05>().m_gesture_zones = new GameObject[4]);
        PlayerLoop.RegisterScene("level06", Level06Scene);
        PlayerLoop.RegisterScene("level07", Level07Scene);
        PlayerLoop.RegisterScene("level09", () => Level<Level09>());
    }

    /// <summary>The level's component on the canvas, with its SceneFader back to the main menu (Elronia2 too, for a start in this scene).</summary>
    static T Level<T>() where T : Component
    {
        if (Elronia2.GetInstance() == null)
            new GameObject("Elronia2", typeof(Elronia2));
        var level = Add<T>(Canvas(), typeof(T).Name);
        level.GetComponent<SceneFader>().m_scene_name = "main_menu";
        return level;
    }

    static void Wire(Button button, string text, Object target, string method, params object[] args)
    {
        Label(button, text);
        button.onClick.AddPersistentListener(target, method, args);
    }

    static void Level02Scene()
    {
        var level = Level<Level02>();
        level.m_canvas_scaler = level.GetComponentInParent<CanvasScaler>();
        Kits(out level.m_drumkit, out level.m_spritekit);
        PlayerLoop.FillPlaceholders(level.gameObject);
        Wire(level.m_start_button, "Start", level, nameof(Level02.StartPressed));
        for (int i = 0; i < k_wfd_patterns.Length; i++)
            Wire(Add<Button>(level.gameObject, "Pattern" + i), k_wfd_patterns[i], level, nameof(Level02.PatternButtonPressed), i);
        Wire(Add<Button>(level.gameObject, "Home"), "Home", level, nameof(Level02.HomePressed));
    }

    static void Level03Scene()
    {
        var level = Level<Level03>();
        level.m_canvas_scaler = level.GetComponentInParent<CanvasScaler>();
        Kits(out level.m_drumkit, out level.m_spritekit);
        PlayerLoop.FillPlaceholders(level.gameObject);
        Wire(level.m_start_button, "Start", level, nameof(Level03.StartPressed));
        Wire(Add<Button>(level.gameObject, "Home"), "Home", level, nameof(Level03.HomePressed));
    }

    /// <summary>Start and Quit (a fade back to the main menu) of the zombie and mole games.</summary>
    static void StartQuit(Component level, Button start, Button quit, string start_method)
    {
        Wire(start, "Start", level, start_method);
        Wire(quit, "Quit", level.GetComponent<SceneFader>(), nameof(SceneFader.FadeToScene));
    }

    static void Level04Scene()
    {
        var level = Level<Level04>();
        using (PlayerLoop.BuildingAssets())
        {
            // a lane: its weapon with the muzzle; a zombie: a body (Renderer) with a health slider
            var lane = Asset("ZombieLane").AddComponent<ZombieLane>();
            lane.m_zombie_prefab = Asset("Zombie", PrimitiveType.Cube);
            lane.m_zombie_prefab.transform.position = new Vector3(0, 0.25f, 0);
            Add<Slider>(Part(lane.m_zombie_prefab, "HealthBar"), "Health");
            lane.m_weapon = Part(lane.gameObject, "Weapon", PrimitiveType.Cube, new Vector3(5.2f, 0.3f, 0));
            lane.m_muzzle = Part(lane.m_weapon, "Muzzle", null, new Vector3(-0.2f, 0, 0)).transform;
            level.m_lane_prefab = lane.gameObject;
            PlayerLoop.FillPlaceholders(lane.gameObject);
        }
        PlayerLoop.FillPlaceholders(level.gameObject);
        StartQuit(level, level.m_start_button, level.m_quit_button, nameof(Level04.StartPressed));
    }

    static void Level06Scene()
    {
        var level = Level<Level06>();
        using (PlayerLoop.BuildingAssets())
        {
            level.m_left_stick_prefab = Stick("LeftStick");
            level.m_right_stick_prefab = Stick("RightStick");
        }
        // five pipes in a row, each with its mole (two pupils facing -x) and its "+N" pop
        level.m_pipes = new WamPipe[k_pipe_keys.Length];
        for (int i = 0; i < k_pipe_keys.Length; i++)
        {
            var pipe = level.m_pipes[i] = Asset("Pipe" + i, PrimitiveType.Cylinder).AddComponent<WamPipe>();
            pipe.transform.position = new Vector3(0, 0, -0.5f + i * 0.25f);
            pipe.m_mole = Part(pipe.gameObject, "Mole", PrimitiveType.Sphere, new Vector3(0, -0.15f, 0));
            pipe.m_left_pupil = Part(pipe.m_mole, "LeftPupil", PrimitiveType.Sphere, new Vector3(0.05f, 0.003f, 0.03f));
            pipe.m_right_pupil = Part(pipe.m_mole, "RightPupil", PrimitiveType.Sphere, new Vector3(0.05f, 0.003f, -0.03f));
            pipe.m_points_text = Part(pipe.gameObject, "Points", null, new Vector3(0, 0.15f, 0)).AddComponent<TMPro.TextMeshPro>().gameObject.AddComponent<PointsText>();
            pipe.m_key = k_pipe_keys[i];
            pipe.m_drum_idx = i;
        }
        PlayerLoop.FillPlaceholders(level.gameObject);
        StartQuit(level, level.m_start_button, level.m_quit_button, nameof(Level06.StartPressed));
    }

    static void Level07Scene()
    {
        var level = Level<Level07>();
        // a 2D scene: an orthographic camera, and blank art of the background's screen size
        var camera = Camera.main;
        camera.orthographic = true;
        camera.transform.position = new Vector3(0, 0, -10);
        level.m_background = Sprite.Create(new Texture2D(1920, 1080), new Rect(0, 0, 1920, 1080), new Vector2(0.5f, 0.5f));
    }
}
