using System;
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
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--data") data = args[i + 1];
        Scene.UseFolder(data);
        int port = Scene.FreePort();
        if (!offline) Gateway.GatewayServer.Start(port, Path.Combine(data, "server"));
        Scene.Load(port);
        EngineLoop.Step();
        string line;
        while (!EngineLoop.quitRequested && (line = Console.In.ReadLine()) != null)
        {
            string[] w = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            if (w[0] == "quit") break;
            try
            {
                if (w[0] == "frames")
                {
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
                string arg = w.Length > 3 ? w[3] : null;
                go.SendMessage(w[2], arg == null ? null : Convert(go, w[2], arg));
                break;
            case "key":
                string[] all = string.Join(" ", w).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                for (int i = 2; i < all.Length; i++)
                    Input.PressKey(all[i] == "ctrl" ? KeyCode.LeftControl : all[i] == "shift" ? KeyCode.LeftShift : KeyCode.LeftAlt);
                Input.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true));
                break;
            case "mouse":
                string mode = w.Length > 3 ? w[3] : "";
                bool down = mode == "down" || mode == "drag" || mode == "" && Input.GetMouseButton(0);
                Input.SetMouse(new Vector2(float.Parse(w[1], inv), float.Parse(w[2], inv)), 0, down);
                break;
            default:
                Debug.LogWarning("unknown command: " + w[0]);
                break;
        }
    }

    static object Convert(GameObject go, string method, string arg)
    {
        foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>())
            for (Type t = b.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    ParameterInfo[] ps = m.GetParameters();
                    if (m.Name != method || ps.Length != 1 || ps[0].ParameterType == typeof(string)) continue;
                    Type pt = ps[0].ParameterType;
                    if (pt.IsEnum) return Enum.Parse(pt, arg, true);
                    if (pt.IsPrimitive) return System.Convert.ChangeType(arg, pt, CultureInfo.InvariantCulture);
                }
        return arg;
    }
}
