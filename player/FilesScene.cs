// The Files panel prefab, which the main menu's Files button opens through its PopupOpener: the
// General, Drumkits, Pieces, Songs and Recordings tabs (all shown at once), their list item prefab,
// the install popups and the save WAV / MP4 popups (each with its Cancel), with the buttons wired to the public handlers.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    /// <summary>A list item: a button with the name and the size.</summary>
    static GameObject ListItem()
    {
        using (PlayerLoop.BuildingAssets())
        {
            // The item's Image and Button make it clickable; its Name and Size texts are its
            // children.
            var item = new GameObject("Item", typeof(RectTransform), typeof(Image), typeof(Button));
            Add<TextMeshProUGUI>(item, "Name");
            Add<TextMeshProUGUI>(item, "Size");
            return item;
        }
    }

    /// <summary>
    /// The button is returned so that callers can go on to add components or listeners to it.
    /// </summary>
    static Button Wired(Button button, string text, Object target, string method)
    {
        Label(button, text);
        button.onClick.AddPersistentListener(target, method);
        return button;
    }

    /// <summary>A list tab's scroll view: its content and the CenterOnItem that the tab looks up.</summary>
    static void ListView(ScrollRect scroll_rect)
    {
        // The tab's items go into a Content child created for the scroll rect, and the tab finds
        // the CenterOnItem on that same scroll rect.
        scroll_rect.content = (RectTransform)PlayerLoop.NewChild(scroll_rect.gameObject, "Content").transform;
        scroll_rect.gameObject.AddComponent<CenterOnItem>();
    }

    static GameObject FilesPanel()
    {
        using (PlayerLoop.BuildingAssets())
        {
            var panel = new GameObject("FilesPanel", typeof(RectTransform), typeof(Popup));
            var general = Add<FilesPanel_GeneralTab>(panel, "GeneralTab");
            var drumkits = Add<FilesPanel_DrumkitsTab>(panel, "DrumkitsTab");
            var pieces = Add<FilesPanel_PiecesTab>(panel, "PiecesTab");
            var songs = Add<FilesPanel_SongsTab>(panel, "SongsTab");
            var recordings = Add<FilesPanel_RecordingsTab>(panel, "RecordingsTab");
            // The General tab holds the Drumkits, Pieces and Songs tabs, but not Recordings.
            general.m_drumkits_tab = drumkits;
            general.m_pieces_tab = pieces;
            general.m_songs_tab = songs;
            general.m_install_a2z_prefab = Popup<InstallA2zPopup>();
            general.m_install_song_prefab = Popup<InstallSongPopup>();
            // One list item serves as the prefab of all four list tabs.
            drumkits.m_prefab = pieces.m_prefab = songs.m_prefab = recordings.m_prefab = ListItem();
            // Only the Drumkits and Pieces tabs get a message box opener.
            Opener<MessageBoxPopup>(drumkits.gameObject);
            Opener<MessageBoxPopup>(pieces.gameObject);
            // This runs after every tab exists and before the bars and buttons below are used.
            PlayerLoop.FillPlaceholders(panel);

            foreach (var bar in new[] { general.m_drumkits_bar, general.m_pieces_bar, general.m_recordings_bar, general.m_songs_bar })
                bar.AddComponent<Image>();
            // The Install button is also a PopupOpener; no prefab is given to it here.
            Wired(general.m_install_button, "Install", general, nameof(FilesPanel_GeneralTab.Install)).gameObject.AddComponent<PopupOpener>();
            // The Browse button is wired to the file dialog install but starts hidden.
            Wired(general.m_browse_button, "Browse", general, nameof(FilesPanel_GeneralTab.InstallFromFileDialog)).gameObject.SetActive(false);
            Wired(Add<Button>(general.m_install_a2z_prefab, "Cancel"), "Cancel", general.m_install_a2z_prefab.GetComponent<InstallA2zPopup>(), nameof(InstallA2zPopup.Cancel));
            Wired(Add<Button>(general.m_install_song_prefab, "Cancel"), "Cancel", general.m_install_song_prefab.GetComponent<InstallSongPopup>(), nameof(InstallSongPopup.Cancel));

            ListView(drumkits.m_scroll_rect);
            Wired(drumkits.m_delete_button, "Delete", drumkits, nameof(FilesPanel_DrumkitsTab.Delete));
            ListView(pieces.m_scroll_rect);
            Wired(pieces.m_delete_button, "Delete", pieces, nameof(FilesPanel_PiecesTab.Delete));
            ListView(songs.m_scroll_rect);
            Wired(songs.m_play_button, "Play", songs, nameof(FilesPanel_SongsTab.Play));
            Wired(songs.m_delete_button, "Delete", songs, nameof(FilesPanel_SongsTab.Delete));
            ListView(recordings.m_scroll_rect);
            Wired(recordings.m_play_button, "Play", recordings, nameof(FilesPanel_RecordingsTab.Play));
            // Save WAV and Save MP4 each open a popup of their own kind, built with a Cancel wired
            // to that popup's Cancel.
            Wired(recordings.m_save_wav_button, "Save WAV", recordings, nameof(FilesPanel_RecordingsTab.SaveWav)).gameObject.AddComponent<PopupOpener>().m_prefab =
                Popup<SaveWavPopup>(p => Wired(Add<Button>(p, "Cancel"), "Cancel", p.GetComponent<SaveWavPopup>(), nameof(SaveWavPopup.Cancel)));
            Wired(recordings.m_save_mp4_button, "Save MP4", recordings, nameof(FilesPanel_RecordingsTab.SaveMp4)).gameObject.AddComponent<PopupOpener>().m_prefab =
                Popup<SaveMp4Popup>(p => Wired(Add<Button>(p, "Cancel"), "Cancel", p.GetComponent<SaveMp4Popup>(), nameof(SaveMp4Popup.Cancel)));
            Wired(recordings.m_delete_button, "Delete", recordings, nameof(FilesPanel_RecordingsTab.Delete));

            // Close stops what the Songs and Recordings tabs play.
            var close = Wired(Add<Button>(panel, "Close"), "Close", panel.GetComponent<global::Popup>(), nameof(global::Popup.Close));
            // These are added after Popup.Close, so the panel closes before the tabs stop playing.
            close.onClick.AddPersistentListener(songs, nameof(FilesPanel_SongsTab.Close));
            close.onClick.AddPersistentListener(recordings, nameof(FilesPanel_RecordingsTab.Close));
            return panel;
        }
    }
}
