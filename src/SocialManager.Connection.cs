/*
 * Works out proxy settings, runs the startup connection test and auto-login, and then keeps
 * checking the application server so the online or offline state stays current.
 * InternetConnectionManager takes proxy details from the first source that yields them: a launcher
 * flag in PlayerPrefs, proxycfg.txt, a machine registry key (a plain address or a .pac file), or
 * the per-user Internet Settings. It passes them to SetProxyInfo, starts TestConnection, and waits
 * for that test and the login manager before logging in or showing the login screen.
 * TestConnection probes through Unity WWW or BestHTTP, depending on _useWWW, and uses
 * connectionTestURLs so that only one test of a given URL runs at a time. SetForcedOfflineMode,
 * SetOfflineState and the shared flags m_bAbortConnectionTest, m_fLastQueryTime and
 * initialConnectionTestInProgress tie the UI, the polling loop and the running test together.
 */
using UnityEngine;
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.Win32;
using Firebase.Auth;
using SmartLocalization;
using VacuumShaders.TextureAdjustments;
using ArabicSupport;
using BestHTTP;
using BestHTTP.Authentication;

public partial class SocialManager : MonoBehaviour
{
	//incremented by each started connection manager so older instances can stop their loop
	private int connectionManagerGeneration = 0;

	//if the host has an extra = sign in it, everything up to and including it is removed
	void GetHostAndPortFromAddress( string httpAddress, out string proxyHost, out string proxyPort )
	{
		proxyHost = string.Empty;
		proxyPort = string.Empty;
		// Splits on ':' and drops empty pieces, so "http=proxyhost:8080" gives host "proxyhost"
		// and port "8080". An empty address leaves both outputs empty, and any piece after the
		// second is ignored.
		string[] httpAddressParts = httpAddress.Split( new[] { ":" }, System.StringSplitOptions.RemoveEmptyEntries );
		if( httpAddressParts.Length > 0 )
		{
			proxyHost = httpAddressParts[0];
			// Handles per-protocol entries such as "http=host" by keeping only the text after the
			// first '='.
			if( proxyHost.Contains( "=" ) )
			{
				proxyHost = proxyHost.Substring( proxyHost.IndexOf("=") + 1);
			}
		}
		// With no colon in the address, proxyPort stays empty.
		if( httpAddressParts.Length > 1 )
		{
			proxyPort = httpAddressParts[1];
		}
	}

