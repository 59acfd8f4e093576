/*
 * Fills the login screen's fields and presses login or create account, depending on whether a test
 * bot name is saved; CreatedTestbot waits for the login to finish.
 */
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// The test bot's login step: logs in as the saved test bot, or creates a new test bot account
/// first. The controller calls CreatedTestbot once the account exists.
/// </summary>
public class AutotestTaskLogin : AutotestTask
{
    public string password = "testbot";

    public override void DoAutotestTask(Action completion, AutotestLogger logger)
    {
        LoginManager login = LoginManager.Instance;
        string botName = PlayerPrefs.GetString("TestBotName", string.Empty);
        login.passwordInputText = password;
        if (botName == string.Empty)
        {
            // Stays set until CreatedTestbot sees the user logged in.
            AutotestController.Instance.creatingUser = true;
            // A random name from testbot10000 to testbot99998; Range excludes its upper bound for
            // ints.
            login.usernameInputText = "testbot" + UnityEngine.Random.Range(10000, 99999);
            if (logger != null) logger.Log("create account " + login.usernameInputText);
            if (login.newUsernameInput != null) login.newUsernameInput.value = login.usernameInputText;
            if (login.newPasswordInput != null) login.newPasswordInput.value = password;
            login.OnCreateAccountClicked();
        }
        else
        {
            if (logger != null) logger.Log("log in " + botName);
            login.usernameInputText = botName;
            if (login.usernameInput != null) login.usernameInput.value = botName;
            if (login.passwordInput != null) login.passwordInput.value = password;
            login.OnLoginClicked();
        }
        // Called right after the click, without waiting for the server.
        completion();
    }

    public IEnumerator CreatedTestbot()
    {
        // Polls once a frame with no time limit.
        while (!SocialManager.IsLoggedIn)
        {
            yield return null;
        }
        AutotestController.Instance.creatingUser = false;
    }
}
