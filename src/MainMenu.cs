using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;
using UnityTemplateProjects;
using UnityEngine.Rendering; 	// Volume

public class MainMenu : MonoBehaviour {
    public static bool s_launch_config_panel;

    public CanvasScaler m_canvas_scaler;
    public RawImage m_fade_image;
    public RawImage m_blackbox_image;
    public TMP_Text m_connection_status_text;
    public TMP_Text m_versions_text;
    public TMP_Text m_check_for_updates_text;
    public Button m_play_button;
    public Button m_learn_button;
    public Button m_challenge_button;
    public Button m_make_button;
    public Button m_files_button;
    public Button m_config_button;
    public Button m_settings_button;
    public Button m_mute_button;
    public Texture m_main_menu_blurry_bg_tex;
    public Texture m_meshkit_blurry_bg_tex;
    public GameObject m_update_cache_popup;
    public GameObject m_version_incompatibility_popup;
    public GameObject m_update_firmware_popup;
    public GameObject m_download_local_firmware_popup;
    public GameObject m_local_firmware_popup;
    public Button m_update_firmware_button;

    // for backdrop drumkit
    public bool m_use_spritekit;
    public Light m_light;
    public Drumkit m_drumkit;
    public SpriteKit m_spritekit;
    public Volume m_postprocessing;
    public VolumeProfile m_drumkit_ppp;
    public VolumeProfile m_spritekit_ppp;

    RectTransform m_connection_text_rt;
    float m_connection_spinner_time;
    int m_firmware_version_to_install;
    bool m_download_in_progress;
    static bool m_once_off_done;

    void BeginDrumkit (string a2s_name) {
        // default to drumkit
        {
            // read the a2s to detect whether this drumkit should be displayed with spritekit (front on)
            BinaryReader file_reader = SpriteKit.OpenA2s(a2s_name);
            if (null != file_reader) {
                byte[] tag_array = file_reader.ReadBytes(4);

                if (tag_array[0] == 'A' && tag_array[1] == '2' && tag_array[2] == 'S' && tag_array[3] == '0') {
                    bool has_background_frost_image = file_reader.ReadByte() != 0;
                    bool has_menu_blur_image = file_reader.ReadByte() != 0;
                    bool has_individual_bg_offsets = file_reader.ReadByte() != 0;

                    // skip the rest of the images
                    if (has_background_frost_image) {
                        int frost_image_len = file_reader.ReadInt32();
                        file_reader.BaseStream.Seek(frost_image_len, SeekOrigin.Current);
                    }
                    if (has_menu_blur_image) {
                        int menu_blur_image_len = file_reader.ReadInt32();
                        file_reader.BaseStream.Seek(menu_blur_image_len, SeekOrigin.Current);
                    }
                    if (has_individual_bg_offsets) {
                        int lefty_bg_len = file_reader.ReadInt32();
                        file_reader.BaseStream.Seek(lefty_bg_len, SeekOrigin.Current);
                    }

                    // skip the rest of the elements (background)
                    int bg_len = file_reader.ReadInt32();
                    file_reader.BaseStream.Seek(bg_len, SeekOrigin.Current);

                    // skip to the start top-left and start bottom-right
                    int sprites_len = file_reader.ReadInt32();
                    file_reader.BaseStream.Seek(sprites_len + 4 + 4, SeekOrigin.Current);

                    // read and apply camera offset
                    {
                        float x0 = file_reader.ReadSingle();
                        float y0 = file_reader.ReadSingle();
                        float x1 = file_reader.ReadSingle();
                        float y1 = file_reader.ReadSingle();

                        Vector2 pos = Elronia2.GetInstance().GetLefty() ? new Vector2(x1, y1) : new Vector2(x0, y0);

                        Elronia2.GetInstance().ApplyCameraOffset(pos, MovieRecorder.CAPTURE_WIDTH, MovieRecorder.CAPTURE_HEIGHT);
                    }
                }

                file_reader.Close();
            }
        }

        // determine whether the selected drumkit should be displayed with spritekit (front on) or meshkit (otherwise)
        m_use_spritekit = a2s_name.EndsWith(".a2s");

        // disable camera controller if we're rendering to spritekit
        if (m_use_spritekit) {
            SimpleCameraController controller = Camera.main.gameObject.GetComponent<SimpleCameraController>();
            if (controller != null) {
                Destroy(controller);
            }
        } else {
            StartCoroutine(WaitAndSetMeshKitCameraOffset());
        }

        // unload drumkits
        m_spritekit.UnloadDrumkit();
        m_drumkit.ClearDrums();

        // display/hide assets
        m_light.gameObject.SetActive(!m_use_spritekit);
        m_drumkit.gameObject.SetActive(!m_use_spritekit);
        m_spritekit.gameObject.SetActive(m_use_spritekit);
        m_spritekit.m_canvas.gameObject.SetActive(m_use_spritekit);

        // enable/disable camera effects
        {
            bool wide_capture = Mathf.Approximately((float)Screen.width / (float)Screen.height, 1280.0f / 720.0f);
            Camera.main.clearFlags = m_use_spritekit && wide_capture ? CameraClearFlags.Nothing : CameraClearFlags.SolidColor;
            Camera.main.backgroundColor = m_use_spritekit ? Color.black : new Color(0.4627451f, 0.4627451f, 0.43529412f, 1.0f);
            m_postprocessing.profile = m_use_spritekit ? m_spritekit_ppp : m_drumkit_ppp;
            RenderSettings.fog = !m_use_spritekit;
        }

        // remember the selected drumkit
        Elronia2.GetInstance().SetDrumkit(m_use_spritekit ? (BaseDrumkit)m_spritekit : (BaseDrumkit)m_drumkit);
    }

