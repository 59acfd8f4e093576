using System;
using System.IO;
using UnityEngine;
using Xunit;

// The app's jobs, run through its own classes as the start joins them (offline, no server).
public class JobTests : IDisposable
{
    public JobTests()
    {
        EngineLoop.Reset();
        Scene.UseFolder(Path.Combine(Path.GetTempPath(), "program-tests", Guid.NewGuid().ToString("N")));
        Scene.Load();
        EngineLoop.RunFrames(200);
    }

    public void Dispose()
    {
        EngineLoop.Reset();
    }

    // A local user left by an earlier session logs in from the login screen.
    static void LogInOffline()
    {
        SocialManager sm = SocialManager.Instance;
        Directory.CreateDirectory(MakerAssets.PATH_ROOT + "kid_" + sm.GetMd5Hash("secret") + "_-1");
        LoginManager.Instance.usernameInput.value = "kid";
        LoginManager.Instance.passwordInput.value = "secret";
        LoginManager.Instance.OnLoginClicked();
        EngineLoop.RunFrames(60);
    }

    [Fact]
    public void LogsInOffline()
    {
        Assert.False(SocialManager.Instance.m_bIsConnectedToInternet);
        LogInOffline();
        Assert.Equal("kid", SocialManager.Instance.m_sUsername);
        Assert.Equal(-1, SocialManager.Instance.m_nUserID);
        Assert.Equal("kid", UserSettings.Instance.profileUsernameLabel.text);
    }
}
