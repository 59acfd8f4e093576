/*
 * Sends the mesh-related web-service requests (tags, pictures, drawer membership, shape packs,
 * category listings, lucky dip, searches, unlocks, sync, publishing) and downloads mesh, design
 * and gcode files to disk. Each request method fills a WWWForm with the current username, the
 * session token and a token from GetToken, names the server method in a "method" field, and starts
 * the PerformQuery coroutine with the form, a query name and the receiver object. GetFile starts
 * GetFileCoroutine, which fetches a file through BestHTTP or Unity's WWW depending on _useWWW and
 * tracks it in the active-download lists that the OnDownloadProgress overloads read to drive a
 * shared progress bar. Once the file is written, the coroutine hands off to the mesh, shape,
 * design, notification or printer managers. The Cancel methods set _abortMesh, which the WWW
 * polling loop checks on each pass and the coroutine clears after handling the aborted download.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using ICSharpCode.SharpZipLib.GZip;
using SmartLocalization;
using BestHTTP;

public partial class SocialManager : MonoBehaviour
{
	/// <summary>
	/// Unlike most requests here, this one always sends user_id whether or not m_bIsLoggedIn is
	/// set, and never sends the email field.
	/// </summary>
	public void RemoveMeshTagByUser(string tagText, GameObject pReceiver) {
		
		// Both tokens are read before the form is built; the session token travels in the field
		// named password, and the GetToken result in the field named token.
		string sLogID = GetToken(false);
		string sLoginToken = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		form.AddField("user_id", m_nUserID);
		form.AddField("password", sLoginToken);
		form.AddField("token", sLogID);
		form.AddField("tagText", tagText);
		form.AddField("method", "RemoveMeshTagByUser");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "RemoveMeshTagByUser", pReceiver));
	}
		
	//----------------------------------------------------------
	// Set the picture for a mesh
	// -> sMeshID: The mesh ID
	// -> aData: Texture2D.EncodeToJPG of the image
	// -> pReceiver: The object to send the result to
	//----------------------------------------------------------
	public void SetMeshPicture(string sMeshID, byte[] aData, GameObject pReceiver) {
		
		string sLogID = GetToken(false);
		string sLoginToken = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		// The email field repeats the username and is added for every application except Maker3D;
		// most requests below follow the same rule.
		if (application != EnuApplication.Maker3D) {
			form.AddField("email", m_sUsername);
		}
		form.AddField("password", sLoginToken);
		form.AddField("token", sLogID);
		form.AddField("MeshUID", sMeshID);
		// The JPEG bytes go up as a file attachment whose filename is the mesh ID.
		form.AddBinaryData("ImageData", aData, sMeshID, "image/jpg");
		form.AddField("method", "SetMeshPicture");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "SetMeshPicture", pReceiver));
	}
	
	//----------------------------------------------------------
	// Add a mesh to the user's drawer
	// -> sMeshID: The mesh ID
	// -> eDesignType: Tell the server which kind of shape to add it as.
	// -> pReceiver: The object to send the result to
	//----------------------------------------------------------
	public void AddMeshToDrawer(string sMeshID, EnuDesignType eDesignType, GameObject pReceiver) {
		string sLogID = GetToken(false);
		string sLoginToken = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (application != EnuApplication.Maker3D) {
			form.AddField("email", m_sUsername);
		}
		// user_id is added only when logged in, but the password and token fields are sent either
		// way.
		if (m_bIsLoggedIn) {
			form.AddField("user_id", m_nUserID);
		}
		form.AddField("password", sLoginToken);
		form.AddField("token", sLogID);
		form.AddField("MeshUID", sMeshID);
		// The design type becomes at most one flag: ToyDesigner sends IsToyDesigner=1, Voxel sends
		// IsVoxel=1, and any other type sends neither.
		if (eDesignType == EnuDesignType.ToyDesigner) {
			form.AddField("IsToyDesigner", 1);
		}
		else if (eDesignType == EnuDesignType.Voxel) {
			form.AddField("IsVoxel", 1);
		}
		form.AddField("method", "AddMeshToDrawer");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "AddMeshToDrawer", pReceiver));
	}
	
	//----------------------------------------------------------
	// Remove a mesh from the user's drawer
	// -> sMeshID: The mesh ID
	// -> eDesignType: Tell the server we want to remove it as Toy Designer shape.
	// -> pReceiver: The object to send the result to
	//----------------------------------------------------------
	public void RemoveMeshFromDrawer(string sMeshID, EnuDesignType eDesignType, GameObject pReceiver) {
		string sLogID = GetToken(false);
		string sLoginToken = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (application != EnuApplication.Maker3D) {
			form.AddField("email", m_sUsername);
		}
		if (m_bIsLoggedIn) {
			form.AddField("user_id", m_nUserID);
		}
		form.AddField("password", sLoginToken);
		form.AddField("token", sLogID);
		form.AddField("MeshUID", sMeshID);
		// Only the ToyDesigner flag exists for removal, so a Voxel removal goes out with no type
		// flag, just as any other type does.
		if (eDesignType == EnuDesignType.ToyDesigner) {
			form.AddField("IsToyDesigner", 1);
		}
		form.AddField("method", "RemoveMeshFromDrawer");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "RemoveMeshFromDrawer", pReceiver));
	}
	
	public void GetShapePacks(EnuDesignType designType, GameObject pReceiver) {
		string sLogID = GetToken(false);
		string sLoginToken = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (application != EnuApplication.Maker3D) {
			form.AddField("email", m_sUsername);
		}
		if (m_bIsLoggedIn) {
			form.AddField("user_id", m_nUserID);
		}
		form.AddField("password", sLoginToken);
		form.AddField("token", sLogID);
		// pack_type maps Voxel to 1, Hero to 2 and every other design type to 0, e.g. ToyDesigner
		// sends 0.
		form.AddField("pack_type", (designType == EnuDesignType.Voxel ? 1 : designType == EnuDesignType.Hero ? 2 : 0));	
		form.AddField("method", "GetShapePacks");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetShapePacks", pReceiver));
	}
	
	//----------------------------------------------------------
	// Get mesh info for a category
	// -> shapeExplorer: true if we want to receive all meshes we don't own in the category
	//----------------------------------------------------------
	public void GetMeshInfoForCategory(string category, bool shapeExplorer, GameObject pReceiver) {
		string sLogID = GetToken(false);
		string sLoginToken = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (application != EnuApplication.Maker3D) {
			form.AddField("email", m_sUsername);
		}
		if (m_bIsLoggedIn) {
			form.AddField("user_id", m_nUserID);
		}
		form.AddField("password", sLoginToken);
		form.AddField("token", sLogID);
		// shapeExplorer is sent only when true; when false the field is left out rather than sent
		// as 0.
		if (shapeExplorer) {
			form.AddField("shapeExplorer", 1);
		}
		form.AddField("category", category);	
		form.AddField("method", "GetMeshInfoForCategory");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetMeshInfoForCategory", pReceiver));
	}

	//----------------------------------------------------------
	// Get mesh info for a hero category
	// -> shapeExplorer: true if we want to receive all meshes we don't own in the category.
	//----------------------------------------------------------
	public void GetMeshInfoForHeroCategory(string category, bool shapeExplorer, GameObject pReceiver) {
		string sLogID = GetToken(false);
		string sLoginToken = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (application != EnuApplication.Maker3D) {
			form.AddField("email", m_sUsername);
		}
		if (m_bIsLoggedIn) {
			form.AddField("user_id", m_nUserID);
		}
		form.AddField("password", sLoginToken);
		form.AddField("token", sLogID);
		if (shapeExplorer) {
			form.AddField("shapeExplorer", 1);
		}
		form.AddField("category", category);	
		// The form matches GetMeshInfoForCategory field for field; only the method name differs.
		form.AddField("method", "GetMeshInfoForHeroCategory");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetMeshInfoForHeroCategory", pReceiver));
	}

	//----------------------------------------------------------
	// Get mesh info for a voxel category
	//----------------------------------------------------------
	public void GetMeshInfoForVoxelCategory(string category, bool shapeExplorer, GameObject pReceiver) {
		string sLogID = GetToken(false);
		string sLoginToken = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (application != EnuApplication.Maker3D) {
			form.AddField("email", m_sUsername);
		}
		if (m_bIsLoggedIn) {
			form.AddField("user_id", m_nUserID);
		}
		form.AddField("password", sLoginToken);
		form.AddField("token", sLogID);
		if (shapeExplorer) {
			form.AddField("shapeExplorer", 1);
		}
		form.AddField("category", category);	
		// Again the same fields as GetMeshInfoForCategory; only the method name differs.
		form.AddField("method", "GetMeshInfoForVoxelCategory");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetMeshInfoForVoxelCategory", pReceiver));
	}
	
	//----------------------------------------------------------
	// Get a random mesh
	// -> designType: Voxel or Hero
	// -> forcedMeshId: Optional mesh ID to request
	//----------------------------------------------------------
	public void GetMeshForLuckyDip(EnuDesignType designType, GameObject pReceiver, string forcedMeshId = "") {
		string sLogID = GetToken(false);
		string sLoginToken = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (application != EnuApplication.Maker3D) {
			form.AddField("email", m_sUsername);
		}
		if (m_bIsLoggedIn) {
			form.AddField("user_id", m_nUserID);
		}
		form.AddField("password", sLoginToken);
		form.AddField("token", sLogID);

		// Voxel sends isVoxelMesh=1 and Hero sends isHeroMesh=1; any other type sends neither
		// flag.
		if (designType == EnuDesignType.Voxel) {
			form.AddField("isVoxelMesh", 1);
		}
		else if (designType == EnuDesignType.Hero) {
			form.AddField("isHeroMesh", 1);
		}

		// The field is added only when the caller passes an ID other than the default.
		if (forcedMeshId != string.Empty) {
			form.AddField("forcedMeshId", forcedMeshId);
		}

		form.AddField("method", "GetMeshForLuckyDip");
		
		// Passes 60 as PerformQuery's extra numeric argument, as GetMeshInfoOnLogin and
		// GetBasicMeshInfo do; the other requests here leave it at PerformQuery's default.
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetMeshForLuckyDip", pReceiver, 60));
	}

	//----------------------------------------------------------
	// Get mesh Top Designs and Related
	//----------------------------------------------------------
	public void GetMeshTopDesignsAndRelated(string meshId, int packId, string internalCategory, GameObject pReceiver) {
		string sLogID = GetToken(false);
		string sLoginToken = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (application != EnuApplication.Maker3D) {
			form.AddField("email", m_sUsername);
		}
		if (m_bIsLoggedIn) {
			form.AddField("user_id", m_nUserID);
		}
		form.AddField("password", sLoginToken);
		form.AddField("token", sLogID);
		
		// Each filter is optional: meshId and internalCategory are left out when empty and packId
		// when it is -1. For example, meshId "m1", packId -1 and an empty category send only
		// meshId.
		if (meshId != string.Empty) {
			form.AddField("meshId", meshId);
		}
		if (packId != -1) {
			form.AddField("packId", packId);
		}
		if (internalCategory != string.Empty) {
			form.AddField("internalCategory", internalCategory);
		}

		form.AddField("method", "GetMeshTopDesignsAndRelated");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetMeshTopDesignsAndRelated", pReceiver));
	}

	//----------------------------------------------------------
	// Get locked status for Hero Meshes
	//----------------------------------------------------------
	public void GetLockedStatusForHeroMeshes(GameObject pReceiver) {
		string sLogID = GetToken(false);
		string sLoginToken = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		// This request never sends the email field, even outside Maker3D.
		if (m_bIsLoggedIn) {
			form.AddField("user_id", m_nUserID);
		}
		form.AddField("password", sLoginToken);
		form.AddField("token", sLogID);
		
		form.AddField("method", "GetLockedStatusForHeroMeshes");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetLockedStatusForHeroMeshes", pReceiver));
	}

	//----------------------------------------------------------
	// Get mesh info on login
	//----------------------------------------------------------
	public void GetMeshInfoOnLogin(GameObject pReceiver) {
		// GetString returns an empty string when the key was never saved, and in that case no
		// sinceDate field is sent.
		string lastUpdateTime = PlayerPrefs.GetString("LastMeshInfoUpdateForCurrentUser");
		DateTime defaultTime = DateTime.MinValue;

		string sLogID = GetToken(false);
		string sLoginToken = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (application != EnuApplication.Maker3D) {
			form.AddField("email", m_sUsername);
		}
		if (m_bIsLoggedIn) {
			form.AddField("user_id", m_nUserID);
		}
		form.AddField("password", sLoginToken);
		form.AddField("token", sLogID);

		if (lastUpdateTime != string.Empty) {
			// If the stored text does not parse, TryParse sets defaultTime to DateTime.MinValue,
			// so sinceDate then carries MinValue formatted by ToString in the current culture.
			DateTime.TryParse(lastUpdateTime, out defaultTime);
			form.AddField("sinceDate", defaultTime.ToString());
		}
		
		form.AddField("method", "GetMeshInfoOnLogin");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetMeshInfoOnLogin", pReceiver, 60));
	}
	
	//----------------------------------------------------------
	// Get basic mesh info
	//----------------------------------------------------------
	public void GetBasicMeshInfo(List<string> meshIds, GameObject pReceiver) {
		string sLogID = GetToken(false);
		string sLoginToken = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (application != EnuApplication.Maker3D) {
			form.AddField("email", m_sUsername);
		}
		if (m_bIsLoggedIn) {
			form.AddField("user_id", m_nUserID);
		}
		form.AddField("password", sLoginToken);
		form.AddField("token", sLogID);
		// The IDs are joined with commas, e.g. ["a1","b2"] becomes "a1,b2"; an empty list sends an
		// empty string.
		form.AddField("meshIds", string.Join(",", meshIds.ToArray()));
		form.AddField("method", "GetBasicMeshInfo");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetBasicMeshInfo", pReceiver, 60));
	}

	//----------------------------------------------------------
	// Unlock shapes
	//----------------------------------------------------------
	public void UnlockShapes(List<string> meshIds, int cost, GameObject pReceiver) {
		string sLogID = GetToken(false);
		string sLoginToken = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (application != EnuApplication.Maker3D) {
			form.AddField("email", m_sUsername);
		}
		if (m_bIsLoggedIn) {
			form.AddField("user_id", m_nUserID);
		}
		form.AddField("password", sLoginToken);
		form.AddField("token", sLogID);
		// The same comma joining as GetBasicMeshInfo; cost is sent as the caller gave it.
		form.AddField("meshIds", string.Join(",", meshIds.ToArray()));
		form.AddField("cost", cost);
		form.AddField("method", "UnlockShapes");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "UnlockShapes", pReceiver));
	}

	//----------------------------------------------------------
	// Find the meshes to sync with the device
	//----------------------------------------------------------
	public void GetMeshesToSync	(string sOwnedMeshIDs) {
		// There is no receiver parameter: the reply goes to the HandleSocialEvents instance's
		// object, and user_id is sent whether or not the user is logged in.
		string sLogID = GetToken(false);
		string sLoginToken = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		form.AddField("user_id", m_nUserID);
		form.AddField("password", sLoginToken);
		form.AddField("token", sLogID);
		form.AddField("MeshIDs", sOwnedMeshIDs);
		form.AddField("method", "GetMeshesToSync");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetMeshesToSync", HandleSocialEvents.Instance.gameObject));
	}
	
	//----------------------------------------------------------
	// Find all meshes which are not on the device in order to display a design
	//
	// -> sDesignID: The design ID
	// -> sMissingIDs: Comma delimited string of all meshes for the design that are missing from the tablet
	//----------------------------------------------------------
	public void GetMissingMeshes(bool bInGroups, string sDesignID, string sMissingIDs, GameObject pReceiver, bool data = true) {
		
		// When bInGroups is true the method returns at once, sends nothing, and the receiver gets
		// no reply.
		if (bInGroups) return;
		
		// This form carries no username or tokens; instead it sends the loaded culture's language
		// code and appVersion with the design and mesh IDs.
		WWWForm form = new WWWForm();
		form.AddField("DesignUID", sDesignID);
		form.AddField("MeshIDs", sMissingIDs);
		form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
		form.AddField("version", appVersion);
		form.AddField("method", "GetMissingMeshes");
		// The extra PerformQuery argument is 100000 while ProductCreator.saveDefaultMeshData is
		// set and 180 otherwise.
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetMissingMeshes", pReceiver, (ProductCreator.saveDefaultMeshData ? 100000 : 180)));
	}
	
	//----------------------------------------------------------
	// Perform a search for meshes on the server
	// -> sSearchKeywords: Keywords to search for
	// -> type: Equals 0 for normal searches, 1 = voxel, 2 = hero
	// -> nMaxResults: The maximum results to return
	// -> nOffset: How far through the number of possible results to retrieve data from (if limiting the # of results).
	//----------------------------------------------------------
	public void GetMatchingMeshes(string sSearchKeywords, int type, int nMaxResults, int nOffset, bool bGetOwnedMeshes, GameObject pReceiver) {
		
		WWWForm form = new WWWForm();
		
		// Credentials are sent only when logged in; for guests bGetOwnedMeshes is forced to false,
		// so Owned is always 0.
		if (m_bIsLoggedIn) {
			string sLogID = GetToken(false);
			string sLoginToken = m_sSessionToken;
			
			form.AddField("username", m_sUsername);
			if (application != EnuApplication.Maker3D) {
				form.AddField("email", m_sUsername);
			}
			form.AddField("password", sLoginToken);
			form.AddField("token", sLogID);
			form.AddField("user_id", m_nUserID);
		}
		else {
			bGetOwnedMeshes = false;
		}
		
		form.AddField("Keywords", sSearchKeywords);			
		form.AddField("Limit", nMaxResults);
		form.AddField("Offset", nOffset);
		form.AddField("Owned", (bGetOwnedMeshes ? 1 : 0));
		form.AddField("Type", type);
		// SkipInDrawer is always 0 and popularAndMyTags always 1; callers cannot change either.
		form.AddField("SkipInDrawer", 0);
		form.AddField("popularAndMyTags", 1);
		form.AddField("method", "GetMatchingMeshes");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetMatchingMeshes", pReceiver));
	}
	
	//----------------------------------------------------------
	// Get a mesh data record from the server
	// -> sMeshID: The mesh ID
	//----------------------------------------------------------
	public void GetMeshData(string sMeshID, GameObject pReceiver) {
		
		WWWForm form = new WWWForm();
	
		// Works for guests too: credentials go only when logged in, while MeshUID is always sent.
		if (m_bIsLoggedIn)
		{			
			string sLogID = GetToken(false);
			string sLoginToken = m_sSessionToken;
			
			form.AddField("username", m_sUsername);
			if (application != EnuApplication.Maker3D) {
				form.AddField("email", m_sUsername);
			}
			form.AddField("password", sLoginToken);
			form.AddField("token", sLogID);
			form.AddField("user_id", m_nUserID);
		}
	
		form.AddField("MeshUID", sMeshID);
		form.AddField("method", "GetMeshData");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetMeshData", pReceiver, 240));
	}

	/// <summary>
	/// Starts the download coroutine and returns; callers get no handle, and results surface only
	/// through the managers that GetFileCoroutine calls.
	/// </summary>
	public void GetFile(string uid, string url, string filenameSuffix = "", bool importingMesh = false, bool loadingDesign = false, bool designDownload = false, bool gcodeDownload = false, bool isZip = false) {
		StartCoroutine(GetFileCoroutine(uid, url, filenameSuffix, importingMesh, loadingDesign, designDownload, gcodeDownload, isZip));
    }

	/// <summary>
	/// BestHTTP progress callback. With one tracked mesh request, the bar shows this request's
	/// fraction directly. With several, this request counts its own fraction, finished ones count 1
	/// and the rest 0, and the sum is averaged; e.g. one finished, this one at 0.5 and one pending
	/// gives (1+0.5+0)/3 = 0.5.
	/// </summary>
	public void OnDownloadProgress(HTTPRequest originalRequest, int downloaded, int downloadLength) {
		// If downloadLength is 0, the float division yields NaN or infinity instead of throwing.
		float progress = (float)downloaded/downloadLength;
		if(downloadProgressBar) {
			if(_activeMeshDownloadRequests.Count == 1) {
				downloadProgressBar.sliderValue = progress;
			}
			else {
				float completed = 0f;
				foreach(HTTPRequest r in _activeMeshDownloadRequests) {
					if(r == originalRequest) {
						completed += progress;
					}
					else {
						completed += r.State == HTTPRequestStates.Finished ? 1 : 0;
					}
				}
				float downloaded2 = completed / _activeMeshDownloadRequests.Count;
				downloadProgressBar.sliderValue = downloaded2;
			}
		}
		else if(originalRequest.Uri.OriginalString.Contains(".gcode")) {
			PrinterManager.Instance.printingProgressBar.sliderValue = progress;
		}
	}

	/// <summary>
	/// The WWW variant is polled by GetFileCoroutine every 0.1 seconds instead of being raised as
	/// an event.
	/// </summary>
	public void OnDownloadProgress(WWW www, bool gcodeDownload) {
		if(downloadProgressBar) {
			if(_activeMeshDownloads.Count == 1) {
				downloadProgressBar.sliderValue = www.progress;
			}
			else if(_activeMeshDownloads.IndexOf(www) == 0) {
				float completed = 0f;
				foreach(WWW w in _activeMeshDownloads) {
					completed += w.progress;
				}
				float downloaded = completed / _activeMeshDownloads.Count;
				downloadProgressBar.sliderValue = downloaded;
			}
		}
		else if(gcodeDownload) {
			PrinterManager.Instance.printingProgressBar.sliderValue = www.progress;
			PrinterManager.Instance.SetPrintStatusInfoForTime(www.progress);
		}
	}
	/// <summary>
	/// Downloads one file and routes it by flags: design files go to PATH_DESIGNS as .zip or .stl,
	/// gcode goes to the printer's folder after gzip inflation, and everything else becomes a .msh
	/// in PATH_MESHES, followed by the mesh, shape and design follow-up steps.
	/// </summary>
	public IEnumerator GetFileCoroutine(string uid, string url, string filenameSuffix = "", bool importingMesh = false, bool loadingDesign = false, bool designDownload = false, bool gcodeDownload = false, bool isZip = false) {

		// Relative URLs are prefixed with m_sAssetRootUrl; anything starting with "http" (https
		// included) or "file" is used as is.
		if (!url.StartsWith("http") && !url.StartsWith("file"))
		{
			url = m_sAssetRootUrl+url;
		}

		// An importer download reuses the importer's own bar. Otherwise a popup bar is created
		// only when none exists yet and this is a mesh or design-load download, so parallel mesh
		// downloads share one bar; its cancel button calls CancelLoadDesign or CancelAddShape.
		if (importingMesh) {
			downloadProgressBar = MeshImporter.Instance.loadingProgressBar;
		}
		else if(!downloadProgressBar && !designDownload && !gcodeDownload) {
			if (loadingDesign) {
				downloadProgressBar = PopupManager.CreateUploadProgressBar(ReferenceManagerSplash.Instance.popupsCamera.gameObject, LanguageManager.Instance.GetTextValue("ProgressBarLoadingDesign"), CancelLoadDesign).GetComponent<UploadProgressBar>();
			}
			else {
				downloadProgressBar = PopupManager.CreateUploadProgressBar(ReferenceManagerSplash.Instance.popupsCamera.gameObject, LanguageManager.Instance.GetTextValue("ProgressBarAddingShape"), CancelAddShape).GetComponent<UploadProgressBar>();
			}
		}
		
		WWW www = null;
		bool wasError = false;
		byte[] responseData = null;
		HTTPRequest request = null;
		if(!_useWWW) {
			request = new HTTPRequest(new System.Uri(url), HTTPMethods.Get, false, true, null);
			// Design and gcode requests go into the file list, so they count neither in the mesh
			// progress average nor in the complete check below.
			if (designDownload || gcodeDownload) {
				_activeFileDownloadRequests.Add(request);
			}
			else {
				_activeMeshDownloadRequests.Add(request);
			}
			request.OnProgress += OnDownloadProgress;
			request.Send();
			yield return StartCoroutine(request);
			// Success needs a response whose status code is from 200 to 298; a missing response
			// counts as an error.
			wasError = !(request.Response != null && request.Response.StatusCode >= 200 && request.Response.StatusCode < 299);
		}
		else {
			www = new WWW(url);
			if (designDownload || gcodeDownload) {
				_activeFileDownloads.Add(www);
			}
			else {
				_activeMeshDownloads.Add(www);
			}
			// The loop aborts on logout, on any cancel that set _abortMesh, or when a design load
			// stops wanting meshes; abort disposes the WWW and leaves the loop early.
			while (!www.isDone) {
				if (!HandleSocialEvents.Instance.isLoggedIn) { _abortMesh = true; }
				if(_abortMesh || (loadingDesign && !DesignManager.Instance.gettingMeshesForDesign)) {
					_abortMesh = true;
					www.Dispose();
					break;
				}
				OnDownloadProgress(www, gcodeDownload);
				yield return new WaitForSeconds(0.1f);
			}

			if (_abortMesh || www == null || www.error != null) {
				wasError = true;
			}
		}
		Debug.Log("Download "+url+" remaining downloads = " + (_useWWW ? _activeMeshDownloads.Count : _activeMeshDownloadRequests.Count));
		// A download is complete when it is the last tracked mesh download (the count still
		// includes itself, since it is removed only at the end) or when it is a design or gcode
		// download. For example, with three meshes in flight the first to finish sees 3 and keeps
		// the bar, and the last sees 1 and deletes it.
		bool complete = (_useWWW ? _activeMeshDownloads.Count : _activeMeshDownloadRequests.Count) == 1 || designDownload || gcodeDownload;
		// The importer's bar belongs to the importer, so it is hidden rather than deleted.
		if(importingMesh) {
			downloadProgressBar.gameObject.SetActive(false);
		}
		else if(complete && downloadProgressBar != null) {
			downloadProgressBar.DeleteMe();
		}

		if (_abortMesh || wasError) {
			if (_abortMesh) {
				Debug.Log("aborted downloading mesh - isLoggedIn: " + HandleSocialEvents.Instance.isLoggedIn + " loadingDesign: " + loadingDesign + " gettingMeshesForDesign: " + DesignManager.Instance.gettingMeshesForDesign);
			}
			else {
				Debug.Log("Failed to get .msh file from "+url);
			}
			// The flag is cleared here so the next download is not aborted by this cancel; if this
			// was the last mesh of a design load, loading still finishes with the meshes that
			// arrived.
			_abortMesh = false;
			if (complete && DesignManager.Instance.gettingMeshesForDesign) {
				if(isImageMaker) {
					ProductCreator.Instance.FinishLoadingDesign();
				}
				else {
					DesignManager.Instance.FinishLoadingDesign();
				}
			}
		}
		else {
			if(!_useWWW) {
				responseData = request.Response.Data;
			}
			else {
				responseData = www.bytes;
			}
			if(designDownload || gcodeDownload) {
				// For gcode the name is the first six characters of uid plus ".gcode" in
				// gcodePath, e.g. "abcdef123" becomes "abcdef.gcode"; a uid shorter than six
				// characters makes Substring throw.
				string path = designDownload ? MakerAssets.PATH_DESIGNS + uid + filenameSuffix + (isZip ? ".zip" : ".stl") : PrinterManager.Instance.gcodePath + Path.DirectorySeparatorChar + uid.Substring(0, 6) + ".gcode";
				FileInfo myFile = new FileInfo(path);
				// OpenWrite does not truncate an existing file, so SetLength(0) discards old
				// contents that a shorter new file would otherwise leave at its end.
				FileStream fs = myFile.OpenWrite();
				fs.SetLength(0);
				fs.Flush();
				// The gcode body arrives gzip-compressed and is inflated in 8 KB chunks. If
				// decompression fails, the error is logged, the partial file is removed and the
				// gcode is not reported as received.
				bool gcodeFailed = false;
				if(gcodeDownload) {
					try {
						using (MemoryStream ms = new MemoryStream(responseData)) {
							using (GZipInputStream decompressedStream = new GZipInputStream(ms)) {
								int count = 8*1024;
								int bytesRead = 0;
								byte[] buffer = new byte[count]; 
								while ((bytesRead = decompressedStream.Read(buffer, 0, count)) > 0) {

									fs.Write(buffer, 0, bytesRead);
								}
							}
						}
					}
					catch (Exception e) {
						gcodeFailed = true;
						Debug.Log ("Exception decompressing gcode " + e.Message);
					}
				}
				else {
					fs.Write(responseData, 0, responseData.Length);
				}
				fs.Close();
				
				if(gcodeDownload) {
					if(gcodeFailed) {
						File.Delete(path);
					}
					else {
						// The suffix is remembered in PlayerPrefs under the uid before the printer
						// is told about uid plus suffix.
						PlayerPrefs.SetString(uid, filenameSuffix);
						PrinterManager.Instance.OnGcodeReceived(uid+filenameSuffix);
					}
				}
				else {
					// The notification names the design by its title, falling back to "untitled"
					// when the design is unknown or has an empty title; isZip picks both the text
					// key and the notification key.
					DesignInfo design = DesignManager.Instance.GetDesign(uid);
					string title = string.Empty;
					if(design != null) {
						title = design.title;
					}
					if(title == string.Empty) {
						title = "untitled";
					}
					string languageKey = isZip ? "NotificationZipReady" : "NotificationStlReady";
					string notificationKey = isZip ? "design_zip_ready" : "design_stl_ready";
					NotificationsManager.Instance.AddInAppNotification(-97, notificationKey, string.Empty, LanguageManager.Instance.GetTextValue(languageKey).Replace("<arg>", title), string.Empty, uid, string.Empty, string.Empty, string.Empty, 0, false, MakerAssets.PATH_DESIGNS + uid + (isZip ? ".zip" : ".stl"));
				}
			}
			else {
				// The mesh file is replaced the same way: opened, truncated to zero, then written
				// whole.
				FileInfo myFile = new FileInfo(MakerAssets.PATH_MESHES + uid + ".msh");
				FileStream fs = myFile.OpenWrite();
				fs.SetLength(0);
				fs.Flush();
				fs.Write(responseData, 0, responseData.Length);
				fs.Close();

				// Once the file is on disk, a mesh record whose base data is not yet loaded is
				// asked to load it.
				DataModelMesh meshResult = MeshManager.Instance.GetMeshData(uid) as DataModelMesh;
				if(meshResult != null && !meshResult.isBaseDataLoaded) {
					meshResult.GetBaseData (true);
				}

				// The importer is told only while its panel is open, it is waiting on this uid,
				// and a mesh record exists.
				if(MeshImporter.Instance.panel.activeSelf && MeshImporter.Instance.IsWaitingOnMesh(uid)) {
					if (meshResult != null) {
						MeshImporter.Instance.OnMeshDataReceived();
					}
				}			
				
				// If this mesh is the shape waiting to be added and a design is open: Voxel
				// designs capture it into the world, ToyDesigner replaces the shape at the
				// selected attachment point or adds one at the origin, and other types add it at
				// the origin.
				if (ShapeManager.Instance.shapeToAdd == uid) {
					if(ShapeManager.Instance.GetDesign() != null) {
						if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel) {
							StartCoroutine(World.Instance.AddCapture(meshResult));
						}		
						else if(ShapeManager.Instance.GetDesign().designType == EnuDesignType.ToyDesigner) {
							if(ShapeManager.Instance.selectedAttachmentPoint != null && ShapeManager.Instance.ShapeAtPosition(ShapeManager.Instance.selectedAttachmentPoint.transform.position) != null) {
								ShapeManager.Instance.ReplaceShape(uid);
							}
							else {
								ShapeManager.Instance.AddAndSelectShape(Vector3.zero, uid, true, ShapeManager.Instance.shouldStackOnOtherShapes);
							}
						}
						else {
							ShapeManager.Instance.AddAndSelectShape(Vector3.zero, uid, true, ShapeManager.Instance.shouldStackOnOtherShapes);
						}
						// Clearing shapeToAdd stops a later download of the same mesh from adding
						// it again; with no open design it stays set.
						ShapeManager.Instance.shapeToAdd = string.Empty;
					}
				}
				
				// On the last mesh of a design load, the image maker finishes through
				// ProductCreator, and otherwise DesignManager finishes only when the editor is
				// waiting; in every case the flag is cleared so later downloads do not finish the
				// load again.
				if (complete && DesignManager.Instance.gettingMeshesForDesign) {
					if(Instance.isImageMaker) {
						ProductCreator.Instance.FinishLoadingDesign();
					}
					else if(ShapeManager.Instance.bWaitingToGoToEditor) {
						DesignManager.Instance.FinishLoadingDesign();
					}
					DesignManager.Instance.gettingMeshesForDesign = false;
				}
			}
		}

		// Tracking lists are trimmed only after all handling, so the complete check above still
		// counted this download.
		if(!_useWWW) {
			if(designDownload) {
				_activeFileDownloadRequests.Remove(request);
			}
			else {
				_activeMeshDownloadRequests.Remove(request);
			}
		}
		// On the BestHTTP path www stays null, so this branch only drops null entries from the WWW
		// mesh list.
		if(www == null) {
			_activeMeshDownloads = (from item in _activeMeshDownloads
			                        where item != null
			                        select item).ToList<WWW>();
		}
		else if(designDownload) {
			_activeFileDownloads.Remove(www);
		}
		else {
			_activeMeshDownloads.Remove(www);
		}
	}
	
	/// <summary>
	/// Besides aborting, clearing shapeToAdd keeps a download that still completes from adding the
	/// shape.
	/// </summary>
	public void CancelAddShape() {
		_abortMesh = true;
		ShapeManager.Instance.shapeToAdd = string.Empty;
	}
	
	/// <summary>
	/// Clearing gettingMeshesForDesign also makes the WWW loop abort design-load downloads; the UI
	/// then returns to the My Designs tab or the gallery, depending on which gallery the design
	/// came from.
	/// </summary>
	public void CancelLoadDesign() {
		_abortMesh = true;
		DesignManager.Instance.gettingMeshesForDesign = false;	
		bool isMyDesign = DesignManager.Instance.currentGallery == DesignManager.Instance.buttonMyDesigns;
		EventManager.EnableHomeScreenCameras(true, isMyDesign, false, false);
		if(isMyDesign) {
			// The tab is switched silently and then opened only if it is not already selected, and
			// the free design panel is hidden.
			if(!HomeMenu.Instance.myDesignsTab.isSelected) {
				HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.myDesignsTab);
				HomeMenu.Instance.OpenTab(HomeMenu.Instance.myDesignsTab);
				ReferenceManagerStart.Instance.freeDesignPanel.SetActive(false);
			}
			DesignManager.Instance.ShowSelectedGalleryItem(false, DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.hasReplayData);
			ReferenceManagerStart.Instance.speechBubbleMyDesigns.SaySomething("SelectDesign", string.Empty);
		}
		else {
			// For gallery designs the gallery view is restored only when a design is still
			// selected.
			DesignManager.Instance.designFromGallery = false;
			if(DesignManager.Instance.selectedDesign != null) {
				if(!HomeMenu.Instance.galleryTab.isSelected) {
					HomeMenu.Instance.SilentlySelectTab(HomeMenu.Instance.galleryTab);
					HomeMenu.Instance.OpenTab(HomeMenu.Instance.galleryTab);
					ReferenceManagerStart.Instance.freeDesignPanel.SetActive(false);
				}
				EventManager.EnableHomeScreenCameras(true, false, false, false);
				DesignManager.Instance.ShowSelectedGalleryItem(false, DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.hasReplayData);
			}
		}
	}
	
	/// <summary>
	/// Only sets the abort flag; the importer's bar is hidden when the coroutine ends.
	/// </summary>
	public void CancelMeshImport() {
		_abortMesh = true;
	}

	/// <summary>
	/// Always sends user_id and never the email field.
	/// </summary>
	public void SavedFreePrintVoucher(GameObject pReceiver) {
		string sLogID = GetToken(false);
		string sLoginToken = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		form.AddField("user_id", m_nUserID);
		form.AddField("password", sLoginToken);
		form.AddField("token", sLogID);
		form.AddField("method", "SavedFreePrintVoucher");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "SavedFreePrintVoucher", pReceiver));
	}
	
	//----------------------------------------------------------
	// Make multiple meshes public in one go
	// -> sMeshIDs: A comma delimited list of Mesh IDs
	//----------------------------------------------------------
	public void MakeMeshesPublic(string sMeshIDs, GameObject pReceiver) {
		string sLogID = GetToken(false);
		string sLoginToken = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (application != EnuApplication.Maker3D) {
			form.AddField("email", m_sUsername);
		}
		if (m_bIsLoggedIn) {
			form.AddField("user_id", m_nUserID);
		}
		form.AddField("password", sLoginToken);
		form.AddField("token", sLogID);
		// sMeshIDs is sent exactly as the caller built it, with no joining or checking here.
		form.AddField("MeshIDs", sMeshIDs);
		form.AddField("method", "MakeMeshesPublic");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "MakeMeshesPublic", pReceiver));
	}
	
	/// <summary>
	/// Sends no user_id at all, even when logged in.
	/// </summary>
	public void IncrementMeshUseCount(string sMeshID, GameObject pReceiver) {
		string sLogID = GetToken(false);
		string sLoginToken = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (application != EnuApplication.Maker3D) {
			form.AddField("email", m_sUsername);
		}
		form.AddField("password", sLoginToken);
		form.AddField("token", sLogID);
		form.AddField("MeshUID", sMeshID);
		form.AddField("method", "IncrementMeshUseCount");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "IncrementMeshUseCount", pReceiver));
	}
}
