/*
 * Runs the host side. A listener thread accepts TCP clients and gives each its own reader thread.
 * A client's first line logs it in with the next id, its later lines go to GameRoot.HandleMsg, and
 * all of this is queued to run on the main thread. The lobby list is broadcast again after each
 * login, and the start message goes out when the id of the player just logged in equals
 * humanCount. Messages for the host's own player go straight into HandleMsg.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

//主机：监听，接收登录，转发玩家的操作
public static class ServerStart
{
    private static GameRoot root;
    private static TcpListener listener;
    /// <summary>
    /// Changed only inside queued actions that GameRoot.Update runs.
    /// </summary>
    private static Dictionary<int, StreamWriter> clients;
    //大厅列表中的真人玩家 id^name^
    private static string humans;
    /// <summary>
    /// Highest id handed out so far; the host has 1, so the first client gets 2.
    /// </summary>
    private static int lastId;
    /// <summary>
    /// Guards lastId, which each client's reader thread increments.
    /// </summary>
    private static readonly object loginLock = new object();

    public static void Init()
    {
        root = GameRoot.Instance;
        clients = new Dictionary<int, StreamWriter>();
        // The host is the first human in the list.
        humans = root.PlayerID + "^" + root.playerName + "^";
        lastId = root.PlayerID;
        listener = new TcpListener(IPAddress.Any, root.port);
        listener.Start();
        Debug.Log("主机已开启，端口：" + root.port);
        new Thread(Accept) { IsBackground = true }.Start();
        // Sends a lobby that holds the host alone; when humanCount is 1 this also starts the match
        // right away.
        SendLobby(lastId);
    }

    private static void Accept()
    {
        while (true)
        {
            // AcceptTcpClient blocks until a client connects.
            NetworkStream stream = listener.AcceptTcpClient().GetStream();
            StreamWriter writer = NewWriter(stream);
            // 0 means the client has not logged in; both callbacks share this variable and run on
            // this client's reader thread.
            int id = 0;
            ReadLines(stream, line =>
            {
                if (id == 0)
                {
                    //第一行是 0^login^<name>
                    string name = line.Split('^')[2];
                    lock (loginLock)
                    {
                        // Ids are handed out in the order of login lines under the lock, so two
                        // clients never get the same id.
                        id = ++lastId;
                        root.msgQueue.Enqueue(() => Login(id, name, writer));
                    }
                }
                else
                {
                    root.msgQueue.Enqueue(() => root.HandleMsg(line));
                }
            }, () =>
            {
                // A client that closes before logging in is dropped without any message.
                if (id != 0)
                {
                    root.msgQueue.Enqueue(() =>
                    {
                        Debug.Log("玩家" + id + "断开连接");
                        // The writer is removed before BattleSys hears of the loss, so later
                        // broadcasts skip this client.
                        clients.Remove(id);
                        root.battleSys.AddOfflinePlayer(id);
                    });
                }
            });
        }
    }

    private static void Login(int id, string name, StreamWriter writer)
    {
        Debug.Log(name + "加入");
        // The client is registered before anything is sent, so both the id message and the
        // following broadcast reach it.
        clients[id] = writer;
        humans += id + "^" + name + "^";
        SendToClient(id, "0^id^" + id);
        // The new id is passed as humanIn; with humanCount 3, the start goes out when client id 3,
        // the second joiner, logs in.
        SendLobby(id);
    }

    //大厅列表：自己，加入的玩家，电脑玩家；真人到齐后开始
    private static void SendLobby(int humanIn)
    {
        string ais = "";
        // Computer players carry id 0; aiCount 2 appends 0^电脑1^0^电脑2^.
        for (int i = 1; i <= root.aiCount; i++)
        {
            ais += "0^电脑" + i + "^";
        }
        Brocast("0^players^" + humans + ais);
        if (humanIn == root.humanCount)
        {
            Brocast("0^start^" + root.battleSys.gamemode + "^" + root.battleSys.mapSize);
        }
    }

    /// <summary>
    /// Sends to every connected client, then applies the message on the host, so every side handles
    /// the same text.
    /// </summary>
    public static void Brocast(string msg)
    {
        foreach (StreamWriter writer in clients.Values)
        {
            Write(writer, msg);
        }
        root.HandleMsg(msg);
    }

    public static void SendToClient(int id, string msg)
    {
        // A message for the host's own id goes straight to HandleMsg; an unknown id is dropped.
        if (id == root.PlayerID)
        {
            root.HandleMsg(msg);
        }
        else if (clients.TryGetValue(id, out StreamWriter writer))
        {
            Write(writer, msg);
        }
    }

    public static StreamWriter NewWriter(Stream stream)
    {
        // Lines end in \n, the UTF-8 encoding writes no byte-order mark, and every write is
        // flushed at once so the other side's ReadLine sees it.
        return new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
    }

    public static void Write(StreamWriter writer, string msg)
    {
        try
        {
            writer.WriteLine(msg);
        }
        catch (IOException)
        {
            //连接已断开，读线程会报告
        }
    }

    //在后台线程逐行读取，直到连接关闭
    public static void ReadLines(Stream stream, Action<string> onLine, Action onClosed)
    {
        // One thread per stream, and the callbacks run on it, so they only queue work for the main
        // thread.
        new Thread(() =>
        {
            StreamReader reader = new StreamReader(stream, Encoding.UTF8);
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    onLine(line);
                }
            }
            catch (IOException)
            {
            }
            // Runs once, after the end of the stream or an IOException; any other exception skips
            // it.
            onClosed();
        }) { IsBackground = true }.Start();
    }
}
