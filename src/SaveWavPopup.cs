/*
 * Renders a recording to .wav on the server and copies it to a chosen local path, polling progress
 * each frame in Update. The render result is moved from the server's temp/dump.wav to the target,
 * and that server file is deleted on success or on cancel during transfer.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SaveWavPopup : MonoBehaviour
{
    public enum Stage
    {
        PENDING,
        RENDERING_WAV,
        TRANSFERRING_WAV,
        DONE
    };

    public TMP_Text m_label_text;
    public Image m_bar_image;

    private Stage m_stage = Stage.PENDING;
    private string m_wav_path;

    /// <summary>
    /// The .wav goes straight to wav_path with no local temp copy.
    /// </summary>
    public void Run(string recording_name, string wav_path)
    {
        m_wav_path = wav_path;
        Elronia2.GetInstance().SaveWav(recording_name);
        m_stage = Stage.RENDERING_WAV;
        UpdateUI("Rendering .wav file...", 0);
    }

    private void Update()
    {
        if (m_stage == Stage.RENDERING_WAV)
        {
            int perc = Elronia2.GetInstance().GetSaveWavProgress();
            UpdateUI("Rendering .wav file...", perc);

            if (perc == 100)
            {
                Elronia2.GetInstance().TransferFileFromServer("temp/dump.wav", m_wav_path);
                m_stage = Stage.TRANSFERRING_WAV;
            }
        }
        else if (m_stage == Stage.TRANSFERRING_WAV)
        {
            int perc = Elronia2.GetInstance().GetTransferFileFromServerProgress();
            UpdateUI("Transferring .wav file...", perc);

            if (perc == 100)
            {
                Elronia2.GetInstance().DeleteFile("temp/dump.wav");
                m_stage = Stage.DONE;
                GetComponent<Popup>().Close();
            }
        }
    }

    /// <summary>
    /// Stops whichever job is running, then marks DONE so Update stops polling.
    /// </summary>
    public void Cancel()
    {
        if (m_stage == Stage.RENDERING_WAV)
        {
            Elronia2.GetInstance().CancelSaveWav();
        }
        else if (m_stage == Stage.TRANSFERRING_WAV)
        {
            Elronia2.GetInstance().CancelTransferFileFromServer();
            Elronia2.GetInstance().DeleteFile("temp/dump.wav");
        }
        m_stage = Stage.DONE;
        GetComponent<Popup>().Close();
    }
    private void UpdateUI(string stage_desc, int perc)
    {
        // E.g. the transfer stage at 50 percent shows "2/2 Transferring .wav file... 50%".
        m_label_text.text = (int)m_stage + "/" + (int)Stage.TRANSFERRING_WAV + " " + stage_desc + " " + perc + "%";
        m_bar_image.fillAmount = perc * 0.01f;
    }
}
