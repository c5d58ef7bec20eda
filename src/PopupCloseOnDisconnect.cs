using UnityEngine;

/// <summary>
/// Closes the popup when the connection drops; Close is called once, and again only after the
/// popup has been hidden and opened again.
/// </summary>
public class PopupCloseOnDisconnect : MonoBehaviour
{
    private bool m_closing = false;

    // Update is called once per frame
    void Update()
    {
        if (! m_closing && ! Elronia2.GetInstance().IsConnected()) {
            m_closing = true;
            GetComponent<Popup>().Close();
        }
    }

    void OnDisable()
    {
        m_closing = false;
    }
}
