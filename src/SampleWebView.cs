/*
 * Drives an embedded browser used for web pages and sign-in flows, alongside an optional second
 * web view object. Start registers the static Instance and hooks onLoadFinished to the browser's
 * load event. SetVisibility and SetUrl push state to whichever views are assigned, and ShowWebView
 * combines them once the browser is ready. Each frame, Update resizes the browser to the margins
 * and screen and notices URL changes, which show a loading indicator. onLoadFinished hides that
 * indicator and inspects the loaded URL to report completed sign-ins.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ZenFulcrum.EmbeddedBrowser;

public class SampleWebView : MonoBehaviour {
	/// <summary>
	/// Set in Start, so it stays null until this component has started.
	/// </summary>
	public static SampleWebView Instance = null;
	
	public int marginLeft = 5;
	public int marginRight = 5;
	public int marginTop = 5;
	public int marginBottom = 40;
	public string Url;
	public string SameDomainUrl;
	public GUIText status;
	public bool updateMargins = false;
	public bool visible;
	public WebViewObject webViewObject;
	public GUISkin webSkin;
	public GameObject webViewObjectStandalone;
	
	/// <summary>
	/// Coroutine that assumes webViewObjectStandalone is assigned and holds a Browser; it polls
	/// IsReady once per frame and only loads the URL once that is true.
	/// </summary>
	public IEnumerator ShowWebView(string url) {
		SetVisibility(true);
		while (webViewObjectStandalone.GetComponent<Browser>().IsReady == false) {
			yield return null;
		}
		SetUrl(url);
		yield return null;
	}
	
	void Start() {
		Instance = this;
		CreateWebView();
	}
	
	void CreateWebView() {
		if (webViewObjectStandalone) {
			// Only wired when the standalone object is assigned; without it, onLoadFinished is
			// never hooked.
			webViewObjectStandalone.GetComponent<Browser>().WhenLoaded(onLoadFinished);
		}
	}
	
	/// <summary>
	/// Injects JavaScript that defines window.Unity.call, which sends a message by briefly
	/// inserting an iframe whose src is 'unity:' plus the message; it then reports 'loaded' on page
	/// load and 'clicked' on each click. It only runs on the OS X editor and player and on iOS; the
	/// Android case passes through the switch without doing anything.
	/// </summary>
	public void AddJavascriptHooks() {
		switch (Application.platform) {
			case RuntimePlatform.OSXEditor:
			case RuntimePlatform.OSXPlayer:
			case RuntimePlatform.IPhonePlayer:
			case RuntimePlatform.Android:	{
				if (Application.platform != RuntimePlatform.Android) {
					webViewObject.EvaluateJS(
						"window.addEventListener('load', function() {" +
						"\twindow.Unity = {" +
						"\t\tcall:function(msg) {" +
						"\t\t\tvar iframe = document.createElement('IFRAME');" +
						"\t\t\tiframe.setAttribute('src', 'unity:' + msg);" +
						"\t\t\tdocument.documentElement.appendChild(iframe);" +
						"\t\t\tiframe.parentNode.removeChild(iframe);" +
						"\t\t\tiframe = null;" +
						"\t\t}" +
						"\t}}, false);");

					webViewObject.EvaluateJS(
						"window.addEventListener('load', function() {" +
						"\twindow.addEventListener('click', function() {" +
						"\t\tUnity.call('clicked');" +
						"\t}, false);" +
						"\tUnity.call('loaded');}, false);");
				}
				break;
			}
		}
	}

	void onLoadFinished() {
		Debug.Log("onLoadFinished " + webViewObjectStandalone.GetComponent<Browser>().Url);
		// about:blank is what SetVisibility(false) loads, so finishing that page leaves the
		// indicator alone.
		if (webViewObjectStandalone.GetComponent<Browser>().Url!= "about:blank") {
			UserSettings.Instance.HideWebLoadingIndicator();
		}
		
		// The URL patterns are checked in order and only the first match is reported; for example,
		// a URL containing both goauth.php and code= reaches GoogleTokenApproved.
		if (webViewObjectStandalone.GetComponent<Browser>().Url.Contains("soauth.php?oauth_token=")) {
			LoginManager.Instance.SchoologyTokenApproved();
		} else if (webViewObjectStandalone.GetComponent<Browser>().Url.Contains("goauth.php") && webViewObjectStandalone.GetComponent<Browser>().Url.Contains("code=")) {
			LoginManager.Instance.GoogleTokenApproved();
		}	else if (webViewObjectStandalone.GetComponent<Browser>().Url.Contains("oap3d.php?code=")) {	// polar authentication
			UserSettings.Instance.PolarTokenApproved();
		}	else if (webViewObjectStandalone.GetComponent<Browser>().Url.Contains("oac.php?code=")) {
			LoginManager.Instance.CleverTokenApproved();
		}
	}
	
	/// <summary>
	/// Called from Update when the browser's URL differs from the stored Url; storing it here means
	/// each change is handled once. The Google sign-in page gets no loading indicator.
	/// </summary>
	private void onURLChanged(string url) {
		Url = url;
		if (visible && url.Contains("accounts.google.com/signin") == false) {
			UserSettings.Instance.ShowWebLoadingIndicator();
		}
	}
	
	public void onLogOut() {
		// Clears all browser cookies, doing nothing if the object, the Browser component or its
		// cookie manager is missing.
		if (webViewObjectStandalone != null && webViewObjectStandalone.GetComponent<Browser>() != null) {
			if (webViewObjectStandalone.GetComponent<Browser>().CookieManager != null) {
				webViewObjectStandalone.GetComponent<Browser>().CookieManager.ClearAll();
			}
		}
	}
	
	public void SetVisibility(bool v) {
		if (webViewObject != null) {
			webViewObject.SetVisibility(v);
		}
		
		if (webViewObjectStandalone != null) {
			webViewObjectStandalone.SetActive(v);
		}
		
		// Hiding navigates to about:blank before visible is cleared.
		if (v == false) {
			SetUrl("about:blank");
		}
		visible = v;
	}
	
	public void SetUrl(string url) {
		// Url is recorded first, so Update compares the browser's current URL against the
		// requested one.
		Url = url;
		if (webViewObject != null) {
			webViewObject.LoadURL(url);
		}
		if (webViewObjectStandalone != null && webViewObjectStandalone.GetComponent<Browser>() != null) {
			webViewObjectStandalone.GetComponent<Browser>().LoadURL(Url, true);
		}
	}
	
	public void Update() {
		// Nothing is resized or tracked while in image-maker mode.
		if (SocialManager.Instance.isImageMaker) {
			return;
		}
		// One-shot flag: setting it applies the margins to webViewObject on the next frame.
		if (updateMargins == true) {
			updateMargins = false;
			if (webViewObject) {
				webViewObject.SetMargins(marginLeft, marginTop, marginRight, marginBottom);
			}
		}
		if (webViewObjectStandalone != null && webViewObjectStandalone.GetComponent<Browser>() != null) {
			// Layout works in a reference space 768 units high. With the default margins on a
			// 1920x1080 screen, h = 723 and w = 768*1920/1080 (1365 after integer division) - 10 =
			// 1355, giving a pixel size ww x hh of 1905 x 1016.
			int h = 768 - marginTop - marginBottom;
			int w = 768 * Screen.width / Screen.height - marginLeft - marginRight;
			int hh = (int)(h * Screen.height / 768f);
			int ww = (int)(w * Screen.height / 768f);
			// Only resizes when the pixel size changed, so this runs on the first frame and after
			// screen or margin changes; the transform is scaled in reference units, not pixels.
			if (ww != webViewObjectStandalone.GetComponent<Browser>().Size.x || hh != webViewObjectStandalone.GetComponent<Browser>().Size.y) {
				webViewObjectStandalone.GetComponent<Browser>().Resize(ww, hh);
				webViewObjectStandalone.transform.localScale = new Vector3(w, h, 1);
				webViewObjectStandalone.transform.localPosition = new Vector3(marginLeft, -0.5f * marginTop);
				Debug.Log("web view size " + webViewObjectStandalone.GetComponent<Browser>().Size.x + " x " + webViewObjectStandalone.GetComponent<Browser>().Size.y);
			}
			if (webViewObjectStandalone.GetComponent<Browser>().Url != Url) {
				onURLChanged(webViewObjectStandalone.GetComponent<Browser>().Url);
			}
		}
	}
}
