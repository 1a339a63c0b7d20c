// Stand-in for Valheim's Ship and ShipControlls: a boat driven by its speed setting, the wind in its sail and the helm's rudder.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IMonoUpdater
{
}

public partial class Ship : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();
    public GameObject m_sailObject;
    public GameObject m_mastObject;
    public float m_sailForceFactor = 0.1f;
    public float m_sailForceOffset;
    public float m_stearForce = 0.5f;
    public float m_stearVelForceFactor = 0.1f;
    public float m_backwardForce = 2f;
    public float m_rudderSpeed = 0.5f;
    public float m_waterImpactDamage = 10f;
    public float m_upsideDownDmg = 20f;
    public float m_damping = 0.5f;
    public float m_waterLevelOffset;
    public float m_force = 1f;
    public bool m_ashlandsReady;
    public Vector3 m_deckSize = new Vector3(3f, 4f, 10f);
    public Rigidbody m_body;
    private ZNetView m_nview;
    private Speed m_speed;
    private float m_rudderValue;
    private bool m_forwardPressed;
    private bool m_backwardPressed;
    private List<Player> m_players = new List<Player>();

    public enum Speed { Stop, Back, Slow, Half, Full }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_body == null) m_body = GetComponent<Rigidbody>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register("Forward", RPC_Forward);
            m_nview.Register("Backward", RPC_Backward);
        }
    }

    private void OnEnable() { if (!Instances.Contains(this)) Instances.Add(this); }
    private void OnDisable() { Instances.Remove(this); }

    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    public Speed GetSpeedSetting() => m_speed;

    public void ApplyControlls(Vector3 dir)
    {
        bool forward = dir.z > 0.5f, backward = dir.z < -0.5f;
        if (forward && !m_forwardPressed) Forward();
        if (backward && !m_backwardPressed) Backward();
        m_forwardPressed = forward;
        m_backwardPressed = backward;
        m_rudderValue = Mathf.Clamp(m_rudderValue + dir.x * m_rudderSpeed * Time.fixedDeltaTime, -1f, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Forward() { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("Forward"); else RPC_Forward(0L); }
    public void Backward() { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("Backward"); else RPC_Backward(0L); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Forward(long sender)
    {
        if (m_speed == Speed.Stop) m_speed = Speed.Slow;
        else if (m_speed == Speed.Slow) m_speed = Speed.Half;
        else if (m_speed == Speed.Half) m_speed = Speed.Full;
        else if (m_speed == Speed.Back) m_speed = Speed.Stop;
    }

    private void RPC_Backward(long sender)
    {
        if (m_speed == Speed.Full) m_speed = Speed.Half;
        else if (m_speed == Speed.Half) m_speed = Speed.Slow;
        else if (m_speed == Speed.Slow) m_speed = Speed.Stop;
        else if (m_speed == Speed.Stop) m_speed = Speed.Back;
    }

    // The velocity change the sail gives in one physics step: along the bow, by the share of the wind from behind.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetSailForce(float sailSize, float dt)
    {
        Vector3 wind = EnvMan.instance != null ? EnvMan.instance.GetWindDir() : Vector3.forward;
        float intensity = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0.5f;
        float along = Mathf.Clamp01(0.5f + 0.5f * Vector3.Dot(wind, transform.forward) + m_sailForceOffset);
        return transform.forward * (along * intensity * sailSize * m_sailForceFactor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        UpdateOnboard();
        if (m_body == null || !IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        float sail = m_speed == Speed.Half ? 0.5f : m_speed == Speed.Full ? 1f : 0f;
        // Sail and oars change the velocity each step; the water drags it back (10 m/s at full sail in full wind).
        Vector3 push = sail > 0f ? GetSailForce(sail, dt) : Vector3.zero;
        if (m_speed == Speed.Slow) push += transform.forward * (m_backwardForce * dt);
        if (m_speed == Speed.Back) push -= transform.forward * (m_backwardForce * dt);
        Vector3 velocity = m_body.linearVelocity + push;
        velocity -= new Vector3(velocity.x, 0f, velocity.z) * Mathf.Clamp01(m_damping * dt);
        // The hull floats: pushed up by how deep it lies below the surface, its bobbing damped.
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : ZoneSystem.WaterLevel;
        float depth = water - (transform.position.y + m_waterLevelOffset);
        if (depth > 0f) velocity.y += (Mathf.Min(depth, 2f) * m_force * 20f - velocity.y * 3f) * dt;
        m_body.linearVelocity = velocity;
        float forwardSpeed = Vector3.Dot(velocity, transform.forward);
        transform.rotation = Quaternion.Euler(0f, -m_rudderValue * m_stearForce * (1f + Mathf.Abs(forwardSpeed) * m_stearVelForceFactor) * dt * Mathf.Rad2Deg, 0f) * transform.rotation;
    }

    // A player counts as aboard while standing on the deck box or steering this ship.
    private void UpdateOnboard()
    {
        // Rebuilds the list on each call from a box in the ship's local space around the deck; the
        // game's Ship keeps its player list from trigger enter and exit events instead.
        m_players.Clear();
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null) continue;
            Vector3 local = transform.InverseTransformPoint(player.transform.position);
            bool onDeck = Mathf.Abs(local.x) <= m_deckSize.x * 0.5f && Mathf.Abs(local.z) <= m_deckSize.z * 0.5f && local.y > -1f && local.y < m_deckSize.y;
            if (onDeck || player.GetControlledShip() == this) m_players.Add(player);
        }
    }

    public bool HasPlayerOnboard()
    {
        UpdateOnboard();
        return m_players.Count > 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPlayerInBoat(long playerID)
    {
        UpdateOnboard();
        foreach (Player player in m_players) if (player != null && player.GetPlayerID() == playerID) return true;
        return false;
    }
}

public partial class ShipControlls : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "";
    public Ship m_ship;
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    private ZNetView m_nview;
    private long m_user;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (m_ship == null) m_ship = GetComponentInParent<Ship>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<long>("RequestControl", RPC_RequestControl);
            m_nview.Register<long>("ReleaseControl", RPC_ReleaseControl);
        }
    }

    public string GetHoverName() => m_hoverText;
    public string GetHoverText() => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + m_hoverText);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player) || player.IsAttached()) return false;
        if (Vector3.Distance(player.transform.position, transform.position) > m_maxUseRange) return false;
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RequestControl", player.GetPlayerID());
        else RPC_RequestControl(0L, player.GetPlayerID());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private bool HaveValidUser()
    {
        if (m_user == 0L) return false;
        foreach (Player player in Player.GetAllPlayers())
            if (player != null && player.GetPlayerID() == m_user && player.GetControlledShip() == m_ship) return true;
        return false;
    }

    // Control is granted only to a player aboard, and only while nobody else steers.
    private void RPC_RequestControl(long sender, long playerID)
    {
        if (m_ship == null || (HaveValidUser() && m_user != playerID) || !m_ship.IsPlayerInBoat(playerID)) return;
        Player player = Player.GetAllPlayers().Find(p => p != null && p.GetPlayerID() == playerID);
        if (player == null) return;
        m_user = playerID;
        player.StartShipControl(this);
        if (m_attachPoint)
        {
            player.AttachStart(m_attachPoint, null, false, false, true, m_attachAnimation, m_detachOffset, null);
        }
        Debug.Log("ShipControlls: " + player.GetPlayerName() + " steers " + m_ship.gameObject.name);
    }

    private void RPC_ReleaseControl(long sender, long playerID) { if (m_user == playerID) m_user = 0L; }

    public void OnUseStop(Player player)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("ReleaseControl", player.GetPlayerID());
        else RPC_ReleaseControl(0L, player.GetPlayerID());
    }

    public Ship GetShip() => m_ship;
    public Vector3 GetPosition() => transform.position;
}
