/*
 * Installs a song from either a local file or a URL, tracking it through the Stage values (the
 * initial PENDING, then DOWNLOADING, INSTALLING and DONE) and showing progress on a label and a
 * fill bar. Run branches on the source. A path that exists on disk is checked and handed straight
 * to the server transfer. Anything else is downloaded by the DownloadFile coroutine into a path
 * from GetInstance(), checked, and then transferred. Update polls the shared transfer progress and
 * the already-exists flag each frame until the stage is DONE, and every exit path sets DONE before
 * closing the Popup. OnDestroy clears the shared flag, deletes any downloaded copy and disposes
 * the request.
 */
using System;
using System.Collections;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using static Elronia2;

/// 
///  Popup that appears when the user installs a song. Must be present on the
///  same object as a Popup component for the popup to close properly.
/// 
public class InstallSongPopup : MonoBehaviour
{
    public TMP_Text m_label_text;
    public Image m_bar_image;

    public enum Stage
    {
        PENDING,
        DOWNLOADING,
        INSTALLING,
        DONE
    }

    /// <summary>
    /// Drives both the UI text and the control flow; once it is DONE, Update does nothing and
    /// UpdateUI changes only the bar.
    /// </summary>
    private Stage m_stage;

    /// <summary>
    /// Set only by DownloadFile and disposed in OnDestroy; it stays null for local-file installs.
    /// </summary>
    private UnityWebRequest m_uwr;
    private string m_file_name;
    /// <summary>
    /// Non-empty only for downloads, so OnDestroy deletes the downloaded copy and never the user's
    /// own local file.
    /// </summary>
    private string m_download_path = string.Empty;
    private TMP_Text m_status_text;
    private InstallationCompleteCallback m_installation_complete_callback;
    /// <summary>
    /// Grows by 1.5 per second of frame time while the spinner shows; its integer part, wrapped by
    /// the array length, picks the spinner frame.
    /// </summary>
    private float m_progress_spinner_time;

    public void Run(string url, TMP_Text status_text,
        InstallationCompleteCallback callback)
    {
        m_status_text = status_text;
        m_installation_complete_callback = callback;
        m_file_name = Path.GetFileName(url);
        if (File.Exists(url))
        {
            if (!IsValidSong(url))
            {
                m_stage = Stage.DONE;
                GetComponent<Popup>().Close();
                return;
            }

            // Kept empty so the OnDestroy cleanup skips this source file.
            m_download_path = "";
            m_stage = Stage.INSTALLING;
            UpdateUI(0);
            GetInstance().TransferFileToServer(
                url, "songs/" + m_file_name, false);
        }
        else
        {
            m_download_path = GetInstance().GetPath(m_file_name);
            m_stage = Stage.DOWNLOADING;
            // StartCoroutine runs DownloadFile synchronously up to its first yield, so m_uwr
            // already exists when the next UpdateUI reads downloadedBytes.
            StartCoroutine(DownloadFile(url));
            UpdateUI(0);
        }
    }

    void Update()
    {
        if (m_stage == Stage.DONE)
            return;

        // Checked in every stage except DONE, including while downloading, so a duplicate reported
        // by the server closes the popup at any point.
        if (GetInstance().TransferFileAlreadyExists())
        {
            m_status_text.text = "Song \"" + m_file_name + "\" aleady exists";
            m_stage = Stage.DONE;
            GetComponent<Popup>().Close();
            return;
        }

        if (m_stage == Stage.INSTALLING)
        {
            // We were or are installing - check progress.
            int perc = GetInstance().GetTransferFileToServerProgress();
            UpdateUI(perc);
            // Only an exact 100 ends the install; UpdateUI already switches to the spinner text at
            // 99.
            if (perc == 100)
            {
                GetInstance().InstallationComplete(
                    m_installation_complete_callback, false, false, true, false,
                    false);
                m_status_text.text = "Successfully installed \"" + m_file_name
                    + "\"";
                m_stage = Stage.DONE;
                GetComponent<Popup>().Close();
            }
        }
    }

    void OnDestroy()
    {
        // Resets the shared flag that Update reads, so a later popup does not close at once on a
        // stale value.
        GetInstance().ClearTransferFileAlreadyExists();
        if (!string.IsNullOrEmpty(m_download_path) &&
            File.Exists(m_download_path))
        {
            File.Delete(m_download_path);
        }

        if (m_uwr != null)
        {
            m_uwr.Dispose();
            m_uwr = null;
        }
    }

