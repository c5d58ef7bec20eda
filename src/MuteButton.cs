/*
 * Toggles Elronia2's global mute, showing the unmute sprite while muted and the mute sprite
 * otherwise.
 */
using UnityEngine;
using UnityEngine.UI;

public class MuteButton : MonoBehaviour
{
    public Sprite m_mute_sprite;
    public Sprite m_unmute_sprite;

    public void ToggleMute()
    {
        bool mute = !Elronia2.GetInstance().IsMuted();
        GetComponent<Image>().sprite = mute ? m_unmute_sprite : m_mute_sprite;
        Elronia2.GetInstance().SetMute(mute);
    }

    private void Start()
    {
        GetComponent<Image>().sprite = Elronia2.GetInstance().IsMuted() ? m_unmute_sprite : m_mute_sprite;
    }
}
