/*
 * Holds one photo's ids, URLs, acceptance flag and two textures; SetPhoto stores a texture in the
 * thumbnail or high-resolution slot and then raises onPhotoChangedE so subscribers can react.
 */
using UnityEngine;

public class PhotoInfo {

	public int photoUID;
	/// <summary>
	/// Stays -1 when the parameterless constructor is used.
	/// </summary>
	public int ownerUID = -1;
	public string photoUrl = string.Empty;
	public string thumbnailUrl = string.Empty;
	public bool isAccepted;
	public Texture2D photoThumbnail;
	public Texture2D photoHiRes;

	public delegate void PhotoChangeHandler();
	public event PhotoChangeHandler onPhotoChangedE;

	public PhotoInfo(){
	}

    public PhotoInfo(int nPhotoUID, int nOwnerUID, string sPhotoUrl, string sThumbnailUrl, bool bIsAccepted)
    {
        photoUID = nPhotoUID;
        ownerUID = nOwnerUID;
        photoUrl = sPhotoUrl;
        thumbnailUrl = sThumbnailUrl;
        isAccepted = bIsAccepted;
    }

	public void SetPhoto(Texture2D photo, bool isThumbnail){
		
		if(isThumbnail)
			photoThumbnail = photo;
		else
			photoHiRes = photo;
		
		// Raising an event with no subscribers would throw a NullReferenceException, so it is
		// checked first.
		if(onPhotoChangedE != null)
			onPhotoChangedE();
		}
}
