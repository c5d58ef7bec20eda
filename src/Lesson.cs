/*
 * Plays a paged drum lesson read from a binary file. Load reads the title, kit name, notation
 * strip data, an optional image atlas with per-image screen rects, and the page records, then
 * shows the first page through SetPage. SetPage stores the index, has UpdatePage rebuild the
 * page's images and set up the Notation component, and refreshes the navigation buttons and page
 * progress. Update runs each frame for the current page: it moves hihat-anchored images, steps the
 * notation and, on play pages, shows tempo, hit counts and a pass/fail verdict that can unlock
 * Next. Start must run before Load, since Load and SetPage write into the text and button objects
 * it creates. Layout uses a 1920x1080 reference space with a top-left origin, mapped to the canvas
 * through Elronia2's screen scale and offset.
 */
using System.Text;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.IO;
using TMPro;

/// <summary>
/// Start takes the Notation component from the same GameObject, so one must be attached alongside
/// this one.
/// </summary>
public class Lesson : MonoBehaviour
{
    public Canvas m_canvas;
    public SpriteKit m_spritekit;
    public Texture m_prev_button_tex;
    public Texture m_next_button_tex;
    public Texture m_play_button_tex;
    public Texture m_replay_button_tex;
    public Button m_home_button;
    public TMP_FontAsset m_font;

    /// <summary>
    /// Byte range inside m_strip_data holding one notation block; LoadStripCollection wraps exactly
    /// this range in a MemoryStream for Notation.Load.
    /// </summary>
    private struct StripCollection
    {
        public int data_offset;
        public int data_len;
    };
    private StripCollection[] m_strip_collections;
    private byte[] m_strip_data;

    /// <summary>
    /// Read from the file as an Int32 and cast; the value decides which fields follow in the image
    /// record and how UpdatePage and Update animate the image.
    /// </summary>
    private enum AnimationType
    {
        NONE,
        IMAGE_SEQUENCE,
        ANCHOR_TO_HIHAT,
    };
    /// <summary>
    /// idx and end_idx index m_image_infos, and the _lh variants are used when Elronia2 reports
    /// left-handed mode. end_idx, end_idx_lh and interval are only read for IMAGE_SEQUENCE.
    /// </summary>
    private struct Image
    {
        public AnimationType anim_type;
        public int idx;
        public int idx_lh;
        public int end_idx;
        public int end_idx_lh;
        public float interval;
    };
    /// <summary>
    /// rx, ry, rw and rh place the image in 1920x1080 reference pixels with a top-left origin;
    /// uv_rect is the matching atlas region in normalized UVs with a bottom-left origin.
    /// </summary>
    private struct ImageInfo
    {
        public int rx;
        public int ry;
        public int rw;
        public int rh;
        public Rect uv_rect;
    };
    private ImageInfo[] m_image_infos;
    private Texture m_images_tex;

    /// <summary>
    /// strip_collection_idx of -1 means the page has no notation, and then play stays false. The
    /// three overrides are read only for play pages; a negative required_hit_perc means the page
    /// does not gate the Next button.
    /// </summary>
    private struct Page
    {
        public int strip_collection_idx;
        public bool play;
        public float bpm_override;
        public float time_scale_override;
        public float required_hit_perc;
        public Image[] images;
        public string text;
    };
    private Page[] m_pages;

    /// <summary>
    /// Stays -1 until the first SetPage, and Update does nothing while it is -1.
    /// </summary>
    private int m_page_idx = -1;
    private Notation m_notation;
    /// <summary>
    /// Holds the current page's image objects in the same order as page.images, which lets Update
    /// index both with the same i.
    /// </summary>
    private List<GameObject> m_image_list = new List<GameObject>();

    /// <summary>
    /// Lets a reload of a lesson that uses the same kit skip LoadDrumkit.
    /// </summary>
    private string m_last_loaded_kit_name;

    public int GetNumPages()
    {
        return m_pages.Length;
    }

    public int GetPage()
    {
        return m_page_idx;
    }

