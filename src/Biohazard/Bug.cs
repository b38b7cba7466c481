/*
 * Bug is an AI racer that every so often asks the biohazard manager to create growth at its
 * position. When growth succeeds, it sprays particles for two seconds in the direction the manager
 * returned. It also flaps its wings with random bone rotations and screams after taking damage.
 * UpdateEntity sets the spray timer and direction, and ThreadDraw on the render thread reads them
 * to emit and draw particles. SetHive must be called before Destroy. LoadContent uses the per-type
 * audio manager that Initialize creates when this instance is the type's manager.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;

using MazeRace.Utilities;

namespace MazeRace.Biohazard
{
    public class Bug : GameAIVehicle
    {
        public Bug(string name, String filename) : base(name, filename)
        {
            // The timer starts at the full interval, so the first growth attempt waits one whole
            // spray period.
            m_SprayTimer = GameGlobals.g_GameStatus.GetBugSprayTime();
            m_Particles = new GameParticles("BugParticles", GameParticles.ParticleType.BugSpray);
            m_VehicleType = VehicleType.Racer_AI;
            m_bCanPassClosedGates = false;
            m_bWantsToAvoidPlayer = true;
        }

        /// <summary>
        /// Milliseconds until the next growth attempt. UpdateEntity counts it down and resets it to
        /// the full spray time on success or to the minimum spray time on failure.
        /// </summary>
        private float m_SprayTimer;
        private GameParticles m_Particles;
        /// <summary>
        /// Milliseconds of spraying left. It is set to 2000 when growth succeeds, ThreadDraw counts
        /// it down, and particles are emitted only while it is positive.
        /// </summary>
        private float m_ParticleTimer;
        private Vector3 m_ParticleDirection;

        /// <summary>
        /// Notified when this bug is destroyed, so it must be assigned through SetHive beforehand.
        /// </summary>
        private Hive m_MyHive;

        private int m_WingRIndex;
        private int m_WingLIndex;
        /// <summary>
        /// Rest-pose local transforms of the wings. Each frame's flap rotation is composed onto
        /// these, so rotations never build up from frame to frame.
        /// </summary>
        private Matrix m_WingRDefault;
        private Matrix m_WingLDefault;

        /// <summary>
        /// Set by TakeDamage, then read and cleared in UpdateAudio.
        /// </summary>
        bool m_bPlayScream;
        AudioEmitter m_ScreamEmitter;
        /// <summary>
        /// Fed back into AudioHelper.SetAudioData on each audio update along with the current
        /// transform.
        /// </summary>
        Vector3 m_LastScreamPos = Vector3.Zero;
        Cue m_ScreamCue;

        public void SetHive(Hive hive)
        {
            m_MyHive = hive;
        }

        public override void Initialize()
        {
            m_Particles.Initialize();
            base.Initialize();

            if (ThisInstanceIsModelTypeManager())
            {
                // Created only on the instance that manages this model type, so all bugs of the
                // type share one buzz manager.
                m_MyModelTypeDataReference.audioManagerForThisType = new AudioInstancesManager("BugBuzz", 3);
            }
        }

        public override void LoadContent()
        {
            m_Particles.LoadContent();
            base.LoadContent();
            
            // The base LoadContent must run first because the bone indices and rest transforms
            // come from the loaded model.
            m_WingRIndex = GetBoneIndex("WingRight_R_S_DS");
            m_WingLIndex = GetBoneIndex("WingLeft_R_S_DS");
            m_WingRDefault = GetLocalBoneTransform(m_WingRIndex);
            m_WingLDefault = GetLocalBoneTransform(m_WingLIndex);

            // Random.Next excludes its upper bound, so each bug gets a pitch from -10 to 4, which
            // varies the buzz between bugs.
            m_MyModelTypeDataReference.audioManagerForThisType.SetPitch(m_AudioInstanceIndex, GameGlobals.g_Random.Next(-10, 5));
        }

        public override void TakeDamage(float damage)
        {
            base.TakeDamage(damage);
            m_bPlayScream = true;
        }

        public override void Destroy()
        {
            // The hive is told first, while this bug is still intact, and then the base teardown
            // runs.
            m_MyHive.ActiveBugDied();
            base.Destroy();
        }

        public override void UpdateEntity(float deltaMilliSeconds)
        {
            base.UpdateEntity(deltaMilliSeconds);
            if (!Active)
            {
                return;
            }

            //
            // Growth
            //

            m_SprayTimer -= deltaMilliSeconds;
            // If growth fails, the shorter minimum interval is used so the bug retries sooner.
            if (m_SprayTimer < 0.0f)
            {
                Vector3 particleDirection;
                bool grew = GameGlobals.g_BiohazardMgr.CreateGrowth(out particleDirection, Translation);
                if (grew)
                {
                    // Two seconds of spray, in milliseconds.
                    m_ParticleTimer = 2 * 1000.0f;

                    // Take copy because I get the direction once, even if bug juices up and kills!
                    m_ParticleDirection = particleDirection;

                    m_SprayTimer = GameGlobals.g_GameStatus.GetBugSprayTime();
                }
                else
                {
                    m_SprayTimer = GameGlobals.g_GameStatus.GetMinBugSprayTime();
                }
            }

            //
            // Animate wings
            //

            float rot = (float)GameGlobals.g_Random.NextDouble() / 3.0f;
            // rot lies in [0, 1/3) radians. The left wing turns by -rot and the right by +rot, so
            // the two wings flap as mirror images.
            Matrix localMatrix = Matrix.CreateRotationY(-rot);
            SetLocalBoneTransform(m_WingLIndex, localMatrix * m_WingLDefault);

            localMatrix = Matrix.CreateRotationY(rot);
            SetLocalBoneTransform(m_WingRIndex, localMatrix * m_WingRDefault);

        }

        public override void ThreadDraw(float deltaMilliSeconds, RenderMode renderMode)
        {
            base.ThreadDraw(deltaMilliSeconds, renderMode);
            if (!Active)
            {
                return;
            }

            // This has to go on render thread since it may Spawn.

            m_ParticleTimer -= deltaMilliSeconds;
            // The timer keeps going negative after the spray ends. That is harmless because only a
            // positive value starts emission.
            if (m_ParticleTimer > 0)
            {
                GameModelEntityRenderData model = (GameModelEntityRenderData)GetActiveRenderDataClone();

                // The stored direction is copied, normalized and scaled to length 2000. The
                // particle system receives that vector along with the bug's rendered position.
                Vector3 adjust = m_ParticleDirection;
                adjust.Normalize();
                adjust *= (1000.0f * 2f);
                m_Particles.ThreadDrawUpdate(deltaMilliSeconds, renderMode, model.transform.Translation, adjust);
            }

            // This runs every frame, even when no new particles are emitted, so particles already
            // spawned keep updating and drawing.
            m_Particles.ThreadDraw(deltaMilliSeconds, renderMode);
        }

        public override void UpdateAudio(float deltaMilliSeconds)
        {
            // The block is entered when a scream is requested or the last scream is still playing.
            // The emitter then keeps following the bug for the whole sound.
            if (m_bPlayScream || (m_ScreamCue != null && m_ScreamCue.IsPlaying))
            {
                if (m_ScreamEmitter == null)
                {
                    m_ScreamEmitter = new AudioEmitter();
                }

                m_LastScreamPos = AudioHelper.SetAudioData(m_ScreamEmitter, null, this.Transform, m_LastScreamPos);

                if (m_bPlayScream)
                {
                    // A new cue is fetched only when no scream is playing; otherwise the cue
                    // already playing is reused.
                    if (m_ScreamCue == null || !m_ScreamCue.IsPlaying)
                    {
                        m_ScreamCue = AudioHelper.GetCue("Scream");
                    }
                }

                AudioHelper.Apply3D(m_ScreamCue, GameGlobals.g_CurrCamera.GetAudioListener(), m_ScreamEmitter);

                if (m_bPlayScream)
                {
                    AudioHelper.Play(m_ScreamCue);
                }

                // Cleared so that each TakeDamage produces one play request.
                m_bPlayScream = false;
            }

            base.UpdateAudio(deltaMilliSeconds);
        }

    }
}
