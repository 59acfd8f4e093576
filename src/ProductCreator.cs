/*
 * Runs a queue-driven worker that turns each pending request into a product: snapshot images, STL
 * or zipped exports, Babylon scene files, imported meshes or gzipped G-code. Start restores
 * requests saved in PlayerPrefs, then StartGeneratingOrGetFromQueue either takes the head of
 * productsToCreate or polls the remote message queue, whose reply is parsed into a ProductObject
 * and fed back into the same method. Design requests go through SocialManager.PreviewDesign,
 * LoadDesign and FinishLoading, which picks GetSnapshot, CreateSTLData or a Babylon export by
 * productCreatorType; mesh import and slicing instead download a file and run an external process
 * in ProcessSTL. GetSnapshot, CreateSTLData, the Babylon exports and SkipCurrentDesign end by
 * calling StartGeneratingOrGetFromQueue again, which keeps the loop running. Invoke-based retries
 * after LOOKUP_DELAY and the CheckForTimeout watchdog restart it when a step finds nothing or
 * stalls.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Text;
using System.Diagnostics;
using System;
using ICSharpCode.SharpZipLib.GZip;
using DataModel;
using BestHTTP;
using Unity3D2Babylon;
using PicaVoxel;
using Debug = UnityEngine.Debug;

/// <summary>
/// Handles one request at a time: currentProduct, currentRequest and currentDesign all describe the
/// request in progress, and Clear resets the design and request before the next one is taken.
/// </summary>
public class ProductCreator : MonoBehaviour 
{
	/// <summary>
	/// Assigned in Awake, so other components can reach this worker from their own Start.
	/// </summary>
	public static ProductCreator Instance;
	public Camera playbackCamera;

	/// <summary>
	/// Set by LoadDesign and read by the snapshot and export coroutines after loading ends; Clear
	/// sets it back to null.
	/// </summary>
	public DesignInfo currentDesign;
	/// <summary>
	/// Copy of currentProduct.request while a request is in progress and empty otherwise.
	/// SkipCurrentDesign only calls Clear when it is non-empty, and GetSnapshot sends it with the
	/// uploaded images.
	/// </summary>
	private string currentRequest = string.Empty;
	public static string testSinceDate = "2018-01-01";

	// monitoring lookup last start time for this lookup and the last request time for designs
	private float lastProcessStartTime;
	private float lastRequestTime;
	private string requestSubType = string.Empty;
	/// <summary>
	/// Seconds passed to Invoke before StartGeneratingOrGetFromQueue is retried after an empty
	/// queue, a failed poll or a zero result.
	/// </summary>
	private int LOOKUP_DELAY = 5;
	/// <summary>
	/// Seconds between watchdog checks; 480 seconds is eight minutes. StartGeneratingOrGetFromQueue
	/// re-arms the check for each request.
	/// </summary>
	private int TIMEOUT_DELAY = 480;

	// true while a snapshot is being taken
	private bool snapshotInProgress;

	/// <summary>
	/// First-in, first-out list: index 0 is always the next request. UpdateStoredRequests mirrors
	/// it into PlayerPrefs each time a request is taken, so the remaining entries survive a
	/// restart.
	/// </summary>
	private List<ProductObject> productsToCreate = new List<ProductObject>();
	public List<string> meshesGenerated = new List<string>();
	public ProductObject currentProduct;
	/// <summary>
	/// When set, GetSnapshot also converts both PNGs with GeneratePVR and uploads the resulting
	/// .pvr files.
	/// </summary>
	public static bool generatePVR;
	/// <summary>
	/// Decremented when R is pressed in the manual mesh-rendering key loop of GetSnapshot.
	/// </summary>
	public static int testCount;
	/// <summary>
	/// With the STLTest product type, CreateSTLData only writes an STL file when this is set.
	/// </summary>
	public static bool testGenerateSTL;

	/// <summary>
	/// Test flag: Start switches the product type to NoProduct, FinishLoading sends the design to
	/// CreateSTLData, and CreateSTLData then skips the upload.
	/// </summary>
	public static bool meshTester;
	/// <summary>
	/// Test flag: switches to NoProduct in Start, draws the capture border and enables the manual
	/// scaling key loop in GetSnapshot.
	/// </summary>
	public static bool meshRendering;
	public static bool saveDefaultMeshData;
	/// <summary>
	/// With meshRendering, GetSnapshot waits for G, R or S before capturing.
	/// </summary>
	public static bool waitForGKey = true;
	/// <summary>
	/// When set, CreateSTLData leaves the files in the export folder instead of deleting them.
	/// </summary>
	public static bool keepFiles;
	public static bool attemptFailures;
	/// <summary>
	/// Values below 100 add a blur image effect to the editor camera in Start; 1 and 3 select the
	/// framing code for a single mesh or a voxel model in GetSnapshot.
	/// </summary>
	public static int meshTypeForTest = 107;

	/// <summary>
	/// GetSnapshot polls this until it is false before reading the mesh data it uploads.
	/// </summary>
	public static bool waitingOnAddMesh;

    public AssetBundleLoader assetBundleLoader;

	/// <summary>
	/// Holds the GUID given to the voxel material in CreateBabylonSceneData.
	/// </summary>
	public string babylonMaterialId = string.Empty;

	/// <summary>
	/// Set by DeleteMeshes before each request and cleared by HandleReplies on the
	/// DeleteMeshIfNotUsed reply, so only one delete request is pending at a time.
	/// </summary>
	public static bool waiting;

	void Awake()
	{
		// Set in Awake rather than Start so that Instance exists before any Start method runs.
		Instance = this;
	}

	// Use this for initialization
	void Start () 
	{
		// Only instances running as image makers start the worker; otherwise this component stays
		// idle.
		if (SocialManager.Instance.isImageMaker)
		{
			// Test modes reuse the NoProduct pipeline, so they read the snapshot stored-request
			// key and the image queue, and FinishLoading sends them to GetSnapshot.
			if (meshTester || meshRendering)
			{
				SocialManager.Instance.productCreatorType = EnuProductType.NoProduct;
			}

			// The file sits in the folder one level above Application.dataPath.
			string filePath = Application.dataPath + Path.DirectorySeparatorChar + ".."
							+ Path.DirectorySeparatorChar + "request_sub_type.txt";

			// Only the STLFile type reads the sub-type file, and its presence also turns on
			// attemptFailures.
			if (SocialManager.Instance.productCreatorType == EnuProductType.STLFile && File.Exists(filePath))
			{
				requestSubType = File.ReadAllText(filePath);
				attemptFailures = true;
			}

			if (meshRendering || SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh)
			{
				// The Blur component added here is the one GetSnapshot later adjusts through
				// GetComponent, so it must exist before those calls.
				if (meshTypeForTest < 100)
				{
					ReferenceManagerSplash.Instance.editorShapesCamera.gameObject.AddComponent<UnityStandardAssets.ImageEffects.Blur>();
					ReferenceManagerSplash.Instance.editorShapesCamera.gameObject.GetComponent<UnityStandardAssets.ImageEffects.Blur>().blurShader = Shader.Find("Hidden/BlurEffectConeTap");
				}
				// The bounds camera then clears only depth, so its output is drawn over what
				// earlier cameras rendered.
				ReferenceManagerSplash.Instance.designBoundsCamera.clearFlags = CameraClearFlags.Depth;

				// add a border around the sample image area
				Vectrosity.VectorLine.SetCamera(ReferenceManagerSplash.Instance.editorShapesCamera);
				// Five points trace a closed square 2 pixels outside the centred 256 by 256
				// capture area; on a 1024 by 768 screen it runs from (382, 254) to (642, 514), and
				// the fifth point repeats the first to close it.
				List<Vector2> points = new List<Vector2>();
				points.Add(new Vector2((Screen.width-256)/2-2, (Screen.height-256)/2-2));
				points.Add(new Vector2((Screen.width-256)/2+256+2, (Screen.height-256)/2-2));
				points.Add(new Vector2((Screen.width-256)/2+256+2, (Screen.height-256)/2+256+2));
				points.Add(new Vector2((Screen.width-256)/2-2, (Screen.height-256)/2+256+2));
				points.Add(new Vector2((Screen.width-256)/2-2, (Screen.height-256)/2-2));
				Vectrosity.VectorLine.SetLine(Color.white, points.ToArray());
			}

			// The key must match the one UpdateStoredRequests writes for the same product type, or
			// saved requests would not be found.
			string storedRequests = SocialManager.Instance.productCreatorType == EnuProductType.NoProduct ?
						PlayerPrefs.GetString("SnapshotRequests", string.Empty) :
						PlayerPrefs.GetString("STLExportRequests", string.Empty);
			if (storedRequests != string.Empty)
			{
				// Restored requests are added before polling, so StartGeneratingOrGetFromQueue
				// handles them before asking the queue for more.
				ExtractStoredRequests(storedRequests);
			}
			// Starts the loop; from here each finished, skipped or empty step schedules the next
			// call.
			StartGeneratingOrGetFromQueue();
		}
	}

	/// <summary>
	/// Maps the product type to a queue name; only STLFile uses the flag, choosing the low-priority
	/// queue when it is true. Types not listed here, such as BabylonMesh, get an empty name.
	/// </summary>
	string GetQueueName(bool useLowPriorityQueue)
	{
		string queueName = string.Empty;
		if (SocialManager.Instance.productCreatorType == EnuProductType.NoProduct)
		{
			queueName = "image-queue";
		}
		else if (SocialManager.Instance.productCreatorType == EnuProductType.STLFile)
		{
			queueName = useLowPriorityQueue ? "stl-low-priority-queue" : "stl-queue";
		}
		else if (SocialManager.Instance.productCreatorType == EnuProductType.STLTest)
		{
			queueName = "stl-test-queue";
		}
		else if (SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh)
		{
			queueName = "mesh-queue";
		}
		else if (SocialManager.Instance.productCreatorType == EnuProductType.BabylonScene)
		{
			queueName = "babylon-queue";
		}
		else if (SocialManager.Instance.productCreatorType == EnuProductType.Slicer)
		{
			queueName = "slicer-queue";
		}

		return queueName;
	}
	
	//-------------------------------------------------------
	public IEnumerator GetFromAzureQueue(bool useLowPriorityQueue = false)
	{
		// Polls the queue for one message; if there is one, it queues the request and restarts the
		// loop, and if not, it retries. An empty STL high-priority queue falls through to the
		// low-priority one before waiting.
		string queueName = GetQueueName(useLowPriorityQueue);

		// The desktop log file is rewritten with the current time on every poll, so its timestamp
		// shows when this worker last polled.
		string statusFilename = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\" + queueName + ".log";
		File.WriteAllText(statusFilename, DateTime.Now.ToString("yyyyMMdd-HHmmss"));

		string url = string.Empty;

		// Staging and production use different hosts, and each URL carries its own query
		// parameters.
		if (SocialManager.Instance.activeRegion == EnuRegion.Staging)
		{
			url = "https://queue-staging.example/" + queueName + "/messages?sv=2018-03-28&ss=q&srt=sco&sp=rwdlacup&se=2020-01-16T14:31:58Z&st=2019-01-16T06:31:58Z&spr=https&sig=STAGING_SAS_SIGNATURE";
		}
		else
		{
			url = "https://queue.example/" + queueName + "/messages?sv=2018-03-28&ss=bfqt&srt=sco&sp=rwdlacup&se=2019-04-05T11:45:22Z&st=2018-12-21T03:45:22Z&sip=203.0.113.10&spr=https&sig=PRODUCTION_SAS_SIGNATURE";
		}

		// Only the part before '?' is logged, leaving the query parameters out of the log.
		Debug.Log("Writing to " + statusFilename + " reading from " + url.Split('?')[0]);

		WWW www = new WWW(url);
		yield return www;

		ProductObject designToRender = new ProductObject();

		if (www.error == null)
		{
			bool exists = false;

			using (TextReader reader = new StringReader(www.text))
			{
				// The first character of the reply is read and discarded, so LoadXml parses only
				// the rest of the text.
				int firstByte = reader.Read();
				var xMLReader = XmlReader.Create(reader);
				var doc = new XmlDocument();
				// A null resolver stops the document from loading any external resources it
				// references.
				doc.XmlResolver = null;
				doc.LoadXml(reader.ReadToEnd());
				// The last top-level node is taken as the message list and its first child as the
				// one message; an empty list leaves xnMessage null and exists false.
				XmlNode xnRoot = doc.LastChild;
				XmlNode xnMessage = xnRoot.FirstChild;
				string dequeueCount = string.Empty;
				// Starts at 1 so a first delivery needs no parsing; only other counts are parsed
				// below.
				designToRender.dequeueCount = 1;

				if (xnMessage != null && xnMessage.ChildNodes != null)
				{
					foreach (XmlNode xnFile in xnMessage.ChildNodes)
					{
						// Any child element marks the message as present, even if none of the four
						// names below matches.
						exists = true;
						
						if (xnFile.Name == "MessageId")
						{
							designToRender.messageID = xnFile.InnerText;
						}
						else if (xnFile.Name == "DequeueCount")
						{
							dequeueCount = xnFile.InnerText;
						}
						else if (xnFile.Name == "MessageText")
						{
							designToRender.request = xnFile.InnerText;
						}
						else if (xnFile.Name == "PopReceipt")
						{
							// The pop receipt is kept in additionalID because deleting the message
							// later needs it along with the message ID.
							designToRender.additionalID = xnFile.InnerText;
						}
					}

					// Redelivered messages are logged, and counts above 2 are reported; for
					// example "3" parses to 3, which is above 2, so LogHighGenerateCount runs.
					if (dequeueCount != "1")
					{
						Debug.Log("Message DequeueCount " + dequeueCount);

						if (int.TryParse(dequeueCount, out designToRender.dequeueCount))
						{
							if (designToRender.dequeueCount > 2)
							{
								SocialManager.Instance.LogHighGenerateCount(queueName, designToRender.messageID, designToRender.request, designToRender.dequeueCount);
							}
						}
					}
				}
			}

			if (exists)
			{
				Debug.Log("Adding request " + designToRender.request);

				productsToCreate.Add(designToRender);
				// The new request is the only one in the list, so this call takes it at once.
				StartGeneratingOrGetFromQueue();
			}
			else if (queueName == "stl-queue")
			{
				Debug.Log("nothing found in high priority queue - try low priority");
				yield return StartCoroutine(GetFromAzureQueue(true));
			}
			else
			{
				// An empty queue retries after LOOKUP_DELAY seconds instead of polling every
				// frame.
				Invoke("StartGeneratingOrGetFromQueue", LOOKUP_DELAY);
			}
		}
		else
		{
			Debug.Log("Error reply from queue " + www.error);
			// A failed poll retries on the same delay, so queue errors never stop the loop.
			Invoke("StartGeneratingOrGetFromQueue", LOOKUP_DELAY);
		}
	}

	//-------------------------------------------------------
	void ExtractStoredRequests(string sStoredRequests)
	{
		// The stored format is "messageID&request" entries joined by "@@@"; for example
		// "a1&x@@@b2&y" gives two products, a1 with request x and b2 with request y.
		string[] requests = sStoredRequests.Split(new string[] { "@@@" }, StringSplitOptions.RemoveEmptyEntries);
		foreach (string request in requests)
		{
			string[] sRequests = request.Split('&');
			ProductObject dequeuedObject = new ProductObject();
			// Only the first two '&'-separated parts are used; message and request share one
			// string.
			dequeuedObject.messageID = sRequests[0];
			dequeuedObject.request = sRequests[1];
			productsToCreate.Add(dequeuedObject);
		}
	}

	//-------------------------------------------------------
	void UpdateStoredRequests()
	{
		// Builds the format ExtractStoredRequests reads, one "messageID&request" entry per pending
		// product in list order.
		string reqs = string.Empty;
		if (productsToCreate.Count > 0)
		{
			string[] temparray = new string[productsToCreate.Count];
			int count = 0;
			foreach (ProductObject product in productsToCreate)
			{
				temparray[count] = product.messageID + "&" + product.request;
				count++;
			}

			reqs = string.Join("@@@", temparray);
		}

		// The key is the one Start reads the requests from. An empty string is written when
		// nothing is pending, so a restart restores nothing.
		PlayerPrefs.SetString(SocialManager.Instance.productCreatorType == EnuProductType.NoProduct ? "SnapshotRequests" : "STLExportRequests", reqs);
		PlayerPrefs.Save();
	}


	//-------------------------------------------------------
	void HandleReplies(Dictionary<string, object> aData)
	{
		// Dispatches server replies by their request_type; the result and ID fields are read by
		// key and cast directly.
		string type = (string)aData["request_type"];

		if (type == "GetMeshesToImport" || type == "GetDesignsToSlice")
		{
			// A zero result for a mesh-import or slicing lookup means nothing was handed out, so
			// the loop tries again after LOOKUP_DELAY.
			if ((int)aData["result"] == 0)
			{
				Invoke("StartGeneratingOrGetFromQueue", LOOKUP_DELAY);
			}
		}
		else if (type == "SetDesignBabylon" || type == "SetDesignImage" || type == "SetDesignSTL" || type == "SetMeshProcessed" || type == "SetDesignSliced")
		{
			// A non-zero result on any of these store replies deletes the queue message using the
			// MessageID and PopReceipt echoed back in the reply; a zero result leaves the message
			// in the queue.
			if ((int)aData["result"] != 0)
			{
				string _messageID = (string)aData["MessageID"];
				string _popReceipt = (string)aData["PopReceipt"];
				StartCoroutine(DeleteMessageFromAzure(_messageID, _popReceipt));
			}
		}
		else if (type == "DeleteMeshIfNotUsed")
		{
			// Releases DeleteMeshes so it can send the next ID.
			waiting = false;
		}
	}

	//-------------------------------------------------------
	public IEnumerator DeleteMessageFromAzure(string messageID, string popReceipt)
	{
		// Deletes one message by ID and pop receipt from the current type's main queue, then, for
		// STL, tries the low-priority queue when that fails.
		string queueName = GetQueueName(false);

		Debug.Log("Deleting message " + messageID + "popReceipt " + popReceipt + " from " + queueName);
		Dictionary<string, string> headers = new Dictionary<string, string>();
		headers.Add("X-HTTP-Method-Override", "POST");

		string url = string.Empty;
		if (SocialManager.Instance.activeRegion == EnuRegion.Staging)
		{
			// The pop receipt is URL-escaped because it is placed inside the query string.
			url = "https://queue-staging.example/" + queueName + "/messages/" + messageID + "?popreceipt=" + WWW.EscapeURL(popReceipt) + "&sv=2018-03-28&ss=q&srt=sco&sp=rwdlacup&se=2020-01-16T14:31:58Z&st=2019-01-16T06:31:58Z&spr=https&sig=STAGING_SAS_SIGNATURE";
		}
		else
		{
			url = "https://queue.example/" + queueName + "/messages/" + messageID + "?popreceipt=" + WWW.EscapeURL(popReceipt) + "&sv=2018-03-28&ss=bfqt&srt=sco&sp=rwdlacup&se=2019-04-05T11:45:22Z&st=2018-12-21T03:45:22Z&sip=203.0.113.10&spr=https&sig=PRODUCTION_SAS_SIGNATURE";
		}

		HTTPRequest request = new HTTPRequest(new Uri(url), HTTPMethods.Delete);
		request.Send();
		// Send starts the request and the coroutine then waits on it until a response or failure
		// arrives.
		yield return StartCoroutine(request);
		// Uses the status of the direct response, then of the proxy response, and falls back to 0,
		// which the check below treats as a failure.
		int statusCode = request.Response != null ? request.Response.StatusCode : request.ProxyResponse != null ? request.ProxyResponse.StatusCode : 0;

		// Accepts codes 200 to 298 as success.
		if (statusCode >= 200 && statusCode < 299)
		{
			Debug.Log("Deleted message " + messageID + " - code " + request.Response.StatusCode + " response " + request.Response.DataAsText + "\n" + url.Split('?')[0]);
		}
		else
		{
			Debug.Log("Delete message fail " + messageID + " - code " + statusCode + " response " + (request.Response != null ? request.Response.DataAsText : string.Empty) + "\n" + url.Split('?')[0]);
			
			// STL messages can come from either the high- or the low-priority queue, so a failed
			// delete is retried with the low-priority queue name substituted into the same URL.
			if (queueName == "stl-queue")
			{
				queueName = GetQueueName(true);
				Debug.Log("Deleting message " + messageID + "popReceipt " + popReceipt + " from " + queueName);
				url = url.Replace("stl-queue", queueName);
				request = new HTTPRequest(new Uri(url), HTTPMethods.Delete);
				request.Send();
				yield return StartCoroutine(request);
				statusCode = request.Response != null ? request.Response.StatusCode : request.ProxyResponse != null ? request.ProxyResponse.StatusCode : 0;
				
				if (statusCode >= 200 && statusCode < 299)
				{
					Debug.Log("Deleted message " + messageID + " - code " + request.Response.StatusCode + " response " + request.Response.DataAsText + "\n" + url.Split('?')[0]);
				}
				else
				{
					Debug.Log("Delete message fail " + messageID + " - code " + statusCode + " response " + (request.Response != null ? request.Response.DataAsText : string.Empty) + "\n" + url.Split('?')[0]);
				}
			}
		}
	}

	IEnumerator GetStlFile(string url)
	{
		// Downloads the file for the current mesh-import or slicing request, saves it under
		// PATH_IMPORT in a folder named by the message ID, then runs ProcessSTL in the same frame.
		WWW www = new WWW(url);

		float timer = 0;
		// Waits for the download by frame time; after more than 120 seconds the loop stops waiting
		// and the error check below runs.
		while (!www.isDone)
		{
			if (timer > 120)
			{
				break;
			}
			timer += Time.deltaTime;
			yield return null;
		}

		if (www.error == null)
		{
			// A folder per message ID keeps each request's input and outputs apart; ProcessSTL
			// reads the file from the same path.
			DirectoryInfo dir = new DirectoryInfo(MakerAssets.PATH_IMPORT + currentProduct.messageID);

			if (!dir.Exists)
			{
				dir.Create();
			}
			try
			{
				FileStream fs2 = new FileStream(MakerAssets.PATH_IMPORT + currentProduct.messageID + Path.DirectorySeparatorChar + currentProduct.filename , System.IO.FileMode.Create, System.IO.FileAccess.Write);
				fs2.Write(www.bytes, 0, www.bytes.Length);
				fs2.Close();
				ProcessSTL();
			}
			catch (Exception e)
			{
				// A write or processing exception is printed to the console and the loop moves on
				// to the next request without calling Clear.
				Console.WriteLine("Exception caught in process: " + e.ToString());
				
				StartGeneratingOrGetFromQueue();
			}
		}
		else
		{
			Debug.Log("error getting stl at " + www.url + " with error " + www.error);
			// A failed download skips the request, which leaves its queue message in place because
			// the caller name is not "PreviewDesign".
			SkipCurrentDesign("GetStlFile", "failed to download stl file from " + url);
		}
	}

	IEnumerator DeleteMeshes()
	{
		int fileIndex = 0;
		// Reads mesh IDs, one per line, from a text file in StreamingAssets and asks the server to
		// delete each one, waiting for each reply before sending the next.
		string meshes = File.ReadAllText(Application.streamingAssetsPath + "/non-manifold-mesh.txt");

		int eol = 0;
		do
		{
			eol = meshes.IndexOf("\n", fileIndex);
			// The length leaves out the character just before each newline, such as the carriage
			// return of a CRLF line; "ab12\r\n" yields "ab12".
			string id = meshes.Substring(fileIndex, eol - fileIndex - 1);
			fileIndex = eol + 1;

			waiting = true;

			SocialManager.Instance.DeleteMeshIfNotUsed(id, gameObject);

			// HandleReplies clears the flag when the DeleteMeshIfNotUsed reply arrives.
			while (waiting)
			{
				yield return null;
			}
		}
		while (eol != -1);
	}

	//-------------------------------------------------------
	public void StartGeneratingOrGetFromQueue()
	{
		// Takes the oldest pending request and starts the path for the current product type; with
		// nothing pending it polls the queue instead.
		if ( productsToCreate.Count > 0 )
		{
			Debug.Log(Time.time + " - Generate request " + productsToCreate[0].request);

			lastProcessStartTime = Time.time;
			currentProduct = productsToCreate[0];
			// The head is removed and storage is rewritten before any work starts, so after a
			// restart the request being worked on is not restored from PlayerPrefs.
			productsToCreate.RemoveAt(0);
			currentRequest = currentProduct.request;

			UpdateStoredRequests();

			if (SocialManager.Instance.productCreatorType != EnuProductType.ImportedMesh && SocialManager.Instance.productCreatorType != EnuProductType.Slicer)
			{
				// Design requests are previewed through SocialManager, whose reply goes to the
				// HandleSocialEvents object.
				StartCoroutine(SocialManager.Instance.PreviewDesign(currentProduct.request, HandleSocialEvents.Instance.gameObject, false));
			}
			else if (SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh || SocialManager.Instance.productCreatorType == EnuProductType.Slicer)
			{
				if (SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh)
				{
					// Import requests are "base64 UTF-8 file name,user ID"; with fewer than two
					// parts the name and user stay unset.
					string[] parameters = currentRequest.Split(',');
					if (parameters.Length >= 2)
					{
						currentProduct.filename = Encoding.UTF8.GetString(Convert.FromBase64String(parameters[0]));
						currentProduct.userID = int.Parse(parameters[1]);

						// The name is used both as a path part and inside quoted command-line
						// arguments in ProcessSTL, so names that fail IsPlainFileName are skipped.
						if (!IsPlainFileName(currentProduct.filename))
						{
							Debug.Log("invalid import file name " + currentProduct.filename);
							SkipCurrentDesign("StartGeneratingOrGetFromQueue", "invalid import file name");
							return;
						}
					}
				}

				string stlUrl = string.Empty;

				if (SocialManager.Instance.productCreatorType == EnuProductType.Slicer)
				{
					// The first two characters of the ID pick a subfolder; request "ab12" gives
					// ".../stl/ab/ab12.stl", and message "cd34" with "chair.stl" gives
					// ".../stl/import/cd/cd34/chair.stl".
					stlUrl = SocialManager.Instance.m_sAssetRootUrl + "/stl/" + currentProduct.request.Substring(0, 2) + "/" + currentProduct.request + ".stl";
				}
				else
				{
					stlUrl = SocialManager.Instance.m_sAssetRootUrl + "/stl/import/" + currentProduct.messageID.Substring(0, 2) + "/" + currentProduct.messageID + "/" + currentProduct.filename;
				}

				StartCoroutine(GetStlFile(stlUrl));
			}

			// Cancelling first keeps a single pending watchdog check, counted from the start of
			// this request.
			CancelInvoke("CheckForTimeout");
			Invoke("CheckForTimeout", TIMEOUT_DELAY);
		}
		else
		{
			StartCoroutine(GetFromAzureQueue());
		}
	} //StartGeneratingOrGetFromQueue

	//-------------------------------------------------------
	// a file name with no folder part that can be quoted on a command line
	private static bool IsPlainFileName(string name)
	{
		// Accepts only a bare file name with no folder part, no invalid file-name characters and
		// no quotes or slashes; "chair.stl" passes, while "../chair.stl" fails because
		// Path.GetFileName returns "chair.stl", which differs from the input.
		return !string.IsNullOrEmpty(name) && name != "." && name != ".."
			&& name == Path.GetFileName(name)
			&& name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
			&& name.IndexOfAny(new char[] { '"', '/', '\\' }) < 0;
	}

	//-------------------------------------------------------
	public void ProcessSTL()
	{
		// Runs the external tool on the downloaded file, then reads its output: an imported mesh
		// goes to MakerAssets.StlToMesh, and sliced G-code is gzipped, uploaded and followed by
		// the next request. Missing output skips the request, after notifying the user when the
		// tool left a failure file.
		FileInfo inFile = new FileInfo(MakerAssets.PATH_IMPORT + currentProduct.messageID + Path.DirectorySeparatorChar + currentProduct.filename);

		if (!inFile.Exists)
		{
			Debug.Log("stl file " + currentProduct.filename + " does not exist at " + MakerAssets.PATH_IMPORT + currentProduct.messageID);
			SkipCurrentDesign("ProcessMeshInBlender", "Missing .stl file");
			return;
		}

		// The modified folder must exist before the import tool runs, because its converted mesh,
		// scaled.txt and failure.txt are read from there afterwards.
		DirectoryInfo dir = new DirectoryInfo(MakerAssets.PATH_IMPORT + currentProduct.messageID + Path.DirectorySeparatorChar + "modified" + Path.DirectorySeparatorChar);
		
		if (!dir.Exists)
		{
			dir.Create();
		}

		// The folder path is quoted so that spaces in it survive as one command-line argument.
		string folderName = "\"" + MakerAssets.PATH_IMPORT + currentProduct.messageID + "\"";

		try
		{
			Process process = new Process();
			process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
			process.StartInfo.UseShellExecute = false;
			
			if (SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh)
			{
				// The import tool comes from the BlenderExe variable and runs mesh_import.py from
				// the BlenderScripts folder in the background, with the folder and file name as
				// script arguments.
				process.StartInfo.FileName = "\"" + Environment.GetEnvironmentVariable("BlenderExe") + "\"";
				process.StartInfo.Arguments = "--background --python mesh_import.py -- " + folderName + " \"" + currentProduct.filename + "\"";
				process.StartInfo.WorkingDirectory = Environment.GetEnvironmentVariable("BlenderScripts");
			}
			else
			{
				// The slicer path is derived from the BlenderScripts path by replacing
				// "BlenderScripting" with "Cura" and appending CuraEngine.exe.
				process.StartInfo.FileName = Environment.GetEnvironmentVariable("BlenderScripts").Replace("BlenderScripting", "Cura") + Path.DirectorySeparatorChar + "CuraEngine.exe";

				// Higher speedQuality gives thinner layers: 1 gives 50, 0.6 gives 50 + (int)(0.4 ×
				// 250) = 150, and 0 gives 300.
				int layerThickness = 50 + (int) ((1 - currentProduct.speedQuality) * 5 * 50);
				
				// Wall count grows with strength: 1 gives 4 directly, and 0.6 gives 1 + floor(1.5)
				// = 2.
				int insetCount = currentProduct.strength == 1 ?
								4 :
								1 + (int) Mathf.Floor(currentProduct.strength * 2.5f);
				
				// Infill spacing drops as strength rises: 0.2 gives 4000, 0.4 gives 2666, 0.6
				// gives 2000, 0.8 gives 1600 and 1 gives 800. The tests use exact float equality,
				// so any other strength keeps 8000.
				int sparseInfillLineDistance = 8000;
				if (currentProduct.strength == 0.2f)
				{
					sparseInfillLineDistance = 4000;
				}
				if (currentProduct.strength == 0.4f)
				{
					sparseInfillLineDistance = 2666;
				}
				else if (currentProduct.strength == 0.6f)
				{
					sparseInfillLineDistance = 2000;
				}
				else if (currentProduct.strength == 0.8f)
				{
					sparseInfillLineDistance = 1600;
				}
				else if (currentProduct.strength == 1)
				{
					sparseInfillLineDistance = 800;
				}
				
				int filamentDiameter = 2500;
				int retractionAmount = 1000;
				// Requests marked oldMinitoy use a 1750 filament diameter and 2500 retraction
				// instead of 2500 and 1000.
				if (currentProduct.oldMinitoy)
				{
					filamentDiameter = 1750;
					retractionAmount = 2500;
				}

				// An angle of -1 is passed when supports are off, and 60 when they are on.
				int supportAngle = currentProduct.useSupports ? 60 : -1;

				UnityEngine.Debug.Log("speed/quality " + currentProduct.speedQuality + " strength " + currentProduct.strength + " useSupports " + currentProduct.useSupports);

				// Everything but the computed values is fixed; -l names the input STL and -o
				// writes a .gcode file with the same name beside it.
				process.StartInfo.Arguments = "-v -p -s startGcode=\"M109 S190\" -s endGcode=\"\" -s initialSpeedupLayers=4 -s minimalFeedrate=10 -s supportXYDistance=500 -s insetXSpeed=25 -s retractionZHop=75 -s extruderOffset[3].X=0 -s extruderOffset[3].Y=0 -s retractionSpeed=25 -s filamentFlow=100 -s max_acceleration[1]=9000000 -s infillOverlap=15 -s skinSpeed=30 -s inset0Speed=25 -s coolHeadLift=0 -s extrusionWidth=400 -s upSkinCount=6 -s initialLayerSpeed=20 -s max_xy_jerk=20000 -s minimalLayerTime=5 -s infillSpeed=40 -s supportExtruder=-1 -s fanSpeedMax=100 -s supportType=1 -s enableCombing=1 -s fanSpeedMin=100 -s supportZDistance=100 -s max_acceleration[3]=10000000 -s supportEverywhere=0 -s filamentDiameter=" + filamentDiameter + " -s initialLayerThickness=300 -s supportAngle=" + supportAngle + " -s fanFullOnLayerNr=2 -s acceleration=3000000 -s extruderOffset[1].X=0 -s extruderOffset[1].Y=21600 -s layerThickness=" + layerThickness + " -s minimalExtrusionBeforeRetraction=10 -s retractionMinimalDistance=1500 -s skirtMinLength=150000 -s objectSink=0 -s retractionAmount=" + retractionAmount + " -s nozzleSize=400 -s skirtLineCount=2 -s max_acceleration[0]=9000000 -s skirtDistance=3000 -s max_acceleration[2]=100000 -s extruderOffset[2].Y=0 -s extruderOffset[2].X=0 -s perimeterBeforeInfill=1 -s printSpeed=40 -s fixHorrible=1 -s layer0extrusionWidth=400 -s moveSpeed=70 -s max_z_jerk=400 -s supportLineDistance=2666 -s retractionAmountExtruderSwitch=16500 -s max_e_jerk=5000 -s sparseInfillLineDistance=" + sparseInfillLineDistance + " -s insetCount=" + insetCount + " -s downSkinCount=6 -s multiVolumeOverlap=150 -g 49674 -s posx=75000 -s posy=62500 -l \"" + MakerAssets.PATH_IMPORT + currentProduct.messageID + Path.DirectorySeparatorChar + currentProduct.filename + "\" -o \"" + MakerAssets.PATH_IMPORT + currentProduct.messageID + Path.DirectorySeparatorChar + currentProduct.filename.Replace(".stl" , ".gcode") + "\"";
			}

			Debug.Log("Start process: " + process.StartInfo.FileName + " " + process.StartInfo.Arguments);

			process.EnableRaisingEvents = true;
			process.Start();

			// WaitForExit blocks the calling thread, so the frame does not advance for up to one
			// hour while the tool runs.
			if (!process.WaitForExit(1000 * 60 * 60)) // 1 hour
			{
				process.Close();
			}

			int ExitCode = process.ExitCode;
			Debug.Log("Process exit code " + ExitCode);
		}
		catch (Exception e)
		{
			// Process errors are only logged; the output check below still decides whether the
			// request succeeds.
			Debug.Log(e);
		}

		string path = string.Empty;
		if (SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh)
		{
			if (currentProduct.filename.EndsWith(".obj"))
			{
				// The import tool's output for an .obj input is looked up as .fbx, so "chair.obj"
				// is read from "modified/chair.fbx".
				currentProduct.filename = currentProduct.filename.Replace(".obj" ,  ".fbx");
			}

			path = MakerAssets.PATH_IMPORT + currentProduct.messageID + Path.DirectorySeparatorChar + "modified" + Path.DirectorySeparatorChar + currentProduct.filename;
		}
		else
		{
			path = MakerAssets.PATH_IMPORT + currentProduct.messageID + Path.DirectorySeparatorChar + currentProduct.filename.Replace(".stl" , ".gcode");
		}
		FileInfo fileInfo = new FileInfo(path);

		if (fileInfo.Exists)
		{
			UnityEngine.Debug.Log("file exported to : " + fileInfo.FullName);

			// The whole output file is read into one buffer before it is converted or compressed.
			FileStream reader = fileInfo.OpenRead();
			byte[] data = new byte[reader.Length];
			reader.Read(data, 0, data.Length);
			reader.Close();

			if (SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh)
			{
				bool scaled = false;
				FileInfo scaledFileInfo = new FileInfo(MakerAssets.PATH_IMPORT + currentProduct.messageID + Path.DirectorySeparatorChar + "modified" + Path.DirectorySeparatorChar + "scaled.txt");
				// The import tool's scaled.txt marker is passed on as the scaled flag; its
				// contents are not read.
				if (scaledFileInfo.Exists)
				{
					scaled = true;
				}

				// This branch does not start the next request itself; the mesh conversion path
				// continues from StlToMesh.
				MakerAssets.Instance.StlToMesh(currentProduct.messageID, fileInfo.FullName, ref data, false, new string[]{ "imported", "_imported" }, false, false, currentProduct.userID, scaled, true);
			}
			else
			{
				using (var compressedFile = new MemoryStream())
				{
					using (GZipOutputStream compressedStream = new GZipOutputStream(compressedFile))
					{
						// Disposing the gzip stream finishes the compressed data before the memory
						// stream is copied out.
						compressedStream.Write(data, 0, data.Length);
					}
					data = compressedFile.ToArray();
				}

				SocialManager.Instance.SendSlicedDesign(currentProduct.messageID, data, null);
				StartGeneratingOrGetFromQueue();

			}
		}
		else
		{
			// With no output file, a failure.txt from the import tool supplies the first and, if
			// present, second line of the user notification.
			fileInfo = new FileInfo(MakerAssets.PATH_IMPORT + currentProduct.messageID + Path.DirectorySeparatorChar + "modified" + Path.DirectorySeparatorChar + "failure.txt");

			if (fileInfo.Exists)
			{
				string[] failureLines = File.ReadAllLines(MakerAssets.PATH_IMPORT + currentProduct.messageID + Path.DirectorySeparatorChar + "modified" + Path.DirectorySeparatorChar + "failure.txt");
				Debug.Log("blender failed with the failure message : " + string.Join("\n", failureLines));

				SocialManager.Instance.AddNotificationForUser("message", currentProduct.userID, "NotificationFailedToImport", currentProduct.filename, string.Empty, string.Empty, failureLines[0], failureLines.Length > 1 ? failureLines[1] : string.Empty, true, null);
			}

			// Skips with caller "CreateSTLData", so the queue message is not deleted here.
			SkipCurrentDesign("CreateSTLData", string.Empty);
		}
	} //ProcessSTL

	//-------------------------------------------------------
	// is this request dropped from the queue or taking too long
	void CheckForTimeout()
	{
		// Unless a snapshot is running, a passed time limit cancels any pending lookup and
		// schedules a fresh StartGeneratingOrGetFromQueue after LOOKUP_DELAY; otherwise the check
		// re-arms for another TIMEOUT_DELAY.
		if (!snapshotInProgress && lastRequestTime + TIMEOUT_DELAY - LOOKUP_DELAY < Time.time)
		{
			CancelInvoke("StartGeneratingOrGetFromQueue");
			Invoke("StartGeneratingOrGetFromQueue", LOOKUP_DELAY);
		}
		else
		{
			Invoke("CheckForTimeout", TIMEOUT_DELAY);
		}
	}
	
	//-------------------------------------------------------
	public void SkipCurrentDesign(string sFunction, string sMessage)
	{
		// Only a failed preview deletes the queue message, and only when
		// attemptFailedGenerateRequests is off; other callers leave the message in the queue.
		if (sFunction == "PreviewDesign" && !SocialManager.Instance.attemptFailedGenerateRequests)
		{
			StartCoroutine( DeleteMessageFromAzure(currentProduct.messageID, currentProduct.additionalID) );
		}
		// Clear runs only when a request is in progress, then the loop moves on regardless.
		if (currentRequest != string.Empty)
		{
			Clear();
		}
		StartGeneratingOrGetFromQueue();
	} //SkipCurrentDesign

	//-------------------------------------------------------
	public void LoadDesign( float fTotalTime , DesignInfo design )
	{
		// A design with no shapes is skipped unless its type stores content outside the shape
		// list: Avatar, Doodler, Voxel and Hero.
		if (design.designType != EnuDesignType.Avatar && design.designType != EnuDesignType.Doodler &&
			design.designType != EnuDesignType.Voxel && design.designType != EnuDesignType.Hero && design.shapeList.Count == 0)
		{
			SkipCurrentDesign("LoadDesign", "Design is empty");
			return;
		}
		// The canvas, hero and game items are cleared before currentDesign is loaded so nothing
		// from the previous request is rendered or exported.
		ShapeManager.Instance.ClearCanvas(true , true);
		currentDesign = design;
		
		if (currentDesign.designType == EnuDesignType.Hero)
		{
			HeroEditor.Instance.ResetHero(false);
		}

		if (GameMaker.Instance.activeGame != null)
		{
			GameMaker.Instance.activeGame.ClearItemObjects();
		}

		// This object is passed as the callback target for the shape load.
		ShapeManager.Instance.LoadDesign( currentDesign , gameObject , gameObject , EnuDesignType.Shaper , false, true );
	}

	//-------------------------------------------------------
	public void FinishLoadingDesign()
	{
		// Entry point after a design's shapes are loaded; the work runs as a coroutine because it
		// waits across frames.
		StartCoroutine(FinishLoading(gameObject));
	}
	
	//-------------------------------------------------------
	public IEnumerator FinishLoading(GameObject canvasParent)
	{
		// Waits for the canvas fill, then for a login this session, before setting up cameras and
		// dispatching on product type.
		yield return StartCoroutine( ShapeManager.Instance.FillCanvas( canvasParent , true ) );

		while (!LoginManager.Instance.hasLoggedInThisSession)
		{
			yield return null;
		}

		int currentCullingMask = ReferenceManagerSplash.Instance.home3DSceneCamera.cullingMask;
		// Clears the Hero layer bit from the home camera's mask; if that layer were 9, bit 512
		// would be cleared and all others kept.
		ReferenceManagerSplash.Instance.home3DSceneCamera.cullingMask = currentCullingMask & (~(1<<LayerMask.NameToLayer("Hero")));

		if (currentDesign.designType == EnuDesignType.Hero)
		{
			while (HeroEditor.Instance.ArePartsLoading())
			{
				yield return null;
			}

			// Hero designs are turned to a fixed pose and moved to the Shapes layer; other types
			// keep the hero on the Hero layer, hidden from the home camera.
			ReferenceManagerSplash.Instance.editorHero.transform.rotation = Quaternion.Euler(90, 180, 0);
			NGUITools.SetLayer(ReferenceManagerSplash.Instance.editorHero.gameObject, LayerMask.NameToLayer("Shapes"));
		}
		else
		{
			NGUITools.SetLayer(ReferenceManagerSplash.Instance.editorHero.gameObject, LayerMask.NameToLayer("Hero"));
		}

		if (SocialManager.Instance.productCreatorType == EnuProductType.NoProduct &&
			currentDesign.designType == EnuDesignType.Avatar)
		{
			// An avatar camera within 1 unit of the origin has its view reset before capture.
			if (playbackCamera.transform.position.sqrMagnitude < 1)
			{
				playbackCamera.GetComponent<CameraOrbit>().ResetView(null);
			}
		}

		// The snapshot is awaited, but the STL and Babylon coroutines are started without waiting;
		// each of them restarts the loop itself.
		if (SocialManager.Instance.productCreatorType == EnuProductType.NoProduct || meshRendering || SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh)
		{
			yield return StartCoroutine(GetSnapshot());
		}
		else if (SocialManager.Instance.productCreatorType == EnuProductType.STLFile || meshTester || SocialManager.Instance.productCreatorType == EnuProductType.STLTest)
		{
			StartCoroutine(CreateSTLData());
		}
		else if (SocialManager.Instance.productCreatorType == EnuProductType.BabylonMesh || SocialManager.Instance.productCreatorType == EnuProductType.BabylonMeshFromDesign)
		{
			StartCoroutine(CreateBabylonMeshData());
		}
		else if (SocialManager.Instance.productCreatorType == EnuProductType.BabylonScene)
		{
			StartCoroutine(CreateBabylonSceneData());
		}
    }

	IEnumerator GeneratePVR(string path)
	{
		// Runs PVRTexToolCLI.exe from the GeneratorBuilds folder on one PNG; GetSnapshot then
		// reads a .pvr file with the same base name beside it.
		Process myProcess = new Process();
		myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
		myProcess.StartInfo.UseShellExecute = false;
		myProcess.StartInfo.FileName = "\"" + Environment.GetEnvironmentVariable("GeneratorBuilds") + Path.DirectorySeparatorChar + "PVRTexToolCLI.exe\"";
		myProcess.StartInfo.Arguments = "-i \"" + path + "\" -f PVRTC1_4_RGB -flip y";
		myProcess.StartInfo.WorkingDirectory = Environment.GetEnvironmentVariable("GeneratorFolder");

		Debug.Log("Start process: " + myProcess.StartInfo.FileName);
		myProcess.EnableRaisingEvents = true;
		myProcess.Start();

		// One frame passes after the tool starts, then WaitForExit blocks for up to an hour.
		yield return null;

		if (!myProcess.WaitForExit(1000*60*60)) // 1 hour
		{
			myProcess.Close();
		}
		
		int ExitCode = myProcess.ExitCode;
	}

	//-------------------------------------------------------
	IEnumerator GetSnapshot( )
	{
		// Two frames pass so the loaded design has rendered before cameras are changed and the
		// capture is taken.
		yield return null;
		yield return null;

		// Hero captures are 256 pixels square and others 512; mesh captures below are set to 256.
		int snapshotWidth = (currentDesign.designType == EnuDesignType.Hero) ? 256 : 512;
		int snapshotHeight = snapshotWidth;
		// While this is true, CheckForTimeout only re-arms itself instead of restarting the loop;
		// it is cleared just before the next request starts.
		snapshotInProgress = true;

		float homeCameraFOV = 0;

		GameObject shadowFrameObj = null, outlineFrameObj = null;

		float shapeScale = 20;

		ReferenceManagerSplash.Instance.home3DSceneCamera.enabled = true;
		ReferenceManagerSplash.Instance.editorShapesCamera.clearFlags = CameraClearFlags.Depth;
		ReferenceManagerEditor.Instance.platformBaseRenderer.enabled = true;
		ReferenceManagerStart.Instance.homePageCamera.enabled = true;
		ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().bottomRight = ReferenceManagerSplash.Instance.fullScreenBottomRight;

		if (currentDesign.challengeType == 5)
		{
			// fairest of all - save with no baseboard
			ReferenceManagerEditor.Instance.platformBaseRenderer.enabled = false;
			GameMaker.Instance.activeGame = GameMaker.Instance.games[0];
			GameMaker.Instance.activeGame.UpdateItems();
		}

		if (meshRendering || SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh)
		{
			// Mesh captures use the full-screen playback camera with a solid background, no base
			// or home cameras, and a fixed 30-unit orbit.
			DataModelMesh dm = MeshManager.Instance.GetMeshData(currentDesign.globalUID);
			snapshotWidth = 256;
			snapshotHeight = 256;

			playbackCamera.rect = new Rect(0, 0, 1, 1);
			playbackCamera.GetComponent<UIViewport>().enabled = false;
			ReferenceManagerEditor.Instance.platformBaseRenderer.enabled = false;
			ReferenceManagerStart.Instance.homePageCamera.enabled = false;
			ReferenceManagerSplash.Instance.home3DSceneCamera.enabled = false;
			ReferenceManagerSplash.Instance.editorShapesCamera.clearFlags = CameraClearFlags.SolidColor;
			ReferenceManagerSplash.Instance.editorShapesCamera.backgroundColor = new Color(0.8627451f, 0.54901963f, 0.23137255f, 1.0f);
			playbackCamera.GetComponent<CameraOrbit>().ResetView(null);
			playbackCamera.GetComponent<CameraOrbit>().DoOrbit(new Vector2(30, 0));

			if (meshTypeForTest == 1 || SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh)
			{
				ViewShape shape = ShapeManager.Instance.shapes[0].GetComponent<ViewShape>();

				Bounds bounds = shape.meshForDisplay.bounds;
				float meshScale = (SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh ? 1 : dm.initialScale);
				// The eight corners of the mesh bounds, scaled for test meshes, are moved into
				// world space so the largest world-space extent can set the field of view.
				Vector3 topRightBack = shape.transform.localToWorldMatrix.MultiplyPoint(bounds.center + meshScale * new Vector3(bounds.extents.x, bounds.extents.y, bounds.extents.z));
				Vector3 topLeftBack = shape.transform.localToWorldMatrix.MultiplyPoint(bounds.center + meshScale * new Vector3(-bounds.extents.x, bounds.extents.y, bounds.extents.z));
				Vector3 bottomRightBack = shape.transform.localToWorldMatrix.MultiplyPoint(bounds.center + meshScale * new Vector3(bounds.extents.x, -bounds.extents.y, bounds.extents.z));
				Vector3 bottomLeftBack = shape.transform.localToWorldMatrix.MultiplyPoint(bounds.center + meshScale * new Vector3(-bounds.extents.x, -bounds.extents.y, bounds.extents.z));
				Vector3 topRightFront = shape.transform.localToWorldMatrix.MultiplyPoint(bounds.center + meshScale * new Vector3(bounds.extents.x, bounds.extents.y, -bounds.extents.z));
				Vector3 topLeftFront = shape.transform.localToWorldMatrix.MultiplyPoint(bounds.center + meshScale * new Vector3(-bounds.extents.x, bounds.extents.y, -bounds.extents.z));
				Vector3 bottomRightFront = shape.transform.localToWorldMatrix.MultiplyPoint(bounds.center + meshScale * new Vector3(bounds.extents.x, -bounds.extents.y, -bounds.extents.z));
				Vector3 bottomLeftFront = shape.transform.localToWorldMatrix.MultiplyPoint(bounds.center + meshScale * new Vector3(-bounds.extents.x, -bounds.extents.y, -bounds.extents.z));

				Vector3 maxBounds = Vector3.Max(Vector3.Max(Vector3.Max(bottomRightFront, bottomLeftFront), Vector3.Max(topRightFront, topLeftFront)), Vector3.Max(Vector3.Max(bottomRightBack, bottomLeftBack), Vector3.Max(topRightBack, topLeftBack)));
				Vector3 minBounds = Vector3.Min(Vector3.Min(Vector3.Min(bottomRightFront, bottomLeftFront), Vector3.Min(topRightFront, topLeftFront)), Vector3.Min(Vector3.Min(bottomRightBack, bottomLeftBack), Vector3.Min(topRightBack, topLeftBack)));
				Vector3 size = new Vector3(maxBounds.x - minBounds.x, maxBounds.y - minBounds.y, maxBounds.z - minBounds.z);
				
				// The widest world extent is scaled by 0.7 times screen height over capture
				// height, then turned into an angle: a 2-unit mesh on a 768-pixel screen with a
				// 256 capture gives 4.2 units, and at a distance of 10 gives 2·atan(0.21) ≈ 23.7°.
				float cameraFOVWidth = Mathf.Max(Mathf.Max(size.x, size.y), size.z);
				cameraFOVWidth = 0.7f * cameraFOVWidth * Screen.height / snapshotHeight; //withBorder

				float distToCamera = playbackCamera.transform.position.magnitude;
				currentDesign.cameraFOV = 2 * Mathf.Atan(cameraFOVWidth * 0.5f / distToCamera) * Mathf.Rad2Deg;

				Debug.Log("Setting cameraFOV to " + currentDesign.cameraFOV);
			}
			else if (meshTypeForTest == 3)
			{
				ReferenceManagerEditor.Instance.directionalLighting.transform.GetChild(0).GetComponent<Light>().intensity = 1.5f;

				// Voxel test models are framed from their data dimensions in the same way as
				// meshes.
				Vector3 dimensions = Singleton<World>.Instance.SetDimensionsFromData();
				int xSize = Singleton<World>.Instance.modifyTerrain.voxelObject.XSize;
				int ySize = Singleton<World>.Instance.modifyTerrain.voxelObject.YSize;
				int zSize = Singleton<World>.Instance.modifyTerrain.voxelObject.ZSize;
				int modelXSize = (int)(dimensions.x/Singleton<World>.Instance.modifyTerrain.voxelObject.VoxelSize);
				int modelYSize = (int)(dimensions.y/Singleton<World>.Instance.modifyTerrain.voxelObject.VoxelSize);
				int modelZSize = (int)(dimensions.z/Singleton<World>.Instance.modifyTerrain.voxelObject.VoxelSize);
				Debug.Log("Model size is " + modelXSize + "," + modelYSize + "," + modelZSize);
				
				float cameraFOVWidth = Mathf.Max(dimensions.x, dimensions.y, dimensions.z);
				cameraFOVWidth = 0.7f * cameraFOVWidth * Screen.height / snapshotHeight; //withBorder
				float distToCamera = playbackCamera.transform.position.magnitude;
				currentDesign.cameraFOV = 2 * Mathf.Atan(cameraFOVWidth * 0.5f / distToCamera) * Mathf.Rad2Deg;

				Debug.Log("Setting cameraFOV to " + currentDesign.cameraFOV);

				Frame frame = Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame();
				
				// Shadow and outline copies share each chunk's mesh at 1.08 scale; the shadow is
				// moved by a further (0.05 × model X, 0, 0.1 × model Z).
				shadowFrameObj = NGUITools.AddChild(frame.transform.parent.gameObject);
				outlineFrameObj = NGUITools.AddChild(frame.transform.parent.gameObject);

				shadowFrameObj.transform.localScale = Vector3.one*1.08f;
				shadowFrameObj.transform.localPosition = frame.transform.localPosition - new Vector3(0.04f*xSize + 0.04f, 0.04f*ySize + 0.04f, 0.08f*(zSize-modelZSize/2))
					+ new Vector3(0.05f*modelXSize, 0, 0.1f*modelZSize);
				outlineFrameObj.transform.localScale = Vector3.one*1.08f;
				outlineFrameObj.transform.localPosition = frame.transform.localPosition - new Vector3(0.04f*xSize + 0.04f, 0.04f*ySize + 0.04f, 0.08f*(zSize-modelZSize/2));
				if (frame.transform.childCount > 0)
				{
					Transform chunks = frame.transform.GetChild(0);
					
					for (int j = 0; j < chunks.childCount; j++)
					{
						Transform vChunk = chunks.GetChild(j);
						
						GameObject shadowChunkObj = NGUITools.AddChild(shadowFrameObj);
						GameObject outlineChunkObj = NGUITools.AddChild(outlineFrameObj);
						shadowChunkObj.AddComponent<MeshFilter>();
						outlineChunkObj.AddComponent<MeshFilter>();
						shadowChunkObj.transform.localPosition = vChunk.localPosition;
						outlineChunkObj.transform.localPosition = vChunk.localPosition;
						shadowChunkObj.GetComponent<MeshFilter>().mesh = vChunk.GetComponent<MeshFilter>().mesh;
						outlineChunkObj.GetComponent<MeshFilter>().mesh = vChunk.GetComponent<MeshFilter>().mesh;
						shadowChunkObj.AddComponent<MeshRenderer>();
						outlineChunkObj.AddComponent<MeshRenderer>();
						shadowChunkObj.GetComponent<MeshRenderer>().material = ShapeCapture.Instance.materialMeshShadow;
						outlineChunkObj.GetComponent<MeshRenderer>().material = ShapeCapture.Instance.materialMeshOutline;

						// The original chunks move to ManipulationControls, and the copies go to
						// Shapes and Water, so each camera's culling mask decides which of them it
						// draws.
						vChunk.gameObject.layer = LayerMask.NameToLayer("ManipulationControls");
						shadowChunkObj.layer = LayerMask.NameToLayer("Shapes");
						outlineChunkObj.layer = LayerMask.NameToLayer("Water");
					}
				}
			}
			else
			{
				// Other test types use 30% of the design's own field of view to frame the model
				// closer.
				currentDesign.cameraFOV *= 0.3f; // on occasion need it closer
			}
		}
		else if (currentDesign.designType == EnuDesignType.Hero)
		{
			// Hero pictures use a fixed field of view, with the editor camera placed 120 units
			// along the head's forward axis and aimed back at the head over a transparent
			// background.
			currentDesign.cameraFOV = DesignInfo.heroPictureCameraFOV;

			if (ReferenceManagerSplash.Instance.editorHero != null)
			{
				ReferenceManagerSplash.Instance.editorShapesCamera.transform.position = ReferenceManagerSplash.Instance.editorHero.headTransform.position + DesignInfo.heroPictureAngleTweak * ReferenceManagerSplash.Instance.editorHero.headTransform.forward * 120;
				Vector3 newForwardDir = ReferenceManagerSplash.Instance.editorHero.headTransform.position - ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
				ReferenceManagerSplash.Instance.editorShapesCamera.transform.rotation = Quaternion.LookRotation(Vector3.Normalize(newForwardDir), Vector3.back);
			}
			ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = DesignInfo.heroPictureCameraFOV;

			ReferenceManagerSplash.Instance.home3DSceneCamera.enabled = false;
			ReferenceManagerSplash.Instance.editorShapesCamera.clearFlags = CameraClearFlags.SolidColor;
			ReferenceManagerSplash.Instance.editorShapesCamera.backgroundColor = new Color(0, 0, 0, 0);
			ReferenceManagerEditor.Instance.platformBaseRenderer.enabled = false;
			ReferenceManagerStart.Instance.homePageCamera.enabled = false;
		}

		// Saved here and restored after capture because the next lines change the home camera's
		// field of view.
		homeCameraFOV = ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView;

		// Widens the FOV so the view that filled the screen height now fills 75% of the capture
		// square: screen 768, capture 512 and FOV 30° give 2·atan(768·tan 15° / 384) ≈ 56.4°.
		float snapshotFOV = (360f/Mathf.PI) * Mathf.Atan(Screen.height*Mathf.Tan((Mathf.PI/180) * currentDesign.cameraFOV*0.5f) / (0.75f * snapshotHeight));
		float snapshotFOVbg = (360f/Mathf.PI) * Mathf.Atan(Screen.height*Mathf.Tan((Mathf.PI/180) * ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView*0.5f) / (0.75f * snapshotHeight));
		playbackCamera.fieldOfView = snapshotFOV;
		ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView = snapshotFOVbg;

		if (meshTypeForTest == 1)
		{
			// Test type 1 refreshes the third shape's bounds and raises the blur spread for the
			// large capture.
			ViewShape shape = ShapeManager.Instance.shapes[2].GetComponent<ViewShape>();
			shape.meshForDisplay.RecalculateBounds();

			ReferenceManagerSplash.Instance.editorShapesCamera.gameObject.GetComponent<UnityStandardAssets.ImageEffects.Blur>().blurSpread = 0.6f;
		}

		bool skipUpload = false;
		// Manual mode: arrow keys rescale the shapes each frame until G captures, R captures and
		// decrements testCount, or S captures without uploading.
		if (meshRendering && waitForGKey)
		{
			if (meshTypeForTest == 3)
			{
				Singleton<World>.Instance.modifyTerrain.ClearSelection();
			}

			DataModelMesh dm = MeshManager.Instance.GetMeshData(currentDesign.globalUID);
			shapeScale = dm.initialScale;
			ReferenceManagerSplash.Instance.editorShapesCamera.backgroundColor = new Color(0.8627451f, 0.54901963f, 0.23137255f, 1.0f);
			MeshRenderer previewTextureMesh = ReferenceManagerSplash.Instance.editorShapesCamera.transform.GetChild(0).GetComponent<MeshRenderer>();
			if (previewTextureMesh)
			{
				previewTextureMesh.gameObject.SetActive(true);
				yield return StartCoroutine(SocialManager.Instance.LoadMeshTextureWWW(dm.largePictureUrl, currentDesign.globalUID, null, false));
				previewTextureMesh.material.mainTexture = dm.largeTexture;
			}
			
			while (!Input.GetKeyDown(KeyCode.G) && !Input.GetKeyDown(KeyCode.R) && !Input.GetKeyDown(KeyCode.S))
			{
				if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow))
				{
					float scaleChange = 1;
					// Above a scale of 2 each press changes it by 2, so 10 becomes 12 with factor
					// 1.2; at 2 or below each press multiplies it by 1.2 or 0.8.
					if (shapeScale > 2)
					{
						float scaleDiff = (Input.GetKeyDown(KeyCode.UpArrow) ? 2 : -2);
						scaleChange = (shapeScale + scaleDiff) / shapeScale;
						shapeScale += scaleDiff;
					}
					else
					{
						scaleChange = (Input.GetKeyDown(KeyCode.UpArrow)) ? 1.2f : 0.8f;
						shapeScale *= scaleChange;
					}
					Debug.Log("Scaling by " + scaleChange + " current scale " + shapeScale);

					foreach (GameObject shape in ShapeManager.Instance.shapes)
					{
						// Positions are scaled about the world origin together with the shapes, so
						// their layout grows or shrinks around the origin.
						shape.transform.position = shape.transform.position * scaleChange;
						shape.transform.localScale *= scaleChange;
					}
				}

				yield return null;
			}
			
			if (Input.GetKeyDown(KeyCode.S))
			{
				skipUpload = true;
			}
			else if (Input.GetKeyDown(KeyCode.R))
			{
				testCount--;
			}
		}

		// A transparent background is set, and one frame passes before the capture so it takes
		// effect.
		ReferenceManagerSplash.Instance.editorShapesCamera.backgroundColor = new Color(0, 0, 0, 0);
		yield return null;

		// The capture square is centred on screen; a 1024 by 768 screen with a 512 capture gives
		// offsets of 256 and 128.
		int offsetX = (int)(0.5f * (UnityEngine.Screen.width - snapshotWidth));
		int offsetY = (int)(0.5f * (UnityEngine.Screen.height - snapshotHeight));
		yield return StartCoroutine(GetSnapShot.Instance.TakeScreenshotSection(offsetX, offsetY, snapshotWidth, snapshotHeight,(currentDesign.designType == EnuDesignType.Hero), 0f));

		// The captured texture is read from GetSnapShot after the capture coroutine finishes, then
		// encoded as PNG.
		Texture2D snapshotTexture = GetSnapShot.Instance.snapShotTexture;
		byte[] bytes = snapshotTexture.EncodeToPNG();

		if (!skipUpload && (meshRendering || SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh))
		{
			// restore blur after upscale
			if (meshTypeForTest < 100)
			{
				ReferenceManagerSplash.Instance.editorShapesCamera.gameObject.GetComponent<UnityStandardAssets.ImageEffects.Blur>().blurSpread = 0.15f;
			}
			// The camera is limited to the central quarter of the screen so a 64-pixel capture of
			// the same view makes the thumbnail.
			playbackCamera.rect = new Rect(0.375f, 0.375f, 0.25f, 0.25f);
			yield return null;
			snapshotWidth = 64;
			snapshotHeight = snapshotWidth;
			offsetX = (int)(0.5f * (UnityEngine.Screen.width - snapshotWidth));
			offsetY = (int)(0.5f * (UnityEngine.Screen.height - snapshotHeight));
			yield return StartCoroutine(GetSnapShot.Instance.TakeScreenshotSection(offsetX, offsetY, snapshotWidth, snapshotHeight, false, 0f));

			snapshotTexture = GetSnapShot.Instance.snapShotTexture;
			byte[] bytesThumbnail = snapshotTexture.EncodeToPNG();
			
			// Both images are also saved under PATH_MESHES as the global UID with ".png" for the
			// thumbnail and "_lrg.png" for the large image.
			File.WriteAllBytes(MakerAssets.PATH_MESHES + currentDesign.globalUID + ".png", bytesThumbnail);
			File.WriteAllBytes(MakerAssets.PATH_MESHES + currentDesign.globalUID + "_lrg.png", bytes);
			
			while (waitingOnAddMesh)
			{
				yield return null;
			}

			DataModelMesh dm = MeshManager.Instance.GetMeshData(currentDesign.globalUID);
			// Serialized mesh data is uploaded with the icons only when the manual keys changed
			// the scale from its initial value.
			if (shapeScale == dm.initialScale)
			{

				yield return StartCoroutine(SocialManager.Instance.EditMeshIcons(currentDesign.globalUID, bytesThumbnail, bytes, null, HandleSocialEvents.Instance.gameObject));
			}
			else
			{
				dm.initialScale = shapeScale;

				yield return StartCoroutine(SocialManager.Instance.EditMeshIcons(currentDesign.globalUID, bytesThumbnail, bytes, dm.DoSerializeBase(), HandleSocialEvents.Instance.gameObject));
			}

			if (SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh)
			{
				// Import requests report completion with the message ID, pop receipt and dequeue
				// count; the reply reaches HandleReplies, which deletes the message on a non-zero
				// result.
				SocialManager.Instance.SetMeshProcessed(currentProduct.messageID, currentProduct.additionalID, currentProduct.dequeueCount, true, gameObject);
			}
		}
		else if (!skipUpload)
		{
			// Design thumbnails are 64 pixels for heroes and 256 otherwise, with the field of view
			// recomputed for the smaller square so framing matches the large image.
			snapshotWidth = (currentDesign.designType == EnuDesignType.Hero) ? 64 : 256;
			snapshotHeight = snapshotWidth;
			offsetX = (int)(0.5f * (UnityEngine.Screen.width - snapshotWidth));
			offsetY = (int)(0.5f * (UnityEngine.Screen.height - snapshotHeight));

			snapshotFOV = (360f/Mathf.PI) * Mathf.Atan(Screen.height*Mathf.Tan((Mathf.PI/180) * currentDesign.cameraFOV*0.5f) / (0.75f * snapshotHeight));
			snapshotFOVbg = (360f/Mathf.PI) * Mathf.Atan(Screen.height*Mathf.Tan((Mathf.PI/180) * ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView*0.5f) / (0.75f * snapshotHeight));
			ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = snapshotFOV;
			ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView = snapshotFOVbg;

			yield return StartCoroutine(GetSnapShot.Instance.TakeScreenshotSection(offsetX, offsetY, snapshotWidth, snapshotHeight,(currentDesign.designType == EnuDesignType.Hero), 0f));
			byte[] bytesThumbnail = GetSnapShot.Instance.snapShotTexture.EncodeToPNG();

			// Both PNGs are saved under PATH_EXPORT before upload, and GeneratePVR reads them from
			// there.
			File.WriteAllBytes(MakerAssets.PATH_EXPORT + currentDesign.globalUID + ".png", bytes);
			File.WriteAllBytes(MakerAssets.PATH_EXPORT + currentDesign.globalUID + "thumb.png", bytesThumbnail);

			byte[] pvrTexture = null;
			byte[] pvrThumbnail = null;

			if (generatePVR)
			{
				yield return StartCoroutine(GeneratePVR(MakerAssets.PATH_EXPORT + currentDesign.globalUID + ".png"));
				yield return StartCoroutine(GeneratePVR(MakerAssets.PATH_EXPORT + currentDesign.globalUID + "thumb.png"));

				pvrTexture = File.ReadAllBytes(MakerAssets.PATH_EXPORT + currentDesign.globalUID + ".pvr");
				pvrThumbnail = File.ReadAllBytes(MakerAssets.PATH_EXPORT + currentDesign.globalUID + "thumb.pvr");
			}

			// upload the data
			if (bytes.Length == 1185 || bytes.Length == 1672)
			{
				Application.Quit();
			}
			// Uploads both PNGs, the PVR pair or nulls, and the request and modification date with
			// the message ID and pop receipt; the reply is handled by HandleReplies.
			SocialManager.Instance.SetDesignImage(currentProduct.messageID , currentProduct.additionalID , currentProduct.dequeueCount , currentRequest , currentDesign.modificationDate , bytes , bytesThumbnail , pvrTexture , pvrThumbnail , gameObject);
		}

		// Restores the home camera's field of view saved before the capture.
		ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView = homeCameraFOV;

		Clear();

		Destroy(snapshotTexture);

		// The voxel shadow and outline copies exist only for test type 3, so each is destroyed
		// only if it was created.
		if (outlineFrameObj)
		{
			Destroy(outlineFrameObj);
		}
		if (shadowFrameObj)
		{
			Destroy(shadowFrameObj);
		}
		// Cleared before the next request so the watchdog can restart the loop again.
		snapshotInProgress = false;
		StartGeneratingOrGetFromQueue();
	} //GetSnapshot

	//-------------------------------------------------------
	private IEnumerator CreateSTLData( )
	{
		// Waits one frame, then until the avatar or voxel object is ready, writes the design to
		// disk and uploads the file; Gears designs are laid out and zipped first.
		yield return null;

		if (currentDesign.designType == EnuDesignType.Avatar)
		{
			// wait until avatar renderer is loaded
			while (Controller.Instance.loading)
			{
				yield return null;
			}
		}
		else if (currentDesign.designType == EnuDesignType.Voxel)
		{
			while (!ReferenceManagerEditor.Instance.voxelObject.activeSelf)
			{
				yield return null;
			}
		}

		bool success = true;

		string message = string.Empty;

		if (currentDesign.designType == EnuDesignType.Gears)
		{
			// Gears parts are laid out for export and the coroutine waits until positioning and
			// CSG processing finish.
			GearsManager.Instance.LayoutDesignPartsForExport();

			while (GearsManager.Instance.positioningParts)
			{
				yield return null;
			}

			while (ShapeManager.Instance.ProcessingCSGs())
			{
				yield return null;
			}

			// The Gears zip folder is created fresh or emptied, so the archive holds only this
			// export's files.
			DirectoryInfo dir = new DirectoryInfo(MakerAssets.PATH_EXPORT + currentProduct.request + Path.DirectorySeparatorChar + "zip");

			if (!dir.Exists)
			{
				dir.Create();
			}
			else
			{
				foreach (FileInfo fileInfo in dir.GetFiles())
				{
					fileInfo.Delete();
				}
			}
		}

		string path = string.Empty;
		// In STL test mode the file is written only when testGenerateSTL is set; otherwise the
		// path stays empty.
		if (SocialManager.Instance.productCreatorType != EnuProductType.STLTest || testGenerateSTL)
		{
			path = EventManager.SaveToDisk(currentDesign.globalUID , currentProduct.messageID , currentDesign.designType , 0);
		}

		if (SocialManager.Instance.productCreatorType == EnuProductType.STLTest)
		{
			// STL test mode waits for the G key before continuing.
			while (!Input.GetKeyDown(KeyCode.G))
			{
				yield return null;
			}
		}

		if (currentDesign.designType == EnuDesignType.Gears)
		{
			// zip_dir.bat from BlenderScripts packs the zip folder into design.zip, which replaces
			// the path to upload.
			string folderName = path + Path.DirectorySeparatorChar + "zip";
			string zipFileName = path + Path.DirectorySeparatorChar + "design.zip";

			Process process = new Process();
			process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.FileName = "\"" + Environment.GetEnvironmentVariable("BlenderScripts") + "\\zip_dir.bat\"";
			process.StartInfo.Arguments = "\"" + folderName + "\" \"" + zipFileName + "\"";
			process.StartInfo.WorkingDirectory = Environment.GetEnvironmentVariable("BlenderScripts");

			Debug.Log("Start process: " + process.StartInfo.FileName + " " + process.StartInfo.Arguments);

			process.EnableRaisingEvents = true;
			process.Start();

			if (!process.WaitForExit(1000 * 60 * 60)) // 1 hour
			{
				process.Close();
			}

			int ExitCode = process.ExitCode;
			path = zipFileName;
		}

		// Mesh tester mode skips the upload and keeps success true, so the request is cleared as
		// finished.
		if (!meshTester)
		{
			if (path != string.Empty)
			{
				FileInfo fileInfo = new FileInfo(path);

				// An empty or missing file fails the request with a message instead of being
				// uploaded.
				if (fileInfo.Exists && fileInfo.Length > 0)
				{
					FileStream reader = fileInfo.OpenRead();
					byte[] data = new byte[fileInfo.Length];
					reader.Read(data, 0, data.Length);
					reader.Close();

					yield return SocialManager.Instance.SetDesignSTL(currentProduct.messageID, currentProduct.additionalID, currentProduct.dequeueCount, currentDesign.modificationDate, data, currentDesign.designType == EnuDesignType.Gears, gameObject);
					message = string.Empty;
				}
				else
				{
					message = "STL file " + path + " does not exist or is empty.";
					success = false;
				}
			}
			else
			{
				message = "STL file was not created.";
				success = false;
			}
		}

		DirectoryInfo exportDirInfo = new DirectoryInfo(MakerAssets.PATH_EXPORT + currentProduct.request);

		// Export files are removed unless keepFiles is set, whether or not the upload happened.
		if (!keepFiles && exportDirInfo.Exists)
		{
			foreach (FileInfo fileInfo in exportDirInfo.GetFiles())
			{
				fileInfo.Delete();
			}
		}

		if (success)
		{
			Clear();
			StartGeneratingOrGetFromQueue();
		}
		else
		{
			SkipCurrentDesign("CreateSTLData", message);
		}
	} //CreateSTLData

	//-------------------------------------------------------
	private IEnumerator CreateBabylonMeshData()
	{
		// Waits two frames, then exports the first visible shape's mesh as a Babylon file named
		// after its mesh UID; the file is written but not uploaded here.
		yield return null;
		yield return null;
		
		// Export to Babylon.JS
		string meshUID = ShapeManager.Instance.shapes[0].GetComponent<ViewShape>().dataModelShape.modelBase.meshUID;
		
		// Files go into a subfolder named by the UID's first two characters, so UID "ab12" is
		// written under "ab".
		string pathExport = MakerAssets.PATH_EXPORT + meshUID.Substring(0, 2);
		
		DirectoryInfo subDirInfo = new DirectoryInfo(pathExport);
		if (!subDirInfo.Exists)
		{
			subDirInfo.Create();
		}
		
		SceneBuilder sceneBuilder = new SceneBuilder(pathExport , meshUID, new ExportationOptions());
		
		List<MeshFilter> mfl = new List<MeshFilter>();
		foreach (GameObject go in ShapeManager.Instance.shapes)
		{
			ViewShape viewShape = go.GetComponent<ViewShape>();
			
			if (viewShape.GetComponent<Renderer>().enabled)
			{
				mfl.Add(go.GetComponent<MeshFilter>());
			}
		}

		float gameObjProgress = 0;
		// Only the first collected mesh is converted, even when several shapes are visible.
		sceneBuilder.ConvertUnityMeshToBabylon(mfl[0].sharedMesh, mfl[0].transform, mfl[0].gameObject, gameObjProgress);
		
		sceneBuilder.WriteToBabylonFile();

		bool success = true;
		if (success)
		{
			Clear();
			StartGeneratingOrGetFromQueue();
		}
		else
		{
			SkipCurrentDesign("CreateBabylonMeshData", string.Empty);
		}
	}

	IEnumerator CreateBabylonSceneData()
	{
		// Collects mesh filters by design type, converts each into one Babylon scene named by the
		// global UID under PATH_EXPORT, and uploads it through SendBabylonDesign.
		yield return null;

		SceneBuilder sceneBuilder = new SceneBuilder(MakerAssets.PATH_EXPORT, currentDesign.globalUID, new ExportationOptions());

		List<MeshFilter> mfl = new List<MeshFilter>();
		if (currentDesign.designType == EnuDesignType.Avatar)
		{
			// wait until avatar renderer is loaded
			while (Controller.Instance.loading)
			{
				yield return null;
			}

			// The avatar's skinned mesh is baked into a static mesh on a temporary object with a
			// fixed position and a 180° turn about X.
			Animator anim = GameObjectExtensions.FirstAncestorOfType<Animator>(GameObject.Find("Global"));
			SkinnedMeshRenderer skinnedRenderer = anim.gameObject.GetComponentInChildren<SkinnedMeshRenderer>();
			Mesh baked = new Mesh();
			skinnedRenderer.BakeMesh(baked);

			GameObject bakedObject = new GameObject();
			bakedObject.transform.position = new Vector3(1.67f, 1.56f, 0);
			bakedObject.AddComponent<MeshFilter>();
			bakedObject.GetComponent<MeshFilter>().mesh = baked;
			bakedObject.transform.localScale = new Vector3(1, 1, 1);
			bakedObject.transform.localRotation = Quaternion.AngleAxis(180, Vector3.right);
			mfl.Add(bakedObject.GetComponent<MeshFilter>());

			// Destroy takes effect after the current frame, and no yield comes before the
			// conversion loop, so the baked object is still there when it is converted.
			Destroy(bakedObject);
		}
		else if (currentDesign.designType == EnuDesignType.Voxel)
		{
			GameObject volume = GameObject.Find("PicaVoxel Volume");

			// Voxel meshes are taken from every transform with a MeshFilter under the volume's
			// "Frame 1/Chunks" child.
			GameObject chunkParent = volume.transform.Find("Frame 1").Find("Chunks").gameObject; 
			if (chunkParent != null)
			{
				foreach (Transform child in chunkParent.GetComponentsInChildren<Transform>())
				{
					if (child.GetComponent<MeshFilter>())
					{
						mfl.Add(child.GetComponent<MeshFilter>());
					}
				}
			}
			
			string albedoFilename = currentDesign.globalUID + "_a.png";
			string reflectivityFilename = currentDesign.globalUID + "_r.png";
			string albedoFullPath = MakerAssets.PATH_EXPORT + Path.DirectorySeparatorChar + albedoFilename;
			string reflectivityFullPath = MakerAssets.PATH_EXPORT + Path.DirectorySeparatorChar + reflectivityFilename;
			
			FileInfo albedoFile = new FileInfo(albedoFullPath);
			// OpenWrite keeps an existing file's old bytes, so SetLength(0) truncates it before
			// the new PNG is written.
			FileStream writer = albedoFile.OpenWrite();
			byte[] imageData = Singleton<World>.Instance.coloursTexture.EncodeToPNG();
			Debug.Assert(imageData.Length > 0);
			writer.SetLength(0);
			writer.Flush();
			writer.Write(imageData, 0, imageData.Length);
			writer.Close();

			FileInfo reflectivityFile = new FileInfo(reflectivityFullPath);
			FileStream writer2 = reflectivityFile.OpenWrite();
			byte[] reflectivityData = Singleton<World>.Instance.propertiesTexture.EncodeToPNG();
			Debug.Assert(imageData.Length > 0);
			writer2.SetLength(0);
			writer2.Flush();
			writer2.Write(reflectivityData, 0, reflectivityData.Length);
			writer2.Close(); 
			
			yield return null;
			yield return null;
			
			BabylonExport.Entities.BabylonTexture albedo = new BabylonExport.Entities.BabylonTexture();
			albedo.name = albedoFilename;
			
			BabylonExport.Entities.BabylonTexture reflectivity = new BabylonExport.Entities.BabylonTexture();
			reflectivity.name = reflectivityFilename;
			
			// One material references the colour and property textures by file name, and its new
			// GUID is kept in babylonMaterialId.
			BabylonExport.Entities.BabylonPBRMaterial material = new BabylonExport.Entities.BabylonPBRMaterial();
			material.name = "blocker";
			material.id = Guid.NewGuid().ToString();
			babylonMaterialId = material.id;

			material.useEmissiveAsIllumination = true; 
			material.useSpecularOverAlpha = true;
			material.useRadianceOverAlpha = true;
			material.environmentIntensity = RenderSettings.ambientIntensity;
			material.albedoTexture = albedo;
			material.reflectivityTexture = reflectivity;
			
			sceneBuilder.AddMaterial(material);
			sceneBuilder.StoreMaterials();
		}
		else if (currentDesign.designType == EnuDesignType.Doodler)
		{
			// Doodler designs export every mesh under the "Curves" and "MainObject" objects, when
			// those exist.
			GameObject curves = GameObject.Find("Curves");
			if (curves != null)
			{
				foreach (Transform child in curves.GetComponentsInChildren<Transform>())
				{
					if (child.GetComponent<MeshFilter>())
					{
						mfl.Add(child.GetComponent<MeshFilter>());
					}
				}
			}
			
			GameObject mainObject = GameObject.Find("MainObject");
			if (mainObject != null)
			{
				foreach (Transform child in mainObject.GetComponentsInChildren<Transform>())
				{
					if (child.GetComponent<MeshFilter>())
					{
						mfl.Add(child.GetComponent<MeshFilter>());
					}
				}
			}
		}
		else
		{
			// Other designs export each shape whose renderer is enabled.
			foreach (GameObject go in ShapeManager.Instance.shapes)
			{
				ViewShape viewShape = go.GetComponent<ViewShape>();

				if (viewShape.GetComponent<Renderer>().enabled)
				{
					mfl.Add(go.GetComponent<MeshFilter>());
				}
			}
		}

		float gameObjProgress = 0;
		for (int i = 0; i < mfl.Count; i++)
		{
			sceneBuilder.ConvertUnityMeshToBabylon(mfl[i].sharedMesh, mfl[i].transform, mfl[i].gameObject, gameObjProgress);
		}

		// Materials are stored before the file is written so the scene file includes them.
		sceneBuilder.StoreMaterials();
		sceneBuilder.WriteToBabylonFile();

		string message;
		// Success depends only on the upload step finding the written files; a missing file skips
		// the request with its message.
		bool success = SendBabylonDesign(MakerAssets.PATH_EXPORT, out message);

		if (success)
		{
			Clear();
			StartGeneratingOrGetFromQueue();
		}
		else
		{
			SkipCurrentDesign("CreateBabylonMeshData", message);
		}
	} //CreateBabylonSceneData

	//-------------------------------------------------------
	bool SendBabylonDesign(string path, out string message)
	{
		// Uploads the .babylon file for currentDesign from the given folder and returns false with
		// a reason when the files are missing or empty.
		if (path != string.Empty)
		{
			FileInfo babylonFile = new FileInfo(path + currentDesign.globalUID + ".babylon");
			FileInfo babylonAlbedoFile = new FileInfo(path + currentDesign.globalUID + "_a.png");
			FileInfo babylonReflectivityFile = new FileInfo(path + currentDesign.globalUID + "_r.png");
			
			if (babylonFile.Exists && babylonFile.Length > 0)
			{
				// Voxel designs also need both non-empty texture files; other types need only the
				// scene file.
				if (currentDesign.designType != EnuDesignType.Voxel || (babylonAlbedoFile.Exists && babylonAlbedoFile.Length > 0  && babylonReflectivityFile.Exists && babylonReflectivityFile.Length > 0))
				{
					FileStream reader = babylonFile.OpenRead();
					byte[] data = new byte[babylonFile.Length];
					reader.Read(data, 0, data.Length);
					reader.Close();

					byte[] albedoData = null;
					byte[] reflectivityData = null;
					if (currentDesign.designType == EnuDesignType.Voxel)
					{
						reader = babylonAlbedoFile.OpenRead();
						albedoData = new byte[babylonAlbedoFile.Length];
						reader.Read(albedoData, 0, albedoData.Length);
						reader.Close();
						
						reader = babylonReflectivityFile.OpenRead();
						reflectivityData = new byte[babylonReflectivityFile.Length];
						reader.Read(reflectivityData, 0, reflectivityData.Length);
						reader.Close();

						// Only the two textures are gzipped; the scene data is uploaded as read.
						using (var compressedFile = new MemoryStream())
						{
							using (GZipOutputStream compressedStream = new GZipOutputStream(compressedFile))
							{
								compressedStream.Write(albedoData, 0, albedoData.Length);
							}
							albedoData = compressedFile.ToArray();
						}

						using (var compressedFile = new MemoryStream())
						{
							using (GZipOutputStream compressedStream = new GZipOutputStream(compressedFile))
							{
								compressedStream.Write(reflectivityData, 0, reflectivityData.Length);
							}
							reflectivityData = compressedFile.ToArray();
						}
					}

					Debug.Log("uploading design " + currentProduct.request);
					// The request string is passed as the design to update, along with the queue
					// message details that HandleReplies uses to delete the message.
					SocialManager.Instance.SetDesignBabylon(currentProduct.request, data, albedoData, reflectivityData, currentProduct.messageID, currentProduct.additionalID, currentProduct.dequeueCount, currentDesign.modificationDate, gameObject);
					message = string.Empty;
					return true;
				}
			}
			message = "files at " + path + " do not exist or are empty.";
		}
		else
		{
			message = "Babylon file was not created.";
		}
		return false;
	}
	
	//-------------------------------------------------------
	public void Clear()
	{
		// Drops the design and request and unloads meshes, UMA assets and the editor hero, so the
		// next request starts from an empty scene.
		currentDesign = null;
		currentRequest = string.Empty;

		MeshManager.Instance.RemoveNonDefaultMeshes();

		// Controller may be absent, so UMA assets are unloaded only when it exists.
		if (Controller.Instance != null)
		{
			Controller.Instance.UnloadUMAAssets();
		}
		HeroEditor.Instance.ClearEditorHero();
	}
} //ProductCreator
