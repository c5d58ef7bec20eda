/*
 * Draws a drum kit as stacked 2D sprite images on a UI canvas and animates them from drum hits,
 * foot pedals and hihat openness. LoadDrumkit reads a binary A2S kit file into background and
 * atlas textures, an array of sprite groups and a drum-id-to-group table, and creates one RawImage
 * per group. Hits, chokes and pedal input only change each group's position and velocity. Every
 * frame, Update integrates the spring and pedal motion and picks the atlas sprite that matches
 * each group's displacement. AddSticks has to run before LoadDrumkit, because loading colours the
 * stick materials; BeginDrumkit calls them in that order.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Sprite-mode drum kit. The abstract hand and foot drum callbacks do nothing here, and all
/// animation state is held in the m_groups array.
/// </summary>
public class SpriteKit : BaseDrumkit
{
    public Canvas m_canvas;
    public GameObject m_left_stick_prefab;
    public GameObject m_right_stick_prefab;
    public GameObject m_snare;
    public Material m_stick_trail_material;
    public Material m_snare_head_material;

    // A2S metadata
    private int m_tex_width;
    /// <summary>
    /// Atlas size in pixels, read from the file rather than from the loaded texture. It turns
    /// sprite pixel rects into UV rects in LoadDrumkit and UpdateSprite.
    /// </summary>
    private int m_tex_height;

    // hihat top displacement (pixels when multiplied by the 'openness' %)
    private float m_hihat_disp_x;
    /// <summary>
    /// These are in the same top-down pixel space as the sprite rects, so a positive y moves the
    /// hihat top down on screen.
    /// </summary>
    private float m_hihat_disp_y;

    // background offsets (pixels) of the loaded kit, applied to every sprite
    private int m_bg_offset_x;
    private int m_bg_offset_y;

    /// <summary>
    /// Group types are cast straight from an Int32 in the kit file, so this declaration order is
    /// part of the file format.
    /// </summary>
    private enum PartType
    {
        UNIFORM_SPRING,      // floor toms
        NON_UNIFORM_SPRING,  // snare, hitom, lotom
        PEDAL,               // clutch
        BEATER,              // kick
        HIHAT_BOTTOM,        // static hihat
        HIHAT_TOP,           // moving hihat
        HIHAT_CLUTCH,        // static hihat
        FOOT                 // foot
    };

    /// <summary>
    /// Both rects are in top-down pixels. The on-screen rect uses a 1920x1080 reference frame that
    /// CreateImage and UpdateSprite scale to the real screen.
    /// </summary>
    private struct Sprite
    {
        public int x, y, w, h;     // rect within source atlas
        public int rx, ry, rw, rh; // the rect to draw on-screen
    };

    /// <summary>
    /// Kept by value in m_groups and always changed through a ref to the array element, so the
    /// changes stay in the array.
    /// </summary>
    private struct SpriteGroup
    {
        public Sprite[] sprites;  // stack of sprites that make up the complete part
        public int rx, ry, rw, rh; // rect of whole part in screen space

        // animation
        public PartType type;
        /// <summary>
        /// HIHAT_BOTTOM reads its linked group's displacement, FOOT and BEATER read their linked
        /// pedal, and HitDrum redirects a pedal hit to its linked group.
        /// </summary>
        public int link_idx;     // snare_top -> snare_bottom, pedal -> foot
        public float stiffness;  // 'omega'
        public float damping;    // fraction of 'omega'
        public float max_disp;   // displacement in the range [-max_disp, max_disp]
        public float impulse;    // impulse from hits [0,1]
        /// <summary>
        /// For spring types this is clamped to [-max_disp, max_disp]. For PEDAL it is a 0..1 travel
        /// fraction that FOOT and BEATER use directly as a sprite fraction.
        /// </summary>
        public float pos;        // displacement in the range
        public float vel;

        // hihat controller
        public RectTransform rt;         // transform and image components
        public RawImage ri;
        /// <summary>
        /// Set only while a ChokeDecay coroutine is running for this group, so a new choke or hit
        /// can stop it first.
        /// </summary>
        public Coroutine choke_coroutine;

        // manual animation
        public bool pedal_active;
        /// <summary>
        /// pedal_active is rewritten on every MoveFeet call. foot_y is the latest foot height, and
        /// prev_y plus have_prev_y let Update turn absolute heights into per-frame deltas.
        /// </summary>
        public bool have_prev_y;
        public float foot_y;
        public float prev_y;
    };

    /// <summary>
    /// Null while no kit is loaded; every per-frame and input method returns early in that case.
    /// </summary>
    private SpriteGroup[] m_groups;
    /// <summary>
    /// Maps a drum id to a group index. A negative entry marks the moving hihat cymbal, and its
    /// absolute value is the group.
    /// </summary>
    private int[] m_id_to_group_idx;
    /// <summary>
    /// One openness value shared by every hihat group, because SetHihatOpenness ignores the id.
    /// </summary>
    private float m_openness;

    /// <summary>
    /// Property IDs are computed once so MoveSticks can set the snare head's stick vectors every
    /// frame without string lookups.
    /// </summary>
    private readonly int m_shader_prop_la = Shader.PropertyToID("_la");
    private readonly int m_shader_prop_lb = Shader.PropertyToID("_lb");
    private readonly int m_shader_prop_ra = Shader.PropertyToID("_ra");
    private readonly int m_shader_prop_rb = Shader.PropertyToID("_rb");

    private GameObject m_left_stick;
    private GameObject m_right_stick;
    private GameObject m_left_trail;
    private GameObject m_right_trail;

    private Texture m_bg_tex;
    private Texture m_sprites_tex;

    private static Texture s_main_menu_blurry_bg_tex;
    private static Texture s_meshkit_blurry_bg_tex;
    /// <summary>
    /// Holds the menu blur image from the currently loaded kit file. It is owned here and destroyed
    /// by UnloadDrumkit and OnDestroy.
    /// </summary>
    private static Texture s_blurry_bg_tex;

    public static void SetBlurryBackgrounds(Texture main_menu_tex, Texture meshkit_tex)
    {
        s_main_menu_blurry_bg_tex = main_menu_tex;
        s_meshkit_blurry_bg_tex = meshkit_tex;
    }

    /// <summary>
    /// The main_menu scene always gets its own texture. Other scenes prefer the kit's blur image
    /// and fall back to the mesh-kit one.
    /// </summary>
    public static Texture GetBlurryBackground()
    {
        if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "main_menu")
            return s_main_menu_blurry_bg_tex;
        else if (s_blurry_bg_tex != null)
            return s_blurry_bg_tex;
        else
            return s_meshkit_blurry_bg_tex;
    }

    /// <summary>
    /// Idempotent: the left stick stands for the whole set, so calling it again after Start or
    /// BeginDrumkit creates nothing new.
    /// </summary>
    public void AddSticks()
    {
        if (m_left_stick != null)
            return;

        // Instatiate transform-only game objects containing only the stick meshes
        m_left_stick = Instantiate(m_left_stick_prefab);
        m_left_stick.transform.SetParent(gameObject.transform, false);
        m_left_stick.name = "Left_stick";
        
        m_right_stick = Instantiate(m_right_stick_prefab);
        m_right_stick.transform.SetParent(gameObject.transform, false);
        m_right_stick.name = "Right_stick";

        // Instantiate trails
        m_left_trail = new GameObject();
        m_left_trail.name = "Left_stick_trail";
        // The trails are not parented to the kit. Each one only holds the transform of its stick
        // to follow.
        m_left_trail.hideFlags = HideFlags.HideInHierarchy;
        StickTrail leftTrail = m_left_trail.AddComponent<StickTrail>();
        leftTrail.m_stick_transform = m_left_stick.transform;
        leftTrail.m_material = m_stick_trail_material;

        m_right_trail = new GameObject();
        m_right_trail.name = "Right_stick_trail";
        m_right_trail.hideFlags = HideFlags.HideInHierarchy;
        StickTrail rightTrail = m_right_trail.AddComponent<StickTrail>();
        rightTrail.m_stick_transform = m_right_stick.transform;
        rightTrail.m_material = m_stick_trail_material;
    }

    void Start()
    {
        AddSticks();
    }

    void Update()
    {
        if (MovieRecorder.SkipUpdate())
            return;

        if (m_groups == null)
            return;

        // ODE solver for the physics: the wobbling hit animation
        for (int i = 0; i < m_groups.Length; ++i)
        {
            // A ref is taken so the integration writes back into the array element instead of a
            // copy.
            ref SpriteGroup g = ref m_groups[i];
            if (g.type == PartType.UNIFORM_SPRING || g.type == PartType.NON_UNIFORM_SPRING || g.type == PartType.HIHAT_TOP)
            {
                float damping = g.damping;

                // Simple idea to add a bit more of a splashing sound whenever the hihat top
                // is struck. Sounds ok-ish, but not super realistic. For example, we don't
                // want the difference in sound if you strike between the two cymbals.
                if (g.type == PartType.HIHAT_TOP)
                {
                    if (m_openness <= 0.65f)
                    {
                        float frac = m_openness / 0.65f;
                        // At openness 0 the damping is five times the file value, and from 0.65
                        // upward it is unchanged. For example, openness 0.325 gives frac 0.5 and a
                        // multiplier of 2.5 + 0.5 = 3, so a nearly closed hihat settles faster.
                        damping *= 5 * (1 - frac) + frac;
                    }
                }

                // Damped spring stepped with semi-implicit Euler: velocity is updated first, and
                // the new velocity then moves the position.
                float accel = -g.stiffness * g.pos - damping * g.vel;
                g.vel += accel * Time.deltaTime;
                g.pos += g.vel * Time.deltaTime;
                // The clamp keeps the later sprite fraction inside 0..1 while velocity is left as
                // is, so a hard hit pins the part at its extreme until the spring pulls it back.
                if (g.pos < -g.max_disp)
                    g.pos = -g.max_disp;
                else if (g.pos > g.max_disp)
                    g.pos = g.max_disp;
            }
            else if (g.type == PartType.PEDAL)
            {
                if (g.pedal_active)
                {
                    if (!g.have_prev_y)
                    {
                        // The first frame of foot contact only records a baseline, so the pedal
                        // does not jump to the foot's absolute height.
                        g.prev_y = g.foot_y;
                        g.have_prev_y = true;
                    }
                    else
                    {
                        // Half of the foot's vertical movement since the last frame is added,
                        // clamped to 0..1. A foot rise of 0.2 moves the pedal by 0.1.
                        g.pos += (g.foot_y - g.prev_y) * 0.5f;
                        g.pos = Mathf.Clamp01(g.pos);
                        g.prev_y = g.foot_y;
                    }
                    g.vel = 0;
                }
                else
                {
                    // Without a foot, the pedal springs back toward a rest travel of 0.2 with
                    // fixed stiffness 60 and damping 4. This path does not clamp pos.
                    float accel = -60 * (g.pos - 0.2f) - 4 * g.vel;
                    g.vel += accel * Time.deltaTime;
                    g.pos += g.vel * Time.deltaTime;
                    g.have_prev_y = false;
                }
            }
        }

        // change the texture of each sprite based on the displacement
        for (int i = 0; i < m_groups.Length; ++i)
        {
            ref SpriteGroup g = ref m_groups[i];
            switch (g.type)
            {
                case PartType.UNIFORM_SPRING:
                {
                    // Maps displacement to 0..1. With max_disp 2, pos -2 gives 0, pos 0 gives 0.5
                    // and pos 2 gives 1.
                    float frac = (g.pos - -g.max_disp) / (g.max_disp - -g.max_disp);
                    int si = GetSpriteIndexUniform(in g, frac);
                    UpdateSprite(ref g, si);
                    break;
                }
                case PartType.NON_UNIFORM_SPRING:
                {
                    float frac = (g.pos - -g.max_disp) / (g.max_disp - -g.max_disp);
                    int si = GetSpriteIndexNonUniform(in g, frac);
                    UpdateSprite(ref g, si);
                    break;
                }
                case PartType.HIHAT_TOP:
                {
                    float frac = (g.pos - -g.max_disp) / (g.max_disp - -g.max_disp);
                    int si = GetSpriteIndexNonUniform(in g, frac);
                    UpdateSprite(ref g, si, m_openness);
                    break;
                }
                case PartType.HIHAT_BOTTOM:
                {
                    float frac = 0.5f; // if hihat open, the lower hihat sprite is the 'center' one
                    // Reads a copy of the top group; this case only needs its displacement.
                    SpriteGroup hihat_top_g = m_groups[g.link_idx];
                    if (m_openness <= 0.65f)
                    {
                        float openness_frac = m_openness / 0.65f;
                        float pseudo_frac = (hihat_top_g.pos - -hihat_top_g.max_disp) / (hihat_top_g.max_disp - -hihat_top_g.max_disp);

                        // Simple idea to add a bit of asymmetry to the sticking animation for closed hihats.
                        // Would look better to modify the sprites' z-coordinates with the hihat bot intersecting
                        // the hihat top perla. Even better would be to blend between spritesheets depending on
                        // the displacement.
                        //
                        //                   /
                        //          ______  /      -----
                        //         /      \/      /
                        // ______ /              /       _________
                        //
                        frac = pseudo_frac * (1 - openness_frac) + 0.5f * openness_frac;
                    }
                    int si = GetSpriteIndexNonUniform(in g, frac);
                    // The bottom cymbal gets no openness shift; only the top and the clutch move
                    // by the hihat displacement.
                    UpdateSprite(ref g, si, 0.0f);
                    break;
                }
                case PartType.HIHAT_CLUTCH:
                {
                    // skip the usual updating and calculation
                    // and set the position to be at the 'openness' setting
                    UpdateSprite(ref g, 0, m_openness);
                    break;
                }
                case PartType.PEDAL:
                {
                    // While a foot is on the pedal, the pedal image is hidden and the linked FOOT
                    // group shows the pedal at the same travel.
                    g.ri.enabled = !g.pedal_active;

                    if (!g.ri.enabled)
                        break;

                    int si = GetSpriteIndexUniform(in g, g.pos);
                    UpdateSprite(ref g, si);
                    break;
                }
                case PartType.FOOT:
                {
                    g.ri.enabled = m_groups[g.link_idx].pedal_active;

                    if (!g.ri.enabled)
                        break;

                    int si = GetSpriteIndexUniform(in g, m_groups[g.link_idx].pos);
                    UpdateSprite(ref g, si);
                    break;
                }
                case PartType.BEATER:
                {
                    // The kick beater has no physics of its own. It shows the sprite for its
                    // linked pedal's travel fraction.
                    int si = GetSpriteIndexUniform(in g, m_groups[g.link_idx].pos);
                    UpdateSprite(ref g, si);
                    break;
                }
            }
        }
    }

    void OnDestroy()
    {
        // The blurry background is static, so destroying this kit also clears it for
        // GetBlurryBackground.
        if (s_blurry_bg_tex != null)
        {
            Destroy(s_blurry_bg_tex);
            s_blurry_bg_tex = null;
        }
        // the kit's background and sprite atlas were made at load, so they go with the kit
        if (m_bg_tex != null)
            Destroy(m_bg_tex);
        if (m_sprites_tex != null)
            Destroy(m_sprites_tex);
    }

    /// <summary>
    /// Places the stick and blends the hand between its "hand_american" and "hand_french" child
    /// poses by how far sideways the stick is. The left stick's x is mirrored, so both hands use
    /// the same range.
    /// </summary>
    private void UpdateStick(GameObject stick, Vector3 stick_pos, Vector3 stick_dir, Vector3 hand_dir)
    {
        stick.transform.localPosition = stick_pos;
        stick.transform.localRotation = Quaternion.LookRotation(-stick_dir);

        Transform hand = stick.transform.Find("hand");
        Transform french = stick.transform.Find("hand_french");
        Transform american = stick.transform.Find("hand_american");

        // localPosition.x: [-0.2, +0.4] => [american, french]
        float min = -0.2f;
        float max = 0.4f;
        float sign = (stick == m_left_stick) ? -1.0f : 1.0f;
        // Example: right stick at x 0.1 gives (0.1 + 0.2) / 0.6 = 0.5, and smoothstep keeps it at
        // 0.5. Positions beyond -0.2 or 0.4 clamp to the pure pose.
        float frac = Mathf.Clamp01((stick.transform.localPosition.x * sign - min) / (max - min));
        float smooth_frac = (3.0f - 2.0f * frac) * frac * frac; // smoothstep

        Vector3 local_pos = Vector3.Lerp(american.localPosition, french.localPosition, smooth_frac);
        Quaternion local_rot = Quaternion.Slerp(american.localRotation, french.localRotation, smooth_frac);
        
        hand.localPosition = local_pos;
        // The blended local rotation is turned further by the rotation from the stick direction to
        // the hand direction.
        hand.localRotation = Quaternion.FromToRotation(stick_dir, hand_dir) * local_rot;
    }

    /// <summary>
    /// Does nothing until AddSticks has created the sticks.
    /// </summary>
    public override void MoveSticks(Vector3 ls_pos, Vector3 ls_dir, Vector3 lh_dir, Vector3 rs_pos, Vector3 rs_dir, Vector3 rh_dir)
    {
        if (m_left_stick == null)
            return;

        UpdateStick(m_left_stick, ls_pos, ls_dir, lh_dir);
        UpdateStick(m_right_stick, rs_pos, rs_dir, rh_dir);

        // Snare shader needs the stick and butt positions
        m_snare_head_material.SetVector(m_shader_prop_la, m_left_stick.transform.position);
        m_snare_head_material.SetVector(m_shader_prop_lb, m_left_stick.transform.Find("butt").position);
        m_snare_head_material.SetVector(m_shader_prop_ra, m_right_stick.transform.position);
        m_snare_head_material.SetVector(m_shader_prop_rb, m_right_stick.transform.Find("butt").position);
    }

    /// <summary>
    /// Chooses, for each foot, one of two drum ids by the t value (below 0.5 takes the first), and
    /// flags that group as pressed if it is a pedal. The foot height it stores drives the pedal in
    /// Update.
    /// </summary>
    public override void MoveFeet(int lid0, int lid1, float lt, float ly, int rid0, int rid1, float rt, float ry)
    {
        if (m_groups == null)
            return;

        // Flags are cleared on every call, so a pedal stays active only while each call keeps
        // reporting a foot on it.
        for (int i = 0; i < m_groups.Length; ++i)
            m_groups[i].pedal_active = false;

        // 0xFF in either id means no drum under that foot. Both ids are range-checked, although
        // only one is used.
        if (lid0 != 0xFF && lid1 != 0xFF && lid0 < m_id_to_group_idx.Length && lid1 < m_id_to_group_idx.Length)
        {
            int gi = m_id_to_group_idx[(lt < 0.5f) ? lid0 : lid1];
            // The absolute value makes a negative moving-cymbal entry resolve to its group.
            gi = Mathf.Abs(gi);
            if (m_groups[gi].type == PartType.PEDAL)
            {
                m_groups[gi].pedal_active = true;
                m_groups[gi].foot_y = ly;
            }
        }

        if (rid0 != 0xFF && rid1 != 0xFF && rid0 < m_id_to_group_idx.Length && rid1 < m_id_to_group_idx.Length)
        {
            int gi = m_id_to_group_idx[(rt < 0.5f) ? rid0 : rid1];
            gi = Mathf.Abs(gi);
            if (m_groups[gi].type == PartType.PEDAL)
            {
                m_groups[gi].pedal_active = true;
                m_groups[gi].foot_y = ry;
            }
        }
    }

    /// <summary>
    /// Makes a canvas RawImage whose rect is given in 1920x1080 top-down pixels. It is anchored and
    /// pivoted at the bottom-left and converted to normalised units times screen scale plus offset.
    /// </summary>
    private GameObject CreateImage(string go_name, Texture tex, int rx, int ry, int rw, int rh, Rect uv_rect)
    {
        Vector2 screen_offset = Elronia2.GetInstance().GetScreenOffset();
        Vector2 screen_scale = Elronia2.GetInstance().GetScreenScale();

        // create a new go with just a transform component
        GameObject go = new GameObject(go_name);
        RectTransform go_transform = go.AddComponent<RectTransform>();
        go_transform.transform.SetParent(m_canvas.transform);
        go_transform.localRotation = Quaternion.identity;
        go_transform.localScale = Vector3.one;

        // this object will be scaled and displaced in update
        go_transform.anchorMin = Vector2.zero;
        go_transform.anchorMax = Vector2.zero;
        go_transform.pivot = Vector2.zero;
        // The y is flipped to bottom-up. Example: ry 100 and rh 200 give (1080 - 300) / 1080 ≈
        // 0.722 before scaling.
        go_transform.anchoredPosition3D = new Vector2(rx / 1920.0f, ((1080 - ry - rh) / 1080.0f )) * screen_scale + screen_offset;
        go_transform.sizeDelta = new Vector2(rw / 1920.0f, rh  / 1080.0f ) * screen_scale;
        
        RawImage t = go.AddComponent<RawImage>();
        t.texture = tex;
        t.uvRect = uv_rect;

        return go;
    }

    /// <summary>
    /// Returns a reader over the kit bytes, or null if neither source exists. The caller owns and
    /// disposes the reader.
    /// </summary>
    public static System.IO.BinaryReader OpenA2s(string a2s_name)
    {
        string path = Elronia2.GetInstance().GetPath(System.IO.Path.Combine("spritekit_cache", a2s_name));

        // try to open as an embedded resource first
        TextAsset text_asset = Resources.Load("spritekit_cache/" + System.IO.Path.GetFileNameWithoutExtension(a2s_name)) as TextAsset;
        if (text_asset != null)
            return new System.IO.BinaryReader(new System.IO.MemoryStream(text_asset.bytes));

        // open normally
        if (System.IO.File.Exists(path))
            return new System.IO.BinaryReader(System.IO.File.Open(path, System.IO.FileMode.Open));

        Debug.Log("File/resource not found: " + path);

        return null;
    }

    /// <summary>
    /// Reads the A2S fields strictly in file order, since each read depends on the previous one
    /// ending at the right byte. It then builds the background and sprite images and applies the
    /// stick colours and snare placement. It returns false only when the file is missing or the
    /// signature does not match. Any kit already loaded is unloaded first, so a failed load leaves
    /// no kit.
    /// </summary>
    public bool LoadDrumkit(string a2s_name)
    {
        UnloadDrumkit();

        using System.IO.BinaryReader br = OpenA2s(a2s_name);
        if (br == null)
            return false;

        // combine four individual byte reads (which is slow) into a single
        // memory read followed by four register comparisons
        byte[] sig = br.ReadBytes(4);
        if (sig[0] != 'A' || sig[1] != '2' || sig[2] != 'S' || sig[3] != '0')
        {
            br.Close();
            return false;
        }

        // flags
        bool has_background_frost_image = (br.ReadByte() != 0);
        bool has_menu_blur_image        = (br.ReadByte() != 0);
        bool has_individual_bg_offsets  = (br.ReadByte() != 0);

        // The frost image is not used here; its length prefix lets the reader skip over it.
        if (has_background_frost_image)
        {
            int num_bytes = br.ReadInt32();
            br.BaseStream.Seek(num_bytes, System.IO.SeekOrigin.Current);
        }

        if (has_menu_blur_image)
        {
            // The blur image goes into the static texture that GetBlurryBackground returns outside
            // the main menu.
            int num_bytes = br.ReadInt32();
            byte[] bytes = br.ReadBytes(num_bytes);
            s_blurry_bg_tex = new Texture2D(2, 2);
            ((Texture2D)s_blurry_bg_tex).LoadImage(bytes, true);
        }

        // background image, sprite atlas
        bool do_mirror_bg = false;

        // Read background offsets (for lefties, if present)
        byte[] bg_data;
        // Left-handed players get a block chosen by the individual-offsets flag. Without it, the
        // single stored background is read and later mirrored horizontally.
        if (Elronia2.GetInstance().GetLefty())
        {
            if (has_individual_bg_offsets)
            {
                // use lefty background offsets
                int bg_lefty_len = br.ReadInt32();
                bg_data = br.ReadBytes(bg_lefty_len);

                // skip righty offsets
                int bg_righty_len = br.ReadInt32();
                br.BaseStream.Seek(bg_righty_len, System.IO.SeekOrigin.Current); // skip!
            }
            else
            {
                // mirror from righty background
                int bg_righty_len = br.ReadInt32();
                bg_data = br.ReadBytes(bg_righty_len);
                do_mirror_bg = true;
            }
        }
        else
        {
            if (has_individual_bg_offsets)
            {
                // use righty background offsets
                int bg_lefty_len = br.ReadInt32();
                br.BaseStream.Seek(bg_lefty_len, System.IO.SeekOrigin.Current); // skip!
            }
            
            // righty background offsets (full if no individual bg offsets)
            int bg_righty_len = br.ReadInt32();
            bg_data = br.ReadBytes(bg_righty_len);
        }

        // The 2x2 size is only a placeholder. LoadImage resizes the texture to the encoded image
        // and, with the second argument true, frees the CPU copy.
        m_bg_tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
        ((Texture2D)m_bg_tex).LoadImage(bg_data, true);

        int sprites_len = br.ReadInt32();
        byte[] sprites_data = br.ReadBytes(sprites_len);
        m_sprites_tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        // Point filtering and clamping keep neighbouring atlas sprites from bleeding into each
        // other.
        m_sprites_tex.filterMode = FilterMode.Point;
        m_sprites_tex.wrapMode = TextureWrapMode.Clamp;
        ((Texture2D)m_sprites_tex).LoadImage(sprites_data, true);

        m_tex_width = br.ReadInt32();
        m_tex_height = br.ReadInt32();

        // Offsets are stored as floats and truncated to whole pixels, so 12.7 becomes 12.
        int righty_offset_x = (int)br.ReadSingle();
        int righty_offset_y = (int)br.ReadSingle();
        int lefty_offset_x  = (int)br.ReadSingle();
        int lefty_offset_y  = (int)br.ReadSingle();

        m_hihat_disp_x = br.ReadSingle();
        m_hihat_disp_y = br.ReadSingle();

        // stick color, tip color
        float lcr = br.ReadSingle();
        float lcg = br.ReadSingle();
        float lcb = br.ReadSingle();
        float ltr = br.ReadSingle();
        float ltg = br.ReadSingle();
        float ltb = br.ReadSingle();

        // snare
        bool has_snare = (br.ReadInt32() != 0);
        float sx = br.ReadSingle();
        float sy = br.ReadSingle();
        float sz = br.ReadSingle();
        float sax = br.ReadSingle();
        float say = br.ReadSingle();
        float saz = br.ReadSingle();

        // Group order matters: it is the draw order below and the numbering used by link_idx and
        // the id table.
        int num_groups = br.ReadInt32();
        m_groups = new SpriteGroup[num_groups];
        for (int i = 0; i < num_groups; ++i)
        {
            ref SpriteGroup g = ref m_groups[i];

            int num_sprites = br.ReadInt32();
            g.rx = br.ReadInt32();
            g.ry = br.ReadInt32();
            g.rw = br.ReadInt32();
            g.rh = br.ReadInt32();
            g.type = (PartType)br.ReadInt32();
            g.link_idx = br.ReadInt32();
            g.stiffness = br.ReadSingle();
            g.damping = br.ReadSingle();
            g.max_disp = br.ReadSingle();
            g.impulse = br.ReadSingle();
            // Every group starts at rest, whatever state a previous kit had.
            g.pos = 0.0f;
            g.vel = 0.0f;

            g.sprites = new Sprite[num_sprites];
            for (int j = 0; j < num_sprites; ++j)
            {
                ref Sprite s = ref g.sprites[j];
                s.x = br.ReadInt32();
                s.y = br.ReadInt32();
                s.w = br.ReadInt32();
                s.h = br.ReadInt32();
                s.rx = br.ReadInt32();
                s.ry = br.ReadInt32();
                s.rw = br.ReadInt32();
                s.rh = br.ReadInt32();
            }
        }

        // read the id - group mapping
        int id_count = br.ReadInt32();
        m_id_to_group_idx = new int[id_count];
        for (int i = 0; i < id_count; ++i)
            m_id_to_group_idx[i] = br.ReadInt32();

        br.Close();

        // create game objects for the background and the sprite groups' images

        int bg_offset_x = m_bg_offset_x = (Elronia2.GetInstance().GetLefty()) ? lefty_offset_x : righty_offset_x;
        int bg_offset_y = m_bg_offset_y = (Elronia2.GetInstance().GetLefty()) ? lefty_offset_y : righty_offset_y;

        // The background's x offset is negated, and the same negated x is applied to every sprite,
        // so the whole kit shifts together.
        GameObject bg = CreateImage("Background", m_bg_tex, -bg_offset_x, bg_offset_y, 1920, 1080, new Rect(0, 0, 1, 1));
        bg.transform.SetSiblingIndex(0); // background draws behind sprites
        if (do_mirror_bg)
            bg.GetComponent<RawImage>().uvRect = new Rect(1, 0, -1, 1);

        float uvx = 1.0f / m_tex_width;
        float uvy = 1.0f / m_tex_height;

        for (int i = 0; i < m_groups.Length; ++i)
        {
            // extract rect from middle sprite, the one representing zero displacement
            Sprite s = m_groups[i].sprites[m_groups[i].sprites.Length / 2];
            // The atlas rows count top-down but UV v counts bottom-up. With a 1024-high atlas, a
            // sprite at y 0 and h 64 starts at v = 960/1024.
            Rect uv_rect = new Rect(s.x * uvx, (m_tex_height - s.y - s.h) * uvy, s.w * uvx, s.h * uvy);

            // The first image uses the middle sprite, which is index 7 of 15, the rest pose.
            // Update replaces it on the next frame.
            GameObject go = CreateImage("Sprite" + i.ToString("00"), m_sprites_tex, s.rx - bg_offset_x, s.ry + bg_offset_y, s.rw, s.rh, uv_rect);
            m_groups[i].rt = go.GetComponent<RectTransform>();
            m_groups[i].ri = go.GetComponent<RawImage>();
            // Sibling index i+1 keeps every group above the background and in file order.
            go.transform.SetSiblingIndex(i + 1);
        }

        Color stick_color = new Color(lcr, lcg, lcb);
        Color tip_color = new Color(ltr, ltg, ltb);

        // Colours are set on shared materials, so every renderer using those materials changes
        // colour too. The hand's second material slot holds the tip colour.
        m_left_stick.GetComponent<Renderer>().sharedMaterial.SetColor("_BaseColor", stick_color);
        m_right_stick.GetComponent<Renderer>().sharedMaterial.SetColor("_BaseColor", stick_color);
        m_left_stick.transform.Find("hand").GetComponent<Renderer>().sharedMaterials[1].SetColor("_BaseColor", tip_color);
        m_right_stick.transform.Find("hand").GetComponent<Renderer>().sharedMaterials[1].SetColor("_BaseColor", tip_color);

        // snare
        m_snare.SetActive(has_snare);
        m_snare.transform.localPosition = new Vector3(sx, sy, sz);
        m_snare.transform.localRotation = Quaternion.Euler(sax, say, saz);

        return true;
    }

    /// <summary>
    /// Frees the kit's textures and images while keeping the sticks and trails, which are not
    /// children of the canvas. LoadDrumkit calls this before reading, and it is safe to call when
    /// nothing is loaded.
    /// </summary>
    public void UnloadDrumkit()
    {
        if (m_bg_tex != null)
        {
            // The second argument allows destroying these runtime textures right away, before the
            // new ones are created.
            DestroyImmediate(m_bg_tex, true);
            m_bg_tex = null;
        }

        if (s_blurry_bg_tex != null)
        {
            DestroyImmediate(s_blurry_bg_tex, true);
            s_blurry_bg_tex = null;
        }

        if (m_sprites_tex != null)
        {
            DestroyImmediate(m_sprites_tex, true);
            m_sprites_tex = null;
        }

        // the choke decays index the groups that go here
        StopAllCoroutines();
        m_groups = null;
        m_id_to_group_idx = null;

        // destroy the background and sprite images (but not the left_stick, right_stick, etc.)
        foreach (Transform t in m_canvas.transform)
        {
            // These are the names CreateImage is given in LoadDrumkit: "Background" and "Sprite"
            // plus two digits. Destroy is deferred, so the old images stay until the end of the
            // frame.
            if (t.name.StartsWith("Background") || t.name.StartsWith("Sprite"))
                Destroy(t.gameObject);
        }
    }

    /// <summary>
    /// Splits 0..1 evenly across the sprites and clamps. With 5 sprites, frac 0.5 gives 2, frac 1.0
    /// gives 5 clamped to 4, and frac -0.1 truncates to 0.
    /// </summary>
    private int GetSpriteIndexUniform(in SpriteGroup g, float frac)
    {
        int n = g.sprites.Length;
        int si = (int)(n * frac);
        if (si < 0)
            return 0;
        else if (si >= n)
            return n - 1;
        else
            return si;
    }

    /// <summary>
    /// Gives more sprites to the middle of the displacement range. The range is split into 3*(n-6)
    /// steps, the outer steps use the two end triangles, and each step of the middle band advances
    /// one sprite.
    /// </summary>
    private int GetSpriteIndexNonUniform(in SpriteGroup g, float frac)
    {
        if (frac < 0)
            frac = 0;
        else if (frac > 0.999f)
            frac = 0.999f;

        //  n = 15            0   3   6   9   12  15  18  21  24
        // num sprites        1 1 2 2 3 3 3 2 2 1 1
        // -6 = 9             ^ ^ ^ ^ ^ ^ ^ ^ ^ ^ ^
        //                    .../6 (sprites/group)
        //                    *3    (sprites/disp_level)
        //

        int num_sprites = g.sprites.Length - 6;
        // Example with 15 sprites: num_sprites 9, rest_index 4*3-3 = 9, last_rest_index 18, and
        // pgi runs 0..26 because frac is capped at 0.999.
        int rest_index = (num_sprites / 2) * 3 - 3;
        int last_rest_index = rest_index + 9;

        // pseudo group index
        // all groups have three subgroups,
        // outer groups have one sprite per subgroup
        // inner groups have two sprites per subgroup
        int pgi = (int)(num_sprites * 3 * frac);
        // Centre band, continuing the 15-sprite case: frac 0.5 gives pgi 13 and returns 3 + 4 = 7,
        // the middle sprite, and pgi 9..17 covers sprites 3..11.
        if (pgi >= rest_index && pgi < last_rest_index)
        {
            // three center sprites with no displacement
            return (rest_index / 3) + (pgi - rest_index);
        }
        else
        {
            // two triangles
            if (pgi < rest_index)
                return (int)(num_sprites * frac);
            else
                return 6 + (int)(num_sprites * frac);
        }
    }

    /// <summary>
    /// Moves and resizes the group's image to sprite si and points its UVs at that atlas rect.
    /// openness shifts it by the hihat displacement; callers other than the hihat top and clutch
    /// pass 0.
    /// </summary>
    private void UpdateSprite(ref SpriteGroup g, int si, float openness = 0.0f)
    {
        Vector2 screen_offset = Elronia2.GetInstance().GetScreenOffset();
        Vector2 screen_scale = Elronia2.GetInstance().GetScreenScale();
        bool lefty = Elronia2.GetInstance().GetLefty();
        float uvx = 1.0f / m_tex_width;
        float uvy = 1.0f / m_tex_height;

        Sprite s = g.sprites[si];
        // This is the same x and bottom-up y CreateImage computes, plus the openness shift.
        float dx = s.rx - m_bg_offset_x + m_hihat_disp_x * openness;
        float dy = 1080 - s.ry - m_bg_offset_y - s.rh - m_hihat_disp_y * openness;

        // Lefty mode mirrors across the 1920 width and flips the x scale about the left-edge
        // pivot. A sprite at dx 100 and width 200 moves to 1820 and draws over 1620..1820.
        if (lefty)
            dx = -dx + 1920;

        g.rt.anchoredPosition3D = new Vector2(dx / 1920, dy / 1080) * screen_scale + screen_offset;
        g.rt.sizeDelta = new Vector2(s.rw / 1920.0f, s.rh / 1080.0f) * screen_scale;
        g.rt.localScale = new Vector3(lefty ? -1 : 1, 1, 1);
        g.ri.uvRect = new Rect(s.x * uvx, (m_tex_height - s.y - s.h) * uvy, s.w * uvx, s.h * uvy);
    }

    /// <summary>
    /// AddSticks runs first because LoadDrumkit colours the stick materials.
    /// </summary>
    public override void BeginDrumkit(string a2s_name)
    {
        AddSticks();
        LoadDrumkit(a2s_name);
    }

    public override void AddHandDrum(int id, DrumType type, Vector3 hand_pos, Quaternion hand_rot)
    {
        // No abstract drumkit in sprite mode
    }

    public override void AddFootDrum(int id, DrumType type, Vector3 foot_pos, Quaternion foot_rot)
    {
        // No abstract drumkit in sprite mode
    }

    public override void AddHandAndFootDrum(int id, DrumType type, Vector3 hand_pos, Quaternion hand_rot, Vector3 foot_pos, Quaternion foot_rot)
    {
        // No abstract drumkit in sprite mode
    }

    public override void EndDrumkit()
    {
        // No abstract drumkit in sprite mode
    }

    /// <summary>
    /// Turns a hit into a velocity kick on the group's spring. Moving hihat cymbal ids hit at half
    /// volume. Any other id cancels a running choke on that group, and a pedal hit is redirected to
    /// the pedal's linked group.
    /// </summary>
    public void HitDrum(int id, float vol, bool foot, bool splash)
    {
        if (m_groups == null)
            return;
        if (id >= m_id_to_group_idx.Length)
            return;

        int gi = m_id_to_group_idx[id];
        if (gi < 0)
        {
            // Only the negative branch skips stopping the choke coroutine, so a choke keeps
            // decaying through hits on the moving cymbal.
            gi = -gi; // negative id = moving cymbal in a hi hat
            vol *= 0.5f;
        }
        else
        {
            if (m_groups[gi].choke_coroutine != null)
                StopCoroutine(m_groups[gi].choke_coroutine);
        }

        if (m_groups[gi].type == PartType.PEDAL)
        {
            gi = m_groups[gi].link_idx; // pedal -> top hihat

            // A foot on a pedal linked to the hihat top gives it a push of 10*vol only when
            // splashing, then returns. Other linked types fall through and get the normal impulse.
            if (m_groups[gi].type == PartType.HIHAT_TOP && foot)
            {
                if (splash)
                    m_groups[gi].vel += 10 * vol;
                return;
            }
        }

        ref SpriteGroup g = ref m_groups[gi];
        if (g.type == PartType.UNIFORM_SPRING || g.type == PartType.NON_UNIFORM_SPRING || g.type == PartType.HIHAT_TOP)
        {
            float impulse = g.impulse;
            if (g.type == PartType.HIHAT_TOP)
                impulse *= 0.2f + 0.8f * m_openness;

            // Only the velocity changes; Update's integration turns it into displacement on later
            // frames.
            g.vel += impulse * vol * 3;
        }
    }

    public override void HitHandDrum(int id, float vol, bool left_hand)
    {
        HitDrum(id, vol, false, false);
    }

    public override void HitFootDrum(int id, float vol, bool splash)
    {
        HitDrum(id, vol, true, splash);
    }

    public override void SetHihatOpenness(int id, float openness)
    {
        m_openness = openness;
    }

    /// <summary>
    /// Negative moving-cymbal ids are ignored. A repeated choke restarts the decay instead of
    /// running two at once.
    /// </summary>
    public override void ChokeCymbal(int id)
    {
        if (m_groups == null)
            return;
        if (id >= m_id_to_group_idx.Length)
            return;
        int gi = m_id_to_group_idx[id];
        if (gi >= 0)
        {
            if (m_groups[gi].choke_coroutine != null)
                StopCoroutine(m_groups[gi].choke_coroutine);
            m_groups[gi].choke_coroutine = StartCoroutine(ChokeDecay(gi));
        }
    }

    /// <summary>
    /// Shrinks position and velocity by exp(-10 dt) each frame while Update keeps integrating. At
    /// 60 fps that is about 0.85 per frame, until |pos| drops below 0.001.
    /// </summary>
    IEnumerator ChokeDecay(int gi)
    {
        while (true)
        {
            float m = Mathf.Exp(-10 * Time.deltaTime);
            m_groups[gi].pos *= m;
            m_groups[gi].vel *= m;
            if (Mathf.Abs(m_groups[gi].pos) < 0.001f)
                break;
            yield return null;
        }
        m_groups[gi].choke_coroutine = null;
    }

    /// <summary>
    /// Same openness shift as UpdateSprite, in scaled screen units without the screen offset. y is
    /// negated to match the bottom-up canvas.
    /// </summary>
    public Vector2 GetHihatScreenOffset()
    {
        float dx = m_hihat_disp_x * m_openness;
        float dy = m_hihat_disp_y * m_openness;

        return new Vector2(dx / 1920.0f, -dy / 1080.0f) * Elronia2.GetInstance().GetScreenScale();
    }

    /// <summary>
    /// Puts every group at rest and releases the pedals. A running choke coroutine stops on its
    /// next frame because pos is now 0.
    /// </summary>
    public override void StopAnimation()
    {
        if (m_groups == null)
            return;
        for (int i = 0; i < m_groups.Length; ++i)
        {
            ref SpriteGroup g = ref m_groups[i];
            g.pos = 0;
            g.vel = 0;
            g.pedal_active = false;
            g.have_prev_y = false;
            g.foot_y = 0;
            g.prev_y = 0;
        }
    }
}
