// Stand-in for SFB (the standalone file browser package): ExtensionFilter and the async open and
// save panels. No native dialog is drawn: an opened panel waits for the user's answer, which the
// player's `dialog PATH...` command gives (nothing: cancel), and the panel then calls back on a
// worker thread, as a native dialog's callback may.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;
        public ExtensionFilter(string filterName, params string[] filterExtensions) { Name = filterName; Extensions = filterExtensions; }
    }

    public static class StandaloneFileBrowser
    {
        static readonly object s_lock = new object();
        static Action<string[]> s_open_panel;

        /// <summary>Opens the panel; the callback gets the chosen files, or an empty array when cancelled.</summary>
        public static void OpenFilePanelAsync(string title, string directory, ExtensionFilter[] extensions, bool multiselect, Action<string[]> cb)
        {
            // The panel offers only files that one of the filters admits, and one unless multiselect.
            bool Admitted(string path) => extensions == null || extensions.Length == 0
                || extensions.Any(f => f.Extensions.Any(e => e == "*" || Path.GetExtension(path).Equals("." + e, StringComparison.OrdinalIgnoreCase)));
            lock (s_lock) s_open_panel = paths => cb(paths.Where(Admitted).Take(multiselect ? int.MaxValue : 1).ToArray());
        }

        /// <summary>Opens the panel; the callback gets the chosen path, or "" when cancelled.</summary>
        public static void SaveFilePanelAsync(string title, string directory, string defaultName, ExtensionFilter[] extensions, Action<string> cb)
        {
            lock (s_lock) s_open_panel = paths => cb(paths.Length == 0 ? "" : paths[0]);
        }

        /// <summary>The user's answer to the open panel (no paths: cancel); false when no panel is open.</summary>
        public static bool Answer(string[] paths)
        {
            Action<string[]> panel;
            lock (s_lock)
            {
                panel = s_open_panel;
                s_open_panel = null;
            }
            if (panel == null) return false;
            Task.Run(() => panel(paths));
            return true;
        }
    }
}
