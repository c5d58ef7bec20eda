using UnityEngine;

/// <summary>
/// Closes the popup when the connection drops; it keeps calling Close every frame until the popup
/// is gone.
/// </summary>
public class PopupCloseOnDisconnect : MonoBehaviour
{
    // Update is called once per frame
    void Update()
    {
        if (! Elronia2.GetInstance().IsConnected()) {
            GetComponent<Popup>().Close();
        }
    }
}
