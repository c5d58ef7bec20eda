// The kit editor (`make`): the main menu's Make button fades to it through its SceneFader; LevelMake
// with the main camera it turns to the perspective, top and front views, the 3D kit, the hotspot
// markers, and its buttons wired to the public handlers: the add, edit and save popups open from
// theirs (a PopupOpener holding the popup's prefab).
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    static void MakeButton(MainMenu menu)
    {
        var fader = menu.m_make_button.gameObject.AddComponent<SceneFader>();
        fader.m_scene_name = "make";
        fader.m_wait_until_scene_ready = true;
        Label(menu.m_make_button, "Make");
        menu.m_make_button.onClick.AddPersistentListener(fader, nameof(SceneFader.FadeToScene));
    }

    static void MakeScene()
    {
        // started on its own, the scene has the game object that the menu leaves
        if (Elronia2.GetInstance() == null)
            new GameObject("Elronia2", typeof(Elronia2));
        var canvas = Canvas();
        var level = Add<LevelMake>(canvas, "LevelMake");
        level.GetComponent<SceneFader>().m_scene_name = "main_menu";
        level.m_canvas_scaler = canvas.GetComponent<CanvasScaler>();
        Kits(out level.m_drumkit, out _);
        level.m_drumkit.gameObject.SetActive(true);
        level.m_spinner_text = Add<TextMeshProUGUI>(level.gameObject, "m_spinner_text").gameObject;
        var hotspots = PlayerLoop.NewChild(level.gameObject, "Hotspots");
        level.m_hotspot_viz_lh = MakeHotspotViz(hotspots, "Left");
        level.m_hotspot_viz_rh = MakeHotspotViz(hotspots, "Right");
        PlayerLoop.FillPlaceholders(level.gameObject);
        Opener<MessageBoxPopup>(level.m_message_box_popup);

        Wired(Add<Button>(level.gameObject, "Previous"), "Previous", level, nameof(LevelMake.SelectPreviousPiece));
        Wired(Add<Button>(level.gameObject, "Next"), "Next", level, nameof(LevelMake.SelectNextPiece));
        Wired(Add<Button>(level.gameObject, "Perspective"), "Perspective", level, nameof(LevelMake.PerspectivePressed));
        Wired(Add<Button>(level.gameObject, "Top"), "Top", level, nameof(LevelMake.TopPressed));
        Wired(Add<Button>(level.gameObject, "Front"), "Front", level, nameof(LevelMake.FrontPressed));
        Wired(level.m_remove_piece_button, "Remove", level, nameof(LevelMake.RemovePiecePressed));
        Wired(level.m_hit_to_place_button, "Hit to place", level, nameof(LevelMake.HitToPlacePressed));
        Wired(Add<Button>(level.gameObject, "Home"), "Home", level, nameof(LevelMake.HomePressed));
        PopupButton(level, Add<Button>(level.gameObject, "AddPiece"), "Add", nameof(LevelMake.AddPiecePressed), AddPiecePopupPrefab());
        PopupButton(level, level.m_edit_piece_button, "Edit", nameof(LevelMake.EditPiecePressed), EditPiecePopupPrefab());
        PopupButton(level, Add<Button>(level.gameObject, "SaveAs"), "Save as", nameof(LevelMake.SaveAsPressed), SaveDrumkitPopupPrefab());
    }

    /// <summary>A button whose handler opens the popup through the button's own PopupOpener.</summary>
    static void PopupButton(LevelMake level, Button button, string text, string handler, GameObject prefab)
    {
        button.gameObject.AddComponent<PopupOpener>().m_prefab = prefab;
        Label(button, text);
        button.onClick.AddPersistentListener(level, handler, button.gameObject);
    }

    /// <summary>A stick's hotspot marker: a sphere, a line to the stick, and a distance label on a background.</summary>
    static LevelMake.HotspotViz MakeHotspotViz(GameObject parent, string side)
    {
        var label = PlayerLoop.NewChild(parent, side + "Label");
        return new LevelMake.HotspotViz
        {
            sphere = Part(parent, side + "Sphere", PrimitiveType.Sphere),
            line_renderer = Add<LineRenderer>(parent, side + "Line"),
            bg = Add<TextMeshPro>(label, "Background"),
            label = Add<TextMeshPro>(label, "Distance"),
        };
    }

    static GameObject AddPiecePopupPrefab()
    {
        var popup = Popup<AddPiecePopup>();
        var add = popup.GetComponent<AddPiecePopup>();
        using (PlayerLoop.BuildingAssets())
        {
            ListView(add.m_scroll_rect);
            add.m_prefab = ListItem();
            Wired(Add<Button>(popup, "Close"), "Close", popup.GetComponent<global::Popup>(), nameof(global::Popup.Close));
        }
        return popup;
    }

    /// <summary>The sound list and the volume (percent), pan and time scale sliders; Cancel puts the old values back.</summary>
    static GameObject EditPiecePopupPrefab()
    {
        var popup = Popup<EditPiecePopup>();
        var edit = popup.GetComponent<EditPiecePopup>();
        using (PlayerLoop.BuildingAssets())
        {
            ListView(edit.m_scroll_rect);
            edit.m_prefab = ListItem();
            Slider(edit, edit.m_volume_slider, 0, 100, nameof(EditPiecePopup.SetVolumeText), nameof(EditPiecePopup.SetVolume));
            Slider(edit, edit.m_pan_slider, -1, 1, nameof(EditPiecePopup.SetPanText), nameof(EditPiecePopup.SetPan), false);
            Slider(edit, edit.m_time_scale_slider, 0.5f, 2, nameof(EditPiecePopup.SetTimeScaleText), nameof(EditPiecePopup.SetTimeScale), false);
            Wired(Add<Button>(popup, "Ok"), "Ok", popup.GetComponent<global::Popup>(), nameof(global::Popup.Close));
            Wired(Add<Button>(popup, "Cancel"), "Cancel", edit, nameof(EditPiecePopup.CancelPressed));
        }
        return popup;
    }

    static GameObject SaveDrumkitPopupPrefab()
    {
        var popup = Popup<SaveDrumkitPopup>();
        using (PlayerLoop.BuildingAssets())
        {
            Wired(Add<Button>(popup, "Save"), "Save", popup.GetComponent<SaveDrumkitPopup>(), nameof(SaveDrumkitPopup.SavePressed));
            Wired(Add<Button>(popup, "Cancel"), "Cancel", popup.GetComponent<global::Popup>(), nameof(global::Popup.Close));
        }
        return popup;
    }
}
