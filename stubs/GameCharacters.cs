// Stand-in for the game's characters and spawning: Character, Humanoid, Player, HitData, PlayerProfile
// and Game. They keep what is set on them; Game.FindSpawnPoint gives the profile's own point.
using System.Collections.Generic;
using UnityEngine;

public sealed class HitData
{
    public float m_damage;
    private readonly Character attacker;

    public HitData(float damage, Character attacker)
    {
        m_damage = damage;
        this.attacker = attacker;
    }

    public Character GetAttacker() => attacker;
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;

    public void RPC_Damage(long sender, HitData hit)
    {
        m_health -= hit.m_damage;
    }
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();

    public Dictionary<string, string> m_customData = new();
    public Transform m_eye;
    private long playerId;
    private string playerName = "";
    private bool pvp;
    private Quaternion lookYaw = Quaternion.identity;

    private void Awake()
    {
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
    }

    public static Player GetPlayer(long playerID) => s_players.Find(player => player.playerId == playerID);

    public void SetPlayerID(long playerID, string name)
    {
        playerId = playerID;
        playerName = name;
    }

    public long GetPlayerID() => playerId;

    public string GetPlayerName() => playerName;

    public void SetPVP(bool enabled)
    {
        pvp = enabled;
    }

    public bool IsPVPEnabled() => pvp;

    public bool CheckCanRemovePiece(Piece piece) => piece.m_canBeRemoved;

    public void OnSpawned()
    {
        // The game starts the player's first moments here; the stand-in has nothing to start.
    }

    /// <summary>
    /// The stand-in keeps the look's yaw only; nothing here reads a pitch.
    /// </summary>
    public void SetMouseLookForward(bool includePitch)
    {
        lookYaw = Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f);
    }

    public void SetMouseLook(Vector2 mouseLook)
    {
        lookYaw = lookYaw * Quaternion.Euler(0f, mouseLook.x, 0f);
    }

    public void FaceLookDirection()
    {
        transform.rotation = lookYaw;
    }
}

public sealed class PlayerProfile
{
    public bool m_firstSpawn = true;
    private readonly long playerId;

    public PlayerProfile(long playerID)
    {
        playerId = playerID;
    }

    /// <summary>
    /// A bed; null when none.
    /// </summary>
    public Vector3? CustomSpawnPoint { get; set; }

    /// <summary>
    /// Where the player logged out; null when none.
    /// </summary>
    public Vector3? LogoutPoint { get; set; }

    public Vector3 HomePoint { get; set; }

    public long GetPlayerID() => playerId;

    public bool HaveCustomSpawnPoint() => CustomSpawnPoint.HasValue;

    public bool HaveLogoutPoint() => LogoutPoint.HasValue;

    public Vector3 GetHomePoint() => HomePoint;
}

public sealed class Game
{
    public static Game instance;
    private readonly PlayerProfile m_playerProfile;
    private readonly bool m_respawnAfterDeath;

    public Game(PlayerProfile profile, bool respawnAfterDeath)
    {
        m_playerProfile = profile;
        m_respawnAfterDeath = respawnAfterDeath;
        instance = this;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>
    /// The bed first, then on a normal login the logout point, else the home point.
    /// </summary>
    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        usedLogoutPoint = !m_playerProfile.HaveCustomSpawnPoint() && !m_respawnAfterDeath && m_playerProfile.HaveLogoutPoint();
        point = m_playerProfile.CustomSpawnPoint ?? (usedLogoutPoint ? m_playerProfile.LogoutPoint.Value : m_playerProfile.GetHomePoint());
        return true;
    }
}
