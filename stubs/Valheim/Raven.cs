// Stand-in for Valheim's guide ravens Huginn and Munin and their guide points (the game can't be had here).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Raven : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class RavenText
    {
        public bool m_alwaysSpawn = true;
        public bool m_munin;
        public int m_priority;
        public string m_key = "";
        public string m_topic = "";
        public string m_label = "";
        public string m_text = "";
        public bool m_static;
        public GuidePoint m_guidePoint;
    }

    private static readonly List<RavenText> m_staticTexts = new List<RavenText>();
    private static Raven m_instance;

    public string m_name = "Huginn";
    public bool m_isMunin;
    public float m_spawnDistance = 15f;
    public float m_despawnDistance = 20f;

    private RavenText m_currentText;
    private float m_timeSinceTeleport = 1000f;
    private bool m_away = true;
    private bool m_flying;

    public static void RegisterStaticText(RavenText text)
    {
        if (!m_staticTexts.Contains(text))
        {
            m_staticTexts.Add(text);
        }
    }

    public static void UnregisterStaticText(RavenText text)
    {
        m_staticTexts.Remove(text);
    }

    private void Awake()
    {
        m_instance = this;
    }

    public bool IsAway()
    {
        return m_away;
    }

    public bool IsFlying()
    {
        return m_flying;
    }

    public void FlyAway(bool forceTeleport = false)
    {
        m_currentText = null;
        m_away = true;
        m_flying = !forceTeleport;
        m_timeSinceTeleport = 0f;
    }

    public string GetHoverText()
    {
        return m_away || m_currentText == null ? "" : Localization.instance.Localize(m_name + "\n[E] " + m_currentText.m_label);
    }

    public string GetHoverName()
    {
        return Localization.instance.Localize(m_name);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_away || m_currentText == null)
        {
            return false;
        }
        Talk();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    private void Talk()
    {
        if (Chat.instance)
        {
            Chat.instance.SetNpcText(gameObject, Vector3.up * 1.5f, 20f, 20f, m_currentText.m_topic, m_currentText.m_text, false);
        }
        else
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, m_currentText.m_text, 0, null);
        }
    }

    // Lands at the nearest guide point within reach of the local player; leaves when the player walks off.
    private void Update()
    {
        m_timeSinceTeleport += Time.deltaTime;
        m_flying = false;
        Player player = Player.m_localPlayer;
        if (!player)
        {
            return;
        }
        if (!m_away && m_currentText != null)
        {
            bool registered = m_staticTexts.Contains(m_currentText);
            if (!registered || Vector3.Distance(player.transform.position, transform.position) > m_despawnDistance)
            {
                FlyAway(false);
            }
            return;
        }
        if (m_timeSinceTeleport < 2f)
        {
            return;
        }
        // This stub picks texts by side, range and priority alone and never reads m_alwaysSpawn or
        // m_key, so a text can be offered again after it has been heard; in the game, a text whose
        // key the player has already seen is skipped unless m_alwaysSpawn is set.
        RavenText best = null;
        foreach (RavenText text in m_staticTexts)
        {
            if (text.m_munin != m_isMunin || !text.m_guidePoint
                || Vector3.Distance(text.m_guidePoint.transform.position, player.transform.position) > m_spawnDistance)
            {
                continue;
            }
            if (best == null || text.m_priority > best.m_priority)
            {
                best = text;
            }
        }
        if (best == null)
        {
            return;
        }
        m_currentText = best;
        m_away = false;
        m_timeSinceTeleport = 0f;
        transform.position = best.m_guidePoint.transform.position;
    }
}

public partial class GuidePoint : MonoBehaviour
{
    public GameObject m_ravenPrefab;
    public Raven.RavenText m_text = new Raven.RavenText();

    private void Start()
    {
        if (m_text != null && !string.IsNullOrEmpty(m_text.m_text))
        {
            m_text.m_static = true;
            m_text.m_guidePoint = this;
            Raven.RegisterStaticText(m_text);
        }
    }

    private void OnDestroy()
    {
        if (m_text != null)
        {
            Raven.UnregisterStaticText(m_text);
        }
    }
}