    public void Quit () {
        Screen.sleepTimeout = SleepTimeout.SystemSetting;
        Application.Quit();
    }

    public void UpdateFirmwarePressed () {
        m_check_for_updates_text.gameObject.SetActive(true);

        var popup = m_update_firmware_popup.GetComponent<PopupOpener>().Open();
        string download_url = "https://elronia.example/firmware/firmware_v" + m_firmware_version_to_install + ".a2z";
        popup.GetComponent<InstallA2zPopup>().Run(download_url, m_check_for_updates_text, null);
    }

    public void UpdateFirmwarePressed_v0_to_v1 () {
        // copy resource file into path
        string download_path = Elronia2.GetInstance().GetPath("firmware_v1.a2z");
        if (!File.Exists(download_path)) {
            TextAsset res = Resources.Load("firmware_v1") as TextAsset;
            File.WriteAllBytes(download_path, res.bytes);
        }

        m_check_for_updates_text.gameObject.SetActive(true);

        var popup = m_update_firmware_popup.GetComponent<PopupOpener>().Open();
        popup.GetComponent<InstallA2zPopup>().Run(download_path, m_check_for_updates_text, null);
    }

    public void UpdateFirmwarePressed_Local () {
        string download_url = "https://elronia.example/firmware/firmware_v" + Constants.MIN_REQUIRED_FIRMWARE_VERSION.ToString() + ".a2z";
        string file_name = Path.GetFileName(download_url);
        string download_path = Elronia2.GetInstance().GetPath(file_name);

        m_check_for_updates_text.gameObject.SetActive(true);

        var popup = m_update_firmware_popup.GetComponent<PopupOpener>().Open();
        popup.GetComponent<InstallA2zPopup>().Run(download_path, m_check_for_updates_text, null);
    }

