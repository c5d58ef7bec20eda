/*
 * Renders a saved recording to an MP4 file offline. RenderMovie loads the event file, picks the
 * frame rate and motion-blur sample count, and starts the DumpFrames coroutine. That coroutine
 * replays drum-hit and marker events through the supplied message handler at fixed mini-frame
 * times. It renders each mini-frame with an extra camera, blends the mini-frames into one
 * weighted, faded frame, and pipes the raw RGBA pixels into an ffmpeg child process. The static
 * flags let other code ask whether a render is running and whether to skip its update this frame.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using static Sockets;
using System.IO;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;



public class MovieRecorder : MonoBehaviour {

    /// <summary>
    /// Output resolution used by every render texture, the readback texture and the -s argument
    /// given to ffmpeg, so one raw frame is 1920 × 1080 × 4 = 8,294,400 bytes.
    /// </summary>
    public static readonly int CAPTURE_WIDTH = 1920;
    public static readonly int CAPTURE_HEIGHT = 1080;
    /// <summary>
    /// Seconds at the start and at the end over which the fade factor passed to the accumulation
    /// shader ramps between 0 and 1.
    /// </summary>
    public static readonly float FADE_IN_DURATION = 1.0f;
    public static readonly float FADE_OUT_DURATION = 1.0f;

    /// <summary>
    /// Static so IsDumping and SkipUpdate can be asked without a reference to this component; true
    /// from a successful ffmpeg start until cleanup ends.
    /// </summary>
    private static bool m_is_dumping = false;
    /// <summary>
    /// Cleared by Update every frame and set again after each frame is written to ffmpeg, so during
    /// a render SkipUpdate is false only between a written frame and this component's next Update.
    /// </summary>
    private static bool m_allow_updates = true;
    private int m_capture_fps;
    private int m_num_mblur_samples;
    private Canvas m_canvas;
    private int m_num_events;
    private float m_duration;
    /// <summary>
    /// Raw event records that follow the file header, read whole by LoadRecording and walked in
    /// order by DumpFrames.
    /// </summary>
    private byte[] m_event_buf;
    /// <summary>
    /// m_total_frames is the target count; m_frames_written counts only frames that reached ffmpeg
    /// and drives both GetProgress and the main loop.
    /// </summary>
    private int m_total_frames;
    private int m_frames_written;
    private string m_mp4_path;
    /// <summary>
    /// Checked once per output frame, so a cancel takes effect only after the current frame's
    /// mini-frames finish; DumpFrames clears it before rendering starts.
    /// </summary>
    private bool m_cancel;

    public static bool IsDumping() {
        return m_is_dumping;
    }

    public static bool SkipUpdate() {
        return m_is_dumping && !m_allow_updates;
    }

    void Update() {
        m_allow_updates = false;
    }

    public void Cancel() {
        m_cancel = true;
    }

    /// <summary>
    /// udp_message_handler receives the replayed events, and the same handler is handed back to the
    /// Sockets component when DumpFrames ends or fails.
    /// </summary>
    public void RenderMovie(string a2r_path, string mp4_path, BaseDrumkit drumkit, UdpMessageHandler udp_message_handler) {

        if (m_canvas == null) {
            // Tutorial canvas might be inactive - find the SpriteKit canvas directly.
            Scene scene = SceneManager.GetActiveScene();
            // Looks for a root object named exactly "SpriteKit Canvas"; if none exists m_canvas
            // stays null, and a found canvas is kept for later renders.
            foreach(var root in scene.GetRootGameObjects()) {
                if(root.name == "SpriteKit Canvas") {
                    m_canvas = root.GetComponent<Canvas>();
                    break;
                }
            }
        }

        // A bad header stops here, before the coroutine starts or any dumping flag is set.
        if (!LoadRecording(a2r_path)) {
            Debug.LogError("Failed to load recording from " + a2r_path);
            return;
        }

        m_capture_fps = Elronia2.GetInstance().GetMp460Fps() ? 60 : 30;
        m_num_mblur_samples = Elronia2.GetInstance().GetMp4MblurSamples();
        // Frames round up so the tail is covered: 10.01 s at 30 fps gives ceil(300.3) = 301
        // frames.
        m_total_frames = Mathf.CeilToInt(m_duration * m_capture_fps);
        m_frames_written = 0;
        m_mp4_path = mp4_path;

        drumkit.StopAnimation();

        StartCoroutine(DumpFrames(udp_message_handler));
    }

    public int GetProgress() {
        // Returns 100 when duration is zero (as after DumpFrames resets it) or NaN; otherwise the
        // written share, e.g. 150 of 301 frames gives (int)49.8 = 49, capped at 100.
        return !(m_duration > 0f) ? 100 : Mathf.Min(100, (int)(m_frames_written / (float)m_total_frames * 100));
    }

    /// <summary>
    /// Values 0 to 6 match the type codes stored as 32-bit integers in the event buffer; DumpFrames
    /// casts them directly.
    /// </summary>
    private enum EventType : byte {
        ADJUST_VOLUME_EVENT,
        PLAY_SONG_EVENT,
        STOP_SONG_EVENT,
        TRIGGER_VOICE_EVENT,
        FADE_VOICE_EVENT,
        HIT_DRUM_EVENT,
        MARKERS_EVENT
    }

    /// <summary>
    /// Layout read here, little-endian: "A2R" plus version digit '0', int32 event count, float
    /// duration in seconds, an int32-length label (skip capped at 255 bytes), an int32 thermometer
    /// count whose entries are a 4-byte value and a length-prefixed label, then the event records
    /// to end of file.
    /// </summary>
    private bool LoadRecording(string file_name) {
        using (var file = new BinaryReader(File.Open(file_name, FileMode.Open))) {
            byte[] header = file.ReadBytes(4);
            if (header[0] != 'A' || header[1] != '2' || header[2] != 'R')
                return false;
            if (header[3] - '0' != 0)           // version
                return false;
            m_num_events = file.ReadInt32();
            m_duration = file.ReadSingle();
            file.BaseStream.Seek(Mathf.Min(file.ReadInt32(), 255), SeekOrigin.Current);     // label
            {
                int num_thermometers = file.ReadInt32();
                for (int i = 0; i < num_thermometers; i++) {
                    file.BaseStream.Seek(4, SeekOrigin.Current);
                    file.BaseStream.Seek(file.ReadInt32(), SeekOrigin.Current);                 // label
                }
            }
            {
                // Everything left after the header is kept as raw bytes; no event is parsed until
                // playback.
                int len = (int)(file.BaseStream.Length - file.BaseStream.Position);
                m_event_buf = new byte[len];
                file.Read(m_event_buf, 0, len);
            }
        }
        
        return true;
    }

    /// <summary>
    /// Hooked to beginCameraRendering only while DumpFrames runs. Only cameras tagged Untagged go
    /// through RenderSingleCamera; Camera.main is found by its MainCamera tag, so the main camera
    /// is not rendered here.
    /// </summary>
    void RenderFrame(ScriptableRenderContext context, Camera camera) {
        if(camera.gameObject.tag == "Untagged") {
            UnityEngine.Rendering.Universal.UniversalRenderPipeline.RenderSingleCamera(context, camera);
        }
    }

    /// <summary>
    /// Backslash-escapes double quotes so a path can sit inside the quoted ffmpeg arguments; null
    /// becomes an empty string.
    /// </summary>
    static string EscapeArg(string arg) {
        return arg == null ? "" : arg.Replace("\"", "\\\"");
    }

    /// <summary>
    /// Each of this coroutine's three exits gives udp_message_handler back to the Sockets
    /// component.
    /// </summary>
    IEnumerator DumpFrames(UdpMessageHandler udp_message_handler) {

        yield return new WaitForEndOfFrame();   // wait for last Update to finish before disabling updates
        yield return new WaitForEndOfFrame();

        m_cancel = false;


        // Create accum-render shader material.
        Shader sh = Shader.Find("Hidden/AccumulateFrame");
        if(sh == null) {
            Debug.LogError("AccumulateFrame shader not found!");
            GetComponent<Sockets>().SetUdpMessageHandler(udp_message_handler);
            yield break;
        }

        Material accum_mat = new Material(sh);

        // Create target textures.
        RenderTexture rt = new RenderTexture(CAPTURE_WIDTH, CAPTURE_HEIGHT, 24);
        // Two float accumulators are ping-ponged: each blit reads the running sum from one and
        // writes the new sum to the other.
        RenderTexture rt_accum1 = new RenderTexture(CAPTURE_WIDTH, CAPTURE_HEIGHT, 0, RenderTextureFormat.ARGBFloat);
        rt_accum1.enableRandomWrite = true;
        rt_accum1.Create();
        RenderTexture rt_accum2 = new RenderTexture(CAPTURE_WIDTH, CAPTURE_HEIGHT, 0, RenderTextureFormat.ARGBFloat);
        rt_accum2.enableRandomWrite = true;
        rt_accum2.Create();
        // rt_flipped holds the vertically mirrored result and tex is the CPU copy; its RGBA32
        // layout matches the "-pix_fmt rgba" input declared to ffmpeg.
        RenderTexture rt_flipped = new RenderTexture(CAPTURE_WIDTH, CAPTURE_HEIGHT, 24);
        Texture2D tex = new Texture2D(CAPTURE_WIDTH, CAPTURE_HEIGHT, TextureFormat.RGBA32, false);

        // The ffmpeg binary is expected inside the application's data folder under MacOS/.
        string ffmpeg_path = Path.Combine(Application.dataPath, "MacOS/ffmpeg");
        string temp_path = Elronia2.GetInstance().GetPath("temp.wav");
        // When temp.wav exists it is added as a second input and encoded as AAC, and -shortest
        // ends the file with the shorter of video and audio; otherwise the movie has no audio.
        string str_extra_args = File.Exists(temp_path) ? "-i \"" + EscapeArg(temp_path) + "\" -shortest -c:a aac" : "";
        // Video arrives as raw frames on stdin ("-i -") at the capture rate and is encoded with
        // libx264 at CRF 18 into yuv420p; -y overwrites an existing output file.
        string ffmpeg_args = $"-y -f rawvideo -pix_fmt rgba -s {CAPTURE_WIDTH}x{CAPTURE_HEIGHT} -r {m_capture_fps} -i - " +
                str_extra_args + $" -c:v libx264 -preset veryfast -crf 18 -pix_fmt yuv420p \"{EscapeArg(m_mp4_path)}\"";

        var ffmpeg_proc = new Process() {
            StartInfo = {
                FileName = ffmpeg_path,
                Arguments = ffmpeg_args,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };

        bool ok;
        // A missing or non-executable binary throws Win32Exception, which is handled the same as
        // Start returning false.
        try { ok = ffmpeg_proc.Start(); } catch(System.ComponentModel.Win32Exception) { ok = false; }
        if(!ok) {
            Debug.LogError("Failed to start FFmpeg");
            // Frees each texture and the material created above before giving up.
            foreach(UnityEngine.Object obj in new UnityEngine.Object[] { rt, rt_accum1, rt_accum2, rt_flipped, tex, accum_mat })
                Destroy(obj);
            GetComponent<Sockets>().SetUdpMessageHandler(udp_message_handler);
            yield break;
        }

        m_is_dumping = true;
        // Fixes Unity's frame delta so game time advances 1/fps per rendered frame however long
        // encoding takes; set back to 0 at cleanup.
        Time.captureFramerate = m_capture_fps;

        // Print FFmpeg's console output.
        ffmpeg_proc.ErrorDataReceived += (s, e) => {
            if(!string.IsNullOrEmpty(e.Data))
                Debug.Log("ffmpeg: " + e.Data);
        };
        // Starts asynchronous reading of stderr, where ffmpeg writes its progress, so lines reach
        // the handler above.
        ffmpeg_proc.BeginErrorReadLine();

        BinaryWriter ffmpeg_in = new BinaryWriter(ffmpeg_proc.StandardInput.BaseStream);

        RenderPipelineManager.beginCameraRendering += RenderFrame;

        GameObject camera_go = new GameObject("MovieRecorder Camera");
        Camera recording_camera = camera_go.AddComponent<Camera>();
        Camera main_camera = Camera.main;
        recording_camera.CopyFrom(main_camera);     // Copy main cam position, etc.
        recording_camera.transform.SetPositionAndRotation(main_camera.transform.position, main_camera.transform.rotation);
        recording_camera.targetTexture = rt;
        // This tag is the one RenderFrame checks for.
        recording_camera.tag = "Untagged";
        recording_camera.GetUniversalAdditionalCameraData().renderPostProcessing = true;
        m_canvas.worldCamera = recording_camera;        // Render canvas using virtual camera.
        m_canvas.gameObject.SetActive(true);            // Enable canvas for recording.

        // event_pos is the byte offset into m_event_buf and event_idx the number of events
        // consumed; both persist across frames because events are replayed in file order.
        int event_pos = 0;
        int event_idx = 0;

        RenderTexture rt_read = rt_accum1;
        RenderTexture rt_write = rt_accum2;

        // One pass per output frame; ends at the frame target, on Cancel, or when ffmpeg stops
        // accepting data.
        while(m_frames_written < m_total_frames && !m_cancel) {

            
            for(int mb = 0; mb < m_num_mblur_samples; mb++) {

                // time of current mini-frame
                float time = ( m_frames_written * m_num_mblur_samples + mb ) / (float)( m_capture_fps * m_num_mblur_samples );

                // apply events that happen between last mini-frame and current mini-frame
                if(event_idx < m_num_events) {
                    // Each record starts with a float timestamp and an int32 type; the inner loop
                    // consumes every record due at or before this mini-frame, so events between
                    // mini-frames fire at the next one.
                    float event_time = BitConverter.ToSingle(m_event_buf, event_pos);
                    while(event_time <= time) {
                        event_pos += 4;
                        EventType event_type = (EventType)BitConverter.ToInt32(m_event_buf, event_pos);
                        event_pos += 4;
                        // ignore all events except HIT_DRUM_EVENT and MARKERS_EVENT
                        switch (event_type) {
                            // Audio events are skipped by their payload sizes; PLAY_SONG's size is
                            // the int32 at its start plus 12 bytes. STOP_SONG and unlisted types
                            // have no payload skipped.
                            case EventType.ADJUST_VOLUME_EVENT: event_pos += 8; break;
                            case EventType.PLAY_SONG_EVENT: event_pos += BitConverter.ToInt32(m_event_buf, event_pos) + 12; break;
                            case EventType.TRIGGER_VOICE_EVENT: event_pos += 24; break;
                            case EventType.FADE_VOICE_EVENT: event_pos += 8; break;
                            case EventType.HIT_DRUM_EVENT:
                            case EventType.MARKERS_EVENT: {
                                // Drum hits carry 18 payload bytes and marker events 88; the
                                // payload is prefixed with "AER" and a kind byte (0 drum, 1
                                // markers) and passed straight to the handler.
                                int header_length = event_type == EventType.HIT_DRUM_EVENT ? 18 : 88;
                                byte[] message = new byte[4 + header_length];
                                message[0] = (byte)'A';
                                message[1] = (byte)'E';
                                message[2] = (byte)'R';
                                message[3] = (byte)(event_type == EventType.HIT_DRUM_EVENT ? 0 : 1);
                                Buffer.BlockCopy(m_event_buf, event_pos, message, 4, header_length);
                                event_pos += header_length;
                                udp_message_handler(message);
                                break;
                            }
                        }
                        event_idx++;
                        // Stops before reading a timestamp past the last record.
                        if(event_idx == m_num_events)
                            break;
                        event_time = BitConverter.ToSingle(m_event_buf, event_pos);
                    }
                }

                // Lets the frame render with the replayed events applied before the image in rt is
                // accumulated.
                yield return new WaitForEndOfFrame();

                // compute fade-in / fade-out
                float fade = 1.0f;
                // With a 10 s recording, fade is 0.25 at 0.25 s and (10 − 9.5) / 1 = 0.5 at 9.5 s;
                // clamping keeps later times at 0. Under 2 s, the fade-in branch wins while time
                // is below 1 s.
                if(time < FADE_IN_DURATION) {
                    fade = time / FADE_IN_DURATION;
                } else if(time > m_duration - FADE_OUT_DURATION) {
                    fade = (m_duration - time) / FADE_OUT_DURATION;
                }
                fade = Mathf.Clamp01(fade);

                // render mini-frame to accumulator
                accum_mat.SetTexture("_AccumTex", rt_read);
                accum_mat.SetFloat("_Weight", 1.0f / m_num_mblur_samples);
                accum_mat.SetFloat("_Fade", fade);
                Graphics.Blit(rt, rt_write, accum_mat);

                RenderTexture rt_swap = rt_read;
                rt_read = rt_write;
                rt_write = rt_swap;
            }

            // flip about x-axis
            Graphics.Blit(rt_read, rt_flipped, new Vector2(1.0f, -1.0f), new Vector2(0.0f, 1.0f));

            // dump frame to ffmpeg
            RenderTexture.active = rt_flipped;
            // ReadPixels copies from RenderTexture.active, so the active target is set before and
            // cleared after.
            tex.ReadPixels(new Rect(0, 0, CAPTURE_WIDTH, CAPTURE_HEIGHT), 0, 0);
            tex.Apply();
            RenderTexture.active = null;
            // Frames are counted only when written; once FFmpeg has exited, with or without a pipe
            // error, the loop ends.
            if(!ffmpeg_proc.HasExited) {
                try {
                    ffmpeg_in.Write(tex.GetRawTextureData());
                } catch(IOException) {
                    Debug.LogError("FFmpeg pipe closed unexpectedly");
                    break;
                }
                m_frames_written++;
            } else {
                Debug.LogError("FFmpeg exited unexpectedly");
                break;
            }

            // reset accumulator
            Graphics.SetRenderTarget(rt_read);
            GL.Clear(true, true, Color.clear);

            // Lets SkipUpdate return false until this component's next Update.
            m_allow_updates = true;
        }

        ffmpeg_in.Flush();
        // Closing stdin signals end of input so ffmpeg can finish the file; WaitForExit then
        // blocks until it has.
        ffmpeg_in.Close();
        ffmpeg_proc.WaitForExit();

        m_canvas.gameObject.SetActive(false);           // Disable canvas render again.
        m_canvas.worldCamera = null;                    // Remove virtual camera.

        Destroy(camera_go);
        RenderPipelineManager.beginCameraRendering -= RenderFrame;

        Destroy(rt);
        Destroy(rt_accum1);
        Destroy(rt_accum2);
        Destroy(rt_flipped);
        Destroy(tex);
        Destroy(accum_mat);
        // Returns game time to real time.
        Time.captureFramerate = 0;

        // With duration zero, GetProgress reports 100 from here on.
        m_num_events = 0;
        m_duration = 0.0f;
        m_event_buf = null;

        m_is_dumping = false;

        GetComponent<Sockets>().SetUdpMessageHandler(udp_message_handler);

        Elronia2.GetInstance().ResetPacketIndices();
        Elronia2.GetInstance().ResetNetworkLatency();
    }
}
