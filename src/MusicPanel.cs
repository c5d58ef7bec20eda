/*
 * Shows one of several stored playlists as a scrollable list of song rows and lets the user
 * select, enable or disable and reorder songs, then start or stop playback through the Elronia2
 * singleton. Elronia2 calls back LoadPlaylist with the song list to build the rows, and
 * SavePlaylist reads names, order and toggle states straight back from those rows. Playlist 0 is a
 * preview list whose rows have no toggles and whose move buttons are hidden. The static fields
 * keep the chosen playlist, selected song name and playing flag across panel instances, so a
 * reopened panel restores them. Edits are written back only on Close, on switching playlist or
 * before playback starts.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class MusicPanel : MonoBehaviour
{
    /// <summary>
    /// Static so they outlive this component; ResetStatics clears them.
    /// </summary>
    private static int m_selected_playlist = 0;
    private static string m_selected_song_name = "";
    private static bool m_playing = false;

    public ScrollRect m_scroll_rect;
    public GameObject m_prefab;
    public Button m_move_up_button;
    public Button m_move_down_button;
    public Button m_play_button;
    public Button[] m_playlist_buttons;
    public TMP_Text m_no_songs_text;

    /// <summary>
    /// The highlighted row object, or null when nothing is selected.
    /// </summary>
    private GameObject m_selected_song = null;
    /// <summary>
    /// Set by toggling and moving rows, cleared by LoadPlaylist and SavePlaylist; SavePlaylist does
    /// nothing while it is false.
    /// </summary>
    private bool m_unsaved_changes = false;

    public static bool IsPlaying()
    {
        return m_playing;
    }

    /// <summary>
    /// If playback is running, the playing list is fetched again instead of loading the stored one;
    /// either way the rows are built later in the LoadPlaylist callback.
    /// </summary>
    private void Start()
    {
        if (m_playing)
        {
            Elronia2.GetInstance().ResendPlaylist(LoadPlaylist);
        }
        else
        {
            Elronia2.GetInstance().LoadPlaylist(m_selected_playlist, LoadPlaylist);
        }
        UpdatePlaylistTabs();
    }

    /// <summary>
    /// Rebuilds every row from infos, then selects a row and reapplies the playing state; it also
    /// serves as the callback for Elronia2 loads, so it can run after Start has returned.
    /// </summary>
    private void LoadPlaylist(List<Elronia2.SongInfo> infos)
    {
        // Remove all children of the content rect
        m_selected_song = null;
        for (int i = 0; i < m_scroll_rect.content.transform.childCount; i++)
        {
            Transform child = m_scroll_rect.content.transform.GetChild(i);
            // Destroy only takes effect at the end of the frame, so the old rows stay counted in
            // childCount until then; deactivating them lets HandleButtonPress skip them when it
            // counts active rows.
            child.gameObject.SetActive(false);
            Destroy(child.gameObject);
        }
        UiHelpers.SetButtonInteractable(m_play_button, false);
        UiHelpers.SetButtonInteractable(m_move_up_button, false);
        UiHelpers.SetButtonInteractable(m_move_down_button, false);

        // Adjust play/stop button size based on playlist
        bool preview = m_selected_playlist == 0;
        RectTransform rt = m_play_button.GetComponent<RectTransform>();
        // The preview list hides the move buttons, so the play button's right edge moves from -130
        // to -28 to fill their space.
        rt.offsetMax = new Vector2(preview ? -28 : -130, rt.offsetMax.y);
        m_move_up_button.gameObject.SetActive(!preview);
        m_move_down_button.gameObject.SetActive(!preview);
        m_no_songs_text.gameObject.SetActive(infos.Count == 0);

        GameObject song_to_highlight = null;
        foreach (Elronia2.SongInfo info in infos)
        {
            GameObject go = Instantiate(m_prefab);
            go.transform.SetParent(m_scroll_rect.content.transform, false);
            TMP_Text[] texts = go.GetComponentsInChildren<TMP_Text>();
            texts[0].text = info.name;
            // Minutes and zero-padded seconds, e.g. a duration of 125.7 gives "2:05".
            texts[1].text = string.Format("{0:0}:{1:00}", (int)(info.duration / 60), (int)(info.duration % 60));
            // The lambda captures this row's go, so each button selects its own row.
            go.GetComponent<Button>().onClick.AddListener(() => HandleButtonPress(go, false));

            Toggle toggle = go.GetComponentInChildren<Toggle>();
            if (preview)
            {
                // Preview rows have no enable toggle, so the name text is pulled left to x 10 into
                // the freed space.
                Destroy(toggle.gameObject);
                texts[0].rectTransform.offsetMin = new Vector2(10, texts[0].rectTransform.offsetMin.y);
            }
            else
            {
                toggle.isOn = info.enabled;
                SetSongButtonInteractable(toggle.transform.parent.gameObject, info.enabled);
                toggle.onValueChanged.AddListener((bool a) => HandleToggle(toggle));
                // Toggles are locked while a playlist plays, matching StartPlaylist.
                toggle.interactable = !m_playing;
            }

            // Picks the first enabled song, replaced by a later enabled one whose name matches the
            // last selection; e.g. with A enabled, B disabled and saved, C enabled, A is chosen.
            if (info.enabled && (song_to_highlight == null || info.name == m_selected_song_name))
            {
                song_to_highlight = go;
            }
        }

        if (song_to_highlight != null)
        {
            // prevent_restart is true so rebuilding the list never skips the running playback to
            // another song.
            HandleButtonPress(song_to_highlight, true);
            RectTransform rect = song_to_highlight.GetComponent<RectTransform>();
            m_scroll_rect.GetComponent<CenterOnItem>().CenterVertically(rect);
        }

        if (m_playing)
        {
            m_play_button.GetComponentInChildren<TMP_Text>().text = "Stop";
            m_move_up_button.interactable = false;
            m_move_down_button.interactable = false;
        }
        // The rows now match what was loaded, so nothing needs saving.
        m_unsaved_changes = false;
    }

    /// <summary>
    /// Rebuilds a SongInfo list from the rows in their current sibling order and stores it under
    /// the current playlist index.
    /// </summary>
    private void SavePlaylist()
    {
        if (!m_unsaved_changes) return;

        List<Elronia2.SongInfo> songs = new();
        for (int i = 0; i < m_scroll_rect.content.transform.childCount; i++)
        {
            Transform child = m_scroll_rect.content.transform.GetChild(i);
            Elronia2.SongInfo info;
            // The first TMP_Text under a row is its name text, as set in LoadPlaylist.
            info.name = child.GetComponentInChildren<TMP_Text>().text;
            info.enabled = child.GetComponentInChildren<Toggle>().isOn;
            // The rows hold no duration or file size, so those fields are filled with -1.
            info.duration = -1.0f;
            info.file_size = -1;
            songs.Add(info);
        }
        Elronia2.GetInstance().SavePlaylist(m_selected_playlist, songs);
        m_unsaved_changes = false;
    }

    /// <summary>
    /// Moves the highlight to go, enables the play and move buttons as fits, remembers the song
    /// name and, while playing, jumps playback to it unless prevent_restart is set.
    /// </summary>
    private void HandleButtonPress(GameObject go, bool prevent_restart)
    {
        // Reselecting the same row does nothing, so it neither restarts playback nor changes
        // buttons.
        if (m_selected_song == go)
        {
            return;
        }

        if (m_selected_song != null)
        {
            UiHelpers.SetListItemButtonHighlight(m_selected_song, false);
            // A disabled row keeps its dimmed look after losing the highlight.
            if (!m_selected_song.GetComponent<Button>().interactable)
            {
                SetSongButtonInteractable(m_selected_song, false);
            }
        }
        UiHelpers.SetListItemButtonHighlight(go, true);
        m_selected_song = go;
        UiHelpers.SetButtonInteractable(m_play_button, true);

        // Only active rows count, so rows still waiting for Destroy after a reload are ignored;
        // moving needs at least two rows.
        int active_row_count = 0;
        for (int i = 0; i < m_scroll_rect.content.transform.childCount; i++)
        {
            if (m_scroll_rect.content.transform.GetChild(i).gameObject.activeSelf)
            {
                active_row_count++;
            }
        }
        bool move_buttons_interactable = m_selected_playlist != 0 && active_row_count > 1;
        m_move_up_button.interactable = move_buttons_interactable;
        m_move_down_button.interactable = move_buttons_interactable;

        // Start playling the selected song if a playlist is playing
        string name = m_selected_song.GetComponentInChildren<TMP_Text>().text;
        // Stored statically so the same song is highlighted again after the list is rebuilt.
        m_selected_song_name = name;
        if (m_playing && !prevent_restart)
        {
            Elronia2.GetInstance().SkipToSong(name);
        }
    }

    /// <summary>
    /// Applies an enable or disable to a row; disabling the selected row moves the selection to the
    /// next enabled row and stops playback.
    /// </summary>
    private void HandleToggle(Toggle toggle)
    {
        // If the currently selected song is being disabled, it should be deselected
        if (m_selected_song == toggle.transform.parent.gameObject)
        {
            UiHelpers.SetListItemButtonHighlight(m_selected_song, false);
        }
        // The row's button and text dimming always follow the toggle.
        SetSongButtonInteractable(toggle.transform.parent.gameObject, toggle.isOn);

        if (toggle.isOn)
        {
            // If there's no selected song, select the toggled song
            if (m_selected_song == null)
            {
                HandleButtonPress(toggle.transform.parent.gameObject, true);
            }
            UiHelpers.SetButtonInteractable(m_play_button, true);

            // We need to have two or more songs for moving to shift anything
            bool move_buttons_interactable = m_selected_playlist != 0 && m_scroll_rect.content.transform.childCount > 1;
            m_move_up_button.interactable = move_buttons_interactable;
            m_move_down_button.interactable = move_buttons_interactable;
        }
        else if (m_selected_song == toggle.transform.parent.gameObject)
        {
            // The selected song was disabled, select the next available song
            int selected_child_idx = -1;
            // Finds the selected row's index, then searches the rows after it and, failing that,
            // wraps to the rows before it.
            for (int i = 0; i < m_scroll_rect.content.transform.childCount; i++)
            {
                if (m_selected_song == m_scroll_rect.content.transform.GetChild(i).gameObject)
                {
                    selected_child_idx = i;
                    break;
                }
            }
            int next_song_idx = -1;
            for (int i = selected_child_idx + 1; i < m_scroll_rect.content.transform.childCount; i++)
            {
                Transform child = m_scroll_rect.content.transform.GetChild(i);
                if (child.GetComponentInChildren<Toggle>().isOn)
                {
                    next_song_idx = i;
                    break;
                }
            }
            // E.g. with four rows and row 2 disabled, row 3 is tried first, then rows 0 and 1.
            if (next_song_idx == -1)
            {
                for (int i = 0; i < selected_child_idx; i++)
                {
                    Transform child = m_scroll_rect.content.transform.GetChild(i);
                    if (child.GetComponentInChildren<Toggle>().isOn)
                    {
                        next_song_idx = i;
                        break;
                    }
                }
            }
            // No row is enabled, so nothing stays selected and play and move are disabled.
            if (next_song_idx == -1)
            {
                m_selected_song = null;
                UiHelpers.SetButtonInteractable(m_play_button, false);
                m_move_up_button.interactable = false;
                m_move_down_button.interactable = false;
            }
            else
            {
                Transform child = m_scroll_rect.content.transform.GetChild(next_song_idx);
                HandleButtonPress(child.gameObject, true);
            }
            StopPlaylist();
        }
        // Set even when the toggle did not change selection, since the enabled flags are saved.
        m_unsaved_changes = true;
    }

    /// <summary>
    /// Stops the metronome and resets its statics, saves pending edits so the player gets the
    /// current order, then starts at the selected song.
    /// </summary>
    private void StartPlaylist()
    {
        Elronia2.GetInstance().StopMetronome();
        MetronomePanel.ResetStatics();
        SavePlaylist();
        // Needs a selected row; m_selected_song is dereferenced without a check.
        string name = m_selected_song.GetComponentInChildren<TMP_Text>().text;
        Elronia2.GetInstance().StartPlaylist(name);
        m_play_button.GetComponentInChildren<TMP_Text>().text = "Stop";
        m_playing = true;
        // Order and enabled flags are frozen during playback; the preview list has neither
        // control.
        if (m_selected_playlist != 0)
        {
            m_move_up_button.interactable = false;
            m_move_down_button.interactable = false;
            for (int i = 0; i < m_scroll_rect.content.transform.childCount; i++)
            {
                Transform child = m_scroll_rect.content.transform.GetChild(i);
                child.GetComponentInChildren<Toggle>().interactable = false;
            }
        }
    }

    /// <summary>
    /// Only acts while playing, so calling it from ChangePlaylist or HandleToggle when stopped is
    /// harmless.
    /// </summary>
    private void StopPlaylist()
    {
        if (m_playing)
        {
            Elronia2.GetInstance().StopPlaylist();
            m_play_button.GetComponentInChildren<TMP_Text>().text = "Play";
            m_playing = false;
            if (m_selected_playlist != 0)
            {
                // Moving needs at least two rows.
                bool move_buttons_interactable = m_scroll_rect.content.transform.childCount > 1;
                m_move_up_button.interactable = move_buttons_interactable;
                m_move_down_button.interactable = move_buttons_interactable;
                for (int i = 0; i < m_scroll_rect.content.transform.childCount; i++)
                {
                    Transform child = m_scroll_rect.content.transform.GetChild(i);
                    child.GetComponentInChildren<Toggle>().interactable = true;
                }
            }
        }
    }

    private void UpdatePlaylistTabs()
    {
        // Update playlist tab transparencies
        for (int i = 0; i < m_playlist_buttons.Length; ++i)
        {
            bool active = m_selected_playlist == i;
            // The selected tab gets alpha 102/255 (about 0.4) and the others 15/255 (about 0.06).
            m_playlist_buttons[i].GetComponent<Image>().color = new Color(1.0f, 1.0f, 1.0f, (active ? 102.0f : 15.0f) / 255.0f);
        }
    }

    private void SetSongButtonInteractable(GameObject go, bool interactable)
    {
        // Name text alpha is 255 or 5 and duration text alpha 60 or 5 out of 255.
        go.GetComponent<Button>().interactable = interactable;
        TMP_Text[] texts = go.GetComponentsInChildren<TMP_Text>();
        texts[0].color = new Color(1.0f, 1.0f, 1.0f, (interactable ? 255.0f : 5.0f) / 255.0f);
        texts[1].color = new Color(1.0f, 1.0f, 1.0f, (interactable ? 60.0f : 5.0f) / 255.0f);
    }

    public void MoveUp()
    {
        // Sibling order is the playlist order SavePlaylist reads; at the top row idx is -1 and
        // nothing moves.
        int idx = m_selected_song.transform.GetSiblingIndex() - 1;
        if (idx >= 0)
        {
            m_selected_song.transform.SetSiblingIndex(idx);
            m_scroll_rect.GetComponent<CenterOnItem>().CenterVertically(m_selected_song.GetComponent<RectTransform>());
            m_unsaved_changes = true;
        }
    }

    public void MoveDown()
    {
        int idx = m_selected_song.transform.GetSiblingIndex() + 1;
        // At the last row idx equals childCount and nothing moves.
        if (idx < m_scroll_rect.content.transform.childCount)
        {
            m_selected_song.transform.SetSiblingIndex(idx);
            m_scroll_rect.GetComponent<CenterOnItem>().CenterVertically(m_selected_song.GetComponent<RectTransform>());
            m_unsaved_changes = true;
        }
    }

    public void ChangePlaylist(int idx)
    {
        // Save the current playlist before switching
        if (idx == m_selected_playlist) return;
        // Saving must happen before m_selected_playlist changes, since SavePlaylist writes under
        // that index.
        SavePlaylist();
        StopPlaylist();
        // Cleared so the new list highlights its first enabled song.
        m_selected_song_name = "";

        m_selected_playlist = idx;
        UpdatePlaylistTabs();
        Elronia2.GetInstance().LoadPlaylist(idx, LoadPlaylist);
    }

    /// <summary>
    /// The button label decides the action, so it must read exactly "Play" for playback to start.
    /// </summary>
    public void Play(TMP_Text label)
    {
        if (label.text == "Play")
        {
            StartPlaylist();
        }
        else
        {
            StopPlaylist();
        }
    }

    public void Close()
    {
        SavePlaylist();
    }

    /// <summary>
    /// With playing_only true, only the playing flag is cleared and the chosen playlist and song
    /// are kept.
    /// </summary>
    public static void ResetStatics(bool playing_only = false)
    {
        m_playing = false;
        if (playing_only) return;
        m_selected_playlist = 0;
        m_selected_song_name = "";
    }
}
