/*
 * Fills a scrolling list with one button per piece from Elronia2's piece infos. Each row shows the
 * name without its four-character extension and a human-readable size, and presets are drawn in
 * PRESET_COLOR. Clicking a row highlights it, remembers it in m_last_selected, and enables delete
 * only for non-preset pieces. Delete sends a DeletePiece request with the flag false, and the
 * answer comes back to DeletePieceResult. A refusal opens a yes/no popup through the PopupOpener,
 * and confirming repeats the request with the flag true; on success the info entry and the row are
 * removed and a neighbouring row is selected.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// this is on the same behavior & game object as PopupOpener

public class FilesPanel_PiecesTab : MonoBehaviour
{
    public ScrollRect m_scroll_rect;
    public GameObject m_prefab;
    public Button m_delete_button;

    /// <summary>
    /// The highlighted row. Delete, ConfirmDelete and DeletePieceResult read its name label to
    /// rebuild the file name, so it has to point at a live row whenever they run.
    /// </summary>
    private GameObject m_last_selected;

    private void Start()
    {
        PopulateListbox();
    }

    private void PopulateListbox()
    {
        // Destroy only takes effect at the end of the frame, so the old rows stay children while
        // this loop runs. They are hidden first so they don't show alongside the new rows.
        foreach(Transform t in m_scroll_rect.content.transform)
        {
            t.gameObject.SetActive(false);
            Destroy(t.gameObject);
        }
        m_last_selected = null; // one of the old items, inactive now
        
        GameObject first = null;
        List<Elronia2.PieceInfo> infos = Elronia2.GetInstance().GetPieceInfos();
        foreach(Elronia2.PieceInfo info in infos)
        {
            string full_name = info.name;
            // Drops the last four characters, e.g. "snare.a2p" becomes "snare"; the other methods
            // append ".a2p" again to match against PieceInfo.name.
            string name = full_name.Substring(0, full_name.Length - 4);

            GameObject go = Instantiate(m_prefab);
            go.transform.SetParent(m_scroll_rect.content.transform, false);
            // labels[0] holds the name and labels[1] the size. The methods below read the name
            // back with GetComponentInChildren, which finds this same first label.
            TMP_Text[] labels = go.GetComponentsInChildren<TMP_Text>();
            labels[0].text = name;
            labels[1].text = UiHelpers.GetHumanReadableFileSize(info.file_size);
            if(info.is_preset)
            {
                labels[0].color = FilesPanel_DrumkitsTab.PRESET_COLOR;
            }
            // The lambda captures this iteration's go, so each row passes itself to
            // HandleButtonPress.
            go.GetComponent<Button>().onClick.AddListener(delegate { HandleButtonPress(go); });

            if(first == null)
            {
                first = go;
            }
        }

        // This is the state for an empty list; when there is a first row, HandleButtonPress below
        // overrides it from that row's preset flag.
        UiHelpers.SetButtonInteractable(m_delete_button, infos.Count != 0);

        if(first != null)
        {
            // Selects the first row, then centres the scroll view on it.
            HandleButtonPress(first);

            RectTransform rt = first.GetComponent<RectTransform>();
            m_scroll_rect.GetComponent<CenterOnItem>().CenterVertically(rt);
        }
    }

    private void HandleButtonPress(GameObject go)
    {
        bool is_preset = false;
        // Looks up the preset flag by the rebuilt file name; a name with no match leaves it false,
        // so delete stays enabled.
        string full_name = go.GetComponentInChildren<TMP_Text>().text + ".a2p";
        List<Elronia2.PieceInfo> infos = Elronia2.GetInstance().GetPieceInfos();
        foreach(Elronia2.PieceInfo info in infos)
        {
            if(info.name == full_name)
            {
                is_preset = info.is_preset;
                break;
            }
        }
        
        UiHelpers.SetButtonInteractable(m_delete_button, !is_preset);

        // un-highlight the last item
        if(m_last_selected != null)
        {
            // The previous row's colour is restored from its own preset flag, so a preset goes
            // back to PRESET_COLOR rather than white when it loses the highlight.
            bool last_selected_is_preset = false;
            string last_selected_name = m_last_selected.GetComponentInChildren<TMP_Text>().text + ".a2p";
            foreach(Elronia2.PieceInfo info in infos)
            {
                if(info.name == last_selected_name)
                {
                    last_selected_is_preset = info.is_preset;
                    break;
                }
            }

            // presets are a different color
            UiHelpers.SetListItemButtonHighlight(m_last_selected, false, last_selected_is_preset ? FilesPanel_DrumkitsTab.PRESET_COLOR : Color.white);
        }

        // highlight the new one
        UiHelpers.SetListItemButtonHighlight(go, true);
        
        m_last_selected = go;
    }

    private void DeletePieceResult(bool success, int num_kits_using_piece, string kit_using_piece)
    {
        // The name comes from the row that is still selected, the same one Delete or ConfirmDelete
        // used to build the request.
        string name = m_last_selected.GetComponentInChildren<TMP_Text>().text;
        string full_name = name + ".a2p";

        if(!success)
        {
            MessageBoxPopup popup = this.GetComponent<PopupOpener>().Open().GetComponent<MessageBoxPopup>();
            popup.SetButtonConfig(MessageBoxPopup.ButtonConfig.YES_NO);
            // Yes leads to ConfirmDelete, which repeats the request with the flag true; on a
            // refusal nothing is removed here.
            popup.SetOkYesListener(ConfirmDelete);
            // Example: with num_kits_using_piece 3 and kit_using_piece "rock.a2k", the text reads:
            // This piece is used by drumkit "rock" and 2 other kit(s). Are you sure you want to
            // delete it?
            string text = "This piece is used by drumkit \"" + kit_using_piece.Substring(0, kit_using_piece.Length - 4) + "\"";
            if(num_kits_using_piece > 1)
            {
                text += " and " + (num_kits_using_piece-1).ToString() + " other kit(s)";
            }
            text += ". Are you sure you want to delete it?";
            popup.SetText(text);
            return;
        }

        // remove from piece list
        List<Elronia2.PieceInfo> infos = Elronia2.GetInstance().GetPieceInfos();
        // Searches from the end and removes only the first match it finds.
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
        // t_new_choice trails one row behind the loop, so on a match it holds the previous row;
        // only when the match is the first row does it take the next row instead. With rows A, B,
        // C: deleting A selects B, deleting B selects A, deleting C selects B, and deleting a lone
        // row leaves null.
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
        m_last_selected = null; // the deleted item, inactive now
        // No neighbour means the list is now empty, so delete is switched off. Otherwise the
        // neighbour becomes the selection and sets the button from its own preset flag.
        if(t_new_choice == null)
        {
            UiHelpers.SetButtonInteractable(m_delete_button, false);
        }
        else
        {
            HandleButtonPress(t_new_choice.gameObject);
        }
    }

    /// <summary>
    /// Runs from the popup's Yes button; it differs from Delete only in passing true.
    /// </summary>
    private void ConfirmDelete()
    {
        string full_name = m_last_selected.GetComponentInChildren<TMP_Text>().text + ".a2p";
        Elronia2.GetInstance().DeletePiece(full_name, true, DeletePieceResult);
    }

    /// <summary>
    /// Button entry point; the outcome arrives asynchronously in DeletePieceResult.
    /// </summary>
    public void Delete()
    {
        string full_name = m_last_selected.GetComponentInChildren<TMP_Text>().text + ".a2p";
        Elronia2.GetInstance().DeletePiece(full_name, false, DeletePieceResult);
    }

    /// <summary>
    /// Public hook that rebuilds every row from the current piece infos.
    /// </summary>
    public void UpdateFileList()
    {
        PopulateListbox();
    }
}
