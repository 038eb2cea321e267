/// <summary>
/// Enums for the battle phases, game modes 1 to 3, player life state and floor tile states; MapInfo
/// values are the ints stored in the map arrays.
/// </summary>
public enum BattleState
{
    Init,
    Ready,
    WaitSwapAfter,
    ChoicePos,
    Start,
    WaitMove,
    WaitDestroy,
    WaitDesAfter,
    WaitLightning,
    Lightning,
    Over
}

public enum GameMode
{
    free = 1,
    two = 2,
    three = 3
}

public enum PlayerState
{
    alive,
    die
}

public enum MapInfo
{
    Void = 0,
    Map = 1,
    Player = 2,
    canChoise = 3,
    choised = 4
}
