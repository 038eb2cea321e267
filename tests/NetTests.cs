/*
 * Both tests run the game over loopback on a free port, and each side is driven by hand through
 * Until. The first test starts the program as a host in a child process and joins it from an
 * in-test scene. It checks the assigned id, the player list and the turn order against the host's
 * console lines, then kills the host and expects the guest's battle to end. The second test hosts
 * in-process and speaks the caret-separated line protocol through a raw TCP client. It then drops
 * that client and checks that the host moves for it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

// Over loopback on a free port: frames are short so that the network keeps up with them.
public class NetTests
{
    private static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is read back and released so the game can
        // bind it.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static bool Until(Func<bool> condition, float seconds)
    {
        // Each pass steps the engine 0.02 s and sleeps 2 ms so socket traffic keeps pace, until
        // the condition holds or the wall-clock time runs out.
        for (Stopwatch clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds && !condition();)
        {
            Engine.Frame(0.02f);
            Thread.Sleep(2);
        }
        // Rechecking here counts a condition met on the final frame.
        return condition();
    }

    [Fact]
    public void JoinedPlayerFollowsTheHostAndEndsWhenHostIsLost()
    {
        int port = FreePort();
        ProcessStartInfo start = new ProcessStartInfo("dotnet", $"\"{typeof(Program).Assembly.Location}\" host 主机 1 5 1 {port} 2")
        {
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        using Process host = Process.Start(start);
        try
        {
            // Connecting only after the host prints its ready line avoids joining before it
            // listens.
            while (!host.StandardOutput.ReadLine().StartsWith("主机已开启"))
            {
            }
            GameRoot root = Program.BuildScene();
            root.playerName = "客人";
            root.port = port;
            BattleSys b = root.battleSys;

            Assert.True(Until(() => b.battleState == BattleState.ChoicePos, 10));
            Assert.Equal(2, root.PlayerID);
            Assert.Equal(new[] { "主机", "客人", "电脑1" }, b.playerList.Select(p => p.pName));
            string order;
            while (!(order = host.StandardOutput.ReadLine()).StartsWith("[标题] 玩家顺序："))
            {
            }
            // The host's printed order must match the guest's own playerGroup, joined with the
            // full-width comma.
            Assert.Equal("[标题] 玩家顺序：" + string.Join("，", b.playerGroup.Select(p => p.pName)), order);

            host.Kill();
            Assert.True(Until(() => b.battleState == BattleState.Over && b.playerGroup.Count == 0, 10));
        }
        finally
        {
            // An earlier failed assert would otherwise leave the child process running.
            if (!host.HasExited)
            {
                host.Kill();
            }
        }
    }

    [Fact]
    public void HostTakesAJoinedPlayersActionAndPlaysItAfter2sOnceOffline()
    {
        int port = FreePort();
        GameRoot root = Program.BuildScene();
        root.IsServer = true;
        root.port = port;
        root.humanCount = 2;
        root.aiCount = 0;
        root.battleSys.mapSize = 5;
        BattleSys b = root.battleSys;
        // A zero-length frame starts the scene and its listener while the state stays Init.
        Engine.Frame(0);
        Assert.Equal(BattleState.Init, b.battleState);

        using TcpClient guest = new TcpClient("127.0.0.1", port);
        StreamReader reader = new StreamReader(guest.GetStream(), Encoding.UTF8);
        StreamWriter writer = new StreamWriter(guest.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
        writer.WriteLine("0^login^客人");
        Assert.True(Until(() => b.battleState != BattleState.Init, 10));
        // The host's replies come in this order: the assigned id, the player list, the start line
        // with map size 5, then a line beginning with the older prefix.
        Assert.Equal("0^id^2", reader.ReadLine());
        Assert.Equal("0^players^1^玩家^2^客人^", reader.ReadLine());
        Assert.Equal("0^start^1^5", reader.ReadLine());
        Assert.StartsWith("1^older^", reader.ReadLine());
        if (b.playerGroup[0].id != 2)
        {
            // Reversing in place makes the guest first in the two-player turn order.
            b.playerGroup.Reverse();
        }
        Player guestPlayer = b.playerGroup[0];

        Assert.True(Until(() => b.battleState == BattleState.ChoicePos, 10));
        writer.WriteLine("2^PlayerChoicePosED^0^0");
        Assert.True(Until(() => b.map[0][0] == (int)MapInfo.Player, 10));
        Assert.Equal((0, 0), (guestPlayer.x, guestPlayer.y));

        guest.Close();
        // Closing the socket makes the guest offline, and the test waits up to 60 s for its move
        // turn.
        Assert.True(Until(() => b.battleState == BattleState.WaitMove && b.GetCurPlayer() == guestPlayer, 60));
        // At 1.5 s the guest is unmoved, and after 2.5 s in total it has moved, so the host acts
        // after 2 s.
        Play.Run(1.5f);
        Assert.Equal((0, 0), (guestPlayer.x, guestPlayer.y));
        Play.Run(1);
        Assert.NotEqual((0, 0), (guestPlayer.x, guestPlayer.y));
    }
}
