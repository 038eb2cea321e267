// The host's part: what the Unity player does for the game's scripts. It builds the scene in code,
// takes the settings from the command line, runs frames in real time and passes typed clicks on:
// "x y" clicks floor (x, y), "ok" the confirm button.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Stands in for the Unity player. BuildScene puts together the components and blank placeholder
/// objects that the game's scripts expect, and Main fills GameRoot's settings from positional
/// arguments before looping forever. A background thread queues console lines. Each pass of the
/// loop first applies the queued clicks on the main thread, then runs one Engine frame with the
/// real time elapsed. GameRoot's Awake and Start, and with them the networking, run on the first
/// frame, not during BuildScene.
/// </summary>
public static class Program
{
    // host [名字] [模式] [大小] [电脑数] [端口] [真人数]  |  join [名字] [主机地址] [端口]
    public static void Main(string[] args)
    {
        // The scene is built first so the settings below overwrite the field defaults before Start
        // reads them on the first frame.
        GameRoot root = BuildScene();
        // Any first argument other than "host", "join" included, makes this a client.
        root.IsServer = Arg(args, 0, "host") == "host";
        // A host with no name argument is called 主机; a client without one keeps GameRoot's default
        // name.
        root.playerName = Arg(args, 1, root.IsServer ? "主机" : root.playerName);
        if (root.IsServer)
        {
            // int.Parse throws on a non-numeric argument, which ends the program before any frame
            // runs.
            root.battleSys.gamemode = int.Parse(Arg(args, 2, "1"));
            root.battleSys.mapSize = int.Parse(Arg(args, 3, "5"));
            root.aiCount = int.Parse(Arg(args, 4, root.aiCount.ToString()));
            root.port = int.Parse(Arg(args, 5, root.port.ToString()));
            root.humanCount = int.Parse(Arg(args, 6, root.humanCount.ToString()));
        }
        else
        {
            // Client arguments sit at other indices: index 2 is the host address and index 3 the
            // port.
            root.serverIP = Arg(args, 2, root.serverIP);
            root.port = int.Parse(Arg(args, 3, root.port.ToString()));
        }

        // Console.ReadLine blocks, so it runs on its own background thread, and the concurrent
        // queue hands the lines to the main loop, which is the only code that touches the scene.
        ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            string line;
            // ReadLine gives null at the end of input, which ends this thread but not the game
            // loop.
            while ((line = Console.ReadLine()) != null)
            {
                typed.Enqueue(line);
            }
        }) { IsBackground = true }.Start();

        // Each frame's delta is the real time since the previous pass, so with the 20 ms sleep
        // plus the frame's own work a delta is a little over 0.02 s.
        Stopwatch clock = Stopwatch.StartNew();
        double last = 0;
        while (true)
        {
            // Every line queued so far is applied before the next frame runs.
            while (typed.TryDequeue(out string line))
            {
                Click(root, line);
            }
            double now = clock.Elapsed.TotalSeconds;
            Engine.Frame((float)(now - last));
            last = now;
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Gives args[i], or orElse when there are i or fewer arguments; for example, with args
    /// {"join", "A"}, Arg(args, 2, ip) returns ip.
    /// </summary>
    private static string Arg(string[] args, int i, string orElse)
    {
        return i < args.Length ? args[i] : orElse;
    }

    // A hidden button takes no click.
    public static void Click(GameRoot root, string line)
    {
        // RemoveEmptyEntries lets several spaces separate the numbers, so "2  3" still clicks (2,
        // 3).
        string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // "ok" counts only while the confirm button is shown; MapSys.ClickFloor shows it after a
        // valid choice.
        if (parts.Length == 1 && parts[0] == "ok" && root.gameWnd.dePass.activeSelf)
        {
            root.gameWnd.ClickDePassBtn();
        }
        else if (parts.Length == 2 && int.TryParse(parts[0], out int x) && int.TryParse(parts[1], out int y))
        {
            // Input that is not exactly two integers is ignored; MapSys does its own range and
            // state checks.
            root.mapSys.ClickFloor(x, y);
        }
    }

    // The scene as the Unity project holds it. Art is missing: effects and floor are blank objects.
    public static GameRoot BuildScene()
    {
        Engine.NewScene();
        // All systems sit on one object, so GetComponent<AudioSource>() and SystemRoot's
        // GetComponent<AudioSvc>() both find theirs there.
        GameObject rootObj = new GameObject("GameRoot");
        GameRoot root = rootObj.AddComponent<GameRoot>();
        BattleSys battleSys = root.battleSys = rootObj.AddComponent<BattleSys>();
        MapSys mapSys = root.mapSys = rootObj.AddComponent<MapSys>();
        GameWnd gameWnd = root.gameWnd = rootObj.AddComponent<GameWnd>();
        root.qw = rootObj.AddComponent<QipaoWnd>();
        rootObj.AddComponent<AudioSvc>().uiAudio = rootObj.AddComponent<AudioSource>();

        // Nine player models, p1 to p9, each with its own colour and a child named self; for
        // example, i = 3 gives the colour (0.33, 0.67, 0).
        battleSys.PlayerObjs = new GameObject("PlayerObjs").transform;
        for (int i = 1; i <= 9; i++)
        {
            GameObject p = new GameObject("p" + i);
            p.transform.parent = battleSys.PlayerObjs;
            p.AddComponent<MeshRenderer>().material = NewMaterial(i / 9f, 1 - i / 9f, i % 3 / 2f);
            new GameObject("self").transform.parent = p.transform;
        }
        battleSys.playerCloneRoot = new GameObject("playerCloneRoot");
        battleSys.ef_die = new GameObject("ef_die");
        battleSys.ef_lightning = new GameObject("ef_lightning");
        battleSys.ef_floorDestroy = new GameObject("ef_floorDestroy");
        battleSys.ef_bullet = new GameObject("ef_bullet");
        battleSys.ef_bulletSub = new GameObject("ef_bulletSub");
        battleSys.ef_curPlayerPtr = new GameObject("ef_curPlayerPtr");
        // Both bullet and pointer materials start white.
        battleSys.bulletm = NewMaterial(1, 1, 1);
        battleSys.curPtrm = NewMaterial(1, 1, 1);
        battleSys.curve = new AnimationCurve();
        battleSys.curve2 = new AnimationCurve();

        // The floor template needs a MeshRenderer because SetFloorState recolours each copy
        // through it.
        mapSys.floorPrefab = new GameObject("floor");
        mapSys.floorPrefab.AddComponent<MeshRenderer>();
        mapSys.floorRoot = new GameObject("floorRoot").transform;
        mapSys.mapm = NewMaterial(0.5f, 0.5f, 0.5f);
        mapSys.canChoisem = NewMaterial(0.5f, 1, 0.5f);
        mapSys.choisedm = NewMaterial(1, 1, 0);

        // Each text object's name tags its printed lines, for example [标题] for title changes.
        gameWnd.titleTxt = NewText("标题");
        gameWnd.dieTxt = NewText("淘汰");
        // The over panel and the confirm button start hidden; Click checks dePass.activeSelf
        // before accepting "ok".
        gameWnd.overPanel = new GameObject("结束面板");
        gameWnd.overPanel.SetActive(false);
        gameWnd.overTxt = NewText("结束");
        gameWnd.overTxt.transform.parent = gameWnd.overPanel.transform;
        gameWnd.dePass = new GameObject("确定");
        gameWnd.dePass.SetActive(false);
        gameWnd.nameItem = NewText("名字").gameObject;
        gameWnd.nameRoot = new GameObject("名字列表").transform;
        root.qw.emoTxt = NewText("表情");
        return root;
    }

    private static Material NewMaterial(float r, float g, float b)
    {
        return new Material { color = new Color(r, g, b) };
    }

    private static Text NewText(string name)
    {
        return new GameObject(name).AddComponent<Text>();
    }
}
