// The start's scenes: each builder is the shortest code that creates the scene's real components
// and sets what a blank placeholder can't give (the stand-in fills every other unset serialized
// reference when the scene loads).
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static partial class Scenes
{
    public static void Register()
    {
        // Unity keeps the script execution order in the project settings.
        PlayerLoop.SetExecutionOrder(typeof(Elronia2), -200);
        PlayerLoop.SetExecutionOrder(typeof(Sockets), -100);
        // Tabs show their first tab before the panels on them look up their controls.
        PlayerLoop.SetExecutionOrder(typeof(TabsManager), -50);
        PlayerLoop.RegisterScene("main_menu", MainMenuScene);
        RegisterChallenges();
        PlayerLoop.RegisterScene("level00", Level00Scene);
        RegisterLessonScene();
        RegisterLevels();
        PlayerLoop.RegisterScene("make", MakeScene);
        RegisterSongGames();

        // The start points the unit's discovery and the code's web hosts at this machine.
        if (Environment.GetEnvironmentVariable("ELRONIA_DISCOVERY_ADDRESS") == null)
            Environment.SetEnvironmentVariable("ELRONIA_DISCOVERY_ADDRESS", "127.0.0.1");
        // MovieRecorder runs the game's Application.dataPath + "MacOS/ffmpeg": the start links the machine's ffmpeg there.
        var ffmpeg = Path.Combine(Application.dataPath, "MacOS", "ffmpeg");
        var machine_ffmpeg = Environment.GetEnvironmentVariable("PATH")?.Split(':').Select(d => Path.Combine(d, "ffmpeg")).FirstOrDefault(File.Exists);
        if (machine_ffmpeg != null && new FileInfo(ffmpeg).LinkTarget == null && !File.Exists(ffmpeg))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ffmpeg));
            File.CreateSymbolicLink(ffmpeg, machine_ffmpeg);
        }
    }

    /// <summary>The objects that every scene has: the camera, the event system and the canvas named "Canvas".</summary>
    static GameObject Canvas()
    {
        var camera = new GameObject("Main Camera", typeof(Camera));
        camera.tag = "MainCamera";
        new GameObject("EventSystem", typeof(EventSystem));
        return new GameObject("Canvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
    }

    static T Add<T>(GameObject parent, string name) where T : Component => PlayerLoop.NewChild(parent, name).AddComponent<T>();

    static void Label(Component control, string text) => Add<TextMeshProUGUI>(control.gameObject, "Text").text = text;

    /// <summary>A popup prefab: an asset, instantiated by the PopupOpener that holds it.</summary>
    static GameObject Popup<T>(Action<GameObject> setup = null) where T : Component
    {
        using (PlayerLoop.BuildingAssets())
        {
            var popup = new GameObject(typeof(T).Name, typeof(RectTransform), typeof(Popup), typeof(T));
            PlayerLoop.FillPlaceholders(popup);
            setup?.Invoke(popup);
            if (popup.GetComponent<MessageBoxPopup>() is MessageBoxPopup box)
            {
                Label(box.m_ok_button, "Ok");
                box.m_ok_button.onClick.AddPersistentListener(box, nameof(MessageBoxPopup.ClosePopup));
                box.m_yes_no.SetActive(false);
                foreach (var answer in new[] { "Yes", "No" })
                {
                    var button = Add<Button>(box.m_yes_no, answer);
                    Label(button, answer);
                    button.onClick.AddPersistentListener(box, nameof(MessageBoxPopup.ClosePopup));
                }
            }
            return popup;
        }
    }

    static void Opener<T>(GameObject go, Action<GameObject> setup = null) where T : Component => go.AddComponent<PopupOpener>().m_prefab = Popup<T>(setup);

    /// <summary>A button of the menu that opens a panel prefab through its PopupOpener.</summary>
    static void PanelButton(Button button, string text, GameObject prefab)
    {
        Label(button, text);
        var opener = button.gameObject.AddComponent<PopupOpener>();
        opener.m_prefab = prefab;
        button.onClick.AddPersistentListener(opener, nameof(PopupOpener.OpenPopup));
    }

    static void MainMenuScene()
    {
        // Elronia2 (with Sockets and ServerDiscovery) keeps itself across scenes.
        new GameObject("Elronia2", typeof(Elronia2));
        var canvas = Canvas();
        var menu = Add<MainMenu>(canvas, "MainMenu");
        menu.m_canvas_scaler = canvas.GetComponent<CanvasScaler>();
        MenuKits(menu);
        PlayerLoop.FillPlaceholders(menu.gameObject);
        Opener<UpdateCachePopup>(menu.m_update_cache_popup);
        Opener<MessageBoxPopup>(menu.m_version_incompatibility_popup);
        Opener<InstallA2zPopup>(menu.m_update_firmware_popup);
        Opener<DownloadFilePopup>(menu.m_download_local_firmware_popup);
        Opener<MessageBoxPopup>(menu.m_local_firmware_popup);
        Wired(menu.m_update_firmware_button, "Update firmware", menu, nameof(MainMenu.UpdateFirmwarePressed)).gameObject.SetActive(false);
        PanelButton(menu.m_config_button, "Config", Popup<ConfigPanel>(ConfigPanelPrefab));
        PanelButton(menu.m_settings_button, "Settings", SettingsPanelPrefab());
        PanelButton(menu.m_files_button, "Files", FilesPanel());
        Label(menu.m_learn_button, "Learn");
        ChallengeButton(menu);
        PlayButtons(menu);
        MakeButton(menu);
        var quit = Add<Button>(menu.gameObject, "Quit");
        Label(quit, "Quit");
        quit.onClick.AddPersistentListener(menu, nameof(MainMenu.Quit));
    }
}
