// Stand-in for UnityEngine (Unity engine): rigidbodies, colliders and physics queries, with no simulation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>Holds the values set on it; its pose is its transform's.</summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float drag { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public RigidbodyConstraints constraints { get; set; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Gives the transform's position in this stub, while Unity gives the body's centre of mass
        /// in world space, which can lie off the pivot.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        /// <summary>
        /// Moves the transform at once here, whereas Unity applies MovePosition during the next
        /// physics step.
        /// </summary>
        public void MovePosition(Vector3 target) => position = target;
        public void MoveRotation(Quaternion target) => rotation = target;
        /// <summary>
        /// An empty body: this stub has no sleeping, while Unity wakes a sleeping body so that it
        /// simulates again.
        /// </summary>
        public void WakeUp() { }
    }

    /// <summary>A box of the given size around its transform.</summary>
    public class Collider : Component
    {
        private bool _enabled = true;

        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public virtual Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 local = transform.InverseTransformPoint(point);
            Vector3 half = Extents;
            return transform.TransformPoint(new Vector3(
                Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z)));
        }

        protected virtual Vector3 Extents => Vector3.one * 0.5f;
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        protected override Vector3 Extents => size * 0.5f;
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;

        public override Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 center = transform.position;
            Vector3 scale = transform.lossyScale;
            float worldRadius = radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            Vector3 offset = point - center;
            return offset.magnitude <= worldRadius ? point : center + offset.normalized * worldRadius;
        }
    }

    public class Collision
    {
        public Collision(Collider collider) { this.collider = collider; }

        public Collider collider { get; }
        public Transform transform => collider?.transform;
    }

    public static class Physics
    {
        private static readonly HashSet<(int, int)> IgnoredPairs = new HashSet<(int, int)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        private static (int, int) Key(Collider a, Collider b)
        {
            int first = a.GetInstanceID(), second = b.GetInstanceID();
            return first < second ? (first, second) : (second, first);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) IgnoredPairs.Add(Key(collider1, collider2));
            else IgnoredPairs.Remove(Key(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => IgnoredPairs.Contains(Key(collider1, collider2));

        /// <summary>The enabled colliders of active objects whose closest point lies within the radius.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Object.FindObjectsOfType<Collider>()
                .Where(c => c.enabled && (queryTriggerInteraction != QueryTriggerInteraction.Ignore || !c.isTrigger))
                .Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                .ToArray();
    }
}
