/// <summary>
/// A challenge's Status is its UserChallenge's status, or null without one.
/// </summary>
public static class ChallengeState
{
    extension(Challenge challenge)
    {
        public string Status
        {
            get { return challenge.UserChallenge != null ? challenge.UserChallenge.status : null; }
        }
    }
}
