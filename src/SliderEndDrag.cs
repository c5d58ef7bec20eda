using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;

// Add this script to a slider to detect when drag ends on it.
[RequireComponent(typeof(Slider))]
public class SliderEndDrag : MonoBehaviour, IPointerUpHandler {
  public UnityEvent m_end_drag_event;
  public void OnPointerUp(PointerEventData ped) {
    if (m_end_drag_event != null) {
      m_end_drag_event.Invoke();
    }
  }
}
