/*
 * Shows one tab's content at a time. Awake hides every content object, and Start wires each button
 * and selects tab 0. UpdateTabs sets the button tints and active content, and calls a tab's
 * callback only when its visibility flips.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class TabsManager : MonoBehaviour {
  [System.Serializable]
  public class Tab {
    public Button button;
    public GameObject content;
    public UnityEvent<bool> callback;
  }
  public Tab[] m_tabs;
  private int m_tab_idx;

  void Awake() {
    // Deactivate all tabs.
    for (int i = 0; i < m_tabs.Length; ++i) {
      m_tabs[i].content.SetActive(false);
    }
  }

  void Start() {
    // Add event handlers.
    for (int i = 0; i < m_tabs.Length; ++i) {
      // Each iteration takes its own copy, because a lambda capturing i would see its final value,
      // m_tabs.Length.
      int local_idx = i;  // Capturing tab index.
      m_tabs[i].button.onClick.AddListener(() => { HandleButtonPress(local_idx); });
    }
    // Activate the first tab.
    m_tab_idx = 0;
    UpdateTabs();
  }

  public void HandleButtonPress(int tab_idx) {
    // Clicking the tab that is already open does nothing, and no sound plays.
    if (tab_idx == m_tab_idx) {
      return;
    }
    m_tab_idx = tab_idx;
    UpdateTabs();
    Elronia2.GetInstance().PlayUiSoundEffect(Elronia2.UiSoundEffect.BUTTON_PRESS);
  }

  private void UpdateTabs() {
    for (int i = 0; i < m_tabs.Length; ++i) {
      bool is_selected = m_tab_idx == i;
      bool state_has_changed = m_tabs[i].content.activeSelf != is_selected;
      m_tabs[i].button.GetComponent<Image>().color = new Color(1, 1, 1, is_selected ? 102 / 255.0f : 15 / 255.0f);
      m_tabs[i].content.SetActive(is_selected);
      if (state_has_changed) {
        m_tabs[i].callback?.Invoke(is_selected);
      }
    }
  }
}
