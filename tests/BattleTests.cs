using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The example's scene hosting a match against computer players, frames driven through the stand-in.
public static class Play
{
    public static GameRoot Host(int gamemode, int aiCount)
    {
        GameRoot root = Program.BuildScene();
        root.IsServer = true;
        // Port 0 lets the system pick a free port, so repeated hosts do not clash over 7777.
        root.port = 0;
        root.aiCount = aiCount;
        root.battleSys.gamemode = gamemode;
        root.battleSys.mapSize = 5;
        // This frame runs Awake and Start: the host logs in alone, and since humanCount is 1 the
        // match starts.
        Engine.Frame(0);
        return root;
    }

    // Frames of 0.1 s until the condition holds, at most that many seconds.
    public static bool Until(Func<bool> condition, float seconds = 600)
    {
        // The condition is checked before each frame, so one that already holds costs no frame;
        // seconds 2.5 allows 25 frames. Returns the final check, which is false on a timeout.
        for (int i = 0; i < seconds * 10 && !condition(); i++)
        {
            Engine.Frame(0.1f);
        }
        return condition();
    }

    public static void Run(float seconds)
    {
        // A condition that never holds makes this simply run seconds * 10 frames.
        Until(() => false, seconds);
    }

    public static bool HostTurn(BattleSys b, BattleState state)
    {
        // Waits for the given state with choosing allowed, which ClickFloor requires before it
        // accepts a click.
        return Until(() => b.battleState == state && b.isCurCanChoose);
    }

    // A floor at least two tiles away on an axis from (x, y).
    public static (int, int) FarFloor(BattleSys b, int x, int y)
    {
        for (int tx = 0; tx < b.mapSize; tx++)
        {
            for (int ty = 0; ty < b.mapSize; ty++)
            {
                // A Chebyshev distance above 1 rules out the eight neighbours; the scan goes x
                // first and takes the first plain floor, so from (0, 0) on a clear map it gives
                // (0, 2).
                if (b.map[tx][ty] == (int)MapInfo.Map && Math.Max(Math.Abs(tx - x), Math.Abs(ty - y)) > 1)
                {
                    return (tx, ty);
                }
            }
        }
        throw new InvalidOperationException("no far floor");
    }

    public static void Void(GameRoot root, int x, int y)
    {
        // Changes both the battle map and the floor object so the two agree.
        root.battleSys.map[x][y] = (int)MapInfo.Void;
        root.mapSys.SetFloorState(x, y, (int)MapInfo.Void);
    }

    public static bool FloorShown(GameRoot root, int x, int y)
    {
        // Relies on floorRoot holding only the current grid, in BuildMap's x-first order.
        return root.mapSys.floorRoot.GetChild(x * root.battleSys.mapSize + y).gameObject.activeSelf;
    }
}

/// <summary>
/// Each test builds a new scene, so the tests depend on Engine.NewScene clearing the previous one
/// and on running one at a time.
/// </summary>
public class BattleTests
{
    [Fact]
    public void HostListsPlayersAndBroadcastsShuffledOrder()
    {
        // One human and two computers: the host comes first with id 1, and the computers have id
        // 0, in lobby order.
        GameRoot root = Play.Host(1, 2);
        BattleSys b = root.battleSys;

        Assert.Equal(new[] { "玩家", "电脑1", "电脑2" }, b.playerList.Select(p => p.pName));
        Assert.Equal(new[] { 1, 0, 0 }, b.playerList.Select(p => p.id));
        // playerGroup is the play order: the same names as playerList, possibly reordered, and
        // shown in the title.
        Assert.Equal("玩家顺序：" + string.Join("，", b.playerGroup.Select(p => p.pName)), root.gameWnd.titleTxt.text);
        Assert.Equal(b.playerList.Select(p => p.pName).OrderBy(n => n), b.playerGroup.Select(p => p.pName).OrderBy(n => n));
        // ChoicePos must follow within 25 frames.
        Assert.True(Play.Until(() => b.battleState == BattleState.ChoicePos, 2.5f));
    }

