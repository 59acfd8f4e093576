using System;
using Xunit;

// The app's online jobs against the server stand-in, through the login screen as a user fills it.
public class OnlineJobTests : IDisposable
{
    readonly Session session = new Session(true);

    public void Dispose()
    {
        session.Dispose();
    }

    [Fact]
    public void SignsUpLogsOutAndLogsIn()
    {
        Session.Until(() => SocialManager.IsConnectedToInternet);
        LoginManager login = LoginManager.Instance;
        login.newUsernameInput.value = "kid";
        login.newPasswordInput.value = "secret";
        login.OnCreateAccountClicked();
        Session.Until(() => SocialManager.IsLoggedIn);
        Assert.Equal("kid", SocialManager.Instance.m_sUsername);
        SocialManager.Instance.LogoutUser(HandleSocialEvents.Instance.gameObject);
        Session.Until(() => !SocialManager.IsLoggedIn);
        login.usernameInput.value = "kid";
        login.passwordInput.value = "secret";
        login.OnLoginClicked();
        Session.Until(() => SocialManager.IsLoggedIn);
        Assert.True(SocialManager.Instance.m_nUserID > 0);
    }
}
