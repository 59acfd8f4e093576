/*
 * Stores one shape as metadata plus geometry that is either a contour curve, a plain triangle mesh
 * or voxel data, and moves it between memory, local files, bundled resources and thumbnail
 * textures. Metadata and geometry are serialized on their own paths into a ".mshmeta" and a ".msh"
 * file under MakerAssets.PATH_MESHES. Geometry loads lazily: GetBaseData reads the ".msh" file or
 * a bundled "_msh" TextAsset and passes the bytes to DoDeserializeBase, and isBaseDataLoaded
 * records that this has happened. Clone, DoSerializeBase and Save call GetBaseData when needed, so
 * geometry is on hand before it is copied or written. Textures follow a similar lookup, bundled
 * resources first and then a local PNG, and are cached in the texture fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DataModel;
using PicaVoxel;
using ProtoBuf;
using ProtoBuf.Meta;
using UnityEngine;
using Object = UnityEngine.Object;


/// <summary>
/// Shape model whose inherited metadata fields sit beside geometry arrays; which arrays are
/// meaningful depends on meshType (points/controls/natural for Contour,
/// vertices/uv/triangles/normals/attachments for SimpleMesh, voxelData for Voxels).
/// </summary>
public class DataModelMesh : DataModelMeshMetadata
{
	/// <summary>
	/// Raised by OnMeshChanged; callers decide when geometry counts as changed.
	/// </summary>
	public delegate void MeshChangeHandler();

	public delegate void OwnerNameChangeHandler();

	/// <summary>
	/// Raised by SetTexture after a thumbnail is assigned.
	/// </summary>
	public delegate void TextureChangeHandler();

	public int[] triangles;

	public int[] trianglesWeldedVerts;

	[HideInInspector]
	public bool isBaseDataLoaded;

	[HideInInspector]
	public bool isText;

	[HideInInspector]
	public bool isTextureRequestRunning;

	public Texture2D largeTexture;

	public Texture2D texture;

	public Vector2[] uv;

	public Vector3[] vertices;

	/// <summary>
	/// Each entry is one outline as an ordered run of vertex indices, filled by
	/// ExtractOutlineFromText or ExtractOutlinePoints and emptied by ClearBaseData.
	/// </summary>
	public List<int[]> outlineFragmentsList = new List<int[]>();

	public bool[] natural;

	public Vector3[] normals;

	public bool isFilled;

	public int vertexCount;

	public byte[] voxelData;

	public bool newShape;

	public Vector3[] attachmentPoints;

	public Vector3[] attachmentRotations;

	public Vector3[] points;

	/// <summary>
	/// Two Bezier handles per entry of points: the in handle at index 2*i and the out handle at
	/// 2*i+1, so its length is twice that of points.
	/// </summary>
	public Vector3[] controls;

	/// <summary>
	/// Used when a stored SimpleMesh has a scale of 0, where DoDeserializeBase falls back to 20.
	/// </summary>
	public float initialScale = 20f;

	public string rarity = "Common";

	public static int globalCopyCount;

	public int copyCount;

	public event MeshChangeHandler onMeshChangedE;

	public event TextureChangeHandler onTextureChangedE;

	public event OwnerNameChangeHandler onOwnerNameChangedE;

	/// <summary>
	/// Checks only for the metadata file, so this is true even when the ".msh" geometry file is
	/// absent.
	/// </summary>
	public bool IsStoredLocally
	{
		get
		{
			var fileInfo = new FileInfo(MakerAssets.PATH_MESHES + uniqueID + ".mshmeta");
			return fileInfo.Exists;
		}
	}

	/// <summary>
	/// Deep-copies the geometry arrays element by element, so editing the clone's arrays leaves
	/// this instance untouched. The clone keeps the same uniqueID but is marked as loaded, not on
	/// the server and not modified locally. The source's base data is loaded first if needed, so a
	/// mesh whose geometry is still on disk still yields a filled copy.
	/// </summary>
	public DataModelMesh Clone()
	{
		globalCopyCount++;
		var dataModelMesh = new DataModelMesh();
		dataModelMesh.copyCount = globalCopyCount + 1;
		dataModelMesh.uniqueID = uniqueID;
		dataModelMesh.meshName = meshName;
		dataModelMesh.localisedName = localisedName;
		dataModelMesh.languageCode = languageCode;
		dataModelMesh.source_link = source_link;
		dataModelMesh.isText = isText;
		dataModelMesh.isBaseDataLoaded = true;
		dataModelMesh.isOnServer = false;
		dataModelMesh.isModifiedLocally = false;
		if (!isBaseDataLoaded) GetBaseData();
		if (vertices != null)
		{
			dataModelMesh.vertices = new Vector3[vertices.Length];
			for (var i = 0; i < vertices.Length; i++) dataModelMesh.vertices[i] = vertices[i];
		}

		if (uv != null)
		{
			dataModelMesh.uv = new Vector2[uv.Length];
			for (var j = 0; j < uv.Length; j++) dataModelMesh.uv[j] = uv[j];
		}

		if (triangles != null)
		{
			dataModelMesh.triangles = new int[triangles.Length];
			for (var k = 0; k < triangles.Length; k++) dataModelMesh.triangles[k] = triangles[k];
		}

		if (trianglesWeldedVerts != null)
		{
			dataModelMesh.trianglesWeldedVerts = new int[trianglesWeldedVerts.Length];
			for (var l = 0; l < trianglesWeldedVerts.Length; l++) dataModelMesh.trianglesWeldedVerts[l] = trianglesWeldedVerts[l];
		}

		if (normals != null)
		{
			dataModelMesh.normals = new Vector3[normals.Length];
			for (var m = 0; m < normals.Length; m++) dataModelMesh.normals[m] = normals[m];
		}

		// Each fragment gets its own new array, so the clone's outlines share no storage with this
		// instance.
		if (outlineFragmentsList != null)
			foreach (var fragment in outlineFragmentsList)
			{
				var fragmentCopy = new int[fragment.Length];
				for (var n = 0; n < fragment.Length; n++) fragmentCopy[n] = fragment[n];
				dataModelMesh.outlineFragmentsList.Add(fragmentCopy);
			}

		dataModelMesh.initialScale = initialScale;
		return dataModelMesh;
	}

	/// <summary>
	/// Rotates, scales and then offsets every vertex in place, with no copy kept. Scale is
	/// multiplied by 0.05 and position by 100*0.05=5. For example, newScale 20 with identity
	/// rotation and newPosition (1,0,0) turns vertex (1,0,0) into (1,0,0)+(5,0,0) = (6,0,0). Throws
	/// if vertices is null.
	/// </summary>
	public void ScaleAndRotate(float newScale, Quaternion newRotation, Vector3 newPosition)
	{
		for (var i = 0; i < vertices.Length; i++)
		{
			vertices[i] = 0.05f * newScale * (newRotation * vertices[i]);
			vertices[i] += newPosition * 100f * 0.05f;
		}
	}

	/// <summary>
	/// Copies the fields into a plain DataModelMeshMetadata so that only metadata, not geometry,
	/// reaches the serializer. The tag list is a new list, but it holds the same DataModelTag
	/// objects.
	/// </summary>
	public byte[] DoSerializeMetadata()
	{
		var dataModelMeshMetadata = new DataModelMeshMetadata();
		dataModelMeshMetadata.uniqueID = uniqueID;
		dataModelMeshMetadata.ownerID = ownerID;
		dataModelMeshMetadata.ownerName = ownerName;
		dataModelMeshMetadata.meshName = meshName;
		dataModelMeshMetadata.localisedName = localisedName;
		dataModelMeshMetadata.isPublic = isPublic;
		dataModelMeshMetadata.isInDrawer = isInDrawer;
		dataModelMeshMetadata.isInToyDesignerDrawer = isInToyDesignerDrawer;
		dataModelMeshMetadata.isInVoxelDrawer = isInVoxelDrawer;
		dataModelMeshMetadata.unlocked = unlocked;
		dataModelMeshMetadata.unlockedOn = unlockedOn;
		dataModelMeshMetadata.drawerID = drawerID;
		dataModelMeshMetadata.meshType = meshType;
		dataModelMeshMetadata.pictureUrl = pictureUrl;
		dataModelMeshMetadata.largePictureUrl = largePictureUrl;
		dataModelMeshMetadata.languageCode = languageCode;
		dataModelMeshMetadata.source_link = source_link;
		dataModelMeshMetadata.cost = cost;
		dataModelMeshMetadata.localisedDescription = localisedDescription;
		dataModelMeshMetadata.useCount = useCount;
		dataModelMeshMetadata.modificationDate = modificationDate;
		dataModelMeshMetadata.isOnServer = isOnServer;
		dataModelMeshMetadata.isModifiedLocally = isModifiedLocally;
		dataModelMeshMetadata.category = category;
		dataModelMeshMetadata.tagDatas = new List<DataModelTag>();
		foreach (var item in tagDatas) dataModelMeshMetadata.tagDatas.Add(item);
		var dataModelSerializer = new DataModelSerializer();
		var memoryStream = new MemoryStream();
		dataModelSerializer.Serialize(memoryStream, dataModelMeshMetadata);
		var result = memoryStream.ToArray();
		memoryStream.Close();
		return result;
	}

	/// <summary>
	/// Builds a DataModelMeshBase holding only the arrays that matter for the current meshType and
	/// serializes it. For any other meshType, an empty base object is written.
	/// </summary>
	public byte[] DoSerializeBase()
	{
		if (!isBaseDataLoaded) GetBaseData();
		var dataModelMeshBase = new DataModelMeshBase();
		// Splits the interleaved controls array into separate in and out arrays of the same length
		// as points, so controls must hold at least 2*points.Length entries.
		if (meshType == MeshType.Contour)
		{
			dataModelMeshBase.isFilled = isFilled;
			dataModelMeshBase.vertexCount = vertexCount;
			dataModelMeshBase.points = new SerializableVector3[points.Length];
			dataModelMeshBase.inControls = new SerializableVector3[points.Length];
			dataModelMeshBase.outControls = new SerializableVector3[points.Length];
			dataModelMeshBase.natural = natural;
			for (var i = 0; i < points.Length; i++)
			{
				var vector = points[i];

				dataModelMeshBase.points[i] = new SerializableVector3(vector.x, vector.y, vector.z);
				vector = controls[i * 2];

				dataModelMeshBase.inControls[i] = new SerializableVector3(vector.x, vector.y, vector.z);
				vector = controls[i * 2 + 1];

				dataModelMeshBase.outControls[i] = new SerializableVector3(vector.x, vector.y, vector.z);
			}
		}
		else if (meshType == MeshType.SimpleMesh)
		{
			// An empty points array is written in place of null, so readers of other mesh types
			// still find a non-null points array.
			dataModelMeshBase.points = new SerializableVector3[0];
			dataModelMeshBase.vertices = new SerializableVector3[vertices.Length];
			dataModelMeshBase.uv = new SerializableVector2[uv.Length];
			// Normals are optional. When they are null the field is left null, and
			// DoDeserializeBase then leaves normals untouched.
			if (normals != null) dataModelMeshBase.normals = new SerializableVector3[vertices.Length];
			for (var j = 0; j < vertices.Length; j++)
			{
				dataModelMeshBase.vertices[j] = new SerializableVector3(vertices[j].x, vertices[j].y, vertices[j].z);
				dataModelMeshBase.uv[j] = new SerializableVector2(uv[j].x, uv[j].y);
				if (normals != null) dataModelMeshBase.normals[j] = new SerializableVector3(normals[j].x, normals[j].y, normals[j].z);
			}

			dataModelMeshBase.triangles = triangles;
			// Attachment points and rotations are paired by index, so attachmentRotations must be
			// at least as long as attachmentPoints.
			dataModelMeshBase.attachmentPoints = new SerializableVector3[attachmentPoints.Length];
			dataModelMeshBase.attachmentRotations = new SerializableVector3[attachmentRotations.Length];
			for (var k = 0; k < attachmentPoints.Length; k++)
			{
				dataModelMeshBase.attachmentPoints[k] = new SerializableVector3(attachmentPoints[k].x, attachmentPoints[k].y, attachmentPoints[k].z);
				dataModelMeshBase.attachmentRotations[k] = new SerializableVector3(attachmentRotations[k].x, attachmentRotations[k].y, attachmentRotations[k].z);
			}

			dataModelMeshBase.initialScale = initialScale;
		}
		else if (meshType == MeshType.Voxels)
		{
			dataModelMeshBase.points = new SerializableVector3[0];
			dataModelMeshBase.voxelData = voxelData;
		}

		var dataModelSerializer = new DataModelSerializer();
		var memoryStream = new MemoryStream();
		dataModelSerializer.Serialize(memoryStream, dataModelMeshBase);
		var result = memoryStream.ToArray();
		memoryStream.Close();
		return result;
	}

	/// <summary>
	/// Overwrites this instance's metadata from the serialized bytes and also converts any plain
	/// string tags into DataModelTag entries.
	/// </summary>
	public void DoDeserializeMetadata(byte[] data)
	{
		var dataModelMeshMetadata = new DataModelMeshMetadata();
		var dataModelSerializer = new DataModelSerializer();
		var memoryStream = new MemoryStream(data, 0, data.Length);
		dataModelSerializer.Deserialize(memoryStream, dataModelMeshMetadata, typeof(DataModelMeshMetadata));
		memoryStream.Close();
		uniqueID = dataModelMeshMetadata.uniqueID;
		ownerID = dataModelMeshMetadata.ownerID;
		ownerName = dataModelMeshMetadata.ownerName;
		meshName = dataModelMeshMetadata.meshName;
		localisedName = dataModelMeshMetadata.localisedName;
		isPublic = dataModelMeshMetadata.isPublic;
		isInDrawer = dataModelMeshMetadata.isInDrawer;
		isInToyDesignerDrawer = dataModelMeshMetadata.isInToyDesignerDrawer;
		isInVoxelDrawer = dataModelMeshMetadata.isInVoxelDrawer;
		unlocked = dataModelMeshMetadata.unlocked;
		unlockedOn = dataModelMeshMetadata.unlockedOn;
		drawerID = dataModelMeshMetadata.drawerID;
		// A mesh that is unlocked but has drawer 0 is moved to drawer 1.
		if (drawerID == 0 && unlocked) drawerID = 1;
		meshType = dataModelMeshMetadata.meshType;
		pictureUrl = dataModelMeshMetadata.pictureUrl;
		largePictureUrl = dataModelMeshMetadata.largePictureUrl;
		languageCode = dataModelMeshMetadata.languageCode;
		source_link = dataModelMeshMetadata.source_link;
		cost = dataModelMeshMetadata.cost;
		localisedDescription = dataModelMeshMetadata.localisedDescription;
		useCount = dataModelMeshMetadata.useCount;
		isOnServer = dataModelMeshMetadata.isOnServer;
		isModifiedLocally = dataModelMeshMetadata.isModifiedLocally;
		category = dataModelMeshMetadata.category;
		tagDatas = new List<DataModelTag>();
		// When a tag object's text also appears in the string tags array, that string is blanked
		// so the loop below does not add it a second time. For example, tagDatas {"car"} with tags
		// {"car","red"} gives {"car" from tagDatas, "red" as a new tag}.
		foreach (var item in dataModelMeshMetadata.tagDatas)
		{
			tagDatas.Add(item);
			if (dataModelMeshMetadata.tags != null)
			{
				var tagIndex = Array.IndexOf(dataModelMeshMetadata.tags, item.text);
				if (tagIndex != -1) dataModelMeshMetadata.tags[tagIndex] = string.Empty;
			}
		}

		// The remaining strings become tags with userID -1 and language "en-GB".
		if (dataModelMeshMetadata.tags != null)
			foreach (var text in dataModelMeshMetadata.tags)
				if (text != string.Empty)
				{
					var dataModelTag = new DataModelTag();
					dataModelTag.text = text;
					dataModelTag.userID = -1;
					dataModelTag.languageCode = "en-GB";
					tagDatas.Add(dataModelTag);
				}

		// The date is formatted with SocialManager.TIMESTAMP_FORMAT, parsed back and marked as
		// Local. Any precision the format omits is dropped.
		var dateTime = DateTime.Parse(dataModelMeshMetadata.modificationDate.ToString(SocialManager.TIMESTAMP_FORMAT));
		modificationDate = DateTime.SpecifyKind(dateTime, DateTimeKind.Local);
	}

	/// <summary>
	/// Loads geometry from serialized bytes or, when data is null, from a placeholder for the
	/// current meshType. meshType must already be set, normally by DoDeserializeMetadata. The
	/// placeholder path leaves isBaseDataLoaded unchanged, so a later GetBaseData is still tried.
	/// </summary>
	public void DoDeserializeBase(byte[] data)
	{
		var baseDataLoaded = true;
		var dataModelMeshBase = new DataModelMeshBase();
		if (data != null)
		{
			var dataModelSerializer = new DataModelSerializer();
			var memoryStream = new MemoryStream(data, 0, data.Length);
			dataModelSerializer.Deserialize(memoryStream, dataModelMeshBase, typeof(DataModelMeshBase));
			memoryStream.Close();
		}
		else
		{
			if (meshType == MeshType.Voxels)
			{
				// The voxel placeholder is a newly generated 2x2x2 frame, serialized the same way
				// as stored voxel data.
				var frame = new Frame();
				frame.XSize = 2;
				frame.YSize = 2;
				frame.ZSize = 2;
				frame.GenerateNewFrame(false);
				frame.SaveForSerialize();
				dataModelMeshBase.voxelData = frame.bserializedVoxels;
			}
			else if (meshType == MeshType.Contour)
			{
				dataModelMeshBase.points = new SerializableVector3[0];
			}
			else
			{
				dataModelMeshBase.vertices = new SerializableVector3[0];
				dataModelMeshBase.uv = new SerializableVector2[0];
				dataModelMeshBase.triangles = new int[0];
				dataModelMeshBase.normals = null;
			}

			// The placeholder path leaves isBaseDataLoaded unchanged.
			baseDataLoaded = false;
		}

		if (meshType == MeshType.Contour)
		{
			isFilled = dataModelMeshBase.isFilled;
			vertexCount = dataModelMeshBase.vertexCount;
			points = new Vector3[dataModelMeshBase.points.Length];
			// Rebuilds the interleaved layout: the in handle of point i goes to index 2*i and the
			// out handle to 2*i+1.
			controls = new Vector3[dataModelMeshBase.points.Length * 2];
			natural = dataModelMeshBase.natural;
			var widths = new float[dataModelMeshBase.points.Length];
			for (var i = 0; i < points.Length; i++)
			{
				var serializableVector = dataModelMeshBase.points[i];

				points[i] = new Vector3(serializableVector.x, serializableVector.y, serializableVector.z);
				serializableVector = dataModelMeshBase.inControls[i];

				controls[i * 2] = new Vector3(serializableVector.x, serializableVector.y, serializableVector.z);
				serializableVector = dataModelMeshBase.outControls[i];

				controls[i * 2 + 1] = new Vector3(serializableVector.x, serializableVector.y, serializableVector.z);
				// Every point gets width 1. No widths are stored, so the curve is rebuilt with a
				// uniform width.
				widths[i] = 1f;
			}

			// Contour vertices are not stored; MeshManager regenerates them from the curve and
			// writes them into this instance.
			var curve = new RageCurve(points, controls, natural, widths);
			MeshManager.Instance.GenerateMeshData(curve, this);
		}
		else if (meshType == MeshType.SimpleMesh)
		{
			// A SimpleMesh record without vertices is treated as not loaded instead of being
			// replaced with empty arrays.
			if (dataModelMeshBase.vertices != null)
			{
				vertices = new Vector3[dataModelMeshBase.vertices.Length];
				uv = new Vector2[dataModelMeshBase.uv.Length];
				// Normals stay untouched, not cleared, when the stored record has none, so any
				// previous normals array remains.
				if (dataModelMeshBase.normals != null) normals = new Vector3[dataModelMeshBase.vertices.Length];
				for (var j = 0; j < dataModelMeshBase.vertices.Length; j++)
				{
					var serializableVector = dataModelMeshBase.vertices[j];

					vertices[j] = new Vector3(serializableVector.x, serializableVector.y, serializableVector.z);
					var serializableVector2 = dataModelMeshBase.uv[j];

					uv[j] = new Vector2(serializableVector2.x, serializableVector2.y);
					if (dataModelMeshBase.normals != null)
					{
						serializableVector = dataModelMeshBase.normals[j];

						normals[j] = new Vector3(serializableVector.x, serializableVector.y, serializableVector.z);
					}
				}

				triangles = dataModelMeshBase.triangles;
				// Records with no attachment data get one attachment point and one rotation at
				// zero, so attachmentPoints is never empty after loading.
				if (dataModelMeshBase.attachmentPoints == null || dataModelMeshBase.attachmentPoints.Length == 0)
				{
					dataModelMeshBase.attachmentPoints = new SerializableVector3[1];
					dataModelMeshBase.attachmentPoints[0] = new SerializableVector3(0f, 0f, 0f);
					dataModelMeshBase.attachmentRotations = new SerializableVector3[1];
					dataModelMeshBase.attachmentRotations[0] = new SerializableVector3(0f, 0f, 0f);
				}

				if (dataModelMeshBase.attachmentPoints != null)
				{
					attachmentPoints = new Vector3[dataModelMeshBase.attachmentPoints.Length];
					attachmentRotations = new Vector3[dataModelMeshBase.attachmentRotations.Length];
					for (var k = 0; k < dataModelMeshBase.attachmentPoints.Length; k++)
					{
						var serializableVector = dataModelMeshBase.attachmentPoints[k];
						attachmentPoints[k] = new Vector3(serializableVector.x, serializableVector.y, serializableVector.z);
						serializableVector = dataModelMeshBase.attachmentRotations[k];

						attachmentRotations[k] = new Vector3(serializableVector.x, serializableVector.y, serializableVector.z);
					}
				}

				initialScale = dataModelMeshBase.initialScale == 0f ? 20f : dataModelMeshBase.initialScale;
			}
			else
			{
				baseDataLoaded = false;
			}
		}
		else if (meshType == MeshType.Voxels)
		{
			voxelData = dataModelMeshBase.voxelData;
		}

		if (baseDataLoaded) isBaseDataLoaded = true;
	}

	/// <summary>
	/// A null name is stored as an empty string; listeners are notified in either case.
	/// </summary>
	public void SetOwnerName(string name)
	{
		if (name == null)
			ownerName = string.Empty;
		else
			ownerName = name;
		if (onOwnerNameChangedE != null) onOwnerNameChangedE();
	}

	/// <summary>
	/// Frees geometry for Contour and SimpleMesh by swapping in empty arrays, and clears
	/// isBaseDataLoaded so the next GetBaseData reloads from storage. Voxel data is left in place.
	/// </summary>
	public void ClearBaseData()
	{
		if (meshType == MeshType.Contour)
		{
			vertexCount = 0;
			vertices = new Vector3[0];
			uv = new Vector2[0];
			triangles = new int[0];
			normals = null;
			outlineFragmentsList.Clear();
			points = new Vector3[0];
			controls = new Vector3[0];
			natural = new bool[0];
		}
		else if (meshType == MeshType.SimpleMesh)
		{
			vertices = new Vector3[0];
			uv = new Vector2[0];
			triangles = new int[0];
			normals = null;
			attachmentPoints = new Vector3[0];
			attachmentRotations = new Vector3[0];
		}

		isBaseDataLoaded = false;
	}

	/// <summary>
	/// Looks for geometry in the local ".msh" file first and then in the bundled
	/// "DefaultAssets/MeshData/&lt;id&gt;_msh" resource. With deserializeNow false it only reports
	/// whether a source exists.
	/// </summary>
	public bool GetBaseData(bool deserializeNow = true)
	{
		var found = false;
		var fileInfo = new FileInfo(MakerAssets.PATH_MESHES + uniqueID + ".msh");
		if (fileInfo.Exists)
		{
			if (deserializeNow)
			{
				var fileStream = fileInfo.OpenRead();
				var fileBytes = new byte[fileInfo.Length];
				fileStream.Read(fileBytes, 0, fileBytes.Length);
				fileStream.Close();
				DoDeserializeBase(fileBytes);
			}

			found = true;
		}
		else
		{
			TextAsset textAsset = Resources.Load<TextAsset>("DefaultAssets/MeshData/" + uniqueID + "_msh");
			if (textAsset != null)
			{
				if (deserializeNow) DoDeserializeBase(textAsset.bytes);
				found = true;
			}
		}

		// Marks the data as loaded whenever a source was found and read, including when
		// DoDeserializeBase itself did not set the flag.
		if (found && deserializeNow) isBaseDataLoaded = true;
		return found;
	}

	/// <summary>
	/// Returns the cached large picture or loads it once: first from Resources, using the
	/// "compressed/" subfolder on low-memory devices, then from the local "&lt;id&gt;_lrg.png".
	/// </summary>
	public Texture2D GetLargeTexture()
	{
		if (largeTexture == null)
		{
			var text = "DefaultAssets/Meshes/";
			if (PerfManager.Instance.IsLowMemoryDevice()) text += "compressed/";
			text += uniqueID + "_lrg";
			largeTexture = Resources.Load<Texture2D>(text);
			if (largeTexture == null)
			{
				var fileInfo = new FileInfo(MakerAssets.PATH_MESHES + uniqueID + "_lrg.png");
				if (fileInfo.Exists)
				{
					var fileStream = fileInfo.OpenRead();
					var pngBytes = new byte[fileInfo.Length];
					fileStream.Read(pngBytes, 0, (int) fileInfo.Length);
					fileStream.Close();
					// The 4x4 size is only a starting size, because LoadImage resizes the texture
					// to the PNG. A failed load, or a result of 8 pixels or fewer on either side,
					// leaves the field null.
					largeTexture = new Texture2D(4, 4);
					if (!largeTexture.LoadImage(pngBytes) || largeTexture.width <= 8 || largeTexture.height <= 8)
						largeTexture = null;
					else
						largeTexture.name = "DataModelMesh largeTexture " + uniqueID;
				}
			}
		}

		return largeTexture;
	}

	/// <summary>
	/// Same lookup as GetLargeTexture for the thumbnail, except that the compressed folder is
	/// chosen only on very low memory devices and the local file is "&lt;id&gt;.png".
	/// </summary>
	public Texture2D GetTexture()
	{
		if (texture == null)
		{
			var text = "DefaultAssets/Meshes/Thumbnails/";
			if (PerfManager.Instance.IsVeryLowMemoryDevice()) text += "compressed/";
			text += uniqueID;
			texture = Resources.Load<Texture2D>(text);
			if (texture == null)
			{
				var fileInfo = new FileInfo(MakerAssets.PATH_MESHES + uniqueID + ".png");
				if (fileInfo.Exists)
				{
					var fileStream = fileInfo.OpenRead();
					var pngBytes = new byte[fileInfo.Length];
					fileStream.Read(pngBytes, 0, (int) fileInfo.Length);
					fileStream.Close();
					texture = new Texture2D(4, 4);
					if (!texture.LoadImage(pngBytes) || texture.width <= 8 || texture.height <= 8)
						texture = null;
					else
						texture.name = "DataModelMesh texture " + uniqueID;
				}
			}
		}

		// Whichever source supplied the texture, it ends up named after uniqueID, replacing the
		// longer name set just above.
		if (texture != null) texture.name = uniqueID;
		return texture;
	}

	/// <summary>
	/// Thumbnails are always kept, written to disk and announced through onTextureChangedE. A large
	/// image is saved only when ProductCreator.saveDefaultMeshData is set. It stays cached only if
	/// this mesh is the one selected in ShapeExplorer, or the image maker is rendering meshes.
	/// </summary>
	public void SetTexture(Texture2D image, bool isThumbnail)
	{
		if (isThumbnail)
		{
			texture = image;
			if (texture != null)
			{
				texture.name = uniqueID;
				SaveTexture(true);
			}

			if (onTextureChangedE != null) onTextureChangedE();
		}
		else
		{
			largeTexture = image;
			if (largeTexture != null)
			{
				if (ProductCreator.saveDefaultMeshData) SaveTexture(false);
				if (ShapeExplorer.Instance.SelectedMeshId != uniqueID && (!SocialManager.Instance.isImageMaker || !ProductCreator.meshRendering))
					largeTexture = null;
				else
					largeTexture.name = uniqueID;
			}
		}
	}

	/// <summary>
	/// Writes the chosen texture as PNG. With saveDefaultMeshData, thumbnails go to a "Thumbnails/"
	/// subfolder, which is created on demand; otherwise they go to "&lt;id&gt;.png". Large images
	/// always go to "&lt;id&gt;_lrg.png".
	/// </summary>
	public void SaveTexture(bool isThumbnail)
	{
		if (isThumbnail && texture == null || !isThumbnail && largeTexture == null) return;
		FileInfo fileInfo = null;
		Texture2D texture2D = null;
		if (isThumbnail)
		{
			if (ProductCreator.saveDefaultMeshData)
			{
				var directoryInfo = new DirectoryInfo(MakerAssets.PATH_MESHES + "Thumbnails/");
				if (!directoryInfo.Exists) directoryInfo.Create();
				fileInfo = new FileInfo(MakerAssets.PATH_MESHES + "Thumbnails/" + uniqueID + ".png");
			}
			else
			{
				fileInfo = new FileInfo(MakerAssets.PATH_MESHES + uniqueID + ".png");
			}

			texture2D = texture;
		}
		else
		{
			fileInfo = new FileInfo(MakerAssets.PATH_MESHES + uniqueID + "_lrg.png");
			texture2D = largeTexture;
		}

		// FileInfo.OpenWrite does not truncate an existing file, so SetLength(0) is needed;
		// otherwise the tail of a longer old PNG would stay after the new bytes.
		var fileStream = fileInfo.OpenWrite();
		try
		{
			var pngBytes = texture2D.EncodeToPNG();
			fileStream.SetLength(0L);
			fileStream.Flush();
			fileStream.Write(pngBytes, 0, pngBytes.Length);
		}
		catch (Exception)
		{
		}

		fileStream.Close();
	}

	/// <summary>
	/// Removes the root-folder thumbnail and large PNG if present; the "Thumbnails/" copy written
	/// with saveDefaultMeshData is not touched.
	/// </summary>
	public void DeleteTexture()
	{
		var fileInfo = new FileInfo(MakerAssets.PATH_MESHES + uniqueID + ".png");
		if (fileInfo.Exists) fileInfo.Delete();
		fileInfo = new FileInfo(MakerAssets.PATH_MESHES + uniqueID + "_lrg.png");
		if (fileInfo.Exists) fileInfo.Delete();
	}

	/// <summary>
	/// Builds one fragment per boundary of every outline except the last, numbering indices
	/// consecutively across all of them. For example, boundaries of 3 and 4 points give fragments
	/// {0,1,2} and {3,4,5,6}.
	/// </summary>
	public void ExtractOutlineFromText(TTFText ttfText)
	{
		outlineFragmentsList.Clear();
		var pointCount = 0;
		foreach (var boundary in ttfText.outlines[0].boundaries) pointCount += boundary.Count;
		var nextIndex = 0;
		for (var i = 0; i < ttfText.outlines.Length - 1; i++)
		{
			var fragmentLength = 0;
			foreach (var boundary in ttfText.outlines[i].boundaries)
			{
				if (boundary.Count <= 1) Debug.LogWarning("Pathlogical boundary");

				var fragment = new int[boundary.Count];
				for (var j = 0; j < boundary.Count; j++)
				{
					fragment[j] = nextIndex++;
					fragmentLength++;
				}

				outlineFragmentsList.Add(fragment);
			}
		}
	}

	/// <summary>
	/// Rebuilds outline fragments from the current geometry; SimpleMesh and empty meshes end with
	/// an empty list.
	/// </summary>
	public void ExtractOutlinePoints()
	{
		outlineFragmentsList.Clear();
		if (meshType == MeshType.SimpleMesh) return;
		if (vertices == null || vertices.Length == 0) return;
		if (SocialManager.Instance.application == EnuApplication.Maker3D)
		{
			// In Maker3D, a single fragment holds the first vertices.Length/8 indices, for example
			// 80 vertices give indices 0 to 9.
			var fragment = new int[vertices.Length / 8];
			for (var i = 0; i < fragment.Length; i++) fragment[i] = i;
			outlineFragmentsList.Add(fragment);
		}
		else
		{
			// Chains the manifold edges into loops. From the first remaining edge, it follows
			// edges forward (start equals current vertex) and then backward (end equals first
			// vertex), removing each used edge. Each pass consumes at least the edges it follows
			// until the list is empty.
			var edgeList = new List<MeshExtrusion.Edge>(MeshExtrusion.BuildManifoldEdges(vertices.Length, triangles));
			while (edgeList.Count > 0)
			{
				var loop = new List<int>();
				loop.Add(edgeList[0].vertexIndex[0]);
				var vertex = edgeList[0].vertexIndex[0];
				bool extended;
				do
				{
					extended = false;
					var edgeIndex = 0;
					foreach (var edge in edgeList)
					{
						if (edge.vertexIndex[0] == vertex)
						{
							vertex = edge.vertexIndex[1];
							loop.Add(vertex);
							// Removing during foreach is allowed only because of the immediate
							// break, which leaves the enumerator before it is advanced again.
							edgeList.RemoveAt(edgeIndex);
							extended = true;
							break;
						}

						edgeIndex++;
					}
				} while (extended);

				vertex = loop[0];
				do
				{
					extended = false;
					var edgeIndex = 0;
					foreach (var edge in edgeList)
					{
						if (edge.vertexIndex[1] == vertex)
						{
							vertex = edge.vertexIndex[0];
							loop.Insert(0, vertex);
							edgeList.RemoveAt(edgeIndex);
							extended = true;
							break;
						}

						edgeIndex++;
					}
				} while (extended);

				outlineFragmentsList.Add(loop.ToArray());
			}
		}
	}

	/// <summary>
	/// Writes metadata and/or geometry to local files and may register the mesh with the server
	/// first. In the image maker, only local-only saves go through.
	/// </summary>
	public void Save(
		bool saveBase = true,
		bool saveMeta = true,
		bool localOnly = false,
		bool forceAddToServer = false)
	{
		if (SocialManager.Instance.isImageMaker && !localOnly) return;
		// The current logged-in user claims the mesh when it has no owner, or when it is owned by
		// the default user while someone else is logged in; forceAddToServer claims it regardless.
		if (forceAddToServer || !localOnly && SocialManager.Instance.m_nUserID != 0 && (ownerID == 0 || ownerID == SocialManager.Instance.m_nDefaultUserID && SocialManager.Instance.m_nUserID != SocialManager.Instance.m_nDefaultUserID))
		{
			// Owner is assigned before serializing, so the metadata file written below already
			// carries the new owner.
			ownerID = SocialManager.Instance.m_nUserID;
			HandleSocialEvents.Instance.AddMesh(this);
		}

		if (saveMeta)
		{
			var metadataBytes = DoSerializeMetadata();
			var fileInfo = new FileInfo(MakerAssets.PATH_MESHES + uniqueID + ".mshmeta");
			var fileStream = fileInfo.OpenWrite();
			fileStream.SetLength(0L);
			fileStream.Flush();
			fileStream.Write(metadataBytes, 0, metadataBytes.Length);
			fileStream.Close();
		}

		if (saveBase)
		{
			// May load geometry from disk first through DoSerializeBase, so saving an unloaded
			// mesh rewrites what was read.
			var baseBytes = DoSerializeBase();
			var baseFileInfo = new FileInfo(MakerAssets.PATH_MESHES + uniqueID + ".msh");
			var baseFileStream = baseFileInfo.OpenWrite();
			baseFileStream.SetLength(0L);
			baseFileStream.Flush();
			baseFileStream.Write(baseBytes, 0, baseBytes.Length);
			baseFileStream.Close();
		}
	}

	/// <summary>
	/// Sets the local-modification flag and writes only the metadata file. Because localOnly is
	/// false, this can still add the mesh to the server.
	/// </summary>
	public void SaveMetadata(bool modifiedLocally = false)
	{
		isModifiedLocally = modifiedLocally;
		Save(false);
	}

	public void OnMeshChanged()
	{
		if (onMeshChangedE != null) onMeshChangedE();
	}
}