    /// <summary>
    /// Out-of-range indices are ignored. Next is enabled on any page except the last, unless it is
    /// a play page with a non-negative required percentage; such a page keeps Next disabled until
    /// Update judges the run.
    /// </summary>
    public void SetPage(int page_idx)
    {
        if(page_idx >= 0 && page_idx < m_pages.Length) {
            m_page_idx = page_idx;
            UpdatePage();
            m_prev_button.interactable = m_page_idx != 0;
            m_next_button.interactable = m_page_idx != (m_pages.Length - 1) && (!m_pages[m_page_idx].play || m_pages[m_page_idx].required_hit_perc < 0.0f);
            m_page_num_text.text = (m_page_idx + 1).ToString() + " / " + m_pages.Length.ToString();
            // Example: page 3 of 12 gives 0.25, so the bar is (int)(189 * 0.25) = 47 reference
            // pixels wide.
            float page_progress = (float) (m_page_idx + 1) / (float) m_pages.Length;
            RepositionImage(m_page_progress_bar, 1703, 488, (int) (189 * page_progress), 26, new Rect(0.0f, 0.0f, 1.0f, 1.0f));

            // The Next icon previews the following page, showing the play icon when that page
            // plays. Update may later replace it with the replay icon, and NextPage reads that
            // texture back.
            int next_page_idx = page_idx + 1;
            bool next_play = (next_page_idx < m_pages.Length) && m_pages[next_page_idx].play;
            m_next_button.GetComponent<RawImage>().texture = next_play ? m_play_button_tex : m_next_button_tex;
        }
    }

