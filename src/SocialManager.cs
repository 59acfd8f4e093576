/*
 * Holds the scene-wide client state for the signed-in user and the connection, and on startup
 * chooses the region, server addresses and UI language. Awake settles the region in a fixed order:
 * the Windows registry first, then the system language if the region is still unspecified, then an
 * optional config.txt that overrides both. Only after that does it build the service URLs, pick a
 * language and start the connection and version coroutines. Other code reaches the object through
 * the lazily found Instance and static shortcuts such as IsLoggedIn, and reads many public flags
 * directly. While enabled, it listens to Unity's log stream and forwards exception reports, capped
 * per day through PlayerPrefs.
 */
using UnityEngine;
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using BestHTTP;
using Microsoft.Win32;
using SmartLocalization;

/// <summary>
/// Scopes for sharing and viewing policies; both policy fields further down default to Worldwide.
/// </summary>
public enum EnuPolicyScope
{
   Worldwide,
   EU,
   USA,
   Class, School, AllSchools
}

public partial class SocialManager : MonoBehaviour
{
   private static UploadProgressBar progressBar;
   private UploadProgressBar downloadProgressBar;
   /// <summary>
   /// Static, so the upload count is shared by every SocialManager instance rather than kept per
   /// object.
   /// </summary>
   private static int numberOfRunningUploads;

   public EnuApplication application;
   public bool isImageMaker;
   public EnuProductType productCreatorType;
   public bool attemptFailedGenerateRequests;

   public bool useDev;

   public EnuRegion simulatedRegion;

   public SimluatedOfflineType simulatedOfflineType;
   /// <summary>
   /// The inspector slider is limited to 1 through 100, and the default of 100 sits at its top end.
   /// </summary>
   [Range(1,100)]
   public float simulatedOfflineFailChance = 100;

   /// <summary>
   /// Relative endpoint that SetServerUrls appends to the chosen application server base to form
   /// m_sServiceUrl.
   /// </summary>
   public string serviceUrl = "gateway.php";
   public string appServerAddressLive = "3d.edu3d.example";
   public string appServerAddressDebug = "203.0.113.10";
   /// <summary>
   /// SetServerUrls overwrites both fallback addresses in every branch except useDev, so inspector
   /// values survive only in dev mode.
   /// </summary>
   public string appServerAddressFallback = "3d.cn-partner.example";

   public string webServerAddress = "https://www.edu3d.example";
   public string webServerAddressFallback = "http://203.0.113.20";

   public string protocol = "https://";

   /// <summary>
   /// Always ends in "/" after SetServerUrls, so serviceUrl can be appended without a separator.
   /// </summary>
   public string m_sApplicationServerAddress = string.Empty;
   private string m_sApplicationServerAddressHttp = string.Empty;
   public string m_sAssetRootUrl = string.Empty;  
   public string m_sServiceUrl = string.Empty;
   public string activeWebServerAddress = string.Empty;
   public string currentWifiName = string.Empty;
   public UILabel versionLabel;
   
   
   /// <summary>
   /// Cache for Instance, filled on first access.
   /// </summary>
   private static SocialManager m_pInstance;

   public string appVersion = string.Empty;
   public string originalVersionText = string.Empty;

   public string buildDate = string.Empty;
   
   string lastQuery = string.Empty;
   string lastResponse = string.Empty;

   private MD5CryptoServiceProvider md5Hash = new MD5CryptoServiceProvider();
   private RNGCryptoServiceProvider randGenerator = new RNGCryptoServiceProvider();

   public UserInfo localUserInfo;

   public EnuRegion activeRegion;

   public string teacherPIN;
   public bool teacherPinChecked;

   public UserList userList;

   #region Singleton accessor
   /// <summary>
   /// Unique instance of SocialManager, looked up on the scene when first requested.
   /// </summary>
   public static SocialManager Instance
   {
      // FindObjectOfType runs only while the cache is null. If no SocialManager is in the scene,
      // the result is null and the search repeats on the next access. A destroyed instance
      // compares equal to null under Unity's overloaded ==, so it is looked up again.
      get
      {
         if(m_pInstance == null)
         {
            m_pInstance = GameObject.FindObjectOfType(typeof(SocialManager)) as SocialManager;
         }
         return m_pInstance;
      }
   }

   public static bool IsLoggedIn
   {
      get
      {
         // Goes through Instance, so this needs a SocialManager in the scene; otherwise it throws
         // NullReferenceException.
         return Instance.m_bIsLoggedIn;
      }
   }

   public static bool IsDefaultUser
   {
      get
      {
         return false;
      }
   }

   public static bool IsConnectedToInternet
   {
      get
      {
         return Instance.m_bIsConnectedToInternet;
      }
   }
   #endregion

   [HideInInspector]
   public int m_nUserID;
   [HideInInspector]
   public int m_nDefaultUserID;
   
   [HideInInspector]
   public bool m_bLoggingInOutInProgress;
   
