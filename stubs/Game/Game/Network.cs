// Stand-in for the game's network transport and routed RPCs: a ZPackage of bytes, ZRoutedRpc, and a
// socket between worlds of this process (a world loaded apart, as another run of the program, is
// another machine). The first server's ZNet listens under a key of the AppDomain; a client's ZNet
// connects to it on Start. Only delegates of core types cross between the worlds, whose own types
// differ, so a routed RPC goes over as its name and the bytes of its package.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data);
        m_stream.Position = 0;
    }

    public void Write(string value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);

    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();

    public byte[] GetArray() => m_stream.ToArray();
}

/// <summary>RPCs by name between this world and its peers; a package is the one parameter here.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    public Action<long> m_onNewPeer;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new();
    private readonly Dictionary<long, Action<string, byte[]>> m_peers = new();

    public void Register<T>(string name, Action<long, T> f) where T : ZPackage => m_functions[name] = (sender, package) => f(sender, (T)package);

    /// <summary>Sends to the peer of that id, or to every peer.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        byte[] data = ((ZPackage)parameters[0]).GetArray();
        foreach (var peer in m_peers.Where(p => targetPeerID == Everybody || p.Key == targetPeerID).ToList())
            peer.Value(methodName, data);
    }

    public void AddPeer(long uid, Action<string, byte[]> send)
    {
        m_peers[uid] = send;
        m_onNewPeer?.Invoke(uid);
    }

    /// <summary>An RPC arriving from a peer. As on another machine, a fault here stays on this side.</summary>
    public void HandleRoutedRPC(long sender, string methodName, byte[] data)
    {
        try
        {
            if (m_functions.TryGetValue(methodName, out var f)) f(sender, new ZPackage(data));
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }
}

/// <summary>The socket between a client world and the server world of this process.</summary>
public class ZInProcessSocket : ISocket
{
    private const string ServerKey = "ZNet in-process server";
    private readonly string m_hostName;

    public ZInProcessSocket(string hostName) => m_hostName = hostName;
    public string GetHostName() => m_hostName;

    /// <summary>The first server of the process listens: a client hands over its receiver and gets the server's.</summary>
    public static void Listen()
    {
        if (AppDomain.CurrentDomain.GetData(ServerKey) == null)
            AppDomain.CurrentDomain.SetData(ServerKey, (Func<string, Action<string, byte[]>, Action<string, byte[]>>)Accept);
    }

    private static Action<string, byte[]> Accept(string hostName, Action<string, byte[]> toClient)
    {
        long uid = ZNet.instance.m_peers.Count + 2;
        ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = uid, m_socket = new ZInProcessSocket(hostName), m_playerName = hostName });
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        rpc.AddPeer(uid, toClient);
        return (method, data) => rpc.HandleRoutedRPC(uid, method, data);
    }

    public static void Connect()
    {
        if (AppDomain.CurrentDomain.GetData(ServerKey) is not Func<string, Action<string, byte[]>, Action<string, byte[]>> accept) return;
        const long serverUid = 1;
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        Action<string, byte[]> toServer = accept(ZNet.instance.m_hostName, (method, data) => rpc.HandleRoutedRPC(serverUid, method, data));
        ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = serverUid, m_socket = new ZInProcessSocket("server"), m_playerName = "server" });
        rpc.AddPeer(serverUid, toServer);
    }
}
