/*
 * Test-only boss helper: while test actions are enabled it draws the boss's health, and on the
 * hit-test key it damages the locally managed boss and logs the new health.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    public sealed class JormungandrNewBossDebug : MonoBehaviour
    {
        private JormungandrWorldBoss boss;
        private float nextLog;

        /// <summary>
        /// Must be called before use; until then boss is null and both Update and the GUI do
        /// nothing.
        /// </summary>
        internal void Initialize(JormungandrWorldBoss owner) { boss = owner; }

        private void Update()
        {
            if (boss == null || boss.SharedHealth == null || boss.SharedHealth.Dead || Plugin.Instance == null
                || !Plugin.Instance.IsManagedLocalBoss(boss) || !Plugin.TestActionsEnabled || Plugin.HitTestKey == null || !LocalShortcutGuard.CanUseShortcuts()
                || !Input.GetKeyDown(Plugin.HitTestKey.Value)) return;
            // Uses the configured damage, never below 1, or 1000 when no setting exists.
            float damage = Plugin.DebugHitDamage != null ? Mathf.Max(1f, Plugin.DebugHitDamage.Value) : 1000f;
            boss.DebugDamage(damage);
            Debug.Log("[Jormungandr/v31.34 F9] NEW boss HP " + boss.SharedHealth.Current.ToString("F0") + "/" + boss.SharedHealth.Maximum.ToString("F0") + "; only new bone hitboxes.");
        }

        private void OnGUI()
        {
            // The scale scope is disposed right after drawing, so it affects only this label.
            using (JormUiScale.Scope interfaceScale = JormUiScale.Begin()) DrawScaledGui();
        }

        private void DrawScaledGui()
        {
            if (boss == null || boss.SharedHealth == null || boss.SharedHealth.Dead || !Plugin.TestActionsEnabled) return;
            if (Time.time > nextLog) nextLog = Time.time + 1f;
            GUI.Label(new Rect(15f, 82f, 450f, 28f), JormungandrLocalization.L("JORMUNGANDR FinalSolo | " + boss.SharedHealth.Current.ToString("F0") + "/" + boss.SharedHealth.Maximum.ToString("F0") + " HP  |  F9 hit / F10 remove"));
        }
    }
}