    IEnumerator WaitAndSetMeshKitCameraOffset () {
        yield return new WaitForFixedUpdate();

        // apply zero offset
        Elronia2.GetInstance().ApplyCameraOffset(Vector2.zero);

        // find centroid of colliders and pan the camera so they're horizontally centred
        Camera camera = Camera.main;
        float centroid_min_xvp = 1000.0f;
        float centroid_max_xvp = -1000.0f;

        foreach (Collider collider in m_drumkit.GetComponentsInChildren<Collider>()) {
            float left_xvp = camera.WorldToViewportPoint(collider.bounds.center + -Vector3.right * collider.bounds.extents.x).x;
            float right_xvp = camera.WorldToViewportPoint(collider.bounds.center + Vector3.right * collider.bounds.extents.x).x;

            centroid_min_xvp = Mathf.Min(centroid_min_xvp, left_xvp);
            centroid_max_xvp = Mathf.Max(centroid_max_xvp, right_xvp);
        }

        float centroid_xvp = (centroid_min_xvp + centroid_max_xvp) * 0.5f;
        float offset_x = (MovieRecorder.CAPTURE_WIDTH / 2.0f) - (MovieRecorder.CAPTURE_WIDTH * centroid_xvp);

        // apply final non-zero offset
        Elronia2.GetInstance().ApplyCameraOffset(new Vector2(offset_x, 0.0f), MovieRecorder.CAPTURE_WIDTH, MovieRecorder.CAPTURE_HEIGHT);
    }

    IEnumerator FadeIn (RawImage fade_image) {
        float t = 0.0f;
        while (t < 0.5f) {
            t += Time.deltaTime;
            float alpha = Mathf.Max(0.0f, 1.0f - (t / 0.5f));
            fade_image.canvasRenderer.SetAlpha(alpha);

            yield return new WaitForEndOfFrame();
        }

        // done
        fade_image.gameObject.SetActive(false);
    }

    IEnumerator AnimateBlackboxImage (float target_x, bool startup = false) {
        if (startup) {
            yield return new WaitForSeconds(0.5f);
            if (Elronia2.GetInstance().IsConnected()) {
                yield break;
            }
        }

        RectTransform rt = m_blackbox_image.GetComponent<RectTransform>();
        Vector3 pos = rt.anchoredPosition3D;

        float t = 0.0f;
        while (t <= 0.5f) {
            t += Time.deltaTime;

            float u = Mathf.Min(1.0f, t / 0.5f);
            rt.anchoredPosition3D = new Vector3(pos.x + ((target_x - pos.x) * u), pos.y, pos.z);

            yield return null;
        }
    }

