/*
 * Alternates between starting a recording, named from the A2R prefix plus a local timestamp with
 * an .a2r extension, and stopping it.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RecordButton : MonoBehaviour
{
    /// <summary>
    /// Local only and starts false on each instance.
    /// </summary>
    private bool m_recording = false;

    public void ToggleRecord()
    {
        m_recording = !m_recording;
        if (m_recording)
        {
            String filename = Elronia2.GetInstance().GetA2rPrefix() + "_" +
                DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".a2r";
            Elronia2.GetInstance().StartRecording(filename);
        }
        else
        {
            Elronia2.GetInstance().StopRecording();
        }
    }
}
