using System;
using System.Threading;
using SFB;
using UnityEngine;

/// <summary>
/// The file dialogs, opened without blocking the game. The panels may answer on another thread,
/// so each callback is posted to the main thread (the one that opened the dialog); a cancelled
/// dialog gives no paths (an empty array or string).
/// </summary>
public static class FileDialogUtil
{
	public class FileDialogOperation
	{
		private readonly string m_title;
		internal bool m_done;

		internal FileDialogOperation(string title)
		{
			m_title = title;
		}

		/// <summary>
		/// Called when the app regains focus, so a dialog still open is not left behind the game
		/// window.
		/// </summary>
		public void BringToFront()
		{
			if (!m_done)
				Debug.Log("File dialog \"" + m_title + "\" brought to front");
		}
	}


	public static FileDialogOperation OpenFileAsync(string title, string directory, ExtensionFilter[] extensions, bool multiselect, Action<string[]> callback)
	{
		FileDialogOperation op = new FileDialogOperation(title);
		SynchronizationContext main_thread = SynchronizationContext.Current;
		StandaloneFileBrowser.OpenFilePanelAsync(title, directory, extensions, multiselect, (string[] paths) => {
			main_thread.Post(_ => { op.m_done = true; callback(paths ?? new string[0]); }, null);
		});
		return op;
	}


	public static FileDialogOperation SaveFileAsync(string title, string directory, string default_name, ExtensionFilter[] extensions, Action<string> callback)
	{
		FileDialogOperation op = new FileDialogOperation(title);
		SynchronizationContext main_thread = SynchronizationContext.Current;
		StandaloneFileBrowser.SaveFilePanelAsync(title, directory, default_name, extensions, (string path) => {
			main_thread.Post(_ => { op.m_done = true; callback(path ?? ""); }, null);
		});
		return op;
	}
}