    /// <summary>
    /// Returns false only when the file is absent. Every field is read in order with no length
    /// markers, so each read depends on the previous ones having consumed exactly their bytes.
    /// </summary>
    public bool Load(string lesson_file_name)
    {
        string path = Elronia2.GetInstance().GetPath("lessons/" + lesson_file_name);
        if(!File.Exists(path)) {
            return false;
        }

        using(var reader = new BinaryReader(File.Open(path, FileMode.Open))) {
            int title_len = reader.ReadInt32();
            byte[] title_buf = reader.ReadBytes(title_len);
            m_title.text = Encoding.UTF8.GetString(title_buf);

            int kit_name_len = reader.ReadInt32();
            byte[] kit_name_buf = reader.ReadBytes(kit_name_len);
            string kit_name = Encoding.UTF8.GetString(kit_name_buf);

            int num_strip_collections = reader.ReadInt32();
            m_strip_collections = new StripCollection[num_strip_collections];
            for(int i = 0; i < num_strip_collections; i++) {
                m_strip_collections[i].data_offset = reader.ReadInt32();
                m_strip_collections[i].data_len = reader.ReadInt32();
            }

            int strip_data_len = reader.ReadInt32();
            m_strip_data = reader.ReadBytes(strip_data_len);

            // When this flag is zero, m_images_tex and m_image_infos keep whatever an earlier Load
            // left in them.
            int any_images = reader.ReadInt32();
            if(any_images != 0) {
                int images_tex_len = reader.ReadInt32();
                byte[] images_tex_buf = reader.ReadBytes(images_tex_len);
                // The 2x2 size is a placeholder that LoadImage replaces with the decoded image
                // size; passing true frees the CPU copy after upload.
                m_images_tex = new Texture2D(2, 2);
                ImageConversion.LoadImage((Texture2D) m_images_tex, images_tex_buf, true);
                // These reciprocals turn atlas pixel coordinates into 0..1 UVs.
                float einv_x = 1.0f / (float) m_images_tex.width;
                float einv_y = 1.0f / (float) m_images_tex.height;

                int num_image_infos = reader.ReadInt32();
                m_image_infos = new ImageInfo[num_image_infos];
                for(int i = 0; i < num_image_infos; i++) {
                    int img_x = reader.ReadInt32();
                    int img_y = reader.ReadInt32();
                    int img_w = reader.ReadInt32();
                    int img_h = reader.ReadInt32();
                    m_image_infos[i].rx = reader.ReadInt32();
                    m_image_infos[i].ry = reader.ReadInt32();
                    m_image_infos[i].rw = reader.ReadInt32();
                    m_image_infos[i].rh = reader.ReadInt32();
                    // V is flipped because the file measures from the top and UVs from the bottom.
                    // Example: atlas height 1024, img_y 0, img_h 100 gives v = 924/1024 ≈ 0.902
                    // and height 100/1024.
                    m_image_infos[i].uv_rect = new Rect(einv_x * img_x, einv_y * (m_images_tex.height - (img_y + img_h)), einv_x * img_w, einv_y * img_h);
                }
            }

            int num_pages = reader.ReadInt32();
            m_pages = new Page[num_pages];
            for(int i = 0; i < num_pages; i++) {
                m_pages[i].strip_collection_idx = reader.ReadInt32();
                if(m_pages[i].strip_collection_idx != -1) {
                    m_pages[i].play = reader.ReadInt32() != 0;
                    if(m_pages[i].play) {
                        m_pages[i].bpm_override = reader.ReadSingle();
                        m_pages[i].time_scale_override = reader.ReadSingle();
                        m_pages[i].required_hit_perc = reader.ReadSingle();
                    }
                }

                int num_images = reader.ReadInt32();
                m_pages[i].images = new Image[num_images];
                for(int j = 0; j < num_images; j++) {
                    // The number of fields in each image record depends on its type: two indices
                    // for NONE and ANCHOR_TO_HIHAT, plus end indices and an interval for
                    // IMAGE_SEQUENCE.
                    m_pages[i].images[j].anim_type = (AnimationType) reader.ReadInt32();
                    switch(m_pages[i].images[j].anim_type) {
                        case AnimationType.NONE:
                        case AnimationType.ANCHOR_TO_HIHAT: {
                            m_pages[i].images[j].idx = reader.ReadInt32();
                            m_pages[i].images[j].idx_lh = reader.ReadInt32();
                            break;
                        }
                        case AnimationType.IMAGE_SEQUENCE: {
                            m_pages[i].images[j].idx = reader.ReadInt32();
                            m_pages[i].images[j].idx_lh = reader.ReadInt32();
                            m_pages[i].images[j].end_idx = reader.ReadInt32();
                            m_pages[i].images[j].end_idx_lh = reader.ReadInt32();
                            m_pages[i].images[j].interval = reader.ReadSingle();
                            break;
                        }
                    }
                }

                int text_len = reader.ReadInt32();
                byte[] text_buf = reader.ReadBytes(text_len);
                m_pages[i].text = Encoding.UTF8.GetString(text_buf);
            }

            // Resets the cache so the new lesson's strips are parsed even when page 0 uses the
            // same index that was last loaded.
            m_last_loaded_strip_collection_idx = -1;
            SetPage(0);

            // The drum kit is loaded only when the name changes from the last Load.
            if(kit_name != m_last_loaded_kit_name) {
                Elronia2.GetInstance().LoadDrumkit(kit_name);
                m_last_loaded_kit_name = kit_name;
            }
        }
        return true;
    }

    /// <summary>
    /// The object is created under the canvas by CreateObject; uv_rect selects the atlas region
    /// that the RawImage shows.
    /// </summary>
    public GameObject CreateImage(string go_name, Texture tex, int rx, int ry, int rw, int rh, Rect uv_rect)
    {
        var go = CreateObject(go_name, rx, ry, rw, rh);
        var image = go.AddComponent<RawImage>();
        image.texture = tex;
        image.uvRect = uv_rect;
        return go;
    }

    public GameObject CreateFullscreenImage(string go_name, Texture tex)
    {
        return CreateImage(go_name, tex, 0, 0, 1920, 1080, new Rect(0.0f, 0.0f, 1.0f, 1.0f));
    }

