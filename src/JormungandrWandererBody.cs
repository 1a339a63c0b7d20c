/*
 * Two components for the wanderer's body: one receives hits and discards them, logging a notice at
 * most once every two seconds, while the other passes hover text and plain interactions on to the
 * shrine component found on a parent object, whose Ready and Started state choose the prompt
 * shown.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace JormungandrWorldSerpent;

public sealed class JormungandrWandererBodyProtection : MonoBehaviour, IDestructible
{
    /// <summary>
    /// Unscaled time before which further hits stay silent; it starts at zero, so the first hit
    /// logs.
    /// </summary>
    private float nextLog;

    public DestructibleType GetDestructibleType()
    {
        return DestructibleType.Character;
    }

    public void Damage(HitData hit)
    {
        if (Time.unscaledTime < nextLog)
        {
            return;
        }

        // Example: a hit at 10s logs and sets 12s, and hits before 12s return early; no damage is
        // applied either way.
        nextLog = Time.unscaledTime + 2f;
        Debug.Log("[Jormungandr/Wanderer] WANDERER_BODY_HIT: ignored");
    }
}

public sealed class JormungandrWandererContact : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Looked up again on every access, so it can be null when no parent has a shrine.
    /// </summary>
    private JormungandrWandererShrine Shrine => GetComponentInParent<JormungandrWandererShrine>();

    public string GetHoverName()
    {
        if (!Shrine || !Shrine.Ready)
        {
            return JormungandrWanderer.T("Schrein zwischen den Welten", "Shrine Between Worlds");
        }

        return JormungandrWanderer.Name;
    }

    public float GetHoverOffset() => 0f;

    public string GetHoverText()
    {
        JormungandrWandererShrine? shrine = Shrine;
        if (!shrine)
        {
            return "";
        }

        // Ready gives the speak prompt; otherwise a Started value above zero shows the veil text,
        // and anything else offers touch.
        return GetHoverName() + "\n" + (shrine.Ready
            ? JormungandrWanderer.T("[E] Sprechen", "[E] Speak")
            : shrine.Started > 0L ? JormungandrWanderer.T("Die Grenze wird dünner …", "The veil grows thin …")
            : JormungandrWanderer.T("[E] Berühren", "[E] Touch"));
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only a plain press by a player reaches the shrine; holding or alternate use returns
        // false.
        if (!hold && !alt && user is Player player && Shrine)
        {
            return Shrine.Interact(player);
        }

        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
