// Stand-in for the native file-dialog plugin: a panel waits for a path from the start (FileBrowser.Answer; an empty path cancels).
using System;
using System.Collections.Generic;
using UnityEngine;

public static class FileBrowser
{
    static readonly Queue<string> answers = new Queue<string>();
    static Action<bool, string> pending;

    public static void Answer(string path)
    {
        if (pending == null)
        {
            answers.Enqueue(path);
            return;
        }
        Action<bool, string> callback = pending;
        pending = null;
        callback(string.IsNullOrEmpty(path), path ?? string.Empty);
    }

    static void Open(string kind, string[] extensions, Action<bool, string> callback)
    {
        Debug.Log("FileBrowser: " + kind + " panel waiting for a path" + (extensions != null ? " (" + string.Join(",", extensions) + ")" : string.Empty));
        pending = callback;
        if (answers.Count > 0)
        {
            Answer(answers.Dequeue());
        }
    }

    public static void SaveFilePanel(string title, string message, string defaultPath, string defaultName, string[] extensions, string buttonText, Action<bool, string> callback)
    {
        Open("save", extensions, callback);
    }

    public static void OpenFilePanel(string title, string defaultPath, string[] extensions, string buttonText, Action<bool, string> callback)
    {
        Open("open", extensions, callback);
    }

    public static void OpenFolderPanel(string title, string defaultPath, string buttonText, Action<bool, string> callback)
    {
        Open("folder", null, callback);
    }
}
