/*
 * Drives the app from a console: sets up the data folder, starts the gateway server unless
 * offline, loads the scene, then turns each line of standard input into a command. A command
 * either runs frames or goes to Run, which fakes input, answers the file browser or invokes a
 * script method through Call and Value. One engine step follows every other command.
 */
using System;
using System.Collections;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

// The start: loads the scene, runs the player loop and feeds typed commands from standard input.
public static class Start
{
    public static int Main(string[] args)
    {
        string data = Environment.GetEnvironmentVariable("PROGRAM_DATA") ?? Path.Combine(Directory.GetCurrentDirectory(), "run");
        bool offline = Array.IndexOf(args, "--offline") >= 0;
        // Only options followed by a value are read, so a trailing --data is ignored; an unknown
        // --image-maker name makes Enum.Parse throw out of Main.
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--data") data = args[i + 1];
            else if (args[i] == "--image-maker") Scene.imageMaker = Enum.Parse<EnuProductType>(args[i + 1]);
        Scene.UseFolder(data);
        int port = Scene.FreePort();
        // The server gets the same port the scene is loaded with; offline, the port is still
        // passed to the scene.
        if (!offline) Gateway.GatewayServer.Start(port, Path.Combine(data, "server"));
        Scene.Load(port);
        EngineLoop.Step();
        string line;
        while (!EngineLoop.quitRequested && (line = Console.In.ReadLine()) != null)
        {
            // At most four words: the fourth keeps the rest of the line, so "send Player Move 1 2
            // 3" gives send, Player, Move and "1 2 3".
            string[] w = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            if (w[0] == "quit") break;
            try
            {
                if (w[0] == "frames")
                {
                    // A bad or missing count throws before continue, so the catch logs it and the
                    // step below still runs.
                    EngineLoop.RunFrames(int.Parse(w[1]));
                    continue;
                }
                Run(w);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            EngineLoop.Step();
        }
        EngineLoop.Quit();
        Gateway.GatewayServer.Stop();
        return 0;
    }

    static void Run(string[] w)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        switch (w[0])
        {
            case "send":
                GameObject go = GameObject.Find(w[1]);
                if (go == null)
                {
                    Debug.LogWarning("send: no active object " + w[1]);
                    return;
                }
                if (!Call(go, w[2], w.Length > 3 ? w[3].Split(' ', StringSplitOptions.RemoveEmptyEntries) : new string[0]))
                    Debug.LogWarning("send: no method " + w[2] + " on " + w[1] + " taking those arguments");
                break;
            case "key":
                // Rejoins and resplits so every word after the key name is a modifier: "key s ctrl
                // shift" presses LeftControl, LeftShift, then S; any word other than ctrl or shift
                // means LeftAlt.
                string[] all = string.Join(" ", w).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                for (int i = 2; i < all.Length; i++)
                    Input.PressKey(all[i] == "ctrl" ? KeyCode.LeftControl : all[i] == "shift" ? KeyCode.LeftShift : KeyCode.LeftAlt);
                Input.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true));
                break;
            case "file":
                FileBrowser.Answer(w.Length > 1 ? string.Join(" ", w.Skip(1)) : string.Empty);
                break;
            case "mouse":
                string mode = w.Length > 3 ? w[3] : "";
                // && binds first: down and drag hold button 0, no mode keeps its current state,
                // and any other mode releases it.
                bool down = mode == "down" || mode == "drag" || mode == "" && Input.GetMouseButton(0);
                Input.SetMouse(new Vector2(float.Parse(w[1], inv), float.Parse(w[2], inv)), 0, down);
                break;
            case "scroll":
                Input.SetScroll(float.Parse(w[1], inv));
                break;
            default:
                Debug.LogWarning("unknown command: " + w[0]);
                break;
        }
    }

    // Runs the first method of that name on the object's scripts that takes these arguments (the rest by their defaults).
    static bool Call(GameObject go, string method, string[] args)
    {
        foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>())
            foreach (MethodInfo m in b.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                ParameterInfo[] ps = m.GetParameters();
                // A method fits when it has at least as many parameters as arguments and every
                // extra one has a default; a conversion error on the first fit throws rather than
                // trying another.
                if (m.Name != method || ps.Length < args.Length || ps.Skip(args.Length).Any(p => !p.HasDefaultValue)) continue;
                // DoNotWrapExceptions lets the method's own exception reach the catch in Main as
                // it is.
                object r = m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, ps.Select((p, i) => i < args.Length ? Value(p.ParameterType, args[i]) : p.DefaultValue).ToArray(), null);
                if (r is IEnumerator e) b.StartCoroutine(e);
                return true;
            }
        return false;
    }

    // A typed argument: null, text, an enum name, an active object's name, x,y,z or x,y, or a number or bool.
    static object Value(Type t, string s)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Checked first, so the word null gives null even for a string parameter.
        if (s == "null") return null;
        if (t == typeof(string)) return s;
        if (t.IsEnum) return Enum.Parse(t, s, true);
        if (t == typeof(GameObject)) return GameObject.Find(s);
        if (typeof(Component).IsAssignableFrom(t)) return GameObject.Find(s)?.GetComponent(t);
        if (t == typeof(Vector3) || t == typeof(Vector2))
        {
            // Components come comma-separated without spaces, for example 1,2,3 for a Vector3.
            float[] f = s.Split(',').Select(x => float.Parse(x, inv)).ToArray();
            return t == typeof(Vector2) ? (object)new Vector2(f[0], f[1]) : new Vector3(f[0], f[1], f[2]);
        }
        // Numbers and bools parse in the invariant culture, so 2.5 and true read the same on any
        // machine.
        return System.Convert.ChangeType(s, t, inv);
    }
}