    [Fact]
    public void ChooseStartingTileIgnoresTakenVoidAndOffBoard()
    {
        GameRoot root = Play.Host(1, 1);
        BattleSys b = root.battleSys;
        // The order is reversed if needed so the computer chooses first and the host second.
        if (b.playerGroup[0].id == 1)
        {
            b.playerGroup.Reverse();
        }
        // (4, 4) is made void before anyone chooses.
        Play.Void(root, 4, 4);
        Assert.True(Play.HostTurn(b, BattleState.ChoicePos));
        Player ai = b.playerGroup[0];
        Player me = b.playerGroup[1];

        // A click on the computer's tile, one on the void tile, x = 5 off a 5×5 board, a negative
        // y and an "ok" with nothing chosen must all be ignored.
        foreach (string click in new[] { ai.x + " " + ai.y, "4 4", "5 0", "0 -1", "ok" })
        {
            Program.Click(root, click);
        }
        Assert.False(root.gameWnd.dePass.activeSelf);
        Assert.Equal(BattleState.ChoicePos, b.battleState);

        // Column 2 avoids the computer when it sits at (0, 0) or (0, 1); otherwise column 0 is
        // used.
        int x = ai.x == 0 && ai.y <= 1 ? 2 : 0;
        // The second click replaces the first, so the host lands on (x, 0).
        Program.Click(root, x + " 1");
        Program.Click(root, x + " 0");
        Assert.True(root.gameWnd.dePass.activeSelf);
        Program.Click(root, "ok");

        Assert.Equal((x, 0), (me.x, me.y));
        Assert.Equal((int)MapInfo.Player, b.map[x][0]);
        Assert.True(me.tr.gameObject.activeSelf);
        // After confirming, the host can no longer choose.
        Assert.False(b.isCurCanChoose);
    }

    [Fact]
    public void MoveToNeighbourAndPointerFollows()
    {
        GameRoot root = Play.Host(1, 1);
        BattleSys b = root.battleSys;
        Assert.True(Play.HostTurn(b, BattleState.WaitMove));
        Player me = b.GetCurPlayer();
        int x = me.x, y = me.y;
        // The pointer is a clone of ef_curPlayerPtr under GameRoot's object, found by its clone
        // name.
        Transform ptr = root.transform.Find("ef_curPlayerPtr(Clone)");
        Assert.Equal((float)x, ptr.position.x);
        // The pointer's material takes the current player's colour.
        Assert.Equal(me.tr.GetComponent<MeshRenderer>().material.color, b.curPtrm.color);

        (int fx, int fy) = Play.FarFloor(b, x, y);
        // A tile two away is not offered, so clicking it leaves the button hidden.
        Program.Click(root, fx + " " + fy);
        Assert.False(root.gameWnd.dePass.activeSelf);
        // NearCanMovePos gives the candidate tiles as Vector2; the first one is clicked.
        Vector2 to = b.NearCanMovePos(x, y)[0];
        Program.Click(root, to.x + " " + to.y);
        Program.Click(root, "ok");

        Assert.Equal(((int)to.x, (int)to.y), (me.x, me.y));
        Assert.Equal((int)MapInfo.Map, b.map[x][y]);
        Assert.Equal((int)MapInfo.Player, b.map[me.x][me.y]);
        // The pointer jumps to the new tile at once, while the model's 0.3 s tween is checked only
        // after 0.5 s.
        Assert.Equal((to.x, to.y), (ptr.position.x, ptr.position.z));
        Assert.Equal(BattleState.WaitDestroy, b.battleState);
        Play.Run(0.5f);
        Assert.Equal((to.x, to.y), (me.tr.position.x, me.tr.position.z));
    }

    [Fact]
    public void DestroyedFloorVanishesWhenBulletLandsThenNextPlayer()
    {
        GameRoot root = Play.Host(1, 1);
        BattleSys b = root.battleSys;
        Assert.True(Play.HostTurn(b, BattleState.WaitDestroy));
        Player me = b.GetCurPlayer();
        (int x, int y) = Play.FarFloor(b, me.x, me.y);

        Program.Click(root, x + " " + y);
        Program.Click(root, "ok");
        // The map cell turns Void at once, but the floor object stays shown until the bullet
        // lands, between 0.5 s and 0.7 s later.
        Assert.Equal((int)MapInfo.Void, b.map[x][y]);
        // The bullet sound is the last clip played.
        Assert.Equal("Music/bullet2", root.GetComponent<AudioSource>().clip.name);
        Play.Run(0.5f);
        Assert.True(Play.FloorShown(root, x, y));
        Play.Run(0.2f);
        Assert.False(Play.FloorShown(root, x, y));

        // Play then passes to another player, in either the move or the lightning phase.
        Play.Run(1.5f);
        Assert.NotSame(me, b.GetCurPlayer());
        Assert.Contains(b.battleState, new[] { BattleState.WaitMove, BattleState.WaitLightning });
    }