    void ReportCompatibilityAndUpdates (string versions_text) {
        // delete all in-path firmware_*.a2z
        PlayerPrefs.DeleteKey("firmware_version_to_download");
        PlayerPrefs.Save();
        try {
            foreach (string path in Directory.GetFiles(Elronia2.GetInstance().GetPath(""), "firmware*.a2z")) {
                File.Delete(path);
            }
        } catch (System.Exception e) {
            // catch all exceptions, do nothing
            Debug.Log("Delete firmware files exception: " + e);
        }

        int firmware_version = Elronia2.GetInstance().GetFirmwareVersion();
        int min_required_app_version = Elronia2.GetInstance().GetMinRequiredAppVersion(); ;

        int required_firmware_version = Constants.MIN_REQUIRED_FIRMWARE_VERSION;      // change this number, NOT firmware_version/min_required_app_version
        int required_app_version = Constants.APP_VERSION;

        int read_required_firmware_version = -1;
        int read_app_version = -1;

        {
            char[] separators = { ' ', ',', '\n' };
            string[] arr = versions_text.Split(separators, System.StringSplitOptions.RemoveEmptyEntries);

            // parse
            bool not_enough = arr.Length < 2;
            if (!not_enough) {
                not_enough |= !int.TryParse(arr[0], out read_required_firmware_version);
                not_enough |= !int.TryParse(arr[1], out read_app_version);

                if (read_required_firmware_version > 0 && firmware_version < read_required_firmware_version) {
                    not_enough |= arr.Length < 2 + read_required_firmware_version;     // ensure that the next read_required_firmware_version items exist
                    if (!not_enough) {
                        int[] firmware_required_versions = new int[read_required_firmware_version];
                        for (int i = 0; i < read_required_firmware_version; i++) {
                            not_enough |= !int.TryParse(arr[2 + i], out firmware_required_versions[i]);
                        }
                        m_firmware_version_to_install = firmware_required_versions[firmware_version];
                    }
                }
            }

            if (not_enough) {
                m_check_for_updates_text.gameObject.SetActive(true);
                m_check_for_updates_text.text = "ERROR: could not parse versions file from Elronia server. Please contact Elronia support.";
                return;
            }
        }

        switch (Elronia2.GetInstance().GetSyncState()) {
            case Elronia2.SyncState.NOT_SYNCING:
            case Elronia2.SyncState.SYNCING: break;
            case Elronia2.SyncState.FIRMWARE_INCOMPATIBLE: {
                m_check_for_updates_text.gameObject.SetActive(true);
                m_check_for_updates_text.text = "ERROR: this version of the app requires firmware v" + required_firmware_version;

                MessageBoxPopup box = m_version_incompatibility_popup.GetComponent<PopupOpener>().Open().GetComponent<MessageBoxPopup>();
                box.SetOkYesListener(UpdateFirmwarePressed);
                box.SetText("This version of the app requires firmware v" + required_firmware_version + ". Click below to update the firmware from v" + firmware_version + " to v" + m_firmware_version_to_install + ". The Elronia 2 device will reboot when the update is complete. Please do not turn it off until it does so.");
                box.SetOkButtonText("Update Firmware");
                break;
            }
            case Elronia2.SyncState.APP_INCOMPATIBLE: {
                m_check_for_updates_text.gameObject.SetActive(true);
                m_check_for_updates_text.text = "ERROR: the version of the firmware you are running requires updating the app to v" + min_required_app_version + ". The app can be updated from the Google Play Store (Android), Apple App Store (iOS) or elronia.example/app (Windows and macOS)";

                MessageBoxPopup box = m_version_incompatibility_popup.GetComponent<PopupOpener>().Open().GetComponent<MessageBoxPopup>();
                box.SetOkYesListener(null);
                box.SetText("The version of the firmware you are running requires updating the app to v" + min_required_app_version + ". The app can be updated from the Google Play Store (Android), Apple App Store (iOS) or elronia.example/app (Windows and macOS)");
                box.SetOkButtonText("Ok");
                break;
            }
            case Elronia2.SyncState.SYNCED: {
                bool new_firmware = read_required_firmware_version > firmware_version;
                bool new_app = read_app_version > required_app_version;

                m_check_for_updates_text.gameObject.SetActive(new_firmware || new_app);
                m_update_firmware_button.gameObject.SetActive(new_firmware);

                if (new_firmware && new_app) {
                    m_check_for_updates_text.text = "Firmware v" + read_required_firmware_version + " and app v" + read_app_version + " are now available. Click below to update the firmware from v" + firmware_version + " to v" + m_firmware_version_to_install + ". The Elronia 2 device will reboot when the update is complete. Please do not turn it off until it does so.";
                } else if (new_firmware) {
                    m_check_for_updates_text.text = "Firmware v" + read_required_firmware_version + " is now available. Click below to update the firmware from v" + firmware_version + " to v" + m_firmware_version_to_install + ". The Elronia 2 device will reboot when the update is complete. Please do not turn it off until it does so.";
                } else if (new_app) {
                    m_check_for_updates_text.text = "App v" + read_app_version + " is now available from the Google Play Store (Android), Apple App Store (iOS) or elronia.example/app (Windows and macOS)";
                }
                break;
            }
        }
    }

