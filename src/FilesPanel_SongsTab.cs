/*
 * Shows playlist 0 from Elronia2 as a scroll list, rebuilding the rows each time LoadPlaylist runs
 * as the callback of Elronia2's LoadPlaylist. The row label is the song name exactly as given,
 * without stripping, and Play and Delete use it directly as a file name. The play button's label
 * tracks playback in the same way as in the recordings tab, and delete is locked while a song
 * plays. Delete removes the song and its duration file, then refreshes the playlists and reloads
 * the list.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FilesPanel_SongsTab : MonoBehaviour
{
    public ScrollRect m_scroll_rect;
    public GameObject m_prefab;
    public Button m_play_button;
    public Button m_delete_button;

    private GameObject m_last_selected;

    private void Start()
    {
        // The rows are built in the LoadPlaylist callback, not here.
        Elronia2.GetInstance().LoadPlaylist(0, LoadPlaylist);
    }

    private void OnDisable()
    {
        StopIfPlaying();
    }

    private void LoadPlaylist(List<Elronia2.SongInfo> infos)
    {
        // Old rows are hidden at once because Destroy only acts at the end of the frame.
        foreach(Transform t in m_scroll_rect.content.transform)
        {
            t.gameObject.SetActive(false);
            Destroy(t.gameObject);
        }

        GameObject first = null;
        foreach(Elronia2.SongInfo info in infos)
        {
            GameObject go = Instantiate(m_prefab);
            go.transform.SetParent(m_scroll_rect.content.transform, false);
            TMP_Text[] labels = go.GetComponentsInChildren<TMP_Text>();
            labels[0].text = info.name;
            labels[1].text = UiHelpers.GetHumanReadableFileSize(info.file_size);
            go.GetComponent<Button>().onClick.AddListener(delegate { HandleButtonPress(go); });

            if(first == null)
            {
                first = go;
            }
        }

        // These states hold only for an empty list; with rows, HandleButtonPress on the first row
        // re-enables both buttons.
        bool have_songs = infos.Count != 0;
        UiHelpers.SetButtonInteractable(m_play_button, have_songs);
        UiHelpers.SetButtonInteractable(m_delete_button, have_songs);

        if(first != null)
        {
            HandleButtonPress(first);

            RectTransform rt = first.GetComponent<RectTransform>();
            m_scroll_rect.GetComponent<CenterOnItem>().CenterVertically(rt);
        }
    }

    private void StopIfPlaying()
    {
        if(m_play_button.GetComponentInChildren<TMP_Text>().text == "Stop")
        {
            Play();
        }
    }

    private void HandleButtonPress(GameObject go)
    {
        // Switching to a different row stops playback; clicking the same row again does not.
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
        UiHelpers.SetButtonInteractable(m_delete_button, true);
    }

    public void Play()
    {
        TMP_Text text = m_play_button.GetComponentInChildren<TMP_Text>();
        if(text.text == "Play")
        {
            string name = m_last_selected.GetComponentInChildren<TMP_Text>().text;
            Elronia2.GetInstance().PlaySong(name, 1.0f);
            text.text = "Stop";
            // Delete stays off while a song plays, and stopping turns it back on.
            UiHelpers.SetButtonInteractable(m_delete_button, false);
        }
        else
        {
            Elronia2.GetInstance().StopSong();
            text.text = "Play";
            UiHelpers.SetButtonInteractable(m_delete_button, true);
        }
    }

    public void Delete()
    {
        // remove from persistent performance storage
        Elronia2.GetInstance().DeleteFile("songs/" + m_last_selected.GetComponentInChildren<TMP_Text>().text);
        // Duration entries are stored separately as "song_durations/<name>.txt" and are removed
        // along with the song.
        Elronia2.GetInstance().DeleteFile("song_durations/" + m_last_selected.GetComponentInChildren<TMP_Text>().text + ".txt");

        // update UI
        UpdateFileList();
    }

    public void Close()
    {
        StopIfPlaying();
    }

    public void UpdateFileList()
    {
        // The playlists are refreshed before reloading so that playlist 0 no longer contains the
        // deleted song.
        Elronia2.GetInstance().UpdatePlaylists();
        Elronia2.GetInstance().LoadPlaylist(0, LoadPlaylist);
    }
}
