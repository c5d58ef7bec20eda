/*
 * Runs the drum-kit editor scene on top of the Elronia2 singleton. DelayedStart registers
 * BeginDrumkit as the kit-begin callback and loads the last saved kit. BeginDrumkit then reads the
 * kit's camera offset and resets the selection, labels and save state. Update waits until loading
 * finishes, then turns keyboard input, mouse clicks and drags, and stick hits into EditKit calls,
 * each carrying a hand and foot pose and a computed hotspot. The fields shared across calls are
 * m_drum_idx, the m_move_* fields that PrepareToMovePiece must set before any move, and the active
 * state of m_save_button_bg, which serves as the unsaved-changes flag.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using System.IO;
using static Elronia2;


/// <summary>
/// GoHome and Update both fetch the SceneFader with GetComponent, so this attribute guarantees it
/// is present.
/// </summary>
[RequireComponent( typeof( SceneFader ) )]
public class LevelMake : MonoBehaviour
{
    /// <summary>
    /// Awake sets its width-or-height match from the screen aspect ratio.
    /// </summary>
    public CanvasScaler m_canvas_scaler;

    /// <summary>
    /// Update shows the spinner and its percentage text while the voice loading progress is below
    /// 100.
    /// </summary>
    public GameObject m_spinner;
    public GameObject m_spinner_text;

    /// <summary>
    /// Pieces are addressed by the ids from m_drumkit.GetIds(), and m_drum_idx indexes into that
    /// list.
    /// </summary>
    public Drumkit m_drumkit;

    /// <summary>
    /// Shows the smoothed frames-per-second value that Update computes.
    /// </summary>
    public TMP_Text m_text;

    public TMP_Text m_drumkit_name_text;

    public TMP_Text m_prerendered_graphics_text;

    public TMP_Text m_selected_piece_text;

    /// <summary>
    /// Its active state doubles as the unsaved-changes flag. MarkUnsavedChanges turns it on;
    /// BeginDrumkit and a successful SaveDrumkit turn it off; HomePressed and GoHome read it. It is
    /// also handed to EditPiecePopup.
    /// </summary>
    public GameObject m_save_button_bg;

    /// <summary>
    /// The three view toggles keep exactly one of these backgrounds active after each view change.
    /// </summary>
    public GameObject m_perspective_button_bg;

    public GameObject m_top_button_bg;

    public GameObject m_front_button_bg;

    /// <summary>
    /// UpdateSelection enables these three buttons according to what is selected.
    /// </summary>
    public Button m_edit_piece_button;

    public Button m_remove_piece_button;

    public Button m_hit_to_place_button;

    /// <summary>
    /// Holds the PopupOpener used for every warning and confirmation box in this scene.
    /// </summary>
    public GameObject m_message_box_popup;

    /// <summary>
    /// UpdateSelection sets this material's emission colour before HighlightDrum applies it.
    /// </summary>
    public Material m_highlight_mat;

    /// <summary>
    /// Holds one hand's hotspot display: a sphere at the hotspot, a line from the stick to it, and
    /// a background and label at the line's midpoint. The struct is copied by value, but its
    /// members are references, so UpdateHotspotViz still changes the scene objects.
    /// </summary>
    [System.Serializable]
    public struct HotspotViz
    {
        public GameObject sphere;
        public LineRenderer line_renderer;
        public TMP_Text bg;
        public TMP_Text label;
    }

    public HotspotViz m_hotspot_viz_lh;

    public HotspotViz m_hotspot_viz_rh;

    /// <summary>
    /// Update does nothing until DelayedStart has set this.
    /// </summary>
    bool m_did_start = false;

    /// <summary>
    /// Holds an exponentially smoothed frame time, not an instantaneous one.
    /// </summary>
    float m_fps_dt;

    /// <summary>
    /// DelayedStart sets this, and every successful save updates it. GoHome reloads it when changes
    /// are unsaved.
    /// </summary>
    string m_last_saved_kit; // takes care of sceneswitch rollback in case you modify a kit and then press home

    /// <summary>
    /// An index into m_drumkit.GetIds(), where -1 means nothing is selected. List entries can be
    /// negative when a hi-hat or custom hand-and-foot piece is selected through its footboard, so
    /// callers take Mathf.Abs before using one as a piece id.
    /// </summary>
    int m_drum_idx = -1;

    /// <summary>
    /// Carries the 4-character kit extension, since the display and default-name code strip the
    /// last 4 characters. The special value "&lt;unsaved&gt;" is shown as "&lt;unsaved kit&gt;".
    /// </summary>
    string m_save_as_name;

    /// <summary>
    /// A name ending in ".a2s" means pre-rendered graphics exist. MarkUnsavedChanges replaces it
    /// with "-", which switches SetCameraOffset to its measured path and is what SaveDrumkit then
    /// passes on.
    /// </summary>
    string m_a2s_name;

    /// <summary>
    /// Read from the .a2s header for the current handedness and reapplied by SetCameraOffset while
    /// pre-rendered graphics still apply.
    /// </summary>
    Vector2 m_spritekit_offset;

    const int INVALID_PIECE_ID = -10000; // can't use 0 as it's a valid id
    /// <summary>
    /// Drives a two-frame handoff. AddPiece stores the negated key; the next Update flips the sign;
    /// the Update after that finds the key in GetIds() and selects it. For example, key 5 becomes
    /// -5, then 5, then is selected and the field is reset to INVALID_PIECE_ID.
    /// </summary>
    int m_newly_added_piece_id = INVALID_PIECE_ID;

    /// <summary>
    /// AddPiece indexes this table with the DrumType's numeric value, so entry n is the default
    /// .a2p file for the type whose value is n. The table has 26 entries.
    /// </summary>
    static readonly string[] m_type_to_default_a2p = {"naked/kick.a2p",
                                                "naked/kick.a2p",
                                                "naked/snr1.a2p",
                                                "naked/snr2.a2p",
                                                "naked/side.a2p",
                                                "naked/tom1.a2p",
                                                "naked/tom2.a2p",
                                                "naked/tom3.a2p",
                                                "naked/tom4.a2p",
                                                "naked/tom5.a2p",
                                                "naked/hh.a2p",
                                                "naked/crs1_edg.a2p",
                                                "naked/crs2_edg.a2p",
                                                "naked/crs1_edg.a2p",
                                                "naked/spl1.a2p",
                                                "naked/spl2.a2p",
                                                "naked/rd_bow.a2p",
                                                "naked/rd_bel.a2p",
                                                "naked/chn1.a2p",
                                                "jdoe/Double China Trash EFX.a2p",
                                                "ndk/pn8cowbell.a2p",
                                                "naked/snr1.a2p",
                                                "naked/snr1.a2p",
                                                "naked/snr1.a2p",
                                                "naked/kick.a2p",
                                                "naked/hh.a2p"};

    /// <summary>
    /// Stays true from HitToPlacePressed until OK or Cancel is pressed, and Update calls
    /// HandlePlaceToHit every frame while it is set.
    /// </summary>
    bool m_waiting_for_hit;
    /// <summary>
    /// True in the top view and false in the front view. HandleMouseDrag maps the mouse onto x/z in
    /// the top view and onto x/y in the front view.
    /// </summary>
    bool m_topdown;
    /// <summary>
    /// PrepareToMovePiece sets the move fields below. They must be set before HandleMouseDrag,
    /// HandleMouseUp, HandlePlaceToHit or HitToPlaceCancel run.
    /// </summary>
    EditKitCommand m_move_command;
    /// <summary>
    /// Always a positive piece id. For a ride it is the ride even when its bell was selected.
    /// </summary>
    int m_move_id;
    /// <summary>
    /// The ride bell that moves with m_move_id, or -1 if there is none.
    /// </summary>
    int m_move_bell_id;
    bool m_is_kick;
    bool m_is_rack_tom_or_china;
    /// <summary>
    /// A snapshot of the pose before the move. It is used to detect real changes on release and to
    /// restore the pose on an out-of-view drop or a cancel.
    /// </summary>
    Vector3 m_orig_hand_pos;
    Vector3 m_orig_hand_rot;
    Vector3 m_orig_foot_pos;
    Vector3 m_orig_foot_rot;
    /// <summary>
    /// The working pose that drags and hits rewrite before it is applied or committed.
    /// </summary>
    Vector3 m_hand_pos;
    Vector3 m_hand_rot;
    Vector3 m_foot_pos;
    Vector3 m_foot_rot;

    bool m_is_dragging;
    /// <summary>
    /// A virtual cursor that starts at the piece's screen position and moves by mouse deltas, so
    /// the piece does not jump to the pointer when the drag begins.
    /// </summary>
    Vector2 m_mouse_pos;
    Vector2 m_last_mouse_pos;

    /// <summary>
    /// Controls how far a pedal turns. Its deviation from 180 degrees is scaled by this factor; for
    /// example, a 20-degree deviation becomes 13 degrees.
    /// </summary>
    const float FACING_FACTOR = 0.65f;

    /// <summary>
    /// Called back by Elronia2 when a kit begins. It reads the camera offset from the .a2s header,
    /// schedules the camera offset update, clears the selection, refreshes the labels, suggests a
    /// copy name for presets and warns when pre-rendered graphics are in use.
    /// </summary>
    void BeginDrumkit( string a2s_name )
    {
        using BinaryReader br = SpriteKit.OpenA2s( a2s_name );
        if ( br != null )
        {
            byte[] magic = br.ReadBytes( 4 );
            // If the 4-byte header does not match, nothing more is read and m_spritekit_offset
            // keeps its previous value.
            if ( magic[0] == 'A' && magic[1] == '2' && magic[2] == 'S' && magic[3] == '0' )
            {
                // Three flag bytes, in file order, say which optional sections follow.
                bool has_background_frost_image = br.ReadByte() != 0;
                bool has_menu_blur_image = br.ReadByte() != 0;
                bool has_individual_bg_offsets = br.ReadByte() != 0;
                if ( has_background_frost_image )
                {
                    // Each optional section is stored as an int32 byte count followed by that many
                    // bytes, so the skip order must match the file order: frost image,
                    // menu blur image, lefty background.
                    int frost_image_size = br.ReadInt32();
                    br.BaseStream.Seek( frost_image_size, SeekOrigin.Current );
                }
                if ( has_menu_blur_image )
                {
                    int menu_blur_image_size = br.ReadInt32();
                    br.BaseStream.Seek( menu_blur_image_size, SeekOrigin.Current );
                }
                if ( has_individual_bg_offsets )
                {
                    int lefty_bg_size = br.ReadInt32();
                    br.BaseStream.Seek( lefty_bg_size, SeekOrigin.Current );
                }
                // The main background section has no flag and is always skipped.
                int bg_size = br.ReadInt32();
                br.BaseStream.Seek( bg_size, SeekOrigin.Current );
                int sprites_size = br.ReadInt32();
                // Skips the sprites block plus 8 further bytes, then reads four floats: a
                // right-handed and a left-handed camera offset pair, each as two values.
                br.BaseStream.Seek( sprites_size + 8, SeekOrigin.Current );
                float righty_offset_x = br.ReadSingle();
                float righty_offset_y = br.ReadSingle();
                float lefty_offset_x = br.ReadSingle();
                float lefty_offset_y = br.ReadSingle();
                // Keeps only the offset pair that matches the current left- or right-handed
                // setting.
                m_spritekit_offset = Elronia2.GetInstance().GetLefty()?new Vector2(lefty_offset_x, lefty_offset_y):new Vector2(righty_offset_x, righty_offset_y);
            }
            br.Close();
        }

        // Defers the update to after the next physics step, so that SetCameraOffset, which
        // measures collider bounds, does not run inside this call.
        StartCoroutine( WaitAndSetCameraOffset() );

        m_drum_idx = -1;
        // Passing false refreshes the label and buttons without touching the highlight.
        UpdateSelection( false );
        
        m_a2s_name = a2s_name;
        m_prerendered_graphics_text.text = "Pre-rendered graphics available: " + (a2s_name.EndsWith(".a2s")?"yes":"no");
        
        m_save_as_name = Elronia2.GetInstance().GetDrumkitName();
        // Strips the 4-character extension for display; for example, "Rock.a2k" is shown as "Rock"
        // in quotes.
        m_drumkit_name_text.text = ( m_save_as_name == "<unsaved>" ) ? "<unsaved kit>" : "\"" + m_save_as_name.Substring( 0, m_save_as_name.Length - 4 ) + "\"";
        m_save_button_bg.SetActive( false );

        // if we're editing a preset, let's provide a hint that the user should "save kit as" rather than "save kit"
        List<DrumkitInfo> infos = Elronia2.GetInstance().GetDrumkitInfos();
        // Only the first info whose name matches is checked. A matching preset turns the default
        // save name into "Copy of" plus the name.
        foreach( DrumkitInfo info in infos )
        {
            if ( info.name == m_save_as_name )
            {
                if ( info.is_preset )
                    m_save_as_name = "Copy of " + m_save_as_name;
                break;
            }
        }

        // The warning appears only when the kit still has pre-rendered graphics.
        if ( m_a2s_name.EndsWith( ".a2s" ) )
        {
            PopupOpener opener = m_message_box_popup.GetComponent<PopupOpener>();
            GameObject popup = opener.Open();
            MessageBoxPopup mbp = popup.GetComponent<MessageBoxPopup>();
            mbp.SetText( "Warning: this drum kit will currently use pre-rendered graphics on the PLAY screen. However, adding, removing or moving a piece will cause it to use realtime-rendered graphics instead." );
        }
    }

    void DelayedStart()
    {
        // The kit and the callback are registered before LoadDrumkit, so this load can reach
        // BeginDrumkit.
        Elronia2.GetInstance().SetDrumkit( m_drumkit );
        Elronia2.GetInstance().SetBeginDrumkitCallback( new BeginDrumkitCallback( BeginDrumkit ) );

        // restore the last saved kit to take care of sceneswitch rollback in case you modify a kit and then press home
        m_last_saved_kit = Elronia2.GetInstance().GetDrumkitName();
        Elronia2.GetInstance().LoadDrumkit( m_last_saved_kit );
        m_did_start = true;
    }

    /// <summary>
    /// stick_pos and the closest hotspot are in drumkit space and are moved to world space by the
    /// kit's position. The display is hidden beyond 50 units. The colour is grey beyond the maximum
    /// hit distance and yellow otherwise.
    /// </summary>
    void UpdateHotspotViz( HotspotViz viz, Vector3 stick_pos )
    {
        Vector3 viz_offset = m_drumkit.transform.position;
        Vector3 stick_pos_w = stick_pos + viz_offset;
        Vector3 hotspot_pos = Elronia2.GetInstance().GetClosestHotspot( stick_pos )  + viz_offset;
        float distance = Vector3.Distance(stick_pos_w, hotspot_pos);
        bool active = distance < 50.0f; // don't show it if it's too far away
        viz.sphere.SetActive( active );
        viz.line_renderer.gameObject.SetActive( active );
        viz.bg.gameObject.transform.parent.gameObject.SetActive( active );
        if (!active)
            return;
        viz.sphere.transform.position = hotspot_pos;
        viz.line_renderer.SetPosition( 0, stick_pos_w );
        viz.line_renderer.SetPosition( 1, hotspot_pos );
        // Shows the distance in whole centimetres; for example, 0.123 becomes "12" with a smaller
        // "cm".
        viz.label.text = Mathf.RoundToInt(distance*100.0f) + "<size=60%>cm";
        viz.label.gameObject.transform.parent.transform.position = (stick_pos_w + hotspot_pos) * 0.5f;
        bool too_far = distance > Elronia2.GetInstance().GetMaxHitDistance();
        Color color = too_far?Color.grey:Color.yellow;
        Gradient gradient = new Gradient();
        gradient.SetKeys(new GradientColorKey[] { new GradientColorKey(color, 0.0f), new GradientColorKey(color, 1.0f) },
                         new GradientAlphaKey[] { new GradientAlphaKey(1.0f, 0.0f), new GradientAlphaKey(1.0f, 1.0f) });
        viz.sphere.GetComponent<Renderer>().material.SetColor("_BaseColor", color);
        viz.line_renderer.colorGradient = gradient;
        // The background is a run of spaces under a mark tag in the same grey or yellow, partly
        // transparent, giving a tinted box behind the label.
        viz.bg.text = "<mark=#" + (too_far?"808080B4":"FFFF00B4") + ">         <size=0%>.";
        // Tilts the label panel to lie flat and face the camera in the top view.
        viz.bg.gameObject.transform.parent.eulerAngles = new Vector3(m_topdown?90.0f:0.0f, 0.0f, 0.0f);
    }

    /// <summary>
    /// Any edit invalidates the pre-rendered graphics, so the save hint, the name label, m_a2s_name
    /// and the graphics label are all updated together.
    /// </summary>
    void MarkUnsavedChanges()
    {
        m_save_button_bg.SetActive( true );
        m_drumkit_name_text.text = "<unsaved kit>";
        m_a2s_name = "-"; // pre-rendered graphics no longer apply
        m_prerendered_graphics_text.text = "Pre-rendered graphics available: no";
    }

    /// <summary>
    /// A pre-rendered kit reuses the offset from its header. Otherwise the kit's horizontal extent
    /// is measured on screen and the camera is shifted to centre it.
    /// </summary>
    void SetCameraOffset()
    {
        if ( m_a2s_name.EndsWith(".a2s") )
        {
            // Set original camera offset if we're using a pre-rendered kit
            Elronia2.GetInstance().ApplyCameraOffset( m_spritekit_offset );
            return;
        }

        // Since our current drum kit is using realtime rendering, let's assume it may have changed
        // since the last save and compute a new offset

        Elronia2.GetInstance().ApplyCameraOffset( Vector2.zero );

        // Find the horizontal viewport range covered by the kit's colliders
        Camera cam = Camera.main;
        // Starts from opposite extremes so the first collider sets both bounds. With no colliders,
        // the centre works out to 0.
        float min_x = 1000.0f;
        float max_x = -1000.0f;
        foreach (Collider collider in m_drumkit.GetComponentsInChildren<Collider>())
        {
            // Each collider reaches half its width on both sides (center ± extents.x), so the span
            // is the colliders'.
            float left_x = cam.WorldToViewportPoint(collider.bounds.center - Vector3.right * collider.bounds.extents.x).x;
            float right_x = cam.WorldToViewportPoint(collider.bounds.center + Vector3.right * collider.bounds.extents.x).x;
            min_x = Mathf.Min(min_x, left_x);
            max_x = Mathf.Max(max_x, right_x);
        }

        float viewport_centre_x = (min_x + max_x)/2.0f;

        // Set new camera offset
        const float target_centre_x = 1005.0f;
        // Converts the viewport centre to a 1920-wide reference and shifts it to the target; for
        // example, a centre of 0.5 gives 1005 - 960 = 45.
        float offset_x = target_centre_x - 1920.0f * viewport_centre_x;
        Elronia2.GetInstance().ApplyCameraOffset( new Vector2(offset_x, 0.0f) );
    }

    /// <summary>
    /// Waits for the next physics step before measuring, as BeginDrumkit requires.
    /// </summary>
    IEnumerator WaitAndSetCameraOffset()
    {
        yield return new WaitForFixedUpdate();
        SetCameraOffset();
    }

    /// <summary>
    /// Returns the yaw that faces the piece away from the throne in the horizontal plane, measured
    /// from +z toward +x. For example, a piece straight ahead on +z gives 0, and one on +x gives
    /// 90.
    /// </summary>
    float ComputeFacingAngle( Vector3 pos )
    {
        Vector3 v = pos-m_drumkit.m_throne.position;
        v.y = 0.0f;
        v.Normalize();
        return 90.0f - Mathf.Atan2(v.z, v.x) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Tilts the piece linearly with height, clamped between 0 and 0.8. For example, at y = 0.4 a
    /// rack tom gets -3 + 0.5 * -75 = -40.5, and other pieces get -15.5.
    /// </summary>
    float ComputeTiltAngle( Vector3 pos, bool is_rack_tom_or_china )
    {
        float min = is_rack_tom_or_china?-75.0f:-25.0f;
        return -3.0f + Mathf.Clamp01(pos.y / 0.8f) * min;
    }

    /// <summary>
    /// A hand move gets a tilt and a facing angle. Foot and hand-and-foot moves get a flat
    /// pedal-style facing, written to both the hand and the foot rotation.
    /// </summary>
    void SetHandFootRotation()
    {
        if ( m_move_command == EditKitCommand.COMMAND_MOVE_HAND )
        {
            float hand_facing_angle_y = ComputeFacingAngle( m_hand_pos );
            float hand_tilt_angle_x = ComputeTiltAngle( m_hand_pos, m_is_rack_tom_or_china );
            m_hand_rot = new Vector3( hand_tilt_angle_x, hand_facing_angle_y, 0 );
        }
        else
        {
            float foot_facing_angle_y = 180.0f + ComputeFacingAngle( m_foot_pos );
            // For example, a facing of 20 becomes 200 and then 180 - (180 - 200) * 0.65 = 193.
            foot_facing_angle_y = 180.0f - ( 180.0f - foot_facing_angle_y ) * FACING_FACTOR;
            m_hand_rot = m_foot_rot = new Vector3( 0.0f, foot_facing_angle_y, 0.0f );
        }
    }

    /// <summary>
    /// Offsets the hand position along a direction built from the piece's tilt and facing, using a
    /// per-type distance. Names not listed get a distance of 0, so the hotspot equals hand_pos.
    /// </summary>
    Vector3 ComputeHotspot( string name, Vector3 hand_pos ) // in drumkit space
    {
        bool is_rack_tom_or_china = name.StartsWith("RACK") || name.StartsWith("CHINA");

        float facing_angle_y = ComputeFacingAngle( hand_pos );
        float tilt_angle_x = ( ComputeTiltAngle( hand_pos, is_rack_tom_or_china ) - 90.0f ) * Mathf.Deg2Rad;
        float angle_y = facing_angle_y * Mathf.Deg2Rad;

        Vector3 v = new Vector3( Mathf.Sin(tilt_angle_x) * Mathf.Sin(angle_y), Mathf.Cos(tilt_angle_x), Mathf.Sin(tilt_angle_x) * Mathf.Cos(angle_y) );

        // Hotspot Y offset from drum surface
        float spot_to_surface_cm = 0.0f;
        // RIDE_BELL must be tested before RIDE because "RIDE_BELL" also starts with "RIDE". The
        // negative values push the bell and cowbell hotspots the opposite way.
        if ( name.StartsWith("HIHATS") )
            spot_to_surface_cm = 14.0f;
        else if ( name.StartsWith("CRASH1" ) || name.StartsWith("CRASH3" ) )
            spot_to_surface_cm = 17.0f;
        else if ( name.StartsWith("CRASH2" ) )
            spot_to_surface_cm = 16.0f;
        else if ( name.StartsWith("SPLASH") )
            spot_to_surface_cm = 10.0f;
        else if ( name.StartsWith("RIDE_BELL" ) )
            spot_to_surface_cm = -10.0f;
        else if ( name.StartsWith("RIDE" ) )
            spot_to_surface_cm = 20.0f;
        else if ( name.StartsWith("COWBELL" ) )
            spot_to_surface_cm = -8.0f;

        // The total scale is spot_to_surface_cm * 0.0254 * 0.25; for example, HIHATS gives 14 *
        // 0.00635 = 0.0889.
        float amp_factor = spot_to_surface_cm * 0.0254f*0.5f;
        return hand_pos + v * amp_factor * 0.5f;
    }

    /// <summary>
    /// Requires m_drum_idx to be a valid index. It resolves the ride and bell pair, chooses which
    /// parts move and snapshots the original pose.
    /// </summary>
    void PrepareToMovePiece()
    {
        List<int> ids = m_drumkit.GetIds();
        m_move_id = Mathf.Abs( ids[m_drum_idx] ); 
        string name = m_drumkit.GetName( m_move_id, true );
        m_move_bell_id = -1;
        // A ride and its bell are always moved together: m_move_id is set to the ride and
        // m_move_bell_id to the bell, whichever of them was selected. A bell without a ride moves
        // alone.
        if ( name.StartsWith( "RIDE_BELL" ) && m_drumkit.GetRideId( m_move_id ) != -1 )
        {
            m_move_bell_id = m_move_id;
            m_move_id = m_drumkit.GetRideId( m_move_bell_id );
        }
        else if ( name.StartsWith( "RIDE" ) )
            m_move_bell_id = m_drumkit.GetBellId( m_move_id );
        m_is_kick = name.StartsWith("KICK");
        if ( m_is_kick || name.StartsWith( "HIHATS" ) )
            m_move_command = EditKitCommand.COMMAND_MOVE_HAND_AND_FOOT;
        else if ( name.StartsWith( "CUSTOM_FOOT" ) || name.StartsWith( "CUSTOM_HAND_AND_FOOT" ) && ids[m_drum_idx] < 0 )
            m_move_command = EditKitCommand.COMMAND_MOVE_FOOT;
        else
            m_move_command = EditKitCommand.COMMAND_MOVE_HAND;
        m_is_rack_tom_or_china = name.StartsWith( "RACK" ) || name.StartsWith( "CHINA" );
        m_orig_hand_pos = m_drumkit.GetHandPos( m_move_id );
        m_orig_hand_rot = m_drumkit.GetHandRot( m_move_id );
        m_orig_foot_pos = m_drumkit.GetFootPos( m_move_id );
        m_orig_foot_rot = m_drumkit.GetFootRot( m_move_id );
    }

    /// <summary>
    /// Ignores clicks over the UI. A click on a piece selects it; in the orthographic views it also
    /// starts a drag of the selected piece.
    /// </summary>
    void HandleMouseDown()
    {
        if ( EventSystem.current.IsPointerOverGameObject() )
            return;
        RaycastHit hit;
        if ( Physics.Raycast( Camera.main.ScreenPointToRay( Input.mousePosition ), out hit ) )
        {
            // Determine whether it's a drum or foot by searching up the hierarchy for an immediate child of Drumkit
            GameObject drumkit = m_drumkit.gameObject;
            GameObject go = hit.collider.gameObject;
            // Climbs from the hit collider until its parent is the drumkit itself, so that go is
            // the piece object whose name identifies it.
            while ( go.transform.parent.gameObject != drumkit )
                go = go.transform.parent.gameObject;

            // If a ride was already selected, a click on the ride selects its bell
            bool prev_selection_was_ride = false;
            List<int> ids = m_drumkit.GetIds();
            if ( m_drum_idx != -1 )
            {
                int prev_id = Mathf.Abs( ids[m_drum_idx] );
                string prev_name = m_drumkit.GetName( prev_id, true );
                if ( prev_name.StartsWith( "RIDE" ) && !prev_name.StartsWith( "RIDE_BELL" ) )
                    prev_selection_was_ride = true;
            }
            
            // update drum index
            int id = m_drumkit.GetId( go.name );
            // For example, with the ride selected, a click on the ride selects its bell. With the
            // bell selected, the next click selects the ride again.
            if ( go.name.StartsWith( "RIDE" ) )
            {
                if ( prev_selection_was_ride )
                    id = m_drumkit.GetBellId( id );
            }
            else
            {
                bool is_footboard = hit.collider.gameObject.name == "Footboard";
                bool is_valid_hfh_footboard_tap = go.name.StartsWith( "HIHATS" ) || go.name.StartsWith( "CUSTOM_HAND_AND_FOOT" );
                // A click on the Footboard of a hi-hat or custom hand-and-foot piece selects its
                // negated id, meaning the foot part.
                if ( is_footboard && is_valid_hfh_footboard_tap )
                    id = -id;
            } 
            // If the id is not in the list, m_drum_idx keeps its previous value.
            for( int i = 0; i < ids.Count; i++ )
            {
                if ( id == ids[i] ) 
                {
                    m_drum_idx = i;
                    break;
                }
            }
        }
        else if ( !Camera.main.orthographic )
            m_drum_idx = -1; // deselect
        UpdateSelection();

        // Start dragging to move
        if ( m_drum_idx == -1 || !Camera.main.orthographic )
            return;

        PrepareToMovePiece();
        m_is_dragging = true;

        // Determine initial mouse position based on pedal or hand origin
        Vector3 origin_pos = m_move_command == EditKitCommand.COMMAND_MOVE_FOOT ? m_orig_foot_pos : m_orig_hand_pos + Vector3.up * m_drumkit.transform.position.y;
        m_mouse_pos = Camera.main.WorldToScreenPoint( origin_pos );
        m_last_mouse_pos = Input.mousePosition;
    }

    /// <summary>
    /// Commits a finished drag. If any renderer of the piece is out of view, the original pose is
    /// restored; otherwise the new pose and its hotspot go to EditKit.
    /// </summary>
    void HandleMouseUp()
    {
        if ( !m_is_dragging )
            return;
        // A click that leaves the piece's pose as it was changes nothing
        if ( m_hand_pos != m_orig_hand_pos || m_foot_pos != m_orig_foot_pos || Quaternion.Euler( m_hand_rot ) != Quaternion.Euler( m_orig_hand_rot ) || Quaternion.Euler( m_foot_rot ) != Quaternion.Euler( m_orig_foot_rot ) )
            MarkUnsavedChanges();

        // Move the piece back if any part of it ended up out of view
        bool beyond_rectangle = false;
        string hit_name = m_drumkit.GetName( m_move_id, true );
        GameObject hit_go = m_drumkit.transform.Find( hit_name ).gameObject;
        if ( hit_go != null )
        {
            foreach( Renderer renderer in hit_go.GetComponentsInChildren<Renderer>() )
            {
                // isVisible is false when no camera renders the renderer, which is taken to mean
                // part of the piece is off screen.
                if ( !renderer.isVisible )
                {
                    beyond_rectangle = true;
                    break;
                }
            }
        }
        
        if ( beyond_rectangle )
        {
            // Restore original position
            if ( m_move_command != EditKitCommand.COMMAND_MOVE_HAND )
                m_drumkit.MovePedal( m_move_id, m_orig_foot_pos, Quaternion.Euler( m_orig_foot_rot ) );
            if ( m_move_command != EditKitCommand.COMMAND_MOVE_FOOT )
            {
                m_drumkit.MoveDrum( m_move_id, m_orig_hand_pos, Quaternion.Euler( m_orig_hand_rot ) );
                if ( m_move_bell_id != -1 )
                    m_drumkit.MoveDrum( m_move_bell_id, m_orig_hand_pos, Quaternion.Euler( m_orig_hand_rot ) );
            } 
        }
        else
        {
            // Let's attempt a hotspot on the updated position
            Vector3 hotspot = ComputeHotspot( hit_name, m_hand_pos );
            Elronia2.GetInstance().EditKit( m_move_command, m_move_id, m_hand_pos, m_hand_rot, m_foot_pos, m_foot_rot, hotspot, 0.0f, null, null );
            if ( m_move_bell_id != -1 )
            {
                // The bell gets the ride's pose but its own RIDE_BELL hotspot.
                Vector3 bell_hotspot = ComputeHotspot( "RIDE_BELL", m_hand_pos );
                Elronia2.GetInstance().EditKit( m_move_command, m_move_bell_id, m_hand_pos, m_hand_rot, m_foot_pos, m_foot_rot, bell_hotspot, 0.0f, null, null );
            } 
        }
        m_is_dragging = false; 
    }

    /// <summary>
    /// Moves the virtual cursor by the mouse delta, rebuilds the pose from the piece's current one,
    /// and moves the piece's visuals only. EditKit is called on release.
    /// </summary>
    void HandleMouseDrag()
    {
        Vector2 current_mouse_pos = Input.mousePosition;
        m_mouse_pos += current_mouse_pos - m_last_mouse_pos;
        m_last_mouse_pos = current_mouse_pos;

        m_hand_pos = m_drumkit.GetHandPos( m_move_id );
        m_hand_rot = m_drumkit.GetHandRot( m_move_id );
        m_foot_pos = m_drumkit.GetFootPos( m_move_id );
        m_foot_rot = m_drumkit.GetFootRot( m_move_id );

        Vector3 mouse = new Vector3( m_mouse_pos.x, m_mouse_pos.y, Camera.main.nearClipPlane );
        // Uses the near clip plane as depth, so only the in-plane axes of the projected point are
        // used below.
        Vector3 pos = Camera.main.ScreenToWorldPoint( mouse );
        if ( m_topdown )
        {
            if ( m_move_command != EditKitCommand.COMMAND_MOVE_FOOT ) 
            {
                m_hand_pos.x = pos.x;
                m_hand_pos.z = pos.z;
            }
            if ( m_move_command != EditKitCommand.COMMAND_MOVE_HAND ) 
            {
                m_foot_pos.x = pos.x;
                m_foot_pos.z = pos.z;
            }
        }
        else
        {
            if ( m_move_command != EditKitCommand.COMMAND_MOVE_FOOT ) 
            {
                m_hand_pos.x = pos.x;
                if ( !m_is_kick ) // don't change hand height for kick
                    m_hand_pos.y = pos.y - m_drumkit.transform.position.y;
            }
            if ( m_move_command != EditKitCommand.COMMAND_MOVE_HAND ) 
                m_foot_pos.x = pos.x;
        }
        SetHandFootRotation();

        if ( m_move_command != EditKitCommand.COMMAND_MOVE_HAND ) 
            m_drumkit.MovePedal( m_move_id, m_foot_pos, Quaternion.Euler( m_foot_rot ) );
        if ( m_move_command != EditKitCommand.COMMAND_MOVE_FOOT )
        {
            m_drumkit.MoveDrum( m_move_id, m_hand_pos, Quaternion.Euler( m_hand_rot ) );
            if ( m_move_bell_id != -1 )
                m_drumkit.MoveDrum( m_move_bell_id, m_hand_pos, Quaternion.Euler( m_hand_rot ) );
        }
    }

    /// <summary>
    /// Takes the first hand hit in the queue with a speed of at least 2 and places the piece at
    /// that stick's position, committing through EditKit. Foot hits are ignored, and at most one
    /// hit is used per frame.
    /// </summary>
    void HandlePlaceToHit()
    {
        foreach( Hit hit in Elronia2.GetInstance().GetHitQueue() )
        {
            if ( hit.speed >= 2.0f )
            {
                if ( hit.limb == Limb.LEFT_HAND || hit.limb == Limb.RIGHT_HAND )
                {
                    Vector3 stick_pos = (hit.limb == Limb.LEFT_HAND)?Elronia2.GetInstance().GetLeftStickPos():Elronia2.GetInstance().GetRightStickPos();
                    m_hand_pos = stick_pos;
                    m_hand_rot = m_drumkit.GetHandRot(m_move_id);
                    m_foot_pos = m_drumkit.GetFootPos(m_move_id);
                    m_foot_rot = m_drumkit.GetFootRot(m_move_id);
                    // Foot and hand-and-foot moves drag the pedal along on x and z under the
                    // stick.
                    if ( m_move_command != EditKitCommand.COMMAND_MOVE_HAND ) 
                    {
                        m_foot_pos.x = stick_pos.x;
                        m_foot_pos.z = stick_pos.z;
                    }
                    SetHandFootRotation();

                    Vector3 hotspot = ComputeHotspot( m_drumkit.GetName( m_move_id, true ), m_hand_pos );
                    Elronia2.GetInstance().EditKit( m_move_command, m_move_id, m_hand_pos, m_hand_rot, m_foot_pos, m_foot_rot, hotspot, 0.0f, null, null );
                    if ( m_move_bell_id != -1 )
                    {
                        Vector3 bell_hotspot = ComputeHotspot( "RIDE_BELL", m_hand_pos );
                        Elronia2.GetInstance().EditKit( m_move_command, m_move_bell_id, m_hand_pos, m_hand_rot, m_foot_pos, m_foot_rot, bell_hotspot, 0.0f, null, null );
                    }
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Uses id -1 when nothing is selected. Pedal and bell selections are highlighted green, others
    /// red-orange. Hit-to-place is disabled for kick, pedal and custom-foot names.
    /// </summary>
    void UpdateSelection( bool update_highlight = true )
    {
        var no_selection = m_drum_idx == -1;
        int id = no_selection? -1 : m_drumkit.GetIds()[m_drum_idx];
        var piece_name = m_drumkit.GetName( id, false );

        if ( update_highlight )
        {
            Color color = piece_name.Contains("Pedal") || piece_name.Contains("Bell") ? Color.green : new Color(1.0f,29.0f/255,0);
            m_highlight_mat.SetColor( "_EmissionColor", color );
            m_drumkit.HighlightDrum( id, m_highlight_mat );
        }

        m_selected_piece_text.text = no_selection ? "<No selection>" : piece_name;
        m_edit_piece_button.interactable = !no_selection;
        m_remove_piece_button.interactable = !no_selection;
        m_hit_to_place_button.interactable = !no_selection && !piece_name.Contains("Kick") && !piece_name.Contains("Pedal") && !piece_name.Contains("Custom Foot");
    }

    /// <summary>
    /// Cycles through the pieces with -1 (no selection) as one extra stop. For 3 pieces, pressing
    /// left runs -1 → 2 → 1 → 0 → -1.
    /// </summary>
    public void SelectPreviousPiece()
    {
        List<int> ids = m_drumkit.GetIds();
        if ( ids.Count == 0 )
            return;
        if ( m_drum_idx == -1 )
            m_drum_idx = ids.Count - 1;
        else if ( m_drum_idx == 0 )
            m_drum_idx = -1;
        else
            --m_drum_idx;
        UpdateSelection();
    }

    /// <summary>
    /// For 3 pieces, pressing right runs -1 → 0 → 1 → 2 → -1. Both cycling methods do nothing on an
    /// empty kit.
    /// </summary>
    public void SelectNextPiece()
    {
        List<int> ids = m_drumkit.GetIds();
        if ( ids.Count == 0 )
            return;
        if ( m_drum_idx == -1 )
            m_drum_idx = 0;
        else if ( m_drum_idx == ids.Count-1 )
            m_drum_idx = -1;
        else
            ++m_drum_idx;
        UpdateSelection();
    }

    /// <summary>
    /// Builds a default pose for a new piece of the given type and adds it through EditKit. A ride
    /// also gets its bell. The new piece is selected a couple of frames later through
    /// m_newly_added_piece_id.
    /// </summary>
    void AddPiece( DrumType type )
    {
        Vector3 pos = Vector3.up*0.1f; // 10cm up from floor, directly between player's feet
        Vector3 foot_pos = Vector3.zero;
        Vector3 foot_rot = Vector3.zero;
        Vector3 hand_rot = Vector3.zero;
        // Casting to short indexes the default .a2p table, so the type's value must be within its
        // 26 entries.
        string a2p_name = m_type_to_default_a2p[(short)type];
        bool is_footboard = type == DrumType.KICK1 || type == DrumType.KICK2 || type == DrumType.HIHATS || type == DrumType.CUSTOM_FOOT || type == DrumType.CUSTOM_HAND_AND_FOOT;
        float tilt_angle = 0.0f;
        float facing_angle_y = ComputeFacingAngle( Vector3.zero );
        if ( is_footboard )
        {
            // Lowers the foot by the kit's own height, and gives footboard pieces a pedal-style
            // facing with no tilt.
            foot_pos.y -= m_drumkit.transform.position.y;
            facing_angle_y = 180.0f - facing_angle_y * FACING_FACTOR;
        }
        else
        {
            bool is_rack_tom_or_china = type == DrumType.RACK_TOM_8 || type == DrumType.RACK_TOM_10 || type == DrumType.RACK_TOM_12 || type == DrumType.CHINA;
            tilt_angle = ComputeTiltAngle(pos, is_rack_tom_or_china);
        }
        hand_rot = new Vector3( tilt_angle, facing_angle_y, 0 );
        foot_rot = hand_rot;
        MarkUnsavedChanges();
        Vector3 hotspot = ComputeHotspot( type.ToString(), pos );
        int new_key = Elronia2.GetInstance().EditKit( EditKitCommand.COMMAND_ADD, (short)type, pos, hand_rot, foot_pos, foot_rot, hotspot, 0.0f, a2p_name, null ); // dynamically allocates and loads new piece
        if ( type == DrumType.RIDE )
        {
            Vector3 bell_hotspot = ComputeHotspot( "RIDE_BELL", pos );
            Elronia2.GetInstance().EditKit( EditKitCommand.COMMAND_ADD, (short)DrumType.RIDE_BELL, pos, hand_rot, foot_pos, foot_rot, bell_hotspot, 0.0f, a2p_name, null ); // dynamically allocates and loads new piece
            // Rebuilds the bell-to-ride map so that GetBellId and GetRideId can pair the new ride
            // and bell.
            m_drumkit.UpdateBellToRideMap();
        }
        m_newly_added_piece_id = -new_key; // negative means added in frame, positive means is ready to be selected in frame
    }

    public void AddPiecePressed( GameObject go )
    {
        PopupOpener opener = go.GetComponent<PopupOpener>();
        GameObject popup = opener.Open();
        var add_piece_popup = popup.GetComponent<AddPiecePopup>();  
        add_piece_popup.SetCallback( new AddPiecePopup.AddPieceCallback( AddPiece ) );
    }

    /// <summary>
    /// Reads the name before clearing the selection, so UpdateSelection never indexes the removed
    /// piece. It removes the ride or bell partner as well.
    /// </summary>
    public void RemovePiecePressed()
    {
        if ( m_drum_idx == -1 )
            return;
        int id = Mathf.Abs( m_drumkit.GetIds()[m_drum_idx] );
        string name = m_drumkit.GetName( id, true );
        m_drum_idx = -1;
        UpdateSelection();
        int bell_id = -1;
        if ( name.StartsWith( "RIDE_BELL" ) )
            bell_id = m_drumkit.GetRideId( id );
        else if ( name.StartsWith( "RIDE" ) )
            bell_id = m_drumkit.GetBellId( id );
        MarkUnsavedChanges();
        Elronia2.GetInstance().EditKit( EditKitCommand.COMMAND_REMOVE, id, new Vector3(), new Vector3(), new Vector3(), new Vector3(), new Vector3(), 0.0f, null, null );
        if ( bell_id != -1 )
            Elronia2.GetInstance().EditKit( EditKitCommand.COMMAND_REMOVE, bell_id, new Vector3(), new Vector3(), new Vector3(), new Vector3(), new Vector3(), 0.0f, null, null );
    }

    public void EditPiecePressed( GameObject go )
    {
        // No popup if nothing selected
        if ( m_drum_idx == -1 )
            return;
        List<int> ids = m_drumkit.GetIds();
        // The popup receives the signed id so it can tell a footboard selection apart. It also
        // gets the save button and name label so it can flag unsaved changes.
        int orig_key = Mathf.Abs( ids[m_drum_idx] ); 
        string name = m_drumkit.GetName( orig_key, true );

        PopupOpener opener = go.GetComponent<PopupOpener>();
        GameObject popup = opener.Open();

        var edit_piece_popup = popup.GetComponent<EditPiecePopup>();  
        edit_piece_popup.Initialize( name, ids[m_drum_idx], m_save_button_bg, m_drumkit_name_text );
    }

    /// <summary>
    /// Uses a fixed perspective pose and recomputes the camera offset. Dragging is unavailable in
    /// this view because HandleMouseDown only starts drags in the orthographic views.
    /// </summary>
    public void PerspectivePressed()
    {
        Camera cam = Camera.main;
        cam.transform.position = new Vector3( 0, 1.53f, -2.8f );
        cam.transform.rotation = Quaternion.Euler( 21.0f, 0.0f, 0.0f );
        cam.orthographic = false;
        cam.usePhysicalProperties = true;
        SetCameraOffset();

        m_perspective_button_bg.SetActive( true );
        m_top_button_bg.SetActive( false );
        m_front_button_bg.SetActive( false );
    }

    /// <summary>
    /// Widens the orthographic size on screens narrower than 16:9. For example, at 4:3 the factor
    /// is 1.778 / 1.333 ≈ 1.333, giving a size of about 1.067.
    /// </summary>
    float GetOrthoSizeFactor()
    {
        float ratio = (float)Screen.width / Screen.height;
        float desired_ratio = 16.0f / 9.0f;
        if ( ratio >= desired_ratio ) // e.g. 21:9 ultrawide
            return 1.0f;
        return desired_ratio / ratio;
    }

    /// <summary>
    /// The top view looks straight down, so HandleMouseDrag maps movement onto x and z.
    /// </summary>
    public void TopPressed()
    {
        Camera cam = Camera.main;
        cam.transform.position = new Vector3( 0.1f, 3.0f, -0.05f );
        cam.transform.rotation = Quaternion.Euler( 90.0f, 0.0f, 0.0f );
        cam.orthographic = true;
        cam.orthographicSize = 0.8f * GetOrthoSizeFactor(); 
        m_topdown = true;

        m_perspective_button_bg.SetActive( false );
        m_top_button_bg.SetActive( true );
        m_front_button_bg.SetActive( false );
    }

    /// <summary>
    /// The front view looks along +z, so HandleMouseDrag maps movement onto x and height.
    /// </summary>
    public void FrontPressed()
    {
        Camera cam = Camera.main;
        cam.transform.position = new Vector3( 0.1f, 0.6f, -3.0f );
        cam.transform.rotation = Quaternion.Euler( 0.0f, 0.0f, 0.0f );
        cam.orthographic = true;
        cam.orthographicSize = 0.8f * GetOrthoSizeFactor(); 
        m_topdown = false;

        m_perspective_button_bg.SetActive( false );
        m_top_button_bg.SetActive( false );
        m_front_button_bg.SetActive( true );
    }

    /// <summary>
    /// EditKit_SaveA2k returns -1 when the name clashes with a preset. In that case
    /// m_last_saved_kit and the unsaved flag stay as they were, but m_save_as_name already holds
    /// the new name.
    /// </summary>
    void SaveDrumkit( string name )
    {
        m_save_as_name = name + ".a2k";

        if ( Elronia2.GetInstance().EditKit_SaveA2k( m_save_as_name, m_a2s_name ) == -1 )
        {
            PopupOpener opener = m_message_box_popup.GetComponent<PopupOpener>();
            GameObject popup = opener.Open();
            MessageBoxPopup mbp = popup.GetComponent<MessageBoxPopup>();
            mbp.SetText( "Warning: drum kit name cannot be the same as a preset kit. Please re-save under a different name." );
            return;
        }
        m_last_saved_kit = m_save_as_name;
        m_save_button_bg.SetActive( false );
        m_drumkit_name_text.text = "\"" + name + "\"";
    }

    public void SaveAsPressed( GameObject go )
    {
        PopupOpener opener = go.GetComponent<PopupOpener>();
        GameObject popup = opener.Open();
        var save_drumkit_popup = popup.GetComponent<SaveDrumkitPopup>();  
        save_drumkit_popup.SetCallback( new SaveDrumkitPopup.SaveDrumkitCallback( SaveDrumkit ) );
        // Strips the 4-character extension to prefill the name box.
        string default_name = m_save_as_name.Substring( 0, m_save_as_name.Length - 4 );
        save_drumkit_popup.Initialize( default_name );
    }

    /// <summary>
    /// Snapshots the selected piece and turns off the hand distance check while waiting for hits.
    /// OK and Cancel both turn the check back on.
    /// </summary>
    public void HitToPlacePressed()
    {
        PrepareToMovePiece();

        Elronia2.GetInstance().SetCheckHandDistance( false );
        m_waiting_for_hit = true;

        PopupOpener opener = m_message_box_popup.GetComponent<PopupOpener>();
        GameObject popup = opener.Open();
        MessageBoxPopup mbp = popup.GetComponent<MessageBoxPopup>();
        mbp.SetButtonConfig(MessageBoxPopup.ButtonConfig.OK_CANCEL);
        mbp.SetOkYesListener( new MessageBoxPopup.ButtonCallback( HitToPlaceOk ) );
        mbp.SetCancelNoListener( new MessageBoxPopup.ButtonCallback( HitToPlaceCancel ) );
        mbp.SetText( "Hit the air firmly with either stick to position the selected drum there. Press OK when done or Cancel to undo." );
    }

    /// <summary>
    /// Keeps whatever pose the last hit committed.
    /// </summary>
    void HitToPlaceOk()
    {
        MarkUnsavedChanges();
        Elronia2.GetInstance().SetCheckHandDistance( true );
        m_waiting_for_hit = false;
    }

    /// <summary>
    /// Recommits the snapshot pose with a recomputed hotspot, for the bell too, which undoes any
    /// hits.
    /// </summary>
    void HitToPlaceCancel()
    {
        // Just set original position/rotation before enabling check
        string name = m_drumkit.GetName( m_move_id, true );
        Vector3 hotspot = ComputeHotspot( name, m_orig_hand_pos );
        Elronia2.GetInstance().EditKit( m_move_command, m_move_id, m_orig_hand_pos, m_orig_hand_rot, m_orig_foot_pos, m_orig_foot_rot, hotspot, 0.0f, null, null );
        if ( m_move_bell_id != -1 )
        {
            Vector3 bell_hotspot = ComputeHotspot( "RIDE_BELL", m_orig_hand_pos );
            Elronia2.GetInstance().EditKit( m_move_command, m_move_bell_id, m_orig_hand_pos, m_orig_hand_rot, m_orig_foot_pos, m_orig_foot_rot, bell_hotspot, 0.0f, null, null );
        }
        Elronia2.GetInstance().SetCheckHandDistance( true );
        m_waiting_for_hit = false;
    }

    /// <summary>
    /// With unsaved changes, asks first and only calls GoHome on yes.
    /// </summary>
    public void HomePressed()
    {
        if ( m_save_button_bg.activeSelf )
        {
            PopupOpener opener = m_message_box_popup.GetComponent<PopupOpener>();
            GameObject popup = opener.Open();
            MessageBoxPopup mbp = popup.GetComponent<MessageBoxPopup>();
            mbp.SetButtonConfig(MessageBoxPopup.ButtonConfig.YES_NO);
            mbp.SetOkYesListener( new MessageBoxPopup.ButtonCallback( GoHome ) );
            mbp.SetText( "Warning: this drum kit has unsaved changes. Are you sure you want to leave the drum kit editor?" );
            return;
        }

        GoHome();
    }

    /// <summary>
    /// Reloads the last saved kit before leaving, so the edits are discarded.
    /// </summary>
    void GoHome()
    {
        if ( m_save_button_bg.activeSelf ) // unsaved changes
        {
            // Reload the last saved kit
            Elronia2.GetInstance().SetDrumkit( null );
            Elronia2.GetInstance().LoadDrumkit( m_last_saved_kit );
        }
        GetComponent<SceneFader>().FadeToScene();
    }

    void Awake()
    {
        // Scale canvas matching WIDTH below 16:9, HEIGHT otherwise
        float ratio = (float)Screen.width / Screen.height;
        float desired_ratio = 16.0f / 9.0f;
        // Matches width on screens narrower than 16:9 and height otherwise.
        m_canvas_scaler.matchWidthOrHeight = ( ratio < desired_ratio ) ? 0f : 1f;

        // When the screen is wider than 16:9 (e.g. 21:9 ultrawide), fit the camera vertically to a 16:9 sensor
        if ( ratio > desired_ratio )
        {
            Camera.main.gateFit = Camera.GateFitMode.Vertical;
            // For example, a sensor 36 wide gets a height of 36 / 1.778 = 20.25.
            Camera.main.sensorSize = new Vector2(Camera.main.sensorSize.x, Camera.main.sensorSize.x / desired_ratio);
        }

        // reset music/metronome for the rare case player changes drum kit while music is being played
        MusicPanel.ResetStatics( false );
        MetronomePanel.ResetStatics();
    }

    void Start()
    {
        DelayedStart();
    }

    void Update()
    {
        // The static ready flag holds off the rest of Update until this scene has started, the kit
        // has loaded and voice loading has reached 100.
        if ( ! SceneFader.s_ready_to_go )
        {
            if (!m_did_start || Elronia2.GetInstance().IsDrumkitLoading() || Elronia2.GetInstance().GetVoiceLoadingProgress() != 100)
                return;
            SceneFader.s_ready_to_go = true;
        }

        // Losing the connection fades out of the scene.
        if (!Elronia2.GetInstance().IsConnected())
        {
            GetComponent<SceneFader>().FadeToScene();
        }
        else if (Input.GetKeyDown(KeyCode.Escape))
        {
            // Escape leaves as Home does: unsaved changes are asked about first
            HomePressed();
        }

        int voice_progress = Elronia2.GetInstance().GetVoiceLoadingProgress();
        if (voice_progress != 100)
        {
            m_spinner.SetActive(true);
            m_spinner_text.SetActive(true);
            m_spinner_text.GetComponent<TMP_Text>().text = voice_progress + "%";
            m_spinner.transform.Rotate(0f, 0f, Constants.SPINNER_ROTATION_SPEED * Time.deltaTime);
        }
        else
        {
            m_spinner.SetActive(false);
            m_spinner_text.SetActive(false);
        }

        // fps counter
        float alpha = 0.1f; // 10% weight to new values, 90% historical values
        // Starts from 0, so the first frame shows a high value. For example, a dt of 0.016 gives
        // 0.0016, shown as 625.0 until the average settles.
        m_fps_dt += (Time.deltaTime - m_fps_dt) * alpha;

        m_text.text = "FPS: " + (1.0f/m_fps_dt).ToString("0.0");

        // hotspot vizualisation
        bool show_hotspots = Elronia2.GetInstance().GetShowHotspots();
        m_hotspot_viz_lh.sphere.transform.parent.gameObject.SetActive(show_hotspots);
        if (show_hotspots)
        {
            UpdateHotspotViz( m_hotspot_viz_lh, Elronia2.GetInstance().GetLeftStickPos() );
            UpdateHotspotViz( m_hotspot_viz_rh, Elronia2.GetInstance().GetRightStickPos() );
        }

        // If newly added piece is ready, select it
        if ( m_newly_added_piece_id != INVALID_PIECE_ID )
        {
            // Positive means the key is ready to be looked up; negative means it was added this
            // frame and is flipped to be checked next frame.
            if ( m_newly_added_piece_id >= 0 )
            {
                List<int> ids = m_drumkit.GetIds();
                for( int i = 0; i < ids.Count; i++ )
                {
                    if ( m_newly_added_piece_id == ids[ i ] ) 
                    {
                        m_drum_idx = i;
                        break;
                    }
                }
                UpdateSelection();
                m_newly_added_piece_id = INVALID_PIECE_ID;
            }
            else
                m_newly_added_piece_id = -m_newly_added_piece_id;
        }

        // Don't handle keyboard shortcuts while a text input field has focus
        bool text_input_focus = false;
        var go = EventSystem.current.currentSelectedGameObject;
        if ( go != null && go.GetComponentInChildren<TMP_InputField>() != null )
            text_input_focus = true;

        // Camera and selection shortcuts are off during a drag so the move state stays consistent.
        if ( !m_is_dragging && !text_input_focus )
        {
            // Toggle camera view
            if ( Input.GetKeyDown( KeyCode.Space ) )
            {
                if ( Camera.main.orthographic )
                {
                    if ( m_topdown )
                        FrontPressed();
                    else
                        PerspectivePressed();
                }
                else
                    TopPressed();
            }

            // Select piece up/down
            if ( Input.GetKeyDown( KeyCode.LeftArrow ) )
                SelectPreviousPiece();
            else if ( Input.GetKeyDown( KeyCode.RightArrow ) )
                SelectNextPiece();
        }

        // Move selected piece by clicking on it
        if ( Input.GetMouseButtonDown( 0 ) )
            HandleMouseDown();
        else if ( Input.GetMouseButtonUp( 0 ) )
            HandleMouseUp();

        if ( m_is_dragging )
            HandleMouseDrag();

        if ( m_waiting_for_hit )
            HandlePlaceToHit();
    }

    private void OnDestroy()
    {
        // Clears the callback so the singleton does not call BeginDrumkit on a destroyed
        // component.
        Elronia2.GetInstance().SetBeginDrumkitCallback( null );
    }
}