    /// <summary>
    /// Uses the same mapping as CreateObject. The y term (1080 - ry - rh) / 1080 gives the bottom
    /// edge because the pivot is bottom-left; for ry 970 and rh 86 that is 24/1080 ≈ 0.022 before
    /// scaling. The object must already have a RawImage.
    /// </summary>
    public void RepositionImage(GameObject go, int rx, int ry, int rw, int rh, Rect uv_rect)
    {
        Vector2 screen_offset = Elronia2.GetInstance().GetScreenOffset();
        Vector2 screen_scale = Elronia2.GetInstance().GetScreenScale();

        var rect_transform = go.GetComponent<RectTransform>();
        rect_transform.anchoredPosition3D = new Vector3((float) rx / 1920.0f, (float) (1080 - ry - rh) / 1080.0f, 0.0f) * screen_scale + screen_offset;
        rect_transform.sizeDelta = new Vector2((float) rw / 1920.0f, (float) rh / 1080.0f) * screen_scale;
        go.GetComponent<RawImage>().uvRect = uv_rect;
    }

    public GameObject CreateText(string go_name, int rx, int ry, int rw, int rh, float font_size)
    {
        Vector2 screen_scale = Elronia2.GetInstance().GetScreenScale();
        var go = CreateObject(go_name, rx, ry, rw, rh);
        var text = go.AddComponent<TextMeshProUGUI>();
        text.font = m_font;
        // Sizes are given in 1080-line reference units and scaled by the vertical screen scale;
        // for example, 42 at a scale.y of 720 becomes 28.
        text.fontSize = font_size * screen_scale.y / 1080.0f;
        text.color = new Color32(0, 0, 0, 0xff);
        return go;
    }

    /// <summary>
    /// Anchors and pivot at zero make anchoredPosition the distance from the canvas's bottom-left
    /// corner to the object's bottom-left corner.
    /// </summary>
    private GameObject CreateObject(string go_name, int rx, int ry, int rw, int rh)
    {
        Vector2 screen_offset = Elronia2.GetInstance().GetScreenOffset();
        Vector2 screen_scale = Elronia2.GetInstance().GetScreenScale();

        var go = new GameObject(go_name);
        var rect_transform = go.AddComponent<RectTransform>();

        // SetParent keeps the world transform by default, so local rotation and scale are reset
        // afterwards to undo any canvas transform.
        rect_transform.transform.SetParent(m_canvas.transform);
        rect_transform.localRotation = Quaternion.identity;
        rect_transform.localScale = Vector3.one;

        rect_transform.anchorMin = Vector2.zero;
        rect_transform.anchorMax = Vector2.zero;
        rect_transform.pivot = Vector2.zero;

        rect_transform.anchoredPosition3D = new Vector3((float) rx / 1920.0f, (float) (1080 - ry - rh) / 1080.0f, 0.0f) * screen_scale + screen_offset;
        rect_transform.sizeDelta = new Vector2((float) rw / 1920.0f, (float) rh / 1080.0f) * screen_scale;
        return go;
    }

    private int m_last_loaded_strip_collection_idx = -1;
    /// <summary>
    /// Skips parsing when the requested collection is already loaded, so consecutive pages sharing
    /// a strip collection reuse the loaded notation.
    /// </summary>
    private void LoadStripCollection(int idx)
    {
        if(idx != m_last_loaded_strip_collection_idx) {
            using(var stream = new MemoryStream(m_strip_data, m_strip_collections[idx].data_offset, m_strip_collections[idx].data_len)) {
                using(var br = new BinaryReader(stream)) {
                    m_notation.Load(br);
                }
            }
            m_last_loaded_strip_collection_idx = idx;
        }
    }

