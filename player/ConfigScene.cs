// The Config panel prefab that the main menu's Config button opens, wired as the Unity scene wires it.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static partial class Scenes
{
    /// <summary>
    /// The order fixes the tab indexes used below: 0 General, 1 WiFi, 2 Sync, 3 Lighting.
    /// </summary>
    static readonly string[] k_config_tabs = { "General", "WiFi", "Sync", "Lighting" };

    static void ConfigPanelPrefab(GameObject popup)
    {
        popup.AddComponent<PopupCloseOnDisconnect>();
        var tabs = popup.AddComponent<TabsManager>();
        // Each tab gets a button named like "GeneralTab" and a content object named like
        // "General"; the content's name becomes the button's label.
        tabs.m_tabs = k_config_tabs.Select(name => new TabsManager.Tab { button = Add<Button>(popup, name + "Tab"), content = PlayerLoop.NewChild(popup, name) }).ToArray();
        foreach (var tab in tabs.m_tabs)
        {
            tab.button.gameObject.AddComponent<Image>();
            Label(tab.button, tab.content.name);
        }

        var close = Add<Button>(popup, "Close");
        Label(close, "Close");
        close.onClick.AddPersistentListener(popup.GetComponent<global::Popup>(), nameof(global::Popup.Close));

        // The panel's own controls are on its General tab.
        var panel = popup.GetComponent<ConfigPanel>();
        // The children are listed first and then moved, since reparenting while reading by index
        // would shift the indexes; only children whose names start with "m_" go to the General
        // content, keeping their local layout.
        foreach (var control in Enumerable.Range(0, popup.transform.childCount).Select(popup.transform.GetChild).Where(c => c.name.StartsWith("m_")).ToList())
            control.SetParent(tabs.m_tabs[0].content.transform, false);
        // The handler runs when editing ends, not on every keystroke.
        panel.m_nickname.onEndEdit.AddPersistentListener(panel, nameof(ConfigPanel.NicknameEdited));
        var country = panel.m_country_button;
        Label(country, "Select country...");
        Add<Image>(country.gameObject, "FlagImage");
        // The country button opens a SelectCountryPopup built by SelectCountryPrefab, and its
        // click handler receives the button's object.
        Opener<SelectCountryPopup>(country.gameObject, SelectCountryPrefab);
        country.onClick.AddPersistentListener(panel, nameof(ConfigPanel.SelectCountryPressed), country.gameObject);
        // Each toggle's value change goes to its own handler, paired here toggle by toggle.
        foreach (var (toggle, handler) in new[] { (panel.m_lefty_toggle, nameof(ConfigPanel.LeftyChanged)), (panel.m_lasers_toggle, nameof(ConfigPanel.LasersChanged)),
            (panel.m_gestures_toggle, nameof(ConfigPanel.GesturesChanged)), (panel.m_choking_toggle, nameof(ConfigPanel.ChokingChanged)),
            (panel.m_mp4_60fps_toggle, nameof(ConfigPanel.Mp460FpsChanged)), (panel.m_mp4_mblur_toggle, nameof(ConfigPanel.Mp4MblurChanged)),
            (panel.m_autoconnect_toggle, nameof(ConfigPanel.AutoconnectChanged)) })
            toggle.onValueChanged.AddPersistentListener(panel, handler);
        panel.m_a2r_prefix.onEndEdit.AddPersistentListener(panel, nameof(ConfigPanel.A2rPrefixEdited));
        Label(panel.m_pairing_button, "Start pairing");
        Opener<MessageBoxPopup>(panel.m_pairing_button.gameObject);
        // The pairing handler receives the button's label text.
        panel.m_pairing_button.onClick.AddPersistentListener(panel, nameof(ConfigPanel.StartPairing), panel.m_pairing_button.GetComponentInChildren<TMP_Text>());

        WiFiTab(tabs.m_tabs[1].content.AddComponent<ConfigPanel_WiFi>());
        var sync = tabs.m_tabs[2].content.AddComponent<ConfigPanel_Sync>();
        SyncTab(sync);
        // Of the four tabs, only Sync gets a callback, wired to ConfigPanel_Sync.TabStateChanged.
        tabs.m_tabs[2].callback = new UnityEvent<bool>();
        tabs.m_tabs[2].callback.AddPersistentListener(sync, nameof(ConfigPanel_Sync.TabStateChanged));
        var lighting = tabs.m_tabs[3].content.AddComponent<ConfigPanel_Lighting>();
        // This runs before the frame and the disks are set below.
        PlayerLoop.FillPlaceholders(lighting.gameObject);
        lighting.m_frame.rectTransform.sizeDelta = new Vector2(460, 360);
        // ConfigPanel_Lighting reads the frame's position as its lower-left corner and places a disk by its upper-left one.
        lighting.m_frame.rectTransform.pivot = Vector2.zero;
        // With the pivot at the lower left, half the size backwards centres the frame on its
        // anchor: a 460 by 360 frame spans -230..230 and -180..180.
        lighting.m_frame.rectTransform.anchoredPosition = -0.5f * lighting.m_frame.rectTransform.sizeDelta;
        foreach (var disk in new[] { lighting.m_disk_lh, lighting.m_disk_rh, lighting.m_disk_lf, lighting.m_disk_mf, lighting.m_disk_rf })
            disk.rectTransform.pivot = new Vector2(0, 1);
    }

    /// <summary>Three rows of saved networks, each with Join and Forget; its "Please wait" box closes with the connection.</summary>
    static void WiFiTab(ConfigPanel_WiFi wifi)
    {
        // The tab's message box popup gets a PopupCloseOnDisconnect.
        Opener<MessageBoxPopup>(wifi.gameObject, box => box.AddComponent<PopupCloseOnDisconnect>());
        for (int i = 0; i < wifi.m_ssid.Length; i++)
        {
            // One row per entry in m_ssid, named Ssid0, Ssid1 and so on.
            var row = PlayerLoop.NewChild(wifi.gameObject, "Ssid" + i);
            var ssid = wifi.m_ssid[i].ssid = Add<TextMeshProUGUI>(row, "Name");
            Label(wifi.m_ssid[i].join_button = Add<Button>(row, "Join"), "Join");
            // The row's name text is passed to Join and Forget, so each row's handlers get that
            // row's network.
            wifi.m_ssid[i].join_button.onClick.AddPersistentListener(wifi, nameof(ConfigPanel_WiFi.Join), ssid);
            Label(wifi.m_ssid[i].forget_button = Add<Button>(row, "Forget"), "Forget");
            wifi.m_ssid[i].forget_button.onClick.AddPersistentListener(wifi, nameof(ConfigPanel_WiFi.Forget), ssid);
        }
        PlayerLoop.FillPlaceholders(wifi.gameObject);
        wifi.m_hotspot_toggle.onValueChanged.AddPersistentListener(wifi, nameof(ConfigPanel_WiFi.ToggleUseOnStartup));
        Label(wifi.m_join_hotspot_button, "Join hotspot");
        wifi.m_join_hotspot_button.onClick.AddPersistentListener(wifi, nameof(ConfigPanel_WiFi.JoinHotspot));
        Label(wifi.m_add_and_join_button, "Add and join");
    }

    /// <summary>The lag calibration: the bar with its cursor and hit cursor, the auto/manual toggle and the two offsets (ms).</summary>
    static void SyncTab(ConfigPanel_Sync sync)
    {
        PlayerLoop.FillPlaceholders(sync.gameObject);
        sync.m_hit_cursor.AddComponent<RawImage>();
        sync.m_manual_sync_offset_toggle.onValueChanged.AddPersistentListener(sync, nameof(ConfigPanel_Sync.ManualSyncOffsetChanged));
        // Two draggers of whole numbers from 0: the sync offset up to 200 and the TV offset up to
        // 500.
        foreach (var (dragger, handler, max) in new[] { (sync.m_sync_offset_dragger, nameof(ConfigPanel_Sync.SyncOffsetChanged), 200f), (sync.m_tv_offset_dragger, nameof(ConfigPanel_Sync.TvOffsetChanged), 500f) })
        {
            dragger.gameObject.AddComponent<TextMeshProUGUI>();
            dragger.m_min_value = 0;
            dragger.m_max_value = max;
            dragger.m_num_decimal_places = 0;
            Label(dragger.m_minus_button, "-");
            dragger.m_minus_button.onClick.AddPersistentListener(dragger, nameof(ValueDragger.DecrementValue));
            Label(dragger.m_plus_button, "+");
            dragger.m_plus_button.onClick.AddPersistentListener(dragger, nameof(ValueDragger.IncrementValue));
            // The offset handler runs when the pointer is released, once per drag, rather than on
            // every change of value.
            dragger.m_on_pointer_up_event.AddPersistentListener(sync, handler);
        }
    }

    /// <summary>The country list; its row prefab is a button with a label and a flag.</summary>
    static void SelectCountryPrefab(GameObject popup)
    {
        var select = popup.GetComponent<SelectCountryPopup>();
        // The list's rows go into a Content child created for the scroll rect.
        select.m_scroll_rect.content = PlayerLoop.NewChild(select.m_scroll_rect.gameObject, "Content").GetComponent<RectTransform>();
        var row = select.m_prefab;
        row.name = "Country";
        // The row prefab is taken out of the popup, so it is not shown as a row itself, and
        // renamed "Country", the name its copies show in paths.
        row.transform.SetParent(null, false);
        // The row's label starts empty and its flag image is a child named FlagImage.
        Label(row.AddComponent<Button>(), "");
        Add<Image>(row, "FlagImage");
    }
}
