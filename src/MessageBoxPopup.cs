/*
 * Sets up a reusable message box: its text, which buttons appear, and the callbacks they run.
 * SetButtonConfig chooses between the single Ok button and the two-button yes/no group, and the
 * listener setters then attach to whichever button is active. Closing goes through the Popup
 * component on the same object.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MessageBoxPopup : MonoBehaviour
{
    public TMP_Text m_text;
    public Button m_ok_button;
    public GameObject m_yes_no;

    public delegate void ButtonCallback();

    public enum ButtonConfig
    {
        NO_BUTTONS,
        OK,
        OK_CANCEL,
        YES_NO
    }

    public void SetText(string text)
    {
        m_text.text = text;
    }

    // Change the button text from "Ok".
    public void SetOkButtonText(string text)
    {
        m_ok_button.GetComponentInChildren<TMP_Text>().text = text;
    }

    /// <summary>
    /// OK changes nothing, NO_BUTTONS hides the Ok button, and the other two configs hide it and
    /// show the two-button group.
    /// </summary>
    public void SetButtonConfig(ButtonConfig config)
    {
        if (config == ButtonConfig.NO_BUTTONS)
            m_ok_button.gameObject.SetActive(false);
        if (config != ButtonConfig.OK)
        {
            m_ok_button.gameObject.SetActive(false);
            if (config != ButtonConfig.NO_BUTTONS)
            {
                m_yes_no.SetActive(true);
                if (config == ButtonConfig.OK_CANCEL)
                {
                    // Relabel "No" to "Cancel" instead.
                    Button[] yes_no = m_yes_no.GetComponentsInChildren
                        <Button>();
                    // Relies on child order: index 0 is the confirm button and index 1 the decline
                    // button.
                    yes_no[0].GetComponentInChildren<TMP_Text>().text = "Ok";
                    yes_no[1].GetComponentInChildren<TMP_Text>().text =
                        "Cancel";
                }
            }
        }
    }

    /// <summary>
    /// Chooses its target from the Ok button's current active state, so SetButtonConfig must run
    /// first; a null callback only clears the button.
    /// </summary>
    public void SetOkYesListener(ButtonCallback callback)
    {
        Button buttonToModify;
        if (m_ok_button.gameObject.activeSelf)
        {
            buttonToModify = m_ok_button;
        }
        else
        {
            buttonToModify = m_yes_no.GetComponentsInChildren<Button>()[0];
        }
        // RemoveAllListeners removes only listeners added at runtime, so repeated calls replace
        // the callback instead of stacking it.
        buttonToModify.onClick.RemoveAllListeners();
        if (callback != null)
        {
            buttonToModify.onClick.AddListener(
                () => {
                    callback();
                }
            );
        }
    }

    public void SetCancelNoListener(ButtonCallback callback)
    {
        Button buttonToModify = m_yes_no.GetComponentsInChildren
            <Button>()[1];
        buttonToModify.onClick.RemoveAllListeners();
        if (callback != null)
        {
            buttonToModify.onClick.AddListener(
                () => {
                    callback();
                }
            );
        }
    }

    public void ClosePopup()
    {
        GetComponent<Popup>().Close();
    }
}