    /// <summary>
    /// StopAllCoroutines runs before the old images are destroyed, so the previous page's sequences
    /// stop driving objects that are about to go away.
    /// </summary>
    void UpdatePage()
    {
        var page = m_pages[m_page_idx];
        m_text.text = page.text;

        StopAllCoroutines();

        foreach(var go in m_image_list) {
            Destroy(go);
        }
        m_image_list.Clear();

        for(int i = 0; i < page.images.Length; i++) {
            // Left-handed mode picks the _lh atlas index.
            int img_idx = Elronia2.GetInstance().GetLefty() ? page.images[i].idx_lh : page.images[i].idx;
            // The name pads the index to two digits, for example 7 becomes "Image07".
            var go = CreateImage($"Image{img_idx:00}", m_images_tex, m_image_infos[img_idx].rx, m_image_infos[img_idx].ry, m_image_infos[img_idx].rw, m_image_infos[img_idx].rh, m_image_infos[img_idx].uv_rect);
            m_image_list.Add(go);

            switch(page.images[i].anim_type) {
                case AnimationType.IMAGE_SEQUENCE: {
                    StartCoroutine(UpdateAnim(go, i));
                    break;
                }
                case AnimationType.ANCHOR_TO_HIHAT: {
                    // Stores the image's starting position as the base that Update adds the live
                    // hihat offset to.
                    m_initial_hihat_pos = m_image_list[i].GetComponent<RectTransform>().anchoredPosition3D;
                    break;
                }
            }
        }
        // Clearing the flag lets Update show live statistics again for the new page.
        m_end_reached = false;

        if(page.strip_collection_idx != -1) {
            LoadStripCollection(page.strip_collection_idx);
            m_notation.Show();
            if(page.play) {
                m_notation.Play(page.bpm_override, page.time_scale_override);
            } else {
                m_notation.Stop();
            }
        } else {
            m_notation.Hide();
        }

        // The time bar starts at zero size here and Update stretches it; non-play pages show a
        // placeholder tempo and hide the bar.
        if(page.play) {
            m_time_progress_bar.SetActive(true);
            RepositionImage(m_time_progress_bar, 0, 0, 0, 0, new Rect(0.0f, 0.0f, 1.0f, 1.0f));
        } else {
            m_corner_text.text = "   = -";
            m_time_progress_bar.SetActive(false);
        }
    }

    Vector2 m_initial_hihat_pos;
    bool m_end_reached;

    /// <summary>
    /// Loops until UpdatePage calls StopAllCoroutines. Example: start 4, end 6 shows 4, 5, 6, 4,
    /// ..., each for interval seconds.
    /// </summary>
    IEnumerator UpdateAnim(GameObject go, int image_idx)
    {
        int start_idx = Elronia2.GetInstance().GetLefty() ? m_pages[m_page_idx].images[image_idx].idx_lh : m_pages[m_page_idx].images[image_idx].idx;
        int end_idx = Elronia2.GetInstance().GetLefty() ? m_pages[m_page_idx].images[image_idx].end_idx_lh : m_pages[m_page_idx].images[image_idx].end_idx;
        var interval = m_pages[m_page_idx].images[image_idx].interval;

        int idx = start_idx;
        while(true) {
            RepositionImage(go, m_image_infos[idx].rx, m_image_infos[idx].ry, m_image_infos[idx].rw, m_image_infos[idx].rh, m_image_infos[idx].uv_rect);
            yield return new WaitForSeconds(interval);

            idx++;
            if(idx > end_idx) {
                idx = start_idx;
            }
        }
    }

    void PrevPage()
    {
        Elronia2.GetInstance().PlayUiSoundEffect(Elronia2.UiSoundEffect.BUTTON_PRESS);
        SetPage(m_page_idx - 1);
    }

    /// <summary>
    /// The replay icon means the last run failed, so SetPage reloads the same page, which restarts
    /// playback instead of advancing.
    /// </summary>
    void NextPage()
    {
        Elronia2.GetInstance().PlayUiSoundEffect(Elronia2.UiSoundEffect.BUTTON_PRESS);
        bool failed = m_next_button.GetComponent<RawImage>().texture == m_replay_button_tex;
        SetPage(failed ? m_page_idx : m_page_idx + 1);
    }

