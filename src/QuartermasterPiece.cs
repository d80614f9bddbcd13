/*
 * Runs a placed banker piece's idle pose, its ambient voice lines and its hover and use handling.
 * Update schedules voice attempts, and PlayVoice starts a quiet window shared by every piece.
 * Interact and UseItem pass several player checks before RemoteSaveGuard runs the open or upgrade
 * action.
 */
using System;
using DvergrQuartermaster;
using UnityEngine;

/// <summary>Throttled voice and hover behavior on the placed piece.</summary>
public sealed class QuartermasterPiece : MonoBehaviour, Interactable, Hoverable {
    internal static EffectList Voice;
    private float nextVoice;
    // After a voice line, keep the ambient murmur out of that pause.
    private const float AmbientVoiceQuietPeriod = 3f;
    /// <summary>
    /// Static, so one piece's voice line holds back the ambient lines of every other piece until
    /// this time.
    /// </summary>
    private static float ambientQuietUntil;
    private Animator body;

    private void Start() {
        body = GetComponentInChildren<Animator>(true);
        DvergrPresentation.Stand(body);
        // The first ambient attempt comes a random 15 to 35 seconds after the piece starts.
        nextVoice = Time.time + UnityEngine.Random.Range(15f, 35f);
    }

    private void Update() {
        var player = Player.m_localPlayer;
        if (player) {
            DvergrPresentation.MaintainIdlePose(body);
        }

        if (!player || Time.time < nextVoice) {
            return;
        }

        // Squared distance 100 means the local player must be within 10 units.
        if ((player.transform.position - transform.position).sqrMagnitude >= 100f) {
            return;
        }

        if (Time.time < ambientQuietUntil) {
            // Pushes the next attempt 28 to 42 seconds ahead, so the check does not repeat every
            // frame during the quiet window.
            ScheduleAmbientVoice();
            return;
        }

        PlayVoice();
    }

    internal void PlayVoice() {
        // This 8-second gap also applies to direct calls from outside Update.
        if (Voice == null || Time.time - lastVoice < 8f) {
            return;
        }

        DvergrPresentation.PlayNativeVoice(transform);
        lastVoice = Time.time;
        ambientQuietUntil = lastVoice + AmbientVoiceQuietPeriod;
        ScheduleAmbientVoice();
    }

    /// <summary>
    /// Negative infinity lets the first call pass the 8-second check.
    /// </summary>
    private float lastVoice = float.NegativeInfinity;

    private void ScheduleAmbientVoice() {
        nextVoice = Time.time + UnityEngine.Random.Range(28f, 42f);
    }

    public float GetHoverOffset() {
        return 1f;
    }

    public string GetHoverName() {
        return "Dvergr Banker";
    }

    public string GetHoverText() {
        var text = GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Open bank";
        return Localization.instance.Localize(text);
    }

    public bool Interact(Humanoid user, bool hold, bool alt) {
        if (hold || !(user is Player player) || player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting() || player.InCutscene()) {
            return false;
        }

        // Once the first checks pass, a refused gate returns true and opens nothing.
        if (!DvergrBuildInvestment.AllowInteraction(gameObject, player)) {
            return true;
        }

        if (!CharacterSaveCheckpoint.CanInteract(player)) {
            return true;
        }

        return RemoteSaveGuard.Interact(
            this, player, () => QuartermasterPlugin.Open(this, user, false));
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) {
        if (!(user is Player player) || player != Player.m_localPlayer || item == null) {
            return false;
        }

        if (!DvergrBuildInvestment.AllowInteraction(gameObject, player)) {
            return true;
        }

        // Coins offered on a client also need the SharedVaultLink check.
        if (item.m_shared.m_name == "$item_coins"
            && ZNet.instance != null && !ZNet.instance.IsServer() && !SharedVaultLink.RequireLocalCharacter(player)) {
            return true;
        }

        if (!CharacterSaveCheckpoint.CanInteract(player)) {
            return true;
        }

        return RemoteSaveGuard.Interact(
            this, player, () => QuartermasterPlugin.OfferUpgrade(this, user, item));
    }
}
