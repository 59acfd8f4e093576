/*
 * Links the local user to a server account through a popup. On Awake, if there is no user id yet,
 * stored offline credentials are checked: a match logs in at once, otherwise the user picks
 * logging in or creating an account. Both paths put the old user id and a password hash in
 * PlayerPrefs before calling SocialManager, and LoginUserResponse reads them back on success.
 * `_creating` decides how a failure is shown. When owned designs arrive and more than one is a
 * hero, the user must keep one of two; SyncComplete then shows success and clears
 * `syncInProgress`.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using SmartLocalization;

public class PopupSyncUser : MonoBehaviour
{
	public GameObject loadingPanel;
	public GameObject doYouHaveAccountPanel;
	public GameObject loginToUserPanel;
	public GameObject successPanel;
	public GameObject multiHeroPanel;

	public GameObject cancelButton;

	public UILabel syncLabel;
	public UILabel successLabel;

	public UIInput usernameInput;
	public UIInput passwordInput;

	public GameObject loginErrorObject;
	public UILabel loginErrorLabel;

	public GameObject nameTakenPanel;
	public UILabel nameTakenHeaderLabel;
	public UILabel nameTakenLabel;
	public UIInput nameTakenInput;
	public GameObject nameTakenLoading;

	public Transform[] heroParents;
	public UISprite[] heroSelectBorders;
	public Hero[] heroes;

	public GameObject errorPanel;

	/// <summary>
	/// True during a create-account request and false during a login; LoginUserResponse uses it to
	/// choose between the name-taken panel and the login error on failure.
	/// </summary>
	bool _creating;
	/// <summary>
	/// Set to true only by TeacherWithNoUserAccount.
	/// </summary>
	bool _isTeacher=false;

	/// <summary>
	/// Owned designs of type Hero, rebuilt on each GotOwnedDesignsAfterSyncCoroutine run;
	/// HeroChoiceComplete indexes it to find the hero to delete.
	/// </summary>
	List<DesignInfo> _heroes = new List<DesignInfo>();
	
	/// <summary>
	/// Slot index into heroParents and heroSelectBorders of the chosen hero, -1 until ChooseHero
	/// first runs.
	/// </summary>
	int _selectedHeroIdx = -1;

	/// <summary>
	/// Username captured in CreateNewUser and passed to GetRandomUsername.
	/// </summary>
	string _originalUsername = string.Empty;

	void Awake()
	{
		// if this is the first time we've called this and there is no userid
		// sign in offline with offline credentials
		if (SocialManager.Instance.m_nUserID <0) {
			InitialTestOfflineCredentials();
		} else {
			Debug.Log ("we've already done this... ");
		}
	}

	/// <summary>
	/// The loading panel stays up after the check starts; in this class
	/// TestOfflineCredentialsReply, LoginUserResponse, SyncComplete and ShowError hide it.
	/// </summary>
	void InitialTestOfflineCredentials()
	{
		SocialManager.Instance.TestOfflineCredentials(SocialManager.Instance.m_sUsername, SocialManager.Instance.m_sPassword, LoginManager.Instance.passwordInputText, false, HandleSocialEvents.Instance.gameObject);
		loadingPanel.SetActive(true);
	}

	/// <summary>
	/// On a match the current password hash is saved as the sync hash and login starts with no user
	/// input; otherwise the user is asked whether they already have an account.
	/// </summary>
	public void TestOfflineCredentialsReply(bool matchingCredentials, bool startSync)
	{
		if(matchingCredentials) {
			Debug.Log("credentials match... auto starting sync");
			// These keys carry the old user id and the password hash to LoginUserResponse, which
			// reads them after the login succeeds.
			PlayerPrefs.SetInt("SyncingUserId", SocialManager.Instance.m_nUserID);
			PlayerPrefs.SetString("SyncPasswordHash", SocialManager.Instance.m_sPassword);
			
			syncLabel.text = "Syncing...";
			
			// Cancel is hidden while a request is in flight; LoginUserResponse shows it again on
			// failure.
			cancelButton.SetActive(false);
			
			SocialManager.Instance.syncInProgress = true;
			_creating = false;
			SocialManager.Instance.LoginUser(SocialManager.Instance.m_sUsername, LoginManager.Instance.gameObject, null, string.Empty, string.Empty);
		} else {
			Debug.Log("credentials don't match...");
			loadingPanel.SetActive(false);
			doYouHaveAccountPanel.SetActive(true);
			if(startSync) {
				Debug.Log("tried to login for sync but failed");
				// ERROR - there are no valid sync credentials
			}
		}
	}

	/// <summary>
	/// Reuses the name-taken panel as a greeting with the suggested name pre-filled;
	/// SubmitNewUsername then creates the account from whatever the input holds.
	/// </summary>
	public void TeacherWithNoUserAccount(string suggestedUsername, string teacherEmail)
	{
		loadingPanel.SetActive(false);
		
		nameTakenHeaderLabel.color = Colours.Instance.turquoise;
		nameTakenHeaderLabel.text = "Hello!";
		
		// The [c][EF3742]...[-][/c] tags are label colour markup around the name.
		nameTakenLabel.text = "Can I call you [c][EF3742]" + suggestedUsername + "[-][/c]?";
		nameTakenInput.value = suggestedUsername;
		nameTakenPanel.SetActive(true);
		
		_isTeacher = true;
		
		SocialManager.Instance.teacherEmail = teacherEmail;

	}

	public void HaveAccountButtonPressed()
	{
		doYouHaveAccountPanel.SetActive(false);
		loginToUserPanel.SetActive(true);
	}

	public void DontHaveAccountButtonPressed()
	{
		doYouHaveAccountPanel.SetActive(false);
		
		CreateNewUser(SocialManager.Instance.m_sUsername);
	}

	public void BackFromLoginToUserPressed()
	{
		loginToUserPanel.SetActive(false);
		doYouHaveAccountPanel.SetActive(true);
	}

	/// <summary>
	/// A username that is empty after trimming does nothing and leaves the panel open.
	/// </summary>
	public void SubmitSyncCredentials()
	{
		string suppliedUsername = usernameInput.value.Trim();

		if(suppliedUsername != string.Empty)
		{
			string suppliedPassword = passwordInput.value.Trim();

			string passwordHash = string.Empty;

			// An empty password field falls back to the hash of the stored DefaultHumanPassword.
			if(suppliedPassword == string.Empty)
			{
				passwordHash = SocialManager.Instance.GetMd5Hash(PlayerPrefs.GetString("DefaultHumanPassword"));
			}
			else
			{
				passwordHash = SocialManager.Instance.GetMd5Hash(suppliedPassword);
			}
		
			PlayerPrefs.SetInt("SyncingUserId", SocialManager.Instance.m_nUserID);
			PlayerPrefs.SetString("SyncPasswordHash", passwordHash);

			syncLabel.text = "Syncing...";

			loginToUserPanel.SetActive(false);
			loadingPanel.SetActive(true);

			cancelButton.SetActive(false);

			SocialManager.Instance.syncInProgress = true;
			_creating = false;
			SocialManager.Instance.LoginUser(suppliedUsername, LoginManager.Instance.gameObject, null, string.Empty, passwordHash);
		}
	}

	/// <summary>
	/// Called from DontHaveAccountButtonPressed with the current username and from
	/// SubmitNewUsername with a retry name; each call rewrites SyncUsername and recaptures
	/// _originalUsername.
	/// </summary>
	public void CreateNewUser(string username)
	{
		PlayerPrefs.SetInt("SyncingUserId", SocialManager.Instance.m_nUserID);
		PlayerPrefs.SetString("SyncPasswordHash", SocialManager.Instance.m_sPassword);
		PlayerPrefs.SetString("SyncUsername", username);

		syncLabel.text = "Syncing...";
		doYouHaveAccountPanel.SetActive(false);
		loadingPanel.SetActive(true);

		SocialManager.Instance.syncInProgress = true;
		_creating = true;
		_originalUsername = SocialManager.Instance.m_sUsername;

		// The stored secret is Base64; it is decoded to bytes and read as UTF-8 text before being
		// sent with the username.
		string secret = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(SocialManager.Instance.localUserInfo.secret));

		SocialManager.Instance.CreateAccountWithUsername(username, secret, LoginManager.Instance.gameObject, null, string.Empty);
	}

	/// <summary>
	/// failReason depends on _creating. When creating, 0 means the requested name is taken and
	/// suggestedUsername is offered. When logging in, 0 is a wrong password and 1 an unknown user.
	/// Other reasons leave the error text unchanged, but the login panel still reappears.
	/// </summary>
	public void LoginUserResponse(bool success, int failReason = -1, string requestedUsername = "", string suggestedUsername = "")
	{
		if (success) {
			Debug.Log("user is logged in... start the sync process");
			// sync user data
			SocialManager.Instance.m_sPassword = PlayerPrefs.GetString("SyncPasswordHash");
			PlayerPrefs.SetString("PasswordHash", SocialManager.Instance.m_sPassword);
			// move data to new user
			MakerAssets.Instance.MoveCurrentDataToNewUser();
		
		
			// we must get the currently logged in ID after the move because this is set in the
			// socialmanager.loginwithusername response
			int originalUserId = PlayerPrefs.GetInt ("SyncingUserId");
		
			SocialManager.Instance.m_bIsConnectedToInternet = true;
			
			HandleSocialEvents.Instance.OnLoggedIn (false, false, originalUserId);

		} else {
			loadingPanel.SetActive(false);
			if(_creating) {
				if(failReason == 0) {
					nameTakenLoading.SetActive(false);
					nameTakenLabel.text = "[c][EF3742]" + requestedUsername + "[-][/c] is taken, but do you like this name?";
					nameTakenInput.value = suggestedUsername;
					
					nameTakenPanel.SetActive(true);
				}
			} else {
				if(failReason == 0) {
					loginErrorLabel.text = "Your password is wrong!";
				} else if(failReason == 1) {
					loginErrorLabel.text = "There's no user with that username!";
				}
				
				// Stopping the tween and resetting to zero scale makes each failure replay the
				// bounce from nothing, even if an earlier bounce is still running.
				iTween.Stop(loginErrorObject);
				loginErrorObject.transform.localScale = Vector3.zero;
				loginToUserPanel.SetActive(true);
				loginErrorObject.SetActive(true);
				
				iTween.ScaleTo(loginErrorObject, iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutBounce"));
			}
		
			cancelButton.SetActive(true);
		}
	}

	public void RandomiseName()
	{
		// When offline the button does nothing and no spinner is shown.
		if(SocialManager.Instance.m_bIsConnectedToInternet)
		{
			nameTakenLoading.SetActive(true);
			SocialManager.Instance.GetRandomUsername(_originalUsername, LoginManager.Instance.gameObject);
		}	
	}
	
	/// <summary>
	/// Receives the GetRandomUsername result and hides the spinner shown by RandomiseName.
	/// </summary>
	public void SetRandomisedName(string randomUsername)
	{
		nameTakenLoading.SetActive(false);
		nameTakenInput.value = randomUsername;
	}

	public void SubmitNewUsername()
	{
		string newUsername = nameTakenInput.value.Trim();
		
		if(newUsername.Length > 0)
		{
			nameTakenPanel.SetActive(false);
			loadingPanel.SetActive(true);
			CreateNewUser(newUsername);
		}
	}

	public void GotOwnedDesignsAfterSync(bool ownedDesignsRetrieved)
	{
		StartCoroutine(GotOwnedDesignsAfterSyncCoroutine(ownedDesignsRetrieved));
	}

	/// <summary>
	/// With two or more heroes it shows the choice panel and loads each onto a display slot, up to
	/// heroes.Length. Missing heroData is fetched through PreviewDesign, and the loop waits frame
	/// by frame until it is set. With zero or one hero it syncs and finishes at once.
	/// </summary>
	public IEnumerator GotOwnedDesignsAfterSyncCoroutine(bool ownedDesignsRetrieved)
	{
		// count the owned heroes
		_heroes.Clear();

		foreach(DesignInfo design in DesignManager.Instance.ownedDesigns)
		{
			if(design.designType == EnuDesignType.Hero)
				_heroes.Add(design);
		}

		if(_heroes.Count > 1)
		{
			Debug.Log("detected multiple heroes... choose one");

			doYouHaveAccountPanel.SetActive(false);
			loadingPanel.SetActive(false);
			multiHeroPanel.SetActive(true);

			for(int i=0; i < _heroes.Count && i < heroes.Length; i++)
			{
				if(_heroes[i].heroData != null)
				{
					HeroEditor.Instance.LoadHeroDataOnHero(heroes[i], _heroes[i].heroData);
				}
				else
				{
					yield return StartCoroutine(SocialManager.Instance.PreviewDesign(_heroes[i].globalUID, HandleSocialEvents.Instance.gameObject, false));
					while(_heroes[i].heroData == null)
						yield return null;
					
					HeroEditor.Instance.LoadHeroDataOnHero(heroes[i], _heroes[i].heroData);
				}
			}
		}
		else
		{
			HandleSocialEvents.Instance.SyncLocalToServerDesign();
			StartCoroutine(UserSettings.Instance.LoadHero(ownedDesignsRetrieved));
			SyncComplete();
		}
	}

	/// <summary>
	/// Only slots 0 and 1 can be picked, so only the first two heroes are selectable.
	/// </summary>
	public void ChoseLeftHero()
	{
		ChooseHero(0);
	}
	public void ChoseRightHero()
	{
		ChooseHero(1);
	}

	void ChooseHero(int idx)
	{
		// Picking the slot that is already selected does nothing.
		if(_selectedHeroIdx != idx)
		{
			// The previous choice shrinks back to scale 1 with the grey border, and the new one
			// grows to 1.5 with the highlight border.
			if(_selectedHeroIdx != -1)
			{
				iTween.Stop(heroParents[_selectedHeroIdx].gameObject);
				iTween.ScaleTo(heroParents[_selectedHeroIdx].gameObject, iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutQuad"));
				heroSelectBorders[_selectedHeroIdx].color = new Color((float)207/(float)255, (float)211/(float)255, (float)211/(float)255);
			}
			
			iTween.Stop(heroParents[idx].gameObject);
			iTween.ScaleTo(heroParents[idx].gameObject, iTween.Hash("scale", Vector3.one * 1.5f, "time", 0.5f, "easetype", "easeOutQuad"));
			heroSelectBorders[idx].color = new Color((float)242/(float)255, (float)123/(float)255, (float)125/(float)255);

			_selectedHeroIdx = idx;
		}
	}

	public void HeroChoiceComplete()
	{
		// Slot 1 chosen deletes _heroes[0], slot 0 chosen deletes _heroes[1], and -1 (nothing
		// chosen) also deletes _heroes[0].
		int idxToDelete = (_selectedHeroIdx == 0) ? 1 : 0;
		DesignManager.Instance.DeleteDesignConfirmation(true, _heroes[idxToDelete]);
		HandleSocialEvents.Instance.SyncLocalToServerDesign();
		StartCoroutine(UserSettings.Instance.LoadHero(true));
		
		SyncComplete();
	}

	public void SyncComplete()
	{
		// Marks the connection as live: green label colour, the colour tween disabled so the
		// colour stays fixed, and the localized connected text.
		UserSettings.Instance.UpdateProfileButton(true, true, false);
		UserSettings.Instance.connectionIndicatorLabel.color = new Color(0f, (float)170/(float)255, (float)12/(float)255);
		UserSettings.Instance.connectionIndicatorLabel.GetComponent<TweenColor>().enabled = false;
		UserSettings.Instance.connectionIndicatorLabel.text = LanguageManager.Instance.GetTextValue("ConnectionStatusConnected");
		
		// Text for fa-IR is passed through ArabicFixer before display.
		if(LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR")
		{
			UserSettings.Instance.connectionIndicatorLabel.text = ArabicSupport.ArabicFixer.Fix(UserSettings.Instance.connectionIndicatorLabel.text, false, false);
		}

		// set userpic
		Texture2D heroPic = UserSettings.Instance.GetHeroPicForCurrentUser();
		// The existing texture is kept when no hero picture is returned.
		if(heroPic)
		{
			UserSettings.Instance.heroTexture.mainTexture = heroPic;
		}

		multiHeroPanel.SetActive(false);
		doYouHaveAccountPanel.SetActive(false);
		loadingPanel.SetActive(false);

		successLabel.text = "All done! You are now [c][F27B7D]" + SocialManager.Instance.m_sUsername + "[-][/c]";
		successPanel.SetActive(true);

		// Clearing syncInProgress ends the sync begun by the login or create paths.
		SocialManager.Instance.syncInProgress = false;
	}

	/// <summary>
	/// Once the success panel is visible, later errors are ignored and cannot replace it.
	/// </summary>
	public void ShowError()
	{
		if(successPanel.activeSelf)
		{
			return;
		}
		
		loadingPanel.SetActive(false);
		doYouHaveAccountPanel.SetActive(false);
		nameTakenPanel.SetActive(false);
		loginToUserPanel.SetActive(false);
		multiHeroPanel.SetActive(false);
		
		errorPanel.SetActive(true);
	}
}