    [Fact]
    public void DestroysAgainWhileAtkCountRemains()
    {
        GameRoot root = Play.Host(1, 1);
        BattleSys b = root.battleSys;
        Assert.True(Play.HostTurn(b, BattleState.WaitDestroy));
        Player me = b.GetCurPlayer();
        // With two attacks the same player destroys twice before the turn passes; 2.1 s covers the
        // bullet and the hand-over.
        me.atkCount = 2;
        for (int i = 0; i < 2; i++)
        {
            Assert.Same(me, b.GetCurPlayer());
            (int x, int y) = Play.FarFloor(b, me.x, me.y);
            Program.Click(root, x + " " + y);
            Program.Click(root, "ok");
            Assert.Equal((int)MapInfo.Void, b.map[x][y]);
            Play.Run(2.1f);
        }
        Assert.NotSame(me, b.GetCurPlayer());
    }

    [Fact]
    public void LightningAfterEachRoundVoidsAFloorOrKillsAPlayer()
    {
        GameRoot root = Play.Host(1, 2);
        BattleSys b = root.battleSys;
        // Reaches the lightning phase by letting players act; the host's own turns play themselves
        // after 30 s.
        Assert.True(Play.Until(() => b.battleState == BattleState.WaitLightning));
        int voids = b.map.Sum(row => row.Count(t => t == (int)MapInfo.Void));
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        // Console output is captured so the logged void count can be read.
        Console.SetOut(log);
        Play.Run(1.1f);
        Console.SetOut(console);
        // One more tile is void after 1.1 s, whether the bolt hits a floor or a player.
        Assert.Equal(voids + 1, b.map.Sum(row => row.Count(t => t == (int)MapInfo.Void)));
        Assert.Contains("虚空：" + (voids + 1), log.ToString());
        // The !!! emote shows exactly when the log reports a lightning death.
        Assert.Equal(log.ToString().Contains("被闪电击中致死"), root.qw.emoTxt.text == "!!!");
    }

    [Fact]
    public void LightningOnAPlayerKillsItAndVoidsTheTile()
    {
        GameRoot root = Play.Host(1, 2);
        BattleSys b = root.battleSys;
        Assert.True(Play.Until(() => b.battleState == BattleState.WaitLightning));
        Player struck = b.playerGroup[1];
        int x = struck.x, y = struck.y;

        // Feeds the host's lightning message straight in; HandleMsg ignores the first field.
        root.HandleMsg("5^C_CreateLightning^" + x + "^" + y);

        Assert.Equal(PlayerState.die, struck.state);
        Assert.DoesNotContain(struck, b.playerGroup);
        Assert.Equal((int)MapInfo.Void, b.map[x][y]);
        Assert.False(Play.FloorShown(root, x, y));
        Assert.Equal("!!!", root.qw.emoTxt.text);
    }

    [Fact]
    public void BoxedInPlayerIsEliminatedAtTheStartOfItsTurn()
    {
        GameRoot root = Play.Host(1, 2);
        BattleSys b = root.battleSys;
        Assert.True(Play.Until(() => b.battleState == BattleState.WaitLightning));
        Player boxed = b.playerGroup[0];
        // Voids every neighbour the player could move to, then the bolt's target, so the bolt hits
        // nobody and the boxed-in player is still eliminated.
        foreach (Vector2 v in b.NearCanMovePos(boxed.x, boxed.y))
        {
            Play.Void(root, (int)v.x, (int)v.y);
        }
        (int fx, int fy) = Play.FarFloor(b, boxed.x, boxed.y);
        Play.Void(root, fx, fy);

        root.HandleMsg("5^C_CreateLightning^" + fx + "^" + fy);

        Assert.Equal(PlayerState.die, boxed.state);
        Assert.DoesNotContain(boxed, b.playerGroup);
    }

    [Fact]
    public void LastPlayerStandingWins()
    {
        GameRoot root = Play.Host(1, 2);
        BattleSys b = root.battleSys;
        // Allows up to 3000 s of simulated play, 30000 frames, until one player remains.
        Assert.True(Play.Until(() => b.battleState == BattleState.Over, 3000));
        string winner = Assert.Single(b.playerGroup).pName;
        Assert.True(root.gameWnd.overPanel.activeSelf);
        Assert.Equal(winner, root.gameWnd.overTxt.text);
        Assert.Equal("游戏结束，" + winner + "胜利", root.gameWnd.titleTxt.text);
        Assert.EndsWith("被淘汰", root.gameWnd.dieTxt.text);
    }

    [Fact]
    public void ModeTwoGivesThreeMovesOrTwoDestroys()
    {
        GameRoot root = Play.Host(2, 4);
        foreach (Player p in root.battleSys.playerGroup)
        {
            // Each player gets either three moves and one attack or one move and two attacks.
            Assert.Contains((p.moveCount, p.atkCount), new[] { (3, 1), (1, 2) });
        }
    }

