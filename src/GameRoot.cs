/*
 * Holds the shared references and settings of the single GameRoot and is the main-thread hub.
 * Network threads and the host push Actions into msgQueue, and Update runs them each frame.
 * HandleMsg splits a ^-separated message and calls the BattleSys method that its second field
 * names. Start initialises both systems before opening the network, and it must follow Awake,
 * which sets Instance for the static network classes.
 */
using System;
using System.Collections.Concurrent;
using UnityEngine;

public class GameRoot : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; the static network classes and GameWnd reach the scene through it.
    /// </summary>
    public static GameRoot Instance;

    public MapSys mapSys;
    public GameWnd gameWnd;
    public QipaoWnd qw;
    public BattleSys battleSys;

    public bool IsServer;
    /// <summary>
    /// The host's id is always 1; a client gets its id from an "id" message.
    /// </summary>
    public int PlayerID;

    #region 设置
    public string playerName = "玩家";
    public string serverIP = "127.0.0.1";
    public int port = 7777;
    //主机：等待的真人玩家数（含自己）和电脑玩家数
    public int humanCount = 1;
    public int aiCount = 2;
    #endregion

    //网络线程收到的消息，在主线程处理
    public ConcurrentQueue<Action> msgQueue = new ConcurrentQueue<Action>();

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        // ServerStart.Init calls HandleMsg directly to send the lobby, and also the start message
        // when humanCount is 1, so BattleSys and MapSys must be ready before it runs.
        battleSys.InitSys();
        mapSys.InitSys();
        if (IsServer)
        {
            PlayerID = 1;
            ServerStart.Init();
        }
        else
        {
            ClientStart.Init();
        }
    }

    private void Update()
    {
        // Runs everything queued, including actions that these actions queue, until the queue is
        // empty.
        while (msgQueue.TryDequeue(out Action a))
        {
            a();
        }
    }

    //按第二段分发消息
    public void HandleMsg(string msg)
    {
        string[] strs = msg.Split('^');
        // rest is the text after the second ^: "0^players^1^玩家^0^电脑1^" gives "1^玩家^0^电脑1^". With
        // only one ^, the second search fails and rest is the whole message.
        string rest = msg.Substring(msg.IndexOf('^', msg.IndexOf('^') + 1) + 1);
        // Fields 3 and 4 become x and y, and missing or non-numeric fields leave 0; for example,
        // "3^PlayerMoveED^2^4" gives x = 2 and y = 4.
        int.TryParse(strs.Length > 2 ? strs[2] : "", out int x);
        int.TryParse(strs.Length > 3 ? strs[3] : "", out int y);
        // The first field is never read and unknown names are ignored; a message with no ^ at all
        // throws here.
        switch (strs[1])
        {
            case "id":
                PlayerID = x;
                break;
            case "players":
                battleSys.UpdatePlayers(rest);
                break;
            case "start":
                battleSys.gamemode = x;
                battleSys.mapSize = y;
                battleSys.StartGame();
                break;
            case "older":
                battleSys.C_UpdatePlayerOlder(rest);
                break;
            case "C_PlayerSwapAfter":
                battleSys.C_PlayerSwapAfter();
                break;
            case "C_PlayerChoicePos":
                battleSys.C_PlayerChoicePos();
                break;
            case "C_PlayerChoicePosED":
                battleSys.C_PlayerChoicePosED(x, y);
                break;
            case "C_PlayerMove":
                battleSys.C_PlayerMove();
                break;
            case "C_PlayerMoveED":
                battleSys.C_PlayerMoveED(x, y);
                break;
            case "C_PlayerDestroy":
                battleSys.C_PlayerDestroy();
                break;
            case "C_PlayerDestroyED":
                battleSys.C_PlayerDestroyED(x, y);
                break;
            case "C_AfterDestoryED":
                battleSys.C_AfterDestoryED();
                break;
            case "C_CreateLightning":
                battleSys.C_CreateLightning(x, y);
                break;
            // These three unprefixed names are the ones GameWnd.ClickDePassBtn sends once a floor
            // is confirmed.
            case "PlayerChoicePosED":
                battleSys.PlayerChoicePosED(x, y);
                break;
            case "PlayerMoveED":
                battleSys.PlayerMoveED(x, y);
                break;
            case "PlayerDestroyED":
                battleSys.PlayerDestroyED(x, y);
                break;
        }
    }
}
