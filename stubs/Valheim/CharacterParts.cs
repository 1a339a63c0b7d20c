// Stand-in for Valheim's character helper components (animation sync, visible equipment, damage numbers, talker, floating; the game can't be had here).
using System.Collections.Generic;
using UnityEngine;

public partial class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private Animator m_animator;

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
    }

    public void SetBool(string name, bool value)
    {
        SetBool(Animator.StringToHash(name), value);
    }

    public void SetBool(int hash, bool value)
    {
        m_bools[hash] = value;
        if (m_animator)
        {
            m_animator.SetBool(hash, value);
        }
    }

    public void SetFloat(string name, float value)
    {
        SetFloat(Animator.StringToHash(name), value);
    }

    public void SetFloat(int hash, float value)
    {
        m_floats[hash] = value;
        if (m_animator)
        {
            m_animator.SetFloat(hash, value);
        }
    }

    public void SetInt(string name, int value)
    {
        SetInt(Animator.StringToHash(name), value);
    }

    public void SetInt(int hash, int value)
    {
        m_ints[hash] = value;
        if (m_animator)
        {
            m_animator.SetInteger(hash, value);
        }
    }

    public void SetTrigger(string name)
    {
        if (m_animator)
        {
            // The trigger only goes to the local Animator and is neither stored nor sent, while
            // Valheim's ZSyncAnimation also writes it to the network data so other clients play
            // it.
            m_animator.SetTrigger(name);
        }
    }

}

// The names of the items a character shows, with their stable hashes, as the game replicates them.
public partial class VisEquipment : MonoBehaviour
{
    public string m_leftItem = "";
    public string m_rightItem = "";
    public string m_helmetItem = "";
    public string m_chestItem = "";
    public string m_legItem = "";
    public string m_shoulderItem = "";
    public int m_currentLeftItemHash;
    public int m_currentRightItemHash;
    public int m_currentHelmetItemHash;
    public int m_currentChestItemHash;
    public int m_currentLegItemHash;
    public int m_currentShoulderItemHash;

    private static int Hash(string name)
    {
        return string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
    }

    private GameObject m_leftItemInstance;
    private GameObject m_rightItemInstance;

    public void SetLeftItem(string name)
    {
        m_leftItem = name;
        if (m_currentLeftItemHash == Hash(name)) return;
        m_currentLeftItemHash = Hash(name);
        m_leftItemInstance = AttachItem(m_leftItemInstance, name);
    }

    public void SetRightItem(string name)
    {
        m_rightItem = name;
        if (m_currentRightItemHash == Hash(name)) return;
        m_currentRightItemHash = Hash(name);
        m_rightItemInstance = AttachItem(m_rightItemInstance, name);
    }

    // As the game does for a hand item: the old one goes, a copy of the item's "attach" child is put on the body (the rig
    // has no hands) with its colliders off.
    private GameObject AttachItem(GameObject old, string name)
    {
        if (old) Destroy(old);
        Transform attach = ObjectDB.instance?.GetItemPrefab(name)?.transform.Find("attach");
        if (!attach) return null;
        GameObject instance = Instantiate(attach.gameObject, transform, false);
        foreach (Collider collider in instance.GetComponentsInChildren<Collider>()) collider.enabled = false;
        return instance;
    }

    public void SetHelmetItem(string name)
    {
        m_helmetItem = name;
        m_currentHelmetItemHash = Hash(name);
    }

    public void SetChestItem(string name)
    {
        m_chestItem = name;
        m_currentChestItemHash = Hash(name);
    }

    public void SetLegItem(string name)
    {
        m_legItem = name;
        m_currentLegItemHash = Hash(name);
    }

    public void SetShoulderItem(string name)
    {
        m_shoulderItem = name;
        m_currentShoulderItemHash = Hash(name);
    }
}

public partial class CharacterAnimEvent : MonoBehaviour
{
}

// Floating damage and heal numbers: nothing is drawn; the texts shown are kept and logged.
public partial class DamageText : MonoBehaviour
{
    public enum TextType
    {
        Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus
    }

    public class WorldTextInstance
    {
        public TextType m_type;
        public Vector3 m_worldPos;
        public string m_text = "";
        public float m_timer;
    }

    public static DamageText instance;

    public float m_textDuration = 1.5f;

