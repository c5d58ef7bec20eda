using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Sits on a ScrollRect and scrolls it so that an item of its content is centred vertically (as
/// far as the content allows).
/// </summary>
[RequireComponent(typeof(ScrollRect))]
public class CenterOnItem : MonoBehaviour
{
	public void CenterVertically(RectTransform item)
	{
		ScrollRect scroll_rect = GetComponent<ScrollRect>();
		float content_height = scroll_rect.content.rect.height;
		float view_height = GetComponent<RectTransform>().rect.height;
		float x = scroll_rect.normalizedPosition.x;
		if (content_height <= view_height) {
			scroll_rect.normalizedPosition = new Vector2(x, 1.0f);
			return;
		}
		// Distance of the item's centre below the content's top edge; 1 is the top, 0 the bottom.
		float content_top = content_height * (1.0f - scroll_rect.content.pivot.y);
		float item_from_top = content_top - item.localPosition.y;
		float y = 1.0f - Mathf.Clamp01((item_from_top - view_height * 0.5f) / (content_height - view_height));
		scroll_rect.normalizedPosition = new Vector2(x, y);
	}
}
