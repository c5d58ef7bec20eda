/*
 * Exports a recording as an MP4 by driving a five-step pipeline one stage per frame in Update.
 * Each stage polls an Elronia2 progress value and, at 100, starts the next job: fetch the .a2r
 * file from the server, load the drum kit, render a .wav on the server, fetch that .wav, then
 * render frames to the MP4 path. The screen offset and scale switch to the capture size for the
 * export and are restored on completion or cancel. Cancel stops the stage in progress and deletes
 * the temporary files that stage may have left locally or on the server.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.IO;
using System.Collections;

public class SaveMp4Popup : MonoBehaviour
{
    public enum Stage
    {
        PENDING,
        TRANSFERRING_A2R,
        LOADING_DRUMKIT,
        RENDERING_WAV,
        TRANSFERRING_WAV,
        RENDERING_FRAMES,
        DONE
    };

    public TMP_Text m_label_text;
    public Image m_bar_image;

    /// <summary>
    /// Stays PENDING until Run is called, so Update does nothing before then.
    /// </summary>
    private Stage m_stage = Stage.PENDING;
    private string m_recording_name;
    private string m_mp4_path;

    /// <summary>
    /// Starts the first transfer into a local temp.a2r; the remaining stages are chained from
    /// Update.
    /// </summary>
    public void Run(string recording_name, string mp4_path)
    {
        m_recording_name = recording_name;
        m_mp4_path = mp4_path;
        string local_a2r_path = Elronia2.GetInstance().GetPath("temp.a2r");
        Elronia2.GetInstance().TransferFileFromServer("recordings/" + m_recording_name, local_a2r_path);
        m_stage = Stage.TRANSFERRING_A2R;
        UpdateUI("Transferring .a2r file...", 0);
    }

    private void Update()
    {
        if (m_stage == Stage.TRANSFERRING_A2R)
        {
            int perc = Elronia2.GetInstance().GetTransferFileFromServerProgress();
            UpdateUI("Transferring .a2r file...", perc);

            if (perc == 100)
            {
                // Offset and scale are set to the capture size before rendering, and the
                // no-argument call restores them at the end.
                Elronia2.GetInstance().UpdateScreenOffsetAndScale(MovieRecorder.CAPTURE_WIDTH, MovieRecorder.CAPTURE_HEIGHT);
                Elronia2.GetInstance().LoadDrumkit(Elronia2.GetInstance().GetDrumkitName());
                m_stage = Stage.LOADING_DRUMKIT;
            }
        }
        else if (m_stage == Stage.LOADING_DRUMKIT)
        {
            int perc = Elronia2.GetInstance().GetVoiceLoadingProgress();
            if (Elronia2.GetInstance().IsDrumkitLoading())
            {
                // Capped at 99 while the kit still reports loading, so a full voice count cannot
                // advance the stage too early.
                perc = Mathf.Min(perc, 99);
            }
            UpdateUI("Loading drum kit...", perc);

            if (perc == 100)
            {
                Elronia2.GetInstance().SaveWav(m_recording_name);
                m_stage = Stage.RENDERING_WAV;
            }
        }
        else if (m_stage == Stage.RENDERING_WAV)
        {
            int perc = Elronia2.GetInstance().GetSaveWavProgress();
            UpdateUI("Rendering .wav file...", perc);

            if (perc == 100)
            {
                string wav_path = Elronia2.GetInstance().GetPath("temp.wav");
                Elronia2.GetInstance().TransferFileFromServer("temp/dump.wav", wav_path);
                m_stage = Stage.TRANSFERRING_WAV;
            }
        }
        else if (m_stage == Stage.TRANSFERRING_WAV)
        {
            int perc = Elronia2.GetInstance().GetTransferFileFromServerProgress();
            UpdateUI("Transferring .wav file...", perc);

            if (perc == 100)
            {
                string local_a2r_path = Elronia2.GetInstance().GetPath("temp.a2r");
                // Frames are rendered from the local .a2r copy into the requested MP4 path.
                Elronia2.GetInstance().SaveFrames(local_a2r_path, m_mp4_path);
                m_stage = Stage.RENDERING_FRAMES;
            }
        }
        else if (m_stage == Stage.RENDERING_FRAMES)
        {
            int perc = Elronia2.GetInstance().GetSaveFramesProgress();
            UpdateUI("Rendering frames...", perc);

            if (perc == 100)
            {
                // All three temp files exist by now, so all are removed.
                DeleteTempFiles(true, true, true);
                Elronia2.GetInstance().UpdateScreenOffsetAndScale();
                m_stage = Stage.DONE;
                GetComponent<Popup>().Close();
            }
            else if (!Elronia2.GetInstance().IsConnected())
            {
                Cancel();
            }
        }
    }

    /// <summary>
    /// Each branch undoes only what the current stage has started or created; afterwards the stage
    /// is DONE and the popup closes.
    /// </summary>
    public void Cancel()
    {
        // Cancel current stage
        if (m_stage == Stage.TRANSFERRING_A2R)
        {
            Elronia2.GetInstance().CancelTransferFileFromServer();
        }
        else if (m_stage == Stage.LOADING_DRUMKIT)
        {
            DeleteTempFiles(true, false, false);
        }
        else if (m_stage == Stage.RENDERING_WAV)
        {
            Elronia2.GetInstance().CancelSaveWav();
            DeleteTempFiles(true, false, false);
        }
        else if (m_stage == Stage.TRANSFERRING_WAV)
        {
            Elronia2.GetInstance().CancelTransferFileFromServer();
            DeleteTempFiles(true, false, true);
        }
        else if (m_stage == Stage.RENDERING_FRAMES)
        {
            Elronia2.GetInstance().CancelSaveFrames();
            DeleteTempFiles(true, true, true);
        }
        Elronia2.GetInstance().UpdateScreenOffsetAndScale();
        m_stage = Stage.DONE;
        GetComponent<Popup>().Close();
    }

    /// <summary>
    /// Flags pick local temp.a2r, local temp.wav (deleted later, with retries) and the server's
    /// temp/dump.wav.
    /// </summary>
    private void DeleteTempFiles(bool a2r_client, bool wav_client, bool wav_server)
    {
        if (a2r_client)
        {
            string a2r_path = Elronia2.GetInstance().GetPath("temp.a2r");
            if (File.Exists(a2r_path))
            {
                File.Delete(a2r_path);
            }
        }

        if (wav_client)
        {
            // Started through Elronia2 instead of this component, since the popup is closed in the
            // same frame.
            Elronia2.GetInstance().RunCoroutine(DeleteTempWavWithDelay());
        }
        if (wav_server)
        {
            Elronia2.GetInstance().DeleteFile("temp/dump.wav");
        }
    }

    /// <summary>
    /// Tries up to five times, one second apart, and stops after the first try that throws no
    /// IOException or UnauthorizedAccessException, e.g. while the file is still held open.
    /// </summary>
    private IEnumerator DeleteTempWavWithDelay()
    {
        string wav_path = Elronia2.GetInstance().GetPath("temp.wav");
        for (int i = 0; i < 5; ++i)
        {
            yield return new WaitForSeconds(1.0f);
            try
            {
                if (File.Exists(wav_path))
                {
                    File.Delete(wav_path);
                }
                break;
            }
            catch (IOException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
        }
    }

    private void UpdateUI(string stage_desc, int perc)
    {
        // Shows the stage number over RENDERING_FRAMES (5), e.g. stage 1 at 40 percent reads "1/5
        // Transferring .a2r file... 40%", with the bar filled to 0.4.
        m_label_text.text = (int)m_stage + "/" + (int)Stage.RENDERING_FRAMES + " " + stage_desc + " " + perc + "%";
        m_bar_image.fillAmount = perc * 0.01f;
    }
}
