/*
 * Edits one drum piece of the kit being edited. It lists the a2p sound files that suit the piece
 * and applies the chosen sound, volume, pan and time scale straight to the kit through Elronia2 as
 * the user changes them. Initialize must run first: it records the piece's original data, the save
 * button's visibility and the kit name label. Every later change marks the kit unsaved by showing
 * that button and relabeling the name. CancelPressed uses the saved values to push back only what
 * differs, restores both UI elements and closes the popup. A negative id or a KICK name selects
 * the foot settings instead of the hand settings.
 */
using SFB;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class EditPiecePopup : MonoBehaviour
{
	public ScrollRect    m_scroll_rect;
	public GameObject    m_prefab;
	public Slider        m_volume_slider;
	public Slider        m_pan_slider;
	public Slider        m_time_scale_slider;
	public TMP_Text      m_volume_text;
	public TMP_Text      m_pan_text;
	public TMP_Text      m_time_scale_text;

	/// <summary>
	/// Always non-negative; the sign of the id passed to Initialize is folded into m_is_foot.
	/// </summary>
	private int        m_id;
	private bool       m_is_foot;
	/// <summary>
	/// Snapshot taken in Initialize; CancelPressed compares against it and HandleButtonPress never
	/// changes it.
	/// </summary>
	private Elronia2.PieceData  m_orig_pd;
	private GameObject m_save_button_bg;
	private bool       m_was_save_button_bg_active;
	private TMP_Text   m_drumkit_name_text;
	private string     m_orig_drumkit_name_text;
	/// <summary>
	/// Button currently highlighted; null until a listed sound matches the original or one is
	/// pressed.
	/// </summary>
	private GameObject m_last_selected;

	enum PieceCategory
	{
		FOOT,
		HAND_AND_FOOT,
		HAND,
		SNARE,
		CROSS_STICK,
		TOM,
		COWBELL,
		OTHER
	}


	public void Initialize(string piece_name, int id, GameObject save_button_bg, TMP_Text drumkit_name_text)
	{
		// Example: id -3 edits piece 3 with its foot settings; id 3 uses foot settings only when
		// the name starts with KICK.
		m_id                        = Mathf.Abs(id);
		m_is_foot                   = id < 0 || piece_name.StartsWith("KICK");
		m_orig_pd                   = Elronia2.GetInstance().GetPieceData(m_id);
		m_save_button_bg            = save_button_bg;
		m_was_save_button_bg_active = m_save_button_bg.activeSelf;
		m_drumkit_name_text         = drumkit_name_text;
		m_orig_drumkit_name_text    = m_drumkit_name_text.text;

		PieceCategory category;
		// Order matters: CUSTOM_HAND_AND_FOOT must be tested before CUSTOM_HAND, which is its
		// prefix, and all CUSTOM_ names before the TOM test, since Contains("TOM") also matches
		// inside "CUSTOM".
		if (piece_name.StartsWith("KICK") || piece_name.StartsWith("CUSTOM_FOOT"))
			category = PieceCategory.FOOT;
		else if (piece_name.StartsWith("HIHATS") || piece_name.StartsWith("CUSTOM_HAND_AND_FOOT"))
			category = PieceCategory.HAND_AND_FOOT;
		else if (piece_name.StartsWith("CUSTOM_HAND"))
			category = PieceCategory.HAND;
		else if (piece_name.StartsWith("SNARE"))
			category = PieceCategory.SNARE;
		else if (piece_name.StartsWith("CROSS"))
			category = PieceCategory.CROSS_STICK;
		else if (piece_name.Contains("TOM"))
			category = PieceCategory.TOM;
		else if (piece_name.StartsWith("COWBELL"))
			category = PieceCategory.COWBELL;
		else
			category = PieceCategory.OTHER;

		GameObject selected = null;
		var piece_infos = Elronia2.GetInstance().GetPieceInfos();
		foreach (Elronia2.PieceInfo pi in piece_infos) {
			if (IncludeA2p(category, pi.name)) {
				GameObject button = Instantiate(m_prefab);
				button.transform.SetParent(m_scroll_rect.content.transform, false);
				// The label drops ".a2p" but the object name keeps the full file name, which
				// HandleButtonPress sends to the kit and which is compared with the original a2p
				// name below.
				button.GetComponentInChildren<TMP_Text>().text = pi.name.Replace(".a2p", "");
				button.name                                    = pi.name;
				// button is declared inside the loop, so each lambda captures its own button.
				button.GetComponent<Button>().onClick.AddListener(() => { HandleButtonPress(button); });
				if (button.name == m_orig_pd.a2p_name)
					selected = button;
			}
		}

		if (selected != null) {
			UiHelpers.SetListItemButtonHighlight(selected, true);
			RectTransform rect_transform = selected.GetComponent<RectTransform>();
			m_scroll_rect.GetComponent<CenterOnItem>().CenterVertically(rect_transform);
			m_last_selected = selected;
		}

		// Volume is stored as a fraction and shown as a whole percent, e.g. 0.8 becomes 80; pan
		// and time scale go to the sliders unchanged.
		m_volume_slider.value    = Mathf.RoundToInt((m_is_foot ? m_orig_pd.foot_volume    : m_orig_pd.hand_volume   ) * 100);
		m_pan_slider.value       =                  m_is_foot  ? m_orig_pd.foot_pan       : m_orig_pd.hand_pan      ;
		m_time_scale_slider.value =                 m_is_foot  ? m_orig_pd.foot_time_scale: m_orig_pd.hand_time_scale;
		SetVolumeText();
		SetPanText();
		SetTimeScaleText();
	}


	private bool IncludeA2p(PieceCategory category, string a2p_name)
	{
		// Matching is on the lowercased file name, which may include a folder, e.g. "Unruly/K20
		// ..." becomes "unruly/k20 ..." and counts as a foot sound.
		string a2p_lower = a2p_name.ToLower();
		switch (category) {
			case PieceCategory.FOOT:
				return a2p_lower.Contains("kick") || a2p_lower.Contains("kd") || a2p_lower.Contains("unruly/k20"); // unruly foots doesn't have a 'kick' or 'kd' in the name but is a foot pedal sounds
			case PieceCategory.HAND_AND_FOOT:
				return a2p_lower.Contains("hihat") || a2p_lower.Contains("hh") || a2p_lower.Contains("unruly/h14"); // unruly hats doesn't have a 'hh' or 'hihat' in the hats sounds
			case PieceCategory.HAND:
				// HAND accepts anything that is neither a foot nor a hi-hat sound.
				return !IncludeA2p(PieceCategory.FOOT, a2p_lower) && !IncludeA2p(PieceCategory.HAND_AND_FOOT, a2p_lower);
			case PieceCategory.SNARE:
				// && binds tighter than ||, so the "snare rc" exclusion applies only to plain
				// snare names and the crossstick/tom exclusions only to unruly/s names.
				return a2p_lower.Contains("snare") && !a2p_lower.Contains("snare rc") ||
				       a2p_lower.Contains("naked/snr") || a2p_lower.Contains("ndk/sn") ||
				       a2p_lower.Contains("unruly/s") && !a2p_lower.Contains("crossstick") && !a2p_lower.Contains("tom") ||
				       a2p_lower.Contains("mitch/popcorn 12x7") || a2p_lower.Contains("mitch/silent pad");
			case PieceCategory.CROSS_STICK:
				return a2p_lower.Contains("crossstick") || a2p_lower.Contains("xtk") || a2p_lower.Contains("naked/side") || a2p_lower.Contains("mitch/fab oyster snare rc") || a2p_lower.Contains("mitch/popcorn rim click");
			case PieceCategory.TOM:
				return a2p_lower.Contains("tom") || a2p_lower.Contains("ndk/tm") || a2p_lower.Contains("mitch/fab oyster 16 ft");
			case PieceCategory.COWBELL:
				return a2p_lower.Contains("cowbell") || a2p_lower.Contains("unruly/wb");
			case PieceCategory.OTHER:
				// OTHER is the remainder: sounds that fit none of the specific categories.
				return !IncludeA2p(PieceCategory.FOOT, a2p_lower) && !IncludeA2p(PieceCategory.HAND_AND_FOOT, a2p_lower) && !IncludeA2p(PieceCategory.SNARE, a2p_lower) && !IncludeA2p(PieceCategory.CROSS_STICK, a2p_lower) && !IncludeA2p(PieceCategory.TOM, a2p_lower) && !IncludeA2p(PieceCategory.COWBELL, a2p_lower);
			default:
				return false;
		}
	}


	private void HandleButtonPress(GameObject go)
	{
		// Re-pressing the highlighted sound does nothing, so it neither re-sends the sound nor
		// marks the kit unsaved.
		if (go == m_last_selected)
			return;

		Elronia2.GetInstance().EditKit_SetA2p(m_id, go.name);

		m_save_button_bg.SetActive(true);
		m_drumkit_name_text.text = "<unsaved>";

		if (m_last_selected != null)
			UiHelpers.SetListItemButtonHighlight(m_last_selected, false);
		UiHelpers.SetListItemButtonHighlight(go, true);
		m_last_selected = go;
	}


	public void SetVolumeText()
	{
		// The slider holds whole percents, e.g. 80 shows as "80%".
		m_volume_text.text = m_volume_slider.value + "%";
	}


	public void SetPanText()
	{
		// At most two decimals, e.g. 0.333 shows "0.33" and 1 shows "1".
		m_pan_text.text = m_pan_slider.value.ToString("0.##");
	}


	public void SetTimeScaleText()
	{
		m_time_scale_text.text = m_time_scale_slider.value.ToString("0.##") + "x";
	}


	/// <summary>
	/// Converts the percent slider back to a fraction, e.g. 80 becomes 0.8, for the foot or hand
	/// volume chosen in Initialize.
	/// </summary>
	public void SetVolume()
	{
		if (m_is_foot)
			Elronia2.GetInstance().EditKit_SetFootVolume(m_id, m_volume_slider.value * 0.01f);
		else
			Elronia2.GetInstance().EditKit_SetHandVolume(m_id, m_volume_slider.value * 0.01f);

		m_save_button_bg.SetActive(true);
		m_drumkit_name_text.text = "<unsaved>";
	}


	public void SetPan()
	{
		if (m_is_foot)
			Elronia2.GetInstance().EditKit_SetFootPan(m_id, m_pan_slider.value);
		else
			Elronia2.GetInstance().EditKit_SetHandPan(m_id, m_pan_slider.value);

		m_save_button_bg.SetActive(true);
		m_drumkit_name_text.text = "<unsaved>";
	}


	public void SetTimeScale()
	{
		if (m_is_foot)
			Elronia2.GetInstance().EditKit_SetFootTimeScale(m_id, m_time_scale_slider.value);
		else
			Elronia2.GetInstance().EditKit_SetHandTimeScale(m_id, m_time_scale_slider.value);

		m_save_button_bg.SetActive(true);
		m_drumkit_name_text.text = "<unsaved>";
	}


	public void CancelPressed()
	{
		// The kit's sound is reset only if a different one was picked; m_last_selected is null
		// when no listed button was ever highlighted.
		if (m_last_selected != null && m_last_selected.name != m_orig_pd.a2p_name)
			Elronia2.GetInstance().EditKit_SetA2p(m_id, m_orig_pd.a2p_name);

		float volume   = m_volume_slider.value * 0.01f;
		float pan      = m_pan_slider.value;
		float timeScale = m_time_scale_slider.value;
		if (m_is_foot) {
			// Volume went through a whole-percent round trip, so it is compared within a small
			// tolerance rather than exactly.
			if (Mathf.Abs(volume - m_orig_pd.foot_volume) > 0.0001f)
				Elronia2.GetInstance().EditKit_SetFootVolume(m_id, m_orig_pd.foot_volume);
			if (pan != m_orig_pd.foot_pan)
				Elronia2.GetInstance().EditKit_SetFootPan(m_id, m_orig_pd.foot_pan);
			if (timeScale != m_orig_pd.foot_time_scale)
				Elronia2.GetInstance().EditKit_SetFootTimeScale(m_id, m_orig_pd.foot_time_scale);
		}
		else {
			if (Mathf.Abs(volume - m_orig_pd.hand_volume) > 0.0001f)
				Elronia2.GetInstance().EditKit_SetHandVolume(m_id, m_orig_pd.hand_volume);
			if (pan != m_orig_pd.hand_pan)
				Elronia2.GetInstance().EditKit_SetHandPan(m_id, m_orig_pd.hand_pan);
			if (timeScale != m_orig_pd.hand_time_scale)
				Elronia2.GetInstance().EditKit_SetHandTimeScale(m_id, m_orig_pd.hand_time_scale);
		}

		// Puts back the save button state and kit name seen at Initialize, so a cancelled edit
		// leaves no unsaved mark unless one was already there.
		m_save_button_bg.SetActive(m_was_save_button_bg_active);
		m_drumkit_name_text.text = m_orig_drumkit_name_text;

		GetComponent<Popup>().Close();
	}
}