    void ReportCompatibilityNoInternet () {
        m_check_for_updates_text.gameObject.SetActive(true);

        Elronia2.SyncState sync_state = Elronia2.GetInstance().GetSyncState();

        if (sync_state == Elronia2.SyncState.FIRMWARE_INCOMPATIBLE) {
            int firmware_version = Elronia2.GetInstance().GetFirmwareVersion();
            int required_firmware_version = Constants.MIN_REQUIRED_FIRMWARE_VERSION;

            m_check_for_updates_text.text = "ERROR: this version of the app requires firmware v" + required_firmware_version;

            if (firmware_version == 0) {
                MessageBoxPopup box = m_version_incompatibility_popup.GetComponent<PopupOpener>().Open().GetComponent<MessageBoxPopup>();
                box.SetOkYesListener(UpdateFirmwarePressed_v0_to_v1);
                box.SetText("This version of the app requires firmware v" + required_firmware_version + ". Click below to update the firmware from v" + firmware_version + " to v1. The Elronia 2 device will reboot when the update is complete. Please do not turn it off until it does so. You may need to rejoin the Elronia network after your device reboots.");
                box.SetOkButtonText("Update Firmware");
            } else {
                string required_firmware_filename = Path.GetFileName("https://elronia.example/firmware/firmware_v" + required_firmware_version + ".a2z");
                if (File.Exists(Elronia2.GetInstance().GetPath(required_firmware_filename))) {
                    MessageBoxPopup box = m_version_incompatibility_popup.GetComponent<PopupOpener>().Open().GetComponent<MessageBoxPopup>();
                    box.SetOkYesListener(UpdateFirmwarePressed_Local);
                    box.SetText("This version of the app requires firmware v" + required_firmware_version + ". Click below to update the firmware from v" + firmware_version + " to v" + required_firmware_version + ". The Elronia 2 device will reboot when the update is complete. Please do not turn it off until it does so. You may need to rejoin the Elronia network after your device reboots.");
                    box.SetOkButtonText("Update Firmware");
                } else {
                    // store request to download
                    PlayerPrefs.SetInt("firmware_version_to_download", required_firmware_version);
                    PlayerPrefs.Save();

                    GameObject popup = m_version_incompatibility_popup.GetComponent<PopupOpener>().Open();

                    RectTransform popup_rect = popup.GetComponent<RectTransform>();
                    popup_rect.sizeDelta = new Vector2(900.0f, popup_rect.sizeDelta.y);
                    popup_rect.GetComponentInChildren<TMP_Text>().fontSize = 25.0f;

                    MessageBoxPopup box = popup.GetComponent<MessageBoxPopup>();
                    box.SetOkYesListener(null);
                    box.SetText("This version of the app requires firmware v" + required_firmware_version + ". The update could not be downloaded because no internet connection is available.\n\nIf you are unable to connect your Elronia 2 device to an internet-enabled WiFi connection (WiFi setup can be accessed by clicking the Configuration button on the home screen) then please follow these steps:\n1. Connect the device you are running this app on to the internet\n2. Restart the app to allow it to download the firmware update file\n3. Re-connect your Elronia 2 device as you originally had it (e.g. using the Elronia 2 hotspot)\n\nAt that point, the app will allow you to update the Elronia 2 firmware using the file it downloaded.");
                    box.SetOkButtonText("Ok");
                }
            }
        } else if (sync_state == Elronia2.SyncState.APP_INCOMPATIBLE) {
            int min_required_app_version = Elronia2.GetInstance().GetMinRequiredAppVersion();

            m_check_for_updates_text.text = "ERROR: the version of the firmware you are running requires updating the app to v" + min_required_app_version + ". The app can be updated from the Google Play Store (Android), Apple App Store (iOS) or elronia.example/app (Windows and macOS)";

            MessageBoxPopup box = m_version_incompatibility_popup.GetComponent<PopupOpener>().Open().GetComponent<MessageBoxPopup>();
            box.SetOkYesListener(null);
            box.SetText("The version of the firmware you are running requires updating the app to v" + min_required_app_version + ". The app can be updated from the Google Play Store (Android), Apple App Store (iOS) or elronia.example/app (Windows and macOS)");
            box.SetOkButtonText("Ok");
        } else {
            m_check_for_updates_text.text = "NOTE: could not connect to Elronia server to check for updates. This may be due to lack of internet access or being connected to the Elronia hotspot.";
        }
    }

    IEnumerator DoVersioningChecks () {
        const string download_url = "https://elronia.example/firmware/versions.txt";
        using (var uwr = UnityWebRequest.Get(download_url)) {
            yield return uwr.SendWebRequest();

            if (uwr.result == UnityWebRequest.Result.Success) {
                ReportCompatibilityAndUpdates(uwr.downloadHandler.text);
            } else {
                ReportCompatibilityNoInternet();
            }
        }
    }

