/*
 * Describes one saved design: protobuf metadata plus a type-dependent payload kept in savedData,
 * and local snapshot images. Save encodes the payload for the current designType into savedData,
 * then serializes the whole object to FilePath. The protobuf hooks pack the camera and five board
 * colors into private members just before writing, and unpack them, plus the payload, just after
 * reading. Shape designs store two length-prefixed lists of shapes; doodle, avatar and hero
 * designs store their own bytes. Snapshot textures load lazily from PNG files named after
 * globalUID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataModel;
using ProtoBuf;
using UnityEngine;

[ProtoContract]
public class DesignInfo
{
    /// <summary>
    /// Shared default camera setups for game, blocker and hero views; new instances start from the
    /// blocker values.
    /// </summary>
    public static Vector3 defaultGameCameraPosition = new Vector3(0f, -250f, -350f);
    public static Vector3 defaultGameCameraRotation = new Vector3(-35f, 0f, 0f);
    public static float defaultGameCameraFOV = 40f;
    public static Vector3 defaultBlockerCameraPosition = new Vector3(0f, -300f, -300f);
    public static Vector3 defaultBlockerCameraRotation = new Vector3(-45f, 0f, 0f);
    public static float defaultBlockerCameraFOV = 40f;
    public static Vector3 defaultHeroCameraPosition = new Vector3(0f, -60f, -200f);
    public static Vector3 defaultHeroCameraRotation = new Vector3(-15f, 0f, 0f);
    public static float defaultHeroCameraFOV = 30f;
    public static float heroPictureCameraFOV = 20f;
    public static float heroPictureAngleTweak = 1f;

    [ProtoMember(1)] public EnuDesignType designType;
    [ProtoMember(2)] public string globalUID = string.Empty;
    [ProtoMember(3)] public string parentUID = string.Empty;
    [ProtoMember(4)] public string parentTitle;
    [ProtoMember(5)] public int parentAuthorID;
    [ProtoMember(6)] public string parentAuthorName;
    [ProtoMember(7)] public string parentLanguageCode;
    [ProtoMember(8)] public string title = string.Empty;
    [ProtoMember(9)] public string description = string.Empty;
    [ProtoMember(10)] public string languageCode;
    [ProtoMember(11)] public int authorID;
    [ProtoMember(12)] public string authorName;
    [ProtoMember(13)] public string authorPictureUrl;
    [ProtoMember(14)] public int buyerID;
    [ProtoMember(15)] public DateTime creationDate;
    [ProtoMember(16)] public DateTime modificationDate;
    [ProtoMember(17)] public DateTime hotScore;
    [ProtoMember(18)] public long lastChange;
    [ProtoMember(19)] public string otherData = string.Empty;
    [ProtoMember(20)] public string bgColor;
    [ProtoMember(21)] public string appVersion;
    [ProtoMember(22)] public int cost;
    [ProtoMember(23)] public int likes;
    [ProtoMember(24)] public int views;
    [ProtoMember(25)] public int comments;
    [ProtoMember(26)] public bool isLikedByMe;
    [ProtoMember(27)] public bool isFavorited;
    [ProtoMember(28)] public bool isShared;
    [ProtoMember(29)] public bool isCustomisable;
    [ProtoMember(30)] public bool isSynced;
    [ProtoMember(31)] public bool isDeleted;
    [ProtoMember(32)] public bool isNew;
    [ProtoMember(33)] public bool neverSaved;
    [ProtoMember(34)] public bool locked;
    [ProtoMember(35)] public bool hasReplayData;
    [ProtoMember(36)] public int challengeType;
    [ProtoMember(37)] public int linkedId;
    [ProtoMember(38)] public string linkedStatus;
    [ProtoMember(39)] public string linkedTitle;
    [ProtoMember(40)] public string snapshotUrl = string.Empty;
    [ProtoMember(41)] public string thumbnailUrl = string.Empty;
    [ProtoMember(42)] public List<DataModelTag> tagDatas = new List<DataModelTag>();
    [ProtoMember(43)] public List<Comment.CommentData> commentList = new List<Comment.CommentData>();
    [ProtoMember(44)] public DataModelGameData gameData;
    /// <summary>
    /// Private members written only through the hooks and Save: BeforeSerialization fills
    /// cameraData and boardColors from the public fields, and Save fills savedData;
    /// AfterDeserialization unpacks all three.
    /// </summary>
    [ProtoMember(45)] byte[] cameraData;
    [ProtoMember(46)] SerializableColor[] boardColors;
    [ProtoMember(47)] byte[] savedData;

    /// <summary>
    /// Members from here down are not protobuf members and live only in memory; heroData,
    /// doodleData, characterBoneData and the shape lists reach disk through savedData.
    /// </summary>
    public DataModelHero heroData;
    public byte[] doodleData;
    public byte[] characterBoneData;
    List<DataModelShape> _shapeList = new List<DataModelShape>();
    /// <summary>
    /// Assigning a new list marks the data as loaded, which makes the next Save re-encode the
    /// payload instead of keeping the old savedData.
    /// </summary>
    public List<DataModelShape> shapeList { get { return _shapeList; } set { _shapeList = value; isDataLoaded = true; } }
    public List<DataModelShape> undoList = new List<DataModelShape>();
    public bool isDataLoaded;
    public bool isFavoritedRequestRunning;
    public Vector3 cameraPosition = defaultBlockerCameraPosition;
    public Vector3 cameraRotation = defaultBlockerCameraRotation;
    public float cameraFOV = defaultBlockerCameraFOV;
    public Color colorBase, colorBearings, colorBushings, colorTrucks, colorWheels;
    public Texture2D snapshotTexture;
    public Texture2D snapshotThumbnail;
    public Texture2D currentPhotoTexture;
    public List<PhotoInfo> photoList = new List<PhotoInfo>();
    public string fileName;
    public event Action onDesignChangedE;

    public string FilePath
    {
        // An explicit fileName wins; otherwise the path is the designs folder plus globalUID and
        // .psv, e.g. globalUID abc gives PATH_DESIGNS + abc.psv.
        get { return string.IsNullOrEmpty(fileName) ? MakerAssets.PATH_DESIGNS + globalUID + ".psv" : fileName; }
    }

    /// <summary>
    /// Runs just before protobuf writes this object, turning the camera into 28 bytes and the five
    /// board colors into serializable colors in the fixed order base, bearings, bushings, trucks,
    /// wheels.
    /// </summary>
    [ProtoBeforeSerialization]
    void BeforeSerialization()
    {
        cameraData = GetCameraData();
        boardColors = new[] { colorBase, colorBearings, colorBushings, colorTrucks, colorWheels }.Select(c => DataModelShape.Color32ToSerializableColor(c)).ToArray();
    }

    /// <summary>
    /// Runs after all members are read, so designType is already known when the payload in
    /// savedData is decoded.
    /// </summary>
    [ProtoAfterDeserialization]
    void AfterDeserialization()
    {
        SetCameraData(cameraData);
        // Colors are restored only when exactly five are present, in the order they were written;
        // any other count leaves the current colors untouched.
        if (boardColors != null && boardColors.Length == 5)
        {
            Color[] c = boardColors.Select(b => (Color)DataModelShape.SerializableColorToColor32(b)).ToArray();
            colorBase = c[0];
            colorBearings = c[1];
            colorBushings = c[2];
            colorTrucks = c[3];
            colorWheels = c[4];
        }
        // A null savedData marks the data as not loaded, and for shape designs it leaves both
        // shape lists empty.
        DataFromByteArray(savedData);
    }

    /// <summary>
    /// Matches by globalUID only, so a different instance with the same ID counts as present; a
    /// null design gives false.
    /// </summary>
    public static bool ListContains(List<DesignInfo> list, DesignInfo design)
    {
        return design != null && list.Exists(d => d.globalUID == design.globalUID);
    }

    /// <summary>
    /// Ascending comparison by like count, usable as a Comparison for List.Sort; CompareViews does
    /// the same for views.
    /// </summary>
    public int CompareLikes(DesignInfo other)
    {
        return likes.CompareTo(other.likes);
    }

    public int CompareViews(DesignInfo other)
    {
        return views.CompareTo(other.views);
    }

    public void OnDesignChanged()
    {
        if (onDesignChangedE != null) onDesignChangedE();
    }

    /// <summary>
    /// Longest animation length across all shapes; 0 for an empty shape list.
    /// </summary>
    public float GetAnimationLength()
    {
        float length = 0f;
        foreach (DataModelShape shape in shapeList) length = Mathf.Max(length, shape.GetShapeAnimationLength());
        return length;
    }

    public void RemoveComment(int commentId)
    {
        commentList.RemoveAll(c => c.id == commentId);
    }

    public void RefreshGalleryItem(int photoUID, Texture2D texture, bool isThumbnail)
    {
        PhotoInfo photo = photoList.Find(p => p.photoUID == photoUID);
        if (photo != null) photo.SetPhoto(texture, isThumbnail);
    }

    #region Data
    /// <summary>
    /// Writes two sections, shapes then undoShapes, each as an Int32 count followed by an Int32
    /// length and the serialized bytes for each shape; a null list writes count 0. E.g. two shapes
    /// of 10 and 20 bytes and a null undo list give 4 + 14 + 24 + 4 = 46 bytes.
    /// </summary>
    public static byte[] ShapesToByteArray(List<DataModelShape> shapes, List<DataModelShape> undoShapes)
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(ms);
        foreach (List<DataModelShape> list in new[] { shapes, undoShapes })
        {
            writer.Write(list == null ? 0 : list.Count);
            if (list == null) continue;
            foreach (DataModelShape shape in list)
            {
                byte[] data = shape.DoSerialize();
                writer.Write(data.Length);
                writer.Write(data);
            }
        }
        writer.Flush();
        return ms.ToArray();
    }

    public static void ShapesFromByteArray(byte[] data, List<DataModelShape> shapes, List<DataModelShape> undoShapes)
    {
        // Both lists are cleared first, so null or empty data leaves them empty rather than stale.
        shapes.Clear();
        undoShapes.Clear();
        if (data == null || data.Length == 0) return;
        BinaryReader reader = new BinaryReader(new MemoryStream(data));
        // Reads the sections in the order ShapesToByteArray wrote them; a count of zero or less
        // skips a section, and each shape is rebuilt from exactly its length-prefixed bytes.
        foreach (List<DataModelShape> list in new[] { shapes, undoShapes })
        {
            for (int i = reader.ReadInt32(); i > 0; i--)
            {
                DataModelShape shape = new DataModelShape();
                shape.DoDeserialize(reader.ReadBytes(reader.ReadInt32()));
                list.Add(shape);
            }
        }
    }

    /// <summary>
    /// These four accessors clone the arrays, so the caller and this instance never share a byte
    /// array.
    /// </summary>
    public byte[] DoodleToByteArray()
    {
        return doodleData == null ? null : (byte[])doodleData.Clone();
    }

    public void DoodleFromByteArray(byte[] data)
    {
        doodleData = data == null ? null : (byte[])data.Clone();
    }

    public byte[] BoneInfoToByteArray()
    {
        return characterBoneData == null ? null : (byte[])characterBoneData.Clone();
    }

    public void BoneInfoFromByteArray(byte[] data)
    {
        characterBoneData = data == null ? null : (byte[])data.Clone();
    }

    public byte[] HeroDataToByteArray()
    {
        return ToBytes(heroData);
    }

    public void HeroDataFromByteArray(byte[] data)
    {
        heroData = FromBytes(data, new DataModelHero());
    }

    public byte[] ItemsToGameData()
    {
        return ToBytes(gameData);
    }

    public void ItemsFromGameData(byte[] data)
    {
        gameData = FromBytes(data, new DataModelGameData());
    }

    /// <summary>
    /// Null in gives null out; otherwise returns the protobuf bytes of value.
    /// </summary>
    static byte[] ToBytes(object value)
    {
        if (value == null) return null;
        MemoryStream ms = new MemoryStream();
        new DataModelSerializer().Serialize(ms, value);
        return ms.ToArray();
    }

    /// <summary>
    /// Null data yields default(T), so heroData or gameData becomes null rather than an empty
    /// object; otherwise value is filled in place and returned.
    /// </summary>
    static T FromBytes<T>(byte[] data, T value)
    {
        if (data == null) return default(T);
        new DataModelSerializer().Deserialize(new MemoryStream(data), value, typeof(T));
        return value;
    }

    /// <summary>
    /// Picks the payload by designType: doodle, avatar and hero designs have their own bytes, and
    /// every other type is stored as shapes.
    /// </summary>
    byte[] DataToByteArray()
    {
        switch (designType)
        {
            case EnuDesignType.Doodler: return DoodleToByteArray();
            case EnuDesignType.Avatar: return BoneInfoToByteArray();
            case EnuDesignType.Hero: return HeroDataToByteArray();
            default: return ShapesToByteArray(shapeList, undoList);
        }
    }

    void DataFromByteArray(byte[] data)
    {
        // isDataLoaded records whether a payload was present; the lists are filled in place, so
        // the shapeList setter does not run here.
        isDataLoaded = data != null;
        switch (designType)
        {
            case EnuDesignType.Doodler: DoodleFromByteArray(data); break;
            case EnuDesignType.Avatar: BoneInfoFromByteArray(data); break;
            case EnuDesignType.Hero: HeroDataFromByteArray(data); break;
            default: ShapesFromByteArray(data, shapeList, undoList); break;
        }
    }

    /// <summary>
    /// Seven floats in the order position xyz, rotation xyz, FOV, 4 bytes each, so the result is 28
    /// bytes.
    /// </summary>
    public byte[] GetCameraData()
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(ms);
        foreach (float f in new[] { cameraPosition.x, cameraPosition.y, cameraPosition.z, cameraRotation.x, cameraRotation.y, cameraRotation.z, cameraFOV }) writer.Write(f);
        writer.Flush();
        return ms.ToArray();
    }

    public void SetCameraData(byte[] data)
    {
        // Anything shorter than those 28 bytes is ignored, and the current camera values stay.
        if (data == null || data.Length < 28) return;
        BinaryReader reader = new BinaryReader(new MemoryStream(data));
        cameraPosition = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        cameraRotation = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        cameraFOV = reader.ReadSingle();
    }
    #endregion Data

    #region Files
    /// <summary>
    /// Merges data into this instance; any exception, including the one from null data, is logged
    /// and reported as false.
    /// </summary>
    public bool Deserialize(byte[] data)
    {
        try
        {
            new DataModelSerializer().Deserialize(new MemoryStream(data), this, typeof(DesignInfo));
            return true;
        }
        catch (Exception ex)
        {
            Debug.Log("DesignInfo.Deserialize failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// If the payload is loaded it is re-encoded; if not, and none is held, the payload already on
    /// disk is read back so that a metadata-only save does not erase it. Then the whole object is
    /// written over FilePath, which fires BeforeSerialization, and snapshots go to the default
    /// folder when saveImages is true.
    /// </summary>
    public void Save(bool synced = false, bool saveImages = true)
    {
        if (synced) isSynced = true;
        if (isDataLoaded)
        {
            savedData = DataToByteArray();
        }
        else if (savedData == null && File.Exists(FilePath))
        {
            DesignInfo stored = new DesignInfo();
            if (stored.Deserialize(File.ReadAllBytes(FilePath))) savedData = stored.savedData;
        }
        MemoryStream ms = new MemoryStream();
        new DataModelSerializer().Serialize(ms, this);
        File.WriteAllBytes(FilePath, ms.ToArray());
        if (saveImages) SaveImages(string.Empty);
    }

    /// <summary>
    /// Same as Save, except isSynced is left as it is and images are skipped unless asked for.
    /// </summary>
    public void SaveMetadata(bool saveImages = false)
    {
        Save(false, saveImages);
    }

    /// <summary>
    /// An empty path means the designs folder; e.g. folder D and globalUID abc give D + abc.png, or
    /// D + abc_thumb.png for the thumbnail.
    /// </summary>
    string ImagePath(string path, bool thumbnail)
    {
        return (string.IsNullOrEmpty(path) ? MakerAssets.PATH_DESIGNS : path) + globalUID + (thumbnail ? "_thumb.png" : ".png");
    }

    public void SaveImages(string path)
    {
        if (snapshotTexture != null) File.WriteAllBytes(ImagePath(path, false), snapshotTexture.EncodeToPNG());
        if (snapshotThumbnail != null) File.WriteAllBytes(ImagePath(path, true), snapshotThumbnail.EncodeToPNG());
    }

    /// <summary>
    /// Reads a PNG from the default folder; the 4x4 size is only a starting point that LoadImage
    /// replaces with the file's size. Returns null when the file is missing or cannot be decoded.
    /// </summary>
    Texture2D LoadImage(bool thumbnail)
    {
        string path = ImagePath(string.Empty, thumbnail);
        if (!File.Exists(path)) return null;
        Texture2D texture = new Texture2D(4, 4);
        if (!texture.LoadImage(File.ReadAllBytes(path))) return null;
        texture.name = globalUID + (thumbnail ? " thumb" : " full");
        return texture;
    }

    /// <summary>
    /// Loads the thumbnail on first use and caches it; later calls return the cached texture, or
    /// try loading again while it is still null.
    /// </summary>
    public Texture2D GetThumbnailSnapshot()
    {
        if (snapshotThumbnail == null) snapshotThumbnail = LoadImage(true);
        return snapshotThumbnail;
    }

    public Texture2D GetFullResSnapshot()
    {
        if (snapshotTexture == null) snapshotTexture = LoadImage(false);
        return snapshotTexture;
    }

    /// <summary>
    /// The full snapshot is always destroyed and cleared; the thumbnail only when includeThumbnail
    /// is true.
    /// </summary>
    public void DestroyTextures(bool includeThumbnail = true)
    {
        if (snapshotTexture != null) UnityEngine.Object.Destroy(snapshotTexture);
        snapshotTexture = null;
        if (includeThumbnail && snapshotThumbnail != null) UnityEngine.Object.Destroy(snapshotThumbnail);
        if (includeThumbnail) snapshotThumbnail = null;
    }

    /// <summary>
    /// Nearest-neighbour resample of source into a size by size square, stretching non-square
    /// sources. Pixel i sits at row i / size and column i % size, and samples source row row *
    /// height / size and column col * width / size. E.g. a 512x256 source, size 128 and i = 130
    /// give row 1, column 2, source row 2, column 8, and index 2 * 512 + 8 = 1032. With
    /// destroySource set, the source texture is destroyed and the caller's reference is nulled.
    /// </summary>
    public void CreateThumbnail(ref Texture2D source, ref Texture2D thumbnail, int size, bool destroySource)
    {
        if (source == null) return;
        Color[] sourcePixels = source.GetPixels(0, 0, source.width, source.height);
        Color[] pixels = new Color[size * size];
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = sourcePixels[(i / size) * source.height / size * source.width + (i % size) * source.width / size];
        }
        thumbnail = new Texture2D(size, size);
        thumbnail.SetPixels(pixels);
        thumbnail.Apply();
        if (destroySource)
        {
            UnityEngine.Object.Destroy(source);
            source = null;
        }
    }
    #endregion Files
}
