using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Scrolls the ScrollRect on this object so that an item of its content is centred in the view.
/// </summary>
public class CenterOnItem : MonoBehaviour {
  public void CenterVertically(RectTransform item) {
    ScrollRect scroll_rect = GetComponent<ScrollRect>();
    RectTransform content = scroll_rect.content;
    float view_height = ((RectTransform)transform).rect.height;
    float scrollable = content.rect.height - view_height;
    if (scrollable <= 0.0f) {
      return;
    }
    // The item's centre measured down from the top of the content, then the view's top edge that
    // puts it in the middle of the view.
    float content_top = content.rect.y + content.rect.height;
    float item_centre = item.localPosition.y + item.rect.y + item.rect.height * 0.5f;
    float view_top = content_top - item_centre - view_height * 0.5f;
    scroll_rect.normalizedPosition = new Vector2(scroll_rect.normalizedPosition.x, 1.0f - Mathf.Clamp01(view_top / scrollable));
  }
}
