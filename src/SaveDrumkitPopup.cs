/*
 * Edits a drum kit name, stripping unprintable characters as the user types, and hands it to a
 * callback on save.
 */
using TMPro;
using UnityEngine;

public class SaveDrumkitPopup : MonoBehaviour
{
    public delegate void SaveDrumkitCallback(string name);
    SaveDrumkitCallback m_save_drumkit_callback;

    public TMP_InputField m_name;

    public void SetCallback(SaveDrumkitCallback callback)
    {
        m_save_drumkit_callback = callback;
    }

    /// <summary>
    /// The listener is added after the initial text is set, so the passed name is shown unfiltered.
    /// </summary>
    public void Initialize(string name)
    {
        m_name.text = name;
        m_name.onValueChanged.AddListener(NameChanged);
    }

    private void NameChanged(string text)
    {
        // SetTextWithoutNotify stops the cleaned text from firing this handler again.
        m_name.SetTextWithoutNotify(UiHelpers.RemoveUnprintableCharacters(text));
    }

    public void SavePressed()
    {
        if (m_save_drumkit_callback != null)
        {
            m_save_drumkit_callback(m_name.text);
        }
        GetComponent<Popup>().Close();
    }
}