    [Fact]
    public void ModeThreeMakesTwoTeamsAndALoneThirdInColouredCopies()
    {
        GameRoot root = Play.Host(3, 4);
        BattleSys b = root.battleSys;
        Assert.True(Play.Until(() => b.battleState == BattleState.ChoicePos));
        Color Colour(int i) => b.playerGroup[i].tr.GetComponent<MeshRenderer>().material.color;

        // With five players the teams alternate 1, 2, 1, 2, and the fifth player is alone in team
        // 3 with two moves and two attacks.
        Assert.Equal(new[] { 1, 2, 1, 2, 3 }, b.playerGroup.Select(p => p.teamId));
        // In mode 3 the models are copies under playerCloneRoot, and teammates share a colour.
        Assert.All(b.playerGroup, p => Assert.Same(b.playerCloneRoot.transform, p.tr.parent));
        Assert.Equal(Colour(0), Colour(2));
        Assert.Equal(Colour(1), Colour(3));
        Assert.Equal(3, new[] { Colour(0), Colour(1), Colour(4) }.Distinct().Count());
        Assert.Equal((2, 2), (b.playerGroup[4].moveCount, b.playerGroup[4].atkCount));
    }

    [Fact]
    public void ModeThreeWinnerIsATeam()
    {
        // Three computers plus the host make two teams of two.
        GameRoot root = Play.Host(3, 3);
        BattleSys b = root.battleSys;
        Assert.True(Play.Until(() => b.battleState == BattleState.WaitMove));
        Player[] team2 = b.playerGroup.Where(p => p.teamId == 2).ToArray();
        Player[] team1 = b.playerGroup.Where(p => p.teamId == 1).ToArray();
        Assert.Equal(2, team2.Length);

        // Striking the first team-2 player leaves the match running; striking the second ends it
        // for team 1, which is named by its first member.
        root.HandleMsg("5^C_CreateLightning^" + team2[0].x + "^" + team2[0].y);
        Assert.NotEqual(BattleState.Over, b.battleState);
        root.HandleMsg("5^C_CreateLightning^" + team2[1].x + "^" + team2[1].y);

        Assert.Equal(BattleState.Over, b.battleState);
        Assert.Equal(team1, b.playerGroup);
        Assert.Equal("游戏结束，" + team1[0].pName + "队伍胜利", root.gameWnd.titleTxt.text);
    }

    [Fact]
    public void HostPlaysARandomActionAfter30s()
    {
        GameRoot root = Play.Host(1, 1);
        BattleSys b = root.battleSys;
        Assert.True(Play.HostTurn(b, BattleState.WaitMove));
        Player me = b.GetCurPlayer();
        (int x, int y) = (me.x, me.y);
        // Nothing happens in the first 29 s; by 31 s the host has moved one tile and reached the
        // destroy phase.
        Play.Run(29);
        Assert.Equal((x, y), (me.x, me.y));
        Play.Run(2);
        Assert.Equal(1, Math.Max(Math.Abs(me.x - x), Math.Abs(me.y - y)));
        Assert.Equal(BattleState.WaitDestroy, b.battleState);
    }

    [Fact]
    public void ComputerPlayerActsAfter2s()
    {
        GameRoot root = Play.Host(1, 1);
        BattleSys b = root.battleSys;
        Assert.True(Play.Until(() => b.battleState == BattleState.WaitMove && b.GetCurPlayer().id == 0));
        Player ai = b.GetCurPlayer();
        (int x, int y) = (ai.x, ai.y);
        // The computer player has not moved after 1.5 s but has moved by 2.5 s.
        Play.Run(1.5f);
        Assert.Equal((x, y), (ai.x, ai.y));
        Play.Run(1);
        Assert.NotEqual((x, y), (ai.x, ai.y));
    }

    [Fact]
    public void MoveTwoTilesAwayIsIgnored()
    {
        GameRoot root = Play.Host(1, 1);
        BattleSys b = root.battleSys;
        Assert.True(Play.HostTurn(b, BattleState.WaitMove));
        Player me = b.GetCurPlayer();
        (int x, int y) = (me.x, me.y);
        (int fx, int fy) = Play.FarFloor(b, x, y);

        // A move message for a tile that is not a neighbour changes nothing, even when it goes
        // straight to HandleMsg.
        root.HandleMsg("3^PlayerMoveED^" + fx + "^" + fy);

        Assert.Equal((x, y), (me.x, me.y));
        Assert.Equal((int)MapInfo.Map, b.map[fx][fy]);
        Assert.Equal(BattleState.WaitMove, b.battleState);
    }
}
