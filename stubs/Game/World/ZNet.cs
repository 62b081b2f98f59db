// Stand-in for the game (not the real game): the network session of a local world: its session id, the other
// sessions (peers), the synced clock, the reference point objects load around and the simulation distance.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance
    {
        get { return s_instance; }
    }

    private static ZNet s_instance;

    // What the server syncs about how far objects are simulated: NearSimulationDistance zones around the
    // reference zone, the whole square in classic mode or the circle otherwise.
    public struct SimulationDistance
    {
        public int NearSimulationDistance;
        public bool IsClassic;
    }

    internal long m_sessionID = 1L;
    internal double m_netTime;
    internal int m_nearSimulationDistance = 2;
    internal bool m_classicSimulation;
    // Used while there is no local player.
    internal Vector3 m_referencePosition;
    // The other sessions in the world, each owning some objects.
    internal readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        s_instance = this;
        new ZDOMan(m_sessionID);
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        foreach (ZNetPeer peer in m_peers) peer.Update();
    }

    internal ZNetPeer GetPeer(long uid)
    {
        return m_peers.Find(p => p.m_uid == uid);
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public Vector3 GetReferencePosition()
    {
        Player player = Player.m_localPlayer;
        return player != null ? player.transform.position : m_referencePosition;
    }

    public SimulationDistance GetSyncedSimulationDistance()
    {
        return new SimulationDistance { NearSimulationDistance = m_nearSimulationDistance, IsClassic = m_classicSimulation };
    }

    internal double GetTimeSeconds()
    {
        return m_netTime;
    }

    internal void SetNetTime(double seconds)
    {
        m_netTime = seconds;
    }

    // Zone arithmetic: 64 m zones centred on multiples of 64.
    private const float ZoneSize = 64f;

    private static Vector2i GetZone(Vector3 point)
    {
        return new Vector2i(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize),
            Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));
    }

    // Whether a point's zone lies in the simulated area around the reference zone.
    internal bool InSimulatedArea(Vector3 point)
    {
        Vector2i c = GetZone(GetReferencePosition());
        Vector2i z = GetZone(point);
        int dx = z.x - c.x, dz = z.y - c.y;
        int near = m_nearSimulationDistance;
        if (Math.Max(Math.Abs(dx), Math.Abs(dz)) > near) return false;
        if (m_classicSimulation) return true;
        float r = near * ZoneSize + ZoneSize / 2f;
        return (dx * ZoneSize) * (dx * ZoneSize) + (dz * ZoneSize) * (dz * ZoneSize) < r * r;
    }

    internal static void Reset()
    {
        s_instance = null;
    }
}
