// Challenge.Status names the states; a challenge's own state is ChallengeState's extension of the same name.
public static class ChallengeStatus
{
    public class Names
    {
        public readonly string started = "started", complete = "complete", pass = "pass", fail = "fail";
    }

    static readonly Names names = new Names();

    extension(Challenge)
    {
        public static Names Status
        {
            get { return names; }
        }
    }
}
