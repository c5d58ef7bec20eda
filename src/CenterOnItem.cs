using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Scrolls this object's ScrollRect so that an item of its content sits in the middle of the view,
/// as far as the content allows.
/// </summary>
[RequireComponent(typeof(ScrollRect))]
public class CenterOnItem : MonoBehaviour
{
    public void CenterVertically(RectTransform item)
    {
        ScrollRect scroll_rect = GetComponent<ScrollRect>();
        RectTransform content = scroll_rect.content;
        float view_height = ((RectTransform)transform).rect.height;
        float scrollable = content.rect.height - view_height;
        if (scrollable <= 0.0f)
            return;

        // distance from the content's top edge down to the item's centre
        Vector3 item_centre = content.InverseTransformPoint(item.TransformPoint(item.rect.center));
        float from_top = content.rect.yMax - item_centre.y;

        // normalized 1 is the top of the content, 0 its bottom
        float y = 1.0f - Mathf.Clamp01((from_top - view_height * 0.5f) / scrollable);
        scroll_rect.normalizedPosition = new Vector2(scroll_rect.normalizedPosition.x, y);
    }
}
