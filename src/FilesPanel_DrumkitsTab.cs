/*
 * Lists the drumkit files reported by Elronia2 as buttons, dims preset kits and keeps one item
 * selected. PopulateListbox rebuilds the list and selects the first item. HandleButtonPress moves
 * the highlight and enables Delete only for non-preset kits, finding each kit by its label plus
 * ".a2k". Delete removes the selected kit unless it is the kit in use, then selects a neighbour.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class FilesPanel_DrumkitsTab : MonoBehaviour
{
	public ScrollRect m_scroll_rect;
	public GameObject m_prefab;
	public Button     m_delete_button;

	/// <summary>
	/// White at 10% alpha; used for preset labels and to restore them when their highlight is
	/// cleared.
	/// </summary>
	public static readonly Color PRESET_COLOR = new Color(1.0f, 1.0f, 1.0f, 0.1f);

	private GameObject m_last_selected;


	private void Start()
	{
		PopulateListbox();
	}


	private void PopulateListbox()
	{
		foreach (Transform t in m_scroll_rect.content.transform) {
			// Destroy is deferred to the end of the frame, so the item is deactivated now to hide
			// it at once.
			t.gameObject.SetActive(false);
			Destroy(t.gameObject);
		}
		// The old items are inactive now, so the selection (one of them) is dropped.
		m_last_selected = null;

		GameObject first = null;
		List<Elronia2.DrumkitInfo> drumkit_infos = Elronia2.GetInstance().GetDrumkitInfos();
		foreach (Elronia2.DrumkitInfo dk in drumkit_infos) {
			string file_name = dk.name;
			// Drops the four-character extension, e.g. "Rock.a2k" becomes "Rock";
			// HandleButtonPress relies on adding ".a2k" back.
			string name_without_ext = file_name.Substring(0, file_name.Length - 4);

			GameObject button = Instantiate(m_prefab);
			button.transform.SetParent(m_scroll_rect.content.transform, false);
			TMP_Text[] texts = button.GetComponentsInChildren<TMP_Text>();
			texts[0].text = name_without_ext;
			// The prefab's first text holds the name and the second the size; a negative size
			// shows "TBD".
			texts[1].text = dk.file_size < 0L ? "TBD" : UiHelpers.GetHumanReadableFileSize(dk.file_size);

			if (dk.is_preset)
				texts[0].color = PRESET_COLOR;
			
			button.GetComponent<Button>().onClick.AddListener(() => {
				HandleButtonPress(button);
			});

			if (first == null)
				first = button;
		}

		// Enabled when kits exist; selecting the first item below then sets it again from that
		// kit's preset flag.
		UiHelpers.SetButtonInteractable(m_delete_button, drumkit_infos.Count > 0);

		if (first != null) {
			HandleButtonPress(first);
			RectTransform rect_transform = first.GetComponent<RectTransform>();
			m_scroll_rect.GetComponent<CenterOnItem>().CenterVertically(rect_transform);
		}
	}


	private void HandleButtonPress(GameObject go)
	{
		bool is_preset = false;
		string file_name = go.GetComponentInChildren<TMP_Text>().text + ".a2k";
		List<Elronia2.DrumkitInfo> drumkit_infos = Elronia2.GetInstance().GetDrumkitInfos();
		foreach (Elronia2.DrumkitInfo drumkit_info in drumkit_infos) {
			if (drumkit_info.name == file_name) {
				is_preset = drumkit_info.is_preset;
				break;
			}
		}
		UiHelpers.SetButtonInteractable(m_delete_button, !is_preset);

		if (m_last_selected != null) {
			bool last_is_preset = false;
			string last_file_name = m_last_selected.GetComponentInChildren<TMP_Text>().text + ".a2k";
			foreach (Elronia2.DrumkitInfo drumkit_info in drumkit_infos) {
				if (drumkit_info.name == last_file_name) {
					last_is_preset = drumkit_info.is_preset;
					break;
				}
			}

			// Unhighlighting takes a text color, so a preset label returns to its dimmed color
			// instead of white.
			UiHelpers.SetListItemButtonHighlight(m_last_selected, false, (last_is_preset ? PRESET_COLOR : Color.white));
		}

		UiHelpers.SetListItemButtonHighlight(go, true);
		m_last_selected = go;
	}


	public void Delete()
	{
		string name = m_last_selected.GetComponentInChildren<TMP_Text>().text;
		string file_name = name + ".a2k";
		// The kit in use is matched by full file name and cannot be deleted; a message popup
		// explains why.
		if (file_name == Elronia2.GetInstance().GetDrumkitName()) {
			PopupOpener opener = GetComponent<PopupOpener>();
			opener.Open().GetComponent<MessageBoxPopup>().SetText("Cannot delete a kit that is currently in use.");
			return;
		}
		Elronia2.GetInstance().DeleteDrumkit(file_name);

		List<Elronia2.DrumkitInfo> drumkit_infos = Elronia2.GetInstance().GetDrumkitInfos();
		// Also drops the entry from the list GetDrumkitInfos returned.
		for (int i = drumkit_infos.Count - 1; i >= 0; --i) {
			if (drumkit_infos[i].name == file_name) {
				drumkit_infos.RemoveAt(i);
				break;
			}
		}

		// Successor is the previous item, or the next one if the deleted item was first; null means
		// the list is now empty.
		Transform successor = null;
		// Example: with A, B, C, deleting B selects A; deleting A selects B; deleting the only
		// item leaves successor null.
		for (int i = 0; i < m_scroll_rect.content.transform.childCount; ++i) {
			Transform child = m_scroll_rect.content.transform.GetChild(i);
			if (child.GetComponentInChildren<TMP_Text>().text == name) {
				if (successor == null && i + 1 < m_scroll_rect.content.transform.childCount)
					successor = m_scroll_rect.content.transform.GetChild(i + 1);
				child.gameObject.SetActive(false);
				Destroy(child.gameObject);
				break;
			}
			successor = child;
		}

		m_last_selected = null; // the deleted item, inactive now
		if (successor == null) {
			UiHelpers.SetButtonInteractable(m_delete_button, false);
		}
		else {
			HandleButtonPress(successor.gameObject);
		}
	}


	public void UpdateFileList()
	{
		PopulateListbox();
	}
}
