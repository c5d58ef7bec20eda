// The Config panel prefab that the main menu's Config button opens, wired as the Unity scene wires it.
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    static readonly string[] k_config_tabs = { "General", "WiFi", "Sync", "Lighting" };

    static void ConfigPanelPrefab(GameObject popup)
    {
        popup.AddComponent<PopupCloseOnDisconnect>();
        var tabs = popup.AddComponent<TabsManager>();
        tabs.m_tabs = k_config_tabs.Select(name => new TabsManager.Tab { button = Add<Button>(popup, name + "Tab"), content = PlayerLoop.NewChild(popup, name) }).ToArray();
        foreach (var tab in tabs.m_tabs)
        {
            tab.button.gameObject.AddComponent<Image>();
            Label(tab.button, tab.content.name);
        }

        // The panel's own controls are on its General tab.
        var panel = popup.GetComponent<ConfigPanel>();
        foreach (var control in Enumerable.Range(0, popup.transform.childCount).Select(popup.transform.GetChild).Where(c => c.name.StartsWith("m_")).ToList())
            control.SetParent(tabs.m_tabs[0].content.transform, false);
        panel.m_nickname.onEndEdit.AddPersistentListener(panel, nameof(ConfigPanel.NicknameEdited));
        var country = panel.m_country_button;
        Label(country, "Select country...");
        Add<Image>(country.gameObject, "FlagImage");
        Opener<SelectCountryPopup>(country.gameObject, SelectCountryPrefab);
        country.onClick.AddPersistentListener(panel, nameof(ConfigPanel.SelectCountryPressed), country.gameObject);
    }

    /// <summary>The country list; its row prefab is a button with a label and a flag.</summary>
    static void SelectCountryPrefab(GameObject popup)
    {
        var select = popup.GetComponent<SelectCountryPopup>();
        select.m_scroll_rect.content = PlayerLoop.NewChild(select.m_scroll_rect.gameObject, "Content").GetComponent<RectTransform>();
        var row = select.m_prefab;
        row.name = "Country";
        row.transform.SetParent(null, false);
        Label(row.AddComponent<Button>(), "");
        Add<Image>(row, "FlagImage");
    }
}
