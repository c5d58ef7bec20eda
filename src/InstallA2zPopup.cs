/*
 * Downloads or opens a .a2z package and carries out its commands, showing progress in a popup. Run
 * decides whether the source is a local file or a URL; downloads go through the DownloadFile
 * coroutine into a path that OnDestroy deletes afterwards. StartInstallation checks the header and
 * reads the command count, then StartNextTransfer reads one command record at a time from the
 * shared BinaryReader. Each record writes a local copy, starts a server transfer, or does both.
 * Update polls Elronia2's transfer progress each frame and moves to the next record at 100%; after
 * the last one it reports which file kinds were touched through InstallationComplete and closes
 * the popup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TMPro;

public class InstallA2zPopup : MonoBehaviour
{
    public TMP_Text m_label_text;
    public Image m_bar_image;

    /// <summary>
    /// Drives Update, Cancel and UpdateUI; every exit path sets it to DONE.
    /// </summary>
    private Stage m_stage;
    private UnityWebRequest m_uwr;
    private string m_file_name;
    private string m_local_path;
    /// <summary>
    /// Set only to a downloaded file. OnDestroy deletes whatever path it holds, so a local package
    /// the user picked is left in place.
    /// </summary>
    private string m_download_path = string.Empty;
    private TMP_Text m_status_text;
    private Elronia2.InstallationCompleteCallback m_installation_complete_callback;
    /// <summary>
    /// Stays open across frames: each StartNextTransfer call continues reading where the previous
    /// record ended.
    /// </summary>
    private BinaryReader m_reader;
    private int m_num_commands;
    private int m_command_idx;
    /// <summary>
    /// True for 'c' records, which have no server transfer to wait for.
    /// </summary>
    private bool m_is_local_only_transfer;
    private bool m_drumkits_touched;
    private bool m_pieces_touched;
    private bool m_songs_touched;
    private bool m_midi_maps_touched;
    /// <summary>
    /// InstallationComplete receives true only when both update.tar and update.sig were present.
    /// </summary>
    private bool m_have_update_tar;
    private bool m_have_update_sig;
    
    public enum Stage
    {
        PENDING,
        DOWNLOADING,
        INSTALLING,
        DONE
    }
    
    public void Run(string url, TMP_Text status_text, Elronia2.InstallationCompleteCallback callback)
    {
        m_status_text = status_text;
        m_installation_complete_callback = callback;
        m_drumkits_touched = false;
        m_pieces_touched = false;
        m_songs_touched = false;
        m_midi_maps_touched = false;
        m_have_update_tar = false;
        m_have_update_sig = false;

        m_file_name = Path.GetFileName(url);

        // A path to an existing file skips the download and installs straight from it.
        if(File.Exists(url))
        {
            m_local_path = url;
            m_download_path = "";
            m_stage = Stage.INSTALLING;
            StartInstallation();
        }
        else
        {
            m_local_path = Elronia2.GetInstance().GetPath(m_file_name);
            m_download_path = m_local_path; // because otherwise, we'd gain write access to files without having been granted it by the user, which would be improper (maybe even unsafe in worst case)
            m_stage = Stage.DOWNLOADING;
            StartCoroutine(DownloadFile(url));

            UpdateUI(0);
        }
    }

    private void Update()
    {
        if(m_stage == Stage.INSTALLING)
        {
            // Once the last command has been counted there is nothing more to poll.
            if (m_command_idx == m_num_commands)
            {
                return;
            }
            // A local-only record, or a transfer the server reports as already present, counts as
            // finished immediately. A single frame advances at most one record.
            int perc = m_is_local_only_transfer || Elronia2.GetInstance().TransferFileAlreadyExists() ? 100 : Elronia2.GetInstance().GetTransferFileToServerProgress();
            UpdateUI(perc);
            if (perc == 100)
            {
                // The already-exists flag is cleared so that it does not carry over to the next
                // record.
                Elronia2.GetInstance().ClearTransferFileAlreadyExists();

                ++m_command_idx;
                if (m_command_idx == m_num_commands)
                {
                    // Example: a package holding a .a2k file plus both update files passes true
                    // for drumkits, false for pieces, songs and midi maps, and true for the update
                    // pair.
                    Elronia2.GetInstance().InstallationComplete(m_installation_complete_callback, m_drumkits_touched, m_pieces_touched, m_songs_touched, m_midi_maps_touched, m_have_update_tar && m_have_update_sig);
                    m_status_text.text = "Successfully installed \"" + m_file_name + "\"";
                    m_stage = Stage.DONE;
                    GetComponent<Popup>().Close();
                }
                else
                {
                    StartNextTransfer();
                }
            }
        }
    }

    private void OnDestroy()
    {
        // Only a downloaded package is removed here; the request and the reader are released
        // however the popup ended.
        if(!String.IsNullOrEmpty(m_download_path) && File.Exists(m_download_path))
        {
            File.Delete(m_download_path);
        }
        if(m_uwr != null)
        {
            m_uwr.Dispose();
            m_uwr = null;
        }
        if(m_reader != null)
        {
            m_reader.Close();
            m_reader = null;
        }
    }

    public void Cancel()
    {
        m_status_text.text = "Installation cancelled";
        if(m_stage == Stage.DOWNLOADING)
        {
            m_stage = Stage.DONE; // will be destroyed when coroutine resumes
            // Abort lets isDone become true. DownloadFile then finds DONE and closes the popup
            // instead of reporting a download error.
            m_uwr.Abort();
        }
        else
        {
            // Only a server transfer in progress is cancelled; 'c' records have none to cancel.
            if(m_stage == Stage.INSTALLING && !m_is_local_only_transfer)
            {
                Elronia2.GetInstance().CancelTransferFileToServer();
            }
            m_stage = Stage.DONE;
            GetComponent<Popup>().Close();
        }
    }

    IEnumerator DownloadFile(string url)
    {
        // Only the setup sits in the try, because C# does not allow yield return inside a try
        // block that has a catch clause.
        try
        {
            m_uwr = UnityWebRequest.Get(url);
        
            DownloadHandlerFile dl = new DownloadHandlerFile(m_download_path);
            dl.removeFileOnAbort = true; // note that the erase only attempts deleting the file once, so the file will remain in case of write error or unwritable folder
            m_uwr.downloadHandler = dl;
        
            m_uwr.SendWebRequest();
        }
        catch(System.Exception e)
        {
            Debug.Log(e, this);
            m_status_text.text = "Error: failed to download file";
            m_stage = Stage.DONE;
            GetComponent<Popup>().Close();
            yield break;
        }

        while(!m_uwr.isDone)
        {
            // downloadProgress runs from 0 to 1 and the cast truncates, e.g. 0.427 shows 42%.
            int perc = (int)(m_uwr.downloadProgress * 100.0f);
            UpdateUI(perc);
            yield return null;
        }

        // Checked first so that a cancelled download closes quietly instead of as an error.
        if(m_stage == Stage.DONE)
        {
            GetComponent<Popup>().Close();
        }
        else if(m_uwr.result != UnityWebRequest.Result.Success)
        {
            // can't go back on the message to the initial screen if we delete the file... so just return to the screen, for consistency
            m_status_text.text = "Download error: " + m_uwr.error;
            m_stage = Stage.DONE;
            GetComponent<Popup>().Close();
        }
        else
        {
            m_stage = Stage.INSTALLING;
            StartInstallation();
        }
    }

    private void StartInstallation()
    {
        try
        {
            // A failed open leaves m_reader null, which is reported below as bad_file.
            m_reader = new BinaryReader(File.Open(m_local_path, FileMode.Open, FileAccess.Read));
        }
        catch(System.Exception e)
        {
            Debug.Log(e, this);
        }
        bool bad_file = (m_reader == null);
        bool invalid_file = false;
        int requested_firmware_version = -1;
        int requested_app_version = -1;
        if(!bad_file)
        {
            // Header layout: four magic bytes, then the required firmware version and the required
            // app version as little-endian Int32 values; the command count follows after the
            // checks.
            byte[] magic = m_reader.ReadBytes(4);
            invalid_file = !(magic[0] == 'A' && magic[1] == '2' && magic[2] == 'Z' && magic[3] == '0');
            requested_firmware_version = m_reader.ReadInt32();
            requested_app_version = m_reader.ReadInt32();
        }
        // A version is enforced only when it lies between 0 and 9999, so the -1 default or
        // anything outside that range is ignored. Example: a required firmware of 120 while
        // GetFirmwareVersion returns 110 stops with "Error: firmware v120+ is required".
        bool need_firmware_update = (requested_firmware_version >= 0 && requested_firmware_version < 10000 && Elronia2.GetInstance().GetFirmwareVersion() < requested_firmware_version);
        bool need_global_software_update = (requested_app_version >= 0 && requested_app_version < 10000 && Elronia2.k_num_version < requested_app_version);

        if(bad_file || invalid_file || need_firmware_update || need_global_software_update)
        {
            // The messages follow a fixed priority: open failure, then bad magic, then firmware,
            // then app version.
            if(bad_file)
            {
                m_status_text.text = "Error: could not open .a2z file";
            }
            else if(invalid_file)
            {
                m_status_text.text = "Error: invalid .a2z file";
            }
            else if(need_firmware_update)
            {
                m_status_text.text = "Error: firmware v" + requested_firmware_version.ToString() + "+ is required";
            }
            else
            {
                m_status_text.text = "Error: app v" + requested_app_version.ToString() + "+ is required";
            }
            m_stage = Stage.DONE;
            if(m_reader != null) m_reader.Close();
            m_reader = null;
            GetComponent<Popup>().Close();
            return;
        }
        m_num_commands = m_reader.ReadInt32();

        m_command_idx = 0;
        m_is_local_only_transfer = false;

        // The first record starts here; Update starts each one after it.
        StartNextTransfer();
    }

    private void StartNextTransfer()
    {
        // Record layout: type byte, read-only byte, an Int32 length plus the ASCII remote path,
        // for 'b' a second Int32 length plus an ASCII path, then an Int32 length plus the content
        // bytes.
        byte cmd_type = m_reader.ReadByte();
        m_is_local_only_transfer = false;
        bool read_only = (m_reader.ReadByte() != 0);

        int remote_len = m_reader.ReadInt32();
        byte[] remote_path = m_reader.ReadBytes(remote_len);
        string remote_path_str = Encoding.ASCII.GetString(remote_path);

        string remote_dir = null;
        if(cmd_type == (byte)'b')
        {
            int remote_dir_len = m_reader.ReadInt32();
            byte[] remote_dir_bytes = m_reader.ReadBytes(remote_dir_len);
            remote_dir = Encoding.ASCII.GetString(remote_dir_bytes);
        }

        int content_len = m_reader.ReadInt32();
        byte[] content = m_reader.ReadBytes(content_len);

        // The suffix decides which category InstallationComplete is told has changed; only the
        // first matching group is flagged.
        if(remote_path_str.EndsWith(".a2k") || remote_path_str.EndsWith(".a2s"))
        {
            m_drumkits_touched = true;
        }
        else if(remote_path_str.EndsWith(".a2p") || remote_path_str.EndsWith(".a2v"))
        {
            m_pieces_touched = true;
        }
        else if(remote_path_str.EndsWith(".wav") || remote_path_str.EndsWith(".mp3") || remote_path_str.EndsWith(".ogg") || remote_path_str.EndsWith(".flac"))
        {
            m_songs_touched = true;
        }
        else if(remote_path_str.EndsWith(".a2m"))
        {
            m_midi_maps_touched = true;
        }
        else if(remote_path_str.EndsWith("update.tar"))
        {
            m_have_update_tar = true;
        }
        else if(remote_path_str.EndsWith("update.sig"))
        {
            m_have_update_sig = true;
        }

        string local_path = null;
        // 'c' only writes a local copy, 's' only starts a server transfer, and 'b' does both,
        // putting its local copy at the second path. A local copy is written only when its path
        // passes IsContainedRelativePath.
        switch(cmd_type)
        {
            case (byte)'c':
            {
                m_is_local_only_transfer = true;
                if(IsContainedRelativePath(remote_path_str))
                {
                    local_path = Elronia2.GetInstance().GetPath(remote_path_str);
                }
                break;
            }
            case (byte)'b':
            {
                if(IsContainedRelativePath(remote_dir))
                {
                    local_path = Elronia2.GetInstance().GetPath(remote_dir);
                }
                Elronia2.GetInstance().TransferFileToServer(content, remote_path_str, read_only);
                break;
            }
            case (byte)'s':
            {
                Elronia2.GetInstance().TransferFileToServer(content, remote_path_str, read_only);
                break;
            }
        }

        if(!String.IsNullOrEmpty(local_path))
        {
            FileInfo fi = new FileInfo(local_path);
            // An existing local file is kept when it has the same length and the record is not
            // read-only. Otherwise the folders are created and the file is overwritten.
            if(read_only || !fi.Exists || fi.Length != content_len)
            {
                fi.Directory.Create();
                File.WriteAllBytes(fi.FullName, content);
            }
        }

        // Resets the bar to 0% for the new record.
        UpdateUI(0);
    }

    /// <summary>
    /// Accepts only relative paths with no NUL, no colon and no ".." segment under either kind of
    /// slash. For example, "kits/rock.a2k" passes while "kits/../x" and "C:\x" fail.
    /// </summary>
    private static bool IsContainedRelativePath(string path)
    {
        if(String.IsNullOrEmpty(path) || path.IndexOf('\0') >= 0 || Path.IsPathRooted(path) || path.Contains(":"))
        {
            return false;
        }
        foreach(string segment in path.Split('/', '\\'))
        {
            if(segment == "..")
            {
                return false;
            }
        }
        return true;
    }

    private void UpdateUI(int perc)
    {
        if(m_stage == Stage.DOWNLOADING)
        {
            // Falls back to 0 bytes while no request exists.
            ulong dl_bytes = m_uwr != null ? m_uwr.downloadedBytes : 0;
            m_label_text.text = "Downloading file (" + UiHelpers.GetHumanReadableFileSize(dl_bytes) + ")... " + perc.ToString() + "%";
        }
        else if(m_stage == Stage.INSTALLING)
        {
            // Shows a one-based record number: m_command_idx 1 of 5 at 40% reads "Installing file
            // 2/5... 40%", with the bar filled to 0.4.
            m_label_text.text = "Installing file " + (m_command_idx + 1).ToString() + "/" + m_num_commands.ToString() + "... " + perc.ToString() + "%";
        }
        m_bar_image.fillAmount = perc / 100.0f;
    }
}
