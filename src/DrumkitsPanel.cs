/*
 * Lists drum kits from Elronia2 in a scroll view, filtered by tab, with thumbnails read from each
 * kit's A2S file, and loads the selected kit. PopulateListbox rebuilds the rows and then selects
 * and centres the loaded kit; HandleButtonPress keeps the highlighted row in m_last_selected,
 * which Load turns back into a file name. Update refreshes the background blur once a load has
 * finished.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

public class DrumkitsPanel : MonoBehaviour
{
	public ScrollRect m_scroll_rect;
	public GameObject m_prefab;
	public Button m_load_button;
	public Button[] m_tab_buttons;
	private GameObject m_last_selected;
	private bool m_loading;

	/// <summary>
	/// Static, so the chosen tab survives the panel being reopened. Tab 0 shows all kits, 1 only
	/// presets, 2 only non-presets.
	/// </summary>
	private static int m_selected_tab = 0;

	// Start is called before the first frame update
	void Start()
	{
		UpdateTabs();
		PopulateListbox();
	}

	void Update()
	{
		// Make sure all blurs are up to date after reskinning
		if( m_loading && !Elronia2.GetInstance().IsDrumkitLoading() )
		{
			GetComponentInChildren<BlurryBackground>().Refresh();
			m_loading = false;
		}
	}

	private void PopulateListbox()
	{
		for( int i = 0; i < m_scroll_rect.content.transform.childCount; i++ )
        {
			Transform child = m_scroll_rect.content.transform.GetChild(i);
			// A custom thumbnail's texture and sprite were made for this row, so they go with it.
			Sprite thumbnail = child.GetComponent<Image>().sprite;
			// Rows still using the prefab's default sprite share it, so it must not be destroyed.
			if( thumbnail != m_prefab.GetComponent<Image>().sprite )
			{
				Destroy(thumbnail.texture);
				Destroy(thumbnail);
			}
			// Destroy takes effect only at the end of the frame, so the row is deactivated first
			// to hide it at once.
			child.gameObject.SetActive(false);
			Destroy(child.gameObject);
		}
		m_last_selected = null;

		GameObject current_kit_row = null;

		foreach( Elronia2.DrumkitInfo info in Elronia2.GetInstance().GetDrumkitInfos() )
		{
			// Apply tab view rules
			if( m_selected_tab == 1 && !info.is_preset )
				continue;
			else if( m_selected_tab == 2 && info.is_preset )
				continue;

			string drumkit_file_name = info.name;
			// Drops the last four characters, e.g. "Rock.a2k" → "Rock"; HandleButtonPress and Load
			// append ".a2k" to rebuild the file name.
			string drumkit_name = drumkit_file_name.Substring(0, drumkit_file_name.Length - 4);

			GameObject go = Instantiate(m_prefab);
			go.transform.SetParent(m_scroll_rect.content.transform, false);

			TMP_Text text = go.GetComponentInChildren<TMP_Text>();
			text.text = drumkit_name;
			go.GetComponent<Button>().onClick.AddListener(() => { HandleButtonPress(go); });

			if( Elronia2.GetInstance().GetLefty() )
			{
				// Mirrors the row for left-handed mode, and the text again so it still reads the
				// right way.
				Vector3 scale = new Vector3(-1, 1, 1);
				go.GetComponent<RectTransform>().localScale = scale;
				text.GetComponent<RectTransform>().localScale = scale;
			}
			
			using( BinaryReader r = SpriteKit.OpenA2s(info.a2s_name) )
			{
				// Set sprite
				if( r != null )
				{
					byte[] headIdent = r.ReadBytes(4);
					// Header read here: the bytes "A2S0", a custom-thumbnail flag byte, two
					// skipped bytes, then an int32 length and that many bytes of image data;
					// LoadImage replaces the 2×2 placeholder size.
					if( headIdent[0] == 'A' && headIdent[1] == '2' && headIdent[2] == 'S' && headIdent[3] == '0' )
					{
						bool custom_thumbnail = ( r.ReadByte() != 0 );
						r.ReadByte();	// Double RGB
						r.ReadByte();	// double alpha

						if( custom_thumbnail )
						{
							int sprite_size = r.ReadInt32();
							byte[] sprite_data = r.ReadBytes(sprite_size);

							Texture2D texture = new Texture2D(2, 2);
							texture.LoadImage(sprite_data, true);

							go.GetComponent<Image>().sprite = Sprite.Create(texture, new Rect(0.0f, 0.0f, texture.width, texture.height), Vector2.zero);
						}
					}
				}
			}

			if( drumkit_file_name == Elronia2.GetInstance().GetDrumkitName() )
			{
				current_kit_row = go;
			}
		}

		// HandleButtonPress below sets this again and disables it, since that row is the kit
		// already loaded.
		UiHelpers.SetButtonInteractable(m_load_button, current_kit_row != null);

		if( current_kit_row != null )
		{
			HandleButtonPress(current_kit_row);
			RectTransform current_kit_rt = current_kit_row.GetComponent<RectTransform>();

			m_scroll_rect.GetComponent<CenterOnItem>().CenterVertically(current_kit_rt);
		}
	}

	private GameObject GetBorder(GameObject parent)
	{
		// Inactive children are searched too, because unselected rows keep their border hidden.
		// Returns null if none is named "Border".
		foreach( Transform child in parent.GetComponentsInChildren<Transform>(true) )
		{
			if( child.name == "Border" )
				return child.gameObject;
		}

		return null;
	}

	private void HandleButtonPress(GameObject go)
    {
		if( m_last_selected != null )
		{
			m_last_selected.GetComponentInChildren<TMP_Text>().color = Color.white;
			GetBorder(m_last_selected).SetActive(false);
		}

		go.GetComponentInChildren<TMP_Text>().color = new Color(0, 150/255.0f, 1);
		GetBorder(go).SetActive(true);

		m_last_selected = go;

		string file_name = go.GetComponentInChildren<TMP_Text>().text + ".a2k";
		UiHelpers.SetButtonInteractable( m_load_button, file_name != Elronia2.GetInstance().GetDrumkitName() );
	}

	private void UpdateTabs()
	{
		for( int i = 0; i < m_tab_buttons.Length; i++ )
		{
			bool sel = m_selected_tab == i;
			m_tab_buttons[i].GetComponent<Image>().color = new Color( 1, 1, 1, ((sel) ? 102 : 15) / 255.0f );
		}
	}

	public void ChangeTab( int idx )
	{
		if( idx != m_selected_tab )
		{
			m_selected_tab = idx;
			UpdateTabs();
			PopulateListbox();
		}
	}

	public void Load()
	{
		// Requires a row to have been selected.
		string file_name = m_last_selected.GetComponentInChildren<TMP_Text>().text + ".a2k";
		Elronia2.GetInstance().LoadDrumkit(file_name);
		m_loading = true;
	}
}
