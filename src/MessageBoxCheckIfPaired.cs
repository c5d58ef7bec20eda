using TMPro;
using UnityEngine;

/// <summary>
/// Updates the message box every frame with the current pairing status.
/// </summary>
public class MessageBoxCheckIfPaired : MonoBehaviour
{
    private float m_start_pairing_time;

    void Start()
    {
        m_start_pairing_time = Time.unscaledTime;
    }

    void Update()
    {
        MessageBoxPopup popup = GetComponent<MessageBoxPopup>();
        float time_since_start = Time.unscaledTime - m_start_pairing_time;
        // Once pairing has stopped, the elapsed time decides the wording. Stopping before 60 s is
        // reported as success, and stopping at or after 60 s as a timeout. The wording then stays, so
        // Update stops here.
        if (!Elronia2.GetInstance().IsPairing())
        {
            // Removes the OK/Yes handler so the final OK press runs no pairing callback.
            popup.SetOkYesListener(null);
            popup.SetText(time_since_start < 60f ?
                "Pairing successful!" : "Pairing timed out.");
            popup.SetOkButtonText("Ok");
            enabled = false;
        }
        else
        {
            // The countdown is clamped to 0 so it never shows a negative number.
            popup.SetText("Pairing in progress (" + Mathf.Max(0,
                Mathf.RoundToInt(60f - time_since_start)) + "s)");
        }
    }
}
