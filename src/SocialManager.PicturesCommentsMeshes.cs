/*
 * Loads design cover images and user pictures into textures and hands them to the gallery, comment
 * and challenge views. It also builds form posts for design, comment and mesh actions against
 * m_sServiceUrl. GetCoverPicture runs LoadTexturePerformQuery and then picks up the texture that
 * call leaves in m_dRequestedTextures. GetUserPicture reads a PNG cache under
 * MakerAssets.PATH_DESIGNS, or downloads through BestHTTP or WWW and writes the cache back;
 * comment requests share _fetchingPictureUrls so a URL has only one comment fetch in flight. Each
 * request method fills a WWWForm with credentials, its own fields and a "method" name, then passes
 * the same name and the receiver to PerformQuery.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DataModel;
using JsonFx.Json;
using UnityEngine;

public partial class SocialManager : MonoBehaviour
{
	/// <summary>
	/// Loads either the thumbnail or the full snapshot of a design, stores it on canvasInfo and
	/// updates whichever view asked for it. The selected-item view and browser cells are checked
	/// against the current design UID or gallery index before being touched, because the coroutine
	/// can finish after the selection has changed. An indexInGallery of -1 skips the slot check in
	/// the notify step below.
	/// </summary>
	public IEnumerator GetCoverPicture(DesignInfo canvasInfo, bool bIsThumbnail, bool bSaveDesign, GameObject pReceiver, string filePath = "", int indexInGallery = -1)
	{
		string sLocation = bIsThumbnail ? canvasInfo.thumbnailUrl : canvasInfo.snapshotUrl;
		string cachePath = string.Empty;
		bool usingPVR = false;
		// An empty URL means there is nothing to load, but the receiver is still updated. The
		// selected item shows its tap prompt for the current design, or a browser cell whose
		// galleryIndex still matches gets OnImageReceived.
		if ( sLocation == string.Empty ) {
			if ( pReceiver && pReceiver == SelectedGalleryItem.Instance.gameObject ) {
				if ( DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.globalUID == canvasInfo.globalUID ) {
					SelectedGalleryItem.Instance.designImage[ SelectedGalleryItem.Instance.visibleIdx ].mainTexture = null;
					SelectedGalleryItem.Instance.tapMe[ SelectedGalleryItem.Instance.visibleIdx ].SetActive(true);
				}
			} else {
				BrowserItemClick browserItemClick = pReceiver.GetComponent<BrowserItemClick>();
				if ( browserItemClick != null && browserItemClick.galleryIndex == indexInGallery ) {
					browserItemClick.OnImageReceived();
				}
			}
			yield break;
		}
		
		// usingPVR is never set true in this method and cachePath stays empty, so the query always
		// runs and the texture names below always start with "jpg".
		if( !usingPVR ) {
			yield return StartCoroutine ( LoadTexturePerformQuery ( sLocation, filePath, 2, false, cachePath ) );
		}
		// LoadTexturePerformQuery leaves its result in m_dRequestedTextures under the URL. An
		// entry already consumed by an overlapping load leaves tex null. It is removed right away
		// so the dictionary keeps no reference.
		Texture2D tex;
		m_dRequestedTextures.TryGetValue( sLocation, out tex );
		m_dRequestedTextures.Remove ( sLocation );
		if ( tex != null ) {
			// Send your texture to the requester...
			if ( bIsThumbnail == true ) {
				// Unity textures are not freed when their references go away, so the previous
				// texture is destroyed before the new one takes its place. The same happens for
				// the full snapshot below.
				if( canvasInfo.snapshotThumbnail != null ) {
					Destroy( canvasInfo.snapshotThumbnail );
				}
				canvasInfo.snapshotThumbnail = tex;
				canvasInfo.snapshotThumbnail.name = (usingPVR == true ? "pvr" : "jpg") + " thumb - www " + canvasInfo.thumbnailUrl + " size: " + tex.width + "x" + tex.height;
			} else {
				if( canvasInfo.snapshotTexture != null ) {
					Destroy( canvasInfo.snapshotTexture );
				}
				canvasInfo.snapshotTexture = tex;
				canvasInfo.snapshotTexture.name = (usingPVR == true ? "pvr" : "jpg") + " full - www " + canvasInfo.snapshotUrl + " size: " + tex.width + "x" + tex.height;
			}
			
			// Saving happens before the branch below, which may destroy the full snapshot, so
			// SaveImages runs while both textures are still assigned.
			if ( bSaveDesign == true ) {
				canvasInfo.SaveImages ( string.Empty );
			}
			// If the selected item is showing this design, it refreshes. Otherwise, unless the
			// game panel shows this design, the loading indicator is hidden and a freshly loaded
			// full snapshot is destroyed again, leaving only the thumbnail. Receivers whose name
			// contains "Uniflow" skip this and keep the texture.
			if ( SelectedGalleryItem.Instance.gameObject.activeSelf && DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.globalUID == canvasInfo.globalUID ) {
				SelectedGalleryItem.Instance.RefreshDesignImage ( true );
			} else if ( !GameBrowser.Instance.selectedGamePanel.activeSelf || GameBrowser.Instance.GetSelectedGameDesignUID() != canvasInfo.globalUID ) {
				if ( pReceiver && !pReceiver.name.Contains ("Uniflow") ) {
					SelectedGalleryItem.Instance.HideLoadingIndicator ();
					if( !bIsThumbnail && canvasInfo.snapshotTexture != null ) {
						Destroy( canvasInfo.snapshotTexture );
						canvasInfo.snapshotTexture = null;
					}
				}
			}
		} else {
			// With no texture loaded, the selected item falls back to its tap prompt, but only if
			// it still shows this design.
			if ( pReceiver == SelectedGalleryItem.Instance.gameObject && DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.globalUID == canvasInfo.globalUID ) {
				SelectedGalleryItem.Instance.tapMe[ SelectedGalleryItem.Instance.visibleIdx ].SetActive(true);
			}
		}
		
		// Notify the receiver that this has finished
		bool imageStillRequired = false;
		// imageStillRequired ends true when the selected item shows this design, when no gallery
		// index was given, or when the browser cell still holds that index. For example, a request
		// for index 5 whose cell now has galleryIndex 7 sends no OnImageReceived, and the textures
		// may then be freed under low memory.
		if ( pReceiver && pReceiver.activeInHierarchy )
		{
			if ( pReceiver == SelectedGalleryItem.Instance.gameObject && DesignManager.Instance.selectedGalleryItemRoot.activeSelf ) {
				if ( DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.globalUID == canvasInfo.globalUID ) {
					// check which version to use ( or none at all if we still have texture )
					Texture2D snapshotThumb = canvasInfo.GetThumbnailSnapshot();
					// RefreshDesignImage gets true when either the full snapshot or the thumbnail
					// from GetThumbnailSnapshot is present.
					SelectedGalleryItem.Instance.RefreshDesignImage( canvasInfo.snapshotTexture != null || snapshotThumb != null );
					imageStillRequired = true;
				}
			}
			else
			{
				if ( indexInGallery == -1 ) {
					imageStillRequired = true;
				} else {
					BrowserItemClick browserItemClick = pReceiver.GetComponent<BrowserItemClick>();
					if ( browserItemClick != null && browserItemClick.galleryIndex == indexInGallery ) {
						imageStillRequired = true;
					}
				}
				if ( imageStillRequired ) pReceiver.SendMessage( "OnImageReceived", SendMessageOptions.DontRequireReceiver );
				
			}
		}
		// destroy textures if not needed anymore and memory is low
		if ( !imageStillRequired && PerfManager.Instance != null && PerfManager.Instance.IsInLowMemoryState( 15728640 /*15MB*/ ) ) {
			canvasInfo.DestroyTextures( false );
		}
	}
	
	/// <summary>
	/// Loads a picture for targetTex, preferring a cached PNG named by the UID that GetUIDFromURL
	/// extracts. The result is routed to the hero picture, the selected item's author picture,
	/// every comment whose user picture URL matches, the challenge browser, or targetTex itself.
	/// URLs shorter than 40 characters are ignored.
	/// </summary>
	public IEnumerator GetUserPicture(string sPictureUrl, UITexture targetTex, bool isComment = false, GameObject loadingIndicator = null)
	{
		// A comment request for a URL already in _fetchingPictureUrls returns at once. The first
		// request is enough, because its loop below fills every comment with a matching URL.
		if( ( isComment && _fetchingPictureUrls.Contains( sPictureUrl ) ) || sPictureUrl.Length < 40 )
		{
			yield break;
		}
		// requestedUrl keeps the URL exactly as passed. sPictureUrl may get m_sAssetRootUrl
		// prepended below, and the removal from _fetchingPictureUrls at the end must use the same
		// string that was added.
		string requestedUrl = sPictureUrl;
		if( isComment )
		{
			_fetchingPictureUrls.Add( sPictureUrl );
		}
	
		// This is a 4x4 placeholder. LoadImage and LoadImageIntoTexture resize it to the real
		// image size, while the BestHTTP branch replaces it with the response's own texture.
		Texture2D tex = new Texture2D(4, 4);
		bool connected = false;
		bool cached = false;
		
		string heroUid = Instance.GetUIDFromURL( sPictureUrl );
		FileInfo fileInfo = null; 
		// Without a UID there is no cache file to look for, so the picture is always downloaded.
		if (heroUid != null) {
			fileInfo = new FileInfo(MakerAssets.PATH_DESIGNS + heroUid + ".png");
		}
		if(fileInfo != null && fileInfo.Exists)
		{
			// load the cached image file
			FileStream stream = fileInfo.OpenRead();
			// The whole file is read into a buffer of its length and decoded by LoadImage. cached
			// marks that this copy must not be written back.
			byte[] bytes = new byte[fileInfo.Length];
			stream.Read(bytes, 0, (int)fileInfo.Length);
			stream.Close();
			tex.LoadImage(bytes);
			cached = true;
		}
		else
		{
			// download the image

			if ( sPictureUrl.StartsWith("http") == false && sPictureUrl.StartsWith("file") == false ) {
				// Relative paths are made absolute here. Anything already starting with "http" or
				// "file" is used as is.
				sPictureUrl = m_sAssetRootUrl + sPictureUrl;
			}
	
			// _useWWW picks the transport. Both branches set connected only on success, so a
			// failed download skips the whole block below.
			if( !_useWWW ) {
				// using Best HTTP ( has a throttler )
				BestHTTP.HTTPRequest request = BestHTTP.HTTPManager.SendRequest(sPictureUrl);
			
				yield return StartCoroutine(request);
			
				// Only status codes 200 through 298 count as success. Otherwise the exception
				// message is logged, or else the response or proxy message, or "no response".
				if (request.Response != null && request.Response.StatusCode >= 200 && request.Response.StatusCode < 299) {
					tex = request.Response.DataAsTexture2D;
					connected = true;
				} else if (request.Exception != null) {
					Debug.Log("Exception for GetUserPicture " + sPictureUrl + " - " + request.Exception.Message);
				} else {
					Debug.Log("Error reply for GetUserPicture " + sPictureUrl + " - " + ((request.Response != null) ? (request.Response.StatusCode + " - " + request.Response.Message) : (request.ProxyResponse != null ? request.ProxyResponse.Message : "no response")));
				}
			} else {
				// using the UnityEngine.WWW class from the engine itself
				WWW www = new WWW(sPictureUrl);
				yield return www;
				if ( www.error == null ) {
					www.LoadImageIntoTexture( tex );
					connected = true;
				}
			}
		}
		
		if (connected || cached )
		{
			tex.name = "GetUserPicture (www) " + sPictureUrl + " size: " + tex.width + "x" + tex.height;
			
			if (loadingIndicator)
				loadingIndicator.SetActive(false);

			// A downloaded picture is written to the cache path as PNG, so the next call for the
			// same UID reads it from disk. OpenWrite does not truncate an existing file, so
			// SetLength(0) clears any longer old content before the new bytes go in.
			if (tex && !cached)
			{
				string filepath = MakerAssets.PATH_DESIGNS + heroUid + ".png";
				FileInfo file = new FileInfo(filepath);
				FileStream stream = file.OpenWrite();
				byte[] bytes = tex.EncodeToPNG();
				stream.SetLength(0);
				stream.Flush();
				stream.Write(bytes, 0, bytes.Length);
				stream.Close();
			}
			

			
			if (targetTex != null && tex)
			{
				if (targetTex == UserSettings.Instance.heroTexture)
				{
					UserSettings.Instance.heroTexture.mainTexture = tex;
				}
				// The author picture is set only while the selected item is open and the loaded
				// URL contains its design's author URL, so a late reply for a previous design does
				// not overwrite it.
				if( targetTex == SelectedGalleryItem.Instance.authorPicture[ SelectedGalleryItem.Instance.visibleIdx ] ) {
					if ( DesignManager.Instance.selectedGalleryItemRoot != null && DesignManager.Instance.selectedGalleryItemRoot.activeSelf 
						&& sPictureUrl != null && DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.authorPictureUrl != null 
						&& sPictureUrl.Contains( DesignManager.Instance.selectedDesign.authorPictureUrl ) ) {
						SelectedGalleryItem.Instance.authorPictureLoadingIndicator[ SelectedGalleryItem.Instance.visibleIdx ].SetActive( false );
						targetTex.mainTexture = tex;
					}
				}
				else if( isComment )
				{
					if( SelectedGalleryItem.Instance != null && SelectedGalleryItem.Instance.commentList != null )
					{
						// Every comment in the visible list whose userPictureUrl is contained in
						// the loaded URL gets this texture, and its panel is refreshed so the
						// change shows. Matching by containment lets a relative stored URL match
						// the URL after m_sAssetRootUrl was prepended.
						IEnumerable<Comment> comments = SelectedGalleryItem.Instance.commentList[ SelectedGalleryItem.Instance.visibleIdx ].commentList.Where(s => (sPictureUrl != null && s.commentData != null && s.commentData.userPictureUrl != null && sPictureUrl != null && s.commentData.userPictureUrl != null)  && sPictureUrl.Contains( s.commentData.userPictureUrl )).ToList();
						if( comments != null )
						{
							foreach (var comment in comments)
							{
								comment.heroPicLoadingIndicator.SetActive(false);
								comment.userPicture.mainTexture = tex;
								comment.userPicture.GetComponentInParent<UIPanel>().Refresh();
							}
						}
					}
				}
				else if ( targetTex == ChallengeBrowser.Instance.selectedAuthorTex ) {
					// The challenge browser's author texture is not assigned directly; it goes
					// through AuthorPicReceived together with the URL.
					ChallengeBrowser.Instance.AuthorPicReceived( tex, sPictureUrl );
				}
				else {
					targetTex.mainTexture = tex;
				}
			}
			else if (targetTex == UserSettings.Instance.heroTexture)
			{
				// This is reached for the hero texture when the load reported success but tex is
				// not a usable texture. The hero picture then falls back to the default thumbnail
				// from Resources.
				UserSettings.Instance.heroTexture.mainTexture = Resources.Load("default_hero_pics/thumb") as Texture2D;
			}
		}
		// The URL is released on every path, so a later comment request for it can fetch again.
		if( isComment )
		{
			_fetchingPictureUrls.Remove( requestedUrl );
		}
	}
	
	// complete calls
	public void DeleteLevel(string sLevelID, GameObject pReceiver)
	{	
		// Here the password field is an MD5 hash of the token joined with m_sSessionToken, as in
		// LikeDesign, UnlikeDesign, ShareDesign and IncrementViewCount. The other calls here that
		// send a password use m_sSessionToken directly.
		string sToken = GetToken(false);
		string sPassword = GetMd5Hash(sToken + m_sSessionToken);
	
		WWWForm formRequest = new WWWForm();
		formRequest.AddField("username", m_sUsername);
		// Outside Maker3D, the username is also sent as "email". In most calls, user_id is added
		// only when logged in.
		if(application != EnuApplication.Maker3D) {
			formRequest.AddField("email", m_sUsername);
		}
		if( m_bIsLoggedIn == true ) {
			formRequest.AddField("user_id", m_nUserID);
		}
		formRequest.AddField("password", sPassword);
		formRequest.AddField("token", sToken);
		formRequest.AddField("LevelUID", sLevelID);
		formRequest.AddField("method", "DeleteLevel");
		
		// The query is started and the method returns at once. The outcome is left to PerformQuery
		// and pReceiver, so a caller cannot wait on it here.
		StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "DeleteLevel", pReceiver));
	}
	/// <summary>
	/// Same form and hashing as DeleteLevel, but the design is named by DesignUID and the method is
	/// LikeDesign.
	/// </summary>
	public void LikeDesign(string sDesignID, GameObject pReceiver)
	{	
		string sToken = GetToken(false);
		string sPassword = GetMd5Hash(sToken + m_sSessionToken);
		
		WWWForm formRequest = new WWWForm();
		formRequest.AddField("username", m_sUsername);
		if(application != EnuApplication.Maker3D) {
			formRequest.AddField("email", m_sUsername);
		}
		if( m_bIsLoggedIn == true ) {
			formRequest.AddField("user_id", m_nUserID);
		}
		formRequest.AddField("password", sPassword);
		formRequest.AddField("token", sToken);
		formRequest.AddField("DesignUID", sDesignID);
		formRequest.AddField("method", "LikeDesign");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "LikeDesign", pReceiver));
	}
	
	/// <summary>
	/// Mirrors LikeDesign; only the method name differs.
	/// </summary>
	public void UnlikeDesign(string sDesignID, GameObject pReceiver)
	{	
		string sToken = GetToken(false);
		string sPassword = GetMd5Hash(sToken + m_sSessionToken);
		
		WWWForm formRequest = new WWWForm();
		formRequest.AddField("username", m_sUsername);
		if(application != EnuApplication.Maker3D) {
			formRequest.AddField("email", m_sUsername);
		}
		if( m_bIsLoggedIn == true ) {
			formRequest.AddField("user_id", m_nUserID);
		}
		formRequest.AddField("password", sPassword);
		formRequest.AddField("token", sToken);
		formRequest.AddField("DesignUID", sDesignID);
		formRequest.AddField("method", "UnlikeDesign");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "UnlikeDesign", pReceiver));
	}
	
	/// <summary>
	/// Unlike LikeDesign, this sends m_sSessionToken unhashed as the password and never adds
	/// user_id, even when logged in. UnfavoriteDesign does the same.
	/// </summary>
	public void FavoriteDesign(string sDesignID, GameObject pReceiver)
	{	
		string sToken = GetToken(false);
		string sPassword = m_sSessionToken;
		
		WWWForm formRequest = new WWWForm();
		formRequest.AddField("username", m_sUsername);
		if(application != EnuApplication.Maker3D) {
			formRequest.AddField("email", m_sUsername);
		}
		formRequest.AddField("password", sPassword);
		formRequest.AddField("token", sToken);
		formRequest.AddField("DesignUID", sDesignID);
		formRequest.AddField("method", "FavoriteDesign");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "FavoriteDesign", pReceiver));
	}
	
	public void UnfavoriteDesign(string sDesignID, GameObject pReceiver)
	{	
		string sToken = GetToken(false);
		string sPassword = m_sSessionToken;
		
		WWWForm formRequest = new WWWForm();
		formRequest.AddField("username", m_sUsername);
		if(application != EnuApplication.Maker3D) {
			formRequest.AddField("email", m_sUsername);
		}
		formRequest.AddField("password", sPassword);
		formRequest.AddField("token", sToken);
		formRequest.AddField("DesignUID", sDesignID);
		formRequest.AddField("method", "UnfavoriteDesign");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "UnfavoriteDesign", pReceiver));
	}

	/// <summary>
	/// IsShared is sent as bool.ToString(), so "True" or "False", not as 1 or 0 like the drawer
	/// flags in AddMesh.
	/// </summary>
	public void ShareDesign(string sLevelID, bool bIsShared, GameObject pReceiver)
	{	
		string sToken = GetToken(false);
		string sPassword = GetMd5Hash(sToken + m_sSessionToken);
		
		WWWForm formRequest = new WWWForm();
		formRequest.AddField("username", m_sUsername);
		if(application != EnuApplication.Maker3D) {
			formRequest.AddField("email", m_sUsername);
		}
		if( m_bIsLoggedIn == true ) {
			formRequest.AddField("user_id", m_nUserID);
		}
		formRequest.AddField("password", sPassword);
		formRequest.AddField("token", sToken);
		formRequest.AddField("LevelUID", sLevelID);
		formRequest.AddField("IsShared", bIsShared.ToString());
		formRequest.AddField("method", "ShareDesign");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "ShareDesign", pReceiver));
	}	
	
	/// <summary>
	/// No receiver is passed to PerformQuery, so nothing is told the result.
	/// </summary>
	public void IncrementViewCount(string sLevelID)
	{
		string sToken = GetToken(false);
		string sPassword = GetMd5Hash(sToken + m_sSessionToken);

		WWWForm formRequest = new WWWForm();
		formRequest.AddField("username", m_sUsername);
		if(application != EnuApplication.Maker3D) {
			formRequest.AddField("email", m_sUsername);
		}
		if( m_bIsLoggedIn == true ) {
			formRequest.AddField("user_id", m_nUserID);
		}
		formRequest.AddField("password", sPassword);
		formRequest.AddField("token", sToken);
		formRequest.AddField("DesignUID", sLevelID);
		formRequest.AddField("method", "IncrementViewCount");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "IncrementViewCount", null));
	}

	/// <summary>
	/// The post carries the date as given and LatestID. parent_id is added only when parentId is
	/// not -1, and mentions only when it is non-empty.
	/// </summary>
	public void AddComment(string sDesignID, string sDate, string sCommentText, int nLatestCommentID, GameObject pReceiver, int parentId = -1 , string mentions = "")
	{
		string sToken = GetToken(false);
		string sPassword = m_sSessionToken;
		
		WWWForm formRequest = new WWWForm();
		formRequest.AddField("username", m_sUsername);
		if(application != EnuApplication.Maker3D) {
			formRequest.AddField("email", m_sUsername);
		}
		if( m_bIsLoggedIn == true ) {
			formRequest.AddField("user_id", m_nUserID);
		}
		formRequest.AddField("password", sPassword);
		formRequest.AddField("token", sToken);
		formRequest.AddField("DesignUID", sDesignID);
		formRequest.AddField("Date", sDate);
		formRequest.AddField("Text", sCommentText);
		formRequest.AddField("LatestID", nLatestCommentID);
		if ( parentId != -1 )
			formRequest.AddField("parent_id", parentId );
		if ( mentions != string.Empty )
			formRequest.AddField("mentions", mentions );
		formRequest.AddField("method", "AddComment");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "AddComment", pReceiver));
	}

	/// <summary>
	/// comment_id is sent as a decimal string, and mentions is left out when empty. The field names
	/// differ from AddComment's and must match exactly.
	/// </summary>
	public void UpdateComment(int commentId, string updatedComment, GameObject pReceiver, string mentions = "")
	{
		string sToken = GetToken(false);
		string sPassword = m_sSessionToken;

		WWWForm formRequest = new WWWForm();
		formRequest.AddField("username", m_sUsername);
		if(application != EnuApplication.Maker3D) {
			formRequest.AddField("email", m_sUsername);
		}
		if( m_bIsLoggedIn == true ) {
			formRequest.AddField("user_id", m_nUserID);
		}
		formRequest.AddField("password", sPassword);
		formRequest.AddField("token", sToken);
		formRequest.AddField("comment_id", commentId.ToString());
		formRequest.AddField("updated_text", updatedComment);
		
		if ( mentions != string.Empty )
			formRequest.AddField("mentions", mentions ); 

		formRequest.AddField("method", "UpdateComment");

		StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "UpdateComment", pReceiver));
	}

	/// <summary>
	/// The design is sent here as lowercase design_uid, unlike DesignUID in the other comment
	/// calls.
	/// </summary>
	public void DeleteComment(int commentId, string design_uid, GameObject pReceiver)
	{
		string sToken = GetToken(false);
		string sPassword = m_sSessionToken;
		
		WWWForm formRequest = new WWWForm();
		formRequest.AddField("username", m_sUsername);
		if(application != EnuApplication.Maker3D) {
			formRequest.AddField("email", m_sUsername);
		}
		if( m_bIsLoggedIn == true ) {
			formRequest.AddField("user_id", m_nUserID);
		}
		formRequest.AddField("password", sPassword);
		formRequest.AddField("token", sToken);
		formRequest.AddField("comment_id", commentId.ToString());
		formRequest.AddField("design_uid", design_uid);
		formRequest.AddField("method", "DeleteComment");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "DeleteComment", pReceiver));
	}
	
	/// <summary>
	/// Credentials and user_id are added only when logged in, so the request also goes out for a
	/// user who is not logged in. existing_ids is left out when empty, and lookingForId when it is
	/// -1.
	/// </summary>
	public void GetComments(string sDesignID, int nCommentID, int limit, string existingCommentIds, GameObject pReceiver, int lookingForId = -1)
	{	
		WWWForm formRequest = new WWWForm();
		if( m_bIsLoggedIn == true ) {
			string sToken = GetToken(false);
			string sPassword = m_sSessionToken;
		
			formRequest.AddField("username", m_sUsername);
			if(application != EnuApplication.Maker3D) {
				formRequest.AddField("email", m_sUsername);
			}
			formRequest.AddField("password", sPassword);
			formRequest.AddField("token", sToken);
			formRequest.AddField("user_id", m_nUserID);
		}
		formRequest.AddField("DesignUID", sDesignID);
		formRequest.AddField("CommentUID", nCommentID);
		formRequest.AddField("Limit", limit);
		if(existingCommentIds != string.Empty)
		{
			formRequest.AddField("existing_ids", existingCommentIds);	
		}
		if(lookingForId != -1)
		{
			formRequest.AddField("lookingForId", lookingForId);	
		}
		formRequest.AddField("method", "GetComments");
	
		StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "GetComments", pReceiver));
	}

	/// <summary>
	/// nRate goes as the integer field MyRate, next to the design and comment IDs.
	/// </summary>
	public void RateComment(string sDesignID, int nCommentID, int nRate, GameObject pReceiver)
	{	
		string sToken = GetToken(false);
		string sPassword = m_sSessionToken;
		
		WWWForm formRequest = new WWWForm();
		formRequest.AddField("username", m_sUsername);
		if(application != EnuApplication.Maker3D) {
			formRequest.AddField("email", m_sUsername);
		}
		if( m_bIsLoggedIn == true ) {
			formRequest.AddField("user_id", m_nUserID);
		}
		formRequest.AddField("password", sPassword);
		formRequest.AddField("token", sToken);
		formRequest.AddField("DesignUID", sDesignID);
		formRequest.AddField("CommentUID", nCommentID);
		formRequest.AddField("MyRate", nRate);
		formRequest.AddField("method", "RateComment");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "RateComment", pReceiver));
	}	
	
	/// <summary>
	/// user_id is always sent here, logged in or not. follow is "True" or "False" from
	/// bool.ToString(), so one method covers both directions.
	/// </summary>
	public void FollowOrUnfollowDesign( bool following, string designId, GameObject pReceiver )
	{	
		string sToken = GetToken(false);
		string sPassword = m_sSessionToken;
		
		WWWForm formRequest = new WWWForm();
		formRequest.AddField("username", m_sUsername);
		if(application != EnuApplication.Maker3D) {
			formRequest.AddField("email", m_sUsername);
		}
		formRequest.AddField("password", sPassword);
		formRequest.AddField("token", sToken);
		formRequest.AddField("design_id", designId );
		formRequest.AddField("user_id", m_nUserID);
		formRequest.AddField("follow", following.ToString() );
		formRequest.AddField("method", "FollowOrUnfollowDesign");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "FollowOrUnfollowDesign", pReceiver));
	}

	/// <summary>
	/// Of the form-building calls, this is the only coroutine that yields on PerformQuery, so a
	/// caller that yields on it resumes after the query ends. Each payload is optional. The images
	/// go as binary parts with sMeshID as file name and an image/jpg type, and the mesh data goes
	/// as Base64 text. PerformQuery gets 300 as its last argument here, as in AddMesh.
	/// </summary>
	public IEnumerator EditMeshIcons(string sMeshID, byte[] aImageData, byte[] aLargeImageData, byte[] aMeshData, GameObject pReceiver)
	{
		string sToken = GetToken(false); 		
		string sPassword = m_sSessionToken;
	
		WWWForm formRequest = new WWWForm();
		formRequest.AddField("username", m_sUsername);
		if(application != EnuApplication.Maker3D) {
			formRequest.AddField("email", m_sUsername);
		}
		if( m_bIsLoggedIn == true ) {
			formRequest.AddField("user_id", m_nUserID);
		}
		formRequest.AddField("password", sPassword);
		formRequest.AddField("token", sToken);
		formRequest.AddField("mesh_id", sMeshID);
		if ( aImageData != null )
			formRequest.AddBinaryData("image_data", aImageData, sMeshID, "image/jpg");
		if ( aLargeImageData != null )
			formRequest.AddBinaryData("large_image_data", aLargeImageData, sMeshID, "image/jpg");
		if ( aMeshData != null )
			formRequest.AddField("mesh_data", Convert.ToBase64String(aMeshData));
		formRequest.AddField("method", "EditMeshIcons");
		
		yield return StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "EditMeshIcons", pReceiver, 300));
	}

	/// <summary>
	/// The mesh is named by meshId here, not MeshUID as in AddMesh and EditMesh.
	/// </summary>
	public void UpdateMeshInfo( string meshId, string title, string description, GameObject pReceiver )
	{
		string sToken = GetToken(false); 		
		string sPassword = m_sSessionToken;
	
		WWWForm formRequest = new WWWForm();
		formRequest.AddField("username", m_sUsername);
		if(application != EnuApplication.Maker3D) {
			formRequest.AddField("email", m_sUsername);
		}
		if( m_bIsLoggedIn == true ) {
			formRequest.AddField("user_id", m_nUserID);
		}
		formRequest.AddField("password", sPassword);
		formRequest.AddField("token", sToken);
		formRequest.AddField("meshId", meshId);
		formRequest.AddField("title", title);
		formRequest.AddField("description", description);
		formRequest.AddField("method", "UpdateMeshInfo");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "UpdateMeshInfo", pReceiver));
	}

	/// <summary>
	/// aData is required, because Convert.ToBase64String throws ArgumentNullException on null,
	/// whereas EditMesh omits Data when it is null. IsPublic is sent as "True" or "False", while
	/// the drawer flags are 1 or 0. requester_id is sent only when userId is not -1.
	/// EnsureUniqueName, has_been_scaled and IsImportedMesh are added only when their flag is set,
	/// so each is always 1 when present.
	/// </summary>
	public void AddMesh(string sMeshID, string sMeshName, string sDescription, int cost, bool bIsPublic, bool bIsInDrawer, bool bIsInToyDesignerDrawer, bool bIsInVoxelDrawer, MeshType meshType, string sTags, byte[] aData, byte[] aImageData, byte[] aLargeImageData, bool bEnsureUniqueName, int userId, bool beenScaled, bool isImportedMesh, GameObject pReceiver)
	{
		string sToken = GetToken(false); 		
		string sPassword = m_sSessionToken;
		
		WWWForm formRequest = new WWWForm();
		formRequest.AddField("username", m_sUsername);
		if(application != EnuApplication.Maker3D) {
			formRequest.AddField("email", m_sUsername);
		}
		if( m_bIsLoggedIn == true ) {
			formRequest.AddField("user_id", m_nUserID);
		}
		formRequest.AddField("password", sPassword);
		formRequest.AddField("token", sToken);
		if( userId != -1 ) {
			formRequest.AddField("requester_id", userId);
		}
		formRequest.AddField("MeshUID", sMeshID);
		formRequest.AddField("DisplayName", sMeshName);
		formRequest.AddField("Description", (sDescription != null ? sDescription : string.Empty));
		formRequest.AddField("cost", cost);
		formRequest.AddField("IsPublic", bIsPublic.ToString());
		formRequest.AddField("IsInDrawer", (bIsInDrawer == true ? 1 : 0));
		formRequest.AddField("IsInToyDesignerDrawer", (bIsInToyDesignerDrawer == true ? 1 : 0));
		formRequest.AddField("IsInVoxelDrawer", (bIsInVoxelDrawer == true ? 1 : 0));
		formRequest.AddField("MeshType", (int)meshType);
		formRequest.AddField("Tags", sTags);
		formRequest.AddField("Data", Convert.ToBase64String(aData));
		if ( bEnsureUniqueName ) {
			formRequest.AddField("EnsureUniqueName", (bEnsureUniqueName == true ? 1 : 0));
		}
	
		if ( aImageData != null )
			formRequest.AddBinaryData("ImageData", aImageData, sMeshID, "image/jpg");
		if ( aLargeImageData != null )
			formRequest.AddBinaryData("LargeImageData", aLargeImageData, sMeshID, "image/jpg");

		if( beenScaled )
			formRequest.AddField("has_been_scaled", 1 );
		if( isImportedMesh )
			formRequest.AddField("IsImportedMesh", (isImportedMesh == true ? 1 : 0) );
		
		formRequest.AddField("method", "AddMesh");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "AddMesh", pReceiver, 300));
	}
	
	/// <summary>
	/// A cost of -1 and an empty description are left out of the form, and Data is sent only when
	/// aData is given. The last argument to PerformQuery is 300 when data is sent and 20 otherwise.
	/// </summary>
	public void EditMesh(string sMeshID, string sMeshName, string description, int cost, string sTags, string source_link, byte[] aData, bool updateLanguageCode, GameObject pReceiver)
	{
		string sToken = GetToken(false); 		
		string sPassword = m_sSessionToken;
		
		WWWForm formRequest = new WWWForm();
		formRequest.AddField("username", m_sUsername);
		if(application != EnuApplication.Maker3D) {
			formRequest.AddField("email", m_sUsername);
		}
		if( m_bIsLoggedIn == true ) {
			formRequest.AddField("user_id", m_nUserID);
		}
		formRequest.AddField("password", sPassword);
		formRequest.AddField("token", sToken);
		formRequest.AddField("MeshUID", sMeshID);
		formRequest.AddField("DisplayName", sMeshName);
		formRequest.AddField("source_link", source_link);
		formRequest.AddField("Tags", sTags);
		if (aData != null)
		{
			formRequest.AddField("Data", Convert.ToBase64String(aData));
		}
		if( updateLanguageCode ) {
			formRequest.AddField("update_language", 1);
		}
		if( cost != -1 ) {
			formRequest.AddField("cost", cost);
		}
		if( description != string.Empty ) {
			formRequest.AddField("description", description);
		}
		formRequest.AddField("method", "EditMesh");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "EditMesh", pReceiver, (aData != null ? 300 : 20) ));
	}

	/// <summary>
	/// The mesh is identified by its DisplayName rather than a UID.
	/// </summary>
	public void DeleteMeshByName(string sMeshName, GameObject pReceiver)
	{
		string sToken = GetToken(false); 		
		string sPassword = m_sSessionToken;		
		
		WWWForm formRequest = new WWWForm();
		formRequest.AddField("username", m_sUsername);
		if(application != EnuApplication.Maker3D) {
			formRequest.AddField("email", m_sUsername);
		}
		if( m_bIsLoggedIn == true ) {
			formRequest.AddField("user_id", m_nUserID);
		}
		formRequest.AddField("password", sPassword);
		formRequest.AddField("token", sToken);
		formRequest.AddField("DisplayName", sMeshName);
		formRequest.AddField("method", "DeleteMeshByName");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "DeleteMeshByName", pReceiver));
	}
	
	/// <summary>
	/// Only the mesh UID and the method are sent: no username, token, password or user_id.
	/// </summary>
	public void DeleteMeshIfNotUsed( string sMeshUID , GameObject pReceiver )
	{
		WWWForm formRequest = new WWWForm();
		formRequest.AddField("MeshUID", sMeshUID );
		formRequest.AddField("method", "DeleteMeshIfNotUsed" );
		
		StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "DeleteMeshIfNotUsed", pReceiver ));
	}
	
	/// <summary>
	/// adding is sent as "True" or "False" and picks whether the tags in sTags are added or
	/// removed, in one call.
	/// </summary>
	public void AddOrRemoveMeshTags(bool adding, string sMeshID, string sTags, GameObject pReceiver)
	{
		string sToken = GetToken(false); 		
		string sPassword = m_sSessionToken;		
				
		WWWForm formRequest = new WWWForm();
		formRequest.AddField("username", m_sUsername);
		if(application != EnuApplication.Maker3D) {
			formRequest.AddField("email", m_sUsername);
		}
		if( m_bIsLoggedIn == true ) {
			formRequest.AddField("user_id", m_nUserID);
		}
		formRequest.AddField("password", sPassword);
		formRequest.AddField("token", sToken);
		formRequest.AddField("adding", adding.ToString());
		formRequest.AddField("MeshUID", sMeshID);
		formRequest.AddField("Tags", sTags);
		formRequest.AddField("method", "AddOrRemoveMeshTags");
		
		StartCoroutine(PerformQuery(m_sServiceUrl, formRequest, "AddOrRemoveMeshTags", pReceiver));
	}
	
}
