namespace dataModel.Blockerleg
{
}

namespace DataSerialization
{
}

namespace Common
{
}

namespace COMMON.ChallengeAction
{
}

namespace COMMON.Constants
{
}

namespace CommonExtensions
{
}

namespace CSG
{
}

namespace HomeScreenResources
{
}

namespace IOHelper
{
}

namespace ObjectIO
{
}
