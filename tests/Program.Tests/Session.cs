using System;
using System.IO;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// The app as the start joins it, for the job tests: the scene in a folder of its own, with or without the server stand-in.
public sealed class Session : IDisposable
{
    public readonly string folder = Path.Combine(Path.GetTempPath(), "program-tests", Guid.NewGuid().ToString("N"));
    readonly bool online;

    public Session(bool online = false)
    {
        this.online = online;
        Restart();
    }

    // The last session quits (its settings saved) and a new one starts in the same folder.
    public void Restart()
    {
        EngineLoop.Quit();
        EngineLoop.Reset();
        Gateway.GatewayServer.Stop();
        Scene.UseFolder(folder);
        int port = Scene.FreePort();
        if (online) Gateway.GatewayServer.Start(port, Path.Combine(folder, "server"));
        Scene.Load(port);
        EngineLoop.RunFrames(200);
    }

    // Runs frames until the condition holds, or fails after the given number of frames and at least 20 s
    // (a reply from the server stand-in arrives in real time, slower on a busy machine).
    public static void Until(Func<bool> done, int frames = 600)
    {
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; (i < frames || clock.Elapsed.TotalSeconds < 20) && !done(); i++)
        {
            EngineLoop.Step();
            if (i % 10 == 9 || i >= frames) System.Threading.Thread.Sleep(5);
        }
        Xunit.Assert.True(done(), "condition not reached");
    }

    // A local user left by an earlier session logs in from the login screen.
    public static void LogInOffline()
    {
        Directory.CreateDirectory(MakerAssets.PATH_ROOT + "kid_" + SocialManager.Instance.GetMd5Hash("secret") + "_-1");
        LoginManager.Instance.usernameInput.value = "kid";
        LoginManager.Instance.passwordInput.value = "secret";
        LoginManager.Instance.OnLoginClicked();
        EngineLoop.RunFrames(60);
    }

    // A new account made from the login screen, once the server answers; the app logs it in.
    public static void CreateAccount(string name)
    {
        Until(() => SocialManager.IsConnectedToInternet);
        LoginManager.Instance.newUsernameInput.value = name;
        LoginManager.Instance.newPasswordInput.value = "secret";
        LoginManager.Instance.OnCreateAccountClicked();
        Until(() => SocialManager.Instance.m_nUserID > 0 && SocialManager.Instance.m_sUsername == name);
    }

    public void Dispose()
    {
        EngineLoop.Reset();
        Gateway.GatewayServer.Stop();
        Directory.Delete(folder, true);
    }
}
