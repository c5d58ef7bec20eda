/*
 * Lists the stored recordings in a scroll view, one row per Elronia2 recording info, with the name
 * minus its four-character extension and its size. It keeps the play, save-WAV, save-MP4 and
 * delete buttons in step with the selection. The play button's own label doubles as the playback
 * state: "Play" means idle and "Stop" means playing, and StopIfPlaying, OnDisable, Close and
 * switching rows all stop playback by toggling through Play. The save buttons open an asynchronous
 * save dialog, keep it in m_file_dialog_op until its callback runs, and hand the chosen path to a
 * popup opened from that button. Delete removes the file, its info entry and its row, then selects
 * a neighbour.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SFB;

public class FilesPanel_RecordingsTab : MonoBehaviour
{
    public ScrollRect m_scroll_rect;
    public GameObject m_prefab;
    public Button m_play_button;
    public Button m_save_wav_button;
    public Button m_save_mp4_button;
    public Button m_delete_button;
    public GameObject m_message_box_popup;

    /// <summary>
    /// The highlighted row; Play, the save methods and Delete read its first label to form the
    /// ".a2r" file name.
    /// </summary>
    private GameObject m_last_selected;
    /// <summary>
    /// Non-null only while a save dialog is open, so OnApplicationFocus can bring that dialog
    /// forward.
    /// </summary>
    private FileDialogUtil.FileDialogOperation m_file_dialog_op;

    private void Start()
    {
        GameObject first = null;
        List<Elronia2.RecordingInfo> infos = Elronia2.GetInstance().GetRecordingInfos();
        foreach(Elronia2.RecordingInfo info in infos)
        {
            string full_name = info.name;
            // E.g. "take1.a2r" becomes "take1"; ".a2r" is appended again wherever the file itself
            // is addressed.
            string name = full_name.Substring(0, full_name.Length - 4);

            GameObject go = Instantiate(m_prefab);
            go.transform.SetParent(m_scroll_rect.content.transform, false);
            TMP_Text[] labels = go.GetComponentsInChildren<TMP_Text>();
            labels[0].text = name;
            labels[1].text = UiHelpers.GetHumanReadableFileSize(info.file_size);
            // Each listener captures its own row.
            go.GetComponent<Button>().onClick.AddListener(delegate { HandleButtonPress(go); });

            if(first == null)
            {
                first = go;
            }
        }

        // On an empty list all four buttons start disabled; when there are rows, HandleButtonPress
        // below enables them all again.
        bool have_recordings = (infos.Count != 0);
        UiHelpers.SetButtonInteractable(m_play_button, have_recordings);
        UiHelpers.SetButtonInteractable(m_save_wav_button, have_recordings);
        UiHelpers.SetButtonInteractable(m_save_mp4_button, have_recordings);
        UiHelpers.SetButtonInteractable(m_delete_button, have_recordings);
        
        if(first != null)
        {
            HandleButtonPress(first);

            RectTransform rt = first.GetComponent<RectTransform>();
            m_scroll_rect.GetComponent<CenterOnItem>().CenterVertically(rt);
        }
    }

    private void OnDisable()
    {
        StopIfPlaying();
    }

    private void StopIfPlaying()
    {
        // Compares the button's visible label, which Play switches, rather than querying Elronia2
        // for the playback state.
        if(m_play_button.GetComponentInChildren<TMP_Text>().text == "Stop")
        {
            Play();
        }
    }

    private void HandleButtonPress(GameObject go)
    {
        // Playback stops only when the selection moves to a different row; clicking the current
        // row again keeps it playing.
        if(m_last_selected != go)
        {
            StopIfPlaying();
        }

        // un-highlight the last item
        if(m_last_selected != null)
        {
            UiHelpers.SetListItemButtonHighlight(m_last_selected, false);
        }

        // highlight the new one
        UiHelpers.SetListItemButtonHighlight(go, true);

        m_last_selected = go;
        UiHelpers.SetButtonInteractable(m_play_button, true);
        UiHelpers.SetButtonInteractable(m_save_wav_button, true);
        UiHelpers.SetButtonInteractable(m_save_mp4_button, true);
        UiHelpers.SetButtonInteractable(m_delete_button, true);
    }

    public void Play()
    {
        TMP_Text text = m_play_button.GetComponentInChildren<TMP_Text>();
        // Starting playback plays the selected recording and locks save and delete until it stops;
        // the else branch undoes exactly that.
        if(text.text == "Play")
        {
            string name = m_last_selected.GetComponentInChildren<TMP_Text>().text + ".a2r";
            Elronia2.GetInstance().StartPlayback(name);
            text.text = "Stop";
            UiHelpers.SetButtonInteractable(m_save_wav_button, false);
            UiHelpers.SetButtonInteractable(m_save_mp4_button, false);
            UiHelpers.SetButtonInteractable(m_delete_button, false);
        }
        else
        {
            Elronia2.GetInstance().StopPlayback();
            text.text = "Play";
            UiHelpers.SetButtonInteractable(m_save_wav_button, true);
            UiHelpers.SetButtonInteractable(m_save_mp4_button, true);
            UiHelpers.SetButtonInteractable(m_delete_button, true);
        }
    }

    public void SaveWav()
    {
        string recording_name = m_last_selected.GetComponentInChildren<TMP_Text>().text;
        string recording_full_name = recording_name + ".a2r";

        // The file name the dialog suggests, e.g. "take1.wav" for the row "take1".
        string wav_name = recording_name + ".wav";

        ExtensionFilter[] extension_filter = { new ExtensionFilter("WAV Files ", "wav") };

        // The lambda captures the names computed now, so the popup converts the row that was
        // selected when the dialog opened, even if the selection changes in the meantime.
        m_file_dialog_op = FileDialogUtil.SaveFileAsync("Select file", "", wav_name, extension_filter, (string wav_path) => {
            Debug.Log("WAV: " + wav_path);
            // A null or empty path means no file was chosen, so no popup opens; the stored
            // operation is cleared in either case.
            if(!String.IsNullOrEmpty(wav_path))
            {
                GameObject popup = m_save_wav_button.GetComponent<PopupOpener>().Open();
                popup.GetComponent<SaveWavPopup>().Run(recording_full_name, wav_path);
            }
            m_file_dialog_op = null;
        });
    }

    public void SaveMp4()
    {
        string recording_name = m_last_selected.GetComponentInChildren<TMP_Text>().text;
        string recording_full_name = recording_name + ".a2r";

        string mp4_name = recording_name + ".mp4";

        ExtensionFilter[] extension_filter = { new ExtensionFilter("MP4 Files ", "mp4") };

        // Same flow as SaveWav, using the MP4 filter and SaveMp4Popup.
        m_file_dialog_op = FileDialogUtil.SaveFileAsync("Select file", "", mp4_name, extension_filter, (string mp4_path) => {
            if(!String.IsNullOrEmpty(mp4_path))
            {
                GameObject popup = m_save_mp4_button.GetComponent<PopupOpener>().Open();
                popup.GetComponent<SaveMp4Popup>().Run(recording_full_name, mp4_path);
            }
            m_file_dialog_op = null;
        });
    }

    public void Delete()
    {
        string name = m_last_selected.GetComponentInChildren<TMP_Text>().text;
        string full_name = name + ".a2r";

        // remove from drive
        Elronia2.GetInstance().DeleteFile("recordings/" + full_name);

        // remove from recording list
        List<Elronia2.RecordingInfo> infos = Elronia2.GetInstance().GetRecordingInfos();
        // Same end-to-start search as the piece list, removing only the first matching info.
        for(int i=infos.Count-1; i>=0; --i)
        {
            if(infos[i].name == full_name)
            {
                infos.RemoveAt(i);
                break;
            }
        }

        // remove from list - can't simply destroy because it doesn't destroy immediately (and we need to search the list, so we need to destroy it immediately)
        Transform t_new_choice = null;
        // Neighbour choice works as in the pieces tab: the previous row, or the next row when the
        // deleted one is first. It is null only when the deleted row was the only one.
        for(int i=0; i<m_scroll_rect.content.transform.childCount; ++i)
        {
            Transform t = m_scroll_rect.content.transform.GetChild(i);
            if(t.GetComponentInChildren<TMP_Text>().text == name)
            {
                if(t_new_choice == null && i + 1 < m_scroll_rect.content.transform.childCount)
                {
                    t_new_choice = m_scroll_rect.content.transform.GetChild(i + 1);
                }
                t.gameObject.SetActive(false);
                Destroy(t.gameObject);
                break;
            }
            t_new_choice = t;
        }
        // With nothing left, the selection is cleared and every action button is disabled.
        if(t_new_choice == null)
        {
            m_last_selected = null;
            UiHelpers.SetButtonInteractable(m_play_button, false);
            UiHelpers.SetButtonInteractable(m_save_wav_button, false);
            UiHelpers.SetButtonInteractable(m_save_mp4_button, false);
            UiHelpers.SetButtonInteractable(m_delete_button, false);
        }
        else
        {
            HandleButtonPress(t_new_choice.gameObject);
        }
    }

    /// <summary>
    /// Public hook for closing the panel; stops playback so it does not continue after the panel
    /// closes.
    /// </summary>
    public void Close()
    {
        StopIfPlaying();
    }

    /// <summary>
    /// Unity calls this on focus changes. When the app regains focus while a save dialog is still
    /// pending, the dialog is raised again.
    /// </summary>
    private void OnApplicationFocus(bool has_focus)
    {
        if(has_focus)
        {
            if(m_file_dialog_op != null)
            {
                m_file_dialog_op.BringToFront();
            }
        }
    }
}
