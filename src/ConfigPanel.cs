/*
 * Binds the general settings page to settings held by Elronia2. Start either locks the page to one
 * tab when the firmware is incompatible, or copies every stored value into the controls and
 * attaches text-sanitising listeners, which OnDestroy removes. The public handlers each write one
 * control's state back, and the nickname and country paths also push the player's id, nickname and
 * country to the leaderboard client.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

public class ConfigPanel : MonoBehaviour
{
	public Toggle m_lefty_toggle;
	public Toggle m_lasers_toggle;
	public Toggle m_gestures_toggle;
	public Toggle m_choking_toggle;
	public Toggle m_mp4_60fps_toggle;
	public Toggle m_mp4_mblur_toggle;
	public TMP_InputField m_a2r_prefix;
	public TMP_InputField m_nickname;
	public Button m_country_button;
	public CountryFlags m_flags;
	public Button m_pairing_button;
	public Toggle m_autoconnect_toggle;

	// Start is called before the first frame update
	void Start()
	{
		switch(Elronia2.GetInstance().GetSyncState())
		{
			// With incompatible firmware no settings are loaded and no listeners attached; tab 1
			// is selected and every other tab button is made non-interactable, so the user cannot
			// leave it.
			case Elronia2.SyncState.FIRMWARE_INCOMPATIBLE:
				TabsManager tabs_manager = GetComponent<TabsManager>();
				tabs_manager.HandleButtonPress(1);

				for( int i = 0; i < tabs_manager.m_tabs.Length; i++ )
				{
					if( i != 1 )
						UiHelpers.SetButtonInteractable(tabs_manager.m_tabs[i].button, false);
				}

				break;

			default:
				m_lefty_toggle.isOn = Elronia2.GetInstance().GetLefty();
				m_lasers_toggle.isOn = Elronia2.GetInstance().GetLasers();
				m_gestures_toggle.isOn = Elronia2.GetInstance().GetGestures();
				m_choking_toggle.isOn = Elronia2.GetInstance().GetChoking();
				m_mp4_60fps_toggle.isOn = Elronia2.GetInstance().GetMp460Fps();
				// Motion blur shows as on when more than one sample is stored (4 → on, 1 → off);
				// Mp4MblurChanged writes back 4 or 1.
				m_mp4_mblur_toggle.isOn = Elronia2.GetInstance().GetMp4MblurSamples() > 1;
				m_autoconnect_toggle.isOn = Elronia2.GetInstance().GetBluetoothAutoconnect();

				m_a2r_prefix.text = Elronia2.GetInstance().GetA2rPrefix();
				m_nickname.text = Elronia2.GetInstance().GetNickname();
				SetCountry(Elronia2.GetInstance().GetCountryCode());

				// Listeners are added only after the stored text is assigned, so loading the
				// values does not run them.
				m_a2r_prefix.onValueChanged.AddListener(A2rPrefixChanged);
				m_nickname.onValueChanged.AddListener(NicknameChanged);

				break;
		}
	}

	void OnDestroy()
	{
		m_a2r_prefix.onValueChanged.RemoveAllListeners();
		m_nickname.onValueChanged.RemoveAllListeners();
	}

	public void LeftyChanged()
	{
		Elronia2.GetInstance().SetLefty(m_lefty_toggle.isOn);
	}

	public void LasersChanged()
	{
		Elronia2.GetInstance().SetLaser(m_lasers_toggle.isOn);
	}

	public void GesturesChanged()
	{
		Elronia2.GetInstance().SetGestures(m_gestures_toggle.isOn);
	}

	public void ChokingChanged()
	{
		Elronia2.GetInstance().SetChoking(m_choking_toggle.isOn);
	}

	public void Mp460FpsChanged()
	{
		Elronia2.GetInstance().SetMp460Fps(m_mp4_60fps_toggle.isOn);
	}

	public void Mp4MblurChanged()
	{
		Elronia2.GetInstance().SetMp4MblurSamples(m_mp4_mblur_toggle.isOn ? 4 : 1);
	}

	public void AutoconnectChanged()
	{
		Elronia2.GetInstance().SetBluetoothAutoconnect(m_autoconnect_toggle.isOn);
	}

	public void A2rPrefixEdited()
	{
		Elronia2.GetInstance().SetA2rPrefix(m_a2r_prefix.text);
	}

	public void NicknameEdited()
	{
		Elronia2.GetInstance().SetNickname(m_nickname.text);
		// Must follow SetNickname, because UpdateLeaderboardPlayerInfo reads the nickname back
		// from Elronia2.
		UpdateLeaderboardPlayerInfo();
	}

	public void StopPairingPressed()
	{
		Elronia2.GetInstance().StopPairing();
	}

	public void StartPairing(TMP_Text label)
	{
		// The popup gets a MessageBoxCheckIfPaired component and its OK button becomes a stop
		// button before pairing starts.
		GameObject popup = m_pairing_button.GetComponent<PopupOpener>().Open();

		popup.AddComponent<MessageBoxCheckIfPaired>();

		MessageBoxPopup message_box = popup.GetComponent<MessageBoxPopup>();
		message_box.SetOkYesListener(StopPairingPressed);
		message_box.SetText("Pairing in progress (60s)");
		message_box.SetOkButtonText("Stop pairing");

		Elronia2.GetInstance().StartPairing();
	}

	public void SelectCountryPressed(GameObject go)
	{
		go.GetComponent<PopupOpener>().Open().GetComponent<SelectCountryPopup>().SetCallback(SetCountry);
	}

	private void A2rPrefixChanged(string text)
	{
		// SetTextWithoutNotify writes the filtered text back without firing onValueChanged, which
		// would otherwise re-enter this listener.
		m_a2r_prefix.SetTextWithoutNotify(UiHelpers.RemoveUnprintableCharacters(text));
	}

	private void NicknameChanged(string text)
	{
		m_nickname.SetTextWithoutNotify(UiHelpers.RemoveUnprintableCharacters(text));
	}

	private void SetCountry(string code)
	{
		Elronia2.GetInstance().SetCountryCode(code);
		UpdateLeaderboardPlayerInfo();

		string country_name = m_flags.GetCountryName(code);

		TMP_Text text = m_country_button.gameObject.GetComponentInChildren<TMP_Text>();
		Image image = m_country_button.transform.Find("FlagImage").GetComponent<Image>();

		// A "None" name means no country is set, so a placeholder is shown and the flag hidden;
		// otherwise the leading spaces leave room for the flag on the button.
		if( country_name == "None" )
		{
			text.text = "Select country...";
			image.enabled = false;
		}
		else
		{
			text.text = "        " + country_name;
			image.enabled = true;
			image.sprite = m_flags.GetFlag(code);
		}
	}

	private void UpdateLeaderboardPlayerInfo()
	{
		LeaderboardClient leaderboard = Elronia2.GetInstance().GetLeaderboard();
		string id = Elronia2.GetInstance().GetPlayerId();
		string nickname = Elronia2.GetInstance().GetNickname();
		string country = Elronia2.GetInstance().GetCountryCode();

		leaderboard.SetPlayerInfo(id, nickname, country);
	}
}
