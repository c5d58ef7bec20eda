/*
 * Downloads a list of cache files from the server one at a time and shows the progress in a popup.
 * Run drops duplicate names, starts the first transfer and sets m_stage to 0. Update polls the
 * transfer percentage each frame. At 100 it starts the next file, or after the last one it clears
 * m_infos and closes the Popup on this object.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

public class UpdateCachePopup : MonoBehaviour {
    public TMP_Text m_label_text;
    public Image m_bar_image;

    /// <summary>
    /// Index of the file being transferred. It equals the list count once all files are done.
    /// </summary>
    int m_stage = -1;
    List<Elronia2.CacheFileInfo> m_infos = new List<Elronia2.CacheFileInfo>();
    string m_stage_desc;

    public void Run(List<Elronia2.CacheFileInfo> infos) {
        if (infos.Count == 0) {
            return;
        }

        m_infos.Clear();
        // Not all midi/wav files will have cache infos sent, so make sure they're still unique
        HashSet<string> names = new HashSet<string>();
        foreach (Elronia2.CacheFileInfo info in infos) {
            if (names.Add(info.name)) {
                m_infos.Add(info);
            }
        }

        m_stage = 0;
        string name = m_infos[m_stage].name;
        Elronia2.GetInstance().TransferFileFromServer("spritekits/" + name, Elronia2.GetInstance().GetPath("spritekit_cache/" + name));
        m_stage_desc = " - \"" + name + "\" - ";

        UpdateUI(m_stage_desc, 0);
    }

    void Update() {
        // m_infos is set to null after the last file, which stops polling.
        if (m_infos == null || m_stage == m_infos.Count) {
            return;
        }

        int perc = Elronia2.GetInstance().GetTransferFileFromServerProgress();
        UpdateUI(m_stage_desc, perc);

        // Only an exact 100 moves on to the next file.
        if (perc == 100) {
            m_stage++;
            if (m_stage == m_infos.Count) {
                m_infos = null;
                GetComponent<Popup>().Close();
            }
            else {
                string name = m_infos[m_stage].name;
                Elronia2.GetInstance().TransferFileFromServer("spritekits/" + name, Elronia2.GetInstance().GetPath("spritekit_cache/" + name));
                m_stage_desc = " - \"" + name + "\" - ";
            }
        }
    }

    void UpdateUI(string stage_desc, int perc) {
        // For example, the second of five files at 40% reads "2/5", then the file description,
        // then "40%".
        m_label_text.text = (m_stage + 1).ToString() + "/" + m_infos.Count.ToString() + " " + stage_desc + " " + perc.ToString() + "%";
        m_bar_image.fillAmount = perc * 0.01f;
    }
}