    public void Cancel()
    {
        m_status_text.text = "Installation cancelled";
        // A download is not closed here: Abort makes isDone true, and DownloadFile then sees DONE
        // and closes the popup itself.
        if (m_stage == Stage.DOWNLOADING)
        {
            m_stage = Stage.DONE;
            m_uwr.Abort();
            return;
        }

        if (m_stage == Stage.INSTALLING)
        {
            // For PENDING or DONE nothing is cancelled and the popup just closes.
            GetInstance().CancelTransferFileToServer();
        }
        m_stage = Stage.DONE;
        GetComponent<Popup>().Close();
    }

    IEnumerator DownloadFile(string url)
    {
        // C# forbids yield return inside a try that has a catch, so only the request setup is
        // guarded and the polling loop comes after it.
        try
        {
            m_uwr = UnityWebRequest.Get(url);
            DownloadHandlerFile dh = new DownloadHandlerFile(m_download_path);
            // An aborted or cancelled download leaves no partial file at m_download_path.
            dh.removeFileOnAbort = true;
            m_uwr.downloadHandler = dh;
            m_uwr.SendWebRequest();
        }
        catch (Exception e)
        {
            Debug.Log(e, this);
            m_status_text.text = "Error: failed to download file";
            m_stage = Stage.DONE;
            GetComponent<Popup>().Close();
            yield break;
        }

        while (!m_uwr.isDone)
        {
            // downloadProgress runs from 0 to 1 and is truncated, e.g. 0.437 becomes 43.
            int perc = (int)(m_uwr.downloadProgress * 100);
            UpdateUI(perc);
            yield return null;
        }

        // Only Cancel sets DONE while this loop is waiting.
        if (m_stage == Stage.DONE)
        {
            // Cancel().
            GetComponent<Popup>().Close();
        }
        else if (m_uwr.result == UnityWebRequest.Result.Success)
        {
            // On failure the checker has already written the reason to the status text, and
            // OnDestroy removes the rejected download.
            if (!IsValidSong(m_download_path))
            {
                m_stage = Stage.DONE;
                GetComponent<Popup>().Close();
                yield break;
            }

            // The transfer starts before the stage changes, so the first INSTALLING poll in Update
            // already has a transfer to read.
            GetInstance().TransferFileToServer(
                m_download_path, "songs/" + m_file_name, false);
            m_stage = Stage.INSTALLING;
            UpdateUI(0);
        }
        else
        {
            // Covers connection, protocol and HTTP errors, i.e. any result other than Success.
            m_status_text.text = "Download error: " + m_uwr.error;
            m_stage = Stage.DONE;
            GetComponent<Popup>().Close();
        }
    }

    void UpdateUI(int perc)
    {
        if (m_stage == Stage.DOWNLOADING)
        {
            // Guards against a null request, giving 0 bytes.
            ulong bytes = m_uwr != null ? m_uwr.downloadedBytes : 0;
            m_label_text.text = "Downloading file (" +
                UiHelpers.GetHumanReadableFileSize(bytes)
                + ")... " + perc + "%";
        }
        else if (m_stage == Stage.INSTALLING)
        {
            // At 99% and above, a dot spinner replaces the percentage.
            if (perc >= 99)
            {
                // Seven frames with the last two identical, so the full row of dots stays for two
                // steps; after 2 s the timer is 3.0, giving index 3 and three dots.
                string[] spinner = { "     ", ".    ", "..   ", "...  ",
                    ".... ", ".....", "....." };
                m_label_text.text = "Computing song duration" +
                    spinner[(int)(m_progress_spinner_time % spinner.Length)];
                m_progress_spinner_time += 1.5f * Time.deltaTime;
            }
            else
            {
                m_label_text.text = "Installing file... " + perc + "%";
            }
        }
        // Set in every stage, e.g. 43 fills 0.43 of the bar.
        m_bar_image.fillAmount = perc * 0.01f;
    }