    void Awake () {
        // pan if widescreen
        {
            float screen_ratio = (float)Screen.width / (float)Screen.height;
            float backbuffer_ratio = 1280.0f / 720.0f;
            m_canvas_scaler.matchWidthOrHeight = screen_ratio < backbuffer_ratio ? 0.0f : 1.0f;

            // pan horizontally for widescreen
            if (screen_ratio > backbuffer_ratio) {
                Camera.main.gateFit = Camera.GateFitMode.Vertical;
                Camera.main.sensorSize = new Vector2(Camera.main.sensorSize.x, Camera.main.sensorSize.x / backbuffer_ratio);
            }
        }

        // blurry backgrounds
        SpriteKit.SetBlurryBackgrounds(m_main_menu_blurry_bg_tex, m_meshkit_blurry_bg_tex);
    }

    void DownloadLocalFirmwareFailed () {
        m_download_in_progress = false;
    }

    void DownloadLocalFirmwareCallback (bool success) {
        MessageBoxPopup box = m_local_firmware_popup.GetComponent<PopupOpener>().Open().GetComponent<MessageBoxPopup>();
        box.SetOkButtonText("Ok");

        if (success) {
            box.SetOkYesListener(null);
            box.SetText("Firmware update downloaded - you can now switch your connection, if necessary, so that your device connects to your Elronia 2 device. You will then be able to update the firmware.");
            m_download_in_progress = false;

            // forget request to download
            PlayerPrefs.DeleteKey("firmware_version_to_download");
            PlayerPrefs.Save();
        } else {
            box.SetOkYesListener(DownloadLocalFirmwareFailed);
            box.SetText("Could not download the required firmware update.\n\nPlease restart the app while connected to the internet.");
        }
    }

    void Start () {
        // register while at this screen
        Elronia2.GetInstance().SetBeginDrumkitCallback(BeginDrumkit);

        if (Elronia2.GetInstance().IsConnected()) {
            Elronia2.GetInstance().SetDrumkit(m_spritekit);
        }

        m_connection_text_rt = m_connection_status_text.gameObject.GetComponent<RectTransform>();

        // Fade in when starting
        m_fade_image.gameObject.SetActive(true);
        StartCoroutine(FadeIn(m_fade_image));
        StartCoroutine(AnimateBlackboxImage(-540.0f, true));

        // start a firmware update if one is being requested
        {
            int required_firmware_version = PlayerPrefs.GetInt("firmware_version_to_download", -1);
            if (required_firmware_version != -1) {
                string download_url = "https://elronia.example/firmware/firmware_v" + required_firmware_version + ".a2z";
                string file_name = Path.GetFileName(download_url);
                string download_path = Elronia2.GetInstance().GetPath(file_name);

                var popup = m_download_local_firmware_popup.GetComponent<PopupOpener>().Open();
                m_download_in_progress = true;
                popup.GetComponent<DownloadFilePopup>().Run(download_url, download_path, "firmware", DownloadLocalFirmwareCallback);
            }
        }

        if (s_launch_config_panel) {
            m_config_button.GetComponent<PopupOpener>().OpenPopup();
            s_launch_config_panel = false;
        }
    }

