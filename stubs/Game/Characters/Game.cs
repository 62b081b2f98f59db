// Stand-in for the game (not the real game): the running game session (Game) with its player
// profile (PlayerProfile), world settings and player statistics (PlayerStatType).
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    // Scales every durability loss.
    public static float m_durabilityRate = 1f;
    public static int m_worldLevel;

    private PlayerProfile m_playerProfile = new PlayerProfile("Player", 1L);

    private void Awake()
    {
        instance = this;
        m_playerProfile = new PlayerProfile("Player", 1L);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }

    internal void SetPlayerProfile(PlayerProfile profile)
    {
        m_playerProfile = profile;
    }

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerProfile.IncrementStat(stat, amount);
    }
}

public class PlayerProfile
{
    private readonly string m_name;
    private readonly long m_playerID;
    private readonly Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();

    internal PlayerProfile(string name, long playerID)
    {
        m_name = name;
        m_playerID = playerID;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public string GetName()
    {
        return m_name;
    }

    internal void IncrementStat(PlayerStatType stat, float amount)
    {
        m_stats.TryGetValue(stat, out float v);
        m_stats[stat] = v + amount;
    }
}

// Player statistics, counted by number.
public enum PlayerStatType
{
}
