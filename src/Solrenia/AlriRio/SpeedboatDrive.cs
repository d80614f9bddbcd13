using UnityEngine;

namespace Solrenia.AlriRio
{
    /// <summary>
    /// Drives a craft on water: buoyancy, a rudder that follows the pilot's steering, and thrust
    /// while the engine burns. The command is x steer, y throttle boost, z forward/back.
    /// </summary>
    internal sealed class SpeedboatDrive
    {
        private const float Cruise = 9f, Boost = 13f, Reverse = 3.5f, TurnRate = 48f;

        internal float Rudder { get; private set; }

        /// <summary>
        /// Lifts the body toward the surface and damps its bobbing; true while it rides the water.
        /// </summary>
        internal bool Float(Rigidbody body, float delta)
        {
            float depth = ZoneSystem.instance.m_waterLevel - body.position.y;
            if (depth < -0.5f) return false;
            Vector3 velocity = body.linearVelocity;
            velocity.y = Mathf.MoveTowards(velocity.y, Mathf.Clamp(depth * 4f, -2f, 3f), 12f * delta);
            body.linearVelocity = velocity;
            return true;
        }

        internal static bool WantsPower(Vector3 command) => Mathf.Abs(command.z) > 0.1f;

        internal void Move(Rigidbody body, bool pilotSeated, bool floating, bool burning, Vector3 command, float delta)
        {
            Rudder = Mathf.MoveTowards(Rudder, pilotSeated ? Mathf.Clamp(command.x, -1f, 1f) : 0f, 2.5f * delta);
            Vector3 velocity = body.linearVelocity;
            Vector3 flat = Vector3.ProjectOnPlane(velocity, Vector3.up);
            if (floating && flat.sqrMagnitude > 0.25f)
                body.MoveRotation(Quaternion.Euler(0f, body.rotation.eulerAngles.y + Rudder * TurnRate * delta, 0f));
            float thrust = burning && pilotSeated
                ? (command.z >= 0f ? command.z * (command.y > 0.5f ? Boost : Cruise) : command.z * Reverse)
                : 0f;
            Vector3 target = floating ? body.rotation * Vector3.forward * thrust : flat;
            flat = Vector3.MoveTowards(flat, target, (burning ? 6f : 2f) * delta);
            body.linearVelocity = new Vector3(flat.x, velocity.y, flat.z);
        }
    }
}