    /// <summary>
    /// The extension picks a single content checker and short-circuiting means only that one reads
    /// the file; the match is case-sensitive, and any other extension returns false without setting
    /// a status message.
    /// </summary>
    private bool IsValidSong(string file_name)
    {
        return ((file_name.EndsWith(".wav") && IsWav(file_name)) ||
            (file_name.EndsWith(".mp3") && IsMp3(file_name)) ||
            (file_name.EndsWith(".ogg") && IsOgg(file_name)) ||
            (file_name.EndsWith(".flac") && IsFlac(file_name)));
    }

    /// <summary>
    /// Accepts the file only if its first 12 bytes can be read and match fixed values at offsets
    /// 0-3 and 8-11; bytes 4-7 are not checked.
    /// </summary>
    private bool IsWav(string file_name)
    {
        try
        {
            using (FileStream fs = new FileStream(
                file_name, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = new byte[12];
                // A file shorter than 12 bytes falls through to the invalid message.
                if (fs.Read(buffer, 0, 12) >= 12)
                {
                    if (buffer[0] == 82 && buffer[1] == 73 &&
                        buffer[2] == 70 && buffer[3] == 70 &&
                        buffer[8] == 87 && buffer[9] == 65 &&
                        buffer[10] == 86 && buffer[11] == 69)
                        return true;
                }
                m_status_text.text = "Error: invalid song file";
                return false;
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Caught before the general handler so that a permission problem gets its own message.
            m_status_text.text = "Error: file access permission denied";
            return false;
        }
        catch (Exception e)
        {
            // The whole exception text, not just its message, goes into the status label.
            m_status_text.text = "Error: " + e;
            return false;
        }
    }

    /// <summary>
    /// Accepts either of two starts: three fixed tag bytes, or a 0xFF byte followed by a byte whose
    /// top three bits are all set (e.g. 0xFB &amp; 0xE0 == 0xE0); at least 10 bytes must be
    /// readable, although only the first three are examined.
    /// </summary>
    private bool IsMp3(string file_name)
    {
        try
        {
            using (FileStream fs = new FileStream(
                file_name, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = new byte[10];
                if (fs.Read(buffer, 0, 10) >= 10)
                {
                    // Check if the first bytes are the "ID3" sequence
                    if (buffer[0] == 73 && buffer[1] == 68 && buffer[2] == 51)
                    {
                        return true;
                    }

                    // Check for the MPEG frame header sync
                    if (buffer[0] == 0xFF && (buffer[1] & 0xE0) == 0xE0)
                    {
                        return true;
                    }
                }
                m_status_text.text = "Error: invalid song file";
                return false;
            }
        }
        catch (UnauthorizedAccessException)
        {
            m_status_text.text = "Error: file access permission denied";
            return false;
        }
        catch (Exception e)
        {
            m_status_text.text = "Error: " + e;
            return false;
        }
    }

    private bool IsOgg(string filePath)
    {
        try
        {
            using (FileStream fs = new FileStream(
                filePath, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = new byte[4];
                // The && chain compares the buffer only after all 4 bytes were read; shorter files
                // are rejected.
                if (fs.Read(buffer, 0, 4) >= 4 &&
                    buffer[0] == 79 && buffer[1] == 103 &&
                    buffer[2] == 103 && buffer[3] == 83)
                {
                    return true;
                }
                m_status_text.text = "Error: invalid song file";
                return false;
            }
        }
        catch (UnauthorizedAccessException)
        {
            m_status_text.text = "Error: file access permission denied";
            return false;
        }
        catch (Exception e)
        {
            m_status_text.text = "Error: " + e;
            return false;
        }
    }

    private bool IsFlac(string filePath)
    {
        try
        {
            using (FileStream fs = new FileStream(
                filePath, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = new byte[4];
                // Same 4-byte signature check as IsOgg, with different expected values.
                if (fs.Read(buffer, 0, 4) >= 4 &&
                    buffer[0] == 102 && buffer[1] == 76 && buffer[2] == 97 &&
                    buffer[3] == 67)
                {
                    return true;
                }
                m_status_text.text = "Error: invalid song file";
                return false;
            }
        }
        catch (UnauthorizedAccessException)
        {
            m_status_text.text = "Error: file access permission denied";
            return false;
        }
        catch (Exception e)
        {
            m_status_text.text = "Error: " + e;
            return false;
        }
    }
}
