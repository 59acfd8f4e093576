/*
 * Sends the account and login requests to the server and turns the raw answers into dictionaries
 * that reach their receivers on the main thread. Each request method fills a WWWForm and starts
 * the PerformQuery coroutine. PerformQuery sends it through BestHTTP when a proxy is on, or
 * through Unity's WWW otherwise, and retries on failure. Answers are queued in _repliesPending as
 * ReplyToProcess objects and parsed by PrepareReply, usually on a worker thread. Update then hands
 * one completed reply per frame to HandleReply. Uploads are listed in uploadRequests so LateUpdate
 * can drive a shared progress bar, and SetProxyInfo switches transports and restarts the
 * connection test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Firebase.Auth;
using Pathfinding.Serialization.JsonFx;
using BestHTTP;
using UnityEngine;
using UnityEngine.UI;
using Tasks = System.Threading.Tasks;
using SmartLocalization;
using DataModel;


public partial class SocialManager : MonoBehaviour 
{
    public void SetProxyInfo(bool enabled, string host, string port, string username, string password, bool checkForNewConnection = true, bool showFeedback = true)
    {
        // PrepareReply also reads _useWWW when it runs, so replies already queued are parsed under
        // the new value.
        _useWWW = !enabled;

        PlayerPrefs.SetInt("proxyEnabled", (enabled == true) ? 1 : 0);
        // When disabled, only proxyEnabled changes; the stored host, port and credentials stay in
        // PlayerPrefs.
        if (enabled)
        {
            string domain = string.Empty;
            string user = username;
            string[]arr = username.Split(new string[]{ "\\" }, System.StringSplitOptions.RemoveEmptyEntries);
            if (arr.Length > 1)
            {
                domain = arr[0];
                user = arr[1];
            }

            if (host.EndsWith(".pac"))
            {
                StartCoroutine(SetProxyInfoFromPacFile(host, username, password, checkForNewConnection, showFeedback));
                return;
            }
            else
            {
                PlayerPrefs.SetString("proxyUsername", user);
                PlayerPrefs.SetString("proxyPassword", password);
                PlayerPrefs.SetString("proxyDomain", domain);
                PlayerPrefs.SetString("proxyHost", host);
                PlayerPrefs.SetString("proxyPort", port);
                PlayerPrefs.SetInt("proxyDetailsEnteredManually", 1);
                // A manually entered proxy turns HTTPS checking back on, both live and in
                // PlayerPrefs. It also sets the ignore-HTTPS and workaround tried flags back to
                // their untried state.
                HTTPRequest.IgnoreHTTPS = false;
                PlayerPrefs.SetInt("IgnoreHTTPS", 0);
                proxyIgnoreHTTPSTried = false;
                proxyWorkaroundTried = false;
            }
        }

        if (checkForNewConnection)
        {
            // The app is marked as disconnected before TestConnection runs, so connectivity is
            // decided by the new test rather than by the old state. m_bAbortConnectionTest is
            // cleared first so that an earlier abort does not stop this test.
            m_bIsConnectedToInternet = false;
            m_bRetryingProxyConnection = true;
            LoginManager.Instance.ShowLoadingIndicator();
            SetForcedOfflineMode(false, showFeedback);
            m_bAbortConnectionTest = false;
            StartCoroutine(TestConnection(m_sApplicationServerAddress, false));
        }
    }
    public void GetWifiName()
    {
    }
    /// <summary>
    /// Null is treated as an empty name, so a lost network and an unnamed one compare equal.
    /// PrinterManager is told only when the name differs from the last one stored. For example,
    /// going from a named network to null counts as a switch, while two nulls in a row do not.
    /// </summary>
    public void OnGotWifiName(string wifiName)
    {
        Debug.Log("OnGotWifiName: "+wifiName);
        if (wifiName == null)
        {
            wifiName = string.Empty;
        }

        if (currentWifiName != wifiName)
        {
            PrinterManager.Instance.SwitchedWifiNetwork();
        }

        currentWifiName = wifiName;
    }
    /// <summary>
    /// Delivers at most one reply per frame: the first reply that PrepareReply has marked complete
    /// and that is not yet being handled. Setting processing before HandleReply stops the same
    /// reply from being picked again while it is still in the list. The loop walks a ToArray copy
    /// because worker threads and HandleReply can change _repliesPending meanwhile. Nothing is
    /// delivered until ReferenceManagerStart exists.
    /// </summary>
    void Update()
    {
        if (_repliesPending.Count > 0 && ReferenceManagerStart.Instance != null)
        {
            foreach (ReplyToProcess r in _repliesPending.ToArray())
            {
                if (r.complete && !r.processing)
                {
                    r.processing = true;
                    HandleReply(r.id, string.Empty, null, string.Empty);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Moves the shared upload bar to the lowest progress among uploads that have started and have
    /// no error. lowest starts at 2, above any progress value. If no upload qualifies it stays at 2
    /// and the bar is left unchanged.
    /// </summary>
    void LateUpdate()
    {
        if (progressBar != null)
        {
            if (numberOfRunningUploads > 0)
            {
                float lowest = 2f;
                foreach (WWW www in uploadRequests)
                {
                    if (www != null)
                    {
                        if (www.error == null && www.uploadProgress > 0 && www.uploadProgress < lowest)
                        {
                            lowest = www.progress;
                        }
                    }
                }
                if (lowest < 2f && lowest != progressBar.sliderValue)
                {
                    progressBar.sliderValue = lowest;
                }
            }
            else
            {
                // This runs only when no upload is counted as running, so no HandleWWWProgress
                // loop still needs its slot. Clearing the list also starts the slot indexes from
                // zero again for the next batch.
                progressBar.DeleteMe();
                progressBar = null;
                numberOfRunningUploads = 0;
                uploadRequests.Clear();
            }
        }
    }

    /// <summary>
    /// Sends one server request and retries until it connects or gives up. retries counts extra
    /// sends: the default 3 allows four, trace 1&lt;=3, 2&lt;=3, 3&lt;=3 then 4&gt;3 aborts, and 0
    /// means a single send. Every exit queues a ReplyToProcess for PrepareReply and Update, with
    /// two exceptions. A request skipped while logged out and a cancelled mesh upload queue
    /// nothing. wwwTimeout only applies to the WWW transport.
    /// </summary>
    private IEnumerator PerformQuery(string sUrl, WWWForm sQuery, string sMethod, GameObject pReceiver, float wwwTimeout = 20, int retries = 3, string clientData = null, Dictionary<string, string>headers = null)
    {
        if (sQuery != null)
        {
            // lastQuery keeps the decoded form body. sQuery is null for header-only calls such as
            // the OAuth request.
            lastQuery = Encoding.UTF8.GetString(sQuery.data);
        }

        // Requests to this host get a query string of the form ?<version>-<user id>-<method>.
        if (sUrl.Contains("designservice.example"))
        {
            sUrl += "?"+appVersion+"-"+m_nUserID+"-"+sMethod;
        }

        int connectionAttempts = 0;
        bool connected = false;
        bool aborted = false;
        while (!connected && !aborted)
        {
            if (!isImageMaker)
            {
                // Outside the image maker, a request made while logged out is dropped unless it is
                // a login method or the teacher pin check. The loop breaks before anything is
                // sent, so the receiver gets no reply.
                if (!m_bIsLoggedIn && !IsValidLoginMethod(sMethod) && sMethod != "CheckTeacherPin")
                {
                    // No reply will come back to close the editor's loading indicators, so a
                    // design-data request closes them here and shows a message instead.
                    if (sMethod == "GetDesignData")
                    {
                        // special case
                        LanguageManager languageManager = LanguageManager.Instance;
                        PopupManager.Instance.ShowInfoPopup(languageManager.GetTextValue("PopupTitle42"),
                            languageManager.GetTextValue("PopupContent8"), languageManager.GetTextValue("ButtonOk"),
                            null, string.Empty, PopupType.message, string.Empty, string.Empty);
                        DesignManager.Instance.LeaveEditor(false, false, true, false, null, false, false, false);
                        SelectedGalleryItem.Instance.HideFullScreenLoadingIndicator();
                        DesignManager.Instance.HideLoadingIndicator();
                    }
                    Debug.Log("Ignoring request "+sMethod+" - not logged in");
                    break;
                }
            }
            // In single-request mode, which is set when the server reports a missing method field,
            // queries wait here for each other. requestInProgress is shared by every running
            // PerformQuery coroutine, so only one request is on the wire at a time.
            while (singleRequestMode && requestInProgress)
            {
                yield return null;
            }
            requestInProgress = true;
            connectionAttempts++;
            // Each resend adds a distinct field holding Time.time, for example connectionAttempt2
            // on the first retry, so every resend's body differs. This needs sQuery to be non-null
            // whenever retries is above zero.
            if (connectionAttempts > 1)
            {
                sQuery.AddField("connectionAttempt"+connectionAttempts, Time.time.ToString());
                Debug.Log(DateTime.Now.ToString("HH:mm:ss") + " - Retry " + (connectionAttempts - 1) + " - PerformQuery method " + sMethod);
            }

            m_fLastQueryTime = Time.time;
            string id = string.Empty;
            if (!_useWWW)
            {
                sUrl += "-"+m_fLastQueryTime;
                BestHTTP.HTTPRequest request = new BestHTTP.HTTPRequest(new Uri(sUrl), BestHTTP.HTTPMethods.Post);
                request.SetFields(sQuery);
                request.IsKeepAlive = false;
                request.UseStreaming = false;
                request.Send();
                // Yielding the request as a coroutine waits until BestHTTP has finished it.
                yield return StartCoroutine(request);

                // The status comes from the response, else from the proxy's response, else 0 when
                // neither exists. A 0 falls into the retry branch.
                int statusCode = (request.Response != null) ? request.Response.StatusCode : (request.ProxyResponse != null) ? request.ProxyResponse.StatusCode : 0;
                // Codes 200 through 298 count as success.
                if (statusCode >= 200 && statusCode < 299)
                {
                    string responseData = (request.Response != null) ? request.Response.DataAsText : request.ProxyResponse.DataAsText;
                    id = GenerateGUID();
                    ReplyToProcess reply = new ReplyToProcess(id, sMethod, responseData, pReceiver, clientData, false, false);
                    _repliesPending.Add(reply);
                    // PrepareReply looks the reply up by id, so the reply must be in
                    // _repliesPending before the thread starts, as done above. Update only picks
                    // it up once the thread marks it complete.
                    Thread prepareThread = new Thread(() => {
                        PrepareReply(id);
                    });
                    prepareThread.Start();
                    connected = true;
                }
                else if (connectionAttempts <= retries)
                {
                    yield return null;
                }
                else
                {
                    // When retries run out, the reply carries null data. PrepareReply turns that
                    // into the no-network result while the BestHTTP transport is in use.
                    aborted = true;
                    id = GenerateGUID();
                    ReplyToProcess reply = new ReplyToProcess(id, sMethod, null, pReceiver, clientData, false, false);
                    _repliesPending.Add(reply);
                }
            }
            else
            {
                WWW www = null;
                // With headers given, the raw form bytes are posted, or no body at all when sQuery
                // is null, as in the OAuth request.
                if (headers == null)
                {
                    www = new WWW(sUrl, sQuery);
                }
                else
                {
                    www = new WWW(sUrl, sQuery != null ? sQuery.data : null, headers);
                }
                // Level, texture, video and photo uploads drive the shared progress bar. Mesh
                // validation uploads report their progress through MeshImporter instead.
                if (sMethod == "AddLevelWithSnapshot" || sMethod == "AddTexture" || sMethod == "AddVideo" || sMethod == "AddDesignPhoto")
                {
                    StartCoroutine(HandleWWWProgress(www, sMethod));
                }
                else if (sMethod == "UploadMeshForValidation")
                {
                    #pragma warning disable 0618
                    MeshImporter.Instance.StartUploadProgress(www);
                    #pragma warning restore 0618
                }
                float timer = 0;
                bool timedOut = false;
                // The loop polls once per frame. timer adds up Time.deltaTime, so the timeout is
                // measured in scaled game time.
                while (!www.isDone)
                {
                    // A cancelled mesh upload disposes the request and leaves without queuing a
                    // reply. It clears the cancel flag and the shared request lock first, so later
                    // queries are not held back.
                    if (cancelSTLUpload && sMethod == "UploadMeshForValidation")
                    {
                        www.Dispose();
                        cancelSTLUpload = false;
                        requestInProgress = false;
                        yield break;
                    }
                    if (timer > wwwTimeout)
                    {
                        timedOut = true;
                        break;
                    }
                    timer += Time.deltaTime;
                    yield return null;
                }
                // From this point the reply is reported under the method name AddLevel.
                if (sMethod == "AddLevelWithSnapshot")
                {
                    sMethod = "AddLevel";
                }

                // Simulated failure: in the connection-manager failure modes, a roll from 0 to 100
                // inclusive below simulatedOfflineFailChance aborts the request with no retry. A
                // chance of 25, for example, fails on 25 of the 101 possible rolls.
                bool simulatedFailure = (simulatedOfflineType == SimluatedOfflineType.ConnectionManagerFails || simulatedOfflineType == SimluatedOfflineType.BothFail)
                    && UnityEngine.Random.Range(0, 101) < simulatedOfflineFailChance;

                if (simulatedFailure)
                {
                    www.Dispose();
                    aborted = true;
                }
                else if (timedOut)
                {
                    www.Dispose();
                    // Each timeout doubles the allowance for the next attempt. With the defaults
                    // the four sends get 20, 40, 80 and 160 seconds.
                    wwwTimeout *= 2;
                    if (connectionAttempts <= retries)
                    {
                        yield return null;
                    }
                    else
                    {
                        aborted = true;
                    }
                }
                else 
                {
                    // Every WWW body gets a leading space, and errors become " ERROR: " followed
                    // by the error text. The comparison below and PrepareReply both see this form.
                    string responseData = (www.error == null) ? " "+Encoding.UTF8.GetString(www.bytes) : " ERROR: " + www.error;
                    // This exact server message switches all later queries to single-request mode
                    // and resends this one after two frames. It gets at least four resends
                    // whatever retries is: with retries 0, attempts 1 to 4 pass
                    // 'connectionAttempts < 5' and the fifth aborts.
                    if (responseData == " {\"result\":0,\"msg\":\"you have to let us know which method you want to call\"}")
                    {
						singleRequestMode = true;
						if (connectionAttempts < 5 || connectionAttempts <= retries)
						{
							yield return null;
							yield return null;
                        }
                        else
						{
							aborted = true;
                        }
                    }
                    else if(www.error != null)
                    {
                        if (connectionAttempts <= retries)
                        {
                            yield return null;
                        }
                        else
                        {
                            aborted = true;
                            id = GenerateGUID();
                            // Here wwwIsNull is false and wwwHasError is true. PrepareReply
                            // therefore sorts the error text into a connection error or a general
                            // error message.
                            ReplyToProcess aReply = new ReplyToProcess(id, sMethod, responseData, pReceiver, clientData, www == null, www.error != null);
                            _repliesPending.Add(aReply);
                        }
                    }
                    else 
                    {
                        connected = true;
                        id = GenerateGUID();
                        // Both flags are false here, so PrepareReply takes its parsing branch for
                        // this body.
                        ReplyToProcess aReply = new ReplyToProcess(id, sMethod, responseData, pReceiver, clientData, www == null, www.error != null);
                        _repliesPending.Add(aReply);
                        Thread prepareThread = new Thread(() => {
                            PrepareReply(id);
                        });
                        prepareThread.Start();
                    }
                }
            }
            // An abort that has not queued a reply yet gets one flagged as null and errored. On
            // the WWW transport PrepareReply turns it into the timed-out result. On this path
            // PrepareReply runs directly in the coroutine, not on a thread.
            if (aborted)
            {
                if (id == string.Empty)
                {
                    id = GenerateGUID();
                    ReplyToProcess aReply = new ReplyToProcess(id, sMethod, null, pReceiver, clientData, true, true);
                    _repliesPending.Add(aReply);
                }
                PrepareReply(id);
            }
            // The lock is released at the end of every pass, the last one included, so
            // single-request mode does not stay blocked after a failure.
            requestInProgress = false;
        }
    }
    /// <summary>
    /// Fills aData for the queued reply with this id, then sets complete. It runs on a worker
    /// thread for successful replies and inside the coroutine for aborts, and it changes only the
    /// reply object. Each branch adds request_type and result. Failures use result 0 with a msg,
    /// and connection problems also add connectionError and msgKey. An unknown id is logged, and
    /// nothing is marked complete.
    /// </summary>
    private void PrepareReply(string id)
    {
        ReplyToProcess reply = null;
        // The search runs over a copy because the main thread may add to the list while this runs.
        foreach (ReplyToProcess r in _repliesPending.ToArray())
        {
            if (r != null && r.id == id)
            {
                reply = r;
                break;
            }
        }
        if (reply == null)
        {
            Debug.Log("Reply null in PrepareReply for id "+id);
            return;
        }

        reply.threadStarted = true;
        if (_useWWW && reply.wwwIsNull)
        {
            reply.aData = new Dictionary<string, object>();
            reply.aData.Add("request_type", reply.sMethod);
            reply.aData.Add("timeout", true);
            reply.aData.Add("msg", "Request timed out");
            reply.aData.Add("msgKey", "ServerMessage104");
            reply.aData.Add("connectionError", true);
            reply.aData.Add("result", 0);
        }
        else if (!_useWWW && (reply.responseData == string.Empty || reply.responseData == null))
        {
            reply.aData = new Dictionary<string, object>();
            reply.aData.Add("request_type", reply.sMethod);
            reply.aData.Add("timeout", true);
            reply.aData.Add("msg", "No network connection available.");
            reply.aData.Add("msgKey", "ConnectionError");
            reply.aData.Add("connectionError", true);
            reply.aData.Add("result", 0);
        }
        else if ((_useWWW && !reply.wwwHasError) || !_useWWW)
        {
            try
            {
                // JSON is tried first, after CleanUnicode. A parse exception is kept on the reply
                // and aData goes back to null so the fallback below runs. A top-level array or
                // plain value also gives null through the as cast.
                string json = CleanUnicode(reply.responseData);
                reply.aData = new Dictionary<string, object>();
                reply.aData = JsonReader.Deserialize(json) as Dictionary<string, object>;
            }
            catch (Exception e)
            {
                reply.exception = e;
                reply.aData = null;
            }
            if (reply.aData == null)
            {
                try
                {
                    reply.aData = new Dictionary<string, object>();
                    // The fallback reads the body as key=value pairs joined by &. For example,
                    // "result=1&msg=ok" gives result "1" and msg "ok", both as strings. Pairs
                    // without exactly one '=' are skipped, and a repeated key throws from Add,
                    // with the catch keeping the pairs read so far.
                    if (reply.responseData != null)
                    {
                        string[] params1 = reply.responseData.Trim().Split(new char[] { '&' });
                        foreach (string p in params1)
                        {
                            string[] keyValue = p.Split(new char[] { '=' });
                            if (keyValue.Length == 2)
                            {
                                reply.aData.Add(keyValue[0], keyValue[1]);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    reply.exception = e;
                    Debug.Log("Exception (url encoding attempt) " + e.Message);
                }
            }
            if (reply.aData == null)
            {
                reply.aData = new Dictionary<string, object>();
                reply.aData.Add("request_type", reply.sMethod);
                string msg = "Null result from json decode - raw text: " + (reply.responseData != null ? reply.responseData : "null");
                reply.aData.Add("msg", msg);
                reply.aData.Add("result", 0);
            }
            else
            {
                reply.aData.Add("request_type", reply.sMethod);
                // A body that parsed but has no result key counts as a failure with result 0.
                // Plain text with no pairs ends up holding only request_type and result 0.
                if (!reply.aData.ContainsKey("result"))
                {
                    reply.aData.Add("result", 0);
                }
            }
        }
        else 
        {
            reply.aData = new Dictionary<string, object>();
            reply.aData.Add("request_type", reply.sMethod);
            if (reply.responseData != null) 
            {
                // The error text is lower-cased and matched against network-failure phrases. For
                // example, " ERROR: Could not resolve host" contains "resolve host" and becomes
                // the ConnectionError message. Other errors keep their lower-cased text after a
                // fixed prefix.
                string errorLower = reply.responseData.ToLower();
                if (errorLower.Contains("bad gateway") || errorLower.Contains("resolve destination host") ||
                    errorLower.Contains("resolve host") || errorLower.Contains("offline") ||
                    errorLower.Contains("timed out") || errorLower.Contains("no network connection")||errorLower.Contains("connect to host"))
                {
                    reply.aData.Add("msg", "No network connection available.");
                    reply.aData.Add("msgKey", "ConnectionError");
                    reply.aData.Add("connectionError", true);
                }
                else 
                {
                    string msg = "WWW error has occurred - ";
                    reply.aData.Add("msg", msg+errorLower);
                }
            } 
            else
            {
                reply.aData.Add("msg", "Server response was empty");
            }
            reply.aData.Add("result", 0);
        }

        // This is set last, after aData is complete, because Update may take the reply on the main
        // thread as soon as it sees this flag.
        reply.complete = true;
    }

    /// <summary>
    /// Counts an upload as running and registers it with the shared bar until its upload progress
    /// reaches 1 or it reports an error. The slot index is read before Add, so it points at this
    /// request. LateUpdate clears the list only when the count is zero, which keeps this index
    /// valid until the slot is nulled.
    /// </summary>
    private IEnumerator HandleWWWProgress(WWW www, string method)
    {
        ShowUploadProgressBar();
        numberOfRunningUploads++;
        int index = uploadRequests.Count;
        uploadRequests.Add(www);
        while (www != null && www.error == null && www.uploadProgress < 1)
        {
            yield return new WaitForSeconds(0.1f);
        }
        // The slot is set to null rather than removed, so the indexes held by other running
        // uploads stay valid.
        uploadRequests[index] = null;
        numberOfRunningUploads--;
        yield return null;
    }
    /// <summary>
    /// Creates the bar once, under the popups camera, and reuses it while it exists. Unity's bool
    /// conversion also treats a destroyed bar as missing, and LateUpdate destroys the bar after the
    /// last upload.
    /// </summary>
    public void ShowUploadProgressBar()
    {
        if (!progressBar)
        {
            progressBar = PopupManager.CreateUploadProgressBar(ReferenceManagerSplash.Instance.popupsCamera.gameObject, LanguageManager.Instance.GetTextValue("PopupContent3"), null, null).GetComponent<UploadProgressBar>();
            progressBar.sliderValue = 0;
        }
    }
    /// <summary>
    /// With newToken set, it returns a fresh value: 24 bytes from randGenerator hashed to 32 hex
    /// characters. Nothing is stored, so callers assign the value to m_sClientSessionToken
    /// themselves. Otherwise it returns the current client session token.
    /// </summary>
    private string GetToken(bool newToken = false)
    {
        if (newToken)
        {
            byte[] tokenBytes = new byte[24];
            randGenerator.GetBytes(tokenBytes);
            return GetMd5Hash(tokenBytes);
        }
        else 
        {
            return m_sClientSessionToken;
        }
    }
    /// <summary>
    /// Null input is logged and hashed as an empty string instead of throwing.
    /// </summary>
    public string GetMd5Hash(string input)
    {
        if (input == null)
        {
            Debug.LogError("GetMd5Hash input is null");
            input = string.Empty;
        }
        return GetMd5Hash(Encoding.UTF8.GetBytes(input));
    }
    /// <summary>
    /// Each of the 16 hash bytes becomes two lowercase hex digits, for example byte 10 gives "0a",
    /// so the result is 32 characters long.
    /// </summary>
    private string GetMd5Hash(byte[] input)
    {
        byte[] hash = md5Hash.ComputeHash(input);
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < hash.Length; i++)
        {
            sb.Append(hash[i].ToString("x2"));
        }
        return sb.ToString();
    }
    public string GenerateGUID()
    {
        return Guid.NewGuid().ToString();
    }
    /// <summary>
    /// m_sPassword holds the hex hash of the password, so the candidate is hashed the same way
    /// before the case-sensitive comparison.
    /// </summary>
    public bool ComparePassword(string sPassword)
    {
        sPassword = GetMd5Hash(sPassword);
        return sPassword == m_sPassword;
    }

    /// <summary>
    /// The local user's folder is named &lt;sanitised username&gt;_&lt;password hash&gt;_&lt;user
    /// id&gt;, so a new password means renaming it. The move uses the old hash still in
    /// m_sPassword, which is why the field is updated only afterwards. If Directory.Move throws,
    /// for example when the old folder is missing, none of the later updates happen.
    /// </summary>
    public void PasswordUpdated(string newPassword)
    {
        string newPasswordHash = GetMd5Hash(newPassword);
        Directory.Move(MakerAssets.PATH_ROOT + MakerAssets.Sanitise(m_sUsername) +"_"+ m_sPassword +"_"+ Instance.m_nUserID, 
                       MakerAssets.PATH_ROOT + MakerAssets.Sanitise(m_sUsername) +"_"+ newPasswordHash +"_"+ Instance.m_nUserID);
        m_sPassword = newPasswordHash;
        m_sPasswordClear = string.Empty;
        LoginManager.Instance.passwordInputText = newPassword;
        // The hash is persisted only when auto-login is on; a key that was never set counts as on.
        bool autoLogin = PlayerPrefs.GetInt("AutoLogin", 1) == 1;
        if (autoLogin) {
            PlayerPrefs.SetString("PasswordHash", m_sPassword);
            PlayerPrefs.Save();
        }
        // SetPaths runs after both the folder move and the new m_sPassword, so the paths are built
        // from the new folder name.
        MakerAssets.Instance.SetPaths(false);
        if (localUserInfo != null) {
            // The local user info stores the new password Base64-encoded; for example "abc"
            // becomes "YWJj".
            localUserInfo.secret = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(newPassword));
            localUserInfo.Save();
        }
        else
        {
            MakerAssets.Instance.SetLocalUserInfo(true);
        }
    }

    // As PasswordUpdated for the password: the app, its stored login and the local user's folder take the new name.
    public void UsernameUpdated(string newUsername)
    {
        // The source path uses the current m_sUsername, so the move must run before that field is
        // overwritten; the hash and id parts stay the same.
        Directory.Move(MakerAssets.PATH_ROOT + MakerAssets.Sanitise(m_sUsername) +"_"+ m_sPassword +"_"+ m_nUserID,
                       MakerAssets.PATH_ROOT + MakerAssets.Sanitise(newUsername) +"_"+ m_sPassword +"_"+ m_nUserID);
        m_sUsername = newUsername;
        LoginManager.Instance.usernameInputText = newUsername;
        UserSettings.Instance.profileUsernameLabel.text = newUsername;
        PlayerPrefs.SetString("Username", newUsername);
        PlayerPrefs.Save();
        MakerAssets.Instance.SetPaths(false);
    }

    /// <summary>
    /// Keeps the hash of the password in m_sPassword but posts the plain password, with a 30-second
    /// timeout and the default three retries. m_bLoggingInOutInProgress is the flag that
    /// LoginWithClever and LoginWithSchoology check before starting. runInBackground keeps the app
    /// running while it is not focused.
    /// </summary>
    public void CreateAccount(string sEmail, string sPassword, string sDisplayName, GameObject pReceiver)
    {
        m_sPassword = GetMd5Hash(sPassword);
        
        WWWForm loginForm = new WWWForm();
        loginForm.AddField("password", sPassword);
        loginForm.AddField("email", sEmail);
        loginForm.AddField("displayname", sDisplayName);
        loginForm.AddField("method", "CreateAccount");

        m_bLoggingInOutInProgress = true;
        Application.runInBackground = true;
        StartCoroutine(PerformQuery(m_sServiceUrl, loginForm, "CreateAccount", pReceiver, 30));
    }
    /// <summary>
    /// There are two modes. A direct account sends the plain password and a new token, which also
    /// becomes m_sClientSessionToken. A group-created account sends, with the current token, the
    /// hash of the string token followed by m_sGroupPassword, plus the group name and category.
    /// Either way it is a single send with a 60-second timeout.
    /// </summary>
    public void CreateAccountWithUsername(string sUsername, string sPassword, GameObject pReceiver, string sGroupLoginUsername = null, string sCategoryName = "")
    {
        WWWForm loginForm = new WWWForm();
        loginForm.AddField("username", sUsername);
        loginForm.AddField("method", "CreateAccountWithUsername");
        loginForm.AddField("version", appVersion);
        loginForm.AddField("deviceType", WWW.EscapeURL(SystemInfo.deviceType.ToString()));
        loginForm.AddField("deviceModel", WWW.EscapeURL(SystemInfo.deviceModel));
        loginForm.AddField("deviceOS", WWW.EscapeURL(SystemInfo.operatingSystem));
        loginForm.AddField("deviceId", WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier));
        loginForm.AddField("language_code", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
        // The teacher email is added only when it is set.
        if (!String.IsNullOrEmpty(teacherEmail))
        {
            loginForm.AddField("teacherEmail", teacherEmail);
        }
        if (sGroupLoginUsername == null)
        {
            loginForm.AddField("password", sPassword);
            m_sClientSessionToken = GetToken(true);
            loginForm.AddField("token", m_sClientSessionToken);
        }
        else
        {
            string token = GetToken(false);
            sPassword = GetMd5Hash(token + m_sGroupPassword);
            loginForm.AddField("password", sPassword);
            loginForm.AddField("token", token);
            loginForm.AddField("groupUsername", sGroupLoginUsername);
            loginForm.AddField("categoryName", sCategoryName);
        }

        m_bLoggingInOutInProgress = true;
        Application.runInBackground = true;
        StartCoroutine(PerformQuery(m_sServiceUrl, loginForm, "CreateAccountWithUsername", pReceiver, 60, 0));
    }

    /// <summary>
    /// Stores the password hash H and a new token T. It sends the plain password and, as
    /// passwordToLogin, the hash of the string T followed by H, so that value differs on every
    /// call. The email also goes in as the display name.
    /// </summary>
    public void LoginOrCreateUserWithEmail(string sEmail, string sPassword, GameObject pReceiver)
    {
        string loginPasswordPlain = sPassword;
        m_sPassword = GetMd5Hash(sPassword);
        m_sClientSessionToken = GetToken(true);
        sPassword = GetMd5Hash(m_sClientSessionToken + m_sPassword);
        
        WWWForm loginForm = new WWWForm();
        loginForm.AddField("email", sEmail);
        loginForm.AddField("password", loginPasswordPlain);
        loginForm.AddField("passwordToLogin", sPassword);
        loginForm.AddField("displayname", sEmail);
        loginForm.AddField("token", m_sClientSessionToken);
        loginForm.AddField("method", "LoginOrCreateUser");

        m_bLoggingInOutInProgress = true;
        Application.runInBackground = true;
        StartCoroutine(PerformQuery(m_sServiceUrl, loginForm, "LoginOrCreateUser", pReceiver, 60, 0));
    }
    /// <summary>
    /// Calls made after login put the server session token in the password field and the client
    /// token in token. The default timeout and retries apply.
    /// </summary>
    public void GetInitialHeroMeshUids(GameObject pReceiver)
    {
        string password = m_sSessionToken;
        WWWForm loginForm = new WWWForm();
        loginForm.AddField("password", password);
        loginForm.AddField("token", m_sClientSessionToken);
        loginForm.AddField("method", "GetInitialHeroMeshUids");
        StartCoroutine(PerformQuery(m_sServiceUrl, loginForm, "GetInitialHeroMeshUids", pReceiver));
    }
    /// <summary>
    /// Same credential fields as GetInitialHeroMeshUids, plus the name to vary.
    /// </summary>
    public void GetRandomUsername(string original, GameObject pReceiver)
    {
        string password = m_sSessionToken;
        WWWForm loginForm = new WWWForm();
        loginForm.AddField("password", password);
        loginForm.AddField("token", m_sClientSessionToken);
        loginForm.AddField("original", original);
        loginForm.AddField("method", "GetRandomUsername");
        StartCoroutine(PerformQuery(m_sServiceUrl, loginForm, "GetRandomUsername", pReceiver));
    }

    /// <summary>
    /// Reuses the current client token rather than making a new one, and sends once with a
    /// 60-second timeout.
    /// </summary>
    public void LoginWithQR(string qrString, GameObject pReceiver)
    {
        string token = GetToken(false);
        string password = m_sSessionToken;

        WWWForm loginForm = new WWWForm();
        loginForm.AddField("password", password);
        loginForm.AddField("token", token);
        loginForm.AddField("qrString", qrString);
        loginForm.AddField("method", "LoginWithQR");

        StartCoroutine(PerformQuery(m_sServiceUrl, loginForm, "LoginWithQR", pReceiver, 60, 0));
    }

    /// <summary>
    /// user_id is sent only when logged in; the device id goes along with the QR string.
    /// </summary>
    public void AddQrCodeAtCheckpoint(string qrString, GameObject pReceiver)
    {
        string token = GetToken(false);
        string password = m_sSessionToken;

        WWWForm loginForm = new WWWForm();
        loginForm.AddField("username", m_sUsername);
        if (m_bIsLoggedIn)
        {
            loginForm.AddField("user_id", m_nUserID);
        }
        loginForm.AddField("password", password);
        loginForm.AddField("token", token);
        
        loginForm.AddField("qrString", qrString);
        loginForm.AddField("deviceId", WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier));
        loginForm.AddField("method", "AddQrCodeAtCheckpoint");

        StartCoroutine(PerformQuery(m_sServiceUrl, loginForm, "AddQrCodeAtCheckpoint", pReceiver, 60, 0));
    }
    /// <summary>
    /// Builds an OAuth 1.0 Authorization header with the PLAINTEXT method and passes it to
    /// PerformQuery with no form. A step of GetAccessToken uses the access-token URL, and any other
    /// step uses the request-token URL. The reply's method name is LoginWithOAuth followed by the
    /// step. Only the one integration is handled; any other is logged and skipped.
    /// </summary>
    public void LogInWithOAuth(string integration, string step, GameObject pReceiver)
    {
        string consumerKey = "YOUR_SCHOOLOGY_CONSUMER_KEY";
        string consumerSecret = "YOUR_SCHOOLOGY_CONSUMER_SECRET";

        string oauthTokenEndpoint = "http://api.schoology.com/v1/oauth/request_token";

        if (step == "GetAccessToken")
        {
            oauthTokenEndpoint = "https://api.schoology.com/v1/oauth/access_token";
        }

        if (integration != "schoology")
        {
            Debug.Log("Not implemented");
            return;
        }

        string sMethod = "LoginWithOAuth"+step;

        DateTime epochStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        
        // Whole seconds since the Unix epoch in UTC, as oauth_timestamp expects.
        int cur_time = (int)(DateTime.UtcNow - epochStart).TotalSeconds;

        Dictionary<string, string> tokenComponents = new Dictionary<string, string>();
        tokenComponents.Add("oauth_consumer_key", consumerKey);
        // The nonce is the first 8 characters of a new GUID, which is its first hex group.
        tokenComponents.Add("oauth_nonce", GenerateGUID().Substring(0, 8));
        tokenComponents.Add("oauth_signature_method", "PLAINTEXT");
        tokenComponents.Add("oauth_timestamp", cur_time.ToString());
        tokenComponents.Add("oauth_token", m_sOauthToken);
        tokenComponents.Add("oauth_version", "1.0");

        // With PLAINTEXT the signature is the escaped consumer secret and the escaped token secret
        // joined by &. Secrets S and T, for example, give "S&T".
        string signature = WWW.EscapeURL(consumerSecret) + "&" + WWW.EscapeURL(m_sOauthTokenSecret);
        tokenComponents.Add("oauth_signature", signature);

        List<string> tokenComponentsList = new List<string>();
        foreach (KeyValuePair<string, string> keyValue in tokenComponents)
        {
            // Each part becomes key="value", for example oauth_version="1.0", and the parts are
            // joined with ", " after an empty realm. Only the signature was escaped.
            tokenComponentsList.Add(keyValue.Key + "=\"" + keyValue.Value + "\"");
        }

        Dictionary<string, string> headers = new Dictionary<string, string>();
        headers.Add("Accept", "application/json");
        headers.Add("Content-Type", "application/json");
        headers.Add("Content-Length", "0");
        headers.Add("Authorization", "OAuth realm=\"\", " + string.Join(", ", tokenComponentsList.ToArray()));
        // A timeout of float.MaxValue means the WWW wait never times out, and 0 retries means a
        // single send.
        StartCoroutine(PerformQuery(oauthTokenEndpoint, null, sMethod, pReceiver, float.MaxValue, 0, null, headers));
    }
    /// <summary>
    /// Creates a new client token and turns auto-login on before a single 60-second send.
    /// pendingWechatOpenId and m_wechatAccessToken need to be set before this is called.
    /// </summary>
    public void LoginWithWeChat(GameObject pReceiver)
    {
        WWWForm loginForm = new WWWForm();
        m_sClientSessionToken = GetToken(true);
        loginForm.AddField("openId", pendingWechatOpenId);
        loginForm.AddField("accessToken", m_wechatAccessToken);
        loginForm.AddField("method", "LoginWithWeChat");
        loginForm.AddField("token", m_sClientSessionToken);
        loginForm.AddField("version", appVersion);
        loginForm.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
        loginForm.AddField("deviceType", WWW.EscapeURL(SystemInfo.deviceType.ToString()));
        loginForm.AddField("deviceModel", WWW.EscapeURL(SystemInfo.deviceModel));
        loginForm.AddField("deviceOS", WWW.EscapeURL(SystemInfo.operatingSystem));
        loginForm.AddField("deviceId", WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier));
        PlayerPrefs.SetInt("AutoLogin", 1);

        m_bLoggingInOutInProgress = true;
        StartCoroutine(PerformQuery(m_sServiceUrl, loginForm, "LoginWithWeChat", pReceiver, 60, 0));
    }

    public void CleverPreLogin(GameObject pReceiver)
    {
        WWWForm loginForm = new WWWForm();
        // The pre-login step sends only the method name and no credentials.
        loginForm.AddField("method", "CleverPreLogin");

        StartCoroutine(PerformQuery(m_sServiceUrl, loginForm, "CleverPreLogin", pReceiver, 60, 0));
    }

    /// <summary>
    /// checkpoint is true when a challenge checkpoint is active or the settings panel is open. The
    /// &amp;&amp; binds first, so an open panel counts even without a ChallengeManager. In
    /// checkpoint mode the current token is reused and existingUserId is sent; otherwise a new
    /// token starts a fresh login. A call made while a login is running is ignored unless it is in
    /// checkpoint mode.
    /// </summary>
    public void LoginWithClever(GameObject pReceiver)
    {
        bool checkpoint = ChallengeManager.Instance != null && ChallengeManager.CheckpointActive || UserSettings.Instance.settingsSettings.activeSelf;

        if (!m_bLoggingInOutInProgress || checkpoint)
        {
            WWWForm loginForm = new WWWForm();
            m_sClientSessionToken = GetToken(!checkpoint);
            loginForm.AddField("uid_ref", pendingCleverUID);
            loginForm.AddField("method", "LoginWithClever");
            loginForm.AddField("token", m_sClientSessionToken);

            if (checkpoint)
            {
                loginForm.AddField("checkpoint", 1);
                loginForm.AddField("existingUserId", m_nUserID);
            }
            else
            {
                loginForm.AddField("login", 1);
            }

            loginForm.AddField("version", appVersion);
            loginForm.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
            loginForm.AddField("deviceType", WWW.EscapeURL(SystemInfo.deviceType.ToString()));
            loginForm.AddField("deviceModel", WWW.EscapeURL(SystemInfo.deviceModel));
            loginForm.AddField("deviceOS", WWW.EscapeURL(SystemInfo.operatingSystem));
            loginForm.AddField("deviceId", WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier));
            PlayerPrefs.SetInt("AutoLogin", 1);

            m_bLoggingInOutInProgress = true;
            StartCoroutine(PerformQuery(m_sServiceUrl, loginForm, "LoginWithClever", pReceiver, 60, 0));
        }
    }

    /// <summary>
    /// Sends the username with the server session token and the current client token, once, with a
    /// 60-second timeout.
    /// </summary>
    public void PolarPreLogin(GameObject pReceiver)
    {
        string token = GetToken(false);
        string password = m_sSessionToken;

        WWWForm loginForm = new WWWForm();
        loginForm.AddField("username", m_sUsername);
        loginForm.AddField("password", password);
        loginForm.AddField("token", token);
        loginForm.AddField("method", "PolarPreLogin");

        StartCoroutine(PerformQuery(m_sServiceUrl, loginForm, "PolarPreLogin", pReceiver, 60f, 0));
    }

    /// <summary>
    /// Uses the default timeout and retries, so the unlink can be sent up to four times.
    /// </summary>
    public void UnlinkPolarAccount(GameObject pReceiver)
    {
        string token = GetToken(false);
        string password = m_sSessionToken;

        WWWForm loginForm = new WWWForm();
        loginForm.AddField("username", m_sUsername);
        loginForm.AddField("password", password);
        loginForm.AddField("token", token);
        loginForm.AddField("user_id", m_nUserID);
        loginForm.AddField("method", "UnlinkPolarAccount");

        StartCoroutine(PerformQuery(m_sServiceUrl, loginForm, "UnlinkPolarAccount", pReceiver));
    }

    public void GoogleAuthPreLogin(GameObject pReceiver)
    {
        WWWForm loginForm = new WWWForm();
        // Sends only the method name, once, with a 60-second timeout.
        loginForm.AddField("method", "GoogleAuthPreLogin");

        StartCoroutine(PerformQuery(m_sServiceUrl, loginForm, "GoogleAuthPreLogin", pReceiver, 60, 0));
    }

    public void SchoologyAuthPreLogin(GameObject pReceiver)
    {
        WWWForm loginForm = new WWWForm();
        // Same as GoogleAuthPreLogin apart from the method name.
        loginForm.AddField("method", "SchoologyAuthPreLogin");

        StartCoroutine(PerformQuery(m_sServiceUrl, loginForm, "SchoologyAuthPreLogin", pReceiver, 60, 0));
    }

    /// <summary>
    /// Follows LoginWithClever's checkpoint and token rules, but sends pendingOauthToken as
    /// request_token.
    /// </summary>
    public void LoginWithSchoology(GameObject pReceiver)
    {
        bool checkpoint = ChallengeManager.Instance != null && ChallengeManager.CheckpointActive || UserSettings.Instance.settingsSettings.activeSelf;

        if (!m_bLoggingInOutInProgress || checkpoint)
        {
            WWWForm loginForm = new WWWForm();
            m_sClientSessionToken = GetToken(!checkpoint);
            loginForm.AddField("request_token", pendingOauthToken);
            loginForm.AddField("method", "LoginWithSchoology");
            loginForm.AddField("token", m_sClientSessionToken);

            if (checkpoint)
            {
                loginForm.AddField("checkpoint", 1);
                loginForm.AddField("existingUserId", m_nUserID);
            }
            else
            {
                loginForm.AddField("login", 1);
            }

            loginForm.AddField("version", appVersion);
            loginForm.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
            loginForm.AddField("deviceType", WWW.EscapeURL(SystemInfo.deviceType.ToString()));
            loginForm.AddField("deviceModel", WWW.EscapeURL(SystemInfo.deviceModel));
            loginForm.AddField("deviceOS", WWW.EscapeURL(SystemInfo.operatingSystem));
            loginForm.AddField("deviceId", WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier));
            PlayerPrefs.SetInt("AutoLogin", 1);

            m_bLoggingInOutInProgress = true;
            StartCoroutine(PerformQuery(m_sServiceUrl, loginForm, "LoginWithSchoology", pReceiver, 60, 0));
        }
    }
}