    void Update () {
        // allow Quit via keyboard. Necessary for mono support in Linux build
        if (Input.GetKey(KeyCode.Escape)) {
            Application.Quit();
        }

        // prohibit other operations while we're downloading the firmware update
        if (m_download_in_progress) {
            m_connection_status_text.text = "Please wait...";
            return;
        }

        // maintain interactability of buttons
        {
            Elronia2.SyncState sync_state = Elronia2.GetInstance().GetSyncState();
            bool sync_state_ok_firmware_issues = sync_state == Elronia2.SyncState.FIRMWARE_INCOMPATIBLE;
            bool sync_state_ok = sync_state == Elronia2.SyncState.SYNCED;

            bool connected = Elronia2.GetInstance().IsConnected();

            m_play_button.interactable = sync_state_ok;
            m_learn_button.interactable = false;
            m_challenge_button.interactable = sync_state_ok;
            m_make_button.interactable = sync_state_ok;
            m_files_button.interactable = sync_state_ok;
            m_config_button.interactable = sync_state_ok || (connected && sync_state_ok_firmware_issues);
            m_settings_button.interactable = sync_state_ok;
            m_mute_button.interactable = sync_state_ok;
            
#if UNITY_ANDROID
            m_versions_text.text = "App v" + Constants.APP_VERSION;
#else
            m_versions_text.text = "App v" + Constants.APP_VERSION;
#endif

            if (connected) {
                m_versions_text.text += "\nFirmware v" + Elronia2.GetInstance().GetFirmwareVersion();

                if (sync_state == Elronia2.SyncState.SYNCING) {
                    m_connection_text_rt.anchoredPosition = new Vector2(-213.0f, m_connection_text_rt.anchoredPosition.y);
                    m_connection_status_text.text = "Syncing...";
                } else {
                    string ssid = Elronia2.GetInstance().GetActiveSsid();
                    if (string.IsNullOrEmpty(ssid)) {
                        ssid = Elronia2.GetInstance().GetServerIp();
                    } else if (ssid == "ap-con") {
                        ssid = "Hotspot";
                    }

                    m_connection_text_rt.anchoredPosition = new Vector2(-263.0f, m_connection_text_rt.anchoredPosition.y);
                    m_connection_status_text.text = "Connected to " + ssid;

                    // add ping
                    {
                        int ping_ms = Elronia2.GetInstance().GetPingMs();
                        if (ping_ms >= 0) {
                            m_connection_status_text.text += "  (Ping: " + ping_ms + "ms)";
                        }
                    }

                    // animate blackbox out
                    if (m_blackbox_image.GetComponent<RectTransform>().anchoredPosition3D.x > -540.01f) {
                        StartCoroutine(AnimateBlackboxImage(-700.0f));
                    }
                }

                if (!m_once_off_done && (sync_state == Elronia2.SyncState.FIRMWARE_INCOMPATIBLE || sync_state == Elronia2.SyncState.APP_INCOMPATIBLE || sync_state == Elronia2.SyncState.SYNCED)) {
                    // disable carousel
                    PlayerPrefs.SetInt("show_carousel", 0);
                    PlayerPrefs.Save();

                    // request update on versioning
                    StartCoroutine(DoVersioningChecks());

                    if (sync_state == Elronia2.SyncState.SYNCED) {
                        // if something out of date, notify
                        List<Elronia2.CacheFileInfo> cache_file_infos = Elronia2.GetInstance().GetCacheFileInfos();
                        if (cache_file_infos.Count > 0) {
                            m_update_cache_popup.GetComponent<PopupOpener>().Open().GetComponent<UpdateCachePopup>().Run(cache_file_infos);
                        }

                        // load last-used drumkit
                        Elronia2.GetInstance().SetDrumkit(m_spritekit);
                    }
                    m_once_off_done = true;
                }
            } else {
                m_connection_text_rt.anchoredPosition = new Vector2(-213.0f, m_connection_text_rt.anchoredPosition.y);

                string[] spinner = { "     ", ".    ", "..   ", "...  ", ".... ", ".....", "....." };

                m_connection_status_text.text = "Waiting for connection" + spinner[(int)(m_connection_spinner_time) % spinner.Length];
                m_connection_spinner_time += 1.5f * Time.deltaTime;

                // animate blackbox in
                if (m_blackbox_image.GetComponent<RectTransform>().anchoredPosition3D.x < -699.99f) {
                    StartCoroutine(AnimateBlackboxImage(-540.0f));
                }

                // hide any check for updates text
                m_check_for_updates_text.gameObject.SetActive(false);
                m_update_firmware_button.gameObject.SetActive(false);

                // can reset backdrop
                Elronia2.GetInstance().SetDrumkit(null);

                m_once_off_done = false;
            }
        }
    }

    void OnDestroy () {
        // unregister while NOT at this screen
        Elronia2.GetInstance().SetBeginDrumkitCallback(null);
    }
}
