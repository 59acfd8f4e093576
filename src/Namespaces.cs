// Namespaces that files import but use nothing from.
namespace CommonExtensions { }
namespace Common { }
namespace COMMON { }
namespace COMMON.Constants { }
namespace COMMON.ChallengeAction { }
namespace DataModel.Directives { }
namespace DataModel.ChallengeReward { }
namespace DataModel.CSG { }
namespace IOHelper { }
namespace ObjectIO { }
namespace HomeScreenResources { }
namespace DataSerialization { }
namespace CSG { }
namespace dataModel { }
namespace dataModel.Blockerleg { }
