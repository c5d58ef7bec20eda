/*
 * Builds a scrolling list of countries from CountryFlags, with a "None" row first and the rest
 * sorted by display name, and reports the chosen country code through a callback before closing.
 * The "None" row has its flag image hidden and passes an empty code.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class SelectCountryPopup : MonoBehaviour
{
    public ScrollRect m_scroll_rect;
    public GameObject m_prefab;
    public CountryFlags m_flags;

    public delegate void SelectCountryCallback(string code);
    /// <summary>
    /// May stay null; HandleButtonPress then only closes the popup.
    /// </summary>
    SelectCountryCallback m_select_country_callback;

    public void SetCallback(SelectCountryCallback callback)
    {
        m_select_country_callback = callback;
    }

    private void Start()
    {
        // Add none option
        {
            GameObject go = Instantiate(m_prefab);
            go.transform.SetParent(m_scroll_rect.content.transform, false);
            go.GetComponentInChildren<TMP_Text>().text = "None";
            go.transform.Find("FlagImage").GetComponent<Image>().enabled = false;
            Button button = go.GetComponent<Button>();
            button.onClick.AddListener(() => HandleButtonPress(""));
        }

        // Add country options
        List<string> country_codes = new(m_flags.GetCountryCodes());
        // Ordinal, case-insensitive comparison of the display names, not the codes.
        country_codes.Sort((a, b) => string.Compare(
            m_flags.GetCountryName(a),
            m_flags.GetCountryName(b),
            StringComparison.OrdinalIgnoreCase));
        foreach (string code in country_codes)
        {
            GameObject go = Instantiate(m_prefab);
            go.transform.SetParent(m_scroll_rect.content.transform, false);
            go.GetComponentInChildren<TMP_Text>().text = m_flags.GetCountryName(code);
            go.transform.Find("FlagImage").GetComponent<Image>().sprite = m_flags.GetFlag(code);

            Button button = go.GetComponent<Button>();
            // The foreach variable is fresh per iteration, so each lambda keeps its own code.
            button.onClick.AddListener(() => HandleButtonPress(code));
        }
    }

    private void HandleButtonPress(string code)
    {
        if (m_select_country_callback != null)
        {
            m_select_country_callback(code);
        }
        // Closes after any choice, including "None".
        GetComponent<Popup>().Close();
    }
}
