/*
 * Defines a status effect whose icon text is a settable fixed string, and a component that holds a
 * character in place for a timed window. Refresh caches the character, AI and rigidbody once and
 * extends the remaining time. Update counts that time down and destroys the component once it runs
 * out or the character is dead or absent. Update and FixedUpdate also clear movement and velocity
 * on every tick while time remains.
 */
using System;
using UnityEngine;

namespace Lorvirix.EpicLootRaritySets
{
    internal class FixedIconTextStatusEffect : SE_Stats
    {
        internal string IconText = string.Empty;

        public override string GetIconText()
        {
            // A null IconText still yields an empty string, so callers never receive null.
            return this.IconText ?? string.Empty;
        }
    }

    internal sealed class FrostbrandLightningRootController : MonoBehaviour
    {
        private Character _character;
        private BaseAI _baseAI;
        private Rigidbody _body;
        private float _remaining;

        internal void Refresh(float duration)
        {
            this._character = this._character != null ? this._character : this.GetComponent<Character>();
            this._baseAI = this._baseAI != null ? this._baseAI : this.GetComponent<BaseAI>();
            this._body = this._body != null ? this._body : this.GetComponent<Rigidbody>();
            // Max keeps the longer of the current and new durations, so a shorter refresh never
            // cuts an active root short: with 1.5 seconds left, Refresh(1) leaves 1.5.
            this._remaining = Mathf.Max(this._remaining, duration);
            this.FreezeNow();
        }

        private void Update()
        {
            // Also covers a component added without Refresh, where _character stays null and the
            // component removes itself on its first frame.
            if (this._remaining <= 0f || this._character == null || this._character.IsDead())
            {
                UnityEngine.Object.Destroy(this);
                return;
            }

            this._remaining -= Time.deltaTime;
            this.FreezeNow();
        }

        private void FixedUpdate()
        {
            if (this._remaining > 0f)
            {
                this.FreezeNow();
            }
        }

        private void FreezeNow()
        {
            if (this._character != null)
            {
                this._character.SetMoveDir(Vector3.zero);
                this._character.SetRun(false);
                this._character.StopMovement();
                this._character.StopMovementXZ();
            }

            if (this._baseAI != null)
            {
                this._baseAI.StopMoving();
            }

            if (this._body != null)
            {
                this._body.linearVelocity = Vector3.zero;
                this._body.angularVelocity = Vector3.zero;
            }
        }
    }
}
