namespace DataModel.CSG
{
}

namespace DataModel.ChallengeReward
{
}

namespace DataModel.Directives
{
}
