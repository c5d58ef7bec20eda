using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Elronia2;

/// <summary>
/// Lists the piece types that can be added; the chosen type is passed to the callback and the
/// popup closes.
/// </summary>
public class AddPiecePopup : MonoBehaviour
{
    public ScrollRect m_scroll_rect;
    public GameObject m_prefab;

    public delegate void AddPieceCallback(DrumType type);
    AddPieceCallback m_add_piece_callback;

    public void SetCallback(AddPieceCallback callback)
    {
        m_add_piece_callback = callback;
    }

    private void Start()
    {
        foreach (DrumType type in System.Enum.GetValues(typeof(DrumType)))
        {
            if (type == DrumType.Num)   // the count of kinds, not a kind
                continue;
            GameObject go = Instantiate(m_prefab);
            go.transform.SetParent(m_scroll_rect.content.transform, false);
            go.GetComponentInChildren<TMP_Text>().text = type.ToString();
            go.name = type.ToString();
            Button button = go.GetComponent<Button>();
            button.onClick.AddListener(() => HandleButtonPress(type));
        }
    }

    private void HandleButtonPress(DrumType type)
    {
        if (m_add_piece_callback != null)
        {
            m_add_piece_callback(type);
        }
        GetComponent<Popup>().Close();
    }
}
