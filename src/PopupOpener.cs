using UnityEngine;

/// <summary>
/// Opens m_prefab as a popup at m_offset on the canvas named "Canvas".
/// </summary>
public class PopupOpener : MonoBehaviour
{
    public GameObject m_prefab;
    public Vector2 m_offset = Vector2.zero;

    public void OpenPopup() { 
        Open();
    }

    public GameObject Open() {
        // A prefab asset (not part of a loaded scene) gets instantiated, while a scene object is used as is
        bool destroy_on_close = m_prefab.scene.rootCount == 0;
        GameObject new_popup = destroy_on_close ? Instantiate(m_prefab) : m_prefab;
        Canvas canvas = GameObject.Find("Canvas").GetComponent<Canvas>();
        new_popup.transform.SetParent(canvas.transform, false);
        new_popup.transform.localPosition = m_offset;
        // Starts at zero scale so the first frame before the animation shows nothing.
        new_popup.transform.localScale = Vector3.zero;
        new_popup.SetActive(true);

        new_popup.GetComponent<Popup>().Open(this.gameObject, destroy_on_close);

        return new_popup;
    }
}