	IEnumerator InternetConnectionManager()
	{
		// Each run takes a new generation number. The polling loop below compares it with the
		// field and ends once a newer instance has started, which is how GoOfflineOrTryHTTP
		// replaces a running manager.
		int generation = ++connectionManagerGeneration;
		// Stays true until TestConnection settles the first test. The wait loop further down
		// blocks on it, so a failure path that never clears it keeps startup waiting.
		initialConnectionTestInProgress = true;
		m_bAbortConnectionTest = false;
		bool proxyDetected = false;
		string proxyHost = string.Empty;
		string proxyPort = string.Empty;
		//provided username and password
		string proxyUsername = PlayerPrefs.GetString("proxyUsername");
		string proxyPassword = PlayerPrefs.GetString("proxyPassword");
		//look for proxycfg.txt file in build (for customer set ups who cannot use registry)
		string proxyCfgPath = Application.dataPath + Path.DirectorySeparatorChar + "StreamingAssets" + Path.DirectorySeparatorChar + "proxycfg.txt";
		UnityEngine.Debug.Log("looking in " + proxyCfgPath);

		//if we have just set the proxy data in playerprefs from reading the config file then use that as we have verified it already
		if( PlayerPrefs.GetInt("ProxySetByLauncherConfigFile", 0) == 1 )
		{
			UnityEngine.Debug.Log("Reading proxy data from playerprefs because it was read from proxycfg.txt in the launcher");
			// The flag is one-shot and is cleared here, so the next start reads the file or the
			// registry again.
			PlayerPrefs.SetInt("ProxySetByLauncherConfigFile", 0);
			proxyHost = PlayerPrefs.GetString("proxyHost");
			proxyPort = PlayerPrefs.GetString("proxyPort");
			proxyDetected = true;
			proxySetByConfigFile = true;
		}
		else if( File.Exists( proxyCfgPath ) )
		{
			string fileText = File.ReadAllText( proxyCfgPath );
			// Blank lines are dropped. Because the split uses Environment.NewLine, a file whose
			// line endings differ from the platform's stays one long line.
			string[] fileLines = fileText.Split( new[] { System.Environment.NewLine }, System.StringSplitOptions.RemoveEmptyEntries );
			//first line: [username@]host[:port], second line: password
			int idx = 0;
			string usernameAndOrHost = string.Empty;
			foreach( string fileLine in fileLines )
			{
				//skip comment lines
				if( fileLine.StartsWith("//") )
					continue;

				// The first non-comment line is the host line. Every later line overwrites
				// proxyPassword, so with several extra lines the last one wins.
				if( idx == 0 )
				{
					usernameAndOrHost = fileLine;
				}
				else
				{
					proxyPassword = fileLine;
				}
				++idx;
			}

			// Splits on '@'. For example "dom@user@host:8080" gives three parts, so username
			// "dom@user" and host "host:8080"; "user@host" gives two parts; a bare "host:8080"
			// gives one. Parts beyond the third are ignored.
			string[] usernameAndOrHostParts = usernameAndOrHost.Split(new[]{"@"}, System.StringSplitOptions.RemoveEmptyEntries );
			if( usernameAndOrHostParts.Length > 2 )
			{
				proxyUsername = usernameAndOrHostParts[0] + "@" + usernameAndOrHostParts[1];
				proxyHost = usernameAndOrHostParts[2];
			}
			else if( usernameAndOrHostParts.Length > 1 )
			{
				proxyUsername = usernameAndOrHostParts[0];
				proxyHost = usernameAndOrHostParts[1];
			}
			else if( usernameAndOrHostParts.Length > 0 )
			{
				proxyHost = usernameAndOrHostParts[0];
			}

			// If no usable host line was found, proxyDetected stays false and the registry lookups
			// below run instead.
			if( proxyHost != string.Empty )
			{
				// "host:8080" becomes host "host" and port "8080". Without a colon the whole text
				// stays the host and the port stays empty.
				string[] hostAndPortParts = proxyHost.Split(new[]{":"}, System.StringSplitOptions.RemoveEmptyEntries );
				if( hostAndPortParts.Length > 1 )
				{
					proxyPort = hostAndPortParts[1];
					proxyHost = hostAndPortParts[0];
				}

				proxyDetected = true;
				proxySetByConfigFile = true;
			}
		}

		string proxyAddress = string.Empty;
		//Attempting to retrieve the proxy from the registry value ProxyHost (an address or a .pac file)
		if( !proxyDetected )
		{
			// Machine-wide application key. Its ProxyHost value may be a semicolon-separated
			// address list or a URL ending in ".pac".
			RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("Software\\CyneRa\\CyneRa");
			if( OurKey != null )
			{
				proxyAddress = OurKey.GetValue("ProxyHost") == null ? string.Empty : OurKey.GetValue("ProxyHost").ToString();
				if( proxyAddress != string.Empty )
				{
					string httpAddress = string.Empty;
					if( proxyAddress.EndsWith( ".pac" ) )
					{
						// Waits for GetAddressFromPacFile, which fills the pacFileAddress field
						// that is read on the next line.
						yield return StartCoroutine( GetAddressFromPacFile( proxyAddress ) );
						httpAddress = pacFileAddress;
					}
					else
					{
						// Only the first semicolon-separated entry is used.
						httpAddress = proxyAddress.Split(new[]{';'})[0];
					}
					GetHostAndPortFromAddress( httpAddress, out proxyHost, out proxyPort );
					//provided username and password
					if( OurKey.GetValue("ProxyUsername") != null )
					{
						proxyUsername = OurKey.GetValue("ProxyUsername").ToString();
					}
					if( OurKey.GetValue("ProxyPassword") != null )
					{
						proxyPassword = OurKey.GetValue("ProxyPassword").ToString();
					}

					proxyDetected = true;
					proxySetByRegistry = true;
				}
			}
		}

		if( !proxyDetected )
		{
			//IE stores its proxy settings under this registry key:
			//HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings

			bool useSystemProxy = PlayerPrefs.GetInt("proxyDetailsEnteredManually") != 1;

			// Internet Settings are skipped when the user typed proxy details by hand; the
			// PlayerPrefs check after detection then decides whether those details are used.
			if( useSystemProxy )
			{
				RegistryKey IEKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings");
				if( IEKey != null )
				{
					try
					{
						// Value names are scanned first so that ProxyEnable is read only when
						// present. Any exception, such as a cast failure or a missing ProxyServer
						// value, is logged and startup carries on with whatever was set before it.
						string[] registryKeyNames = IEKey.GetValueNames();
						int proxyEnabled = 0;
						foreach( string registryKey in registryKeyNames )
						{
							if( registryKey == "ProxyEnable" )
							{
								proxyEnabled = (int)IEKey.GetValue("ProxyEnable");
							}
						}

						if( proxyEnabled == 1 )
						{
							proxyDetected = true;
							proxyAddress = IEKey.GetValue("ProxyServer").ToString();
							// Same parsing as GetHostAndPortFromAddress, done inline on the first
							// semicolon-separated entry.
							string httpAddress = proxyAddress.Split(new[]{';'})[0];
							string[] httpAddressParts = httpAddress.Split(new[]{":"}, System.StringSplitOptions.RemoveEmptyEntries );
							if( httpAddressParts.Length > 0 )
							{
								proxyHost = httpAddressParts[0];
								//if the host has an extra = sign in it, everything up to and including it is removed
								if( proxyHost.Contains( "=" ) )
								{
									proxyHost = proxyHost.Substring( proxyHost.IndexOf("=") + 1);
								}
							}
							if( httpAddressParts.Length > 1 )
							{
								proxyPort = httpAddressParts[1];
							}
							//provided username and password
							if( CredentialCache.DefaultNetworkCredentials != null )
							{
								proxyUsername = CredentialCache.DefaultNetworkCredentials.UserName;
								proxyPassword = CredentialCache.DefaultNetworkCredentials.Password;
							}
						}
					}
					catch( Exception ignored )
					{
						UnityEngine.Debug.Log("Exception when retrieving internet explorer proxy settings "+(ignored != null ? ignored.Message : "null"));
					}
				}
			}
		}

		if( proxyDetected )
		{
			UnityEngine.Debug.Log("Detected proxy details " + 
				(proxySetByConfigFile ? " from proxycfg.txt" : (proxySetByRegistry ? " from registry (CyneRa)" : " from registry (IE)")) + " : " +
				proxyHost + ":" + proxyPort + " user " + proxyUsername + 
				" pass " + (string.IsNullOrEmpty( proxyPassword ) ? "none" : "set") );

			SetProxyInfo( true, proxyHost, proxyPort, proxyUsername, proxyPassword, false, true );
		}
		else if( PlayerPrefs.GetInt("proxyEnabled", 0) == 1 )
		{
			UnityEngine.Debug.Log("proxy was enabled in playerprefs");
			_useWWW = false;
		}
		else
		{
			UnityEngine.Debug.Log("Set proxy disabled in playerprefs");
			PlayerPrefs.SetInt("proxyEnabled", 0);
			_useWWW = true;
		}

		// The test is started but not awaited here. The loop below waits until it clears
		// initialConnectionTestInProgress and LoginManager reports it has started.
		StartCoroutine( TestConnection(m_sApplicationServerAddress) );
		UnityEngine.Debug.Log("initialConnectionTestInProgress " + initialConnectionTestInProgress + " loginreg started " + LoginManager.Instance.hasStarted);
		while( initialConnectionTestInProgress || !LoginManager.Instance.hasStarted )
		{
			yield return null;
		}

		bool bAutoLogIn = PlayerPrefs.GetInt("AutoLogin", 0)==1;
		// The image-maker build always logs in the default user. Auto-login first tries a matching
		// offline local user and only then the online methods.
		if( isImageMaker )
		{
			LoginManager.Instance.LoginDefaultUser();
		}
		else if( bAutoLogIn )
		{
			LoginManager.Instance.autoLoginDotLoadingParent.SetActive(true);
			LoginManager.Instance.autoLoginLabel.text = "Logging in as [c][0D598F]" + LoginManager.Instance.usernameInputText + "[-][/c]...";
			LoginManager.Instance.autoLoginLabel.gameObject.SetActive(true);
			if( LoginManager.Instance._loadingDotIndex < 2 )
			{
				LoginManager.Instance.FillLoadingCube();
			}

			if( m_bIsConnectedToInternet )
			{
				// Returns true only when a local user with a negative id has the same name and
				// password; the online login attempts are then skipped.
				bool loggedInOffline = LogInOffline();
				if( MakerAssets.showTimeStamps )
				{
					Debug.LogWarning("Timestamp: " + new TimeSpan(DateTime.Now.Ticks - MakerAssets.ticksAtStart).TotalSeconds.ToString("N2")+" - login user request");
				}
				if( !loggedInOffline )
				{
					// Online fallbacks in order: typed username, OAuth token, both session tokens,
					// then m_cleverUID. With none of these, only an error is logged.
					if( LoginManager.Instance.usernameInputText != string.Empty )
					{
						LoginUser( LoginManager.Instance.usernameInputText, LoginManager.Instance.gameObject );
					}
					else if( m_sOauthToken != string.Empty )
					{
						LoginWithSchoology( LoginManager.Instance.gameObject );
					}
					else if( m_sClientSessionToken != string.Empty && m_sSessionToken != string.Empty )
					{
						LoginUser( string.Empty, LoginManager.Instance.gameObject );
					}
					else if( m_cleverUID != string.Empty )
					{
						LoginWithClever( LoginManager.Instance.gameObject );
					}
					else
					{
						UnityEngine.Debug.LogError("username input shouldn't be empty during auto login");
					}
				}
			}
			else
			{
				UnityEngine.Debug.Log("offline auto-login: user " + LoginManager.Instance.usernameInputText);
				// Offline auto-login uses the saved UserID, or 0 if none was ever stored.
				HandleSocialEvents.Instance.LoginOffline( LoginManager.Instance.usernameInputText, m_sPassword, PlayerPrefs.GetInt("UserID", 0) );
			}
		}

		// The start scene is loaded only when its reference manager is not already present.
		if( ReferenceManagerStart.Instance == null )
		{
			yield return StartCoroutine( LoginManager.Instance.LoadStartScene() );
		}

		if( !bAutoLogIn && !isImageMaker )
		{
			if( LoginManager.Instance.makersLogoTweener != null && LoginManager.Instance.mainPanelTweener != null )
			{
				// Waits for a smoothed frame time, an exponential average with weight 0.8 starting
				// at 1.0, to fall under 0.15 s, or for 5 s to pass. At a steady 60 fps it drops
				// below 0.15 after about 9 frames, because 0.0167 + 0.983 × 0.8^9 ≈ 0.149.
				float testStart = Time.time;
				float deltaTime = 1.0f;
				float smoothingCoeff = 0.8f;
				//wait until the framerate is good (or 5 seconds)
				do
				{
					yield return null;
					deltaTime = smoothingCoeff * deltaTime + (1.0f - smoothingCoeff) * Time.deltaTime;
				} while( deltaTime > 0.15f && Time.time - testStart < 5f );
				LoginManager.Instance.makersLogoTweener.enabled = true;
				LoginManager.Instance.mainPanelTweener.enabled = true;
			}
			// It counts as a first run when no UserID has ever been saved.
			bool firstRun = !PlayerPrefs.HasKey("UserID");
			LoginManager.Instance.ShowLoginScreen( firstRun );
		}

		while( true )
		{
			// The interval depends on whether the client is connected. Forced offline mode pauses
			// polling entirely. Setting m_fLastQueryTime to 0, as SetForcedOfflineMode(false)
			// does, makes the next test start at once.
			while( forcedOfflineMode || (Time.time - m_fLastQueryTime) < (m_bIsConnectedToInternet ? m_nTestExistingInternetConnectionInterval : m_nTestMissingInternetConnectionInterval) )
			{
				yield return null;
			}
			// The generation is checked only after the wait, so an outdated loop exits when it
			// would next run a test.
			if( generation != connectionManagerGeneration )
			{
				yield break;
			}
			m_fLastQueryTime = Time.time;
			// Clears any abort raised during the wait so it does not cancel the new test.
			m_bAbortConnectionTest = false;
			yield return StartCoroutine( TestConnection(m_sApplicationServerAddress) );
		}
	}

