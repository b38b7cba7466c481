/*
 * Grows, withers, hatches and draws patches of biohazard growth, each made of up to 20 instances
 * placed around one point on a surface. Growths are pooled: Activate starts one with a single
 * instance, UpdateEntity branches new instances from existing ones on a random timer, and
 * KillInstance calls make it wither one instance at a time until it shrinks away and frees its
 * maze tile. Every Growth registers itself in a static list, and the last entry in that list does
 * the shared work for all of them: it creates the audio manager, batch-draws every growth's
 * instances in two passes and advances the shared audio. Calls must come in order: construct every
 * growth, Initialize them, LoadContent, then Activate, which reads render data that LoadContent
 * creates.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Audio;
using MazeRace.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MazeRace.Biohazard
{
    public class Growth : GameModelEntity
    {
        /// <summary>
        /// Per-growth slot count; with the 1800-entry batch arrays below, at most 1800 / 20 = 90
        /// growths can have all their instances drawn.
        /// </summary>
        public const int c_MaxInstances = 20;
        /// <summary>
        /// Lower bound of a branch length, and also the minimum spacing a new instance must keep
        /// from every active instance.
        /// </summary>
        private const float c_MinBranchDist = 7.0f;
        private const float c_MaxBranchDist = 15.0f;
        /// <summary>
        /// Spawn and wither intervals in milliseconds; Random.Next excludes the upper bound, so
        /// delays run from 1000 to 2999.
        /// </summary>
        private const int c_MinSpawnTime = 1000;
        private const int c_MaxSpawnTime = 3000;
        /// <summary>
        /// Length in milliseconds of the shrink phase after every instance is dead; drawing scales
        /// each instance by the fraction of it still remaining.
        /// </summary>
        private const float c_VanishingTime = 3000.0f;
        /// <summary>
        /// Hatching scale cap; an instance that reaches it counts toward turning the growth into a
        /// hive.
        /// </summary>
        private const float c_MaxHatchingScale = 5.0f;
        /// <summary>
        /// Registry of every constructed growth; the last entry handles the shared audio setup, the
        /// audio update and the batched drawing for all of them.
        /// </summary>
        private static List<Growth> s_AllGrowthsObjects = new List<Growth>();
        /// <summary>
        /// Scratch arrays for one batched draw, refilled from index 0 in each render pass.
        /// </summary>
        private static Matrix[]                 s_RenderInstanceTransforms = new Matrix[1800];
        private static GameModelEntityRenderData[] s_AllModelRenderData = new GameModelEntityRenderData[1800];
        /// <summary>
        /// Bone index on the player vehicle, shared by all growths; -1 means it has not been looked
        /// up yet.
        /// </summary>
        private static int s_TransportBoneIndex = -1;

        /// <summary>
        /// Shared by every growth and created once, by the last growth's Initialize.
        /// </summary>
        private static AudioEmitter s_GrowthEmitter = null;
        private static AudioInstancesManager s_AudioInstances = null;



        /// <summary>
        /// Per-instance transforms relative to the growth's own Transform; only slots below
        /// m_ActiveInstances are in use.
        /// </summary>
        private Matrix[]    m_Instances;
        private Matrix[]    m_VanishInstances;
        /// <summary>
        /// Per-instance render data; bone 0 holds that instance's rotation.
        /// </summary>
        GameModelEntityRenderData[] m_ModelRenderData;
        Vector3 m_GrowthNormal;
        /// <summary>
        /// Instances are added in index order, so slot m_ActiveInstances - 1 is always the one
        /// currently growing in.
        /// </summary>
        int     m_ActiveInstances;
        /// <summary>
        /// Counts distinct kills since Activate; KillInstance does not count a repeat kill of the
        /// same index.
        /// </summary>
        int     m_DeadInstances;
        float   m_Age;
        /// <summary>
        /// Counts down to the next spawn, or to the next kill while withering, and together with
        /// m_CurSpawnTotalTime drives the grow-in animation.
        /// </summary>
        float   m_TimeTillNextSpawn;
        float   m_CurSpawnTotalTime;
        /// <summary>
        /// Start and end of the grow-in animation for the newest instance.
        /// </summary>
        Vector3 m_CurSpawnStartPos;
        Vector3 m_CurSpawnEndPos;
        Quaternion m_CurSpawnStartRot;
        Quaternion m_CurSpawnEndRot;
        GameRaceTrack.TilePosition m_Tile;
        bool[]              m_InstanceDead;
        /// <summary>
        /// A value of 1 means idle, and any value above 1 means hatching, growing toward
        /// c_MaxHatchingScale.
        /// </summary>
        float[]             m_HatchingScale;
        bool   m_bWithering;
        bool   m_bHatching;
        /// <summary>
        /// Zero means not vanishing; KillInstance starts it at c_VanishingTime, and UpdateEntity
        /// frees the growth when it runs out.
        /// </summary>
        float  m_VanishingTimer;
        /// <summary>
        /// Activate sets it, and UpdateEntity clears it when the vanish timer expires; while it is
        /// false the growth skips updating and drawing.
        /// </summary>
        bool   m_bInUse;

        /// <summary>
        /// Drawn for dead instances in the second batch pass, with the same per-instance
        /// transforms.
        /// </summary>
        GameModelEntity m_GrowthDeadModel;

        /// <summary>
        /// m_WasTransported stays set after DropTransportHere and, like m_IsBeingTransported, makes
        /// KillInstance do nothing until a hive spawn clears it.
        /// </summary>
        bool m_IsBeingTransported;
        bool m_WasTransported;

        int m_AudioInstanceIndex;



        /// <summary>
        /// Largest visible instance scale from the last draw; the audio distance modifier is
        /// divided by it.
        /// </summary>
        float m_VolumeScale = 1;



        public Growth( string name )
            : base( name, "Biohazard\\Growth", typeof( GrowthRenderData ))
        {
            // List order is fixed here, so construction order decides which growth is last and
            // takes on the shared duties.
            s_AllGrowthsObjects.Add( this );

            // Dead growth model is rendered batched with the other growths
            m_GrowthDeadModel = new GameModelEntity( name, "Biohazard\\Growth_dead");
        }


        public bool InUse
        {
            get { return m_bInUse; }
            set { m_bInUse = value; }
        }

        public bool IsWithering() { return m_bWithering; }
        public bool IsBeingTransported() { return m_IsBeingTransported; }
        public int GetActiveInstanceCount() { return m_ActiveInstances; }

        /// <summary>
        /// Instance transforms are local to the growth, so the world position is the translation of
        /// the local matrix times the growth Transform.
        /// </summary>
        public Vector3 GetInstanceWorldPosition( int index )
        {
            return ( m_Instances[index] * Transform).Translation;
        }

        public void KillInstance( int index )
        {
            // Kills are ignored while the growth rides on the vehicle or after it has been dropped
            // from it.
            if (m_IsBeingTransported || m_WasTransported)
                return;

            if (m_InstanceDead[index] == false)
            {
                m_InstanceDead[index] = true;
                ++m_DeadInstances;
            }

            // Integer division: with 5 active instances the third kill (3 > 2) starts withering,
            // and with 1 active instance the first kill does.
            if( m_DeadInstances > (m_ActiveInstances/2) )
            {
                // Scoring happens only on the kill that first starts withering, and never when the
                // kills come from hatching into a hive.
                if (m_bWithering == false && m_bHatching == false)
                {
                    GameGlobals.g_GameStatus.ScoreInfestationRemoval(Translation);
                }
                m_bWithering = true;
            }

            // Once all instances are dead, the timer starts only if it is not already running, so
            // repeat kills neither restart the vanish nor replay the sound.
            if (m_DeadInstances >= m_ActiveInstances && m_VanishingTimer == 0.0f)
            {
                m_VanishingTimer = c_VanishingTime;
                // The shared emitter is moved to this growth before the 3D cue is applied to it.
                AudioHelper.SetAudioData(s_GrowthEmitter, null, Transform, Transform.Translation);
                Cue killCue = AudioHelper.GetCue("KillGrowth");
                AudioHelper.Apply3D(killCue, GameGlobals.g_CurrCamera.GetAudioListener(), s_GrowthEmitter);
                AudioHelper.Play(killCue);
            }
        }

        public void TriggerHatch(int index)
        {
            if (m_IsBeingTransported)
                return;

            if (m_InstanceDead[index] == false)
            {
                // Only idle instances start hatching; nudging the scale to 1.01 is enough to pass
                // UpdateEntity's above-1 test, which then keeps scaling it up.
                if (m_HatchingScale[index] == 1.0f)
                {
                    m_HatchingScale[index] = 1.01f;
                }
            }
        }

        /// <summary>
        /// Puts a carried growth down: it registers the tile as infested, which Activate skipped
        /// for carried growths, and zeroes the spawn timer so the next update branches at once.
        /// </summary>
        public void DropTransportHere( Vector3 position, Vector3 normal )
        {
            if ( m_IsBeingTransported )
            {
                Translation = position;
                GameGlobals.g_Track.GetMazeIndicesFromLocation( out m_Tile, position, false );
                m_GrowthNormal = normal;
                m_TimeTillNextSpawn = 0.0f;

                GameGlobals.g_BiohazardMgr.AddInfestation( m_Tile.x, m_Tile.z );

                m_IsBeingTransported = false;
                m_WasTransported = true;
            }
        }

        /// <summary>
        /// Resets a pooled growth to one instance that rises out of the surface, moving from 20
        /// units against the normal to the growth origin while slerping from identity to the
        /// rotation LoadContent gave slot 0.
        /// </summary>
        public void Activate( Vector3 position, Vector3 normal, GameRaceTrack.TilePosition infestedTile, bool bBeingTransported )
        {
            // Reset
            Translation = position;
            m_GrowthNormal = normal;
            m_Age = 0.0f;
            m_ActiveInstances = 1;
            m_DeadInstances = 0;
            m_Tile = infestedTile;
            m_bWithering = false;
            m_bHatching = false;
            m_VanishingTimer = 0.0f;
            m_TimeTillNextSpawn = GameGlobals.g_Random.Next( c_MinSpawnTime, c_MaxSpawnTime );
            m_CurSpawnTotalTime = m_TimeTillNextSpawn;
            m_CurSpawnStartPos = normal * -20;
            m_CurSpawnEndPos = Vector3.Zero;
            m_CurSpawnStartRot = Quaternion.Identity;
            // This reads render data created in LoadContent, so Activate must not run before it.
            m_CurSpawnEndRot = Quaternion.CreateFromRotationMatrix(m_ModelRenderData[0].absBoneTransforms[0]);
            m_InstanceDead[0] = false;
            m_HatchingScale[0] = 1;
            m_IsBeingTransported = bBeingTransported;
            m_WasTransported = false;

            // Carried growths skip the grow-in animation, so this keeps slot 0 at the origin
            // instead of at a stale offset.
            m_Instances[0].Translation = Vector3.Zero;


            // Carried growths register their tile later, in DropTransportHere.
            if (!m_IsBeingTransported)
            {
                // First growth at this location
                GameGlobals.g_BiohazardMgr.AddInfestation( m_Tile.x, m_Tile.z );
            }

            InUse = true;
        }




        public override void Initialize()
        {
           m_Instances          = new Matrix[c_MaxInstances];
           m_VanishInstances    = new Matrix[c_MaxInstances];
           m_ModelRenderData    = new GameModelEntityRenderData[c_MaxInstances];
           m_InstanceDead       = new bool[c_MaxInstances];
           m_HatchingScale      = new float[c_MaxInstances];
           m_GrowthDeadModel.Initialize();

            // Do this after creating all instances
            int growthCount = s_AllGrowthsObjects.Count();
            // Only the last registered growth creates the shared audio manager and emitter, so
            // every growth must be constructed before that one initializes, and that must happen
            // before any LoadContent uses s_AudioInstances.
            if (this == s_AllGrowthsObjects[growthCount - 1])
            {
                s_AudioInstances = new AudioInstancesManager("Growth", 3);
                s_GrowthEmitter = new AudioEmitter();
            }

            base.Initialize();
        }

        public override void LoadContent()
        {
            base.LoadContent();

            // Each growth takes its own slot in the shared audio manager; Next(-5, 5) then gives
            // it a pitch from -5 to 4.
            m_AudioInstanceIndex = s_AudioInstances.AddInstance();

            // Grab a different pitch per growth (just for fun)
            s_AudioInstances.SetPitch(m_AudioInstanceIndex, GameGlobals.g_Random.Next(-5, 5));

            m_GrowthDeadModel.LoadContent();

            // This runs before the loop, which sizes each instance's bone array from the length of
            // m_RenderFillData's array.
            SetRenderData();
            for (int i = 0; i < m_Instances.Count(); ++i)
            {
                m_ModelRenderData[i] = new GameModelEntityRenderData();
                m_ModelRenderData[i].absBoneTransforms = new Matrix[((GameModelEntityRenderData)m_RenderFillData).absBoneTransforms.Count()];
                m_Instances[i] = Matrix.Identity;
                    
                // A random axis with components in [-1000, 1000), normalized, plus an angle in [0,
                // π), gives each slot a fixed random orientation, which becomes its end rotation
                // when that slot grows in.
                Vector3 RndAxis = new Vector3((float)GameGlobals.g_Random.Next(-1000, 1000),
                                              (float)GameGlobals.g_Random.Next(-1000, 1000),
                                              (float)GameGlobals.g_Random.Next(-1000, 1000));
                RndAxis.Normalize();
                float RndAngle = (float)GameGlobals.g_Random.NextDouble() * MathHelper.Pi;
                Matrix RndRotMatrix;
                Matrix.CreateFromAxisAngle(ref RndAxis, RndAngle, out RndRotMatrix);
                m_ModelRenderData[i].absBoneTransforms[0] = RndRotMatrix;

                // Offsets in [-20, 20) per axis; Activate and spawning overwrite the translation
                // of each slot they use.
                Vector3 TranslationFudge = new Vector3( (float)GameGlobals.g_Random.Next(-20, 20), 
                                                        (float)GameGlobals.g_Random.Next(-20, 20), 
                                                        (float)GameGlobals.g_Random.Next(-20, 20) );
                
                m_Instances[i].Translation = TranslationFudge;
            }
        }

        public override void UpdateEntity( float deltaMilliSeconds )
        {
            // The dead model and base update before the in-use check, so they run even for idle
            // pooled growths.
            m_GrowthDeadModel.UpdateEntity( deltaMilliSeconds );

            base.UpdateEntity( deltaMilliSeconds );

            if (m_bInUse == false)
            {
                return;
            }

            m_Age += deltaMilliSeconds;

            if (m_VanishingTimer != 0.0f)
            {
                // When the vanish timer runs out, the tile's infestation is removed and the growth
                // returns to the pool, skipping the rest of the update.
                m_VanishingTimer -= deltaMilliSeconds;
                if (m_VanishingTimer <= 0.0f)
                {
                    GameGlobals.g_BiohazardMgr.RemoveInfestation( m_Tile.x, m_Tile.z );
                    m_bInUse = false;
                    return;
                }
            }

            // The grow-in animation of the newest instance stops once the spawn timer reaches
            // zero, while withering, while carried, or if that instance has died.
            if (m_bWithering == false && m_IsBeingTransported == false && m_TimeTillNextSpawn > 0.0f && m_InstanceDead[m_ActiveInstances - 1] == false)
            {
                // Fraction of the spawn interval already elapsed: with a 2000 ms interval and 500
                // ms left, lerpVal is 0.75, so the instance is three quarters of the way from its
                // parent's position and rotation to its own.
                float lerpVal = 1.0f - (m_TimeTillNextSpawn / m_CurSpawnTotalTime);
                Quaternion tLerpedRot = Quaternion.Slerp(m_CurSpawnStartRot, m_CurSpawnEndRot, lerpVal);
                m_ModelRenderData[m_ActiveInstances - 1].absBoneTransforms[0] = Matrix.CreateFromQuaternion(tLerpedRot);

                Vector3 Translation = m_CurSpawnEndPos - m_CurSpawnStartPos;
                Translation *= lerpVal;
                Translation += m_CurSpawnStartPos;
                m_Instances[m_ActiveInstances - 1].Translation = Translation;
            }

            // The hatching scale grows by 1 per 2000 ms, so going from 1.01 to 5 takes about 7980
            // ms; instances at the cap are counted on every frame they stay there.
            int hatches = 0;
            for (int i = 0; i < m_ActiveInstances; ++i)
            {
                if (m_InstanceDead[i] == false && m_HatchingScale[i] > 1.0f)
                {
                    m_HatchingScale[i] += (deltaMilliSeconds / 2000);
                    if (m_HatchingScale[i] > c_MaxHatchingScale)
                    {
                        m_HatchingScale[i] = c_MaxHatchingScale;
                        ++hatches;
                    }
                }
            }

            // Five or more fully hatched instances make a hive. Hatching mode stops KillInstance
            // from scoring, clearing m_WasTransported lets the kills through, and killing every
            // slot starts the vanish timer. Dead instances are then skipped by the hatching loop,
            // so this fires only once.
            if (hatches > 4)
            {
                GameGlobals.g_BiohazardMgr.CreateHive(Translation, m_GrowthNormal);
                for (int i = 0; i < c_MaxInstances; ++i)
                {
                    m_WasTransported = false;
                    m_bHatching = true;
                    KillInstance(i);
                }
            }

            // While withering, one living instance is killed every 1000 to 2999 ms, newest first,
            // until KillInstance starts the vanish.
            if (m_bWithering == true)
            {
                m_TimeTillNextSpawn -= deltaMilliSeconds;
                if( m_TimeTillNextSpawn < 0.0f )
                {
	                m_TimeTillNextSpawn = GameGlobals.g_Random.Next( c_MinSpawnTime, c_MaxSpawnTime );

                    // Find a living instance to kill
                    for (int i = m_ActiveInstances - 1; i >= 0; --i)
                    {
                        if (m_InstanceDead[i] == false)
                        {
                            KillInstance(i);
                            return;
                        }
                    }
                }
            }
            else if( m_IsBeingTransported == false && m_ActiveInstances < c_MaxInstances )
            {
                m_TimeTillNextSpawn -= deltaMilliSeconds;
                if( m_TimeTillNextSpawn < 0.0f )
                {
	                m_TimeTillNextSpawn = GameGlobals.g_Random.Next( c_MinSpawnTime, c_MaxSpawnTime );	                
	                // Stored so the grow-in lerp can measure progress against the full interval.
	                m_CurSpawnTotalTime = m_TimeTillNextSpawn;

                    int         maxTries = 10;
                    int         spawnFromIndex;
                    float       randomRotation;
                    Matrix      rotForNormal;
                    Vector3     branchNormal;
                    Vector3     newLtwPos = Vector3.Zero;

                    // Up to 10 random attempts are made; if none finds a spot, nothing spawns
                    // until the next interval.
                    while (maxTries > 0)
                    {
                        --maxTries;

	                    // Pick random growth to branch from
	                    spawnFromIndex = GameGlobals.g_Random.Next(m_ActiveInstances);

	                    // Spawn new growth by rotating a direction randomly around the normal and then moving a distance along it
	                    randomRotation = (float)GameGlobals.g_Random.NextDouble() * MathHelper.Pi * 2;
	                    // Cycling the normal's components (X, Y, Z to Z, X, Y) gives a second
	                    // direction, which is spun by a random angle about the normal. For a
	                    // normal of (0, 1, 0) that direction is (0, 0, 1), so the branch sweeps
	                    // the plane of the surface.
	                    rotForNormal = Matrix.CreateFromAxisAngle(m_GrowthNormal, randomRotation);
	                    branchNormal = Vector3.Zero;
	                    branchNormal.X = m_GrowthNormal.Z;
	                    branchNormal.Y = m_GrowthNormal.X;
	                    branchNormal.Z = m_GrowthNormal.Y;
	                    branchNormal = Vector3.Transform( branchNormal, rotForNormal );
			            branchNormal.Normalize();


		                // Branch length is uniform in [7, 15).
		                float distance  = (float)GameGlobals.g_Random.NextDouble() * (c_MaxBranchDist - c_MinBranchDist) + c_MinBranchDist;
                        branchNormal *= distance;

                        // World pos where new growth will spawn
                        newLtwPos =  m_Instances[spawnFromIndex].Translation + branchNormal;
	                    // Smallest distance from the candidate to any active instance, starting at
	                    // 1000; the candidate is kept only if this exceeds 7, so instances never
	                    // sit closer together than the minimum branch length.
	                    float closestAllowedToUs = 1000;
	                    for (int i = 0; i < m_ActiveInstances; ++i)
	                    {
		                    float dist = (m_Instances[i].Translation - newLtwPos).Length();
		                    if (dist < closestAllowedToUs)
		                    {
			                    closestAllowedToUs = dist;
		                    }
	                    }

                        // Valid spawn position
	                    if (closestAllowedToUs > c_MinBranchDist )
	                    {
                            // Picking a dead parent abandons this interval's spawn rather than
                            // retrying.
                            if (m_InstanceDead[spawnFromIndex])
                                break;

		                    // Setup new Growth
		                    m_CurSpawnStartPos = m_Instances[spawnFromIndex].Translation;
		                    m_CurSpawnEndPos = newLtwPos;

                            // The new slot animates from its parent's position and rotation to its
                            // own pre-randomized rotation, so its bone is set to the parent's
                            // rotation now and the first frame starts there.
                            m_CurSpawnStartRot = Quaternion.CreateFromRotationMatrix(m_ModelRenderData[spawnFromIndex].absBoneTransforms[0]);
                            m_CurSpawnEndRot = Quaternion.CreateFromRotationMatrix(m_ModelRenderData[m_ActiveInstances].absBoneTransforms[0]);
                            m_ModelRenderData[m_ActiveInstances].absBoneTransforms[0] = m_ModelRenderData[spawnFromIndex].absBoneTransforms[0];
                            m_Instances[m_ActiveInstances].Translation = m_CurSpawnStartPos;
		                    m_InstanceDead[m_ActiveInstances] = false;
                            m_HatchingScale[m_ActiveInstances] = 1;
		                    // The increment makes this the newest instance, which the grow-in
		                    // block at the top animates on the following frames.
		                    ++m_ActiveInstances;
		                    break;
	                    }
                    }
                }
            }
        }

        public override void PostRenderProcessing()
        {
            if( m_IsBeingTransported )
            {
                // Attach growth to the transport bone of the player vehicle
                if (s_TransportBoneIndex < 0)
                {
                    // Looked up once and shared by all growths, since every carried growth rides
                    // the same player vehicle.
                    s_TransportBoneIndex = GameGlobals.g_World.GetPlayerVehicle().GetBoneIndex("TransportDummy");
                }

                // The bone's absolute transform times the vehicle's world transform places the
                // growth on that bone in world space each frame.
                Matrix transportTransform = GameGlobals.g_World.GetPlayerVehicle().GetCurrAbsoluteBoneTransform( s_TransportBoneIndex ) * GameGlobals.g_World.GetPlayerVehicle().Transform;
                                
                Transform = transportTransform;
            }

            base.PostRenderProcessing();
        }

        public override void SetRenderData()
        {
            // Copies the update-side state into the fill buffer that becomes the render thread's
            // clone; only active instances are copied, and the draw code reads no further than
            // that.
            GrowthRenderData renderData = (GrowthRenderData)m_RenderFillData;

            renderData.bInUse = m_bInUse;
            renderData.vanishingTimer = m_VanishingTimer;
            renderData.bHatching = m_bHatching;

            renderData.activeInstances = m_ActiveInstances;
            for (int i = 0; i < renderData.activeInstances; ++i)
            {
                renderData.bInstanceDead[i] = m_InstanceDead[i];
                renderData.hatchingScale[i] = m_HatchingScale[i];
                renderData.instances[i] = m_Instances[i];
            }

            // Set GrowthDeadModel render data
            m_GrowthDeadModel.SetRenderData();
 
            base.SetRenderData();
        }

        public override void CloneRenderData()
        {
            // The dead model's render data is cloned in step with this one, so the batch draw sees
            // matching snapshots.
            m_GrowthDeadModel.CloneRenderData();
            base.CloneRenderData();
        }

        public override void ThreadDraw( float deltaMilliSeconds, RenderMode renderMode)
        {
            GrowthRenderData renderData = (GrowthRenderData)GetActiveRenderDataClone();

            // Grab the last one for doing a batch drawing (all growth objects have all rendered instances of all growths)
            int growthCount = s_AllGrowthsObjects.Count();
            // Every growth fetches its clone, but only the last registered growth draws; it reads
            // every growth's clone and emits all their instances in one batch per pass.
            if (this == s_AllGrowthsObjects[growthCount - 1])
            {
                GameModelEntityRenderData deadGrowthRenderData = (GameModelEntityRenderData)m_GrowthDeadModel.GetActiveRenderDataClone();
                GameRaceTrackRenderData trackRenderData = (GameRaceTrackRenderData)GameGlobals.g_Track.GetActiveRenderDataClone();

                // Pass 0 draws living instances, plus every instance of a hatching growth, with
                // the growth model; pass 1 draws dead instances of non-hatching growths with the
                // dead model.
                for (uint renderPass = 0; renderPass < 2; ++renderPass)
                {
                    // Indexes into the total render instance parameter arrays
                    int instanceRenderCount = 0;

                    // Find instances that should be drawn
                    for (int growthIndex = 0; growthIndex < growthCount; ++growthIndex)
                    {
                        Growth growthObj = s_AllGrowthsObjects[growthIndex];
                        GrowthRenderData currGrowthRenderData = (GrowthRenderData)growthObj.GetActiveRenderDataClone();

                        // Skip drawing if this instance in unused
                        if (currGrowthRenderData.bInUse == false)
                            continue;

                        // See if this instance is visible - if it's not then there's no
                        // need to examine all the instances
                        GameRaceTrack.TilePosition mazePos;
                        // Visibility is decided per growth from the maze tile under its origin, so
                        // a hidden tile skips all of that growth's instances.
                        GameGlobals.g_Track.GetMazeIndicesFromLocation(out mazePos, currGrowthRenderData.transform.Translation, true);
                        if (trackRenderData.mazeData[mazePos.x, mazePos.z].bVisible == false)
                            continue;

                        float curVolumeScale = 0.0f;
                        for (int i = 0; i < currGrowthRenderData.activeInstances; ++i)
                        {
                            // Draw living and just converted growth in the first pass - then, only draw dead growth in the second pass                        
                            // (Hatching makes the static growth appear live and partially converted)
                            if ((renderPass == 0 && (currGrowthRenderData.bHatching == true || currGrowthRenderData.bInstanceDead[i] == false)) ||
                                (renderPass == 1 && (currGrowthRenderData.bInstanceDead[i] == true && currGrowthRenderData.bHatching == false)))
                            {                            
                                // Gradually scale down as this instance vanishes
                                float tScale = currGrowthRenderData.hatchingScale[i];
                                // With 1500 ms of 3000 left, an idle instance draws at scale 0.5
                                // and a fully hatched one at 2.5.
                                if (currGrowthRenderData.vanishingTimer > 0.0f)
                                {
                                    // Scale gradually down to zero
                                    tScale *= (currGrowthRenderData.vanishingTimer / c_VanishingTime);
                                }

                                // Use the max visible hatching scale for sound
                                if (tScale > curVolumeScale)
                                    curVolumeScale = tScale;


                                // Scale instance
                                Matrix scaleMat = Matrix.CreateScale(tScale);

                                // Add instance to all instance arrays
                                s_RenderInstanceTransforms[instanceRenderCount] = scaleMat * currGrowthRenderData.instances[i] * currGrowthRenderData.transform;
                                // Render data comes from the growth object itself and stays
                                // index-aligned with the transforms array.
                                s_AllModelRenderData[instanceRenderCount] = growthObj.m_ModelRenderData[i];

                                ++instanceRenderCount;
                            }
                        }

                        // Written only when something was drawn, so hidden or unused growths keep
                        // their last volume scale.
                        if (curVolumeScale > 0.0f)
                            growthObj.m_VolumeScale = curVolumeScale;
                    }

                    // The batch matrices already include each growth's transform, so the drawing
                    // entity's transform is set to identity for the call and restored afterwards.
                    if( renderPass == 0 )
                    {
                        // Draw living and hatching growth batch
                        Matrix oldTransform = renderData.transform;
                        renderData.transform = Matrix.Identity;
                        ThreadDraw(renderMode, s_RenderInstanceTransforms, instanceRenderCount, s_AllModelRenderData);
                        renderData.transform = oldTransform;
                    }
                    else
                    {
                        // Draw dead growth batch
                        Matrix oldDeadTransform = deadGrowthRenderData.transform;
                        deadGrowthRenderData.transform = Matrix.Identity;
                        m_GrowthDeadModel.ThreadDraw(renderMode, s_RenderInstanceTransforms, instanceRenderCount, s_AllModelRenderData);
                        deadGrowthRenderData.transform = oldDeadTransform;
                    }
                }
            }
        }

        public override void UpdateAudio(float deltaMilliSeconds)
        {
            if (m_bInUse)
            {
                s_AudioInstances.PlayInstance(m_AudioInstanceIndex, Transform);
                // A bigger visible growth gets a smaller modifier: scale 5 gives 0.6, the initial
                // 1 gives 3, and 0.5 gives 6.
                s_AudioInstances.SetDistanceModifier(m_AudioInstanceIndex, 3.0f / m_VolumeScale);
            }
            else
            {
                // Stop instance
                s_AudioInstances.StopInstance(m_AudioInstanceIndex);
            }        

            // This growth is done - update all audio instances and play some new cues, if neccessary
            int growthCount = s_AllGrowthsObjects.Count();
            // Only the last registered growth advances the shared audio manager.
            if (this == s_AllGrowthsObjects[growthCount - 1])
            {
                s_AudioInstances.UpdateAudio(deltaMilliSeconds);
            }

            base.UpdateAudio(deltaMilliSeconds);
        }

    }
}
