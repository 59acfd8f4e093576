// Empty declarations of outside namespaces that the app imports but uses nothing from.
namespace Firebase { }
namespace Firebase.Auth { }
namespace Firebase.Database { }
namespace Firebase.Storage { }
namespace Firebase.Unity.Editor { }
namespace Unity.Tasks { }
namespace GameAnalyticsSDK { }
namespace FMODUnity { }
namespace ModelShark { }
namespace com.ootii.Cameras { }
namespace QRCode { }
namespace QrCodeUnity { }
namespace RenmeVia { }
namespace SimpleJSON { }
namespace JsonFx.Json { }
namespace JsonFx.Serialization { }
