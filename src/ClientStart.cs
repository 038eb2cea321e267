/*
 * Connects a joining player to the host over TCP, queues each received line for GameRoot's
 * main-thread dispatch, and sends messages as newline-ended lines. Init must run before Send,
 * because Send uses the writer that Init creates.
 */
using System.IO;
using System.Net.Sockets;
using UnityEngine;

//加入的玩家与主机的连接
public static class ClientStart
{
    private static StreamWriter writer;

    public static void Init()
    {
        GameRoot root = GameRoot.Instance;
        NetworkStream stream = new TcpClient(root.serverIP, root.port).GetStream();
        writer = ServerStart.NewWriter(stream);
        ServerStart.ReadLines(stream, line => root.msgQueue.Enqueue(() => root.HandleMsg(line)),
            () => root.msgQueue.Enqueue(() =>
            {
                Debug.Log("与主机断开连接");
                root.battleSys.ExExit();
            }));
        Send("0^login^" + root.playerName);
    }

    public static void Send(string msg)
    {
        ServerStart.Write(writer, msg);
    }
}