	private IEnumerator TestConnection( string url, bool newProxyDetails = false )
	{
		UnityEngine.Debug.Log("connection test starting to " + url + " - currently " + (m_bIsConnectedToInternet? "Online" : "Offline") + ". Now using " + (_useWWW ? "Unity WWW" : "Best HTTP" + (PlayerPrefs.GetInt("proxyEnabled") == 1 ? " through proxy" : " with no proxy")));

		LanguageManager localization = LanguageManager.Instance;
		// While another test of the same URL is running, this checks once a second and gives up as
		// soon as the client is online.
		while( connectionTestURLs.Contains(url) )
		{
			UnityEngine.Debug.Log("TestConnection waiting for same url " + url );
			yield return new WaitForSeconds(1.0f);
			if( m_bIsConnectedToInternet )
			{
				UnityEngine.Debug.Log("TestConnection already connected - breaking");
				yield break;
			}
		}
		// Registered until the end of the method, or until just before a retry. The Count checks
		// below rely on this to tell whether this is the only running test.
		connectionTestURLs.Add(url);

		bool justConnected = false;
		bool proxyEnabled = false;

		if( _useWWW )
		{
			//Test basic connection to internet and to the server address
			WWW www = new WWW(url + "?t=" + System.DateTime.UtcNow.Ticks);

			// Manual 10-second timeout built from frame deltas. Abort ends the wait early.
			float timer = 0;
			bool timedOut = false;
			while( !www.isDone &&  !m_bAbortConnectionTest )
			{
				if (timer > 10.0f)
				{
					timedOut = true;
					break;
				}

				timer += Time.deltaTime;
				yield return null;
			}

			// Simulated failure: Random.Range(0, 101) on ints returns 0 to 100. With
			// simulatedOfflineFailChance at 30, the 30 values 0 to 29 out of 101 count as a
			// timeout.
			if( simulatedOfflineType == SimluatedOfflineType.ConnectionManagerFails ||
				simulatedOfflineType == SimluatedOfflineType.BothFail )
			{
				if( UnityEngine.Random.Range(0, 101) < simulatedOfflineFailChance )
				{
					timedOut = true;
				}
			}

			if( m_bAbortConnectionTest )
			{
				// Marking the time makes the polling loop wait a full interval before retrying.
				m_fLastQueryTime = Time.time;
				UnityEngine.Debug.Log("Connection test aborted");
			}
			else if( timedOut || www.error != null || www.bytesDownloaded==0 )
			{
				m_fLastQueryTime = Time.time;
				UnityEngine.Debug.Log("Connection test to " + url + (timedOut ? " timed out" : " error - " + www.error));

				//only set the offlinestate for the first failure
				if( connectionTestURLs.Count == 1 )
				{
					// Only the sole running test changes state. Still not connected (startup or
					// offline): end the initial test, go offline and optionally show a popup.
					// Previously connected: reset the flags directly without touching the
					// indicator.
					if( !m_bIsConnectedToInternet )
					{
						initialConnectionTestInProgress = false;
						SetOfflineState();
						if( m_bShowConnectionFeedback )
						{
							PopupManager.Instance.ShowInfoPopup( localization.GetTextValue("ConnectionErrorTitle"), localization.GetTextValue("ConnectionErrorTryAgain"), "OK" );
						}
					}
					else
					{
						m_bIsConnectedToInternet = false;
						_connectCount = 0;
						connectionAvailable = false;
					}

					// Shows the offline overlays on the login panel or hides the random-username
					// button, depending on which panel is open.
					if( LoginManager.Instance.loginUserPanel.activeSelf )
					{
						foreach( GameObject offlineOverlay in LoginManager.Instance.offlineOverlays )
						{
							offlineOverlay.SetActive(true);
						}
					}
					else if( LoginManager.Instance.usernamePanel.activeSelf )
					{
						LoginManager.Instance.usernameRandomButton[LoginManager.Instance.visibleIdx].SetActive(false);
					}
				}
			}
			else
			{
				UnityEngine.Debug.Log("Connection test successful! To " + url);

				//this seems to be needed sometimes - it makes sure the www object is fully complete before subsequent connections might use it
				if( url != m_sApplicationServerAddress )
				{
					yield return new WaitForSeconds(1f);
				}

				if( !m_bIsConnectedToInternet )
				{
					if( url != m_sApplicationServerAddress )
					{
						UnityEngine.Debug.Log("Using fallback url " + url);
						m_sApplicationServerAddress = url;
						m_sApplicationServerAddressHttp = url.Replace("https://", "http://");
						m_sServiceUrl = m_sApplicationServerAddress + serviceUrl;
						activeWebServerAddress = webServerAddressFallback;
					}

					justConnected = true;
				}
			}
		}
		else
		{
			// On the BestHTTP path, stored proxy settings are reread on every test, so changes
			// made between tests take effect.
			proxyEnabled = PlayerPrefs.GetInt("proxyEnabled") == 1;
			string proxyAddress = string.Empty;
			string proxyUsername = string.Empty;
			string proxyPassword = string.Empty;
			string proxyDomain = string.Empty;
			if( proxyEnabled )
			{
				proxyUsername = PlayerPrefs.GetString("proxyUsername");
				proxyPassword = PlayerPrefs.GetString("proxyPassword");
				proxyDomain = PlayerPrefs.GetString("proxyDomain");
				// Built as "host:port"; with no stored port it ends in a bare colon.
				proxyAddress = PlayerPrefs.GetString("proxyHost") + ":" + PlayerPrefs.GetString("proxyPort");
				UnityEngine.Debug.Log("Using proxy details: " + proxyAddress + " user " + proxyUsername + " domain " + proxyDomain);
			}

			//we only want to set the proxy just before the test as otherwise it interferes with the play social login coroutine
			if( proxyEnabled )
			{
				try
				{
					Uri httpProxyUri = null;
					if( proxyAddress.StartsWith("http:") || proxyAddress.StartsWith("https:") )
					{
						httpProxyUri = new Uri(proxyAddress);
					}
					else
					{
						httpProxyUri = new Uri("http://"+proxyAddress);
					}
					Credentials proxyCredentials = new Credentials( proxyUsername, proxyPassword, proxyDomain );

					BestHTTP.HTTPManager.AbortAllConnections(); //flushing the request queue to prevent hang up after changing setting
					BestHTTP.HTTPManager.Proxy = new BestHTTP.HTTPProxy( httpProxyUri, proxyCredentials, true );

					// The same proxy is also set as the default for WebRequest-based code. Without
					// a user name it falls back to the default credentials.
					WebProxy webProxy = new WebProxy( httpProxyUri );
					if( proxyUsername != string.Empty )
					{
						webProxy.Credentials = new NetworkCredential(proxyUsername, proxyPassword);
					}
					else
					{
						webProxy.Credentials = CredentialCache.DefaultCredentials;
					}
					WebRequest.DefaultWebProxy = webProxy;
				}
				catch( Exception e )
				{
					UnityEngine.Debug.Log("Exception when setting proxy details - " + (e != null ? e.Message : "null"));
					proxyEnabled = false;
					PlayerPrefs.SetInt("proxyEnabled", 0);
				}
			}
			else
			{
				// Clears any BestHTTP proxy left from an earlier test.
				BestHTTP.HTTPManager.Proxy = null;
			}

			// The tick-count query string makes every probe URL different.
			HTTPRequest request = new HTTPRequest(new Uri(url + "?t=" + System.DateTime.UtcNow.Ticks));
			request.Send();
			yield return StartCoroutine(request);
			// Takes the status from the server response, then from a proxy response (for example
			// 407), and 0 when neither arrived.
			int statusCode = (request.Response != null ? request.Response.StatusCode : request.ProxyResponse != null ? request.ProxyResponse.StatusCode : 0);
			if( m_bAbortConnectionTest )
			{
				m_fLastQueryTime = Time.time;
				UnityEngine.Debug.Log("Connection test aborted");
			}
			else if( statusCode >= 200 && statusCode < 299 )
			{
				//this seems to be needed sometimes - it makes sure the request is fully complete before subsequent connections might use it
				if( url != m_sApplicationServerAddress )
				{
					yield return new WaitForSeconds(1f);
				}
				if( !m_bIsConnectedToInternet )
				{
					justConnected = true;
				}
			}
			else
			{
				//only set the offlinestate for the first failure and only if we aren't already connected to the server (which might be true if a proxy file changes but the new proxy doesn't break the connection)
				if( connectionTestURLs.Count == 1 && !m_bIsConnectedToInternet )
				{
					// Only the sole running test, while offline, reports failure. This keeps a
					// proxy change that leaves an existing connection working from dropping it.
					m_fLastQueryTime = Time.time;
					if( request != null && request.Exception != null )
					{
						UnityEngine.Debug.Log("TestConnection Exception - status code " + statusCode + " : " + request.Exception.Message + " stack " + request.Exception.StackTrace + " source: " + request.Exception.Source);
					}
					else
					{
						UnityEngine.Debug.Log("TestConnection test failed - response " + statusCode + " info " + (request.Response != null ? request.Response.Message : request.ProxyResponse != null ? request.ProxyResponse.Message : "null responses"));
					}

					bool connectionTestRepeated = false;
					if( proxyEnabled )
					{
						//407 - proxy authentication required
						if( statusCode == 407 ||
							(request != null && request.Exception != null) )
						{
							// Retry ladder: the first retry marks proxyWorkaroundTried, and a
							// second happens only while HTTPRequest.IgnoreHTTPS is set and marks
							// proxyIgnoreHTTPSTried. These flags are not reset here, so later
							// failures skip straight to going offline.
							if( !proxyWorkaroundTried || (HTTPRequest.IgnoreHTTPS && !proxyIgnoreHTTPSTried) )
							{
								UnityEngine.Debug.Log("Repeating connection test. Workaround 1 " + proxyWorkaroundTried + " proxyIgnoreHTTPSTried " + proxyIgnoreHTTPSTried);
								
								// A zero query time also keeps the cleanup at the end of this call
								// running after the nested test.
								m_fLastQueryTime = 0f;

								//the first repeat marks the workaround as tried, the second marks ignoring HTTPS as tried
								if( !proxyWorkaroundTried )
								{
									proxyWorkaroundTried = true;
								}
								else
								{
									proxyIgnoreHTTPSTried = true;
								}

								// The URL must be removed first, or the nested test would wait on
								// itself in the guard loop at the top.
								connectionTestURLs.Remove(url);
								yield return StartCoroutine( TestConnection( m_sApplicationServerAddress ) );
								connectionTestRepeated = true;
							}
						}
					}

					// Proxy failure with feedback shows a popup and forces offline. During the
					// initial test without feedback it forces offline and asks for proxy
					// credentials, leaving initialConnectionTestInProgress set while the popup is
					// open. Without a proxy, only the initial-test flag is cleared.
					if( !connectionTestRepeated )
					{
						UnityEngine.Debug.Log("TestConnection SetOfflineState ");
						SetOfflineState();
						if( proxyEnabled )
						{
							if( m_bShowConnectionFeedback )
							{
								PopupManager.Instance.ShowInfoPopup( localization.GetTextValue("ConnectionErrorTitle"), localization.GetTextValue("ConnectionProxyFail"), "OK" );
								SetForcedOfflineMode(true);
							}
							else if( initialConnectionTestInProgress )
							{
								SetForcedOfflineMode(true);
								PopupManager.Instance.ShowTextInputPopup( EnuTextInputPopupType.SetProxyCredentials, PopupType.message );
							}
						}
						else
						{
							initialConnectionTestInProgress = false;
						}
					}
				}
			}
		}

		if( justConnected )
		{
			// After an offline login, going online waits for several successes. From _connectCount
			// 0, the first two successes only increment it and the third acts. After LogInOffline
			// sets it to 2, the first success acts at once.
			if( offlineFromLogin )
			{
				//only go online after 2 successful connections
				if( _connectCount < 2 && !connectionAvailable )
				{
					_connectCount++;
				}
				else
				{
					//this stops the top right buttons from appearing before the user has logged in - because logged in users will be logged in automatically
					
					if( m_nUserID < 0 || ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.activeSelf )
					{
						// No logged-in user (negative id) or the login screen is showing: just
						// mark the connection available. Otherwise log back in online, unless a
						// login or logout is already in progress.
						connectionAvailable = true;
						UserSettings.Instance.SetConnectionState(EnumConnectionState.Online);
					}
					else if( !m_bLoggingInOutInProgress )
					{
						LoginUser( m_sUsername, LoginManager.Instance.gameObject );
					}
				}
			}
			else
			{
				// OnConnectionGained fires only on reconnection, not for the startup test.
				m_bIsConnectedToInternet = true;
				if( !initialConnectionTestInProgress )
				{
					HandleSocialEvents.Instance.OnConnectionGained();
				}
				UserSettings.Instance.SetConnectionState(EnumConnectionState.Checking);
				if( proxyEnabled )
				{
					if( m_bShowConnectionFeedback )
					{
						PopupManager.Instance.ShowInfoPopup( localization.GetTextValue("ConnectionSuccessTitle"), localization.GetTextValue("ConnectionProxySuccess"), "OK" );
					}
				}
				else if( m_bShowConnectionFeedback )
				{
					PopupManager.Instance.ShowInfoPopup( localization.GetTextValue("ConnectionSuccessTitle"), localization.GetTextValue("ConnectionSuccess"), "OK" );
				}

				// Green colour with the flashing tween stopped. For the fa-IR language, the label
				// text is passed through ArabicFixer.Fix as elsewhere in this class.
				UserSettings.Instance.connectionIndicatorLabel.color = new Color( 0, 0.666666666666667f, 0.0470588235294118f );
				UserSettings.Instance.connectionIndicatorLabel.GetComponent<TweenColor>().enabled = false;
				UserSettings.Instance.connectionIndicatorLabel.text = LanguageManager.Instance.GetTextValue("ConnectionStatusConnected");
				if( LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR" )
				{
					UserSettings.Instance.connectionIndicatorLabel.text = ArabicFixer.Fix(UserSettings.Instance.connectionIndicatorLabel.text, false, false);
				}
			}
			// Ends the initial test on success, which releases the startup wait.
			initialConnectionTestInProgress = false;
		}

		// Cleanup is skipped only when the test was aborted and m_fLastQueryTime is 0, the state
		// SetForcedOfflineMode(false) leaves. That keeps the feedback flag it set for the test it
		// triggers.
		if( !m_bAbortConnectionTest || m_fLastQueryTime != 0 )
		{
			if( m_bShowConnectionFeedback || m_bRetryingProxyConnection )
			{
				LoginManager.Instance.HideLoadingIndicator();
				if( DesignManager.Instance != null )
				{
					DesignManager.Instance.HideLoadingIndicator();
				}
			}

			m_bShowConnectionFeedback = false;
			m_bRetryingProxyConnection = false;
		}

		// Unregisters the URL so queued tests of it can proceed.
		connectionTestURLs.Remove(url);
		UnityEngine.Debug.Log("connection test completed - " + (m_bIsConnectedToInternet? "Online" : "Offline") + " using " + (_useWWW ? "Unity WWW" : "Best HTTP" + (PlayerPrefs.GetInt("proxyEnabled") == 1 ? " through proxy" : " with no proxy")));
	}

	public bool LogInOffline( bool mustBeOfflineUser = true )
	{
		// Names are compared case-insensitively and passwords directly against m_sPassword. With
		// the default mustBeOfflineUser, only users with negative ids match. With no local users
		// it returns false.
		List<LocalUser> localUsers = MakerAssets.Instance.GetLocalUsers();
		foreach( LocalUser localUser in localUsers )
		{
			if( LoginManager.Instance.usernameInputText.ToLower() == localUser.username.ToLower() )
			{
				if( !mustBeOfflineUser || localUser.id < 0 )
				{
					if( m_sPassword == localUser.password )
					{
						m_bIsConnectedToInternet = false;
						// A count of 2 lets the next successful test act immediately in
						// TestConnection's offlineFromLogin branch.
						_connectCount = 2;
						offlineFromLogin = true;
						UserSettings.Instance.SetConnectionState(EnumConnectionState.Online);

						HandleSocialEvents.Instance.LoginOffline( LoginManager.Instance.usernameInputText, m_sPassword, localUser.id );
						return true;
					}
				}
			}
		}
		return false;
	}

	public void SetForcedOfflineMode( bool forcedOffline )
	{
		// Switches offline mode without feedback, so forced-offline uses the red label.
		SetForcedOfflineMode( forcedOffline, false );
	}

	public void SetForcedOfflineMode( bool forcedOffline, bool showFeedback )
	{
		Color orange = new Color(1.0f, 0.6f, 0);
		if( forcedOffline )
		{
			// Forcing offline aborts a running test and pauses the polling loop until this is
			// called with false. The label is orange with feedback, red without.
			forcedOfflineMode = true;
			m_bIsConnectedToInternet = false;
			m_bAbortConnectionTest = true;
			if( UserSettings.Instance.connectionIndicatorLabel )
			{
				UserSettings.Instance.connectionIndicatorLabel.color = showFeedback ? orange : Color.red;
			}
			UserSettings.Instance.connectionIndicatorLabel.text = LanguageManager.Instance.GetTextValue( showFeedback ? "ConnectionStatusFailed" : "ConnectionStatusNotConnected" );
			UserSettings.Instance.connectionIndicatorLabel.GetComponent<TweenColor>().enabled = false;
			if( LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR" )
			{
				UserSettings.Instance.connectionIndicatorLabel.text = ArabicFixer.Fix(UserSettings.Instance.connectionIndicatorLabel.text, false, false);
			}
			UserSettings.Instance.UpdateProfileButton(true, true, false);
		}
		else
		{
			forcedOfflineMode = false;
			UserSettings.Instance.connectionIndicatorLabel.GetComponent<TweenColor>().enabled = true;
			UserSettings.Instance.connectionIndicatorLabel.text = LanguageManager.Instance.GetTextValue("ConnectionStatusReconnecting");
			if( LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR" )
			{
				UserSettings.Instance.connectionIndicatorLabel.text = ArabicFixer.Fix(UserSettings.Instance.connectionIndicatorLabel.text, false, false);
			}
			// Aborts any running test and zeroes the last query time so the polling loop starts a
			// fresh test next frame. showFeedback carries to that test's popups.
			m_bAbortConnectionTest = true;
			m_fLastQueryTime = 0;
			m_bShowConnectionFeedback = showFeedback;
		}

		if( UserSettings.Instance.onlineToggle )
		{
			// Keeps the online toggle in step with the mode without going through its own handler
			// here.
			UserSettings.Instance.onlineToggle.value = !forcedOffline;
		}
	}

	public void SetOfflineState()
	{
		UnityEngine.Debug.Log("Setting offline state");
		// Does nothing in forced offline mode, so the indicator set by SetForcedOfflineMode is
		// kept.
		if( forcedOfflineMode )
		{
			return;
		}

		m_bIsConnectedToInternet = false;
		_connectCount = 0;
		connectionAvailable = false;
		// A test started by the user shows a steady orange "failed"; otherwise the label flashes
		// "reconnecting".
		if( m_bUserInitiatedConnectionTest )
		{
			UserSettings.Instance.connectionIndicatorLabel.color = new Color(1.0f, 0.6f, 0);
			UserSettings.Instance.connectionIndicatorLabel.GetComponent<TweenColor>().enabled = false;
			UserSettings.Instance.connectionIndicatorLabel.text = LanguageManager.Instance.GetTextValue("ConnectionStatusFailed");
		}
		else
		{
			UserSettings.Instance.connectionIndicatorLabel.GetComponent<TweenColor>().enabled = true;
			UserSettings.Instance.connectionIndicatorLabel.text = LanguageManager.Instance.GetTextValue("ConnectionStatusReconnecting");
		}
		if( LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR" )
		{
			UserSettings.Instance.connectionIndicatorLabel.text = ArabicFixer.Fix(UserSettings.Instance.connectionIndicatorLabel.text, false, false);
		}
		UserSettings.Instance.UpdateProfileOnlineStatus();
		// Challenge updates run only when that manager exists in the scene.
		if( ChallengeManager.Instance != null )
		{
			ChallengeManager.Instance.UpdateBuildingEnabledStates();
			ChallengeManager.Instance.ClosePopupTutorials();
		}
	}

	public void ShowConnectionErrorInfoDuringLogin()
	{
		UnityEngine.Debug.Log("ShowConnectionErrorInfoDuringLogin");
		LanguageManager localization = LanguageManager.Instance;

		// The go-offline/try-again prompt appears only without a proxy; with a proxy enabled
		// nothing is shown. The popup names GoOfflineOrTryHTTP on this object as its answer
		// handler.
		if( PlayerPrefs.GetInt("proxyEnabled", 0) == 1 )
		{
		}
		else
		{
			PopupManager.Instance.ShowYesNoPopup( localization.GetTextValue("PopupTitle3"), localization.GetTextValue("PopupContent82b"),
					localization.GetTextValue("ButtonGoOffline"), localization.GetTextValue("ButtonTryAgain"), gameObject, "GoOfflineOrTryHTTP",
					PopupType.message, 10, false, false );
			PopupManager.Instance.currentPopupData = "ConnectionErrorInfoDuringLogin";
		}
	}

	public void GoOfflineOrTryHTTP( bool tryAgain )
	{
		// Try again starts a new manager run, which detects the proxy again, tests and logs in.
		// The generation counter makes the old loop exit.
		if( tryAgain )
		{
			// StopCoroutine with a new enumerator does not stop the running instance; the new
			// instance makes the running manager loop exit instead.
			StopCoroutine( InternetConnectionManager() );
			StartCoroutine( InternetConnectionManager() );
		}
		else
		{
			// Going offline forces offline mode, logs in the default user and tells the user why.
			LoginManager.Instance.HideLoadingDots();
			SetForcedOfflineMode( true );
			LoginManager.Instance.HideLoadingIndicator();
			LoginManager.Instance.LoginDefaultUser();
			LanguageManager localization = LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup( localization.GetTextValue("PopupTitleGoOffline"), localization.GetTextValue("PopupContentGoOffline"), string.Empty );
		}
	}

	IEnumerator SetProxyInfoFromPacFile( string url, string username, string password, bool checkForNewConnection, bool showFeedback )
	{
		// Resolves the .pac file first and then parses the resulting address the same way as the
		// registry path, before handing it to SetProxyInfo.
		yield return StartCoroutine( GetAddressFromPacFile( url ) );
		string host = string.Empty;
		string port = string.Empty;
		GetHostAndPortFromAddress(pacFileAddress, out host, out port);
		SetProxyInfo( true, host, port, username, password, checkForNewConnection, showFeedback );
	}
}
