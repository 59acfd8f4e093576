/*
 * Saves numbered PNG screenshots into a folder while video capture is on, with game time fixed at
 * frameRate frames per second.
 */
using UnityEngine;

public class ScreenShot : MonoBehaviour
{
	public static ScreenShot Instance = null;
	
	public static string folder = "Assets\\ScreenshotFolder";
	
	private int frames = 0;

	public bool isVideoCapture = false;
	
	public int frameRate = 25;
	
	void Awake ()
	{
		Instance = this;
	}
	
	void Start()
	{
		Time.captureFramerate = frameRate;
		
		// Create a folder to store all the screenshots
		if (!System.IO.Directory.Exists(folder))
		{
			System.IO.Directory.CreateDirectory(folder);
		}
	}
	
	/// <summary>
	/// Does nothing unless isVideoCapture is set; frames counts saved images, so the eighth capture
	/// writes img-0007.png.
	/// </summary>
	public void CaptureScreen()
	{
		if (isVideoCapture)
		{
			// Append filename and save it
			string name = string.Format("{0}/img-{1:D04}.png", folder, frames++ );
			ScreenCapture.CaptureScreenshot(name);
		}
	}
}
