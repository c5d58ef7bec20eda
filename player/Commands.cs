// The start's screen and input devices: each command typed on standard input is what the user
// does (see DESIGN.md, "The player"). Run returns what the screen shows for `show`, and the
// player prints it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Commands
{
    /// <summary>
    /// Drops the wait that a `wait` command asks for; callers that pace their input use the other
    /// overload.
    /// </summary>
    public static string Run(string line) => Run(line, out _);

    public static string Run(string line, out float wait_seconds)
    {
        // The out value is set before anything can return, so a blank line, an unknown command and
        // a caught error all report no wait.
        wait_seconds = 0;
        // Runs of spaces count as one: "  click  A  B " gives the command click and the path "A
        // B", and a blank line gives no words and an empty answer.
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return "";
        var rest = words.Skip(1).ToArray();
        // A command's own parse or lookup error, such as a missing argument or an unknown path,
        // comes back as one line led by the command's name; a TargetInvocationException, which
        // reflection throws when a called handler itself fails, is not caught here and goes on to
        // the caller.
        try
        {
            switch (words[0])
            {
                // With no path this is the UI listing; with a path it is the 3D subtree of that
                // object, starting at depth 0.
                case "show": return rest.Length == 0 ? ShowScreen() : ShowTree(Find(string.Join(" ", rest)), 0);
                case "click": return Click(string.Join(" ", rest));
                // The last word is the value and the words before it form the path: "set
                // Menu/Volume 0.5" sets "Menu/Volume" to 0.5; with no words at all, Last throws
                // and the error is reported.
                case "set": return Set(string.Join(" ", rest.Take(rest.Length - 1)), rest.Last());
                case "call": return Call(rest[0], rest.Skip(1).ToArray());
                // One command queues both the press and the release; the key's name is matched
                // ignoring case, so "space" gives KeyCode.Space.
                case "key": Input.QueueKey(Enum.Parse<KeyCode>(rest[0], true), true); Input.QueueKey(Enum.Parse<KeyCode>(rest[0], true), false); return "";
                case "mouse": return Mouse(rest);
                case "scene": SceneManager.LoadScene(rest[0]); return "";
                // Answer is false when no file dialog is waiting for the given words.
                case "dialog": return SFB.StandaloneFileBrowser.Answer(rest) ? "" : "no file dialog is open\n";
                // The seconds are read with the invariant culture, so "0.5" means half a second in
                // every locale.
                case "wait": wait_seconds = float.Parse(rest[0], CultureInfo.InvariantCulture); return "";
                case "quit": PlayerLoop.Quit(); return "";
            }
            return "unknown command: " + words[0] + "\n";
        }
        catch (Exception e) when (!(e is TargetInvocationException))
        {
            return words[0] + ": " + e.Message + "\n";
        }
    }

    /// <summary>The game's log of what the unit's hits put in Elronia2's hit queue this frame.</summary>
    public static void LogHits()
    {
        // Nothing is logged when no Elronia2 instance exists.
        var game = Elronia2.GetInstance();
        if (game == null)
            return;
        foreach (var hit in game.GetHitQueue())
            Debug.Log("hit queue: idx " + hit.idx + " " + hit.limb + " speed " + hit.speed.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Depth first, parent before children, in sibling order; it goes through the transforms, so
    /// inactive objects are included.
    /// </summary>
    static IEnumerable<GameObject> Walk(GameObject go)
    {
        yield return go;
        for (int i = 0; i < go.transform.childCount; i++)
            foreach (var child in Walk(go.transform.GetChild(i).gameObject))
                yield return child;
    }

    /// <summary>The path of names from a root; a name that siblings share gets its index among them, e.g. Country[3].</summary>
    static string PathOf(GameObject go)
    {
        // A root's siblings are the other root objects; any other object's siblings are its
        // parent's children.
        var parent = go.transform.parent;
        var siblings = parent == null ? PlayerLoop.RootObjects() : Enumerable.Range(0, parent.childCount).Select(i => parent.GetChild(i).gameObject);
        var same = siblings.Where(s => s.name == go.name).ToList();
        // The index counts only the siblings of the same name: with children Country, Flag,
        // Country, the second Country is Country[1]; a unique name gets no index.
        var name = same.Count > 1 ? go.name + "[" + same.IndexOf(go) + "]" : go.name;
        return parent == null ? name : PathOf(parent.gameObject) + "/" + name;
    }

    /// <summary>An object by its path of names from a root, active or not.</summary>
    public static GameObject Find(string path)
    {
        // Each object's path is built the same way PathOf builds it, so a path must carry the same
        // indexes, and the first match in walk order is returned.
        var go = PlayerLoop.RootObjects().SelectMany(Walk).FirstOrDefault(g => PathOf(g) == path);
        if (go == null)
            throw new ArgumentException("no object " + path);
        return go;
    }

    /// <summary>
    /// Newlines are escaped so that each element stays on one output line.
    /// </summary>
    static string Quote(string s) => "\"" + s.Replace("\n", "\\n") + "\"";

    /// <summary>Each active UI element: path, kind, text, value, interactable.</summary>
    public static string ShowScreen()
    {
        var out_text = new StringBuilder();
        foreach (var go in PlayerLoop.RootObjects().SelectMany(Walk).Where(g => g.activeInHierarchy))
        {
            string line = null;
            // The Selectable is taken before the kind is chosen, so the interactable note is added
            // to whichever kind the line shows.
            var selectable = go.GetComponent<Selectable>();
            // The kinds are tried in this order and the first match decides the line; a button
            // shows every text beneath it, or "" when it has none.
            if (go.GetComponent<Button>() is Button button)
                line = "Button " + string.Join(" ", button.GetComponentsInChildren<TMP_Text>().Select(t => Quote(t.text)).DefaultIfEmpty(Quote("")));
            else if (go.GetComponent<Toggle>() is Toggle toggle)
                line = "Toggle " + (toggle.isOn ? "on" : "off");
            else if (go.GetComponent<Slider>() is Slider slider)
                line = "Slider " + slider.value.ToString(CultureInfo.InvariantCulture);
            else if (go.GetComponent<TMP_InputField>() is TMP_InputField input)
                line = "InputField " + Quote(input.text);
            else if (go.GetComponent<TMP_Dropdown>() is TMP_Dropdown dropdown)
                line = "Dropdown " + dropdown.value;
            else if (go.GetComponent<TMP_Text>() is TMP_Text text && text.GetComponentInParent<Selectable>() == null)
                line = "Text " + Quote(text.text);
            // Objects of none of these kinds, such as bare panels and images, are not listed.
            if (line == null)
                continue;
            if (selectable != null)
                line += selectable.IsInteractable() ? " interactable" : " not-interactable";
            // Each line is the path, two spaces, then the kind and its value, e.g. "Menu/Start
            // Button \"Start\" interactable".
            out_text.Append(PathOf(go)).Append("  ").Append(line).Append('\n');
        }
        return out_text.ToString();
    }

    /// <summary>The 3D view: an object's subtree with positions, rotations and active state.</summary>
    static string ShowTree(GameObject go, int depth)
    {
        var t = go.transform;
        // Indentation is two spaces per level; Skip(1) leaves out the first component, the
        // object's Transform; position and rotation are in world space, and "(inactive)" looks at
        // the object's own active flag only.
        var text = new string(' ', 2 * depth) + go.name + (go.activeSelf ? "" : " (inactive)") + " pos " + t.position + " rot " + t.eulerAngles
            + " [" + string.Join(", ", go.GetComponents<Component>().Skip(1).Select(c => c.GetType().Name)) + "]" + Details(go) + "\n";
        for (int i = 0; i < t.childCount; i++)
            text += ShowTree(t.GetChild(i).gameObject, depth + 1);
        return text;
    }

    /// <summary>What else the 3D view shows of an object: its mesh's height span, an image's frame (uv rect) and size, a sprite's name and size, a disabled image.</summary>
    static string Details(GameObject go)
    {
        var text = "";
        // An empty mesh is skipped, since Min and Max throw on no vertices; the span is written
        // with up to four decimals.
        if (go.GetComponent<MeshFilter>()?.sharedMesh is Mesh mesh && mesh.vertices.Length > 0)
            text += " mesh y " + mesh.vertices.Min(v => v.y).ToString("0.####", CultureInfo.InvariantCulture) + ".." + mesh.vertices.Max(v => v.y).ToString("0.####", CultureInfo.InvariantCulture);
        if (go.GetComponent<RawImage>() is RawImage image)
            text += " uv " + image.uvRect;
        // A sprite with an empty name shows only its size, e.g. " sprite 64x64".
        if (go.GetComponent<Image>()?.sprite is Sprite sprite)
            text += " sprite " + (sprite.name.Length > 0 ? sprite.name + " " : "") + sprite.rect.width + "x" + sprite.rect.height;
        // A RawImage is used before an Image; a disabled graphic is flagged after its size.
        if ((go.GetComponent<RawImage>() ?? (Graphic)go.GetComponent<Image>()) is Graphic picture)
            text += " size " + ((RectTransform)go.transform).sizeDelta + (picture.enabled ? "" : " (disabled)");
        return text;
    }

    static string Click(string path)
    {
        var button = Find(path).GetComponent<Button>();
        // A missing path throws from Find and is reported by Run; a found object that is not a
        // button, or a button that cannot be pressed, gets its own message.
        if (button == null || !button.IsInteractable())
            return "click: " + path + " is not an interactable button\n";
        button.Press();
        return "";
    }

    static string Set(string path, string value)
    {
        var go = Find(path);
        // Interactability is checked for every kind of control before the value is touched.
        if (go.GetComponent<Selectable>() is Selectable s && !s.IsInteractable())
            return "set: " + path + " is not interactable\n";
        // Only "on", "true" and "1" turn the toggle on; any other word, "off" or "yes" alike,
        // turns it off.
        if (go.GetComponent<Toggle>() is Toggle toggle)
            toggle.isOn = value == "on" || value == "true" || value == "1";
        else if (go.GetComponent<Slider>() is Slider slider)
        {
            slider.value = float.Parse(value, CultureInfo.InvariantCulture);
            // The drag ends: the slider's end-of-drag listeners hear the release.
            foreach (var handler in go.GetComponents<Behaviour>().Where(b => b.enabled).OfType<UnityEngine.EventSystems.IPointerUpHandler>())
                handler.OnPointerUp(new UnityEngine.EventSystems.PointerEventData());
        }
        else if (go.GetComponent<TMP_InputField>() is TMP_InputField input)
            input.Type(value);
        else if (go.GetComponent<TMP_Dropdown>() is TMP_Dropdown dropdown)
            dropdown.value = int.Parse(value);
        else
            return "set: " + path + " is not a toggle, slider or input field\n";
        return "";
    }

    static string Mouse(string[] args)
    {
        // The x and y are read with the invariant culture; a third word presses the left button
        // when it is "down" and releases it for any other word, and with only two words the mouse
        // just moves.
        Input.SetMousePosition(new Vector2(float.Parse(args[0], CultureInfo.InvariantCulture), float.Parse(args[1], CultureInfo.InvariantCulture)));
        if (args.Length > 2)
            Input.QueueKey(KeyCode.Mouse0, args[2] == "down");
        return "";
    }

    /// <summary>Presses the control that the scene wires to TYPE.METHOD; with none wired, calls it on the active TYPE.</summary>
    static string Call(string handler, string[] args)
    {
        // The type is what comes before the last dot and is compared with each object's short type
        // name; a handler with no dot makes Substring throw, which Run reports.
        var dot = handler.LastIndexOf('.');
        var type_name = handler.Substring(0, dot);
        var method = handler.Substring(dot + 1);
        // Only controls on active objects are searched, in walk order, and the first persistent
        // listener whose target type and method name match wins.
        var controls = PlayerLoop.RootObjects().SelectMany(Walk).Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<Selectable>());
        foreach (var control in controls)
        {
            foreach (var ev in Events(control))
            {
                for (int i = 0; i < ev.GetPersistentEventCount(); i++)
                {
                    if (ev.GetPersistentTarget(i)?.GetType().Name != type_name || ev.GetPersistentMethodName(i) != method)
                        continue;
                    // A matching control that cannot be used ends the search with a message; it
                    // does not fall back to the direct call below.
                    if (!control.IsInteractable())
                        return "call: the control for " + handler + " is not interactable\n";
                    // A button is pressed as a user would press it; any other control's event is
                    // invoked through reflection, each word converted to its parameter type and
                    // missing words given defaults, e.g. "call ConfigPanel.LeftyChanged true"
                    // passes true.
                    if (control is Button button)
                        button.Press();
                    else
                        ev.GetType().GetMethod("Invoke").Invoke(ev, ev.GetType().GetMethod("Invoke").GetParameters().Select((p, k) => Convert(args.ElementAtOrDefault(k), p.ParameterType)).ToArray());
                    return "";
                }
            }
        }

        // With no control wired to it, the method is called on the first active MonoBehaviour of
        // that type name.
        var target = PlayerLoop.RootObjects().SelectMany(Walk).Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<MonoBehaviour>())
            .FirstOrDefault(c => c.GetType().Name == type_name);
        if (target == null)
            return "call: no active " + type_name + "\n";
        // The method must match by name and by the exact number of words; when none does, First
        // throws and Run reports it.
        var m = target.GetType().GetMethods().First(x => x.Name == method && x.GetParameters().Length == args.Length);
        m.Invoke(target, m.GetParameters().Select((p, k) => Convert(args[k], p.ParameterType)).ToArray());
        return "";
    }

    /// <summary>
    /// Every instance field of the control's type that holds a UnityEvent, null ones left out.
    /// </summary>
    static IEnumerable<UnityEventBase> Events(Component control) =>
        control.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => typeof(UnityEventBase).IsAssignableFrom(f.FieldType)).Select(f => (UnityEventBase)f.GetValue(control)).Where(e => e != null);

    static object Convert(string arg, Type type)
    {
        // A missing word becomes the type's default: 0 or false for value types, null otherwise.
        if (arg == null)
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        // Objects and components are given as paths; a component comes from the object found
        // there.
        if (type == typeof(GameObject))
            return Find(arg);
        if (typeof(Component).IsAssignableFrom(type))
            return Find(arg).GetComponent(type);
        if (type.IsEnum)
            return Enum.Parse(type, arg, true);
        if (type == typeof(string))
            return arg;
        // Anything else goes through ChangeType with the invariant culture, e.g. "2.5" to the
        // float 2.5.
        return System.Convert.ChangeType(arg, type, CultureInfo.InvariantCulture);
    }
}
