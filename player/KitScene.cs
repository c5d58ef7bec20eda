// The start's kit objects: the 3D Drumkit and the 2D SpriteKit that a scene shows its kit with, and
// the Drumkits panel's prefab. The piece, stick and foot prefabs carry the components and named
// children that the code looks up; their meshes are blank primitives (vertices only). Only the
// pieces carry colliders (a box about their size), the pedals a "Footboard" one.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    /// <summary>
    /// The kit behind the main menu (MainMenu.BeginDrumkit shows one of the two), and a Drumkits
    /// button that opens the Drumkits panel (no file of src/ names its opener).
    /// </summary>
    static void MenuKits(MainMenu menu)
    {
        Kits(out menu.m_drumkit, out menu.m_spritekit);
        var drumkits = Add<Button>(menu.gameObject, "Drumkits");
        Label(drumkits, "Drumkits");
        drumkits.gameObject.AddComponent<PopupOpener>().m_prefab = DrumkitsPanelPrefab();
        drumkits.onClick.AddPersistentListener(drumkits.GetComponent<PopupOpener>(), nameof(PopupOpener.OpenPopup));
    }

    /// <summary>The Drumkit (with its throne) and the SpriteKit (with a canvas of its own), in the scene.</summary>
    static void Kits(out Drumkit drumkit, out SpriteKit spritekit)
    {
        drumkit = new GameObject("Drumkit").AddComponent<Drumkit>();
        drumkit.m_throne = Part(drumkit.gameObject, "Throne", null, new Vector3(0, 0.5f, -0.3f)).transform;
        spritekit = new GameObject("SpriteKit").AddComponent<SpriteKit>();
        spritekit.m_canvas = new GameObject("SpriteKit Canvas", typeof(Canvas)).GetComponent<Canvas>();
        spritekit.m_snare = Part(spritekit.gameObject, "Snare", PrimitiveType.Cylinder);
        spritekit.m_snare_head_material = new Material();
        drumkit.m_stick_trail_material = spritekit.m_stick_trail_material = new Material();
        // no kit shows until one loads: BeginDrumkit activates the one that shows it
        drumkit.gameObject.SetActive(false);
        spritekit.gameObject.SetActive(false);

        using (PlayerLoop.BuildingAssets())
        {
            drumkit.m_left_stick_prefab = spritekit.m_left_stick_prefab = Stick("LeftStick");
            drumkit.m_right_stick_prefab = spritekit.m_right_stick_prefab = Stick("RightStick");
            drumkit.m_foot_prefab = Asset("Foot", PrimitiveType.Capsule);

            var kick = Collider(Head(Asset("Kick", PrimitiveType.Cylinder)), new Vector3(0.5f, 0.5f, 0.4f), 0.28f);
            PedalPart(kick, new Vector3(0, 0, -0.3f));
            drumkit.m_kick_prefab = kick;
            drumkit.m_kick_slave_prefab = Asset("KickSlave");
            PedalPart(Part(drumkit.m_kick_slave_prefab, "Foot"), Vector3.zero);
            drumkit.m_custom_foot_prefab = Asset("CustomFoot");
            PedalPart(drumkit.m_custom_foot_prefab, Vector3.zero);

            var snare = Collider(Head(Asset("Snare", PrimitiveType.Cylinder)), new Vector3(0.36f, 0.15f, 0.36f));
            var snare_stand = Part(snare, "Stand").AddComponent<SnareStand>();
            snare_stand.m_holder = Part(snare, "Holder", null, new Vector3(0, -0.1f, 0));
            StandParts(snare_stand);
            drumkit.m_snare_prefab = snare;

            drumkit.m_rack_tom_8in_prefab = RackTom("RackTom8");
            drumkit.m_rack_tom_10in_prefab = RackTom("RackTom10");
            drumkit.m_rack_tom_12in_prefab = RackTom("RackTom12");
            drumkit.m_floor_tom_14in_prefab = FloorTom("FloorTom14");
            drumkit.m_floor_tom_16in_prefab = FloorTom("FloorTom16");

            var hihats_go = Collider(Asset("Hihats"), new Vector3(0.36f, 0.1f, 0.36f));
            var hihats = hihats_go.AddComponent<Hihats>();
            hihats.m_hh_top = Part(hihats_go, "Top", PrimitiveType.Cylinder, new Vector3(0, 0.03f, 0));
            hihats.m_hh_top.AddComponent<Cymbal>();
            hihats.m_hh_bot = Part(hihats_go, "Bottom", PrimitiveType.Cylinder);
            hihats.m_hh_bot.AddComponent<Cymbal>();
            hihats.m_hh_clutch = Part(hihats_go, "Clutch", PrimitiveType.Cylinder);
            var hihat_stand = hihats_go.AddComponent<HihatStand>();
            hihat_stand.m_pole_attach = Part(hihats_go, "PoleAttach", null, new Vector3(0, -0.05f, 0));
            hihat_stand.m_pedal = Part(hihats_go, "Foot", null, new Vector3(0, -0.9f, -0.1f));
            PedalPart(hihat_stand.m_pedal, Vector3.zero);
            StandParts(hihat_stand);
            drumkit.m_hihats_14in_prefab = hihats_go;

            drumkit.m_crash_17in_prefab = Cymbal("Crash17", 0.216f);
            drumkit.m_perforated_crash_16in_prefab = Cymbal("PerforatedCrash16", 0.203f);
            drumkit.m_splash_10in_prefab = Cymbal("Splash10", 0.127f);
            drumkit.m_ride_20in_prefab = Cymbal("Ride20", 0.254f);
            drumkit.m_china_16in_prefab = Cymbal("China16", 0.203f);
            drumkit.m_stack_prefab = Cymbal("Stack", 0.178f);
            drumkit.m_cowbell_prefab = Collider(Asset("Cowbell", PrimitiveType.Cube), new Vector3(0.15f, 0.1f, 0.15f));
            drumkit.m_custom_hand_prefab = Collider(Asset("CustomHand", PrimitiveType.Cube), new Vector3(0.15f, 0.1f, 0.15f));
            drumkit.m_custom_hand_and_foot_prefab = Collider(Asset("CustomHandAndFoot", PrimitiveType.Cube), new Vector3(0.15f, 0.1f, 0.15f));
            PedalPart(Part(drumkit.m_custom_hand_and_foot_prefab, "Foot"), Vector3.zero);
        }
    }

    /// <summary>A prefab part with a blank mesh of the primitive's vertices (none without a shape).</summary>
    static GameObject Asset(string name, PrimitiveType? shape = null)
    {
        var go = shape is PrimitiveType p ? GameObject.CreatePrimitive(p) : new GameObject();
        go.name = name;
        if (go.GetComponent<UnityEngine.Collider>() is UnityEngine.Collider collider)
            Object.DestroyImmediate(collider);
        return go;
    }

    /// <summary>The piece's collider: a box of the size given, its middle the height given above the piece.</summary>
    static GameObject Collider(GameObject piece, Vector3 size, float height = 0)
    {
        var box = piece.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0, height, 0);
        return piece;
    }

    static GameObject Part(GameObject parent, string name, PrimitiveType? shape = null, Vector3 pos = default)
    {
        var go = Asset(name, shape);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = pos;
        return go;
    }

    static GameObject Stick(string name)
    {
        var stick = Asset(name, PrimitiveType.Cylinder);
        // the hand's second material is the stick tip's
        Part(stick, "hand", PrimitiveType.Capsule).GetComponent<Renderer>().sharedMaterials = new[] { new Material(), new Material() };
        Part(stick, "hand_american", null, new Vector3(0, 0, 0.1f));
        Part(stick, "hand_french", null, new Vector3(0.03f, 0, 0.1f)).transform.localRotation = Quaternion.Euler(0, 0, 60);
        Part(stick, "hand_german", null, new Vector3(-0.03f, 0, 0.1f)).transform.localRotation = Quaternion.Euler(0, 0, -30);
        Part(stick, "butt", null, new Vector3(0, 0, 0.4f));
        return stick;
    }

    /// <summary>A drum head (DrumHead on a blank plane, its middle vertex at the origin) on the piece.</summary>
    static GameObject Head(GameObject piece)
    {
        Part(piece, "Head", PrimitiveType.Plane, new Vector3(0, 0.05f, 0)).AddComponent<DrumHead>();
        return piece;
    }

    /// <summary>A pedal with its beater and IK anchor; PedalAnim blends it to a pressed pose of the same parts.</summary>
    static void PedalPart(GameObject parent, Vector3 pos)
    {
        var go = Part(parent, "Pedal", PrimitiveType.Cube, pos);
        Collider(Part(go, "Footboard"), new Vector3(0.1f, 0.05f, 0.3f));
        var pedal = go.AddComponent<Pedal>();
        pedal.m_beater = Part(go, "Beater", PrimitiveType.Cylinder, new Vector3(0, 0.3f, 0.2f));
        pedal.m_ik_anchor = Part(go, "IkAnchor", null, new Vector3(0, 0.05f, -0.1f));
        var pressed = Asset("PedalPressed");
        pressed.transform.localPosition = pos;
        Part(pressed, "Footboard");
        Part(pressed, "Beater", null, new Vector3(0, 0.25f, 0.3f)).transform.localRotation = Quaternion.Euler(40, 0, 0);
        Part(pressed, "IkAnchor", null, new Vector3(0, 0.0f, -0.1f)).transform.localRotation = Quaternion.Euler(20, 0, 0);
        go.AddComponent<PedalAnim>().m_other_root = pressed.transform;
    }

    static void StandParts(MonoBehaviour stand)
    {
        var type = stand.GetType();
        type.GetField("m_pole_prefab").SetValue(stand, Asset("Pole", PrimitiveType.Cylinder));
        type.GetField("m_leg_prefab").SetValue(stand, Asset("Leg", PrimitiveType.Cylinder));
    }

    /// <summary>A rack tom swings about a pivot (RackTom) that holds the drum as its first child.</summary>
    static GameObject RackTom(string name)
    {
        var tom = Asset(name);
        Collider(Head(Part(Part(tom, "Swing").AddComponent<RackTom>().gameObject, "Body", PrimitiveType.Cylinder)), new Vector3(0.3f, 0.25f, 0.3f));
        return tom;
    }

    /// <summary>A floor tom on legs whose upper part stretches (StandDeform) to reach the tom.</summary>
    static GameObject FloorTom(string name)
    {
        var tom = Collider(Head(Asset(name, PrimitiveType.Cylinder)), new Vector3(0.4f, 0.4f, 0.4f));
        var leg = Asset("FloorTomLeg", PrimitiveType.Cylinder);
        Part(leg, "LegFoot", null, new Vector3(0, -0.4f, 0));
        Part(leg, "LegTop", null, new Vector3(0, 0.1f, 0));
        tom.AddComponent<FloorTomStand>().m_leg_prefab = leg;
        return tom;
    }

    static GameObject Cymbal(string name, float radius)
    {
        var go = Collider(Asset(name, PrimitiveType.Cylinder), new Vector3(2 * radius, 0.03f, 2 * radius));
        go.AddComponent<Cymbal>().m_radius = radius;
        var stand = go.AddComponent<CymbalStand>();
        stand.m_holder_prefab = Asset("Holder");
        Part(stand.m_holder_prefab, "Tilt", null, new Vector3(0, -0.05f, 0));
        StandParts(stand);
        return go;
    }

    /// <summary>The Drumkits panel's prefab: the kit list with its row prefab, the All / Preset / User tabs, Load, the blurred backdrop.</summary>
    static GameObject DrumkitsPanelPrefab()
    {
        var popup = Popup<DrumkitsPanel>();
        var panel = popup.GetComponent<DrumkitsPanel>();
        using (PlayerLoop.BuildingAssets())
        {
            panel.m_scroll_rect.content = (RectTransform)PlayerLoop.NewChild(panel.m_scroll_rect.gameObject, "Content").transform;
            panel.m_scroll_rect.gameObject.AddComponent<CenterOnItem>();
            Add<BlurryBackground>(popup, "BlurryBackground");
            var row = new GameObject("DrumkitRow", typeof(RectTransform), typeof(Image), typeof(Button));
            Label(row.GetComponent<Button>(), "");
            PlayerLoop.NewChild(row, "Border").SetActive(false);
            panel.m_prefab = row;
            Label(panel.m_load_button, "Load");
            panel.m_load_button.onClick.AddPersistentListener(panel, nameof(DrumkitsPanel.Load));
            var tabs = new[] { "All", "Preset", "User" };
            panel.m_tab_buttons = new Button[tabs.Length];
            for (int i = 0; i < tabs.Length; i++)
            {
                var tab = panel.m_tab_buttons[i] = Add<Button>(popup, "Tab_" + tabs[i]);
                tab.gameObject.AddComponent<Image>();
                Label(tab, tabs[i]);
                tab.onClick.AddPersistentListener(panel, nameof(DrumkitsPanel.ChangeTab), i);
            }
            var close = Add<Button>(popup, "Close");
            Label(close, "Close");
            close.onClick.AddPersistentListener(popup.GetComponent<Popup>(), nameof(global::Popup.Close));
        }
        return popup;
    }
}
