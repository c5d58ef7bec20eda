using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

public class DownloadFilePopup : MonoBehaviour
{
	public TMP_Text m_label_text;
	public Image m_bar_image;

	private string m_downloading_what;
	private UnityWebRequest m_uwr;

	public void Run(string url, string path, string what = "file", System.Action<bool> callback = null)
	{
		m_downloading_what = what;
		StartCoroutine(DownloadFile(url, path, callback));
		// Runs after the coroutine starts, since its first step sets m_uwr before yielding.
		UpdateUI(0);
	}

	private void OnDestroy()
	{
		if( m_uwr != null )
		{
			m_uwr.Dispose();
			m_uwr = null;
		}
	}

	public void Cancel()
	{
		// Only valid once Run has started the request, since m_uwr is null before that.
		m_uwr.Abort();
	}

	private System.Collections.IEnumerator DownloadFile(string url, string local_path, System.Action<bool> callback)
	{
		// 'using' messes up Dispose()
		try
		{
			m_uwr = UnityWebRequest.Get(url);
			DownloadHandlerFile uwr_dh_file = new DownloadHandlerFile(local_path);
			// An aborted download leaves no partial file behind.
			uwr_dh_file.removeFileOnAbort = true;
			m_uwr.downloadHandler = uwr_dh_file;
			m_uwr.SendWebRequest();
		}
		catch( System.Exception e )
		{
			Debug.Log(e, this);
			callback?.Invoke(false);
			GetComponent<Popup>().Close();
			yield break;
		}

		while( !m_uwr.isDone )
		{
			// Once the UWR is done, downloadedBytes becomes 0, so we need to track its progress manually.
			// There are several sane ways of doing this, none of which are available on Quest:
			// * Query the file's size as it's being downloaded
			// * downloadProgress (which only works properly if the website returns Content-Length or Content-Range...)
			// * downloadedBytes (which is 0 on Linux)

			int perc = (int)(m_uwr.downloadProgress * 100);
			UpdateUI(perc);
			yield return null;
		}

		// The callback runs before Close so it can still reach this popup.
		bool success = (m_uwr.result == UnityWebRequest.Result.Success);

		if( !success )
			Debug.Log("Download failed: " + m_uwr.result.ToString());

		callback?.Invoke(success);

		GetComponent<Popup>().Close();
	}

	private void UpdateUI(int perc)
	{
		// Before the request exists the size reads as 0 bytes.
		ulong downloaded = (m_uwr != null) ? m_uwr.downloadedBytes : 0;
		m_label_text.text = "Downloading " + m_downloading_what + " (" + UiHelpers.GetHumanReadableFileSize(downloaded) + ")... " + perc.ToString() + "%";

		m_bar_image.fillAmount = perc * 0.01f;
	}
}
