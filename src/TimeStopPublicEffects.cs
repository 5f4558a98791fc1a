using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace TimeStopPublic
{
    /// <summary>
    /// Rides on a body thrown by Spin and lifts what it hits. It removes itself after the first
    /// hit that lifts something, or when its lifetime ends.
    /// </summary>
    [RegisterTypeInIl2Cpp]
    public sealed class SpinThrownImpactRelay : MonoBehaviour
    {
        private Rigidbody _body;
        private float _npcHeight;
        private float _playerHeight;
        private float _expiresAt;

        public SpinThrownImpactRelay(IntPtr pointer) : base(pointer) { }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        public void Initialize(Rigidbody body, float npcHeight, float playerHeight, float lifetime)
        {
            _body = body;
            _npcHeight = npcHeight;
            _playerHeight = playerHeight;
            _expiresAt = Time.realtimeSinceStartup + lifetime;
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (TimeStopPublicMod.Instance != null && TimeStopPublicMod.Instance.TryApplySpinThrownImpact(_body, collision, _npcHeight, _playerHeight))
                Destroy(this);
        }

        private void Update()
        {
            if (Time.realtimeSinceStartup >= _expiresAt)
                Destroy(this);
        }
    }

    /// <summary>
    /// Rides on the local player's bodies during a remote spin and reports every contact.
    /// </summary>
    [RegisterTypeInIl2Cpp]
    public sealed class SpinRagdollContactRelay : MonoBehaviour
    {
        public SpinRagdollContactRelay(IntPtr pointer) : base(pointer) { }

        private void OnCollisionEnter(Collision collision)
        {
            TimeStopPublicMod.Instance?.NotifyLocalSpinContact(collision);
        }
    }

    /// <summary>
    /// Lights the given renderers white for a moment, then puts their property blocks back and
    /// destroys its own object.
    /// </summary>
    [RegisterTypeInIl2Cpp]
    public sealed class RemoteDodgeFlash : MonoBehaviour
    {
        private const float FlashDuration = 0.2f;
        private readonly List<Renderer> _renderers = new List<Renderer>();
        private readonly List<MaterialPropertyBlock> _originals = new List<MaterialPropertyBlock>();
        // Each lit renderer's block from before any flash, so that a flash over another's white keeps the real one.
        private static readonly Dictionary<Renderer, MaterialPropertyBlock> Unlit = new Dictionary<Renderer, MaterialPropertyBlock>();
        private float _endsAt;

        public RemoteDodgeFlash(IntPtr pointer) : base(pointer) { }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        public void Initialize(List<Renderer> renderers)
        {
            _endsAt = Time.realtimeSinceStartup + FlashDuration;
            foreach (Renderer renderer in renderers)
            {
                // The original block is kept at the same index as its renderer, as the glows do.
                if (!Unlit.TryGetValue(renderer, out MaterialPropertyBlock original))
                {
                    original = new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(original);
                    Unlit[renderer] = original;
                }
                _renderers.Add(renderer);
                _originals.Add(original);
                var block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                block.SetColor("_EmissionColor", new Color(4f, 4f, 4f, 1f));
                block.SetColor("_BaseColor", Color.white);
                block.SetColor("_Color", Color.white);
                renderer.SetPropertyBlock(block);
            }
        }

        private void Update()
        {
            if (Time.realtimeSinceStartup >= _endsAt)
                Destroy(gameObject);
        }

        private void OnDisable()
        {
            // Restoring here also covers an early destroy, for example on level unload.
            for (int i = 0; i < _renderers.Count; i++)
            {
                if (Unlit.TryGetValue(_renderers[i], out MaterialPropertyBlock kept) && kept == _originals[i])
                    Unlit.Remove(_renderers[i]);
                if (_renderers[i] != null)
                    _renderers[i].SetPropertyBlock(_originals[i]);
            }
            _renderers.Clear();
            _originals.Clear();
        }
    }

    /// <summary>
    /// Fades the clone's material over one second as FadePrivateAfterimage does, then destroys
    /// the clone, the material and the baked meshes.
    /// </summary>
    [RegisterTypeInIl2Cpp]
    public sealed class DodgeAttackerCloneFade : MonoBehaviour
    {
        private Material _material;
        private List<Mesh> _meshes;
        private Color _tint;
        private float _startedAt;

        public DodgeAttackerCloneFade(IntPtr pointer) : base(pointer) { }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        public void Initialize(Material material, List<Mesh> meshes)
        {
            _material = material;
            _meshes = meshes;
            _tint = material != null ? material.color : Color.white;
            _startedAt = Time.realtimeSinceStartup;
        }

        private void Update()
        {
            float elapsed = Time.realtimeSinceStartup - _startedAt;
            if (_material == null || elapsed >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            // Alpha falls off as the square of the time left, from the material's own alpha.
            float remaining = 1f - Mathf.Clamp01(elapsed);
            Color tint = _tint;
            tint.a = _tint.a * remaining * remaining;
            _material.color = tint;
            if (_material.HasProperty("_BaseColor")) _material.SetColor("_BaseColor", tint);
        }

        private void OnDisable()
        {
            if (_material != null) Destroy(_material);
            if (_meshes != null)
                foreach (Mesh mesh in _meshes)
                    if (mesh != null) Destroy(mesh);
            _meshes = null;
        }
    }

    /// <summary>
    /// The time stop's radius wave: the sphere grows to the radius over the outward time, then
    /// shrinks into the return target over the inward time, then destroys itself.
    /// </summary>
    [RegisterTypeInIl2Cpp]
    public sealed class RadiusWaveEffect : MonoBehaviour
    {
        private float _radius;
        private Transform _returnTarget;
        private float _outward;
        private float _inward;
        private float _startedAt;
        private Vector3 _center;

        public RadiusWaveEffect(IntPtr pointer) : base(pointer) { }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        public void Initialize(float radius, Transform returnTarget, float outwardDuration, float inwardDuration)
        {
            _radius = radius;
            _returnTarget = returnTarget;
            _outward = outwardDuration;
            _inward = inwardDuration;
            _startedAt = Time.realtimeSinceStartup;
            _center = transform.position;
            transform.localScale = Vector3.zero;
        }

        private void Update()
        {
            float elapsed = Time.realtimeSinceStartup - _startedAt;
            // The sphere primitive is one unit across, so its scale is the wave's diameter.
            if (elapsed < _outward)
            {
                transform.localScale = Vector3.one * (2f * _radius * (elapsed / _outward));
                return;
            }
            float inward = Mathf.Clamp01((elapsed - _outward) / _inward);
            transform.localScale = Vector3.one * (2f * _radius * (1f - inward));
            if (_returnTarget != null)
                transform.position = Vector3.Lerp(_center, _returnTarget.position, inward);
            if (inward >= 1f)
                Destroy(gameObject);
        }
    }
}
