// Stand-in for the game (BONELAB's Il2CppSLZ.Marrow.AI, PuppetMasta and Bonelab): NPC brains, puppets and health.
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour
    {
        public BehaviourBaseNav behaviour;
        public PuppetMaster puppetMaster;
        public bool isDead;

        public void OnResurrection() { }
    }

    public class BehaviourBaseNav : MonoBehaviour
    {
        public enum MentalState { Rest, Roam, Investigate, Agroed, Engaged }

        public SubBehaviourHealth health;
        public MentalState mentalState = MentalState.Roam;
        public MentalState cachedMentalState;
        public bool applyCachedMental;
        public bool _isNavAgentStopped;

        public void Resurrect() => mentalState = MentalState.Roam;
        public void ResetAnimator() { }
        public void EnableNav() => _isNavAgentStopped = false;
    }

    /// <summary>The behaviour's hit points: the torso and four limbs.</summary>
    public class SubBehaviourHealth
    {
        public float cur_hp = 100f, maxHitPoints = 100f, maxAppendageHp = 50f;
        public float cur_arm_lf = 50f, cur_arm_rt = 50f, cur_leg_lf = 50f, cur_leg_rt = 50f;

        public void Resurrect()
        {
            cur_hp = maxHitPoints;
            cur_arm_lf = cur_arm_rt = cur_leg_lf = cur_leg_rt = maxAppendageHp;
        }
    }

    /// <summary>Points a trigger collider at the root of the NPC it belongs to.</summary>
    public class TriggerRefProxy : MonoBehaviour
    {
        public GameObject root;
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public class PuppetMaster : MonoBehaviour
    {
        public enum Mode { Active, Kinematic, Disabled }
        public enum State { Alive, Dead, Frozen }

        public Mode mode;
        public State state;
        public float muscleSpring = 100f, muscleDamper = 10f, muscleWeight = 1f, mappingWeight = 1f;
        public bool updateJointAnchors = true;
        public bool freezeFlag;
        public Animator targetAnimator;
        public Muscle[] muscles = new Muscle[0];

        public bool isDead => state == State.Dead;
        public bool isAlive => state == State.Alive;

        public void Kill() => state = State.Dead;
        public void Resurrect() => state = State.Alive;
    }

    public class Muscle
    {
        public MarrowBody marrowBody;
    }
}

namespace Il2CppSLZ.Bonelab
{
    public class Enemy_Health : MonoBehaviour
    {
        public bool alive = true;
        public float cur_Health = 100f;
        public float max_Health = 100f;
        public int hits;

        /// <summary>Starts the enemy as if freshly spawned.</summary>
        public void SPAWNSTART()
        {
            alive = true;
            cur_Health = max_Health;
        }
    }

    public class SimpleTimeDestroy : MonoBehaviour { }
}
