// Stand-in for the game (BONELAB's Il2CppSLZ.Marrow): rigs, hands, grips, controllers, health and projectiles.
using System;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public enum BodyState { Main, Ragdoll, Static }

        public PhysicsRig physicsRig;
        public Health health;
        public BodyState bodyState { get; private set; } = BodyState.Main;

        public void SwitchBodyState(BodyState state) => bodyState = state;

        /// <summary>Moves the whole rig so that its feet stand at the given position.</summary>
        public void Teleport(Vector3 feetPosition, bool zeroVelocity)
        {
            Vector3 feet = physicsRig != null && physicsRig._feetRb != null ? physicsRig._feetRb.position : transform.position;
            transform.position += feetPosition - feet;
            if (!zeroVelocity || physicsRig == null) return;
            foreach (Rigidbody body in physicsRig.GetComponentsInChildren<Rigidbody>(true))
                body.velocity = body.angularVelocity = Vector3.zero;
        }
    }

    public class PhysicsRig : MonoBehaviour
    {
        public Rigidbody _feetRb;
        public Transform m_head;
        public MarrowEntity marrowEntity;
    }

    public class Hand : MonoBehaviour
    {
        public RigManager manager;
        public GameObject m_CurrentAttachedGO;
        public Grip AttachedReceiver;

        /// <summary>Holds the object by its grip: the grip lists this hand from then on.</summary>
        public void AttachObject(GameObject target)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            DetachObject();
            Grip grip = target.GetComponentInChildren<Grip>(true) ?? target.GetComponentInParent<Grip>();
            if (grip == null || !grip.interactionEnabled) throw new InvalidOperationException("Nothing to grab on " + target.name);
            m_CurrentAttachedGO = target;
            AttachedReceiver = grip;
            grip.attachedHands.Add(this);
        }

        public void DetachObject()
        {
            AttachedReceiver?.attachedHands.Remove(this);
            AttachedReceiver = null;
            m_CurrentAttachedGO = null;
        }

        public void DetachJoint(bool resetFollower, Grip grip) { }
        public void DetachIgnoreBodyJoints() { }
    }

    public class Grip : MonoBehaviour
    {
        public readonly Il2CppSystem.Collections.Generic.List<Hand> attachedHands = new Il2CppSystem.Collections.Generic.List<Hand>();
        public MarrowEntity _marrowEntity;
        public bool interactionEnabled { get; private set; } = true;

        public void TryDetach(Hand hand) { if (attachedHands.Contains(hand)) hand.DetachObject(); }
        public void ForceDetach(Hand hand) => TryDetach(hand);
        public void DisableInteraction() => interactionEnabled = false;
        public void EnableInteraction() => interactionEnabled = true;
    }

    /// <summary>A VR controller; the stand-in driver sets what the player does with it.</summary>
    public class BaseController : MonoBehaviour
    {
        private bool _bHeld;
        private int _bDownFrame = -1;

        public float GripForce;
        public Vector3 Velocity;

        /// <summary>Presses or lets go of B between frames: a press is seen as "down" in the next frame only.</summary>
        public void SetBButton(bool held)
        {
            if (held && !_bHeld) _bDownFrame = Time.frameCount + 1;
            _bHeld = held;
        }

        public bool GetBButtonDown() => _bHeld && _bDownFrame == Time.frameCount;
        public bool GetBButton() => _bHeld;
        public float GetGripForce() => GripForce;
        public Vector3 GetRelativeVelocityInWorld() => Velocity;
    }

    public class Health : MonoBehaviour
    {
        public bool alive = true;
        public float curr_Health = 100f;
        public float max_Health = 100f;
        public bool deathIsImminent;
        public Coroutine _deathRoutine;

        public void SetFullHealth() => curr_Health = max_Health;

        public void Respawn()
        {
            alive = true;
            deathIsImminent = false;
            curr_Health = max_Health;
        }
    }

    public class Player_Health : Health
    {
        public bool isInstaDying;
        public float currDeathTime;
        public RigManager _rigManager;
        public int playerDeathSaves = 1;
        public bool regenerating = true;

        public void ResetVigMaterial() { }
        public void UpdateHealth(float change) => curr_Health = Mathf.Min(max_Health, curr_Health + change);
        public void ShowHealthInstaDeathMode() { }
        public void ToggleInstantDeathMode(bool active) { }

        public void TAKEDAMAGE(float damage)
        {
            curr_Health -= damage;
            if (curr_Health <= 0f) Death();
        }

        public void ApplyKillDamage() => TAKEDAMAGE(curr_Health + 1f);

        public void Dying(float time)
        {
            deathIsImminent = true;
            currDeathTime = time;
        }

        public void Death()
        {
            alive = false;
            curr_Health = 0f;
        }
    }

    /// <summary>A bullet: each frame it flies along its direction at its speed.</summary>
    public class Projectile : MonoBehaviour
    {
        public Vector3 _direction = Vector3.forward;
        public float currentSpeed;
        public bool isFinished;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            // Nothing is hit in this stub, so the bullet flies on through colliders; in the game a
            // projectile's flight ends at what it hits.
            if (!isFinished) transform.position += _direction * currentSpeed * Time.deltaTime;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable() { }
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public class RigidbodyInfo
    {
        public bool isKinematic;
        public RigidbodyConstraints constraints;
        public bool useGravity = true;
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowEntity : MonoBehaviour
    {
        public MarrowBody[] Bodies => GetComponentsInChildren<MarrowBody>(true);
        public bool IsDespawned => !gameObject.activeInHierarchy;
    }

    public class MarrowBody : MonoBehaviour
    {
        public Il2CppSLZ.Marrow.Data.RigidbodyInfo _defaultRigidbodyInfo;

        public Rigidbody _rigidbody => GetComponent<Rigidbody>();
        public bool HasRigidbody => _rigidbody != null;
        public MarrowEntity Entity => GetComponentInParent<MarrowEntity>();
    }
}

namespace Il2CppSLZ.Combat
{
    /// <summary>A rocket: it blows up when it hits something, and BlowUp explodes it, which ends it.</summary>
    public class RigidbodyProjectile : MonoBehaviour
    {
        public bool blownUp;

        private void OnCollisionEnter(Collision collision) => BlowUp();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BlowUp()
        {
            blownUp = true;
            Destroy(gameObject);
        }
    }
}
