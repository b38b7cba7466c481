/*
 * Models an enemy hive that the Biohazard manager places on the maze, grows in over a few seconds,
 * spawns bugs on a timer, and burns when both of its eyes are set on fire. Activate places and
 * resets a pooled instance, UpdateEntity runs growth, spawning and the burn-to-death countdown,
 * ThreadDraw scales the model and draws its eye particles, and UpdateAudio drives the hatch cue
 * and a shared growth sound. Every hive registers itself in a static list, and the last hive in
 * that list creates and ticks the shared audio manager. Initialize on that last hive must run
 * before any hive's LoadContent.
 */
namespace MazeRace.Biohazard
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Audio;
    using MazeRace.Biohazard;
    using MazeRace.Utilities;
    using System.Linq;


    public class Hive : GameModelEntity
    {
        private const int c_EyeCount = 2;
        private const float c_VanishingTime = 15000.0f; // ms from detonation to poof
        private const float c_GrowingTime = 3000.0f; // ms from creation to alive

        /// <summary>
        /// Every constructed hive is added here and never removed, so the last element decides
        /// which hive owns the shared audio manager.
        /// </summary>
        private static List<Hive> s_AllHiveObjects = new List<Hive>();
        private static AudioInstancesManager s_AudioInstances = null;

        private bool m_Active;
        private GameRaceTrack.TilePosition m_TilePositon;
        private float m_ActiveBugs;
        /// <summary>
        /// Milliseconds until the next spawn attempt; it counts down while the hive lives.
        /// </summary>
        private float m_TimeTillBugSpawn;
        private GameParticles[] m_Fires;
        private GameParticles[] m_Smokes;
        /// <summary>
        /// A timer of zero means that eye is not burning; a positive value is the milliseconds that
        /// eye has burned, starting from 0.1.
        /// </summary>
        private float[] m_Firetimers;
        private Matrix[] m_FireMatrices;
        /// <summary>
        /// Zero while the hive is alive or inactive; set to c_VanishingTime on death and then
        /// counted down to drive the shrink-out and deactivation.
        /// </summary>
        private float m_VanishingTimer;
        private float m_Age;
        private bool m_bDead;
        private bool m_bPlayHatchSound;
        private AudioEmitter m_HiveEmitter;
        private Cue m_GrowCue;
        private int m_AudioInstanceIndex;

        public Hive(string name, string filename): base (name, filename)
        {
            s_AllHiveObjects.Add(this);
            m_TimeTillBugSpawn = 0.0f;
            m_Fires = new GameParticles[c_EyeCount];
            m_Smokes = new GameParticles[c_EyeCount];
            m_Firetimers = new float[c_EyeCount];
            m_FireMatrices = new Matrix[c_EyeCount];

            for (int i = 0; i < c_EyeCount; i++)
            {
                m_Fires[i] = new GameParticles("Hive_Fire", GameParticles.ParticleType.Fire);
                m_Smokes[i] = new GameParticles("Hive_Smoke", GameParticles.ParticleType.SmokePlume);

                m_Firetimers[i] = 0.0f;
            }

            CollisionEnabled = false;
        }

        //*********************************************************************
        //
        public bool IsActive()
        {
            return m_Active;
        }

        //*********************************************************************
        //
        public bool IsDead()
        {
            return m_bDead;
        }

        //*********************************************************************
        //
        public void Activate(Vector3 position, float angle)
        {
            Matrix mat = Matrix.CreateRotationY(angle);

            m_VanishingTimer = 0.0f;
            m_Age = 0.0f;

            Transform = mat;
            Translation = position;

            // The tile is stored so ThreadDraw can skip the hive when its maze cell is not
            // visible.
            GameGlobals.g_Track.GetMazeIndicesFromLocation(out m_TilePositon, position, false);

            m_ActiveBugs = 0.0f;
            // The first spawn comes after a third of the normal interval, so a new hive releases
            // its first bug sooner than later ones.
            m_TimeTillBugSpawn = GameGlobals.g_GameStatus.GetBugSpawnTime() / 3.0f;

            for (int i = 0; i < c_EyeCount; i++)
            {
                m_Firetimers[i] = 0.0f;
            }

            // Runs an update with zero elapsed time before the eye bones are read, so they reflect
            // the new placement; if the hive was inactive, this returns right after the base
            // update because m_Active is set only below.
            UpdateEntity(0.0f);

            for (int i = 0; i < c_EyeCount; i++)
            {
                int tEye = GetBoneIndex(String.Format("Eye{0}_R", i + 1));
                m_FireMatrices[i] = GetCurrAbsoluteBoneTransform(tEye) * Transform;
                // Fire and smoke are emitted 20 units above each eye bone.
                m_FireMatrices[i].Translation += Vector3.Up * 20.0f;
            }

            m_bPlayHatchSound = true;
            m_bDead = false;
            m_Active = true;
            CollisionEnabled = false;
            GameGlobals.g_GameStatus.ScoreHiveCreation(Translation);
        }

        //*********************************************************************
        //
        private void SetModelColors()
        {
            // Dead hives are drawn black, with no emissive or specular light; live hives are
            // white, with emissive at a third.
            Vector3 color = m_bDead ? Vector3.Zero : Vector3.One;

            SetAllPartsDiffuseTo(color);
            SetAllPartsEmissiveTo(color / 3);
            SetAllPartsSpecularTo(color);
        }

        //*********************************************************************
        //
        public void ActiveBugDied()
        {
            // Paired with the increment in UpdateEntity, this keeps the per-hive bug cap counting
            // only living bugs.
            m_ActiveBugs--;
        }

        //*********************************************************************
        //
        public void Deactivate()
        {
            m_Active = false;
            CollisionEnabled = false;
        }

        //*********************************************************************
        //
        public void CatchFire(BoundingFrustum frustum)
        {
            // Only hives whose position lies fully inside the frustum are lit. Eyes already
            // burning keep their timers, so burning again never restarts the countdown.
            if (frustum.Contains(Translation) == ContainmentType.Contains)
            {
                for (int i = 0; i < c_EyeCount; i++)
                {
                    if (m_Firetimers[i] == 0.0f)
                    {
                        // A small positive value marks the eye as lit; UpdateEntity counts only
                        // timers above zero.
                        m_Firetimers[i] = 0.1f;
                    }
                }
            }
        }
        
        //*********************************************************************
        //
        public override void Initialize()
        {
            m_HiveEmitter = new AudioEmitter();
            m_GrowCue = AudioHelper.GetCue("Hatching");

            for (int i = 0; i < c_EyeCount; i++)
            {
                m_Fires[i].Initialize();
                m_Smokes[i].Initialize();
            }

            // Only the most recently constructed hive creates the manager. Every LoadContent calls
            // into it, so this Initialize must run first.
            if (this == s_AllHiveObjects[s_AllHiveObjects.Count() - 1])
            {
                s_AudioInstances = new AudioInstancesManager("Growth", 2);
            }
		
            base.Initialize();
        }

        //*********************************************************************
        //
        public override void LoadContent()
        {
            m_AudioInstanceIndex = s_AudioInstances.AddInstance();
            // Random.Next(-10, 0) yields -10 to -1, so each hive's growth sound is pitched
            // slightly differently.
            s_AudioInstances.SetPitch(m_AudioInstanceIndex, GameGlobals.g_Random.Next(-10, 0));

            for (int i = 0; i < c_EyeCount; i++)
            {
                m_Fires[i].LoadContent();
                m_Smokes[i].LoadContent();
            }

            base.LoadContent();
        }

        //*********************************************************************
        //
        public override void UpdateEntity(float deltaMilliSeconds)
        {
            base.UpdateEntity(deltaMilliSeconds);

            if (!m_Active)
            {
                return;
            }

            // Runs before the dead check, so a dead hive still counts down and deactivates itself
            // once 15000 ms have passed.
            if (m_VanishingTimer != 0.0f)
            {
                m_VanishingTimer -= deltaMilliSeconds;

                if (m_VanishingTimer <= 0.0f)
                {
                    Deactivate();
                }
            }

            if (m_bDead)
            {
                return;
            }

            m_Age += deltaMilliSeconds;

            // The hive becomes collidable only after it has fully grown.
            if (m_Age > c_GrowingTime)
            {
                CollisionEnabled = true;
            }

            m_TimeTillBugSpawn -= deltaMilliSeconds;

            if (m_TimeTillBugSpawn < 0)
            {
                // The timer resets even when no bug spawns, so a hive at its cap or a refused
                // spawn waits a full interval before trying again.
                m_TimeTillBugSpawn = GameGlobals.g_GameStatus.GetBugSpawnTime();

                if ((m_ActiveBugs < Manager.c_MaxBugsPerHive) && GameGlobals.g_BiohazardMgr.SpawnBug(this))
                {
                    m_ActiveBugs++;
                }
            }

            int numberFiresOn = 0;

            // Holds the smallest timer among lit eyes, which belongs to the most recently lit eye.
            float latestFireStart = 100000.0f;

            for (int i = 0; i < c_EyeCount; i++)
            {
                if (m_Firetimers[i] > 0.0f)
                {
                    m_Firetimers[i] += deltaMilliSeconds;
                    numberFiresOn++;
                    if (m_Firetimers[i] < latestFireStart)
                    {
                        latestFireStart = m_Firetimers[i];
                    }
                }
            }

            // Death needs both eyes lit and even the newer fire burning over 5000 ms. Example:
            // timers of 7000 and 4000 give a minimum of 4000, so the hive lives; 1001 ms later the
            // minimum is 5001 and it dies.
            if (numberFiresOn >= c_EyeCount && latestFireStart > 5000.0f && !m_bDead)
            {
                m_bDead = true;
                m_VanishingTimer = c_VanishingTime;
                CollisionEnabled = false;
                GameGlobals.g_GameStatus.ScoreHiveDestruction(Translation);
            }
        }

        //*********************************************************************
        //
        public override void SetRenderData()
        {
            base.SetRenderData();
        }

        //*********************************************************************
        //
        public override void CloneRenderData()
        {
            base.CloneRenderData();
        }

        //*********************************************************************
        //
        public override void ThreadDraw(float deltaMilliSeconds, RenderMode renderMode)
        {
            if (!m_Active)
            {
                return;
            }

            GameModelEntityRenderData rd = (GameModelEntityRenderData) GetActiveRenderDataClone();

            Matrix transform = rd.transform;

            SetModelColors();

            // Both factors run linearly: at an age of 1500 ms the growing scale is 0.5, and with
            // 7500 ms left on the vanishing timer the vanishing scale is 0.5, giving an overall
            // scale of 0.25.
            float vanishingScale = (m_VanishingTimer != 0.0f) ? (m_VanishingTimer / c_VanishingTime) : 1.0f;
            float growingScale = (m_Age < c_GrowingTime) ? (m_Age / c_GrowingTime) : 1.0f;

            Matrix scaleMatrix = Matrix.CreateScale(growingScale * vanishingScale);

            rd.transform = transform * scaleMatrix; // has to be local scale to rotation only 
            // Multiplying by the scale afterwards would also scale the position, so the unscaled
            // translation is put back.
            rd.transform.Translation = transform.Translation;

            GameRaceTrackRenderData trackData = (GameRaceTrackRenderData) GameGlobals.g_Track.GetActiveRenderDataClone();

            // Uses the track's render-data clone, whose cells begin hidden, so a hive is drawn
            // only when something has marked its tile visible for that frame.
            if (trackData.mazeData[m_TilePositon.x, m_TilePositon.z].bVisible)
            {
                base.ThreadDraw(deltaMilliSeconds, renderMode);

                // New particles are fed only while the hive is alive and that eye is lit. The draw
                // loop below still runs after death, so existing particles continue to be drawn.
                if (!m_bDead)
                {
                    for (int i = 0; i < c_EyeCount; i++)
                    {
                        if (m_Firetimers[i] != 0.0f)
                        {
                            m_Fires[i].ThreadDrawUpdate(deltaMilliSeconds, renderMode, m_FireMatrices[i].Translation, Vector3.Up);
                            m_Smokes[i].ThreadDrawUpdate(deltaMilliSeconds, renderMode, m_FireMatrices[i].Translation, Vector3.Up * 3);
                        }
                    }
                }

                for (int i = 0; i < c_EyeCount; i++)
                {
                    m_Fires[i].ThreadDraw(deltaMilliSeconds, renderMode);
                    m_Smokes[i].ThreadDraw(deltaMilliSeconds, renderMode);
                }

            }

            // Restores the unscaled transform so the scale is not compounded on the clone in later
            // frames.
            rd.transform = transform;
        }

        //*********************************************************************
        //
        public override void UpdateAudio(float deltaMilliSeconds)
        {
            if (m_Active)
            {
                AudioHelper.SetAudioData(m_HiveEmitter, null, Transform, Transform.Translation);

                if (m_GrowCue != null)
                {
                    // Applies 3D positioning before the first play and afterwards only while the
                    // hatch cue is still playing.
                    if (m_bPlayHatchSound || m_GrowCue.IsPlaying)
                    {
                        AudioHelper.Apply3D(m_GrowCue, GameGlobals.g_CurrCamera.GetAudioListener(), m_HiveEmitter);
                    }

                    // The hatch flag is set on each Activate, so the cue plays once per
                    // activation.
                    if (m_bPlayHatchSound)
                    {
                        AudioHelper.Play(m_GrowCue);
                        m_bPlayHatchSound = false;
                    }
                }

                s_AudioInstances.PlayInstance(m_AudioInstanceIndex, Transform);
            }
            else
            {
                s_AudioInstances.StopInstance(m_AudioInstanceIndex);
            }

            // Only one hive, the last registered, ticks the shared manager, so it is updated once
            // per round of audio updates.
            if (this == s_AllHiveObjects[s_AllHiveObjects.Count() - 1])
            {
               s_AudioInstances.UpdateAudio(deltaMilliSeconds);
            }

            base.UpdateAudio(deltaMilliSeconds);
        }
    }
}
