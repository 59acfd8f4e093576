/*
 * Waits for the hub hero to come within arriveDistance of the entrance and then opens the place
 * for the door's type. EnterWhenHeroArrives restarts a polling coroutine that gives up after
 * timeout seconds. Enter records the hero's location and opens the matching screen. It then hides
 * the iso world, except at the academy, which shows the daily challenge and leaves the world
 * visible.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// A door of the hub world: the hero walks to its entrance, and arriving opens the place behind
/// it (challenges, the game zone, the competition, the mission maker).
/// </summary>
public class DoorEnterTrigger : MonoBehaviour
{
    public DoorType doorType;
    public Transform entranceTransform;
    public float arriveDistance = 5f;
    public float timeout = 20f;

    public void EnterWhenHeroArrives()
    {
        // Stopping the earlier coroutine first means repeated taps leave only one wait running.
        StopAllCoroutines();
        StartCoroutine(WaitForHero());
    }

    IEnumerator WaitForHero()
    {
        // Once this time passes, the wait ends without entering.
        float giveUp = Time.time + timeout;
        GameObject hero = IsoWorld.Instance.hero;
        // A null hero ends the loop at once, so Enter runs immediately.
        while (hero != null && Vector3.Distance(hero.transform.position, entranceTransform.position) > arriveDistance)
        {
            if (Time.time > giveUp)
            {
                yield break;
            }
            yield return null;
        }
        Enter();
    }

    public void Enter()
    {
        IsoWorld.Instance.heroLocation = doorType;
        switch (doorType)
        {
            case DoorType.academy:
                ChallengeManager.Instance.currentLocation = ChallengeManager.ChallengeLocation.dailyChallenges;
                IsoWorld.Instance.UpdateNoticeBoard();
                IsoWorld.Instance.ShowDailyChallenge();
                // Returning here skips ToggleVisibility, so the world stays shown for the daily
                // challenge.
                return;
            case DoorType.curriculum:
                ChallengeManager.Instance.currentLocation = ChallengeManager.ChallengeLocation.curriculumChallenges;
                ChallengeManager.Instance.ShowChallengeScreen(false);
                break;
            case DoorType.userChallenges:
                ChallengeManager.Instance.OpenChallengeBrowser();
                break;
            case DoorType.stadium:
                Competition.Instance.DisplayCompetitionZone(true);
                break;
            // arcade, arcadeOuter and game all open the game browser.
            default:
                ChallengeManager.Instance.currentLocation = ChallengeManager.ChallengeLocation.games;
                GameMaker.Instance.OpenGameBrowser();
                break;
        }
        IsoWorld.Instance.ToggleVisibility(false);
    }
}