   [HideInInspector]
   public int tokens;
   [HideInInspector]
   public bool isTeacher;
   [HideInInspector]
   public bool m_bGroupLoginActive;
   [HideInInspector]
   public bool m_bGroupLoginChosen;
   [HideInInspector]
   public List<StudentDetails> studentDetailsList;

   [HideInInspector]
   public string m_sApplicationName;
   
   public bool userHasLevelledUpBefore;
   public bool userHasCreatedFirstDesign;
   public bool userHasUsedFinishProcess;

   public bool worldAvailableForUser;
   public bool gameZoneAvailableForUser;
   public bool newToTabbedUi;

   public DateTime nextChallengeUnlock;

   public int stlDownloads;
   public int stlLimit;

   public bool banComments;
   public bool trialUser;

   [HideInInspector]
   public bool m_bCanExportKeychain;
   [HideInInspector]
   public bool m_bCanExportDoodler;
   [HideInInspector]
   public bool m_bCanExportAvatar;
   [HideInInspector]
   public bool m_bCanExportBlocker;
   [HideInInspector]
   public bool m_bCanExportToyDesigner;
   [HideInInspector]
   public bool m_bCanExportGears;
   
   [HideInInspector]
   public bool syncInProgress;

   public bool m_bIsLoggedIn;

   /// <summary>
   /// Awake replaces this with the length of a freshly generated GUID, so 10 holds only until Awake
   /// has run.
   /// </summary>
   public static int GUID_LENGTH = 10;  // this gets overwritten later
   
   #region Shared object methods
   // -- Object methods
   public bool WasPasswordSet()
   {
      // && binds tighter than ||, so the two default-password checks combine first. The result is
      // true for a teacher or any account carrying a Google, Clever, OAuth or WeChat id, or when
      // m_sPassword matches neither hash of the stored default passwords.
      return isTeacher
             || !String.IsNullOrEmpty(m_googleUID)
             || !String.IsNullOrEmpty(m_cleverUID)
             || !String.IsNullOrEmpty(m_sOauthToken)
             || !String.IsNullOrEmpty(m_wechatOpenId)
             || m_sPassword != GetMd5Hash(PlayerPrefs.GetString("DefaultHumanPassword"))
             && m_sPassword != GetMd5Hash(PlayerPrefs.GetString("DefaultUserPassword"));
   }
   #endregion
   
   [HideInInspector]
   public bool m_bIsConnectedToInternet;
   [HideInInspector]
   public bool forcedOfflineMode;
   [HideInInspector]
   public bool connectionAvailable;

   public bool proxySetByRegistry;
   public bool proxySetByConfigFile;
   public bool proxyWorkaroundTried;
   public bool proxyIgnoreHTTPSTried;
   
   public float m_fLastQueryTime;
   public bool m_bShowConnectionFeedback;

   public bool m_bRetryingProxyConnection;
   
   public bool m_bUserInitiatedConnectionTest;
   public bool m_bAbortConnectionTest;
   public bool initialConnectionTestInProgress;

   public bool offlineFromLogin;
   
   public List<string> connectionTestURLs;

   public bool isCurrentlyGettingOwnedDesigns;
   
   public bool singleRequestMode = false; //true if only a single request is to come, and error handling to be done immediately if the request fails
   public bool requestInProgress = false;

   private List<WWW> uploadRequests = new List<WWW>();

   public bool printerConnected;
   [HideInInspector]
   public bool switchingLanguageOnLogin;
   [HideInInspector]
   public bool cancelSTLUpload;
   private bool _abortMesh;

   public int _connectCount;
   private const string EN_US = "en-US";
   private const string EN_UK = "en-UK";
   private const string EN_GB = "en-GB";
   private const string EN_AU = "en-AU";
   private const string EN_NZ = "en-NZ";

   public List<UILabel> lblWords;

