/*
 * Runs the general files tab. It shows a memory usage bar split into drumkits, pieces, recordings
 * and songs, and installs .a2z archives or song audio from a typed path or URL or from a
 * multi-select file dialog. Each install opens a popup that reports into m_status_text and calls
 * InstallationComplete, which refreshes the drumkit, pieces and songs tabs and the memory bar.
 * m_num_installed chooses the mode: at -1 a single install refreshes at once, while
 * InstallMultiple sets it to a count, collects the refresh flags and refreshes once at the end.
 */
using SFB;
using System;
using System.Collections;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FilesPanel_GeneralTab : MonoBehaviour
{
	public TMP_Text m_memory_usage_title_text;
	public TMP_Text m_drum_kits_memory_text;
	public TMP_Text m_pieces_memory_text;
	public TMP_Text m_recordings_memory_text;
	public TMP_Text m_songs_memory_text;
	public TMP_Text m_available_memory_text;
	public GameObject m_drumkits_bar;
	public GameObject m_pieces_bar;
	public GameObject m_recordings_bar;
	public GameObject m_songs_bar;
	public TMP_InputField m_url;
	public Button m_install_button;
	public Button m_browse_button;
	public GameObject m_install_a2z_prefab;
	public GameObject m_install_song_prefab;
	public FilesPanel_DrumkitsTab m_drumkits_tab;
	public FilesPanel_PiecesTab m_pieces_tab;
	public FilesPanel_SongsTab m_songs_tab;
	public TMP_Text m_status_text;

	private FileDialogUtil.FileDialogOperation m_file_dialog_op;
	/// <summary>
	/// -1 marks a single install; 0 or more counts successes during InstallMultiple.
	/// </summary>
	private int m_num_installed;
	/// <summary>
	/// Set by InstallationComplete in multiple mode so the coroutine knows the current popup has
	/// finished.
	/// </summary>
	private bool m_callback_invoked;
	private bool m_update_drumkits;
	private bool m_update_pieces;
	private bool m_update_songs;


	private void Start()
	{
		m_browse_button.gameObject.SetActive(true);

		RectTransform install_transform = m_install_button.GetComponent<RectTransform>();
		// Places the install button at x 263.5 with width 100, leaving room for the browse button
		// shown above.
		install_transform.anchoredPosition = new Vector2(263.5f, install_transform.anchoredPosition.y);
		install_transform.sizeDelta = new Vector2(100.0f, install_transform.sizeDelta.y);

		m_status_text.text = "";

		m_url.onValueChanged.AddListener(UrlChanged);
	}


	private void OnDestroy()
	{
		m_url.onValueChanged.RemoveAllListeners();
	}


	private void OnEnable()
	{
		// Memory sizes are read again each time the tab is shown.
		UpdateMemoryUsage();
	}


	private void UpdateMemoryUsage()
	{
		ref readonly Elronia2.MemorySizesData ms = ref Elronia2.GetInstance().GetMemorySizes(); // get read-only struct (that's why we have the 'ref' keyword)
		long total_used      = ms.drumkits_size + ms.pieces_size + ms.recordings_size +  ms.songs_size;
		ulong total_capacity  = (ulong)(total_used + ms.free_space);
		// Example: drumkits 1 MB, pieces 2, recordings 0, songs 1 and 4 free give capacity 8 and
		// "50% used".
		int percent_used = Mathf.RoundToInt((float)(ulong)total_used / (float)total_capacity * 100.0f);
		m_memory_usage_title_text.text = "Memory Usage  (" + percent_used.ToString() + "% used)";

		float drumkits_ratio = ms.drumkits_size / (float)total_capacity;
		float pieces_ratio   = ms.pieces_size / (float)total_capacity;
		float recordings_ratio = ms.recordings_size / (float)total_capacity;
		float songs_ratio    = ms.songs_size / (float)total_capacity;

		m_drumkits_bar.GetComponent<Image>().fillAmount = drumkits_ratio;
		m_pieces_bar.GetComponent<Image>().fillAmount = pieces_ratio;
		m_recordings_bar.GetComponent<Image>().fillAmount = recordings_ratio;
		m_songs_bar.GetComponent<Image>().fillAmount = songs_ratio;

		// Each later bar starts where the earlier ones end; its offsets shift by the summed
		// widths, e.g. in a 400-wide container with drumkits at 0.125 the pieces bar starts at 50.
		float container_width = m_drumkits_bar.GetComponentInParent<RectTransform>().rect.width;
		float x_offset = container_width * drumkits_ratio;
		RectTransform rt = m_pieces_bar.GetComponent<RectTransform>();
		rt.offsetMin = new Vector2(x_offset, rt.offsetMin.y);
		rt.offsetMax = new Vector2(x_offset, rt.offsetMax.y);

		x_offset += container_width * pieces_ratio;
		rt = m_recordings_bar.GetComponent<RectTransform>();
		rt.offsetMin = new Vector2(x_offset, rt.offsetMin.y);
		rt.offsetMax = new Vector2(x_offset, rt.offsetMax.y);

		x_offset += container_width * recordings_ratio;
		rt = m_songs_bar.GetComponent<RectTransform>();
		rt.offsetMin = new Vector2(x_offset, rt.offsetMin.y);
		rt.offsetMax = new Vector2(x_offset, rt.offsetMax.y);

		m_drum_kits_memory_text.text = UiHelpers.GetHumanReadableFileSize(ms.drumkits_size);
		m_pieces_memory_text.text    = UiHelpers.GetHumanReadableFileSize(ms.pieces_size);
		m_recordings_memory_text.text    = UiHelpers.GetHumanReadableFileSize(ms.recordings_size);
		m_songs_memory_text.text     = UiHelpers.GetHumanReadableFileSize(ms.songs_size);
		m_available_memory_text.text = UiHelpers.GetHumanReadableFileSize(ms.free_space);
	}


	public void Install()
	{
		// Marks single-install mode so InstallationComplete refreshes the tabs directly.
		m_num_installed = -1;
		// Removes every double quote and the surrounding whitespace, e.g. ` "kit.a2z" ` becomes
		// kit.a2z.
		string url = m_url.text.Replace("\"", string.Empty).Trim();
		Install(url);
	}


	public void InstallFromFileDialog()
	{
		var extensions = new[] {
			new ExtensionFilter("Song Files ", "mp3", "ogg", "flac", "wav"), // keep "Files " names so file explorer sorts first
			new ExtensionFilter("A2Z Files " , "a2z"),
			new ExtensionFilter("All Files " , "*")
		};
		// Multiple selection is on; the callback clears the operation so OnApplicationFocus stops
		// raising the dialog, and an empty selection installs nothing.
		m_file_dialog_op = FileDialogUtil.OpenFileAsync("Select file(s)", "", extensions, true, (string[] paths) => {
			if (paths.Length != 0)
				StartCoroutine(InstallMultiple(paths));
			m_file_dialog_op = null;
		});
	}


	private void Install(string url)
	{
		if (string.IsNullOrEmpty(url)) {
			m_status_text.text = "Error: no URL or file path specified";
			return;
		}

		// The suffix test is case-sensitive, so a name ending in ".MP3" is rejected as
		// unsupported.
		bool is_a2z = url.EndsWith(".a2z");
		bool is_song = url.EndsWith(".wav") || url.EndsWith(".mp3") || url.EndsWith(".ogg") || url.EndsWith(".flac");
		if (!is_a2z && !is_song) {
			m_status_text.text = "Error: unsupported file type";
			return;
		}

		string file_name = Path.GetFileName(url);
		// The limit applies to the name alone, not the folder: 63 characters pass, 64 fail.
		if (file_name.Length >= 64) {
			m_status_text.text = "Error: file name must be less than 64 characters";
			return;
		}

		// One opener serves both popups; its prefab is swapped before each Open.
		PopupOpener opener = m_install_button.GetComponent<PopupOpener>();
		if (is_a2z) {
			opener.m_prefab = m_install_a2z_prefab;
			GameObject install_go = opener.Open();
			InstallA2zPopup popup = install_go.GetComponent<InstallA2zPopup>();
			popup.Run(url, m_status_text, InstallationComplete);
		}
		else
		{
			opener.m_prefab = m_install_song_prefab;
			GameObject install_go = opener.Open();
			InstallSongPopup popup = install_go.GetComponent<InstallSongPopup>();
			popup.Run(url, m_status_text, InstallationComplete);
		}
	}


	private void InstallationComplete(bool update_drumkits, bool update_pieces, bool update_songs)
	{
		// The callback can arrive after this component is destroyed; Unity's null test on this
		// then keeps it from touching the tabs.
		if (!this)
			return;

		if (m_num_installed != -1) { // installing multiple
			m_callback_invoked = true;
			// Flags are OR-ed, so one refresh at the end covers every file installed.
			m_update_drumkits |= update_drumkits;
			m_update_pieces |= update_pieces;
			m_update_songs |= update_songs;
			return;
		}

		if (update_drumkits)
			m_drumkits_tab.UpdateFileList();
		if (update_pieces)
			m_pieces_tab.UpdateFileList();
		if (update_songs)
			m_songs_tab.UpdateFileList();

		UpdateMemoryUsage();
	}


	private IEnumerator InstallMultiple(System.Collections.Generic.IEnumerable<string> paths)
	{
		m_num_installed = 0;
		m_update_drumkits = false;
		m_update_pieces = false;
		m_update_songs = false;
		foreach (string path in paths) {
			Elronia2.GetInstance().ClearTransferFileAlreadyExists();
			m_status_text.text = "";

			m_callback_invoked = false;
			Install(path);
			// Install's own errors set the status text at once; otherwise the loop waits for the
			// popup to write one, and any non-empty text ends the wait.
			yield return new WaitUntil(() => {
				return m_status_text.text != "";
			});

			// A success still waits for InstallationComplete so its flags are collected; a cancel
			// skips the remaining files; any other message moves on to the next.
			if (m_status_text.text.Contains("success", StringComparison.OrdinalIgnoreCase)) {
				yield return new WaitUntil(() => { return m_callback_invoked; });
				++m_num_installed;
			}
			else if (m_status_text.text.Contains("cancelled", StringComparison.OrdinalIgnoreCase)) {
				break;
			}
		}

		int num_paths = 0;
		// paths is walked again only to count it; e.g. 2 successes out of 3 give "Installed 2 out
		// of 3 files", while a single path keeps its own status.
		foreach (string path in paths) {
			++num_paths;
		}
		if (num_paths > 1) {
			m_status_text.text = "Installed " + m_num_installed + " out of " + num_paths + " files";
		}

		if (m_num_installed > 0) {
			// Set back to -1 first so InstallationComplete takes its refresh branch instead of
			// collecting flags; with no successes nothing is refreshed.
			m_num_installed = -1;
			InstallationComplete(m_update_drumkits, m_update_pieces, m_update_songs);
		}
	}


	private void UrlChanged(string text)
	{
		// SetTextWithoutNotify writes the cleaned text without firing onValueChanged, so
		// UrlChanged does not call itself.
		m_url.SetTextWithoutNotify(UiHelpers.RemoveUnprintableCharacters(text));
	}


	private void OnApplicationFocus(bool has_focus)
	{
		// While the file dialog is open, regaining focus brings it back in front of the app.
		if (has_focus && m_file_dialog_op != null)
			m_file_dialog_op.BringToFront();
	}
}
