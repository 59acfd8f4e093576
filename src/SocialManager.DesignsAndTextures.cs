using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System;
using System.Text.RegularExpressions;


using BestHTTP;

public partial class SocialManager : MonoBehaviour
{
	#region Server_Queries

	/// <summary>
	/// The clear password is sent next to the hashed one. This query allows a 20 second timeout and
	/// 3 retries.
	/// </summary>
	public void TestOfflineCredentials(string username, string password, string clearPassword, bool startSync, GameObject pReceiver)
	{
		WWWForm pForm = new WWWForm();
		pForm.AddField("username", username);
		pForm.AddField("password", password);
		pForm.AddField("startSync", startSync ? 1 : 0);
		pForm.AddField("clearPassword", clearPassword);
		
		pForm.AddField("method", "TestOfflineCredentials");

		StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "TestOfflineCredentials", pReceiver, 20, 3));
	}

	/// <summary>
	/// Update the istance of UserChallenge on the user_challenge table 
	/// </summary>
	/// <param name="userChallenge">UserChallenge object to be stored</param>
	/// <param name="pReceiver">Callback receiver</param>
	public void SyncUserChallenge(UserChallenge userChallenge, GameObject pReceiver)
	{
		string sToken = GetToken(false);
		// The session token is sent in the password field. Every authenticated call below follows
		// the same pattern.
		string sCipheredPassword = m_sSessionToken;
		WWWForm pForm = new WWWForm();
		pForm.AddField("username", m_sUsername);
		pForm.AddField("password", sCipheredPassword);
		pForm.AddField("token", sToken);
		pForm.AddField("user_id", m_nUserID);

		pForm.AddField("challengeId", userChallenge.challengeId);
		pForm.AddField("designUid", userChallenge.designUID);

		pForm.AddField("status", userChallenge.status);
		// Timestamps are converted to UTC before formatting, so the server gets the same time
		// whatever the device's time zone.
		string sDateToSend = userChallenge.updatedAt.ToUniversalTime().ToString(TIMESTAMP_FORMAT);
		pForm.AddField("updatedAt", sDateToSend);

		if (userChallenge.assessment != null)
		{
			string result = "";
			// Result index mapping is 0 = SATISFACTORY, 1 = ABOVE SATISFACTORY, and any other
			// value = BELOW SATISFACTORY.
			if(userChallenge.assessment.ResultIndex == 0)
				result = "SATISFACTORY";
			else if(userChallenge.assessment.ResultIndex == 1)
					result = "ABOVE SATISFACTORY";
			else
					result = "BELOW SATISFACTORY";
			pForm.AddField("assessmentResult", result);
			pForm.AddField("assessmentComment", userChallenge.assessment.Feedback);

			Challenge challenge = MakerAssets.Instance.GetCurriculumChallenge(userChallenge.challengeId);
			if (challenge != null)
			{
				var cmInfoList = challenge.curriculumInfo;
				if(cmInfoList!=null)
				{
					// Only the first curriculum entry whose short name matches is sent. If none
					// matches, parentCurriculumId is left out.
					foreach(DataModel.ChallengeCurriculumInfo ccInfo in cmInfoList)
					{
						if (ccInfo.shortName == userChallenge.assessment.CurriculumName)
						{
							pForm.AddField("parentCurriculumId", ccInfo.parentCurriculumId);
							break;
						}
					}
				}
			}
		}

		pForm.AddField("method", "SyncUserChallenge");

		StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "SyncUserChallenge", pReceiver));
	}

	/// <summary>
	/// Notifies the server that the user has seen the level up
	/// </summary>
	/// <param name="pReceiver">Callback receiver</param>
	public void UserHasSeenLevelUp(GameObject pReceiver)
	{
		string sToken = GetToken(false);

		string sCipheredPassword = m_sSessionToken;
		WWWForm pForm = new WWWForm();
		pForm.AddField("username", m_sUsername);
		// Outside Maker3D, the username is also sent as the email field.
		if (application != EnuApplication.Maker3D) {
			pForm.AddField("email", m_sUsername);
		}
		pForm.AddField("password", sCipheredPassword);
		pForm.AddField("token", sToken);
		if (m_bIsLoggedIn)
		{
			pForm.AddField("user_id", m_nUserID);
		}

		pForm.AddField("method", "UserHasSeenLevelUp");

		StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "UserHasSeenLevelUp", pReceiver));
	}

	public void AddToUserMetricTally(int eventType, int eventValue, GameObject pReceiver = null)
	{
		string sToken = GetToken(false);
		string sCipheredPassword = m_sSessionToken;
		WWWForm pForm = new WWWForm();
		pForm.AddField("username", m_sUsername);
		pForm.AddField("password", sCipheredPassword);
		pForm.AddField("token", sToken);
		pForm.AddField("user_id", m_nUserID);

		pForm.AddField("eventType", eventType);
		pForm.AddField("eventValue", eventValue);
		pForm.AddField("method", "AddToUserMetricTally");

		StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "AddToUserMetricTally", pReceiver));
	}

	/// <summary>
	/// Hit a funnel event for tracking.
	/// </summary>
	/// <param name="eventName">Event name.</param>
	public void HitFunnelEvent(string eventName)
	{
		string sToken = GetToken(false);
		string sCipheredPassword = m_sSessionToken;
		WWWForm pForm = new WWWForm();
		pForm.AddField("username", m_sUsername);
		pForm.AddField("password", sCipheredPassword);
		pForm.AddField("token", sToken);
		pForm.AddField("user_id", m_nUserID);
		pForm.AddField("eventName", eventName);
		pForm.AddField("method", "HitFunnelEvent");

		// Nothing receives a callback, so the outcome of this event is never reported back.
		StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "HitFunnelEvent", null));
	}

	/// <summary>
	/// Request a list of designs that match the keyword arguments
	/// </summary>
	/// <param name="sSearchKeywords">Keywords passed by user</param>
	/// <param name="nDesignsType">Type of designs the user is looking for. Set to -1 to avoid filtering.</param>
	/// <param name="nAuthorUID">Creator id to be used as a filter. Set to -1 to avoid filtering.</param>
	/// <param name="fromMyDesigns">Only match designs from MyDesigns.</param>
	/// <param name="nMaxResults">Maximium amount of rows returned</param>
	/// <param name="nOffset">Results start from this index</param>
	/// <param name="sOrderBy">Defines sorting of the returned list of designs</param>
	/// <param name="sShowBy">Defines the filtering of designs</param>
	/// <param name="sScope">Defines the scope of the query. "Class" adds the active class to the request</param>
	/// <param name="bLiked">Flag to limit the requested designs to only those that the user has favourited</param>
	/// <param name="bFeatured">Flag to limit the requested designs to only those that have been featured</param>
	/// <param name="pReceiver">Event receiver</param>
	/// <param name="requestInfo">Free form information that will be passed to the callback</param>
	/// <param name="hallOfFame">Flag to get only the Hall of Fame challenges</param>
	/// <param name="competitionId">Competition id to be used as a filter. Set to -1 to avoid filtering.</param>
	public void GetMatchingLevels(string sSearchKeywords, int nDesignsType, int nAuthorUID, bool fromMyDesigns, int nMaxResults, int nOffset, string sOrderBy, string sShowBy, string sScope, bool bLiked, bool bFeatured, GameObject pReceiver, string requestInfo = null, bool hallOfFame = false, int competitionId = -1)
	{
		WWWForm pForm = new WWWForm();

		if (m_bIsLoggedIn)
		{
			string sToken = GetToken(false);
			string sCipheredPassword = m_sSessionToken;
			pForm.AddField("username", m_sUsername);

			if (application != EnuApplication.Maker3D) {
				pForm.AddField("email", m_sUsername);
			}

			pForm.AddField("password", sCipheredPassword);
			pForm.AddField("token", sToken);
			pForm.AddField("user_id", m_nUserID);
		}
					
		pForm.AddField("Keywords", sSearchKeywords);
		pForm.AddField("Limit", nMaxResults);
		pForm.AddField("Offset", nOffset);
		pForm.AddField("OrderBy", sOrderBy);
		pForm.AddField("ShowBy", sShowBy);
		pForm.AddField("Scope", sScope);
		// If there is no active class, a "Class" scope is sent without googleClassId.
		if (sScope == "Class")
		{
			GoogleClass activeClass = GetActiveGoogleClass();

			if (activeClass!=null)
			{
				pForm.AddField("googleClassId", activeClass.id);
			}
		}

		pForm.AddField("IsFavorited", bLiked.ToString());

		if (bFeatured)
		{
			pForm.AddField("IsFeatured", bFeatured.ToString());
		}

		// A value of -1 leaves the filter out of the request entirely, rather than sending -1.
		if (nDesignsType != -1)
		{
			pForm.AddField("Type", nDesignsType);
		}
		
		if (nAuthorUID != -1)
		{
			pForm.AddField("OwnerUID", nAuthorUID);
		}

		if (hallOfFame)
		{
			pForm.AddField("HallOfFame", hallOfFame.ToString());
		}

		if (competitionId != -1)
		{
			pForm.AddField("competitionId", competitionId);
		}

		pForm.AddField("MyDesigns", fromMyDesigns.ToString());
		pForm.AddField("GetData","False");
		pForm.AddField("ViewingPolicy",(int)m_eViewingPolicy);
		pForm.AddField("tData", 1);
		pForm.AddField("version", appVersion);

		pForm.AddField("method", "GetMatchingLevels");
		
		// A requestInfo value is passed to the callback without being changed, which lets the
		// caller tell overlapping searches apart.
		StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "GetMatchingLevels", pReceiver, 20, 2, requestInfo));
	}
	
	/// <summary>
	/// Request a list of designs placed on the closest locations to the provided coordinates.
	/// </summary>
	/// <param name="sSearchKeywords">Keywords to filter the search</param>
	/// <param name="nMaxResults">Maximium amount of rows returned</param>
	/// <param name="nOffset">Results start from this index</param>
	/// <param name="bFollowed">Flag to only return designs made by followed users</param>
	/// <param name="vLocation">Location to compare distances with</param>
	/// <param name="pReceiver">Callback receiver</param>
	public void GetClosestDesigns(string sSearchKeywords, int nMaxResults, int nOffset, bool bFollowed, Vector2 vLocation, GameObject pReceiver)
	{
		WWWForm pForm = new WWWForm();

		if (m_bIsLoggedIn)
		{
			string sToken = GetToken(false);
			string sCipheredPassword = m_sSessionToken;
			pForm.AddField("username", m_sUsername);
			if (application != EnuApplication.Maker3D) {
				pForm.AddField("email", m_sUsername);
			}
			pForm.AddField("password", sCipheredPassword);
			pForm.AddField("token", sToken);

		}

		pForm.AddField("Keywords", sSearchKeywords);
		pForm.AddField("Limit", nMaxResults);
		pForm.AddField("Offset", nOffset);
		pForm.AddField("FollowedUsers", bFollowed.ToString());
		// Coordinates are sent as scaled, rounded integers. For example, with a factor of
		// 1,000,000, a latitude of 51.5 is sent as 51500000.
		pForm.AddField("Latitude", (int)Math.Round(vLocation.x * FLOAT_BETTER_PRECISION));
		pForm.AddField("Longitude", (int)Math.Round(vLocation.y * FLOAT_BETTER_PRECISION));
		
		pForm.AddField("method", "GetClosestDesigns");

		StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "GetClosestDesigns", pReceiver));
	}
	
	/// <summary>
	/// Request fully design data
	/// </summary>
	/// <param name="sDesignID">Design UID</param>
	/// <param name="pReceiver">Callback receiver</param>
	public void GetDesignData(string sDesignID, GameObject pReceiver)
	{
		WWWForm pForm = new WWWForm();

		if (m_bIsLoggedIn)
		{
			string sToken = GetToken(false);
			string sCipheredPassword = m_sSessionToken;
			pForm.AddField("username", m_sUsername);
			if (application != EnuApplication.Maker3D) {
				pForm.AddField("email", m_sUsername);
			}
			pForm.AddField("password", sCipheredPassword);
			pForm.AddField("token", sToken);
			pForm.AddField("user_id", m_nUserID);
		}

		pForm.AddField("DesignUID", sDesignID);
		pForm.AddField("GetDoodlerData", 1);
		pForm.AddField("GetNewCharacterData", 1);

		pForm.AddField("method", "GetDesignData");

		// Full design data can be large, so this request gets a 60 second timeout.
		StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "GetDesignData", pReceiver, 60, 3));
	}

	public void SubmitDesignDescription(string designId, string description, GameObject pReceiver)
	{
		WWWForm form = new WWWForm();

		if (m_bIsLoggedIn)
		{
			string token = GetToken(false);
			string sCipheredPassword = m_sSessionToken;
			form.AddField("username", m_sUsername);
			form.AddField("password", sCipheredPassword);
			form.AddField("token", token);
			form.AddField("user_id", m_nUserID);
		}

		form.AddField("design_id", designId);
		form.AddField("description", description);

		form.AddField("method", "UpdateDesignDescription");

		StartCoroutine(PerformQuery(m_sServiceUrl, form, "UpdateDesignDescription", pReceiver));
	}

	public void PurchaseDesign(string designUID, bool ignoreCopy, GameObject pReceiver)
	{
		string sToken = GetToken(false);
		string sCipheredPassword = m_sSessionToken;
		WWWForm pForm = new WWWForm();
		pForm.AddField("username", m_sUsername);
		if (application != EnuApplication.Maker3D) {
			pForm.AddField("email", m_sUsername);
		}
		if (m_bIsLoggedIn)
		{
			pForm.AddField("user_id", m_nUserID);
		}
		pForm.AddField("password", sCipheredPassword);
		pForm.AddField("token", sToken);
		pForm.AddField("originalUID", designUID);

		// When ignoreCopy is set, no sharing policy is sent.
		if (ignoreCopy) {
			pForm.AddField("ignoreCopy", 1);
		}
		else {
			pForm.AddField("SharingPolicy", (int) m_eSharingPolicy);
		}

		pForm.AddField("method", "PurchaseDesign");

		StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "PurchaseDesign", pReceiver));
	}

	/// <summary>
	/// Sends new and existing designs to the server for saving on the DB.
	/// </summary>
	/// <param name="sDesignID">design unique id.</param>
	/// <param name="sParentID">parent's design unique id.</param>
	/// <param name="sDisplayName">user selected name for the design.</param>
	/// <param name="sDescription">description.</param>
	/// <param name="bgColor">background color HEX string.</param>
	/// <param name="nCost">design cost.</param>
	/// <param name="nDesignType">design type.</param>
	/// <param name="sOtherData">other data for DB storage.</param>
	/// <param name="aData">serialized design data to be saved. Only sent if not null.</param>
	/// <param name="aCameraData">serialized data with the camera settings.</param>
	/// <param name="sTags">CSV string with the designs tags.</param>
	/// <param name="bIsShared">flag to indicate if the user wants to share the design.</param>
	/// <param name="bIsCustomisable">if set to <c>true</c> the user wants to set this design to be editable.</param>
	/// <param name="sMeshesUsed">CSV string with the meshes used on this design.</param>
	/// <param name="pReceiver">callback receiver</param>
	/// <returns>void</returns>
	public void SaveDesign(string sDesignID, string sParentID, string sDisplayName, string sDescription, string bgColor, int nCost, int nDesignType, string sOtherData, byte[] aData, byte[] aCameraData, int secondsSinceModification, string sTags, bool bIsShared, bool bIsCustomisable, bool isAutoSave, bool bHasReplayData, string sMeshesUsed, GameObject pReceiver)
	{
		string sToken = GetToken(false);
		string sCipheredPassword = m_sSessionToken;
		WWWForm pForm = new WWWForm();
		pForm.AddField("username", m_sUsername);
		if (m_bIsLoggedIn)
		{
			pForm.AddField("user_id", m_nUserID);
		}
		pForm.AddField("password", sCipheredPassword);
		pForm.AddField("token", sToken);
		pForm.AddField("DesignUID", sDesignID);
		
		// An empty parent ID means the design is original, so ParentUID is left out.
		if(sParentID != string.Empty)
			pForm.AddField("ParentUID", sParentID);
		pForm.AddField("DisplayName", sDisplayName);
		pForm.AddField("Description", sDescription);
		if (bgColor != null) pForm.AddField("bgColor", bgColor);
		pForm.AddField("Cost", nCost);
		pForm.AddField("SecondsSinceModification", secondsSinceModification);
		pForm.AddField("Tags", sTags);
		pForm.AddField("IsShared", bIsShared.ToString());
		pForm.AddField("IsCustomisable", bIsCustomisable.ToString());
		pForm.AddField("Type",nDesignType);
		pForm.AddField("OtherData", sOtherData);
		pForm.AddField("MeshesUsed", sMeshesUsed);
		pForm.AddField("HasReplayData", bHasReplayData.ToString());
		if (isAutoSave) {
			pForm.AddField("AutoSave", 1);
		}
		// Leaving out Data keeps the stored design data unchanged.
		if(aData != null)
		{
			pForm.AddField("Data", System.Convert.ToBase64String(aData));
		}
		// CameraData is always sent. A null aCameraData makes ToBase64String throw.
		pForm.AddField("CameraData", Convert.ToBase64String(aCameraData));
		pForm.AddField("SharingPolicy",(int)m_eSharingPolicy);
		pForm.AddField("method", "SaveDesign");

		// We need a longer request due to the post containing the level data + designer replay data
		StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "SaveDesign", pReceiver, 180, 3));
	}
	
	/// <summary>
	///  Store an instance of UserChallenge on the user_challenge table 
	/// </summary>
	/// <param name="designId">Design UID</param>
	/// <param name="status">Challenge status</param>
	/// <param name="challengeId">Challenge id</param>
	/// <param name="pReceiver">Callback receiver</param>
	/// <param name="timeMs">Time in milliseconds. Set to -1 to skip sending it.</param>
	/// <param name="bestTime">Flag to send the time as the best time</param>
	/// <param name="finished">Flag to indicate the challenge is finished</param>
	public void UpdateUserChallenge(string designId, string status, int challengeId, GameObject pReceiver, int timeMs = -1, bool bestTime = false, bool finished = true)
	{
		string sToken = GetToken(false);
		string sCipheredPassword = m_sSessionToken;
		WWWForm pForm = new WWWForm();
		pForm.AddField("username", m_sUsername);
		pForm.AddField("user_id", m_nUserID);
		pForm.AddField("password", sCipheredPassword);
		pForm.AddField("token", sToken);

		pForm.AddField("designId", designId);
		pForm.AddField("status", status);
		pForm.AddField("challengeId", challengeId);
		// A timeMs of -1 means no time is sent. Otherwise the value goes to either bestTimeMs or
		// timeMs, never both.
		if (timeMs != -1)
		{
			if (bestTime)
			{
				pForm.AddField("bestTimeMs", timeMs);
			}
			else
			{
				pForm.AddField("timeMs", timeMs);
			}
		}
		pForm.AddField("finished", finished ? 1 : 0);

		pForm.AddField("method", "UpdateUserChallenge");

		StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "UpdateUserChallenge", pReceiver));
	}

	/// <summary>
	/// Change the values of the tags and isShared flags, on the model table 
	/// </summary>
	/// <param name="adding">flag to set tags creation (true) or removal (false)</param>
	/// <param name="sDesignID">target model GUID</param>
	/// <param name="sTags">'#'-delimited string containing the tags to be added or removed.</param>
	/// <param name="bIsShared">bool indicating if the model is shared</param>
	/// <param name="pReceiver">Callback receiver</param>
	public void AddOrRemoveTags(bool adding, string sDesignID, string sTags, bool bIsShared, GameObject pReceiver)
	{
		string sToken = GetToken(false);
		string sCipheredPassword = m_sSessionToken;

		WWWForm pForm = new WWWForm();
		pForm.AddField("username", m_sUsername);
		if (application != EnuApplication.Maker3D) {
			pForm.AddField("email", m_sUsername);
		}
		if (m_bIsLoggedIn)
		{
			pForm.AddField("user_id", m_nUserID);
		}
		pForm.AddField("password", sCipheredPassword);
		pForm.AddField("token", sToken);
		pForm.AddField("DesignUID", sDesignID);
		pForm.AddField("IsShared", bIsShared.ToString());
		pForm.AddField("Tags", sTags);
		pForm.AddField("Adding", adding.ToString());

		pForm.AddField("method", "AddOrRemoveTags");

		StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "AddOrRemoveTags", pReceiver));
	}

	/// <summary>
	/// Saves the colors for the colorable parts of a given design 
	/// </summary>
	/// <param name="sDesignID">Design UID</param>
	/// <param name="sModificationDate">Modification date. Not sent if empty</param>
	/// <param name="nColorWheels">Integer to represent wheel tint. Can be between 0 an 255</param>
	/// <param name="nColorBearings">Integer to represent bearing tint. Can be between 0 an 255</param>
	/// <param name="nColorTrucks">Integer to represent truck tint. Can be between 0 an 255</param>
	/// <param name="nColorBushings">Integer to represent bearing tint. Can be between 0 an 255</param>
	/// <param name="nColorBase">Integer to represent base plate tint. Can be between 0 an 255</param>
	/// <param name="pReceiver">Callback receiver</param>
	public void UpdateModelColors(string sDesignID, string sModificationDate, int nColorWheels, int nColorBearings, int nColorTrucks, int nColorBushings, int nColorBase, GameObject pReceiver)
	{
		string sToken = GetToken(false);
		string sCipheredPassword = m_sSessionToken;
		WWWForm pForm = new WWWForm();
		pForm.AddField("username", m_sUsername);
		pForm.AddField("password", sCipheredPassword);
		pForm.AddField("token", sToken);

		pForm.AddField("DesignUID", sDesignID);
		if(sModificationDate != string.Empty)
			pForm.AddField("ModificationDate", sModificationDate);
		pForm.AddField("ColorWheels", nColorWheels);
		pForm.AddField("ColorBearings", nColorBearings);
		pForm.AddField("ColorTrucks", nColorTrucks);
		pForm.AddField("ColorBushings", nColorBushings);
		pForm.AddField("ColorBase", nColorBase);

		pForm.AddField("method", "UpdateModelColors");

		StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "UpdateModelColors", pReceiver));
	}
	
	public void UpdateTriggerLocation(string sDesignID, int nLatitude, int nLongitude, string sModificationDate, GameObject pReceiver)
	{
		string sToken = GetToken(false);
		string sCipheredPassword = m_sSessionToken;
		WWWForm pForm = new WWWForm();
		pForm.AddField("username", m_sUsername);
		pForm.AddField("password", sCipheredPassword);
		pForm.AddField("token", sToken);
		
		pForm.AddField("DesignUID", sDesignID);
		pForm.AddField("Latitude", nLatitude);
		pForm.AddField("Longitude", nLongitude);
		if(sModificationDate != string.Empty)
			pForm.AddField("ModificationDate", sModificationDate);
		
		pForm.AddField("method", "UpdateTriggerLocation");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "UpdateTriggerLocation", pReceiver));
	}
	
	/// <summary>
	/// This will request the server to export the design to an STL formated 3D model.
	/// </summary>
	/// <param name="sDesignID">Design UID</param>
	/// <param name="sEmail">Requester email</param>
	/// <param name="viaNotification">true to request the result via notification</param>
	/// <param name="pReceiver">Callback receiver</param>
	public void ExportDesignToSTL(string sDesignID, string sEmail, bool viaNotification, GameObject pReceiver)
	{
		string sToken = GetToken(false);
		string sCipheredPassword = m_sSessionToken;
		WWWForm pForm = new WWWForm();
		pForm.AddField("username", m_sUsername);
		pForm.AddField("password", sCipheredPassword);
		pForm.AddField("token", sToken);
		if (m_bIsLoggedIn)
		{
			pForm.AddField("user_id", m_nUserID);
		}

		pForm.AddField("DesignUID", sDesignID);
		pForm.AddField("ReceiverEmail", sEmail);
		if (viaNotification)
		{
			pForm.AddField("viaNotification", 1);
		}

		pForm.AddField("method", "ExportDesignToSTL");

		StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "ExportDesignToSTL", pReceiver, 60, 3));
	}

	public void GetDeliveryPrice(string sCountry, GameObject pReceiver)
	{
		string sToken = GetToken(false);
		string sCipheredPassword = m_sSessionToken;
		WWWForm pForm = new WWWForm();
		pForm.AddField("username", m_sUsername);
		pForm.AddField("password", sCipheredPassword);
		pForm.AddField("token", sToken);
		
		pForm.AddField("country", sCountry);
		
		pForm.AddField("method", "GetDeliveryPrice");

		StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "GetDeliveryPrice", pReceiver));
	}

	#endregion

	/// <summary>
	/// Downloads one texture and stores the result in m_dRequestedTextures under sLocation, which
	/// callers read and then remove. A null entry means every attempt failed. The loop makes at
	/// most retries + 2 attempts, so the default of 2 allows 4 tries in total.
	/// </summary>
	public IEnumerator LoadTexturePerformQuery(string sLocation, string filePath="", int retries = 2, bool useOnlyLocation = false, string cachePath = "")
	{
		Texture2D tex = null;
		int connectionAttempts = 0;
		bool connected = false;
		bool aborted = false;

		while(!connected && !aborted)
		{
			connectionAttempts++;

			// A non-empty filePath is loaded as a local file instead of sLocation, unless
			// useOnlyLocation forces the remote location.
			string location = useOnlyLocation ? sLocation : filePath == string.Empty ? sLocation : "file://" + filePath;

			// Relative paths get the asset root prefixed. Absolute http and file locations pass
			// through unchanged.
			if(!location.StartsWith("http") && !location.StartsWith("file"))
			{
				// Design image names are bucketed by their first three hex characters, so
				// "img/design/thumbnail/abc123f.png" becomes
				// "img/design/thumbnail/abc/abc123f.png". The thumbnail rule must run first;
				// otherwise the general rule below would treat "thumbnail/..." as the design
				// segment.
				location = Regex.Replace(location, "img/design/thumbnail/([a-f0-9][a-f0-9][a-f0-9])([a-f0-9]+)([a-f0-9].*)", "img/design/thumbnail/$1/$1$2$3", RegexOptions.IgnoreCase);

				// After the thumbnail rewrite, "thumbnail/" follows "img/design/", so this pattern
				// no longer matches those paths and they are not bucketed twice.
				location = Regex.Replace(location, "img/design/([a-f0-9][a-f0-9][a-f0-9])([a-f0-9]+)([a-f0-9].*)", "img/design/$1/$1$2$3", RegexOptions.IgnoreCase);

				location = m_sAssetRootUrl + location;
			}

			if (connectionAttempts > 1)
			{
				Debug.Log(DateTime.Now.ToString("HH:mm:ss") + " - Retry " + (connectionAttempts-1) + " - LoadTexturePerformQuery " + location);
			}

			// Local files always go through WWW, even when BestHTTP is selected, because only this
			// branch reads from filePath.
			if(!_useWWW && filePath==string.Empty)
			{
				HTTPRequest request = HTTPManager.SendRequest(location, BestHTTP.HTTPMethods.Get, false, true, null);

				yield return StartCoroutine(request);

				// Only 2xx codes count as success. The check uses < 299, so a 299 status is
				// treated as a failure.
				if (request.Response != null && request.Response.StatusCode >= 200 && request.Response.StatusCode < 299)
				{
					tex = request.Response.DataAsTexture2D;
					connected = true;
				}
				else
				{
					if (request.Exception != null)
					{
						Debug.Log("Exception for LoadTexture " + location + " - " + request.Exception.Message);
					}
					else 
					{
						Debug.Log("Error reply for LoadTexture " + location + " - " + (request.Response != null ? request.Response.StatusCode + " - " + request.Response.Message : (request.ProxyResponse != null ? request.ProxyResponse.Message : "no response")));
					}

					// A failed attempt waits one frame before the next try. Once attempts exceed
					// retries + 1, the loop stops and tex stays null.
					if ( connectionAttempts <= retries + 1)
					{
						yield return null;
					}
					else
					{
						aborted = true;
					}
				}
			}
			else
			{

				WWW www = new WWW(location);

				yield return www;

				if(www.error==null)
				{

					// PVR files are raw PVRTC data behind a fixed header. Their size is inferred
					// from the name: 256 when the location contains "thumb", otherwise 512.
					if (sLocation.Contains(".pvr"))
					{
						// compressed texture
						// create texture
						int size = sLocation.Contains("thumb") ? 256 : 512;

						tex = new Texture2D (size, size, TextureFormat.PVRTC_RGB4, false, true);

						tex.name = "pvr " + sLocation;

						// strip headers
						int offset = 67;
						// Drops the first 67 header bytes. A download of 67 bytes or fewer gives a
						// zero or negative length here.
						byte[] tbytes = new byte[www.bytesDownloaded-offset];
						Buffer.BlockCopy(www.bytes, offset, tbytes, 0, www.bytesDownloaded-offset);

						// load texture
						tex.LoadRawTextureData(tbytes);

						// apply
						tex.Apply ();

						// Only the stripped texture bytes are cached, without the header, so
						// whatever reads this cache must load them as raw data.
						if (cachePath != string.Empty)
						{
							File.WriteAllBytes(cachePath, tbytes);
							Debug.Log("Wrote cache " + cachePath);
						}
					}
					else
					{
						// other type of texture
						tex = new Texture2D (4, 4);
						// LoadImageIntoTexture resizes the placeholder 4x4 texture to the size of
						// the decoded image.
						www.LoadImageIntoTexture (tex);
						tex.name = "image " + sLocation;
					}

					connected = true;
				}
				else
				{
					Debug.Log("Error reply for LoadTexture " + location + " - " + www.error);

					if ( connectionAttempts <= retries + 1)
					{
						yield return null;
					}
					else
					{
						aborted = true;
					}
				}
			}

		}

		// The entry is overwritten rather than added twice, so a repeat request for the same
		// location does not throw.
		if(m_dRequestedTextures.ContainsKey(sLocation))
			m_dRequestedTextures[sLocation] = tex;
		else
			m_dRequestedTextures.Add(sLocation, tex);
	}
	
	public void ResumeLoadTextureWWW(string sLocation, string sTextureId, string sDesignId, bool bIsLoadPanelTexture, bool bIsThumbnailTexture, bool bIsPhoto, GameObject pReceiver, string filePath)
	{
		StartCoroutine(LoadTextureWWW(sLocation, sTextureId, sDesignId, bIsLoadPanelTexture, bIsThumbnailTexture, bIsPhoto, pReceiver, filePath));
	}
	
	/// <summary>
	/// Waits for the download, then consumes its entry from m_dRequestedTextures. Two overlapping
	/// loads of the same location share a single slot, so one of them can find the key already
	/// removed.
	/// </summary>
	public IEnumerator LoadTextureWWW(string sLocation, string sTextureId, string sDesignId, bool bIsLoadPanelTexture, bool bIsThumbnailTexture, bool bIsPhoto, GameObject pReceiver, string filePath = "")
	{
		yield return StartCoroutine(LoadTexturePerformQuery(sLocation, filePath));

		// A missing key leaves tex null, so a load whose entry was already consumed does nothing.
		Texture2D tex;
		m_dRequestedTextures.TryGetValue(sLocation, out tex);
		m_dRequestedTextures.Remove(sLocation);

		if(tex != null)
		{
			tex.name = "LoadTextureWWW designid: " + sDesignId + (bIsPhoto ? " photoId: " : " textureId: ") + sTextureId + " - " + sLocation + " size: " + tex.width + "x" + tex.height;
			
			// A photo is applied only if its design is still the selected one, because the user
			// may have moved on while it downloaded. sTextureId must parse as an integer here.
			if(bIsPhoto)
			{
				DesignInfo pDesignInfo = DesignManager.Instance.selectedDesign;
				if( pDesignInfo != null && pDesignInfo.globalUID == sDesignId)
					pDesignInfo.RefreshGalleryItem(System.Int32.Parse(sTextureId), tex, bIsThumbnailTexture);
			}

			// The temporary file is deleted only after a successful load, and only when the
			// BestHTTP path is in use.
			if (!_useWWW && filePath != string.Empty)
			{
				File.Delete(filePath);
			}
		}

		yield return null;
	}
	
	public IEnumerator LoadMeshTextureWWW(string sLocation, string sMeshUID, UITexture uiTexture, bool shapeExplorer = false)
	{
		yield return StartCoroutine(LoadTexturePerformQuery(sLocation));

		Texture2D tex;
		m_dRequestedTextures.TryGetValue(sLocation, out tex);
		m_dRequestedTextures.Remove(sLocation);

		if (tex != null)
		{
			tex.name = sMeshUID;

			DataModelMesh meshData = MeshManager.Instance.GetMeshData(sMeshUID);

						
			if (uiTexture)
			{
				// When the shape explorer asks, its UI texture is set only if this mesh is still
				// the selected one. Results that arrive late are not shown.
				if (meshData == null || !shapeExplorer || sMeshUID == ShapeExplorer.Instance.SelectedMeshId)
				{
					uiTexture.mainTexture = tex;
				}
			}

			if (meshData != null)
			{	
				// The second argument tells the mesh whether this is its main picture, as opposed
				// to some other image.
				meshData.SetTexture(tex, sLocation == meshData.pictureUrl);
			}

			// The running flag is cleared only for the main picture URL, so other texture loads
			// leave the mesh's pending state as it is.
			if (meshData != null && sLocation == meshData.pictureUrl)
			{
				meshData.isTextureRequestRunning = false;
			}
		}
	}
	
	/// <summary>
	/// Async callback for HttpWebRequest. It runs off the main thread, so results are only queued
	/// into tempImages for later handling. Only responses with content type image/jpeg are used;
	/// anything else is dropped without being queued.
	/// </summary>
	public void GetTextureHttpWebRequestResponse(IAsyncResult result)
	{
		RequestWithImage request = (RequestWithImage)result.AsyncState;
		HttpWebRequest webRequest = request.request;
		HttpWebResponse webResponse = webRequest.EndGetResponse(result) as HttpWebResponse;
		if(webResponse.ContentType == "image/jpeg")
		{
			Stream stream = webResponse.GetResponseStream();
			byte[] imageData;
			
			using (BinaryReader reader = new BinaryReader(stream))
			{
				// Reads at most 500000 bytes. Any larger image is cut off at that length.
				imageData = reader.ReadBytes(500000);
				reader.Close();
			}
			stream.Close();
			
			webResponse.Close();
			
			if(request.purpose == "GetCoverPicture" || request.purpose == "LoadTextureWWW" || request.purpose == "GetUserPicture")
			{
				// The suffix depends on the purpose (_cp, _up or _lt), so each design keeps one
				// temp file per purpose. A later request for the same design and purpose
				// overwrites that file.
				string imagePath = MakerAssets.PATH_TEMP_IMAGES + request.canvasInfo.globalUID + (request.purpose == "GetCoverPicture" ? "_cp" : (request.purpose == "GetUserPicture" ? "_up" : "_lt")) + ".jpg";
				request.completePath = imagePath;
				FileStream fs = new FileStream(imagePath, FileMode.Create);
				BinaryWriter bw = new BinaryWriter(fs);
				try
				{
					bw.Write(imageData);
				}
				finally
				{
					fs.Close();
					bw.Close();
				}
				tempImages.Add(request);
			}
			else if(request.purpose == "GetGridIcon")
			{
				// Grid icons stay in memory and are not written to disk.
				request.data = imageData;
				tempImages.Add(request);
			}
		}
	}

}
