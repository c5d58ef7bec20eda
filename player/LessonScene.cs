// The start's lesson scene (level01): Level01 (with its SceneFader back to the main menu), the kit,
// the Lesson with its Notation on the canvas (the notation's prefabs carry the components the code
// looks up; the 9 digit sprites and 40 glyphs are blanks), a Home button, and SetLesson.
using TMPro;
using Unity.VectorGraphics;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    static void RegisterLessonScene()
    {
        // Level01.Start loads the lesson into what Lesson.Start and Notation.Start make, so they
        // start first (Unity keeps the order in the project settings).
        PlayerLoop.SetExecutionOrder(typeof(Notation), -20);
        PlayerLoop.SetExecutionOrder(typeof(Lesson), -10);
        PlayerLoop.RegisterScene("level01", LessonScene);
    }

    static void LessonScene()
    {
        var canvas = Canvas();
        var level = new GameObject("Level01").AddComponent<Level01>();
        level.GetComponent<SceneFader>().m_scene_name = "main_menu";
        level.m_canvas_scaler = canvas.GetComponent<CanvasScaler>();
        Kits(out level.m_drumkit, out level.m_spritekit);

        var lesson = level.m_lesson = Add<Lesson>(canvas, "Lesson");
        lesson.m_canvas = canvas.GetComponent<Canvas>();
        lesson.m_spritekit = level.m_spritekit;
        lesson.m_home_button = Add<Button>(canvas, "Home");
        Label(lesson.m_home_button, "Home");
        lesson.m_home_button.onClick.AddPersistentListener(level.GetComponent<SceneFader>(), nameof(SceneFader.FadeToScene));

        var notation = lesson.gameObject.AddComponent<Notation>();
        notation.m_canvas = lesson.m_canvas;
        using (PlayerLoop.BuildingAssets())
        {
            notation.m_quad_prefab = new GameObject("Quad", typeof(RectTransform), typeof(RawImage));
            notation.m_shape_prefab = new GameObject("Shape", typeof(RectTransform), typeof(SVGImage));
            notation.m_bar_label_prefab = new GameObject("BarLabel", typeof(RectTransform), typeof(TextMeshProUGUI));
            notation.m_note_marker_prefab = new GameObject("NoteMarker", typeof(RectTransform), typeof(Image));
        }

        new GameObject("SetLesson", typeof(SetLesson));
    }
}