    private readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    private void Awake()
    {
        instance = this;
    }

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
        TextType t = type == HitData.DamageModifier.Immune ? TextType.Immune
            : type == HitData.DamageModifier.Weak || type == HitData.DamageModifier.VeryWeak || type == HitData.DamageModifier.SlightlyWeak ? TextType.Weak
            : type == HitData.DamageModifier.Normal ? TextType.Normal : TextType.Resistant;
        ShowText(t, pos, dmg, player);
    }

    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false)
    {
        string text = type == TextType.Immune ? "$msg_immune" : type == TextType.Heal ? "+" + Mathf.RoundToInt(dmg) : Mathf.RoundToInt(dmg).ToString();
        ShowText(type, pos, text, player);
    }

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        m_worldTexts.Add(new WorldTextInstance { m_type = type, m_worldPos = pos, m_text = text });
    }

    public List<WorldTextInstance> GetTexts()
    {
        return m_worldTexts;
    }

    private void LateUpdate()
    {
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            m_worldTexts[i].m_timer += Time.deltaTime;
            if (m_worldTexts[i].m_timer > m_textDuration)
            {
                m_worldTexts.RemoveAt(i);
            }
        }
    }
}

public partial class Talker : MonoBehaviour
{
    public enum Type
    {
        Whisper, Normal, Shout, Ping
    }
}

// Buoyancy: a body below the water surface is pushed up and damped.
public partial class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;
    public float m_force = 0.5f;
    public float m_damping = 0.05f;

    private Rigidbody m_body;
    private WaterVolume m_previousWaterVolume;

    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        if (!previousAndOut && WaterVolume.Instances.Count > 0)
        {
            previousAndOut = WaterVolume.Instances[0];
        }
        if (previousAndOut)
        {
            return previousAndOut.GetWaterSurface(p, 1f);
        }
        return ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
    }

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
    }

    private void FixedUpdate()
    {
        if (!m_body)
        {
            return;
        }
        float depth = GetWaterLevel(transform.position, ref m_previousWaterVolume) + m_waterLevelOffset - transform.position.y;
        if (depth <= 0f)
        {
            return;
        }
        Vector3 v = m_body.linearVelocity;
        v.y += Mathf.Clamp01(depth) * m_force * 9.81f * Time.fixedDeltaTime * 4f;
        m_body.linearVelocity = v * (1f - m_damping);
    }
}

// Reads the keys and mouse each physics step and hands them to the local player.
public partial class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    public bool TakeInput(bool look = false)
    {
        return m_character && m_character == Player.m_localPlayer && m_character.TakeInput();
    }

    private void FixedUpdate()
    {
        if (!m_character || m_character != Player.m_localPlayer)
        {
            return;
        }
        if (!TakeInput(false))
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        Vector3 dir = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) dir += Vector3.forward;
        if (Input.GetKey(KeyCode.S)) dir += Vector3.back;
        if (Input.GetKey(KeyCode.A)) dir += Vector3.left;
        if (Input.GetKey(KeyCode.D)) dir += Vector3.right;
        Vector3 movedir = m_character.transform.rotation * dir.normalized;
        // Movement and actions are read from fixed keys through Unity's Input in this stub, while
        // Valheim reads rebindable ZInput buttons and gamepad axes.
        m_character.SetControls(movedir, Input.GetKeyDown(KeyCode.Mouse0), Input.GetKey(KeyCode.Mouse0),
            Input.GetKeyDown(KeyCode.Mouse2), Input.GetKey(KeyCode.Mouse2), Input.GetKeyDown(KeyCode.Mouse1), Input.GetKey(KeyCode.Mouse1),
            Input.GetKeyDown(KeyCode.Space), Input.GetKeyDown(KeyCode.LeftControl), Input.GetKey(KeyCode.LeftShift), false,
            Input.GetKeyDown(KeyCode.LeftAlt));
        if (Input.GetKeyDown(KeyCode.F))
        {
            m_character.StartGuardianPower();
        }
    }
}

// The third-person camera: its distance follows the mouse wheel.
public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_zoomSens = 10f;

    private bool m_mouseCapture;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private bool UpdateMouseCapture()
    {
        bool capture = Player.m_localPlayer && !Console.IsVisible() && (!InventoryGui.instance || !InventoryGui.IsVisible()) && !Menu.IsVisible();
        m_mouseCapture = capture;
        Cursor.lockState = capture ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !capture;
        return capture;
    }

    private void UpdateCamera(float dt)
    {
        if (m_mouseCapture)
        {
            m_distance -= ZInput.GetMouseScrollWheel() / 1200f * m_zoomSens;
        }
        m_distance = Mathf.Clamp(m_distance, m_minDistance, m_maxDistance);
        Player player = Player.m_localPlayer;
        Transform view = GetComponent<Camera>() ? transform : Camera.main ? Camera.main.transform : null;
        if (player && view)
        {
            // The view is placed straight back from the eye point with no check against terrain or
            // walls, while Valheim's camera pulls in when something blocks the line to the player.
            view.rotation = Quaternion.LookRotation(player.GetLookDir(), player.transform.up);
            view.position = player.GetEyePoint() - view.forward * m_distance;
        }
    }

    private void LateUpdate()
    {
        UpdateMouseCapture();
        UpdateCamera(Time.deltaTime);
    }

}
