/*
 * A numeric field edited by vertical dragging or by plus and minus buttons, clamped to a range and
 * shown with a fixed number of decimals. Every change goes through ChangeValue, which fires the
 * change events and then refreshes the text and button states.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

public class ValueDragger : MonoBehaviour, IDragHandler, IPointerDownHandler, IPointerUpHandler {
  public float m_value = 5.0f;
  public float m_min_value = 0.0f;
  public float m_max_value = 10.0f;
  public float m_delta_value = 1.0f;
  public float m_drag_speed = 1.0f;
  public int m_num_decimal_places = 2;
  public Button m_minus_button;
  public Button m_plus_button;
  public UnityEvent m_on_drag_event;
  public UnityEvent m_on_pointer_up_event;

  private Canvas m_canvas;

  public void OnDrag(PointerEventData ped) {
    // Divides screen-pixel motion by the canvas scale; a 20 px upward drag at scale 2 and speed 1
    // adds 10 before clamping.
    ChangeValue(ped.delta.y / m_canvas.scaleFactor * m_drag_speed, invoke_on_pointer_up: false);
  }

  /// <summary>
  /// Unity's event system sends OnPointerUp only to an object that handled the pointer-down, so
  /// this handler is needed even though it is empty.
  /// </summary>
  public void OnPointerDown(PointerEventData ped) {
    // Make sure that the list doesn't get scrolled.
  }

  public void OnPointerUp(PointerEventData ped) {
    if (m_on_pointer_up_event != null) {
      m_on_pointer_up_event.Invoke();
    }
  }

  public void DecrementValue() {
    ChangeValue(-m_delta_value);
  }

  public void IncrementValue() {
    ChangeValue(m_delta_value);
  }

  public void UpdateDisplay() {
    GetComponent<TMP_Text>().text = m_value.ToString("F" + m_num_decimal_places.ToString());
    if (m_num_decimal_places == 0) {
      // With no decimals the shown value is rounded, so the buttons compare rounded values; 9.6
      // shows "10" against a max of 10, which disables plus.
      m_minus_button.interactable = Mathf.RoundToInt(m_value) > Mathf.RoundToInt(m_min_value);
      m_plus_button.interactable = Mathf.RoundToInt(m_value) < Mathf.RoundToInt(m_max_value);
    } else {
      m_minus_button.interactable = m_value > m_min_value;
      m_plus_button.interactable = m_value < m_max_value;
    }
  }

  private void ChangeValue(float delta, bool invoke_on_pointer_up = true) {
    // When both buttons are non-interactable, as after EnableDragger(false), drags and clicks
    // leave the value unchanged.
    if (!m_minus_button.interactable && !m_plus_button.interactable) {
      return;
    }
    m_value = Mathf.Clamp(m_value + delta, m_min_value, m_max_value);
    if (invoke_on_pointer_up) {
      if (m_on_pointer_up_event != null) {
        m_on_pointer_up_event.Invoke();
      }
    }
    if (m_on_drag_event != null) {
      m_on_drag_event.Invoke();
    }
    UpdateDisplay();
  }

  void Awake() {
    m_canvas = GameObject.Find("Canvas").GetComponent<Canvas>();
    UpdateDisplay();
  }
}
