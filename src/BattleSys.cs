/*
 * Runs one match of a turn-based tile game on a square grid. Players first pick start tiles; then
 * each turn a player steps to adjacent tiles a set number of times and removes floor tiles, and
 * after every full round a lightning strike removes a random tile or kills the player standing on
 * it. The server picks the order and the random outcomes and broadcasts caret-separated messages,
 * and the matching C_ methods apply each step locally, advancing playerGroup, playerIndex and
 * battleState. Update acts only on the server: when a phase timer runs out, or the current player
 * is offline, it performs a random action for the current state. The logical grid lives in map,
 * while mapSys draws the floor states, so the code changes both for each tile.
 */
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class BattleSys : SystemRoot
{
    /// <summary>
    /// Turn order for the current match. Dead players are removed from it, which shifts every later
    /// player down one index.
    /// </summary>
    public List<Player> playerGroup = new List<Player>();
    /// <summary>
    /// Lobby roster filled by UpdatePlayers; BattleReady copies it into playerGroup.
    /// </summary>
    public List<Player> playerList = new List<Player>();
    /// <summary>
    /// Ids the server treats as disconnected; Update forces their choose, move and destroy actions
    /// after 2 seconds.
    /// </summary>
    private List<int> offlineList = new List<int>();//离线的玩家
    /// <summary>
    /// Ids of team 1 and team 2 in three mode, filled in InitiaPlayerTrans by alternating through
    /// the turn order.
    /// </summary>
    private List<int> team1List = new List<int>();
    private List<int> team2List = new List<int>();
    /// <summary>
    /// Id of the odd player out in three mode, or -1 when the teams are even or teams are not used.
    /// </summary>
    private int team3PlayerId = -1;
    /// <summary>
    /// Three distinct digits 0..8, picked by RamThreeNumber on the server and read back from the
    /// order message on clients; in three mode each selects the player prefab "p(n+1)".
    /// </summary>
    private int[] teamColorArr = new int[3];

    /// <summary>
    /// Side length of the grid; map[x][y] holds one MapInfo value (Map, Player or Void) per tile.
    /// </summary>
    public int mapSize;
    public int[][] map;

    public int gameRound;
    /// <summary>
    /// Index into playerGroup of the player whose turn it is.
    /// </summary>
    public int playerIndex;
    /// <summary>
    /// Current phase; Update's timeout switch picks the forced action from it.
    /// </summary>
    public BattleState battleState;
    /// <summary>
    /// True while the local player may click tiles for the current choice, move or destroy.
    /// </summary>
    public bool isCurCanChoose;
    private MapSys mapSys;

    /// <summary>
    /// Seconds counted up by Update. A phase times out once this exceeds waitTime, so TimerOpen(t)
    /// gives a wait of waitTime - t.
    /// </summary>
    public float timer = 0.0f;
    private bool IsTimer = false;
    /// <summary>
    /// Separate 2-second counter for an offline current player, or for one whose id is 0.
    /// </summary>
    public float offlineTimer;
    private bool offIsTimer;

    /// <summary>
    /// With the defaults, TimerOpen(waitTime - waitDesAfter) = 28 makes the pause after a destroy
    /// last about 2 s; the swap and lightning pauses work the same way, at 2 s and 1 s.
    /// </summary>
    public float waitTime = 30.0f;
    public float waitDesAfter = 2.0f;
    public float waitLightning = 1f;
    public float waitSwapAfter = 2f;

    #region 效果资源和角色部位
    //角色部位
    public Transform PlayerObjs;

    //地板上升曲线
    public AnimationCurve curve;
    public AnimationCurve curve2;

    //死亡特效
    public GameObject ef_die;
    //闪电特效
    public GameObject ef_lightning;
    //地板消失特效
    public GameObject ef_floorDestroy;
    //子弹特效
    public GameObject ef_bullet;
    public GameObject ef_bulletSub;
    //当前玩家指针特效
    public GameObject ef_curPlayerPtr;
    /// <summary>
    /// Live instance of ef_curPlayerPtr; it is rebuilt on every reset and destroyed on game over.
    /// </summary>
    private GameObject curPtr;

    //角色克隆体生成处
    public GameObject playerCloneRoot;
    //角色颜色材质
    public Material bulletm;
    /// <summary>
    /// bulletm and curPtrm have their color overwritten with the acting player's color before each
    /// bullet or pointer update.
    /// </summary>
    public Material curPtrm;

    #endregion

    #region 初始化
    public void InitSys()
    {
        base.InitSys();
    }

    /// <summary>
    /// Current rule set, stored as an int of GameMode. Free and two give each player a fixed slot
    /// object, while three uses teams.
    /// </summary>
    public int gamemode = (int)GameMode.free;
    /// <summary>
    /// Entry point for a match. mapSize, playerList and gamemode must be set first; it resets
    /// everything and then enters the ready phase.
    /// </summary>
    public void StartGame()
    {
        mapSys = GameRoot.Instance.mapSys;
        InitiaBattle();

        BattleReady();
    }

    /// <summary>
    /// Resets all match state and rebuilds both the floor (via mapSys) and the logical grid. It
    /// parks and hides every player object under PlayerObjs, including each one's first child,
    /// destroys the team clones, and recreates the turn pointer below the board at y = -20.
    /// </summary>
    private void InitiaBattle()
    {
        battleState = BattleState.Init;
        playerGroup = new List<Player>();
        offlineList.Clear();

        team1List.Clear();
        team2List.Clear();
        team3PlayerId = -1;
        teamColorArr = new int[3];
        IsTimer = false;
        playerIndex = 0;
        timer = 0;
        // TimerOff also clears offIsTimer and offlineTimer, which the assignments above do not
        // touch.
        TimerOff();

        gameRound = 0;
        curMoveCount = 0;
        curAtkCount = 0;
        isCurCanChoose = false;

        mapSys.BuildMap(mapSize);
        InitiaMap();

        for (int i = 0, length = PlayerObjs.childCount; i < length; i++)
        {
            PlayerObjs.GetChild(i).position = new Vector3(-10, 0, -10);
            PlayerObjs.GetChild(i).gameObject.SetActive(false);
            PlayerObjs.GetChild(i).GetChild(0).gameObject.SetActive(false);
        }
        for (int i = 0; i < playerCloneRoot.transform.childCount; i++)
        {
            Destroy(playerCloneRoot.transform.GetChild(i).gameObject);
        }
        if (curPtr != null)
        {
            Destroy(curPtr);
        }
        curPtr = Instantiate(ef_curPlayerPtr, transform);
        curPtr.transform.position = new Vector3(0, -20, 0);

    }
    /// <summary>
    /// Performs the same reset as InitiaBattle but leaves the state at Over and does not rebuild
    /// the map. With both timer flags cleared and the state Over, Update's forced actions no longer
    /// fire.
    /// </summary>
    public void ExExit()
    {
        battleState = BattleState.Over;
        playerGroup = new List<Player>();
        offlineList.Clear();

        team1List.Clear();
        team2List.Clear();
        team3PlayerId = -1;
        teamColorArr = new int[3];
        IsTimer = false;
        playerIndex = 0;
        timer = 0;
        TimerOff();

        gameRound = 0;
        curMoveCount = 0;
        curAtkCount = 0;
        isCurCanChoose = false;

        for (int i = 0, length = PlayerObjs.childCount; i < length; i++)
        {
            PlayerObjs.GetChild(i).position = new Vector3(-10, 0, -10);
            PlayerObjs.GetChild(i).gameObject.SetActive(false);
            PlayerObjs.GetChild(i).GetChild(0).gameObject.SetActive(false);
        }
        for (int i = 0; i < playerCloneRoot.transform.childCount; i++)
        {
            Destroy(playerCloneRoot.transform.GetChild(i).gameObject);
        }
        if (curPtr != null)
        {
            Destroy(curPtr);
        }
        curPtr = Instantiate(ef_curPlayerPtr, transform);
        curPtr.transform.position = new Vector3(0, -20, 0);

    }

    /// <summary>
    /// Allocates a mapSize by mapSize jagged grid with every tile set to Map. It must run after
    /// mapSize is set and before any position check.
    /// </summary>
    private void InitiaMap()
    {
        map = new int[mapSize][];
        for (int i = 0; i < mapSize; i++)
        {
            map[i] = new int[mapSize];
        }
        for (int x = 0; x < mapSize; x++)
        {
            for (int y = 0; y < mapSize; y++)
            {
                map[x][y] = (int)global::MapInfo.Map;
            }
        }
    }
    #endregion

    /// <summary>
    /// Builds playerGroup from the roster. The server then randomizes per-player counts (mode two
    /// only), shuffles the order and broadcasts it. Every side then waits in WaitSwapAfter, with
    /// the timer starting at waitTime - waitSwapAfter, so the server's Update calls PlayerSwapAfter
    /// after about waitSwapAfter seconds.
    /// </summary>
    public void BattleReady()
    {
        battleState = BattleState.Ready;
        GameRoot.Instance.gameWnd.SetTitle("准备中");

        for (int i = 0; i < playerList.Count; i++)
        {
            playerGroup.Add(new Player(playerList[i].pName, playerList[i].id));
        }

        if (GameRoot.Instance.IsServer)
        {
            if (gamemode == (int)GameMode.two)
            {
                // Runs before the shuffle and the broadcast so the counts travel with the order
                // message.
                RandomTwoMoveOrAtk();
            }
            PGRandomSwap();

            OlderMsgBrocast();

        }

        battleState = BattleState.WaitSwapAfter;
        TimerOpen(waitTime - waitSwapAfter);


    }

    /// <summary>
    /// Each player gets either 3 moves or 2 destroys by coin flip; the other count keeps whatever
    /// value Player already holds.
    /// </summary>
    private void RandomTwoMoveOrAtk()
    {
        for (int i = 0; i < playerGroup.Count; i++)
        {
            if (Random.Range(0, 2) == 0)
            {
                playerGroup[i].moveCount = 3;
            }
            else
            {
                playerGroup[i].atkCount = 2;
            }
        }
    }

    /// <summary>
    /// Fisher–Yates shuffle: walking from the end, each index swaps with a random index at or below
    /// it. Example with 3 players: i=2 picks from 0..2, then i=1 picks from 0..1.
    /// </summary>
    private void PGRandomSwap()
    {
        for (int i = playerGroup.Count - 1; i > 0; i--)
        {
            int randomIndex = Random.Range(0, i + 1);
            SwapPlayerOrder(i, randomIndex);
        }
    }

    private void SwapPlayerOrder(int i, int j)
    {
        Player temp = playerGroup[i];
        playerGroup[i] = playerGroup[j];
        playerGroup[j] = temp;
    }


    /// <summary>
    /// Parses "id^name^id^name^...". The loop stops at Length - 1, so the empty field after a final
    /// caret is skipped, and an id that fails to parse becomes 0.
    /// </summary>
    public void UpdatePlayers(string str)
    {
        string[] strs = str.Split('^');
        playerList.Clear();
        int idtem = 0;
        for (int i = 0; i < strs.Length - 1; i += 2)
        {
            int.TryParse(strs[i], out idtem);
            playerList.Add(new Player(strs[i + 1], idtem));
        }
    }

    /// <summary>
    /// Message layout: "1^older^", then id^name^moveCount^atkCount^ for each player in turn order,
    /// then the three color digits appended with no separator. The digits can be read back only
    /// because each is a single character; colors 1, 4 and 7 end the string with "147".
    /// </summary>
    public void OlderMsgBrocast()
    {
        string str = "1^older^";
        // The colors are chosen here on the server, so the server's teamColorArr is set before
        // InitiaPlayerTrans reads it.
        RamThreeNumber(out teamColorArr[0], out teamColorArr[1], out teamColorArr[2]);
        for (int i = 0; i < playerGroup.Count; i++)
        {
            str += playerGroup[i].id + "^" + playerGroup[i].pName + "^" + playerGroup[i].moveCount + "^" + playerGroup[i].atkCount + "^";
        }
        str += teamColorArr[0];
        str += teamColorArr[1];
        str += teamColorArr[2];

        ServerStart.Brocast(str);
    }

    /// <summary>
    /// Reads the first field as a player id, so the string must begin at the first id. With N
    /// players the split gives 4N+1 parts: four per player plus a last part holding the color
    /// digits, which the loop bound excludes.
    /// </summary>
    public void C_UpdatePlayerOlder(string str)
    {
        string[] strs;

        string showStr = "";

        strs = str.Split('^');
        playerGroup.Clear();
        int idTem = 0;
        int moveCTem = 1, atkCTem = 1;
        for (int i = 0; i < strs.Length - 1; i += 4)
        {
            int.TryParse(strs[i], out idTem);
            Player pTem = new Player(strs[i + 1], idTem);
            playerGroup.Add(pTem);
            int.TryParse(strs[i + 2], out moveCTem);
            int.TryParse(strs[i + 3], out atkCTem);
            pTem.SetMA(moveCTem, atkCTem);
            showStr += strs[i + 1];
            // Adds a comma after every name but the last. With 2 players Length is 9: i=0 passes
            // (0 < 2) and i=4 does not.
            if (i < strs.Length - 7)
            {
                showStr += "，";
            }
        }
        // The three color digits are the last three characters of the string, one character each.
        teamColorArr[0] = int.Parse(str.Substring(str.Length - 3, 1));
        teamColorArr[1] = int.Parse(str.Substring(str.Length - 2, 1));
        teamColorArr[2] = int.Parse(str.Substring(str.Length - 1, 1));

        GameRoot.Instance.gameWnd.SetTitle("玩家顺序：" + showStr);

    }


    /// <summary>
    /// Fired by the timeout in WaitSwapAfter; signals that player objects should be built and
    /// position choice should begin.
    /// </summary>
    public void PlayerSwapAfter()
    {
        ServerStart.Brocast("1^C_PlayerSwapAfter");
    }

    /// <summary>
    /// InitiaPlayerTrans must run before PlayerChoicePos, because choosing a position activates
    /// each player's transform.
    /// </summary>
    public void C_PlayerSwapAfter()
    {
        InitiaPlayerTrans();
        battleState = BattleState.ChoicePos;
        PlayerChoicePos();
    }

    /// <summary>
    /// Binds each Player to a scene object. In free and two, player i uses the fixed child
    /// "p(i+1)". In three, players alternate in turn order between clones of the first and second
    /// color prefabs (teams 1 and 2). With an odd count, the last player gets a clone of the third
    /// color, team 3, and 2 moves and 2 destroys. Example: 5 players give teams 1, 2, 1, 2, 3.
    /// </summary>
    private void InitiaPlayerTrans()
    {
        if (gamemode == (int)GameMode.free || gamemode == (int)GameMode.two)
        {
            for (int i = 0; i < playerGroup.Count; i++)
            {
                playerGroup[i].tr = PlayerObjs.Find("p" + (i + 1));
            }
        }
        else if (gamemode == (int)GameMode.three)
        {
            int first = teamColorArr[0];//第一种颜色
            int second = teamColorArr[1];
            int thrid = teamColorArr[2];

            GameObject tAddFirst = PlayerObjs.Find("p" + (first + 1)).gameObject;
            GameObject tAddSecond = PlayerObjs.Find("p" + (second + 1)).gameObject;
            GameObject tAddThrid = PlayerObjs.Find("p" + (thrid + 1)).gameObject;

            if (playerGroup.Count % 2 == 0)
            {
                for (int i = 0; i < playerGroup.Count; i++)
                {
                    GameObject obj;
                    if (i % 2 == 0)
                    {
                        obj = Instantiate(tAddFirst, playerCloneRoot.transform);
                        team1List.Add(playerGroup[i].id);
                        playerGroup[i].teamId = 1;

                    }
                    else
                    {
                        obj = Instantiate(tAddSecond, playerCloneRoot.transform);
                        team2List.Add(playerGroup[i].id);
                        playerGroup[i].teamId = 2;

                    }

                    playerGroup[i].tr = obj.transform;
                }
            }
            else
            {
                for (int i = 0; i < playerGroup.Count - 1; i++)
                {
                    GameObject obj;
                    if (i % 2 == 0)
                    {
                        obj = Instantiate(tAddFirst, playerCloneRoot.transform);
                        team1List.Add(playerGroup[i].id);
                        playerGroup[i].teamId = 1;

                    }
                    else
                    {
                        obj = Instantiate(tAddSecond, playerCloneRoot.transform);
                        team2List.Add(playerGroup[i].id);
                        playerGroup[i].teamId = 2;

                    }

                    playerGroup[i].tr = obj.transform;
                }

                GameObject lastPlayer = Instantiate(tAddThrid, playerCloneRoot.transform);
                playerGroup[playerGroup.Count - 1].tr = lastPlayer.transform;
                team3PlayerId = playerGroup[playerGroup.Count - 1].id;
                playerGroup[playerGroup.Count - 1].teamId = 3;
                playerGroup[playerGroup.Count - 1].atkCount = 2;
                playerGroup[playerGroup.Count - 1].moveCount = 2;

            }

        }
    }

    /// <summary>
    /// Removes 6 random entries from 0..8, leaving three distinct values. The list keeps its order,
    /// so a &lt; b &lt; c.
    /// </summary>
    private void RamThreeNumber(out int a, out int b, out int c)//随机三个不等数
    {
        List<int> numbers = new List<int> { 0, 1, 2, 3, 4, 5, 6, 7, 8 };

        for (int i = 0; i < 6; i++)
        {
            int randomIndex = Random.Range(0, numbers.Count);
            numbers.RemoveAt(randomIndex);
        }

        a = numbers[0];
        b = numbers[1];
        c = numbers[2];

    }


    /// <summary>
    /// Starts a choose-position turn for playerGroup[playerIndex]. The server prompts only that
    /// player's client, and the full waitTime timer restarts from 0.
    /// </summary>
    private void PlayerChoicePos()
    {
        Player currenPlayer = playerGroup[playerIndex];
        Debug.Log(currenPlayer.pName + "开始选位");
        GameRoot.Instance.gameWnd.SetTitle(currenPlayer.pName + "开始选位");

        if (GameRoot.Instance.IsServer)
        {
            ServerStart.SendToClient(currenPlayer.id, "2^C_PlayerChoicePos");
        }
        TimerOpen();

    }

    /// <summary>
    /// Prompt handler: makes every free Map tile clickable.
    /// </summary>
    public void C_PlayerChoicePos()
    {
        battleState = BattleState.ChoicePos;
        isCurCanChoose = true;
        ShowAllCanFloors();//使所有地板可点
    }

    /// <summary>
    /// Rejects anything but an in-range free floor tile; the server then broadcasts the choice. The
    /// state change happens in C_PlayerChoicePosED.
    /// </summary>
    public void PlayerChoicePosED(int x, int y)
    {
        if (!IsFloorTile(x, y))
        {
            return;
        }
        TimerOff();
        if (GameRoot.Instance.IsServer)
        {
            ServerStart.Brocast("2^C_PlayerChoicePosED^" + x + "^" + y);
        }
    }

    /// <summary>
    /// Applies a chosen start tile and advances to the next chooser. After the last one, the match
    /// enters Start and the move turn begins at index 0.
    /// </summary>
    public void C_PlayerChoicePosED(int x, int y)
    {
        Player p = playerGroup[playerIndex];
        Debug.Log($"{p.pName}已选位置 ({x},{y})");
        p.x = x;
        p.y = y;
        map[x][y] = (int)global::MapInfo.Player;

        SetPlayerEntryPosition(x, y);
        p.tr.gameObject.SetActive(true);

        // Only the local player's object shows its first child.
        if (GameRoot.Instance.PlayerID == p.id)
        {
            p.tr.GetChild(0).gameObject.SetActive(true);
        }

        GameRoot.Instance.gameWnd.AddNameUI(p);

        HideAllCanFloors();
        isCurCanChoose = false;
        GameRoot.Instance.gameWnd.dePass.SetActive(false);
        playerIndex++;
        if (playerIndex < playerGroup.Count)
        {
            PlayerChoicePos();
        }
        else
        {
            battleState = BattleState.Start;//避免客户端接收消息后的短暂响应
            playerIndex = 0;

            PlayerMove();
        }
    }

    /// <summary>
    /// Timeout for choosing: rerolls random tiles until one is free Map, and PlayerChoicePosED
    /// checks it again.
    /// </summary>
    private void ForcedRamChoicePos()
    {
        TimerOff();

        int rx, ry;
        do
        {
            rx = Random.Range(0, mapSize);
            ry = Random.Range(0, mapSize);
        } while (map[rx][ry] != (int)global::MapInfo.Map);

        PlayerChoicePosED(rx, ry);
    }

    /// <summary>
    /// Starts a move turn for playerGroup[playerIndex]. A player who is dead or has no free
    /// neighbor tile is killed and skipped: SetPlayerDie removes them from playerGroup, so the same
    /// playerIndex now names the next player and the method recurses without incrementing. Once the
    /// index passes the end, the round moves on to lightning.
    /// </summary>
    private void PlayerMove()
    {

        Player p = playerGroup[playerIndex];
        if (p.state == PlayerState.die || !IsPlayerCanMove(p))
        {
            if (p.state == PlayerState.alive)
            {
                SetPlayerDie(p); //判定是否导致游戏结束
            }
            if (battleState == BattleState.Over)
            {
                return;
            }

            if (playerIndex < playerGroup.Count)
            {
                curMoveCount = 0;
                PlayerMove();
            }
            else
            {
                curMoveCount = 0;
                playerIndex = 0;
                LightningReady();
            }
        }
        else
        {
            battleState = BattleState.WaitMove;
            Debug.Log(p.pName + "开始移动");
            GameRoot.Instance.gameWnd.SetTitle(p.pName + "开始移动");
            UpdateEfCurPlayerPtrPos();

            if (GameRoot.Instance.IsServer)
            {
                ServerStart.SendToClient(p.id, "3^C_PlayerMove");
            }
            TimerOpen();
        }
    }

    /// <summary>
    /// Prompt handler: highlights the free tiles around the mover.
    /// </summary>
    public void C_PlayerMove()
    {
        battleState = BattleState.WaitMove;
        isCurCanChoose = true;
        ShowPlayerCanChoiesFloors();
    }

    /// <summary>
    /// Accepts a target only if it is a free floor tile at most one step away on each axis,
    /// diagonals included. From (2,2), (3,3) passes but (3,4) fails because |4-2| = 2.
    /// </summary>
    public void PlayerMoveED(int x, int y)
    {
        if (playerIndex < 0 || playerIndex >= playerGroup.Count || !IsFloorTile(x, y))
        {
            return;
        }
        Player cur = playerGroup[playerIndex];
        if (Mathf.Abs(x - cur.x) > 1 || Mathf.Abs(y - cur.y) > 1)
        {
            return;
        }
        TimerOff();

        if (GameRoot.Instance.IsServer)
        {
            ServerStart.Brocast("3^C_PlayerMoveED^" + x + "^" + y);
        }
    }


    /// <summary>
    /// Applies one step: frees the old cell, marks the new one, animates the jump and moves the
    /// pointer. The move turn repeats until curMoveCount reaches p.moveCount; then the same
    /// player's destroy phase starts.
    /// </summary>
    public void C_PlayerMoveED(int x, int y)
    {
        Player p = playerGroup[playerIndex];
        // Must run before p.x and p.y change, because it recomputes the neighbors from the old
        // position to clear the same tiles that were lit.
        HidePlayerCanChoiesFloors();
        isCurCanChoose = false;
        GameRoot.Instance.gameWnd.dePass.SetActive(false);
        map[p.x][p.y] = (int)global::MapInfo.Map;
        map[x][y] = (int)global::MapInfo.Player;
        Debug.Log($"{p.pName}由 ({p.x}, {p.y}) 移动到 ({x},{y})");
        curMoveCount++;

        p.x = x;
        p.y = y;

        mapSys.GetFloorPos(x, y, out float rx, out float rz);
        p.PlayerJump(rx, rz, curve, curve2);
        UpdateEfCurPlayerPtrPos();
        if (curMoveCount < p.moveCount)
        {
            PlayerMove();
        }
        else
        {
            //下一个    
            curMoveCount = 0;
            PlayerDestroy();
        }
    }

    /// <summary>
    /// Timeout for moving: picks a random free neighbor. PlayerMove enters WaitMove only when the
    /// player had at least one.
    /// </summary>
    private void ForcedRamMove()
    {
        if (battleState == BattleState.Over)
        {
            return;
        }

        Player p = playerGroup[playerIndex];
        List<Vector2> ps = NearCanMovePos(p.x, p.y, 1);

        TimerOff();

        int rIndex, rx, ry;
        do
        {
            rIndex = Random.Range(0, ps.Count);
            rx = (int)ps[rIndex].x;
            ry = (int)ps[rIndex].y;
        } while (map[rx][ry] != (int)global::MapInfo.Map);

        PlayerMoveED(rx, ry);
    }

    /// <summary>
    /// Collects the free Map tiles in the square of radius r around (x,y), skipping the center and
    /// any cell off the grid. With r = 1 that is up to 8 tiles; at corner (0,0) at most 3: (0,1),
    /// (1,0) and (1,1).
    /// </summary>
    public List<Vector2> NearCanMovePos(int x, int y, int r = 1)
    {
        List<Vector2> ps = new List<Vector2>();
        for (int tx = x - r; tx <= x + r; tx++)
        {
            for (int ty = y - r; ty <= y + r; ty++)
            {
                if (tx < 0 || ty < 0 || tx >= mapSize || ty >= mapSize)
                {
                    continue;
                }
                else
                {
                    if (tx != x || ty != y)//跳过自身
                    {
                        if (map[tx][ty] == (int)global::MapInfo.Map)
                        {
                            ps.Add(new Vector2(tx, ty));
                        }
                    }
                }
            }
        }

        return ps;
    }

    private bool IsFloorTile(int x, int y)
    {
        return map != null && x >= 0 && y >= 0 && x < mapSize && y < mapSize
            && map[x][y] == (int)global::MapInfo.Map;
    }

    /// <summary>
    /// True when the player has at least one free adjacent tile; a player with none is killed at
    /// the start of their move turn.
    /// </summary>
    public bool IsPlayerCanMove(Player p)
    {
        bool isCan = false;
        List<Vector2> ps = NearCanMovePos(p.x, p.y, 1);
        if (ps.Count != 0)
        {
            isCan = true;
        }
        return isCan;
    }

    /// <summary>
    /// Starts a destroy turn: only the acting player's client is prompted, and the full timer
    /// restarts.
    /// </summary>
    private void PlayerDestroy()
    {

        Player p = playerGroup[playerIndex];
        Debug.Log(p.pName + "开始破坏");
        GameRoot.Instance.gameWnd.SetTitle(p.pName + "开始破坏");
        battleState = BattleState.WaitDestroy;

        if (GameRoot.Instance.IsServer)
        {
            ServerStart.SendToClient(p.id, "4^C_PlayerDestroy");
        }
        TimerOpen();

    }

    public void C_PlayerDestroy()
    {
        battleState = BattleState.WaitDestroy;
        isCurCanChoose = true;
        ShowAllCanFloors();
    }

    /// <summary>
    /// Any free floor tile on the grid may be destroyed; the server broadcasts the choice.
    /// </summary>
    public void PlayerDestroyED(int x, int y)
    {
        if (!IsFloorTile(x, y))
        {
            return;
        }
        TimerOff();
        if (GameRoot.Instance.IsServer)
        {
            ServerStart.Brocast("4^C_PlayerDestroyED^" + x + "^" + y);
        }
    }

    /// <summary>
    /// The tile becomes Void in map at once, so later checks already treat it as gone, while its
    /// visual changes only when the 0.61 s bullet tween completes. The state then becomes
    /// WaitDesAfter with a short timer, so the server calls AfterDestoryED after about waitDesAfter
    /// seconds.
    /// </summary>
    public void C_PlayerDestroyED(int x, int y)
    {
        Player p = playerGroup[playerIndex];

        // The bullet material takes the shooter's color before the bullet instances are created.
        bulletm.color = p.tr.GetComponent<MeshRenderer>().material.color;
        HideAllCanFloors();

        map[x][y] = (int)global::MapInfo.Void;

        //to trans，动画传送，回调设置消失 
        GameObject ef_bulletTem = Instantiate(ef_bullet, transform);
        ef_bulletTem.transform.position = p.tr.position;
        GameObject efsub_bulletTem = Instantiate(ef_bulletSub, transform);
        efsub_bulletTem.transform.position = p.tr.position;
        audioSvc.PlayUIAudio(@"Music/bullet2");

        mapSys.GetFloorPos(x, y, out float tx, out float tz);
        efsub_bulletTem.transform.DOMove(new Vector3(tx, 0.5f, tz), 0.61f).SetEase(Ease.Linear);
        ef_bulletTem.transform.DOMove(new Vector3(tx, 0.5f, tz), 0.61f).SetEase(Ease.Linear)
            .OnComplete(() =>
            {
                Instantiate(ef_floorDestroy, transform).transform.position = new Vector3(tx, 0, tz);
                mapSys.SetFloorState(x, y, (int)global::MapInfo.Void);
            });

        isCurCanChoose = false;
        GameRoot.Instance.gameWnd.dePass.SetActive(false);
        Debug.Log($"{p.pName}破坏了 ({x},{y})");
        curAtkCount++;

        battleState = BattleState.WaitDesAfter;
        TimerOpen(waitTime - waitDesAfter);

    }

    public void AfterDestoryED()
    {
        if (GameRoot.Instance.IsServer)
        {
            ServerStart.Brocast("4^C_AfterDestoryED");
        }

    }

    /// <summary>
    /// Gives the same player another destroy while curAtkCount &lt; atkCount and some free floor
    /// remains. Otherwise the turn passes to the next player's move, or to lightning after the last
    /// player.
    /// </summary>
    public void C_AfterDestoryED()
    {
        if (curAtkCount < playerGroup[playerIndex].atkCount && HaveFloorToDestroy()) //破坏次数！！
        {
            PlayerDestroy();
        }
        else
        {
            //下一个
            playerIndex++;
            if (playerIndex < playerGroup.Count)
            {
                curAtkCount = 0;
                PlayerMove();
            }
            else
            {
                curAtkCount = 0;
                playerIndex = 0;
                LightningReady();
            }
        }
    }

    /// <summary>
    /// True if any tile is still Map, meaning free floor.
    /// </summary>
    private bool HaveFloorToDestroy()
    {
        for (int i = 0; i < mapSize; i++)
        {
            for (int k = 0; k < mapSize; k++)
            {
                if (map[i][k] == (int)global::MapInfo.Map)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Timeout for destroying: picks a random player other than the current one (in three mode,
    /// from another team) and destroys a random free tile next to them. If that player has no free
    /// neighbor but another eligible player can still move, it rerolls. When no eligible player can
    /// move, it destroys any free tile on the grid.
    /// </summary>
    private void ForcedRamDestroy()     //强制操作 选位，移动，破坏
    {
        if (battleState == BattleState.Over)
        {
            return;
        }

        TimerOff();
        int rIndex;
        Player p;
        List<Vector2> ps;

        while (true)
        {
            rIndex = Random.Range(0, playerGroup.Count);
            if (gamemode == (int)GameMode.three)
            {
                if (playerGroup[rIndex].teamId == playerGroup[playerIndex].teamId)
                {
                    continue;
                }
            }
            if (rIndex != playerIndex)
            {
                p = playerGroup[rIndex];
                ps = NearCanMovePos(p.x, p.y, 1);
                if (ps.Count != 0)
                {
                    break;
                }
                else
                {
                    if (gamemode == (int)GameMode.three && IsOtherTeamCanMove(GetCurPlayer().teamId))
                    {
                        continue;
                    }
                    if ((gamemode == (int)GameMode.free || gamemode == (int)GameMode.two) && IsOtherPlayersCanMove())
                    {
                        continue;
                    }
                    else
                    {
                        //其他玩家都无法移动时随机破坏任一地面
                        int mx, my;
                        do
                        {
                            mx = Random.Range(0, mapSize);
                            my = Random.Range(0, mapSize);
                        } while (map[mx][my] != (int)global::MapInfo.Map);

                        PlayerDestroyED(mx, my);
                        return;
                    }
                }

            }
        }

        int rx, ry;
        do
        {
            int rIndex2 = Random.Range(0, ps.Count);
            rx = (int)ps[rIndex2].x;
            ry = (int)ps[rIndex2].y;
        } while (map[rx][ry] != (int)global::MapInfo.Map);

        PlayerDestroyED(rx, ry);
    }

    /// <summary>
    /// True if any player other than playerGroup[playerIndex] has a free adjacent tile.
    /// </summary>
    private bool IsOtherPlayersCanMove()
    {
        for (int i = 0; i < playerGroup.Count; i++)
        {
            if (i != playerIndex)
            {
                if (NearCanMovePos(playerGroup[i].x, playerGroup[i].y, 1).Count != 0)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// True if any player whose teamId differs from myid has a free adjacent tile.
    /// </summary>
    private bool IsOtherTeamCanMove(int myid)
    {
        for (int i = 0; i < playerGroup.Count; i++)

        {
            if (playerGroup[i].teamId != myid)
            {
                if (NearCanMovePos(playerGroup[i].x, playerGroup[i].y, 1).Count != 0)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Kills p: the cell returns to Map, p moves to (-3,-3), and p leaves playerGroup, which shifts
    /// later players down one index. If that ends the game, the timers stop, the pointer is
    /// destroyed, and playerGroup[0] is announced as the winner or as the winning team.
    /// </summary>
    private void SetPlayerDie(Player p)
    {
        p.state = PlayerState.die;
        // Callers that want the tile removed, such as C_CreateLightning, must overwrite the cell
        // after this call.
        map[p.x][p.y] = (int)global::MapInfo.Map;
        p.x = -3;
        p.y = -3;
        int id = playerGroup.IndexOf(p);
        playerGroup.RemoveAt(id);

        p.tr.gameObject.SetActive(false);
        GameRoot.Instance.gameWnd.ShowDieTxt(p);
        //播放死亡特效
        GameObject tem = Instantiate(ef_die, transform);
        tem.transform.position = p.tr.position;
        p.tr.gameObject.SetActive(false);

        Debug.Log($"{p.pName}死亡");

        if (battleState != BattleState.Over && IsGameOver())
        {
            battleState = BattleState.Over;

            TimerOff();
            Destroy(curPtr);

            playerIndex = 0;
            if (gamemode == (int)GameMode.free || gamemode == (int)GameMode.two)
            {
                GameRoot.Instance.gameWnd.ShowOverPanel(playerGroup[0].pName);
                Debug.Log("游戏结束，" + playerGroup[0].pName + "胜利");
                GameRoot.Instance.gameWnd.SetTitle("游戏结束，" + playerGroup[0].pName + "胜利");

            }
            else if (gamemode == (int)GameMode.three)
            {

                GameRoot.Instance.gameWnd.ShowOverPanel(playerGroup[0].pName + "队伍获胜");
                Debug.Log($"游戏结束，{playerGroup[0].teamId}胜利");
                GameRoot.Instance.gameWnd.SetTitle("游戏结束，" + playerGroup[0].pName + "队伍胜利");
            }

        }
    }

    /// <summary>
    /// In free and two, the game is over when fewer than 2 players remain. In three, it is over
    /// when every remaining player has the same teamId as the first.
    /// </summary>
    private bool IsGameOver()
    {
        if (gamemode == (int)GameMode.free || gamemode == (int)GameMode.two)
        {
            if (playerGroup.Count < 2)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        else if (gamemode == (int)GameMode.three)
        {
            int firstTeamId = playerGroup[0].teamId;
            for (int i = 0; i < playerGroup.Count; i++)
            {
                if (firstTeamId != playerGroup[i].teamId)
                {
                    return false;
                }
            }
            return true;
        }
        else
        {
            Debug.LogError("未知gamemode");
            return false;
        }
    }

    //闪电
    private void LightningReady()
    {
        // The timer starts at waitTime - waitLightning, so the server's Update calls
        // CreateLightning after about waitLightning seconds.
        battleState = BattleState.WaitLightning;

        GameRoot.Instance.gameWnd.SetTitle("闪电准备");
        TimerOpen(waitTime - waitLightning);
    }

    /// <summary>
    /// The server picks a random tile that is not Void (free floor or a player's tile) and
    /// broadcasts it.
    /// </summary>
    public void CreateLightning()
    {
        battleState = BattleState.Lightning;
        int lx, ly;
        do
        {
            lx = Random.Range(0, mapSize);
            ly = Random.Range(0, mapSize);
        } while (map[lx][ly] == (int)global::MapInfo.Void);
        ServerStart.Brocast("5^C_CreateLightning^" + lx + "^" + ly);
    }

    /// <summary>
    /// Applies a strike. Free floor becomes Void; a player's tile kills that player through
    /// SetPlayerDie and then becomes Void. If the game did not end, gameRound increases and
    /// playerGroup[playerIndex] starts moving; playerIndex was reset to 0 before the lightning
    /// phase.
    /// </summary>
    public void C_CreateLightning(int lx, int ly)
    {
        battleState = BattleState.Lightning;

        //闪电动画，效果
        //具体效果生成后对地块产生影响
        GameObject tem = Instantiate(ef_lightning, transform);
        mapSys.GetFloorPos(lx, ly, out float tx, out float tz);
        tem.transform.position = new Vector3(tx, 0, tz);
        audioSvc.PlayUIAudio("Music/Lighting1");

        //根据地图类型更改显示
        int mapType = map[lx][ly];
        switch (mapType)
        {
            case (int)global::MapInfo.Map:
                map[lx][ly] = (int)global::MapInfo.Void;
                mapSys.SetFloorState(lx, ly, (int)global::MapInfo.Void);
                Debug.Log($"闪电击中 ({lx},{ly} )");
                break;
            case (int)global::MapInfo.Player:
                Debug.Log($"闪电击中 ({lx},{ly} )");
                Player pTem = null;
                for (int i = 0; i < playerGroup.Count; i++)
                {
                    pTem = playerGroup[i];
                    if (pTem.x == lx && pTem.y == ly)
                    {
                        Debug.Log($"闪电击中 ({lx},{ly} )，{pTem.pName}被闪电击中致死");
                        SetPlayerDie(pTem);
                        GameRoot.Instance.qw.SetEmo("!!!");
                        break;
                    }
                }
                // SetPlayerDie set the cell back to Map, so this later write is what makes it
                // Void.
                map[lx][ly] = (int)global::MapInfo.Void;
                mapSys.SetFloorState(lx, ly, (int)global::MapInfo.Void);

                break;
        }

        MapInfo();

        if (battleState == BattleState.Over)
        {
            return;
        }

        if (battleState == BattleState.Lightning)
        {
            gameRound++;
            PlayerMove();
        }
    }

    /// <summary>
    /// Logs counts of Void, Map and Player tiles; any other value goes uncounted.
    /// </summary>
    private void MapInfo()
    {
        int v = 0;
        int m = 0;
        int p = 0;
        for (int x = 0; x < mapSize; x++)
        {
            for (int y = 0; y < mapSize; y++)
            {
                switch (map[x][y])
                {
                    case (int)global::MapInfo.Void:
                        v++;
                        break;
                    case (int)global::MapInfo.Map:
                        m++;
                        break;
                    case (int)global::MapInfo.Player:
                        p++;
                        break;
                }
            }
        }
        Debug.Log($"虚空：{v}  ，地面：{m}  ，玩家：{p}");
    }

    /// <summary>
    /// Places the pointer on the current player's tile and tints curPtrm with that player's color.
    /// </summary>
    public void UpdateEfCurPlayerPtrPos()
    {
        Player cur = playerGroup[playerIndex];
        mapSys.GetFloorPos(cur.x, cur.y, out float x, out float z);
        curPtr.transform.position = new Vector3(x, 0, z);
        curPtrm.color = cur.tr.GetComponent<MeshRenderer>().material.color;
    }

    /// <summary>
    /// Uses playerGroup[playerIndex], so it must be called before playerIndex advances.
    /// </summary>
    public void SetPlayerEntryPosition(int x, int y)
    {
        Player p = playerGroup[playerIndex];
        mapSys.GetFloorPos(x, y, out float tx, out float tz);

        p.SetPlayerEntryPos(tx, tz);
    }

    /// <summary>
    /// Marks the free neighbors as canChoise in mapSys only; map is unchanged.
    /// </summary>
    public void ShowPlayerCanChoiesFloors()
    {
        Player p = playerGroup[playerIndex];
        List<Vector2> ps = NearCanMovePos(p.x, p.y, 1);
        for (int i = 0; i < ps.Count; i++)
        {
            int x, y;
            x = (int)ps[i].x;
            y = (int)ps[i].y;
            mapSys.SetFloorState(x, y, (int)global::MapInfo.canChoise);
        }
    }

    /// <summary>
    /// Resets the same neighbor set to Map, which holds only if the player has not moved since
    /// ShowPlayerCanChoiesFloors.
    /// </summary>
    public void HidePlayerCanChoiesFloors()
    {
        Player p = playerGroup[playerIndex];
        List<Vector2> ps = NearCanMovePos(p.x, p.y, 1);
        for (int i = 0; i < ps.Count; i++)
        {
            int x, y;
            x = (int)ps[i].x;
            y = (int)ps[i].y;
            mapSys.SetFloorState(x, y, (int)global::MapInfo.Map);
        }
    }

    /// <summary>
    /// Visual only: these two switch one tile between choised and canChoise.
    /// </summary>
    public void ShowPlayerChoisedFloor(int x, int y)
    {
        mapSys.SetFloorState(x, y, (int)global::MapInfo.choised);
    }

    public void HidePlayerChoisedFloor(int x, int y)
    {
        mapSys.SetFloorState(x, y, (int)global::MapInfo.canChoise);
    }

    /// <summary>
    /// Highlights every free floor tile; Void and Player tiles keep their look.
    /// </summary>
    public void ShowAllCanFloors()
    {
        for (int i = 0; i < mapSize; i++)
        {
            for (int k = 0; k < mapSize; k++)
            {
                if (map[i][k] == (int)global::MapInfo.Map)
                {
                    mapSys.SetFloorState(i, k, (int)global::MapInfo.canChoise);
                }
            }
        }
    }

    /// <summary>
    /// Resets Map and Player tiles to the normal floor look, undoing ShowAllCanFloors; Void tiles
    /// are left alone.
    /// </summary>
    public void HideAllCanFloors()
    {
        for (int i = 0; i < mapSize; i++)
        {
            for (int k = 0; k < mapSize; k++)
            {
                if (map[i][k] == (int)global::MapInfo.Map || map[i][k] == (int)global::MapInfo.Player)
                {
                    mapSys.SetFloorState(i, k, (int)global::MapInfo.Map);
                }
            }
        }
    }

    /// <summary>
    /// An id may be added more than once; Update only checks whether the list contains it.
    /// </summary>
    public void AddOfflinePlayer(int id)
    {
        offlineList.Add(id);
    }

    /// <summary>
    /// The List indexer throws if playerGroup is empty or playerIndex is past its end.
    /// </summary>
    public Player GetCurPlayer()
    {
        return playerGroup[playerIndex];
    }

    /// <summary>
    /// Moves and destroys the current player has made this turn; both are reset to 0 whenever the
    /// turn passes.
    /// </summary>
    private int curMoveCount;
    private int curAtkCount;

    /// <summary>
    /// Server-only driver. The phase timer counts up from the value TimerOpen set and, once past
    /// waitTime, stops and performs the forced step for the current state.
    /// </summary>
    private void Update()
    {
        if (GameRoot.Instance.IsServer)
        {
            if (battleState == BattleState.Init)
            {
                return;
            }

            if (IsTimer)
            {
                timer += Time.deltaTime;
                if (timer > waitTime)//30s没进行操作强制操作
                {
                    timer = 0;

                    // Stopping first leaves the timer off until the next phase calls TimerOpen.
                    TimerOff();

                    switch (battleState)
                    {
                        case BattleState.ChoicePos:
                            ForcedRamChoicePos();
                            break;
                        case BattleState.WaitMove:
                            ForcedRamMove();
                            break;
                        case BattleState.WaitDestroy:
                            ForcedRamDestroy();
                            break;
                        case BattleState.WaitDesAfter:
                            AfterDestoryED();
                            break;
                        case BattleState.WaitLightning:
                            CreateLightning();
                            break;
                        case BattleState.WaitSwapAfter:
                            PlayerSwapAfter();
                            break;
                    }
                }
            }

            // && binds tighter than ||, so the offline counter runs when the timer is on and the
            // current id is in offlineList. It also runs, regardless of the timer, whenever the
            // match is not over and the current player's id is 0.
            if (offIsTimer && offlineList.Count > 0 && offlineList.Contains(GetCurPlayer().id) || (battleState != BattleState.Over && GetCurPlayer().id == 0))
            {
                offlineTimer += Time.deltaTime;
                // After 2 seconds only the choose, move and destroy states are forced; the pauses
                // between phases still follow the main timer.
                if (offlineTimer > 2.0f)//2s没进行操作强制操作
                {
                    offlineTimer = 0;
                    switch (battleState)
                    {
                        case BattleState.ChoicePos:
                            ForcedRamChoicePos();
                            break;
                        case BattleState.WaitMove:
                            ForcedRamMove();
                            break;
                        case BattleState.WaitDestroy:
                            ForcedRamDestroy();
                            break;
                        default:
                            break;
                    }
                }
            }
        }
    }

    #region TimerControler
    /// <summary>
    /// Sets where the counter starts, so the wait lasts waitTime - t; for example, t = 29 with
    /// waitTime 30 gives about 1 s.
    /// </summary>
    private void TimerOpen(float t = 0)
    {
        timer = t;
        IsTimer = true;
        offIsTimer = true;
    }

    /// <summary>
    /// Leaves timer as it is; the next TimerOpen overwrites it.
    /// </summary>
    private void TimerOff()
    {
        IsTimer = false;
        offIsTimer = false;
        offlineTimer = 0;
    }
    #endregion
}