   #region General Utilities
   /// <summary>
   /// Only exactly 1 takes the singular key; 0, negatives and every larger count get the plural.
   /// For example, 0 returns " " plus the plural string. The leading space lets callers append the
   /// result straight after a number.
   /// </summary>
   public string tokenLocalisation(int tokens)
   {
      if (tokens == 1)
      {
         string returnString = LanguageManager.Instance.GetTextValue("UserSettingsToken");
         if (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR")
         {
            returnString = ArabicSupport.ArabicFixer.Fix(returnString);
         }
         return " " + returnString;
      }

      else

      {
         string returnString = LanguageManager.Instance.GetTextValue("UserSettingsTokens");
         if (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR")
         {
            returnString = ArabicSupport.ArabicFixer.Fix(returnString);
         }
         return " " + returnString;
      }
   }

   /// <summary>
   /// Follows the same singular/plural rule as tokenLocalisation, using the medal keys.
   /// </summary>
   public string medalsLocalisation(int medals)
   {
      if (medals == 1)
      {
         string medal = LanguageManager.Instance.GetTextValue("UserSettingsMedal");
         if (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR")
         {
            medal = ArabicSupport.ArabicFixer.Fix(medal);
         }
         return " " + medal;
      }

      else

      {
         string medals2 = LanguageManager.Instance.GetTextValue("UserSettingsMedals");
         if (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR")
         {
            medals2 = ArabicSupport.ArabicFixer.Fix(medals2);
         }
         return " " + medals2;
      }
   }

   /// <summary>
   /// Follows the same singular/plural rule for awards.
   /// </summary>
   public string awardsLocalisation(int awards)
   {
      if (awards == 1)
      {
         string awardSingular = LanguageManager.Instance.GetTextValue("UserSettingsAward");
         if (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR")
         {
            awardSingular = ArabicSupport.ArabicFixer.Fix(awardSingular);
         }
         return " " + awardSingular;
      }

      else

      {
         string awards2 = LanguageManager.Instance.GetTextValue("UserSettingsAwards");
         if (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR")
         {
            awards2 = ArabicSupport.ArabicFixer.Fix(awards2);
         }
         return " " + awards2;
      }
   }

   /// <summary>
   /// Picks the key first and then applies the fa-IR fix once, instead of repeating it in each
   /// branch as the helpers above do.
   /// </summary>
   public string followersLocalisation(int followers)
   {
      string followersStr = string.Empty;
      
      
      if (followers == 1)
      {
         followersStr = LanguageManager.Instance.GetTextValue("SettingsFollower");
         
      }
      else
      {
         followersStr = LanguageManager.Instance.GetTextValue("SettingsFollowers");
         
      }
      
      if (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR")
      {
         followersStr = ArabicSupport.ArabicFixer.Fix(followersStr);
      }

      return " " + followersStr;
   }

   /// <summary>
   /// The text is fetched and fixed again on each access and is not cached, so it follows language
   /// changes immediately.
   /// </summary>
   public string insertTokenLocalisation
   {
      get
      {
         string insertTokenStr = LanguageManager.Instance.GetTextValue("ShapeExplorerInsertToken");
         if (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR")
         {
            insertTokenStr = ArabicSupport.ArabicFixer.Fix(insertTokenStr);
         }
         return insertTokenStr;
      }
   }

   public string collectLocalisation
   {
      get
      {
         string collectStr = LanguageManager.Instance.GetTextValue("ShapeExplorerCollect");
         if (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR")
         {
            collectStr = ArabicSupport.ArabicFixer.Fix(collectStr);
         }
         return collectStr;
      }
   }

   public string logoutLocalisation
   {
      get
      {
         string logoutStr = LanguageManager.Instance.GetTextValue("ButtonLogOut");
         if (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR")
         {
            logoutStr = ArabicSupport.ArabicFixer.Fix(logoutStr);
         }
         return logoutStr;
      }
   }

   public string loginLocalisation
   {
      get
      {
         string loginStr = LanguageManager.Instance.GetTextValue("ButtonLogIn");
         if (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR")
         {
            loginStr = ArabicSupport.ArabicFixer.Fix(loginStr);
         }
         return loginStr;
      }
   }

   public string creatorSinceLocalisation
   {
      get
      {
         string creatorSinceStr = LanguageManager.Instance.GetTextValue("UserSettingsCreatorSince");
         if (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR")
         {
            creatorSinceStr = ArabicSupport.ArabicFixer.Fix(creatorSinceStr);
         }
         // Unlike the count helpers, this adds the space after the text, so a date can follow it.
         return creatorSinceStr + " ";
      }
   }

   /// <summary>
   /// Returns the text unchanged for every culture except fa-IR.
   /// </summary>
   public string CheckIfArabicAndFix(string text)
   {
      if (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "fa-IR")
      {
         text = ArabicSupport.ArabicFixer.Fix(text);
      }
      return text;
   }
   #endregion

   string exceptionCondition = string.Empty;
   string exceptionStack = string.Empty;

   /// <summary>
   /// Runs for every Unity log message while enabled, but only reports exceptions, and only while
   /// the connection flag is set.
   /// </summary>
   private void HandleLog(string condition, string stackTrace, LogType type)
   {
      if (type == LogType.Exception && m_bIsConnectedToInternet)
      {
         string localStorageLastException = PlayerPrefs.GetString("LastExceptionDate");
         DateTime localLastException;
         int numExceptionsOnDay = PlayerPrefs.GetInt("NumExceptionsOnDay", 0);
         bool sameExceptionDay = false;
         if (DateTime.TryParse(localStorageLastException, out localLastException))
         {
            // "Same day" here means less than 24 hours since the stored time, not the same
            // calendar date.
            if ((DateTime.Now- localLastException).Days == 0)
            {
               sameExceptionDay = true;
            }
         }

         // Caps reports per window. The first exception stores count 1 and is sent, later ones
         // raise the count, and once the count reaches 6, further exceptions in that window are
         // dropped. That allows six reports per window.
         if (sameExceptionDay && numExceptionsOnDay > 5)
         {
            return;
         }

         if (sameExceptionDay == false)
         {
            // The stored time is local, matching the DateTime.Now comparison above.
            PlayerPrefs.SetString("LastExceptionDate", DateTime.Now.ToString());//Purposefully now, not utc
            PlayerPrefs.SetInt("NumExceptionsOnDay", 1);
         }
         else
         {
            PlayerPrefs.SetInt("NumExceptionsOnDay", numExceptionsOnDay + 1);
         }

         string data = "Device type: " + SystemInfo.deviceType.ToString() + 
                       " / name: " + SystemInfo.deviceName +
                       " / model: " + SystemInfo.deviceModel.ToString() + 
                       " / operating system: " + SystemInfo.operatingSystem +
                       " / Application.platform: " + Application.platform;

         // The log file is attached base64-encoded, or as an empty string if it could not be read.
         string outputLogData = GetOutputLogData();

         EmailExceptionDetails(condition, data, stackTrace, outputLogData);
         
      }
   }

	/// <summary>
	/// Reads output_log.txt from the persistent data path and returns its bytes as base64, or an
	/// empty string when the file is missing or every read attempt fails.
	/// </summary>
	public string GetOutputLogData()
	{
		string sourceDir = string.Empty;
		string returnData = string.Empty;

	    sourceDir = Application.persistentDataPath + "/" + "output_log.txt";
		if (sourceDir != string.Empty)
		{
			Debug.Log("Getting output data from " + sourceDir);

			System.IO.FileInfo finfo = new System.IO.FileInfo(sourceDir);
			if (finfo.Exists == true)
			{
				System.IO.FileStream stream = null;
				// The condition increments after comparing, so the body runs at most three times,
				// for iRetry 0, 1 and 2, with a 10 ms pause after each failed attempt.
				for (int iRetry = 0; iRetry++ < 3; )
				{
					try
					{
						// FileShare.ReadWrite allows the open while another writer still holds the
						// log file.
						stream = finfo.Open(System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
						byte[] bytes = new byte[finfo.Length];
						stream.Read(bytes, 0, bytes.Length);
						stream.Close();
						// Base64 keeps the raw log bytes intact when they are placed in a text
						// payload.
						returnData = Convert.ToBase64String(bytes);

						break;
					}
					catch (System.Exception e)
					{
						UnityEngine.Debug.Log("Exception " + e.Message);
						Thread.Sleep(10);
						continue;
					}
					finally
					{
						if (stream != null)
						{
							stream.Close();
						}
					}
				}
			}

		}

		return returnData;
   }

   public void OpenCyneRaOnDeviceStore()
   {
      // Opens the active web server with "/download" appended, so it follows the region chosen in
      // SetServerUrls.
      Application.OpenURL(activeWebServerAddress + "/download");
   }

   public void SetLanguageByName(string languageName)
   {
      // Any display name not listed below keeps this en-GB default.
      string newLanguageCode = EN_GB;
      switch (languageName)
      {
         case "English (GB)":
            newLanguageCode = EN_GB;
            break;
         case "English (US)":
            newLanguageCode = EN_US;
            break;
         case "Chinese (Simplified) (中文)":
            newLanguageCode = "zh-CHS";
            break;
         case "Chinese (Traditional) (中文)":
            newLanguageCode = "zh-HK";
            break;
         case "Japanese (日本人)":
            newLanguageCode = "ja-JP";
            break;
         case "Korean (한국인)":
            newLanguageCode = "ko-KR";
            break;
         case "Persian (ف)":
            newLanguageCode = "fa-IR";
            break;
      }

      // Nothing happens if the language is unchanged. The server is told about the new language
      // only when a user is logged in; otherwise it changes locally only.
      if (newLanguageCode != LanguageManager.Instance.CurrentlyLoadedCulture.languageCode)
      {
         LanguageManager.Instance.ChangeLanguage(newLanguageCode);
         if (IsLoggedIn)
         {
            Instance.SetLanguage(newLanguageCode, HandleSocialEvents.Instance.gameObject);
         }
      }
   }

   public string GetCurrentLanguageName()
   {
      // The reverse of SetLanguageByName. Codes without a case, such as en-AU or en-NZ, return an
      // empty string.
      switch (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode)
      {
         case EN_GB:
            return "English (GB)";
         case EN_US:
            return "English (US)";
         case "zh-CHS":
            return "Chinese (Simplified) (中文)";
         case "zh-HK":
            return "Chinese (Traditional) (中文)";
         case "ja-JP":
            return "Japanese (日本人)";
         case "ko-KR":
            return "Korean (한국인)";
         case "fa-IR":
            return "Persian (ف)";

      }
      return string.Empty;
   }
   
   public string GetUIDFromURL(string url)
    {
        // Matches the first lowercase UUID in 8-4-4-4-12 hex form anywhere in the string, for
        // example a path segment 0a1b2c3d-4e5f-6a7b-8c9d-0e1f2a3b4c5d. Uppercase hex digits do not
        // match.
        Match match = Regex.Match(url, @"[0-9a-f]{8}-([0-9a-f]{4}-){3}[0-9a-f]{12}");
        if (match.Success)
        {
            Debug.Log("Matched url " + match.Value + " from " + url);
            return match.Value;
        }
        Debug.Log("Didn't match url " + match.Value + " from " + url);
        // Returns null rather than an empty string on no match, so callers must null-check.
        return null;
    }

   private void Awake()
   {
      // The PIN saved in PlayerPrefs is loaded first; a registry PIN below may replace it through
      // UpdateTeacherPinIfNewer.
      if (PlayerPrefs.HasKey("TeacherPin"))
      {
         teacherPIN = PlayerPrefs.GetString("TeacherPin");
      }

      RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\CyneRa\CyneRa");
      if (key != null)
      {
         object value = key.GetValue("Region");

         // Region names are compared in lowercase, so "China", "CHINA" and "china" all match. An
         // unrecognised value leaves activeRegion as it was.
         if(value != null && value.ToString().ToLower() == "china")
         {
            activeRegion = EnuRegion.China;
         }
         else if (value != null && value.ToString().ToLower() == "uae")
         {
            activeRegion = EnuRegion.UAE;
         }
         else if (value != null && value.ToString().ToLower() == "staging")
         {
            activeRegion = EnuRegion.Staging;
         }

         // A registry PIN is considered only when a TeacherPINDate value is also present, and the
         // date is passed along for the comparison.
         value = key.GetValue("TeacherPIN");
         if (value != null)
         {
            string regPIN = value.ToString();
            object dateValue = key.GetValue("TeacherPINDate");
            if (dateValue != null)
            {
               UpdateTeacherPinIfNewer(regPIN, dateValue.ToString());
            }
         }
      }

      // The system language decides the region only when neither the registry nor the inspector
      // has set one.
      if (activeRegion == EnuRegion.Unspecified)
      {
         if (Application.systemLanguage == SystemLanguage.Chinese || Application.systemLanguage == SystemLanguage.ChineseSimplified || Application.systemLanguage == SystemLanguage.ChineseTraditional)
         {
         
            activeRegion = EnuRegion.China;
         }
      }

      // A config.txt two directories above the data folder takes precedence over the one in
      // StreamingAssets.
      string configPath = Application.dataPath + Path.DirectorySeparatorChar + "StreamingAssets" + Path.DirectorySeparatorChar +"config.txt";
      if (File.Exists(Application.dataPath + Path.DirectorySeparatorChar + ".."+ Path.DirectorySeparatorChar + ".."+ Path.DirectorySeparatorChar+ "config.txt"))
      {
         configPath = Application.dataPath + Path.DirectorySeparatorChar + ".."+Path.DirectorySeparatorChar+".."+Path.DirectorySeparatorChar+"config.txt"; 
      }
      Debug.Log("Config path " + configPath);
      if (File.Exists(configPath))
      {
         string[] lines = File.ReadAllLines(configPath);
      
         foreach (string line in lines)
         {
            // Lines whose first non-blank characters are "//" are skipped as comments.
            if (line.TrimStart().StartsWith("//"))
            {
               continue;
            }
      
            if (line.Contains(":"))
            {
               // Splits on every ':' but keeps only the first two parts. "region: China" gives key
               // "region" and value "China"; any text after a second colon is dropped.
               string configKey = line.Split(':')[0].Trim().ToLower();
               string value = line.Split(':')[1].Trim();
      
               switch (configKey)
               {
                  // A region line also sets curriculum: China gives 5, UAE 4, and Staging or
                  // anything else 1. An unrecognised value resets the region to Unspecified and
                  // overrides the registry and system-language results.
                  case "region":
                     if (value.ToLower() == "china")
                     {
                        activeRegion = EnuRegion.China;
                        curriculum = 5;
                     }
                     else if (value.ToLower() == "uae")
                     {
                        activeRegion = EnuRegion.UAE;
                        curriculum = 4;
                     }
                     else if (value.ToLower() == "staging")
                     {
                        activeRegion = EnuRegion.Staging;
                        curriculum = 1;
                     }
                     else
                     {
                        activeRegion = EnuRegion.Unspecified;
                        curriculum = 1;
                     }
      
                     Debug.Log("Region set " + activeRegion + " from config file value " + value);
                     break;
               }
            }
         }
      }

      // Must run after every region source above has been applied, because SetServerUrls derives
      // all addresses from activeRegion.
      SetServerUrls();

      // Updates the static GUID_LENGTH from a real generated GUID instead of relying on the
      // initial 10.
      GUID_LENGTH = GenerateGUID().Length;

      m_nDefaultUserID = PlayerPrefs.GetInt("DefaultUserID_3DPrinting", 0);
      m_sApplicationName = "CyneRa";

      // A missing ShouldCensor key reads as 1, so censoring is on by default.
      m_bShouldCensorGirlCharacter = PlayerPrefs.GetInt("ShouldCensor", 1) == 1;

      string language2 = EN_GB;
      bool useTraditionalSimplified = true;
      if (useTraditionalSimplified)
      {
         // Only the listed system languages change the language; every other system language keeps
         // en-GB.
         switch (Application.systemLanguage)
         {
            case SystemLanguage.ChineseSimplified:
            case SystemLanguage.Chinese:
               language2 = "zh-CHS";
               break;
            case SystemLanguage.ChineseTraditional:
               language2 = "zh-HK";
               break;
            case SystemLanguage.Faroese:
               language2 = "fa-IR";
               break;
         }
         Debug.Log("Changing language to " + language2 + " based on system language " + Application.systemLanguage + " SmartLocalization currently loaded culture: " + LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
      }
      else
      {
         SmartCultureInfo sysCultureInfo = LanguageManager.Instance.GetSupportedSystemLanguage();
         if (sysCultureInfo != null)
         {
            Debug.Log("SupportedSystemLanguage: " + sysCultureInfo + " code " + sysCultureInfo.languageCode);

            if (LanguageManager.Instance.IsLanguageSupported(sysCultureInfo))
            {
               Debug.Log("Is supported");
               language2 = sysCultureInfo.languageCode;
            }
         }
         Debug.Log("Changing language to " + language2 + " based on SmartLocalization currently loaded culture " + LanguageManager.Instance.CurrentlyLoadedCulture.languageCode +
                   " - unity system language " + Application.systemLanguage);
      }

      // The chosen language is applied on every start, replacing whatever culture was loaded
      // before.
      LanguageManager.Instance.ChangeLanguage(language2);

      // The connection-monitoring coroutine is bound to this component, so it stops if the object
      // is disabled or destroyed.
      StartCoroutine(InternetConnectionManager());

      // versionLabel must be assigned in the inspector, or Awake throws here before
      // AppendVersionNumber starts.
      versionLabel.text = "v" + Application.version;
      appVersion = "v" + Application.version;
      originalVersionText = "v" + Application.version;
      StartCoroutine(AppendVersionNumber());
   }

   /// <summary>
   /// Rebuilds the application base, the web address, the fallbacks and m_sServiceUrl from the
   /// current fields, so it can be called again later, for example with useHttp set to true.
   /// </summary>
   public void SetServerUrls(bool useHttp = false)
   {
      if (useDev)
      {
         m_sApplicationServerAddress = protocol + appServerAddressDebug + "/";
         activeWebServerAddress = webServerAddress;
      }
      else if (activeRegion == EnuRegion.UAE)
      {
         m_sApplicationServerAddress = protocol + "uae3d.edu3d.example/";
         activeWebServerAddress = "https://uae.edu3d.example";

         // Only the UAE branch keeps non-empty fallback addresses; China, Staging and live clear
         // them.
         appServerAddressFallback = "3d.edu3d.example";
         webServerAddressFallback = "https://dash.edu3d.example";
      }
      else if (activeRegion == EnuRegion.China)
      {
         m_sApplicationServerAddress = protocol + "3d.cn-partner.example/";
         activeWebServerAddress = "https://dash.cn-partner.example";

         appServerAddressFallback = string.Empty;
         webServerAddressFallback = string.Empty;
      }
      else if (activeRegion == EnuRegion.Staging)
      {
         m_sApplicationServerAddress = "https://3dstaging.edu3d.example/";
         activeWebServerAddress = webServerAddress;

         appServerAddressFallback = string.Empty;
         webServerAddressFallback = string.Empty;
      }
      else
      {
         m_sApplicationServerAddress = protocol + appServerAddressLive + "/";
         activeWebServerAddress = webServerAddress;

         appServerAddressFallback = string.Empty;
         webServerAddressFallback = string.Empty;
      }

      m_sApplicationServerAddressHttp = m_sApplicationServerAddress.Replace("https://", "http://");

      // Dev mode always ends up on plain http, even though the debug base was built with the
      // protocol prefix.
      if (useDev || useHttp)
      {
         m_sApplicationServerAddress = m_sApplicationServerAddressHttp;
      }

      // With the defaults and no flags, this gives the https live base followed by "gateway.php".
      m_sServiceUrl = m_sApplicationServerAddress + serviceUrl;

      Debug.LogFormat("Region {0} app url {1} web url {2}", activeRegion, m_sServiceUrl, activeWebServerAddress);
   }

   private void Start()
   {
      // Start runs after every Awake in the scene, so the language Awake picked is already loaded
      // when LoginManager is notified.
      LoginManager.Instance.OnLanguageChanged(LanguageManager.Instance);

      // The asset root is set only for the image-maker build; otherwise m_sAssetRootUrl keeps its
      // inspector value.
      if (isImageMaker)
      {
         if (activeRegion != EnuRegion.Staging)
         {
            m_sAssetRootUrl = "http://files.edu3d.example/assets/";
         }
         else
         {
            m_sAssetRootUrl = "http://assets-staging.edu3d.example/assets/";
         }
      }
   }

   /// <summary>
   /// Returns the first class flagged active, or null if none is active or the list is empty.
   /// </summary>
   public GoogleClass GetActiveGoogleClass()
   {
      foreach (GoogleClass googleClass in googleClasses)
      {
         if (googleClass.isActive)
         {
            return googleClass;
         }
      }

      return null;
   }

   /// <summary>
   /// userIds, usernames and heroUrls are parallel lists that stay index-aligned because all three
   /// are appended together. A repeated id is ignored, so its stored name and picture URL are not
   /// updated.
   /// </summary>
   public void AddUserToList(int userId, string username, string heroUrl)
   {
      if (!userList.userIds.Contains(userId))
      {
         userList.userIds.Add(userId);
         userList.usernames.Add(username);
         userList.heroUrls.Add(heroUrl);
      }
   }

   public void LoadUserList()
   {
      // A fresh UserList is created on each call, so a missing file leaves an empty list rather
      // than stale data.
      userList = ScriptableObject.CreateInstance(typeof(UserList)) as UserList;
      FileInfo fInfo = new FileInfo(MakerAssets.PATH_USER_LIST + "userList.json");
      string loadData;
      if (fInfo.Exists)
      {
         loadData = File.ReadAllText(MakerAssets.PATH_USER_LIST + "userList.json");
         // FromJsonOverwrite fills the existing instance in place; CheckDataIntegrity then runs on
         // the loaded data.
         JsonUtility.FromJsonOverwrite(loadData, userList);
         userList.CheckDataIntegrity();
      }
   }

   public void SaveUserList()
   {
      // An empty path skips the save entirely instead of writing userList.json into the working
      // directory.
      if (!string.IsNullOrEmpty(MakerAssets.PATH_USER_LIST))
      {
         string saveData = JsonUtility.ToJson(userList);
         File.WriteAllText(MakerAssets.PATH_USER_LIST + "userList.json", saveData);
      }
   }

   IEnumerator AppendVersionNumber()
   {
      // Reads synchronously; File.ReadAllText throws if build_date.txt is missing from
      // StreamingAssets.
      buildDate = File.ReadAllText(Application.streamingAssetsPath + "/build_date.txt");
      Debug.Log("AppVersion " + appVersion);

      Debug.Log("Time UTC: " + DateTime.UtcNow.ToString(SocialManager.TIMESTAMP_FORMAT));
      // Yields one frame so the method can run as a coroutine.
      yield return null;
   }

   private void OnEnable()
   {
      // The handler is added on enable and removed on disable as a pair, so repeated enabling does
      // not stack handlers.
      Application.logMessageReceived += HandleLog;
   }

   private void OnDisable()
   {
      Application.logMessageReceived -= HandleLog;
   }

   /// <summary>
   /// Reads the first 2048 bytes of the calling assembly's file and extracts the PE header
   /// timestamp. The 32-bit value at offset 60 points to the PE header, and the linker time is 8
   /// bytes past that point, in seconds since 1970 UTC.
   /// </summary>
   DateTime RetrieveLinkerTimestamp()
    {
        string filePath = System.Reflection.Assembly.GetCallingAssembly().Location;
        const int c_PeHeaderOffset = 60;
        const int c_LinkerTimestampOffset = 8;
        byte[] b = new byte[2048];
        System.IO.Stream s = null;

        try
        {
            s = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            s.Read(b, 0, 2048);
        }
        finally
        {
            if (s != null)
            {
                s.Close();
            }
        }

        // For example, if offset 60 holds 128, the timestamp is read at byte 136 and then
        // converted from UTC to local time.
        int i = System.BitConverter.ToInt32(b, c_PeHeaderOffset);
        int secondsSince1970 = System.BitConverter.ToInt32(b, i + c_LinkerTimestampOffset);
        DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        dt = dt.AddSeconds(secondsSince1970);
        dt = dt.ToLocalTime();
        Debug.Log("secondsSince1970 " + secondsSince1970);
        return dt;
    }

   /// <summary>
   /// Downloads a proxy auto-config script and stores the first PROXY host it declares in
   /// pacFileAddress. The field is cleared first, so a timeout, an error or an empty download
   /// leaves it empty.
   /// </summary>
   private System.Collections.IEnumerator GetAddressFromPacFile(string proxyAddress)
   {
      pacFileAddress = string.Empty;
      WWW www = new WWW(proxyAddress);
      float timer = 0;
      bool timedOut = false;

      // Waits for the download, stopping on m_bAbortConnectionTest or once more than 10 seconds of
      // frame time have accumulated.
      while (!www.isDone && !m_bAbortConnectionTest)
      {
         if (timer > 10)
         {
            timedOut = true;
            break;
         }

         timer += Time.deltaTime;
         yield return null;
      }

      if (timedOut)
      {
         yield break;
      }

      if (www.error != null ||
          www.bytesDownloaded == 0)
      {
         yield break;
      }

      // Uses the last occurrence of the 14-character marker. For the text return "PROXY host:8080;
      // DIRECT"; this yields host:8080 after the split on ';' and quote removal.
      int lastIndex = www.text.LastIndexOf("return \"PROXY ");

      if (lastIndex >= 0)
      {
         this.pacFileAddress = www.text.Substring(lastIndex + 14);
         string[] splitAddress = this.pacFileAddress.Split(';');
         if (splitAddress != null && splitAddress.Length > 0)
         {
            this.pacFileAddress = splitAddress[0].Replace("\"", string.Empty);
         }
      }
   }

   public string pacFileAddress = string.Empty;

   /// <summary>
   /// Two polling periods in seconds: a longer one while a connection exists and a shorter one
   /// while it is missing.
   /// </summary>
   public int m_nTestExistingInternetConnectionInterval = 30;  // once every X seconds test when connnection exists
   public int m_nTestMissingInternetConnectionInterval = 5;    // once every X seconds test when connection does not exist

   [HideInInspector]
   public string m_sEmail = string.Empty;
   [HideInInspector]
   public string m_sUsername = string.Empty;
   [HideInInspector]
   public string m_sUserPictureUrl = string.Empty;
   [HideInInspector]
   public string m_sPassword = string.Empty;
   [HideInInspector]
   public string m_sPasswordClear = string.Empty;
   [HideInInspector]
   public string m_sSessionToken = string.Empty;
   [HideInInspector]
   public string m_sClientSessionToken = string.Empty;
   [HideInInspector]
   public string m_sOauthToken = string.Empty;
   [HideInInspector]
   public string m_cleverUID = string.Empty;
   [HideInInspector]
   public string m_wechatOpenId = string.Empty;
   [HideInInspector]
   public string m_wechatAccessToken = string.Empty;
   [HideInInspector]
   public string m_wechatRefreshToken = string.Empty;
   [HideInInspector]
   public string m_sOauthTokenSecret = string.Empty;
   [HideInInspector]
   public string m_sOauthUserID = string.Empty;
   /// <summary>
   /// Starts as true, unlike the other login fields, which start empty.
   /// </summary>
   [HideInInspector]
   public bool m_bOauthGotAccessToken = true;
   [HideInInspector]
   public string m_googleUID = string.Empty;
   [HideInInspector]
   public string teacherEmail = string.Empty;

   [HideInInspector]
   public List<GoogleClass> googleClasses = new List<GoogleClass>();
   [HideInInspector]
   public int curriculum = 1;

   [HideInInspector]
   public string pendingGoogleUID = string.Empty;
   [HideInInspector]
   public string pendingCleverUID = string.Empty;
   [HideInInspector]
   public string pendingOauthToken = string.Empty;
   [HideInInspector]
   public string pendingWechatOpenId = string.Empty;
   [HideInInspector]
   public string polarAccessToken = string.Empty;
   [HideInInspector]
   public string m_sGroupUsername = string.Empty;
   [HideInInspector]
   public string m_sGroupPassword = string.Empty;
   /// <summary>
   /// Both policies start at Worldwide until account data sets them.
   /// </summary>
   [HideInInspector]
   public EnuPolicyScope m_eSharingPolicy = EnuPolicyScope.Worldwide;
   [HideInInspector]
   public EnuPolicyScope m_eViewingPolicy = EnuPolicyScope.Worldwide;
   
   public bool m_bShouldCensorGirlCharacter = true;

   [HideInInspector]
   public bool _useWWW = true;

   /// <summary>
   /// tempImages and the requested-texture cache keyed by string are public, so other code can read
   /// and modify them directly.
   /// </summary>
   public List<RequestWithImage> tempImages = new List<RequestWithImage>();

   public Dictionary<string, Texture2D> m_dRequestedTextures = new Dictionary<string, Texture2D>();

   private List<ReplyToProcess> _repliesPending = new List<ReplyToProcess>();

   List<string> _fetchingPictureUrls = new List<string>();
   /// <summary>
   /// Downloads are tracked in separate lists for WWW objects and BestHTTP requests, for both
   /// meshes and files.
   /// </summary>
   List<WWW> _activeMeshDownloads = new List<WWW>();
   List<WWW> _activeFileDownloads = new List<WWW>();
   List<HTTPRequest> _activeMeshDownloadRequests = new List<HTTPRequest>();
   List<HTTPRequest> _activeFileDownloadRequests = new List<HTTPRequest>();
   /// <summary>
   /// True while any mesh download is active through either the WWW list or the HTTPRequest list.
   /// </summary>
   public bool HasActiveMeshDownloads
   { get { return _activeMeshDownloads.Count > 0 || _activeMeshDownloadRequests.Count > 0; } }
}
