/// <summary>
/// Hub doors; Enter chooses what opens from this value.
/// </summary>
public enum DoorType
{
    academy,
    arcade,
    arcadeOuter,
    curriculum,
    game,
    stadium,
    userChallenges
}