    TMP_Text m_title;
    TMP_Text m_text;
    TMP_Text m_corner_text;
    TMP_Text m_page_num_text;
    Button m_prev_button;
    Button m_next_button;
    GameObject m_page_progress_bar;
    GameObject m_time_progress_bar;
    /// <summary>
    /// Builds the fixed UI in reference pixels. Both buttons start disabled until SetPage runs. One
    /// white 1x1 texture, tinted by RawImage color, serves both progress bars.
    /// </summary>
    void Start()
    {
        m_notation = GetComponent<Notation>();

        m_title = CreateText("Title", 960, 474, 961, 60, 42.0f).GetComponent<TMP_Text>();
        m_title.color = new Color32(147, 122, 91, 0xff);

        m_text = CreateText("Text", 975, 574, 900, 460, 37.0f).GetComponent<TMP_Text>();

        m_corner_text = CreateText("Corner Text", 30, 29, 100, 25, 20.0f).GetComponent<TMP_Text>();
        m_corner_text.fontStyle = FontStyles.Italic;

        var prev_button_go = CreateImage("Prev Button", m_prev_button_tex, 953, 970, 86, 86, new Rect(0.0f, 0.0f, 1.0f, 1.0f));
        m_prev_button = prev_button_go.AddComponent<Button>();
        m_prev_button.GetComponent<RawImage>().color = new Color(178f / 255f, 174f / 255f, 169f / 255f);
        // Copies the home button's color transitions so all three buttons react alike.
        m_prev_button.colors = m_home_button.colors;
        m_prev_button.onClick.AddListener(() => PrevPage());
        m_prev_button.interactable = false;

        var next_button_go = CreateImage("Next Button", m_next_button_tex, 1810, 970, 86, 86, new Rect(0.0f, 0.0f, 1.0f, 1.0f));
        m_next_button = next_button_go.AddComponent<Button>();
        m_next_button.GetComponent<RawImage>().color = new Color(178f / 255f, 174f / 255f, 169f / 255f);
        m_next_button.colors = m_home_button.colors;
        m_next_button.onClick.AddListener(() => NextPage());
        m_next_button.interactable = false;

        var tex_1x1 = new Texture2D(1, 1);
        tex_1x1.SetPixel(0, 0, Color.white);
        tex_1x1.Apply();
        m_page_progress_bar = CreateImage("Page Progress Bar", tex_1x1, 0, 0, 0, 0, new Rect(0.0f, 0.0f, 1.0f, 1.0f));
        m_page_progress_bar.GetComponent<RawImage>().color = new Color(103f / 255f, 161f / 255f, 207f / 255f);
        m_time_progress_bar = CreateImage("Time Progress Bar", tex_1x1, 0, 0, 0, 0, new Rect(0.0f, 0.0f, 1.0f, 1.0f));
        m_time_progress_bar.GetComponent<RawImage>().color = new Color(179f / 255f, 127f / 255f, 68f / 255f, 0.8f);

        m_page_num_text = CreateText("Page Num Text", 1760, 487, 125, 30, 20.0f).GetComponent<TMP_Text>();
        m_page_num_text.alignment = TextAlignmentOptions.Right;
    }

