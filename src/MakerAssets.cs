/*
 * Manages the app's on-disk asset tree and its file pickers. Start derives a per-server root under
 * Application.persistentDataPath, and SetPaths then builds per-user subfolders whose folder name
 * packs username, password and user id; GetLocalUsers later parses that name back. The class also
 * loads built-in designs, meshes and challenges from Resources, joins challenges with per-user
 * progress files, and saves and reads user info. It drives save and open dialogs whose shared
 * callback branches on the stored currentInputType. Selected files flow into texture loading or
 * into STL or SVG mesh conversion and upload, and the shared fileName field names the results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DataModel;
using JsonFx.Json;
using SmartLocalization;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Scene singleton: Awake publishes Instance, Start fixes PATH_ROOT, and SetPaths must run before
/// any member that reads the per-user PATH_ fields, because they stay null until then.
/// </summary>
public class MakerAssets : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so other components can read it from their own Start methods onward.
    /// </summary>
    public static MakerAssets Instance;
    public static string PATH_ROOT;                  // holds all the sub folders - match this with the server
    public static string PATH_MESHES;
    public static string PATH_VIDEOS;
    public static string PATH_TEXTURES;
    public static string PATH_DESIGNS;
    public static string PATH_USER_ROOT;             // for all user local files
    public static string PATH_USER_LIST;
    public static string PATH_USER_CHALLENGES;       // holds all the user challenge folders - match this with the server
    public static string PATH_EXPORT;
    public static string PATH_IMPORT;
    public static string PATH_TEMP_IMAGES;           // temporary storage for camera data
    public static string PATH_UI_TEXTURES;           // textures used in the edit window
    public static string PATH_CARDS;                 // textures used in cards
    public static string PATH_ASSESSMENTS;
    public static string PATH_HEX_CODES;

	/// <summary>
	/// DateTime ticks captured in Awake; LoadLocalContent subtracts this value to print elapsed
	/// seconds when showTimeStamps is on.
	/// </summary>
	public static long ticksAtStart;
	public static bool showTimeStamps;
    /// <summary>
    /// Set by the picker callbacks. Callers such as SaveImageForSharing read it after ShowFileInput
    /// to learn whether the last dialog produced a file.
    /// </summary>
    public bool lastFileBrowserWasSuccessful;
    /// <summary>
    /// Filled once by LoadDefaultAssets from the Resources designs folder; repeated calls append
    /// more copies.
    /// </summary>
    public List<DesignInfo> defaultDesigns = new List<DesignInfo>();
    public static int hiResMinSize = 2048;

    /// <summary>
    /// Callback pair passed to TextureFromFileAtPath: the first gets the decoded texture, the
    /// second gets an error text.
    /// </summary>
    public delegate void TextureDelegate(Texture2D texture);
    public delegate void TextureFailedDelegate(string error);

    /// <summary>
    /// Holds the popup from ShowLoadingIndicator so HideLoadingIndicator can destroy it and clear
    /// the reference.
    /// </summary>
    GameObject loadItemInfoPopup;
    /// <summary>
    /// Remembered by ShowFileInput and read later by FileSelectedCallback, PickerCancelled and the
    /// error popups. A second dialog opened before the first returns changes how the first result
    /// is handled.
    /// </summary>
    FileInputType currentInputType;
    /// <summary>
    /// Raised together in LoadLocalContent before the design and mesh loaders start; code elsewhere
    /// is expected to lower them when loading finishes.
    /// </summary>
    [HideInInspector] public bool isLoadingLocalDesigns, isLoadingLocalMeshes, isLoadingLocalUser;
    /// <summary>
    /// Shared naming state: ShowFileInput sets it as the default save name, and the mesh and
    /// texture loaders overwrite it before MeshToMesh, SvgToMesh and FinishLoadingTexture use it to
    /// name what they create.
    /// </summary>
    [HideInInspector] string fileName;
    public bool imageShared;

    /// <summary>
    /// Runs before any Start, so Instance and the timestamp base exist before other components call
    /// in.
    /// </summary>
    void Awake()
    {
        ticksAtStart = DateTime.Now.Ticks;
		showTimeStamps = false;
        Instance = this;
    }

    void Start()
    {
        string serverPrefix = "default";
        string[] serverAddr = SocialManager.Instance.m_sApplicationServerAddress.Split('.');
        if (serverAddr.Length > 1)
        {
            string[] tmp = serverAddr[0].Split(new string[]{":/"},StringSplitOptions.RemoveEmptyEntries);
			// Removes any colon left in the host part, since a colon cannot appear in a folder
			// name on some platforms.
			tmp[1] = tmp[1].Replace(":", string.Empty);
            serverPrefix = tmp[1];
        }
        // SetPaths repeats this same prefix logic, so the two must change together or the per-user
        // folders will no longer sit under PATH_ROOT.
        PATH_ROOT = Application.persistentDataPath + serverPrefix + "/";

        // Creating the root here lets GetLocalUsers enumerate it on first run without a
        // missing-directory exception.
        DirectoryInfo rootPath = new DirectoryInfo(PATH_ROOT);
        if (!rootPath.Exists)
        {
            rootPath.Create();
        }

        // Built-in designs and meshes come from Resources, so they load before any user login has
        // set the per-user paths.
        LoadDefaultAssets();
    }

    /// <summary>
    /// Lists users by scanning the folder names under PATH_ROOT, which SetPaths and RenameTempPath
    /// write as "sanitisedName_password_id". As a side effect it deletes every subfolder whose name
    /// has no underscore past its first character, apart from the three reserved names.
    /// </summary>
    public List<LocalUser> GetLocalUsers()
    {
        List<LocalUser> retList = new List<LocalUser>();
        DirectoryInfo rootPath = new DirectoryInfo(MakerAssets.PATH_ROOT);
        List<DirectoryInfo> expiredDirList = new List<DirectoryInfo>();

        // Only immediate subfolders are read; per-user content lives one level deeper and is not
        // inspected.
        DirectoryInfo[] dirInfos = rootPath.GetDirectories();
        foreach (DirectoryInfo dirInfo in dirInfos)
        {
            // Reserved folders for the image-maker mode, the pre-login temp user and shared
            // challenges; these must not be parsed or deleted as users.
            if (dirInfo.Name == "_generators" || dirInfo.Name == "_temp" || dirInfo.Name == "challenges")
            {
                continue;
            }
            // The parse works from the right, so a username may contain underscores but a password
            // may not. Example: "amy_b_pw_12" has its last '_' at 8 and the one before at 6,
            // giving username "amy_b", password "pw" and id 12.
            int lastUnderscoreIdx = dirInfo.Name.LastIndexOf('_');
            // -1 means no underscore and 0 means a leading one. Both cannot hold the three-part
            // layout, so the folder is queued for deletion.
            if (lastUnderscoreIdx <= 0)
            {
                // Deletions are collected instead of done inside the foreach so that the directory
                // array being walked is left alone.
                expiredDirList.Add(dirInfo);
            }
            else
            {
                // With a single underscore this search returns -1 and Substring(0, -1) throws;
                // int.Parse also throws if the id part is not numeric.
                int secondLastUnderscoreIdx = dirInfo.Name.LastIndexOf('_', lastUnderscoreIdx - 1);
                // rootPath gets a trailing "/" so callers can append file names directly, as
                // GetOfflineUserInfoString does with "<id>.user".
                retList.Add(new LocalUser(
                    dirInfo.Name.Substring(0,secondLastUnderscoreIdx),
                    dirInfo.Name.Substring(secondLastUnderscoreIdx + 1, lastUnderscoreIdx - secondLastUnderscoreIdx - 1),
                    int.Parse(dirInfo.Name.Substring(lastUnderscoreIdx + 1)),
                    dirInfo.FullName + "/"));
            }
        }

        // Delete(true) is recursive, removing the whole unparseable folder with its contents.
        for (int e = expiredDirList.Count - 1; e >= 0; e--)
        {
            expiredDirList[e].Delete(true);
        }

        return retList;
    }

    /// <summary>
    /// Same order as GetLocalUsers, so an index here matches the LocalUser at that index. It
    /// carries the same folder-deleting side effect.
    /// </summary>
    public string[] GetLocalUserNames()
    {
        List<LocalUser> users = GetLocalUsers();
        string[] names = new string[users.Count];
        for (int a = 0; a < users.Count; a++)
        {
            names[a] = users[a].username;
        }
        return names;
    }

    /// <summary>
    /// Makes a string usable as a folder name. Control characters and the listed path and shell
    /// characters become "%" plus two hex digits, or are dropped when clean is true. Example: "a/b"
    /// gives "a%2Fb". Because '%' is escaped too, a literal "%2F" in the input turns into "%252F"
    /// and stays distinct.
    /// </summary>
    public static string Sanitise(string name, bool clean = false)
    {
        string output = string.Empty;
        for (int j = 0; j < name.Length; j++)
        {
            char c = name[j];
            // Characters below 32 are control codes; the quoted set covers path separators and
            // characters Windows rejects in file names.
            if (c < 32 || "/\\<>:\"'|?*%".Contains(c))
            {
                // ToString("X2") yields two uppercase hex digits for values up to 255. A character
                // above that yields more digits, for example "%2603".
                output += (clean ? string.Empty : "%" + ((int)c).ToString("X2"));
            }
            else
            {
                output += c;
            }
        }
        return output;
    }

    /// <summary>
    /// Renames the "_temp" folder used before login to the logged-in user's folder, with the same
    /// prefix formula as SetPaths. MoveTo throws if "_temp" is missing or the target folder already
    /// exists.
    /// </summary>
    public void RenameTempPath()
    {
        DirectoryInfo dirInfo = new DirectoryInfo(PATH_ROOT + "_temp");
        // The password is inserted unsanitised, so a password holding '/' or other path characters
        // changes the folder path.
        string pathPrefix = MakerAssets.Sanitise(SocialManager.Instance.m_sUsername) + "_" + SocialManager.Instance.m_sPassword + "_" + SocialManager.Instance.m_nUserID;
        dirInfo.MoveTo(MakerAssets.PATH_ROOT + pathPrefix);
    }

    /// <summary>
    /// Recomputes every PATH_ field from the current SocialManager login. Call it after login
    /// details change; CreatePaths then makes the folders and writes default PlayerPrefs.
    /// </summary>
    public void SetPaths(bool useTempPath = false)
    {
        string serverPrefix = "default";
        string[] serverAddr = SocialManager.Instance.m_sApplicationServerAddress.Split('.');
        if (serverAddr.Length > 1)
        {
            string[] tmp = serverAddr[0].Split(new string[]{":/"},StringSplitOptions.RemoveEmptyEntries);
			tmp[1] = tmp[1].Replace(":", string.Empty);
            serverPrefix = tmp[1];
        }
        // useTempPath selects the shared "_temp" folder that RenameTempPath later moves into
        // place; otherwise the folder name is "name_password_id", which GetLocalUsers parses back.
        string pathPrefix = useTempPath ? "_temp" : Sanitise(SocialManager.Instance.m_sUsername) + "_" + SocialManager.Instance.m_sPassword + "_" + SocialManager.Instance.m_nUserID;
        // Image-maker mode overrides both choices and writes into the reserved "_generators"
        // folder that GetLocalUsers skips.
        if (SocialManager.Instance.isImageMaker)
        {
            pathPrefix = "_generators";
        }

		Debug.Log("ServerPrefix " + serverPrefix + " PathPrefix " + pathPrefix);

        // Each asset kind gets its own subfolder under persistentDataPath + serverPrefix + "/" +
        // pathPrefix. The extra "/" here means the default prefix gets a separator that PATH_ROOT
        // in Start lacks.
        PATH_MESHES = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/Meshes/";
        PATH_VIDEOS = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/Videos/";
        PATH_TEXTURES = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/Textures/";
        PATH_DESIGNS = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/Designs/";
        PATH_EXPORT = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/Export/";
        PATH_IMPORT = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/Import/";
		PATH_TEMP_IMAGES = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/TempImages/";
        PATH_UI_TEXTURES = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/UITextures/";
        PATH_CARDS = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/Cards/";
        PATH_HEX_CODES = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/HexCodes/";
        PATH_ASSESSMENTS = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/Assessments/";

        // User root with a trailing slash; SetLocalUserInfo stores "<userId>.user" directly inside
        // it.
        PATH_USER_ROOT = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/";
        PATH_USER_LIST = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/UserList/";
        PATH_USER_CHALLENGES = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/UserChallenges/";

        // Must follow the assignments above, since CreatePaths reads the freshly built static
        // paths.
        CreatePaths();

        Debug.Log("Local asset path (designs): " + PATH_DESIGNS + " Screen resolution " + Screen.width + "," + Screen.height);
    }


    /// <summary>
    /// Ensures every per-user subfolder exists. DirectoryInfo.Create also builds missing parents,
    /// which is how PATH_USER_ROOT, absent from the list, gets created.
    /// </summary>
    void CreatePaths()
    {
        // PATH_USER_ROOT is left out because each entry below it creates it as a parent.
        string[] fullPaths = new string[]{
            PATH_TEMP_IMAGES,
            PATH_UI_TEXTURES,
            PATH_MESHES,
            PATH_VIDEOS,
            PATH_TEXTURES,
            PATH_DESIGNS,
            PATH_USER_LIST,
            PATH_EXPORT,
            PATH_IMPORT,
            PATH_CARDS,
            PATH_HEX_CODES,
            PATH_ASSESSMENTS,
            PATH_USER_CHALLENGES
        };

        foreach( string path in fullPaths )
        {
            DirectoryInfo pathInfo = new DirectoryInfo(path);
            if (!pathInfo.Exists)
            {
                pathInfo.Create();
            }
        }

        // Runs the one-time PlayerPrefs defaults on every path refresh; SetRunSettings writes only
        // the keys that are missing.
        SetRunSettings();
    }

    /// <summary>
    /// Loads the built-in designs and meshes shipped in Resources. A mesh whose metadata fails to
    /// parse is still added in whatever state it reached, after a log line.
    /// </summary>
    public void LoadDefaultAssets()
    {
        // LoadAll returns every TextAsset under the folder in one call; each holds a serialized
        // DesignInfo.
        TextAsset[] assets = Resources.LoadAll<TextAsset>("DefaultAssets/Designs");
        foreach (TextAsset asset in assets)
        {
            DesignInfo info = new DesignInfo();
            info.Deserialize(asset.bytes);
            defaultDesigns.Add(info);
        }

        assets = Resources.LoadAll<TextAsset>("DefaultAssets/Meshes");
        for( int j = 0; j < assets.Length; j++ )
        {
            DataModelMesh mesh = new DataModelMesh();
            try
            {
                // Only the metadata part is read here, so the full geometry is not in memory for
                // these default meshes.
                mesh.DoDeserializeMetadata(assets[j].bytes);
            }
            catch (Exception ex)
            {
                Debug.Log("Mesh failed to load: " + assets[j].name + " ex " + ex.Message);
            }

            // Meshes listed as initial hero meshes start unlocked even when their stored flag says
            // locked.
            if( !mesh.unlocked && MeshManager.Instance.initialHeroMeshUids.Contains(mesh.uniqueID) )
            {
                mesh.unlocked = true;
            }
            MeshManager.Instance.defaultMeshes.Add(mesh);
        }

        // Called after the default list is complete, so the manager can compare against the full
        // default set.
        MeshManager.Instance.RemoveNonDefaultMeshes();

        // fixes a crash on low mem devices
        if (PerfManager.Instance.IsLowMemoryDevice())
        {
            Resources.UnloadUnusedAssets();
        }

    }

    /// <summary>
    /// Coroutine that waits for the start-scene references, raises the three loading flags, then
    /// starts the design and mesh loaders in parallel. It returns without waiting for them to
    /// finish.
    /// </summary>
    public IEnumerator LoadLocalContent(bool ignoreUserList = false)
    {
        // Polls once per frame; ReferenceManagerStart must exist before DesignManager and
        // MeshManager use it.
        while (ReferenceManagerStart.Instance == null)
        {
            yield return null;
        }

        if (showTimeStamps)
        {
            Debug.LogWarning("Timestamp: "+(new TimeSpan(DateTime.Now.Ticks - ticksAtStart).TotalSeconds).ToString("N2")+" - MakerAssets->LoadUserContent timestamps");
        }

        // These are raised before the loaders start so a reader never sees false while loading is
        // still under way.
        isLoadingLocalDesigns = true;
        isLoadingLocalMeshes = true;
        isLoadingLocalUser = true;

        // Started through this MonoBehaviour, so these coroutines stop if this object is disabled
        // or destroyed.
        StartCoroutine(DesignManager.Instance.LoadLocalDesigns());

        StartCoroutine(MeshManager.Instance.LoadLocalMeshes());

        // Callers that already have user info skip reloading it, which keeps the current
        // SocialManager.localUserInfo.
        if (!ignoreUserList)
        {
            SetLocalUserInfo(false);
        }
    }

    /// <summary>
    /// Loads the current user's "&lt;id&gt;.user" file into SocialManager.localUserInfo, or, when
    /// the file is missing or overwrite is true, builds a fresh UserInfo and saves it. Needs
    /// PATH_USER_ROOT, so SetPaths must have run first.
    /// </summary>
    public void SetLocalUserInfo(bool overwrite = false)
    {
        // The file name uses the numeric user id only, so each user folder holds a single info
        // file.
        FileInfo userFile = new FileInfo(PATH_USER_ROOT + SocialManager.Instance.m_nUserID + ".user");
        // overwrite discards an existing file's content in favour of a fresh UserInfo built from
        // the login inputs.
        if (userFile.Exists && !overwrite)
        {
            FileStream reader = userFile.OpenRead();
            UserInfo info = new UserInfo();
            byte[] data = new byte[userFile.Length];
            reader.Read(data, 0, data.Length);
            reader.Close();
            info.Deserialize(data);
            SocialManager.Instance.localUserInfo = info;
        }
        else
        {
            SocialManager.Instance.localUserInfo = new UserInfo();
            // A negative id during user creation marks an offline-created account, whose password
            // is read from the visible offline input field and trimmed.
            if (SocialManager.Instance.m_nUserID < 0 && LoginManager.Instance.creatingUser)
            {
                // The secret is the password's UTF-8 bytes in Base64; GetOfflineUserInfoString
                // reverses exactly this encoding.
                SocialManager.Instance.localUserInfo.secret = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(LoginManager.Instance.offlineAddPasswordInput[LoginManager.Instance.visibleIdx].value.Trim()));
            }
            else
            {
                // Other cases take the password from the normal login input, without trimming.
                SocialManager.Instance.localUserInfo.secret = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(LoginManager.Instance.passwordInputText));
            }
            SocialManager.Instance.localUserInfo.curriculum = SocialManager.Instance.curriculum;
            // Save decides where the file is written; SetLocalUserInfo reads it back from
            // PATH_USER_ROOT.
            SocialManager.Instance.localUserInfo.Save();
        }
    }

    /// <summary>
    /// Builds one "username: X, password: Y" line per local user whose info file holds a non-empty
    /// secret, joined with "\n". Users without a file or secret are left out. It inherits
    /// GetLocalUsers' deletion of unparseable folders.
    /// </summary>
    public string GetOfflineUserInfoString()
    {
        List<string> users = new List<string>();
        // Each LocalUser carries its own rootPath, so this reads across all user folders, not just
        // the current PATH_USER_ROOT.
        List<MakerAssets.LocalUser> users_lu = GetLocalUsers();
        foreach (MakerAssets.LocalUser localUser in users_lu)
        {
            FileInfo userFile = new FileInfo(localUser.rootPath + localUser.id + ".user");
            if (userFile.Exists)
            {
                FileStream reader = userFile.OpenRead();
                UserInfo info = new UserInfo();
                byte[] data = new byte[userFile.Length];
                reader.Read(data, 0, data.Length);
                reader.Close();
                info.Deserialize(data);
                string pwd = string.Empty;
                // A null secret leaves pwd empty; a secret that is not valid Base64 makes
                // FromBase64String throw and ends the whole method.
                if (info.secret != null)
                {
                    pwd = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(info.secret));
                }
                if (!string.IsNullOrEmpty(pwd))
                {
                    users.Add("username: " + localUser.username + ", password: " + pwd);
                }
            }
        }
        // An empty result means no user had a stored secret.
        return string.Join("\n", users.ToArray());
    }

    /// <summary>
    /// Moves the current user's data into the folder for the login now held by SocialManager. It
    /// copies designs, meshes and assessments, re-stamps user challenges with the new id, and then
    /// deletes the whole old user folder. Other subfolders, such as textures and videos, are
    /// removed with it.
    /// </summary>
    public void MoveCurrentDataToNewUser()
    {
        // Old paths must be captured before SetPaths, which overwrites the static PATH_ fields
        // with the new user's folders.
        string oldPath = PATH_USER_ROOT;
        string oldDesignPath = PATH_DESIGNS;
        string oldMeshPath = PATH_MESHES;
        string oldUserChallengePath = PATH_USER_CHALLENGES;
        string oldAssessmentPath = PATH_ASSESSMENTS;
        SetPaths();

        string sDesignMsg = string.Format("moving from {0} to {1}", oldDesignPath, PATH_DESIGNS);
        Debug.Log(sDesignMsg);

        // Only top-level files are copied; subfolders of Designs are not carried over.
        DirectoryInfo oldDirInfo = new DirectoryInfo(oldDesignPath);
        FileInfo[] oldFiles = oldDirInfo.GetFiles();
        for (int i = 0; i < oldFiles.Length; i++)
        {
            try
            {
                // Overwrite is true, so a file already present in the new folder is replaced. A
                // failure is logged and the loop continues with the next file.
                oldFiles[i].CopyTo(PATH_DESIGNS + oldFiles[i].Name, true);
            }
            catch
            {
                Debug.Log("failed copying file " + PATH_DESIGNS + oldFiles[i].Name);
            }
        }

        oldDirInfo = new DirectoryInfo(oldMeshPath);
        oldFiles = oldDirInfo.GetFiles();
        for (int i = 0; i < oldFiles.Length; i++)
        {
            try
            {
                oldFiles[i].CopyTo(PATH_MESHES + oldFiles[i].Name, true);
            }
            catch
            {
                Debug.Log("failed copying file " + PATH_MESHES + oldFiles[i].Name);
            }
        }

        oldDirInfo = new DirectoryInfo(oldAssessmentPath);
        oldFiles = oldDirInfo.GetFiles();
        for (int i = 0; i < oldFiles.Length; i++)
        {
            try
            {
                oldFiles[i].CopyTo(PATH_ASSESSMENTS + oldFiles[i].Name, true);
            }
            catch
            {
                Debug.Log("failed copying file " + PATH_ASSESSMENTS + oldFiles[i].Name);
            }
        }

        // User challenges are not copied as files. Each is deserialized, given the new user id and
        // saved, so Save decides the new file name and location.
        oldDirInfo = new DirectoryInfo(oldUserChallengePath);
        oldFiles = oldDirInfo.GetFiles();
        for (int i = 0; i < oldFiles.Length; i++)
        {
            FileStream reader = oldFiles[i].OpenRead();
            UserChallenge info = new UserChallenge();
            byte[] data = new byte[oldFiles[i].Length];
            reader.Read(data, 0, data.Length);
            reader.Close();
            // No try/catch here, so one unreadable challenge file throws and stops the move before
            // the old folder is deleted.
            info.Deserialize(data);
            // Both the record and its optional assessment get the new id so the two stay
            // consistent.
            info.userId = SocialManager.Instance.m_nUserID;

            if (info.assessment != null)
            {
                info.assessment.UserId = SocialManager.Instance.m_nUserID;
            }

            info.Save();
        }

        // Recursive delete of everything under the old user root, including files that failed to
        // copy. If SetPaths produced the same folder, this removes the data just written.
        DirectoryInfo oldPathInfo = new DirectoryInfo(oldPath);
        oldPathInfo.Delete(true);
    }

    /// <summary>
    /// Returns mesh ids for a category. Unlocked meshes come first, newest unlock first. With
    /// includeLocked, the rest follow by descending use count until the list reaches 50. Example: 3
    /// unlocked and 60 locked give 3 + 47 ids; with 55 unlocked the list holds 55 and no locked
    /// ones.
    /// </summary>
    public List<string> GetLocalMeshListForCategory(List<DataModelMesh> meshes, bool includeLocked)
    {
        List<string> retList = new List<string>();
        // Sorting happens after filtering so unlock dates are compared only among unlocked meshes.
        List<DataModelMesh> unlocked = meshes.Where(s => s.unlocked).ToList();
        unlocked = unlocked.OrderByDescending(s => s.unlockedOn).ToList();
        if (!includeLocked)
        {
            retList.AddRange(unlocked.Select(s => s.uniqueID));
            return retList;
        }

        // Except also drops duplicate entries, because LINQ set operations return distinct
        // elements.
        meshes = meshes.Except(unlocked).ToList();
        meshes = meshes.OrderByDescending(s => s.useCount).ToList();

        retList.AddRange(unlocked.Select(s => s.uniqueID));
        // 50 caps the combined length only when the unlocked part is shorter; spaceLeft can go
        // negative, and the guard below then adds nothing.
        int spaceLeft = 50 - retList.Count;

        if (spaceLeft > 0)
        {
            retList.AddRange(meshes.Take(spaceLeft).Select(s => s.uniqueID));
        }
        return retList;
    }

    /// <summary>
    /// Finds a curriculum challenge by id, attaches the current user's progress records and returns
    /// it, or null when no curriculum folder has it.
    /// </summary>
    public Challenge GetCurriculumChallenge(int challengeId)
    {
        // Only two content languages exist: any culture code starting with "zh" uses Chinese
        // content, and every other culture falls back to English.
        string lang = (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode.StartsWith("zh")) ? "zh" : "en";
        // Searches curriculum folders 1 through 4 in order and returns the first match, so an id
        // present in two folders resolves to the lower-numbered one.
        for (int c = 1; c < 5; c++)
        {
            string pathPrefix = "challenges/" + lang + "/curriculum/" + c + "/" + challengeId +".chl";
            TextAsset chalAsset = Resources.Load<TextAsset>(pathPrefix);
            if (chalAsset != null)
            {
                Challenge chal = new Challenge();
                chal.Deserialize(chalAsset.bytes);

                // Progress files are named "<userId>_<challengeId>_<designUID>.uchl", so this
                // wildcard picks up every design the user tied to this challenge.
                string pathPrefix2 = SocialManager.Instance.m_nUserID + "_" + chal.id + "_*";
                // Directory.GetFiles throws if PATH_USER_CHALLENGES does not exist, which is why
                // CreatePaths makes it.
                string[] fullPaths = Directory.GetFiles(PATH_USER_CHALLENGES, pathPrefix2);
                if (fullPaths.Length > 0)
                {
                    foreach (string f in fullPaths)
                    {
                        FileInfo userFile = new FileInfo(f);
                        FileStream reader = userFile.OpenRead();
                        UserChallenge info = new UserChallenge();
                        byte[] data = new byte[userFile.Length];
                        reader.Read(data, 0, data.Length);
                        reader.Close();
                        info.Deserialize(data);
                        chal.userChallenges.Add(info);
                    }
                    // Sorting oldest first means the last entry is the most recent attempt.
                    if (fullPaths.Length > 1)
                    {
                        chal.userChallenges = chal.userChallenges.OrderBy(x => x.createdAt).ToList();
                    }
                }
                return chal;
            }
        }
        return null;
    }

    /// <summary>
    /// Loads every challenge of one type from Resources, attaches the user's progress records, and
    /// returns them sorted by idx. For non-daily types it also publishes how many have at least one
    /// "complete" record. curriculum selects the numbered subfolder and matters only for the
    /// curriculum type.
    /// </summary>
    public List<Challenge> GetChallenges(int challengeType, int curriculum = -1)
    {
        Challenge.ChallengeType cType = (Challenge.ChallengeType)challengeType;

        string lang = (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode.StartsWith("zh")) ? "zh" : "en";
        // The enum name itself is the folder name, so renaming an enum member moves where
        // challenges are looked up.
        string pathPrefix = "challenges/" + lang + "/" + cType.ToString() + "/";

        // With the default curriculum of -1 the folder becomes ".../curriculum/-1/", which
        // normally yields no assets.
        if (cType == Challenge.ChallengeType.curriculum)
        {
            pathPrefix = pathPrefix + curriculum.ToString() + "/";
        }


        // An empty or missing folder gives an empty array, and the method returns an empty list.
        TextAsset[] chalAssetArray = Resources.LoadAll<TextAsset>(pathPrefix);
        List<Challenge> chalList = new List<Challenge>();

        foreach (TextAsset chalAsset in chalAssetArray)
        {
            Challenge chal = new Challenge();
            chal.Deserialize(chalAsset.bytes);

            // Same per-user wildcard lookup as in GetCurriculumChallenge, repeated for each
            // challenge in the folder.
            string pathPrefix2 = SocialManager.Instance.m_nUserID + "_" + chal.id + "_*";
            string[] fullPaths = Directory.GetFiles(PATH_USER_CHALLENGES, pathPrefix2);
            if (fullPaths.Length > 0)
            {
                foreach (string f in fullPaths)
                {
                    FileInfo userFile = new FileInfo(f);
                    FileStream reader = userFile.OpenRead();
                    UserChallenge info = new UserChallenge();
                    byte[] data = new byte[userFile.Length];
                    reader.Read(data, 0, data.Length);
                    reader.Close();
                    info.Deserialize(data);
                    chal.userChallenges.Add(info);
                }
                if (fullPaths.Length > 1)
                {
                    chal.userChallenges = chal.userChallenges.OrderBy( x => x.createdAt ).ToList();
                }
            }
            chalList.Add(chal);
        }

        // Daily challenges are excluded so the completion count reflects only the requested
        // non-daily set.
        if (challengeType != (int)Challenge.ChallengeType.daily)
        {
            int completeCount = 0;
            foreach (Challenge chal in chalList)
            {
                bool challengeComplete = false;
                foreach (UserChallenge uc in chal.userChallenges)
                {
                    // A challenge counts once even with several complete attempts, thanks to the
                    // break.
                    if (uc.status == "complete")
                    {
                        challengeComplete = true;
                        break;
                    }
                }

                if (challengeComplete)
                {
                    completeCount++;
                }
            }

            // Overwrites the manager's counter with the count for this challenge type alone.
            ChallengeManager.Instance.numCompleted = completeCount;
        }

        // sort challenges based on idx
        Debug.Log("loaded challenges from " + pathPrefix);
        // Resources.LoadAll order is not the display order, so challenges are re-sorted by their
        // idx field.
        chalList = chalList.OrderBy(x => x.idx).ToList();
        return chalList;
    }

    /// <summary>
    /// Picks one daily challenge by rotating through the daily folder once per day, attaches the
    /// user's records, and stores it in ChallengeManager.dailyChallenge.
    /// </summary>
    public Challenge GetDailyChallenge()
    {

        string lang = (LanguageManager.Instance.CurrentlyLoadedCulture.languageCode.StartsWith("zh")) ? "zh" : "en";
        string pathPrefix = "challenges/" + lang + "/daily/";
        
        // An empty daily folder makes the modulo below divide by zero and throw.
        TextAsset[] chalAssetArray = Resources.LoadAll<TextAsset>(pathPrefix);

        // Uses UTC now against a fixed reference date, so the selection changes at UTC midnight,
        // not local midnight.
        TimeSpan dailyDif = DateTime.UtcNow - DateTime.Parse("2018-11-14");
        var dailyNum = (int)dailyDif.TotalDays;
        // Example: with 10 daily assets and 23 whole days elapsed, idx = 23 % 10 = 3, the fourth
        // asset in LoadAll order.
        int idx = dailyNum % chalAssetArray.Length;

        Challenge chal = new Challenge();
        chal.Deserialize(chalAssetArray[idx].bytes);

        string pathPrefix2 = SocialManager.Instance.m_nUserID + "_" + chal.id + "_*";
        string[] fullPaths = Directory.GetFiles(PATH_USER_CHALLENGES, pathPrefix2);
        if (fullPaths.Length > 0)
        {
            foreach (string f in fullPaths)
            {
                FileInfo userFile = new FileInfo(f);
                FileStream reader = userFile.OpenRead();
                UserChallenge info = new UserChallenge();
                byte[] data = new byte[userFile.Length];
                reader.Read(data, 0, data.Length);
                reader.Close();
                info.Deserialize(data);
                chal.userChallenges.Add(info);
            }
            if (fullPaths.Length > 1)
            {
                chal.userChallenges = chal.userChallenges.OrderBy(x => x.createdAt).ToList();
            }
        }
        ChallengeManager.Instance.dailyChallenge = chal;
        return chal;
    }

    /// <summary>
    /// Records a user's progress on a challenge for a design, creating a new record when there is
    /// none or when the design differs. It mirrors the link and status onto the design, attaches an
    /// optional assessment, and saves.
    /// </summary>
    public void UpdateUserChallenge(Challenge challenge,int userId, string designUid, string status,DataModel.DataModelAssessment assessment = null)
    {
        // A new record is added when the current record belongs to another design, so each design
        // gets its own entry and its own file.
        if (challenge.UserChallenge == null || challenge.UserDesignUID != designUid)
        {
            UserChallenge uc = new UserChallenge();
            uc.challengeId = challenge.id;
            uc.userId = userId;
            uc.createdAt = DateTime.Now; 
            challenge.userChallenges.Add(uc);
        }

        // The writes below go through challenge.UserChallenge, so after a new entry is appended
        // they reach whichever entry that property returns.
        challenge.UserChallenge.designUID = designUid;
        challenge.UserChallenge.status = status;
        if( designUid != string.Empty )
        {
            DesignInfo d = DesignManager.Instance.GetDesign(designUid);
            if( d != null )
            {
                d.linkedId = challenge.id;
                d.challengeType = (int)challenge.challengeType;
                d.linkedStatus = status;
                d.linkedTitle = challenge.title;
                // A finished challenge, pass or fail, locks its linked design against further
                // edits.
                if(status=="pass" || status=="fail")
                {
                    d.locked = true;
                }
                d.SaveMetadata(true);
            }
        }

        if (assessment != null)
        {
            challenge.UserChallenge.assessment = assessment;
        }
        // Offline updates are flagged unsynced; online updates keep the record's existing flag.
        if (!SocialManager.Instance.m_bIsConnectedToInternet)
        {
            challenge.UserChallenge.isSynced = false;
        }
        // updatedAt uses local time, matching createdAt above.
        challenge.UserChallenge.updatedAt = DateTime.Now;
        challenge.UserChallenge.Save();
    }

    /// <summary>
    /// Reads one progress file by its exact
    /// "&lt;userId&gt;_&lt;challengeId&gt;_&lt;designUID&gt;.uchl" name; returns null when the file
    /// is absent.
    /// </summary>
    public UserChallenge GetLocalUserChallenge(int userId, int challengeId, string designUID)
    {
        FileInfo userChallengeFile = new FileInfo(PATH_USER_CHALLENGES + userId + "_" + challengeId + "_" + designUID + ".uchl");
        if (userChallengeFile.Exists)
        {
            FileStream reader = userChallengeFile.OpenRead();
            UserChallenge info = new UserChallenge();
            byte[] data = new byte[userChallengeFile.Length];
            reader.Read(data, 0, data.Length);
            reader.Close();
            info.Deserialize(data);
            return info;
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Deletes every progress file whose name carries the given design id after its last
    /// underscore.
    /// </summary>
    public void DeleteUserChallengeWithDesignUid(string designUid)
    {
        // Returns full paths, so LastIndexOf below runs on the whole path, directory included.
        string[] fullPaths = Directory.GetFiles(PATH_USER_CHALLENGES, "*.uchl");
        if (fullPaths.Length > 0)
        {
            foreach (string uchFile in fullPaths)
            {
                int lastUnderscoreIdx = uchFile.LastIndexOf('_');
                // Needs 36 characters after the underscore plus the extension. Example: "3_7_"
                // followed by 36 id characters and ".uchl" passes; a shorter tail is skipped
                // instead of throwing in Substring.
                if (lastUnderscoreIdx != -1 && lastUnderscoreIdx + 36 < uchFile.Length)
                {
                    // Compares exactly 36 characters, so a designUid of any other length never
                    // matches.
                    string designUIDInFile = uchFile.Substring(lastUnderscoreIdx + 1, 36);
                    if (designUIDInFile == designUid)
                    {
                        Debug.Log("deleteing user challenge with design uid " + designUid + " from disk");
                        FileInfo userChallengeFile = new FileInfo(uchFile);
                        userChallengeFile.Delete();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Writes first-run PlayerPrefs defaults. Each key is written only when missing, so later calls
    /// keep earlier values.
    /// </summary>
    public static void SetRunSettings()
    {
        // Auto-login defaults to on (1).
        if (!PlayerPrefs.HasKey("AutoLogin"))
        {
            PlayerPrefs.SetInt("AutoLogin", 1);
        }
        if (!PlayerPrefs.HasKey("DefaultUserPassword"))
        {
            // Derives a per-device string from the device identifier, salted with inserted
            // indices, then hashed with MD5 into 32 lowercase hex characters.
            MD5 md5Hash = new MD5CryptoServiceProvider();
            string device = SystemInfo.deviceUniqueIdentifier;
            // Walks from the end in steps of 3 so earlier insert positions stay valid. Example:
            // "abcdef" becomes "abcdef6" at i=6, "abc3def6" at i=3, then "0abc3def6" at i=0.
            for (int i = device.Length; i >= 0; i -= 3) {
                device = device.Insert(i,i.ToString());
            }
            
            // ASCII encoding turns any non-ASCII character into '?' before hashing.
            byte[] data = System.Text.Encoding.ASCII.GetBytes(device);
            data = md5Hash.ComputeHash(data);
            System.Text.StringBuilder sBuilder = new System.Text.StringBuilder();
            for (int i = 0; i < data.Length; i++) {
                // "x2" gives two lowercase hex digits per byte, so the 16-byte hash becomes 32
                // characters.
                sBuilder.Append(data[i].ToString("x2"));
            }
            PlayerPrefs.SetString("DefaultUserPassword", sBuilder.ToString());
        }        

        // A short readable default password: one of nine animal words plus one digit from 0 to 8,
        // for example "fox4".
        if (!PlayerPrefs.HasKey("DefaultHumanPassword"))
        {
            string[] animalWords = {"cat","dog","wolf","lion","bull","fish","bird","bear","fox"};
            // SecureRandomIndex(9) returns 0..8, so the digit 9 never appears.
            string newPassword = animalWords[SecureRandomIndex(animalWords.Length)] + SecureRandomIndex(9);
            PlayerPrefs.SetString("DefaultHumanPassword", newPassword);
        }
        // Flushes the new keys to disk right away instead of waiting for application quit.
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Returns a value in 0..count-1 from 4 cryptographically random bytes. A count of 0 makes the
    /// modulo throw DivideByZeroException.
    /// </summary>
    static int SecureRandomIndex(int count)
    {
        byte[] bytes = new byte[4];
        using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
        {
            rng.GetBytes(bytes);
        }
        // Reads the bytes as an unsigned 32-bit integer and reduces it modulo count.
        return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)count);
    }

    public void OpenBrowserWindow(string sURL)
    {
        Application.OpenURL(sURL);
    }

    /// <summary>
    /// Opens the native save, open or folder dialog that matches inputType, with a default file
    /// name and extension filter. Completion arrives later through OnFileSelected, which reads
    /// currentInputType and fileName set here.
    /// </summary>
    public IEnumerator ShowFileInput(FileInputType inputType, int objectType = 0)
    {
        // Stored before the dialog opens so the callback knows which branch of
        // FileSelectedCallback to take.
        currentInputType = inputType;

        // Default save name by type: "output.log" for logs, the snapshot texture's name for
        // screenshots, and the title of the design targeted by the current notification for STL
        // and ZIP. Other types fall through to an empty string.
        fileName = inputType == FileInputType.Log ? "output.log" : (inputType == FileInputType.Screenshot ? GetSnapShot.Instance.snapShotTexture.name : (inputType == FileInputType.Stl || inputType == FileInputType.Zip ? DesignManager.Instance.GetDesign(NotificationsManager.Instance.currentlyDisplayedInAppNotification.target_uid).title : string.Empty));

        // An empty name is replaced by a localized default so the save dialog never opens with a
        // blank name.
        if( fileName == string.Empty )
        {
            fileName = SmartLocalization.LanguageManager.Instance.GetTextValue("DetailsPanel31");
        }

        Debug.Log("ShowFileInput " + currentInputType);

        // Screenshot, movie, STL, ZIP, text and log are save dialogs; mesh and video are open
        // dialogs; report asks for a folder.
        if( currentInputType == FileInputType.Screenshot )
        {
            FileBrowser.SaveFilePanel(string.Empty, string.Empty, string.Empty, fileName, new string[]{"png"}, SmartLocalization.LanguageManager.Instance.GetTextValue("ButtonOk"), OnFileSelected);
        }
        else if( currentInputType == FileInputType.MovieCapture )
        {
            FileBrowser.SaveFilePanel(string.Empty, string.Empty, string.Empty, fileName, new string[]{"mp4"}, SmartLocalization.LanguageManager.Instance.GetTextValue("ButtonOk"), OnFileSelected);
        }
        else if (currentInputType == FileInputType.Stl)
        {
            FileBrowser.SaveFilePanel(string.Empty, string.Empty, string.Empty, fileName, new string[]{"stl"}, SmartLocalization.LanguageManager.Instance.GetTextValue("ButtonOk"), OnFileSelected);
        }
        else if (currentInputType == FileInputType.Zip)
        {
            FileBrowser.SaveFilePanel(string.Empty, string.Empty, string.Empty, fileName, new string[]{"zip"}, SmartLocalization.LanguageManager.Instance.GetTextValue("ButtonOk"), OnFileSelected);
        }
        else if (currentInputType == FileInputType.Text)
        {
            FileBrowser.SaveFilePanel(string.Empty, string.Empty, string.Empty, fileName, new string[]{"txt"}, SmartLocalization.LanguageManager.Instance.GetTextValue("ButtonOk"), OnFileSelected);
        }
        else if (currentInputType == FileInputType.Log)
        {
            FileBrowser.SaveFilePanel(string.Empty, string.Empty, string.Empty, fileName, new string[]{"log"}, SmartLocalization.LanguageManager.Instance.GetTextValue("ButtonOk"), OnFileSelected);
        }
        else if( currentInputType == FileInputType.Mesh )
        {
            // The mesh dialog filters to .stl only, but FileSelectedCallback also accepts .svg and
            // .obj paths.
            FileBrowser.OpenFilePanel(string.Empty, string.Empty, new string[]{"stl"}, SmartLocalization.LanguageManager.Instance.GetTextValue("ButtonOk"), OnFileSelected);
        }
        else if( currentInputType == FileInputType.Video )
        {
            FileBrowser.OpenFilePanel(string.Empty, string.Empty, new string[]{"mp4"}, SmartLocalization.LanguageManager.Instance.GetTextValue("ButtonOk"), OnFileSelected);
        }
        else if( currentInputType == FileInputType.Report )
        {
            // Report returns a folder path, passed straight to ReportGenerator.
            FileBrowser.OpenFolderPanel(string.Empty, string.Empty, SmartLocalization.LanguageManager.Instance.GetTextValue("ButtonOk"), OnFileSelected);
        }
        else
        {
            // The fallback covers Photo, Texture and any other type: an image open dialog starting
            // in the user's Pictures folder.
            FileBrowser.OpenFilePanel(string.Empty, Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), new string[]{"png","jpg","jpeg"}, SmartLocalization.LanguageManager.Instance.GetTextValue("ButtonOk"), OnFileSelected);
        }
        // Yields one frame and returns; it does not wait for the dialog, so
        // lastFileBrowserWasSuccessful reflects the result only once OnFileSelected has run.
        yield return null;
    }

    /// <summary>
    /// Single callback for every dialog: a cancel clears the success flag and loading indicator,
    /// otherwise the path goes to the type-specific handler.
    /// </summary>
    private void OnFileSelected(bool canceled, string path)
    {
        if( canceled )
        {
            PickerCancelled();
        }
        else
        {
            FileSelectedCallback(path);
        }
    }

    /// <summary>
    /// Handles a chosen path according to currentInputType. Import types validate the extension and
    /// load; export types add a default extension, write or move the file, and set
    /// lastFileBrowserWasSuccessful. An unrecognised extension counts as a cancel and may show a
    /// popup.
    /// </summary>
    void FileSelectedCallback(string path)
    {
        // Any path shorter than four characters is treated as a cancel.
        if (path.Length < 4)
        {
            PickerCancelled();
        }
        else if (currentInputType == FileInputType.Video)
        {
            // Only the extension is checked; an accepted MP4 gets no further handling in this
            // branch.
            if (!path.ToUpper().EndsWith(".MP4"))
            {
                PickerCancelled();
                LanguageManager lm = SmartLocalization.LanguageManager.Instance;
                PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle46"), lm.GetTextValue("PopupContent33"), lm.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message);
            }
        }
        else if (currentInputType == FileInputType.Mesh)
        {
            // The upper-case comparison makes the extension check case-insensitive.
            if (!path.ToUpper().EndsWith(".SVG") && !path.ToUpper().EndsWith(".STL") && !path.ToUpper().EndsWith(".OBJ"))
            {
                PickerCancelled();
                if (SocialManager.Instance.application == EnuApplication.Maker3D)
                {
                    LanguageManager lm = SmartLocalization.LanguageManager.Instance;
                    PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle50"), lm.GetTextValue("PopupContent35"), lm.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message);
                }
                else
                {
                    PopupManager.Instance.ShowInfoPopup("Load Shape Error", "File is not a valid shape.", "OK", null, string.Empty, PopupType.message);
                }
            }
            else
            {
                string ext = Path.GetExtension(path);
                AnalyticsManager.Instance.LogEvent("Shaper:Import:Success", -1);

                Debug.Log("FileSelectedCallback " + path + " type " + ext);

                // STL and OBJ go to MeshImporter's coroutine; SVG is converted here synchronously.
                if (path.ToUpper().EndsWith(".STL") || path.ToUpper().EndsWith(".OBJ"))
                {
                    StartCoroutine(MeshImporter.Instance.StartMeshUpload(path));
                }
                else
                {
                    // A missing SVG file falls through silently, with no popup and no cancel.
                    FileInfo shapeFile = new FileInfo(path);
                    if (shapeFile.Exists)
                    {
                        // SVG input is capped at 20,000,000 bytes, compared against
                        // FileInfo.Length.
                        if (shapeFile.Length > 20000000)
                        {
                            LanguageManager lm = SmartLocalization.LanguageManager.Instance;
                            PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle45"), lm.GetTextValue("PopupContentFileSizeError"), lm.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message);
                        }
                        else
                        {
                            FileStream reader = shapeFile.OpenRead();
                            byte[] data = new byte[shapeFile.Length];
                            reader.Read(data, 0, data.Length);
                            reader.Close();
                            // fileName must be set before SvgToMesh, which names the temporary
                            // object and the new meshes from it.
                            fileName = Path.GetFileNameWithoutExtension(path);
                            if (string.IsNullOrEmpty(fileName))
                            {
                                fileName = DateTime.Now.ToShortTimeString();
                            }
                            // SVG shapes picked here get the "shaper" tag and go to the drawer
                            // (bIsInDrawer true).
                            SvgToMesh(ref data, new string[] { "shaper" }, true);
                        }
                    }
                }
            }
        }
        else if (currentInputType == FileInputType.Photo || currentInputType == FileInputType.Texture)
        {
            // Extension check is done on the upper-cased extension, so ".Jpg" passes.
            string ext = Path.GetExtension(path).ToUpper();

            Debug.Log("FileSelectedCallback " + path + " extension " + ext);

            // PNG, JPG and JPEG are the only accepted image types; anything else cancels and shows
            // a localized or fixed-English error.
            if (ext != ".PNG" && ext != ".JPG" && ext != ".JPEG")
            {
                PickerCancelled();
                if (SocialManager.Instance.application == EnuApplication.Maker3D)
                {
                    LanguageManager lm = SmartLocalization.LanguageManager.Instance;
                    PopupManager.Instance.ShowInfoPopup(currentInputType == FileInputType.Texture ? lm.GetTextValue("PopupTitle47") : lm.GetTextValue("PopupTitle49"), lm.GetTextValue("PopupContent34"), lm.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message);
                }
                else
                {
                    PopupManager.Instance.ShowInfoPopup(currentInputType == FileInputType.Texture ? "Load Pattern Error" : "Load Photo Error", "File is not a valid texture.", "OK", null, string.Empty, PopupType.message);
                }
            }
            else
            {
                // Loading continues asynchronously through TextureFromFileAtPath, then
                // TextureLoaded or TextureLoadFailed.
                ImagePickerChoseImage(path);
            }
        }
        else if (currentInputType == FileInputType.Text)
        {
            // A path without an extension gets ".txt" appended before writing.
            string ext = Path.GetExtension(path);
            if (ext == null || ext == string.Empty)
            {
                ext = ".txt";
                path += ext;
            }
            ext = ext.ToUpper();

            string userText = this.GetOfflineUserInfoString();
            // Writes the "username, password" lines built from every local user's info file,
            // replacing any existing file.
            File.WriteAllText(path, userText);
            lastFileBrowserWasSuccessful = true;

            // Hides the panel at the current visible index before Explorer opens.
            LoginManager.Instance.teacherPasswordPanel[LoginManager.Instance.visibleIdx].SetActive(false);
            // Opens Windows Explorer rooted at the saved file, converting '/' to '\' for
            // Explorer's argument syntax; this step depends on Windows.
            System.Diagnostics.Process.Start(@"explorer.exe", ("/root,\"" + path + "\"").Replace('/', '\\'));
        }
        else if (currentInputType == FileInputType.Log)
        {
            string ext = Path.GetExtension(path);
            if (ext == null || ext == string.Empty)
            {
                ext = ".log";
                path += ext;
            }
            ext = ext.ToUpper();

            // The log text arrives Base64-encoded and is decoded to UTF-8 before writing.
            string logData = SocialManager.Instance.GetOutputLogData();

            // Invalid Base64 throws here and the file is not written.
            var outputPlainTextBytes = Convert.FromBase64String(logData);
            var outputTextData = System.Text.Encoding.UTF8.GetString(outputPlainTextBytes);

            File.WriteAllText(path, outputTextData);
            lastFileBrowserWasSuccessful = true;
        }
        else if (currentInputType == FileInputType.Screenshot)
        {
            string ext = Path.GetExtension(path);
            if (ext == null || ext == string.Empty)
            {
                ext = ".png";
                path += ext;
            }
            ext = ext.ToUpper();

            // JPG names are allowed, but the bytes written are always PNG-encoded, whatever the
            // extension says.
            if (ext != ".PNG" && ext != ".JPG" && ext != ".JPEG")
            {
                PickerCancelled();
            }
            else
            {
                // OpenWrite does not truncate, so SetLength(0) below is what stops an older,
                // longer file from leaving trailing bytes.
                FileInfo imageFile = new FileInfo(path);
                FileStream writer = imageFile.OpenWrite();
                byte[] textureData = GetSnapShot.Instance.snapShotTexture.EncodeToPNG();
                writer.SetLength(0);
                writer.Flush();
                writer.Write(textureData, 0, textureData.Length);
                writer.Close();
                lastFileBrowserWasSuccessful = true;
            }
        }
        else if (currentInputType == FileInputType.Stl)
        {
            string ext = Path.GetExtension(path);
            if (ext == null || ext == string.Empty)
            {
                ext = ".stl";
                path += ext;
            }
            ext = ext.ToUpper();

            // A name with an extension other than .stl counts as a cancel and nothing is moved.
            if (ext != ".STL")
            {
                PickerCancelled();
            }
            else
            {
                // File.Move throws if the target exists, so any existing file is deleted first to
                // let the user overwrite.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                // Moves, not copies, the notification's generated file, so its original location
                // no longer holds it afterwards.
                File.Move(NotificationsManager.Instance.currentlyDisplayedInAppNotification.location, path);
                NotificationsManager.Instance.CloseNotification();
                lastFileBrowserWasSuccessful = true;
            }
        }
        else if (currentInputType == FileInputType.Zip)
        {
            string ext = Path.GetExtension(path);
            if (ext == null || ext == string.Empty)
            {
                ext = ".zip";
                path += ext;
            }
            ext = ext.ToUpper();

            if (ext != ".ZIP")
            {
                PickerCancelled();
            }
            else
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(NotificationsManager.Instance.currentlyDisplayedInAppNotification.location, path);
                NotificationsManager.Instance.CloseNotification();
                lastFileBrowserWasSuccessful = true;
            }
        }
        else if (currentInputType == FileInputType.MovieCapture)
        {
            string ext = Path.GetExtension(path).ToUpper();

            // Unlike the other save branches, no default extension is appended, so a name without
            // ".mp4" is rejected.
            if (ext != ".MP4")
            {
                PickerCancelled();
            }
            else
            {
                // The move happens only when the recorded movie file still exists; success is
                // reported either way.
                if (!string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(HelpManager.Instance._currentMovie.path) && File.Exists(HelpManager.Instance._currentMovie.path))
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    File.Move(HelpManager.Instance._currentMovie.path, path);
                    HelpManager.Instance._currentMovie.path = path;
                }
                // Set even when no file was moved, so callers see success for a valid .mp4 name
                // alone.
                lastFileBrowserWasSuccessful = true;
            }
        }
        else if (currentInputType == FileInputType.Report)
        {
            // The report branch does not touch lastFileBrowserWasSuccessful, which keeps its
            // previous value.
            ReportGenerator.Instance.GenerateReportAtLocation(path);
        }
     }

    /// <summary>
    /// Cancel handler that hides the indicator and records the cancel. PickerCancelled hides it
    /// again, which is harmless because the reference is already null.
    /// </summary>
    void FileCanceledCallback()
    {
        HideLoadingIndicator();
        PickerCancelled();
    }

    /// <summary>
    /// Creates a full-screen loading popup on the splash popups camera and stores it for
    /// HideLoadingIndicator. Passing false hides its spinner and leaves only the overlay.
    /// </summary>
    public void ShowLoadingIndicator(bool showSpinner = true)
    {
        // A second call replaces the stored reference, and HideLoadingIndicator destroys only the
        // popup stored last.
        loadItemInfoPopup = PopupManager.CreateLoadingIndicator(ReferenceManagerSplash.Instance.popupsCamera.gameObject);
        loadItemInfoPopup.GetComponent<LoadingIndicator>().SetSize(new Vector3(Screen.width, Screen.height, 1));
        if(!showSpinner)
            loadItemInfoPopup.GetComponent<LoadingIndicator>().spinner.gameObject.SetActive(false);
    }

    /// <summary>
    /// Safe to call repeatedly: the null check and reset make extra calls no-ops.
    /// </summary>
    public void HideLoadingIndicator()
    {
        if (loadItemInfoPopup != null)
        {
            Destroy(loadItemInfoPopup);
            loadItemInfoPopup = null;
        }
    }

    public void HideFileInput()
    {
    }

    /// <summary>
    /// Shared failure path: clears the success flag, removes the loading popup and logs a
    /// mesh-import cancel for analytics when the dialog was a mesh import.
    /// </summary>
    void PickerCancelled()
    {
        lastFileBrowserWasSuccessful = false;
        HideLoadingIndicator();
        if( currentInputType == FileInputType.Mesh )
        {
            AnalyticsManager.Instance.LogEvent("Shaper:Import:Cancelled", -1);
        }
    }

    /// <summary>
    /// Marks the pick as successful before loading, so a later decode failure does not clear
    /// lastFileBrowserWasSuccessful.
    /// </summary>
    void ImagePickerChoseImage(string imagePath)
    {
        lastFileBrowserWasSuccessful = true;
        Debug.Log("ImagePickerChoseImage " + imagePath);
		imagePath = imagePath.Replace('/', Path.DirectorySeparatorChar);

        StartCoroutine(TextureFromFileAtPath("file://" + imagePath, new MakerAssets.TextureDelegate(this.TextureLoaded), new MakerAssets.TextureFailedDelegate(this.TextureLoadFailed)));
    }

    /// <summary>
    /// Loads a mesh file from disk into the mesh library. SVG goes through SvgToMesh and any other
    /// extension is parsed as STL under a new GUID. A missing file shows the "File does not exist"
    /// error popup.
    /// </summary>
    public void MeshPickerChoseMesh(string shapePath, bool placeOnZPlane, string[] aTags, bool bIsInDrawer, bool bIsInToyDesignerDrawer)
    {
        // fileName is set first because SvgToMesh and MeshToMesh name the new mesh from it; an
        // empty name falls back to the short local time.
        fileName = Path.GetFileNameWithoutExtension(shapePath);
        if (string.IsNullOrEmpty(fileName))
        {
            fileName = DateTime.Now.ToShortTimeString();
        }
        FileInfo shapeFile = new FileInfo(shapePath);
        if (!shapeFile.Exists)
        {
           // An empty data string makes LoadMeshFromFile show an error popup, here carrying this
           // message.
           LoadMeshFromFile(string.Empty, "File does not exist");
        }
        else
        {
            HideLoadingIndicator();
            FileStream reader = shapeFile.OpenRead();
            byte[] data = new byte[reader.Length];
            reader.Read(data, 0, data.Length);
            reader.Close();
            // Only the suffix "SVG" is tested, upper-cased; every other extension, OBJ included,
            // is parsed as STL.
            if (shapePath.ToUpper().EndsWith("SVG"))
            {
                SvgToMesh(ref data, aTags, bIsInDrawer);
            }
            else
            {
                StlToMesh(SocialManager.Instance.GenerateGUID(), shapePath, ref data, placeOnZPlane, aTags, bIsInDrawer,bIsInToyDesignerDrawer);
            }
        }
    }

    /// <summary>
    /// Loads an image URL with WWW, then calls del with the texture (named after the URL) or
    /// errorDel with the WWW error. The using block disposes the request once either callback
    /// returns.
    /// </summary>
    IEnumerator TextureFromFileAtPath(string filePath, TextureDelegate del, TextureFailedDelegate errorDel)
    {
        using( WWW www = new WWW(filePath) )
        {
            yield return www;

            // errorDel is null-checked here, but the null-texture branch below calls it without a
            // check.
            if (www.error != null)
            {
                if (errorDel != null)
                {
                    errorDel(www.error);
                }
            }
            else
            {
                Texture2D t = www.texture;
				if( t != null )
				{
					// The URL becomes the texture name, which helps when textures are inspected
					// later.
					t.name = filePath;
					del(t);
				}
				else
				{
					errorDel("null texture");
				}
            }
        }
    }

    /// <summary>
    /// Captures a snapshot with the logo, saves it as PNG into PATH_TEXTURES named by title, then
    /// opens a save dialog so the user can export a copy. The completion step advances only after a
    /// successful export.
    /// </summary>
    public IEnumerator SaveImageForSharing(string title)
    {
        // The logo flag stays on only for the capture and is reset right after.
        ShapeManager.Instance.showLogo = true;
        yield return StartCoroutine(ShapeManager.Instance.GetSnapshotAndSave (false, false, true, true, false, null, false));

        ShapeManager.Instance.showLogo = false;

        // An empty title becomes a timestamp in the form year-month-day_hour-minute-second plus
        // AM/PM, on a 12-hour clock.
        if (title == string.Empty)
        {
            title = String.Format("{0:yyyy-MM-dd_hh-mm-ss-tt}", DateTime.Now);
        }

        string imageName = title + ".png";
        // The title goes into the path without Sanitise, so characters invalid in file names make
        // OpenWrite throw.
        string fullPath = PATH_TEXTURES + imageName;

        FileInfo imageFile = new FileInfo(fullPath);
        FileStream writer = imageFile.OpenWrite();

        byte[] textureData = GetSnapShot.Instance.snapShotTexture.EncodeToPNG();
        
        // Truncates any existing file of the same name so no stale bytes remain past the new PNG.
        writer.SetLength(0);
        writer.Flush();
        writer.Write(textureData, 0, textureData.Length);
        writer.Close();

        Debug.Log ("Saved file to " + fullPath);

        // Naming the snapshot after the title makes ShowFileInput offer the title as the default
        // export name.
        GetSnapShot.Instance.snapShotTexture.name = title;

        // Waits only for ShowFileInput's single frame, so the success check below sees the flag as
        // the callback has left it by then.
        yield return StartCoroutine(ShowFileInput(FileInputType.Screenshot,0));

        // Advances the guided steps only when the third shield is still showing, so a step already
        // done is not advanced twice.
        if (lastFileBrowserWasSuccessful && CompleteStepsHandler.Instance.buttonShields[2].activeSelf)
        {
            CompleteStepsHandler.Instance.AdvanceCompleteStep();
        }
        // When the design was opened only to save an image, the load reason is reset and the app
        // navigates back.
        if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.saveImage)
        {
            DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.normal;
            LoginManager.Instance.OnBackButtonClicked();
        }
    }
    
    public IEnumerator ShareVideo()
    {
        yield return null;
    }

    public void ShareStl()
    {
        
    }

    /// <summary>
    /// Receives a loaded image. In Maker3D voxel designs with a live World it is drawn into the
    /// voxel world; otherwise it goes to FinishLoadingTexture.
    /// </summary>
    public void TextureLoaded(Texture2D texture)
    {
        HideLoadingIndicator();

        DesignInfo scene = ShapeManager.Instance.GetDesign();
        Debug.Log("TextureLoaded " + scene);

        // All four conditions must hold; a missing World falls back to the normal texture path.
        if( SocialManager.Instance.application == EnuApplication.Maker3D && scene != null && scene.designType == EnuDesignType.Voxel && Singleton<World>.Instance != null )
        {
            // draw the image to the voxel
            Singleton<World>.Instance.CreateBlockerImage(texture);
        }
        else
        {
            FinishLoadingTexture(texture);
        }
    }

    /// <summary>
    /// Routes a load failure to the error popup by passing empty data. Maker3D shows a fixed
    /// localized message, while the other app shows the error text itself.
    /// </summary>
    public void TextureLoadFailed(string error)
    {
        LoadTextureFromFile(string.Empty, error);
    }

    /// <summary>
    /// A one-argument call binds to this overload rather than the one with the optional parameter,
    /// per C# overload rules.
    /// </summary>
    void LoadTextureFromFile(string stringData)
    {
        LoadTextureFromFile(stringData, string.Empty);
    }

    void LoadTextureFromFile(string stringData, string error = "")
    {
        HideLoadingIndicator();

        // Comparison with string.Empty only; a null stringData would reach Split and throw.
        if (stringData == string.Empty)
        {
            if (SocialManager.Instance.application == EnuApplication.Maker3D)
            {
                LanguageManager lm = SmartLocalization.LanguageManager.Instance;
                PopupManager.Instance.ShowInfoPopup(currentInputType == FileInputType.Texture ? lm.GetTextValue("PopupTitle47") : lm.GetTextValue("PopupTitle49"), lm.GetTextValue("PopupContent34"), lm.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message);
            }
            else
            {
                PopupManager.Instance.ShowInfoPopup(currentInputType == FileInputType.Texture ? "Load Pattern Error" : "Load Photo Error", string.IsNullOrEmpty(error) ? "File is not a valid texture." : error, "OK", null, string.Empty, PopupType.message);
            }
        }
        else
        {
            // Splits on the "?<picto>?" marker; without the marker the whole string is the file
            // name.
            string[] data = stringData.Split(new string[]{"?<picto>?"}, StringSplitOptions.None);
            fileName = data[0];
            // Two parts mean an embedded data URL; the name is stripped of its extension, or
            // replaced by the time when empty.
            if (data.Length > 1)
            {
                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = DateTime.Now.ToShortTimeString();
                }
                else
                {
                    int idx = fileName.LastIndexOf('.');
                    if (idx > 0)
                    {
                        fileName = fileName.Substring(0, idx);
                    }
                }

                // Takes the part after the first comma, as in a "data:...;base64,XXXX" URL. A URL
                // without a comma makes dataUrl[1] throw.
                string[] dataUrl = data[1].Split(new char[] { ',' });
                char[] chars = dataUrl[1].ToCharArray();
                byte[] encryptedData = Convert.FromBase64CharArray(chars, 0, chars.Length);
                LoadTextureFromByteArray(encryptedData);
            }
            else
            {
                // WWW is used synchronously with LoadImageIntoTexture and no yield, so the result
                // depends on the file already being readable.
                Texture2D tex = new Texture2D(0, 0);
                WWW www = new WWW("file:///" + fileName);
                www.LoadImageIntoTexture(tex);
                // Images of 8 pixels or less on either side are rejected as invalid.
                if (tex && tex.width > 8 && tex.height > 8)
                {
                    tex.name = "LoadTextureFromFile " +  fileName + " size: " + tex.width + "x" + tex.height;
                    // Only photos are processed further here; a valid texture of another type is
                    // named but not passed anywhere.
                    if (currentInputType == FileInputType.Photo)
                    {
                        DesignInfo design = DesignManager.Instance.selectedDesign;
                        if (design != null)
                        {
                            // Centre-crops to a square. Example: 800x600 gives minDim 600 and a
                            // start at x = (800-600)*0.5 = 100, y = 0, copying a 600x600 block.
                            int minDim = Math.Min(tex.width, tex.height);
                            // The float products are truncated to int, so odd size differences
                            // shift the crop down and left by half a pixel.
                            Color[] pixelData = tex.GetPixels((int)((tex.width - minDim) * .5f), (int)((tex.height - minDim) * .5f), minDim, minDim);
                            Destroy(tex);
                            // The crop goes into a new RGB24 texture without mipmaps, which drops
                            // any alpha channel.
                            tex = new Texture2D(minDim, minDim, TextureFormat.RGB24, false);
                            tex.SetPixels(pixelData);

                            design.currentPhotoTexture = tex;
                            // The square photo is stored on the selected design and uploaded as
                            // JPG; HandleSocialEvents receives the result.
                            SocialManager.Instance.AddDesignPhoto(design.globalUID, tex.EncodeToJPG(), null, HandleSocialEvents.Instance.gameObject);
                        }
                    }
                }
                else
                {
                    if (SocialManager.Instance.application == EnuApplication.Maker3D)
                    {
                        LanguageManager lm = SmartLocalization.LanguageManager.Instance;
                        PopupManager.Instance.ShowInfoPopup(currentInputType == FileInputType.Texture ? lm.GetTextValue("PopupTitle47") : lm.GetTextValue("PopupTitle49"), lm.GetTextValue("PopupContent11"), lm.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message);
                    }
                    else
                    {
                        PopupManager.Instance.ShowInfoPopup(currentInputType == FileInputType.Texture ? "Load Pattern Error" : "Load Photo Error", "Unknown error has occurred.", "OK", null, string.Empty, PopupType.message);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Decodes PNG or JPG bytes into a texture and hands it on. An image that fails to decode or is
    /// 8 pixels or smaller shows an "invalid texture" popup; an exception shows a generic error
    /// popup.
    /// </summary>
    void LoadTextureFromByteArray(byte[] bytes)
    {
        try
        {
            Texture2D tex = new Texture2D(0, 0);
            // LoadImage resizes the 0x0 texture to the image's own size, so the size check below
            // tests the decoded image.
            if (tex.LoadImage(bytes) && tex.width > 8 && tex.height > 8)
            {
                FinishLoadingTexture(tex);
            }
            else
            {
                if (SocialManager.Instance.application == EnuApplication.Maker3D)
                {
                    LanguageManager lm = SmartLocalization.LanguageManager.Instance;
                    PopupManager.Instance.ShowInfoPopup(currentInputType == FileInputType.Texture ? lm.GetTextValue("PopupTitle47") : lm.GetTextValue("PopupTitle49"), lm.GetTextValue("PopupContent34"), lm.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message);
                }
                else
                {
                    PopupManager.Instance.ShowInfoPopup(currentInputType == FileInputType.Texture ? "Load Pattern Error" : "Load Photo Error", "File is not a valid texture.", "OK", null, string.Empty, PopupType.message);
                }
            }
        }
        catch (Exception)
        {
            // Catches every exception from decoding or from FinishLoadingTexture, so a later
            // failure also ends in the generic popup.
            if (SocialManager.Instance.application == EnuApplication.Maker3D)
            {
                LanguageManager lm = SmartLocalization.LanguageManager.Instance;
                PopupManager.Instance.ShowInfoPopup(currentInputType == FileInputType.Texture ? lm.GetTextValue("PopupTitle47") : lm.GetTextValue("PopupTitle49"), lm.GetTextValue("PopupContent11"), lm.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message);
            }
            else
            {
                PopupManager.Instance.ShowInfoPopup(currentInputType == FileInputType.Texture ? "Load Pattern Error" : "Load Photo Error", "Unknown error has occurred.", "OK", null, string.Empty, PopupType.message);
            }
        }
    }

    /// <summary>
    /// Only Photo input is handled: the image editor opens with the texture. Other input types,
    /// Texture included, do nothing here.
    /// </summary>
    void FinishLoadingTexture(Texture2D tex)
    {
        // The texture is renamed after SetTexture, so the editor sees it under its old name first.
        if (currentInputType == FileInputType.Photo)
        {
            PopupManager.Instance.ShowImageEditor();
            if (ImageEditor.Instance != null)
            {
                ImageEditor.Instance.SetTexture(tex);
            }
            tex.name = "DesignPhoto " + fileName + " size: " + tex.width + "x" + tex.height;
        }
    }

    /// <summary>
    /// A one-argument call binds to this overload, which forwards an empty error text.
    /// </summary>
    void LoadMeshFromFile(string stringData)
    {
        LoadMeshFromFile(stringData, string.Empty);
    }

    /// <summary>
    /// Empty stringData shows a shape-load error, using error when given. Otherwise stringData must
    /// be "name?&lt;picto&gt;?dataURL" with Base64 SVG bytes after the comma, which are converted
    /// through SvgToMesh.
    /// </summary>
    void LoadMeshFromFile(string stringData, string error = "")
    {
        HideLoadingIndicator();

        if (stringData == string.Empty)
        {
            if( SocialManager.Instance.application == EnuApplication.Maker3D )
            {
                LanguageManager lm = SmartLocalization.LanguageManager.Instance;
                PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle50"), string.IsNullOrEmpty(error) ? lm.GetTextValue("PopupContent35") : error, lm.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message);
            }
            else
            {
                PopupManager.Instance.ShowInfoPopup("Load Shape Error", string.IsNullOrEmpty(error) ? "File is not a valid shape." : error, "OK", null, string.Empty, PopupType.message);
            }
        }
        else
        {
            // Without the "?<picto>?" marker, data has one entry and data[1] below throws.
            string[] data = stringData.Split(new string[]{"?<picto>?"}, StringSplitOptions.None);
            fileName = data[0];
            // The name minus its extension becomes fileName, which SvgToMesh uses to name the
            // meshes.
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = DateTime.Now.ToShortTimeString();
            }
            else
            {
                int idx = fileName.LastIndexOf('.');
                if (idx > 0)
                {
                    fileName = fileName.Substring(0, idx);
                }
            }

            // Only the text after the first comma is decoded.
            string[] dataUrl = data[1].Split(new char[]{','});
            char[] chars = dataUrl[1].ToCharArray();
            byte[] encryptedData = Convert.FromBase64CharArray(chars, 0, chars.Length);
            // Shapes from this path get no tags and are marked for the drawer.
            SvgToMesh(ref encryptedData, new string[0], true);
        }
    }

    /// <summary>
    /// Parses STL bytes and passes the first mesh found to MeshToMesh. Later meshes in the file are
    /// ignored, and fileName is reset from path first so the new mesh takes the file's name.
    /// </summary>
    public void StlToMesh(string uid, string path, ref byte[] data, bool placeOnZPlane, string[] aTags, bool bIsInDrawer, bool bIsInToyDesignerDrawer, int userId = -1, bool beenScaled = false, bool isImport = false)
    {
        fileName = Path.GetFileNameWithoutExtension(path);

        // An STL with no meshes leaves m null, and MeshToMesh then throws when it reads mesh.uv.
        Mesh[] meshes = STL.ImportMeshesFromData(data);
		Mesh m = null;
		// The loop breaks on its first pass, so it is the same as taking meshes[0] when the array
		// is not empty.
		foreach( Mesh mesh in meshes )
		{
			if (m == null)
			{
				m = mesh;
				break;
			}
		}

        // keepNormals is passed as false, so STL normals are not stored and are left for later
        // recalculation.
        MeshToMesh(uid, path, m, placeOnZPlane, aTags, bIsInDrawer, bIsInToyDesignerDrawer, userId, beenScaled, false, isImport);
    }

    /// <summary>
    /// Builds a local, public DataModelMesh from a Unity mesh, registers it with SocialManager for
    /// upload, and, for imports, opens a one-shape design with it at once. Non-import calls also
    /// attach thumbnail PNGs found next to the source file.
    /// </summary>
    public void MeshToMesh(string uid, string path, Mesh mesh, bool placeOnZPlane, string[] aTags, bool bIsInDrawer, bool bIsInToyDesignerDrawer, int userId = -1, bool beenScaled = false, bool keepNormals = false, bool isImport = false)
    {
        DataModelMesh meshData = new DataModelMesh();

        meshData.isOnServer = false;
        meshData.uniqueID = uid;
        meshData.meshName = fileName;
        meshData.localisedName = fileName;
        meshData.isPublic = true;
        meshData.meshType = MeshType.Local;

        // Each tag records the current user and the UI language at creation time.
        foreach (string tag in aTags)
        {
            DataModelTag tagData = new DataModelTag();
            tagData.text = tag;
            tagData.userID = SocialManager.Instance.m_nUserID;
            tagData.languageCode = SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode;
            meshData.tagDatas.Add(tagData);
        }

        meshData.isInDrawer = bIsInDrawer;
        meshData.isInToyDesignerDrawer = bIsInToyDesignerDrawer;
        meshData.attachmentPoints = new Vector3[0];
        meshData.attachmentRotations = new Vector3[0];
        meshData.uv = mesh.uv;
        meshData.triangles = mesh.triangles;
        meshData.vertices = mesh.vertices;

		// Normals are copied only on request; otherwise the stored mesh has none.
		if (keepNormals)
		{
			meshData.normals = mesh.normals;
		}

        meshData.isBaseDataLoaded = true;

        // Takes everything from the last '.'; a path without a dot makes Substring(-1) throw.
        string ext = path.Substring(path.LastIndexOf("."));
        Texture2D smallTexture = null;
        Texture2D largeTexture = null;
        // Imports skip thumbnail lookup and build a design right away, so both thumbnails stay
        // null.
        if (isImport)
        {
            ProductCreator.waitingOnAddMesh = true;
            DesignInfo info = new DesignInfo();
            info.globalUID = meshData.uniqueID;
            info.designType = EnuDesignType.Shaper;
            // A single shape at the origin with unit scale, using the new mesh by its id.
            DataModelShape shape = DataModelShape.CreateShape(meshData.uniqueID, string.Empty, Vector3.zero, Vector3.one);
            // Fixed brown colour from RGB bytes 107, 95, 83, set on the "_Color" property.
            shape.SetColor(new Color(107f / 255f, 95f / 255f, 83f / 255f, 1), "_Color", 0);
            info.shapeList.Add(shape);
            MeshManager.Instance.AddMeshData(meshData);
            DesignManager.Instance.ConfigureEditor(info.designType);
            ProductCreator.Instance.LoadDesign(info.GetAnimationLength(), info);
        }
        else
        {
            // Replace swaps every occurrence of the extension text in the path, not only the
            // trailing one. Example: "a.stl" gives "a_smll.png".
            string thumbPath = path.Replace(ext, "_smll.png");
            FileInfo thumbFile = new FileInfo(thumbPath);
            if (thumbFile.Exists)
            {
                FileStream reader = thumbFile.OpenRead();
                byte[] data = new byte[reader.Length];
                reader.Read(data, 0, data.Length);
                reader.Close();
                smallTexture = new Texture2D(2, 2);
                smallTexture.LoadImage(data);
                smallTexture.name = "MeshToMesh small";
            }

            // Same lookup for the large thumbnail, "<stem>_lrg.png".
            thumbPath = path.Replace(ext, "_lrg.png");
            thumbFile = new FileInfo(thumbPath);
            if (thumbFile.Exists)
            {
                FileStream reader = thumbFile.OpenRead();
                byte[] data = new byte[reader.Length];
                reader.Read(data, 0, data.Length);
                reader.Close();
                largeTexture = new Texture2D(2, 2);
                largeTexture.LoadImage(data);
                largeTexture.name = "MeshToMesh large";
            }
        }

        // Tag texts are joined with commas for the upload call, so a comma inside a tag splits it
        // into two on the receiving side.
        List<string> tags = new List<string>();
        foreach (DataModelTag tag in meshData.tagDatas)
        {
            tags.Add(tag.text);
        }

        // Thumbnails are re-encoded as JPG; missing ones go as null. The mesh itself is sent in
        // its base serialized form.
        SocialManager.Instance.AddMesh(meshData.uniqueID, meshData.meshName, meshData.localisedDescription, meshData.cost, meshData.isPublic, meshData.isInDrawer, meshData.isInToyDesignerDrawer, meshData.isInVoxelDrawer, meshData.meshType, string.Join(",", tags.ToArray()), meshData.DoSerializeBase(), smallTexture != null ? smallTexture.EncodeToJPG() : null, largeTexture != null ? largeTexture.EncodeToJPG() : null, false, userId, beenScaled, isImport, SocialManager.Instance.gameObject);
    }

    /// <summary>
    /// Parses SVG text with RageSvgIn on a temporary object. One spline becomes a single mesh added
    /// at the origin. Several splines become one mesh each, coloured from the SVG fill or outline
    /// and laid out relative to their combined bounds. The temporary object is destroyed at the end
    /// in every case.
    /// </summary>
    void SvgToMesh(ref byte[] data, string[] aTags, bool bIsInDrawer)
    {
        // The temporary object is named after fileName, so fileName must be set before this call.
        GameObject tempObject = new GameObject(fileName);
		tempObject.transform.localScale = Vector3.one;
        RageSvgIn svgIn = tempObject.AddComponent<RageSvgIn>();
        svgIn.AntialiasWidth = 0f; // have to disable antialiasing in order for the texture to be packed, since its only based on the mesh
        // Encoding.Default decodes with the platform's default code page, so non-ASCII SVG text
        // can decode differently across platforms.
        string content = System.Text.Encoding.Default.GetString(data);
        // ImportData returning false skips straight to the "could not load" popup; zero splines
        // after a successful import shows nothing.
        if (svgIn.ImportData(ref content))
        {
            PopupManager.SetLayer(tempObject,1);
            // Splines are searched in the object's children, which the importer creates.
            RageSpline[] splines = tempObject.GetComponentsInChildren<RageSpline>();
            if (splines.Length > 0)
            {
                // The single-spline path keeps tags and honours bIsInDrawer; the multi-spline path
                // below skips tags and adds every shape to the drawer.
                if (splines.Length == 1)
                {
                    DataModelMesh meshData = new DataModelMesh();

                    meshData.isOnServer = false;
                    meshData.isInDrawer = bIsInDrawer;
                    meshData.uniqueID = SocialManager.Instance.GenerateGUID();
                    meshData.meshName = fileName;
                    meshData.isBaseDataLoaded = true;
                    // Local time marks the mesh as freshly modified.
                    meshData.modificationDate = DateTime.Now;

                    foreach (string tag in aTags)
                    {
                        DataModelTag tagData = new DataModelTag();
                        tagData.text = tag;
                        tagData.userID = SocialManager.Instance.m_nUserID;
                        tagData.languageCode = SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode;
                        meshData.tagDatas.Add(tagData);
                    }

                    // Registered before its geometry is filled in; the fields set below reach the
                    // same object.
                    MeshManager.Instance.AddMeshData(meshData);

                    RageSpline spline = splines[0];

                    meshData.isFilled = spline.GetFill() != RageSpline.Fill.None;
                    meshData.vertexCount = spline.GetVertexCount();

                    // Vertices are converted to world space, so the spline's transform is baked
                    // into the mesh.
                    meshData.vertices = new Vector3[spline.rageMeshVerts.Length];
                    for (int j = 0; j < spline.rageMeshVerts.Length; j++)
                    {
                        meshData.vertices[j] = spline.transform.TransformPoint(spline.rageMeshVerts[j]);
                    }
                    // UVs start zeroed and are filled by UVGeneratingAndMeshShrink together with
                    // the vertex shrink.
                    meshData.uv = new Vector2[meshData.vertices.Length];

                    meshData.triangles = new int[spline.rageMeshTris.Length];
                    for (int j = 0; j < spline.rageMeshTris.Length; j++)
                    {
                        meshData.triangles[j] = spline.rageMeshTris[j];
                    }

                    // Spline control data is kept so the shape can be edited as a spline later.
                    RageSplinePoint[] points = spline.spline.points;
                    meshData.points = new Vector3[points.Length];
                    // Two controls per point, stored as [in, out]: point j uses controls[2j] and
                    // controls[2j+1].
                    meshData.controls = new Vector3[points.Length * 2];
                    meshData.natural = new bool[points.Length];
                    for (int j = 0; j < points.Length; j++)
                    {
                        RageSplinePoint point = points[j];
                        meshData.points[j] = point.point;
                        meshData.controls[j * 2] = point.inCtrl;
                        meshData.controls[j * 2 + 1] = point.outCtrl;
                        meshData.natural[j] = point.natural;
                    }

                    // A spline with extrude depth above zero is treated as extruded when
                    // generating UVs.
                    RuntimeEditor.UVGeneratingAndMeshShrink(ref meshData.vertices, ref meshData.uv, spline.extrudeDepth > 0 ? true : false);

                    meshData.ExtractOutlinePoints();
                    // Outline points are extracted first so they are included in what Save writes.
                    meshData.Save(true, true,false,false);

                    // Drawer addition depends on the caller's flag in this single-shape branch
                    // only.
                    if (bIsInDrawer)
                    {
                        PopulateAssets.Instance.AddNewShape(meshData.uniqueID);
                    }
                    
                    // Adds the new shape at the origin and selects it.
                    ShapeManager.Instance.AddAndSelectShape(Vector3.zero, meshData.uniqueID, true, false, false);
                    ShapeExplorer.Instance.Close();
                    
                    if (SocialManager.Instance.application == EnuApplication.Maker3D)
                    {
                        LanguageManager lm = SmartLocalization.LanguageManager.Instance;
                        PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle52"), lm.GetTextValue("PopupContent37"), lm.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message);
                    }
                    else
                    {
                        PopupManager.Instance.ShowInfoPopup("Import New Shape", "New shape has been added to your drawer.", "OK", null, string.Empty, PopupType.message);
                    }
                }
                else
                {
                    // Sorted by descending z so the frontmost spline is processed first.
                    List<RageSpline> orderedSplines = new List<RageSpline>(splines);
                    // Compares g2 to g1 to reverse the order: larger z comes first.
                    orderedSplines.Sort(delegate(RageSpline g1, RageSpline g2){
                        return g2.transform.position.z.CompareTo(g1.transform.position.z);
                    });

                    // Selection is cleared so that selectedShapes[0] after each AddAndSelectShape
                    // is the newly added shape.
                    ShapeManager.Instance.selectedShapes.Clear();

                    List<GameObject> newObjects = new List<GameObject>();
                    Bounds[] bounds = new Bounds[splines.Length];
                    // Shapes are first placed at (100,100,0), then scaled and moved below relative
                    // to that point.
                    Vector3 pos = new Vector3(100, 100, 0);

                    for( int j = 0; j < orderedSplines.Count; j++ )
                    {
                        DataModelMesh meshData = new DataModelMesh();
                        
                        meshData.isOnServer = false;
                        meshData.uniqueID = SocialManager.Instance.GenerateGUID();
                        // The index suffix keeps names unique within one import: "name0", "name1"
                        // and so on.
                        meshData.meshName = fileName + j;
                        meshData.isBaseDataLoaded = true;
                        meshData.modificationDate = DateTime.Now;
                        
                        // These meshes get no tags and no drawer flag, unlike the single-spline
                        // path.
                        MeshManager.Instance.AddMeshData(meshData);

                        RageSpline spline = orderedSplines[j];
                        
                        meshData.isFilled = spline.GetFill() != RageSpline.Fill.None;
                        meshData.vertexCount = spline.GetVertexCount();
                        
                        meshData.vertices = new Vector3[spline.rageMeshVerts.Length];
                        for (int k = 0; k < spline.rageMeshVerts.Length; k++)
                        {
                            meshData.vertices[k] = spline.transform.TransformPoint(spline.rageMeshVerts[k]);
                        }
                        meshData.uv = new Vector2[meshData.vertices.Length];
                        
                        meshData.triangles = new int[spline.rageMeshTris.Length];
                        for (int k = 0; k < spline.rageMeshTris.Length; k++)
                        {
                            meshData.triangles[k] = spline.rageMeshTris[k];
                        }
                        
                        RageSplinePoint[] points = spline.spline.points;
                        meshData.points = new Vector3[points.Length];
                        meshData.controls = new Vector3[points.Length * 2];
                        meshData.natural = new bool[points.Length];
                        for (int k = 0; k < points.Length; k++)
                        {
                            RageSplinePoint point = points[k];
                            meshData.points[k] = point.point;
                            meshData.controls[k * 2] = point.inCtrl;
                            meshData.controls[k * 2 + 1] = point.outCtrl;
                            meshData.natural[k] = point.natural;
                        }
                        
                        // The extra true argument asks for the mesh bounds, which the layout step
                        // below uses.
                        Bounds shapeBounds = RuntimeEditor.UVGeneratingAndMeshShrink(ref meshData.vertices, ref meshData.uv, spline.extrudeDepth > 0 ? true : false, true);
                        bounds[j] = shapeBounds;
                        
                        meshData.ExtractOutlinePoints();
                        meshData.Save(true, true, false, false);
                        
                        // Every shape from a multi-spline SVG goes into the drawer, whatever
                        // bIsInDrawer says.
                        PopulateAssets.Instance.AddNewShape(meshData.uniqueID);

                        ShapeManager.Instance.AddAndSelectShape(pos, meshData.uniqueID, true, false, false);
                        // Relies on AddAndSelectShape putting the new shape at index 0 of the
                        // selection.
                        GameObject newObj = ShapeManager.Instance.selectedShapes[0];
                        newObjects.Add(newObj);

                        // Gradient fills set both colour slots, solid fills set one, and unfilled
                        // splines take the first outline colour.
                        if (meshData.isFilled)
                        {
                            if (spline.GetFill() == RageSpline.Fill.Solid)
                            {
                                newObj.GetComponent<ViewShape>().SetColor("_Color", spline.GetFillColor1(), 0f, true);
                            }
                            else
                            {
                                newObj.GetComponent<ViewShape>().SetColor("_Color", spline.GetFillColor1(), 0f, true);
                                newObj.GetComponent<ViewShape>().SetColor("_Color2", spline.GetFillColor2(), 0f, true);
                            }
                        }
                        else
                        {
                            newObj.GetComponent<ViewShape>().SetColor("_Color", spline.GetOutlineColor1(), 0f, true);
                        }
                        // The new shape is added back to the selection so the whole set stays
                        // selected until layout.
                        ShapeManager.Instance.selectedShapes.Add(newObj);
                    }

                    // The union of all shape bounds; each shape's size and offset are measured
                    // against it.
                    Bounds combined = bounds[0];
                    for (int j = 1; j < bounds.Length; j++)
                    {
                        combined.Encapsulate(bounds[j]);
                    }


                    // The larger side of the union normalises both scale and offset.
                    float combinedSize = Mathf.Max(combined.size.x, combined.size.y);
                    for( int j = 0; j < newObjects.Count; j++)
                    {
                        Bounds b = bounds[j];
                        float shapeSize = Mathf.Max(b.size.x, b.size.y);
                        // Example: union 10 wide centred at x=0 and a shape 5 wide centred at
                        // x=2.5 give scale 0.5 and dx = 20 * 2.5 / 10 = 5, so the group spans
                        // about 20 units.
                        float scale = shapeSize / combinedSize;
                        // The offset is scaled to that same 20-unit span, so relative placement is
                        // kept after the shapes are resized.
                        float dx = (20f * ((b.center.x - combined.center.x) / combinedSize) );
                        float dy = (20f * (b.center.y - combined.center.y) / combinedSize );
                        ViewShape vs = newObjects[j].GetComponent<ViewShape>();

                        // A zero-size union yields 0/0 = NaN, and such shapes keep their original
                        // placement.
                        if (!float.IsNaN (scale)) {
							vs.Scale (pos, new Vector3 (scale, scale, 1), true, ShapeManager.Instance.CurrentTime);
							vs.Move (new Vector3 (dx, dy, 0f) - pos, ShapeManager.Instance.CurrentTime, true);
						}

						// Each shape is made the sole selection before ResetRaise so the reset
						// applies to it alone.
						ShapeManager.Instance.selectedShapes.Clear ();
						ShapeManager.Instance.selectedShapes.Add (newObjects [j]);
						ShapeManager.Instance.ResetRaise (true);
                    }
                    
                    ShapeExplorer.Instance.Close();
                    
                    if (SocialManager.Instance.application == EnuApplication.Maker3D)
                    {
                        LanguageManager lm = SmartLocalization.LanguageManager.Instance;
                        PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle52"), lm.GetTextValue("PopupContent37"), lm.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message);
                    }
                    else
                    {
                        PopupManager.Instance.ShowInfoPopup("Import New Shape", "New shape has been added to your drawer.", "OK", null, string.Empty, PopupType.message);
                    }
                }
            }
        }
        else
        {
            if (SocialManager.Instance.application == EnuApplication.Maker3D)
            {
                LanguageManager lm = SmartLocalization.LanguageManager.Instance;
                PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle50"), lm.GetTextValue("PopupContent39"), lm.GetTextValue("ButtonOk"), null, string.Empty, PopupType.message);
            }
            else
            {
                PopupManager.Instance.ShowInfoPopup("Load Shape Error", "Could not load the shape data.", "OK", null, string.Empty, PopupType.message);
            }
        }
        // Destroy runs on success and failure alike, so the importer's temporary scene objects
        // never remain.
        Destroy(tempObject);
    }

    #region File path stuff

    /// <summary>
    /// Loads all our local designs from local file system
    /// </summary>
    /// <returns></returns>
    public IEnumerator LoadLocalDesigns()
    {
        // Reads each "*.psv" file under PATH_DESIGNS into a DesignInfo, skipping unreadable or
        // undeserializable ones. It yields roughly every 20 ms (200000 ticks of 100 ns) to keep
        // frames smooth. The list replaces DesignManager.localDesignList only at the end.
        List<DesignInfo> canvasSaveInfo = new List<DesignInfo>();
        DirectoryInfo dI = new DirectoryInfo(PATH_DESIGNS);
        // Only the top level of the designs folder is searched.
        FileInfo[] files = dI.GetFiles("*.psv");
        long time = DateTime.Now.Ticks;
        foreach (FileInfo file in files)
        {
            byte[] data = null;
            try
            {
                FileStream reader = file.OpenRead();
                data = new byte[file.Length];
                reader.Read(data, 0, data.Length);
                reader.Close();
            }
            catch (Exception ex)
            {
                Debug.Log("Error reading file " + file.FullName + " exception " + ex.ToString());
            }

            // A read exception leaves data null and the file is skipped after logging.
            if (data == null) 
            {
                continue;
            }
            DesignInfo canvasInfo = new DesignInfo();
            // A failed deserialize is logged and skipped, so a corrupt file does not stop the
            // rest.
            if (!canvasInfo.Deserialize(data))
            {
                Debug.Log("Deserializing challenge " + file.FullName + " failed");
                continue;
            }
            // A design that reports loaded data but has no shapes, doodle, other data or hero data
            // is flagged as not loaded, so it is loaded again from its full data later.
            if (canvasInfo.isDataLoaded && canvasInfo.shapeList.Count == 0 && canvasInfo.doodleData == null && canvasInfo.otherData == string.Empty && canvasInfo.heroData == null)
            {
                canvasInfo.isDataLoaded = false;
            }
            canvasSaveInfo.Add(canvasInfo);
            // Ticks measure wall time, so each frame spends about 20 ms here before yielding.
            if (DateTime.Now.Ticks - time > 200000)
            {
                yield return null;
                time = DateTime.Now.Ticks;
            }
        }
        // Until this line runs, readers of localDesignList still see the previous list.
        DesignManager.Instance.localDesignList = canvasSaveInfo;
    }

	/// <summary>
	/// Lists file names, without paths, in the root of persistentDataPath, not in the per-user
	/// folders. Primary meshes match "*.svg" and every other type matches "*.stl".
	/// </summary>
	public void GetListOfLocalMeshesToImport(DataModel.MeshType meshType, out string[] fileNames)
	{
		DirectoryInfo dI = new DirectoryInfo(Application.persistentDataPath);
		FileInfo[] files;

		if( meshType == DataModel.MeshType.Primary )
		{
			files = dI.GetFiles("*.svg");
		}
		else
		{
			files = dI.GetFiles("*.stl");
		}

		fileNames = new string[files.Length];
		for (int i = 0; i < files.Length; i++ )
		{
			fileNames[i] = files[i].Name;
		}
	}

    /// <summary>
    /// Reads each "*.mshmeta" metadata file under PATH_MESHES, using the same 20 ms yield slicing
    /// as LoadLocalDesigns, and replaces MeshManager.localMeshList at the end.
    /// </summary>
    public IEnumerator LoadLocalMeshes()
    {
        List<DataModelMesh> savedMeshList = new List<DataModelMesh>();
        List<string> savedMeshUids = new List<string>();

        // Only metadata is read; geometry stays on disk until needed.
        DirectoryInfo dI = new DirectoryInfo(PATH_MESHES);
        FileInfo[] metadataFiles = dI.GetFiles("*.mshmeta");
        // With no local metadata, the last mesh-info update marker is cleared, presumably to force
        // a full refresh from the server.
        if (metadataFiles.Length == 0)
        {
            PlayerPrefs.SetString("LastMeshInfoUpdateForCurrentUser", string.Empty);
        }

        long time = DateTime.Now.Ticks;
        foreach (FileInfo f in metadataFiles)
        {
            FileStream reader = f.OpenRead();
            DataModelMesh mesh = new DataModelMesh();
            byte[] data = new byte[f.Length];
            reader.Read(data, 0, data.Length);
            reader.Close();
            mesh.DoDeserializeMetadata(data);

            savedMeshList.Add(mesh);
            savedMeshUids.Add(mesh.uniqueID);
            // There is no try/catch in this loop, so a bad file throws and ends the coroutine
            // before the list is assigned.
            if (DateTime.Now.Ticks - time > 200000)
            {
                yield return null;
                time = DateTime.Now.Ticks;
            }
        }
		// The list is replaced once, after every file has been read.
		MeshManager.Instance.localMeshList = savedMeshList;
	}
    
    /// <summary>
    /// Delete all content associated with the canvas
    /// </summary>
    /// <param name="canvasInfo"></param>
    public void DeleteCanvas(DesignInfo canvasInfo)
    {
		// Image-maker mode keeps its designs, so deletion is skipped.
		if( SocialManager.Instance.isImageMaker )
		{
			return;
		}

        // Removes the four thumbnail and preview image variants stored beside the design, named by
        // its globalUID.
        FileInfo thumbFile = new FileInfo(PATH_DESIGNS + canvasInfo.globalUID + "_thumb.png");
        if (thumbFile.Exists)
        {
            thumbFile.Delete();
        }
        
        thumbFile = new FileInfo(PATH_DESIGNS + canvasInfo.globalUID + "_thumb.jpg");
        if (thumbFile.Exists)
        {
            thumbFile.Delete();
        }
        
        thumbFile = new FileInfo(PATH_DESIGNS + canvasInfo.globalUID + ".png");
        if (thumbFile.Exists)
        {
            thumbFile.Delete();
        }
        
        thumbFile = new FileInfo(PATH_DESIGNS + canvasInfo.globalUID + ".jpg");
        if (thumbFile.Exists)
        {
            thumbFile.Delete();
        }

        // A design with an explicit fileName is deleted at that path; otherwise the default
        // "<globalUID>.psv" under PATH_DESIGNS is used.
        FileInfo canvasFile = new FileInfo(string.IsNullOrEmpty(canvasInfo.fileName) ? PATH_DESIGNS + canvasInfo.globalUID + ".psv" : canvasInfo.fileName);
        if (canvasFile.Exists)
        {
            canvasFile.Delete();
        }
    }

    #endregion

    /// <summary>
    /// Entry point for an image path delivered from outside the dialogs; an empty path counts as a
    /// cancel.
    /// </summary>
    public void ReceiveImagePath(string path)
    {
        if (path == string.Empty)
        {
            PickerCancelled();
        }
        else
        {
            ImagePickerChoseImage(path);
        }
    }

    /// <summary>
    /// One user folder parsed by GetLocalUsers from its "name_password_id" name; rootPath is that
    /// folder's full path with a trailing slash.
    /// </summary>
    public struct LocalUser
    {
        public string username;
        public string password;
        public int id;
        public string rootPath;

        public LocalUser(string userName,string userPassword, int userId, string userRootPath)
        {
            username = userName;
            password = userPassword;
            id = userId;
            rootPath = userRootPath;
        }
    }

}
