/*
 * Static helpers that format sizes and durations and strip characters from text. They also set
 * interactable state and colors on buttons, sliders and ValueDragger controls, so enabled and
 * disabled widgets look different.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UiHelpers {

  // From https://stackoverflow.com/questions/14488796/does-net-provide-an-easy-way-convert-bytes-to-kb-mb-gb-etc
  public static string GetHumanReadableFileSize(double num_bytes) {
    string[] suffix = { "B", "KB", "MB", "GB", "TB" };
    int i = 0;
    // Divides by 1024 at each step and stops at TB; 1536 gives "1.5 KB", and values of 1024 TB or
    // more stay in TB.
    while (num_bytes >= 1024 && i < suffix.Length - 1) {
      ++i;
      num_bytes /= 1024;
    }
    return string.Format("{0:0.0} {1}", num_bytes, suffix[i]);
  }

  // From https://stackoverflow.com/questions/9993388/timespan-in-days-hours-minutes-seconds.
  public static string FormatTime(float time) {
    // Rounds to whole seconds, then splits them; 3725 gives 1 h, 2 min and 5 s, shown as "1h : 02m
    // : 05s" because days is 0.
    int total_seconds = Mathf.RoundToInt(time);
    int days = total_seconds / (3600 * 24);
    int hours = (total_seconds - days * (3600 * 24)) / 3600;
    int minutes = (total_seconds - days * (3600 * 24) - hours * 3600) / 60;
    int seconds = total_seconds % 60;
    if (days > 0) {
      return string.Format("{0}d : {1:00}h : {2:00}m : {3:00}s", days, hours, minutes, seconds);
    } else if (hours > 0) {
      return string.Format("{0}h : {1:00}m : {2:00}s", hours, minutes, seconds);
    } else {
      return string.Format("{0:00}m : {1:00}s", minutes, seconds);
    }
  }

  // From https://stackoverflow.com/questions/3975439/get-rid-of-unexpected-characters-in-string.
  public static string RemoveUnprintableCharacters(string s) {
    char[] arr = new char[s.Length];
    int targetIndex = 0;
    foreach (char ch in s) {
      // Keeps only printable ASCII from space to tilde, which drops tabs, newlines and all
      // non-ASCII characters; "a<tab>b" becomes "ab".
      if (ch >= 32 && ch <= 126) {
        arr[targetIndex++] = ch;
      }
    }
    return new string(arr, 0, targetIndex);
  }

  public static void SetButtonInteractable(Button button, bool interactable) {
    button.interactable = interactable;
    TMP_Text text = button.GetComponentInChildren<TMP_Text>();
    if (text != null) {
      text.color = interactable ? Color.white : Color.grey;
    }
  }

  public static void SetListItemButtonHighlight(GameObject go, bool highlight, Color? non_highlight_color = null) {
    Button button = go.GetComponent<Button>();
    // The first text child is treated as the main label and the second as a secondary one; any
    // further texts keep their color.
    TMP_Text[] txts = go.GetComponentsInChildren<TMP_Text>();
    ColorBlock cb = button.colors;
    // Highlighted items get a bright background with dark text; the others get a faint background
    // with white text or the given main text color.
    if (highlight) {
      cb.normalColor = new Vector4(1, 1, 1, 200 / 255.0f);
      cb.highlightedColor = new Vector4(1, 1, 1, 200 / 255.0f);
      cb.pressedColor = new Vector4(1, 1, 1, 200 / 255.0f);
      if (txts.Length > 0) {
        txts[0].color = new Vector4(0, 0, 0, 250 / 255.0f);
      }
      if (txts.Length > 1) {
        txts[1].color = new Vector4(0, 0, 0, 200 / 255.0f);
      }
    } else {
      cb.normalColor = new Vector4(1, 1, 1, 5 / 255.0f);
      cb.highlightedColor = new Vector4(1, 1, 1, 15 / 255.0f);
      cb.pressedColor = new Vector4(1, 1, 1, 15 / 255.0f);
      if (txts.Length > 0) {
        txts[0].color = non_highlight_color ?? Color.white;
      }
      if (txts.Length > 1) {
        txts[1].color = new Vector4(1, 1, 1, 60 / 255.0f);
      }
    }
    button.colors = cb;
  }

  public static void EnableSlider(Slider slider, bool enable) {
    // Returns when the slider already has the requested state, so images are recolored only on a
    // change.
    if (enable && slider.interactable || !enable && !slider.interactable) {
      return;
    }
    slider.interactable = enable;
    SliderEndDrag slider_end_drag = slider.GetComponent<SliderEndDrag>();
    if (slider_end_drag != null) {
      slider_end_drag.enabled = enable;
    }
    foreach (var button in slider.GetComponentsInChildren<Button>()) {
      button.interactable = enable;
    }
    Color c = new Color(1, 1, 1, enable ? 1 : 25.0f / 255.0f);
    foreach (var image in slider.GetComponentsInChildren<Image>()) {
      // Skips the track background and any image whose parent holds a Button on itself or below,
      // which leaves button graphics unchanged.
      if (image.gameObject.name == "Background" ||
          image.transform.parent.GetComponentInChildren<Button>() != null) {
        continue;
      }
      image.color = c;
    }
  }

  public static void EnableDragger(ValueDragger dragger, bool enable) {
    // This also blocks ChangeValue, which returns when both buttons are off. A later UpdateDisplay
    // resets both buttons from the value range.
    dragger.m_minus_button.interactable = enable;
    dragger.m_plus_button.interactable = enable;
    dragger.GetComponent<TMP_Text>().color = new Color(1, 1, 1, enable ? 1 : 25.0f / 255.0f);
  }
}
