/*
 * Manages Wi-Fi through Elronia2: shows the active connection, three saved-network slots with join
 * and forget buttons, a hotspot option and a form to add and join a network. Start fills the UI
 * and attaches sanitising listeners that OnDestroy removes. Every join path opens a button-less
 * waiting box, and forgetting refreshes the slots through a callback.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

public class ConfigPanel_WiFi : MonoBehaviour
{
	[Serializable]
	public struct Ssid
	{
		public TMP_Text ssid;
		public Button join_button;
		public Button forget_button;
	}

	public Ssid[] m_ssid = new Ssid[3];

	public TMP_Text m_active_connection;
	public Toggle m_hotspot_toggle;
	public TMP_InputField m_ssid_to_add;
	public TMP_InputField m_password;
	public Button m_join_hotspot_button;
	public Button m_add_and_join_button;

	void Start()
	{
		string active_ssid = Elronia2.GetInstance().GetActiveSsid();
		// "ap-con" is the hotspot; it is labelled "Hotspot" and the hotspot join button is
		// disabled while it is active.
		m_active_connection.text = "Active connection: " + ((active_ssid == "ap-con") ? "Hotspot" : active_ssid);

		// Set without notify so restoring the stored state does not call ToggleUseOnStartup.
		m_hotspot_toggle.SetIsOnWithoutNotify(Elronia2.GetInstance().GetForceApcon());

		m_ssid_to_add.onValueChanged.AddListener(SsidToAddChanged);
		m_password.onValueChanged.AddListener(PasswordChanged);
		m_add_and_join_button.onClick.AddListener(() => { AddAndJoin(m_ssid_to_add, m_password); });
		UiHelpers.SetButtonInteractable(m_join_hotspot_button, active_ssid != "ap-con");

		UpdateSsids();
	}

	private void OnDestroy()
	{
		m_ssid_to_add.onValueChanged.RemoveAllListeners();
		m_password.onValueChanged.RemoveAllListeners();
		m_add_and_join_button.onClick.RemoveAllListeners();
	}

	public void ToggleUseOnStartup()
	{
		Elronia2.GetInstance().SetForceApcon(m_hotspot_toggle.isOn);
	}

	public void JoinHotspot()
	{
		Elronia2.GetInstance().JoinWiFi("ap-con");
		ShowMessageBox();
	}

	public void AddAndJoin(TMP_InputField ssid, TMP_InputField password)
	{
		// An empty SSID does nothing and opens no box; the password may be empty.
		if( !String.IsNullOrEmpty(ssid.text) )
		{
			Elronia2.GetInstance().AddAndJoinWiFi(ssid.text, password.text);
			ShowMessageBox();
		}
	}

	public void Join(TMP_Text ssid)
	{
		Elronia2.GetInstance().JoinWiFi(ssid.text);
		ShowMessageBox();
	}

	public void Forget(TMP_Text ssid)
	{
		// UpdateSsids runs as the callback of ForgetWiFi; only forgetting the active network shows
		// the wait box.
		Elronia2.GetInstance().ForgetWiFi(ssid.text, UpdateSsids);

		// If this was the SSID we're connected to - but not the AP - assume we're going to get disconnected
		if( ssid.text == Elronia2.GetInstance().GetActiveSsid() )
			ShowMessageBox();
	}

	private void UpdateSsids()
	{
		string active_ssid = Elronia2.GetInstance().GetActiveSsid();

		string[] ssid = Elronia2.GetInstance().GetSsids();

		// Exactly three slots are filled, so GetSsids must return at least three entries; a null
		// or empty entry clears its label and disables both buttons, and the active network's join
		// button is disabled.
		for( int i = 0; i < 3; i++ )
		{
			bool have_ssid = !String.IsNullOrEmpty(ssid[i]);

			m_ssid[i].ssid.text = have_ssid ? ssid[i] : "";
			UiHelpers.SetButtonInteractable(m_ssid[i].join_button, have_ssid && active_ssid != ssid[i]);
			UiHelpers.SetButtonInteractable(m_ssid[i].forget_button, have_ssid);
		}
	}

	private void SsidToAddChanged(string text)
	{
		text = UiHelpers.RemoveUnprintableCharacters(text);
		m_ssid_to_add.SetTextWithoutNotify(text);

		string active_ssid = Elronia2.GetInstance().GetActiveSsid();
		// Adding is disabled when the filtered text equals the active SSID.
		UiHelpers.SetButtonInteractable(m_add_and_join_button, active_ssid != text);
	}

	private void PasswordChanged(string text)
	{
		m_password.SetTextWithoutNotify(UiHelpers.RemoveUnprintableCharacters(text));
	}

	private void ShowMessageBox()
	{
		MessageBoxPopup msg_box = GetComponent<PopupOpener>().Open().GetComponent<MessageBoxPopup>();

		msg_box.SetButtonConfig(MessageBoxPopup.ButtonConfig.NO_BUTTONS);
		msg_box.SetText("Please wait while switching connection...");
	}
}