    void Update()
    {
        if(m_page_idx == -1) {
            return;
        }

        var page = m_pages[m_page_idx];

        for(int i = 0; i < page.images.Length; i++) {
            // Each frame the anchored image is moved to the stored base position plus the kit's
            // current hihat offset, when a SpriteKit is assigned.
            if(page.images[i].anim_type == AnimationType.ANCHOR_TO_HIHAT && m_spritekit != null) {
                m_image_list[i].GetComponent<RectTransform>().anchoredPosition3D = m_initial_hihat_pos + m_spritekit.GetHihatScreenOffset();
            }
        }

        // Step runs every frame, even on pages without play, and reports whether the notation
        // reached its end.
        bool end_reached = m_notation.Step();
        // Statistics refresh only until the end is first reached. m_end_reached is updated after
        // this block, so the final frame still writes the verdict, and the text then stays frozen.
        if(page.play && !m_end_reached) {
            var tempo = m_notation.GetTempo();
            // "-" is shown when tempo is not positive (NaN included); a positive bpm_override
            // replaces the measured value.
            string tempo_str = !(tempo > 0.0f) ? "-" : Mathf.RoundToInt((page.bpm_override > 0.0f) ? page.bpm_override : tempo).ToString();
            m_corner_text.text = "   = " + tempo_str + "\n" + m_notation.GetCurrentBarText();

            // Song time is clamped at zero, then the fraction of the notation's duration sets the
            // bar width out of 1920.
            float song_progress = Mathf.Max(Elronia2.GetInstance().GetSongTimeServer(), 0.0f) / m_notation.GetDuration();
            RepositionImage(m_time_progress_bar, 0, 0, (int) (1920.0f * song_progress), 10, new Rect(0.0f, 0.0f, 1.0f, 1.0f));

            var hit_counts = m_notation.GetHitCounts();
            m_text.text =
                "<size=120%><b><color=#6AAB18>" + hit_counts[(int)Notation.HitType.PERFECT].ToString("00000") + "<color=\"black\"></b> <size=60%>PERFECT<size=120%>\n" +
                "<b><color=#FF7900>" + hit_counts[(int)Notation.HitType.EARLY].ToString("00000") + "<color=\"black\"></b> <size=60%>EARLY<size=120%>\n" +
                "<b><color=#982CB2>" + hit_counts[(int)Notation.HitType.LATE].ToString("00000") + "<color=\"black\"></b> <size=60%>LATE<size=120%>\n" +
                "<b><color=#969696>" + hit_counts[(int)Notation.HitType.MISHIT].ToString("00000") + "<color=\"black\"></b> <size=60%>MISHIT<size=120%>\n" +
                "<b><color=#CF1911>" + hit_counts[(int)Notation.HitType.MISSED].ToString("00000") + "<color=\"black\"></b> <size=60%>MISSED<size=100%>\n";
            int num_hits = hit_counts[(int)Notation.HitType.PERFECT] + hit_counts[(int)Notation.HitType.EARLY] + hit_counts[(int)Notation.HitType.LATE];
            int num_missed = hit_counts[(int)Notation.HitType.MISSED];
            // The slot at NUM_TYPES is read as the note total and used as the denominator.
            int num_notes = hit_counts[(int)Notation.HitType.NUM_TYPES];
            // Example: 45 hits of 50 notes gives 90%, which passes a requirement of 85. With zero
            // notes, 0/0 is NaN, so success is false.
            float hit_perc = (float) num_hits / (float) num_notes;
            bool success = (hit_perc * 100.0f) >= page.required_hit_perc;
            m_text.text += "<color=" + (success ? "#6AAB18" : "#CF1911") + ">";
            // A negative (non-gating) requirement is displayed as 0.00.
            m_text.text += "\nReq: <size=120%>" + Mathf.Max(0.0f, page.required_hit_perc).ToString("0.00") + "%<size=100%>, Hit: <size=120%>" + (hit_perc * 100.0f).ToString("0.00") + "%<size=100%><color=\"black\">";
            m_text.text += "\n(" + num_hits.ToString() + " + " + num_missed.ToString() + " = " + (num_hits + num_missed).ToString() + " vs " + num_notes.ToString() + ")\n";
            // The verdict appears only on gating pages. On failure the replay texture is what
            // NextPage later reads to repeat the page.
            if(end_reached && (page.required_hit_perc >= 0.0f)) {
                m_text.text += success ? "<u>PASSED!</u>" : "<u>FAILED!</u>";
                m_next_button.GetComponent<RawImage>().texture = success ? m_next_button_tex : m_replay_button_tex;
                m_next_button.interactable = true;
            }
        }
        // Sticky OR: once the end is reached, it stays reached until UpdatePage clears it.
        m_end_reached |= end_reached;

        // Shoulder gestures act like the prev and next buttons, but only while the matching button
        // is interactable.
        var gesture = Elronia2.GetInstance().GetGesture();
        if(gesture == Elronia2.Gesture.BOTH_ABOVE_LEFT_SHOULDER && m_prev_button.interactable) {
            PrevPage();
        } else if(gesture == Elronia2.Gesture.BOTH_ABOVE_RIGHT_SHOULDER && m_next_button.interactable) {
            NextPage();
        }
    }
}
