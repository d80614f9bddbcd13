/*
 * Holds the Dvergr animator still in a fixed idle blend and plays the shared voice effect slightly
 * above the speaker's position. The animator methods return without acting when the animator is
 * missing, and the voice is skipped when no effect is set.
 */
using UnityEngine;

namespace DvergrQuartermaster;

internal static class DvergrPresentation
{
    private static readonly Vector3 VoiceOffset = Vector3.up * 1.1f;
    private static readonly int ForwardSpeed = Animator.StringToHash("forward_speed");
    private static readonly int Idle = Animator.StringToHash("idle");
    // Idle blend value the Dvergr are held at.
    private const float RelaxedIdle = 2f;

    internal static void Stand(Animator animator)
    {
        if (!animator)
        {
            return;
        }

        // Disabling root motion and zeroing forward speed keep the model from walking off or
        // walking in place.
        animator.applyRootMotion = false;
        animator.SetFloat(ForwardSpeed, 0f);
    }

    internal static void MaintainIdlePose(Animator animator)
    {
        // Skips animators that are not yet initialized, and writes only when the value has drifted
        // from the relaxed idle.
        if (animator && animator.isInitialized && !Mathf.Approximately(animator.GetFloat(Idle), RelaxedIdle))
        {
            animator.SetFloat(Idle, RelaxedIdle);
        }
    }

    internal static void PlayNativeVoice(Transform speaker)
    {
        // Plays 1.1 units above the pivot, facing the speaker's rotation.
        QuartermasterPiece.Voice?.Create(speaker.position + VoiceOffset, speaker.rotation);
    }
}
