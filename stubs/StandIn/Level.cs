// Stand-in driver (the game's level): builds rigs, props, NPCs and projectiles as the game has them, and drives the controllers.
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Combat;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace StandIn
{
    /// <summary>A player's rig and the parts the mod reaches.</summary>
    public sealed class Rig
    {
        public RigManager Manager;
        public PhysicsRig PhysicsRig;
        public Player_Health Health;
        public Rigidbody Feet;
        public Transform Head;
        public Hand LeftHand, RightHand;
        public BaseController LeftController, RightController;
        public SkinnedMeshRenderer Body;
        public readonly List<Rigidbody> Bodies = new List<Rigidbody>();
    }

    /// <summary>An NPC: its brain, puppet, bodies and one of the game's health kinds.</summary>
    public sealed class Npc
    {
        public GameObject Root;
        public AIBrain Brain;
        public PuppetMaster Puppet;
        public Animator Animator;
        public Enemy_Health EnemyHealth;
        public Health PlainHealth;
        public MarrowEntity Entity;
        public readonly List<Rigidbody> Bodies = new List<Rigidbody>();
    }

    public enum NpcHealthKind { Brain, Enemy, Plain }

    public static class Level
    {
        public static Rig Local { get; private set; }

        /// <summary>Builds the local player's rig and makes it BoneLib's player.</summary>
        public static Rig BuildLocalPlayer(Vector3 position)
        {
            Local = BuildRig("Local Player", position);
            Player.RigManager = Local.Manager;
            Player.LeftHand = Local.LeftHand;
            Player.RightHand = Local.RightHand;
            Player.LeftController = Local.LeftController;
            Player.RightController = Local.RightController;
            LabFusion.Scene.NetworkSceneManager.LevelLoaded = true;
            return Local;
        }

        internal static void Clear()
        {
            Local = null;
            Player.RigManager = null;
            Player.LeftHand = Player.RightHand = null;
            Player.LeftController = Player.RightController = null;
            LabFusion.Scene.NetworkSceneManager.LevelLoaded = false;
        }

        /// <summary>A player rig: physics rig with feet, pelvis, head and hands, controllers, health and an animated body mesh.</summary>
        public static Rig BuildRig(string name, Vector3 position)
        {
            var rig = new Rig();
            var root = new GameObject(name);
            root.transform.position = position;
            rig.Manager = root.AddComponent<RigManager>();
            rig.Health = root.AddComponent<Player_Health>();
            rig.Health._rigManager = rig.Manager;
            rig.Manager.health = rig.Health;
            root.AddComponent<Animator>();

            var physics = new GameObject("PhysicsRig");
            physics.transform.SetParent(root.transform, false);
            rig.PhysicsRig = physics.AddComponent<PhysicsRig>();
            rig.PhysicsRig.marrowEntity = physics.AddComponent<MarrowEntity>();
            rig.Manager.physicsRig = rig.PhysicsRig;

            rig.Feet = AddBody(rig, physics, "Feet", new Vector3(0f, 0.1f, 0f));
            Rigidbody pelvis = AddBody(rig, physics, "Pelvis", new Vector3(0f, 1f, 0f));
            pelvis.gameObject.AddComponent<Grip>();
            rig.Head = AddBody(rig, physics, "Head", new Vector3(0f, 1.6f, 0f)).transform;
            rig.PhysicsRig._feetRb = rig.Feet;
            rig.PhysicsRig.m_head = rig.Head;
            rig.LeftHand = AddBody(rig, physics, "LeftHand", new Vector3(-0.3f, 1.2f, 0.3f)).gameObject.AddComponent<Hand>();
            rig.RightHand = AddBody(rig, physics, "RightHand", new Vector3(0.3f, 1.2f, 0.3f)).gameObject.AddComponent<Hand>();
            rig.LeftHand.manager = rig.RightHand.manager = rig.Manager;

            rig.LeftController = AddChild(root, "LeftController", Vector3.zero).AddComponent<BaseController>();
            rig.RightController = AddChild(root, "RightController", Vector3.zero).AddComponent<BaseController>();
            GameObject body = AddChild(root, "Body", new Vector3(0f, 1f, 0f));
            rig.Body = body.AddComponent<SkinnedMeshRenderer>();
            // The mesh's vertex count is assigned directly here, which this stub's Mesh allows; in
            // Unity, vertexCount is read-only and follows the vertices set on the mesh.
            rig.Body.sharedMesh = new Mesh { name = "Body", vertexCount = 500 };
            return rig;
        }

        private static Rigidbody AddBody(Rig rig, GameObject parent, string name, Vector3 localPosition)
        {
            GameObject part = AddChild(parent, name, localPosition);
            part.AddComponent<MarrowBody>()._defaultRigidbodyInfo = new RigidbodyInfo();
            part.AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
            Rigidbody body = part.AddComponent<Rigidbody>();
            rig.Bodies.Add(body);
            return body;
        }

        private static GameObject AddChild(GameObject parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = localPosition;
            return child;
        }

        /// <summary>A prop: MarrowEntity root with one body, collider, grip and renderer.</summary>
        public static GameObject BuildProp(string name, Vector3 position)
        {
            var prop = new GameObject(name);
            prop.transform.position = position;
            prop.AddComponent<MarrowEntity>();
            prop.AddComponent<MarrowBody>()._defaultRigidbodyInfo = new RigidbodyInfo();
            prop.AddComponent<Rigidbody>();
            prop.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
            prop.AddComponent<Grip>()._marrowEntity = prop.GetComponent<MarrowEntity>();
            prop.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            return prop;
        }

        /// <summary>An NPC with an AIBrain, a PuppetMaster with a muscle per body, an animator and the chosen health.</summary>
        public static Npc BuildNpc(Vector3 position, NpcHealthKind health = NpcHealthKind.Brain)
        {
            var npc = new Npc { Root = new GameObject("NPC") };
            npc.Root.transform.position = position;
            npc.Entity = npc.Root.AddComponent<MarrowEntity>();
            npc.Brain = npc.Root.AddComponent<AIBrain>();
            npc.Puppet = npc.Root.AddComponent<PuppetMaster>();
            npc.Brain.puppetMaster = npc.Puppet;
            npc.Animator = npc.Root.AddComponent<Animator>();
            npc.Puppet.targetAnimator = npc.Animator;
            if (health == NpcHealthKind.Brain)
            {
                npc.Brain.behaviour = npc.Root.AddComponent<BehaviourBaseNav>();
                npc.Brain.behaviour.health = new SubBehaviourHealth();
            }
            else if (health == NpcHealthKind.Enemy) npc.EnemyHealth = npc.Root.AddComponent<Enemy_Health>();
            else npc.PlainHealth = npc.Root.AddComponent<Health>();

            var muscles = new List<Muscle>();
            string[] parts = { "Pelvis", "Chest", "Head", "LeftArm", "RightArm" };
            for (int i = 0; i < parts.Length; i++)
            {
                var part = new GameObject(parts[i]);
                part.transform.SetParent(npc.Root.transform, false);
                part.transform.localPosition = new Vector3(i == 3 ? -0.3f : i == 4 ? 0.3f : 0f, 0.9f + 0.3f * System.Math.Min(i, 2), 0f);
                var marrowBody = part.AddComponent<MarrowBody>();
                marrowBody._defaultRigidbodyInfo = new RigidbodyInfo();
                part.AddComponent<BoxCollider>().size = Vector3.one * 0.25f;
                npc.Bodies.Add(part.AddComponent<Rigidbody>());
                muscles.Add(new Muscle { marrowBody = marrowBody });
            }
            npc.Bodies[0].gameObject.AddComponent<Grip>()._marrowEntity = npc.Entity;
            npc.Puppet.muscles = muscles.ToArray();
            return npc;
        }

        /// <summary>The NPC dies as the game has it: its health at zero, its brain dead with its navigation stopped, its puppet killed and its animator off.</summary>
        public static void Kill(Npc npc)
        {
            if (npc.Brain.behaviour != null)
            {
                npc.Brain.behaviour.health.cur_hp = 0f;
                npc.Brain.behaviour._isNavAgentStopped = true;
            }
            if (npc.EnemyHealth != null)
            {
                npc.EnemyHealth.cur_Health = 0f;
                npc.EnemyHealth.alive = false;
            }
            if (npc.PlainHealth != null)
            {
                npc.PlainHealth.curr_Health = 0f;
                npc.PlainHealth.alive = false;
            }
            npc.Brain.isDead = true;
            npc.Puppet.Kill();
            npc.Animator.enabled = false;
        }

        /// <summary>A bullet flying along the direction.</summary>
        public static Projectile BuildBullet(Vector3 position, Vector3 direction, float speed)
        {
            var bullet = new GameObject("Bullet");
            bullet.transform.position = position;
            bullet.transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
            Projectile projectile = bullet.AddComponent<Projectile>();
            projectile._direction = direction.normalized;
            projectile.currentSpeed = speed;
            return projectile;
        }

        public static RigidbodyProjectile BuildRocket(Vector3 position)
        {
            var rocket = new GameObject("Rocket");
            rocket.transform.position = position;
            rocket.AddComponent<Rigidbody>();
            return rocket.AddComponent<RigidbodyProjectile>();
        }

        /// <summary>The player taps B on the controller: pressed for one frame, then let go.</summary>
        public static void TapB(BaseController controller)
        {
            controller.SetBButton(true);
            Game.Frame();
            controller.SetBButton(false);
        }

        /// <summary>A collision of the collider's object with another collider, as the physics engine reports it.</summary>
        public static void Collide(GameObject gameObject, Collider other) => gameObject.SendMessage("OnCollisionEnter", new Collision(other));
    }
}
