/*
 * Moves computer-controlled vehicles along a curve through a rolling buffer of ten target points
 * from the navigation code, and handles their damage, crash, shrink-out, drawing and engine sound.
 * The constructor groups vehicles of the same name into a static per-model record; whichever
 * member is last in that group's list acts as its manager, owning the shared audio manager,
 * drawing every visible member in one instanced call and updating the group's audio. UpdateEntity
 * advances a factor along the current segment, refills the buffer when the index reaches 8, and
 * rebuilds it from the current position when a closed gate or the player's tile lies ahead.
 * LoadContent adds an audio instance to the manager created in Initialize, so Initialize must
 * first have run on the instance that is last in its group.
 */
using System;
using System.Collections.Generic;
using MazeRace.Utilities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Storage;

namespace MazeRace
{
    public class GameAIVehicle : GameVehicle
    {
        //***Constants***//
        private const float c_MinSpeedFactor = 0.3f;
        /// <summary>
        /// Size of both target buffers; after a rebuild, slots 0 and 1 carry the previous segment's
        /// points and slots 2 to 9 are new.
        /// </summary>
        private const int c_SplineIndexCount = 10;
        /// <summary>
        /// Milliseconds for which spline advancement is halted after a collision.
        /// </summary>
        private const float c_CollisionStopTime = 1000.0f;
        /// <summary>
        /// Length in milliseconds of the shrink effect; also the divisor that turns the remaining
        /// time into a scale.
        /// </summary>
        private const float c_DestroyEffectTime = 2000.0f;
        //***Instance Data***//
        
        //Control Data
        protected float m_Health = 1.0f;
        private bool m_Active;
        private bool m_Crashing;
        private bool m_Destroying;
        private GameParticles m_Particles;
        /// <summary>
        /// Passed by ref to the navigation code, which may change it.
        /// </summary>
        private bool m_bAmbientDirection;
        /// <summary>
        /// Accumulated active time in milliseconds; spline advancement only happens while it is
        /// above zero.
        /// </summary>
        private float m_StartDelay;
        /// <summary>
        /// When false, a move into a tile separated by a closed gate triggers a rebuild of the
        /// path.
        /// </summary>
        protected bool m_bCanPassClosedGates = true;
        //Physics Data 
        private GameModelEntity.AILocationData[] m_SplineTargetsAI = new GameModelEntity.AILocationData[c_SplineIndexCount];
        private Vector3[] m_SplineTargetsPos = new Vector3[c_SplineIndexCount];
        /// <summary>
        /// Slot of the point where the current segment starts; rebuilds reset it to 1 and
        /// UpdateEntity rebuilds once it reaches 8.
        /// </summary>
        private int m_SplineIndex;
        /// <summary>
        /// Progress from 0 to 1 along the current segment; the overflow past 1 carries into the
        /// next segment.
        /// </summary>
        private float m_SplineFactor;
        /// <summary>
        /// Random per-vehicle factors set in the constructor, 0.3 to 0.999 for speed and 0.6 to
        /// 0.999 for turning.
        /// </summary>
        private float m_SpeedPerformanceFactor = 1.0f;
        private float m_TurnPerformanceFactor = 1.0f;
        private float m_LastAngle;
        /// <summary>
        /// Change in heading over the last frame, used to slow advancement through turns.
        /// </summary>
        private float m_SplineTurnAngle;
        private float m_AngularVelocity;
        private Vector3 m_LinearVelocity = Vector3.Zero;
        /// <summary>
        /// Highest speed this vehicle has reached, in units per millisecond; starts at the shared
        /// minimum.
        /// </summary>
        private float m_MaxSpeed = s_AIMinSpeed;
        /// <summary>
        /// Random factor in -0.5 to 0.499 for racers; zero means it has not been rolled yet.
        /// </summary>
        private float m_RacerVerticalOffsetFactor;
        private bool m_bSmokeTrailEnabled;
        /// <summary>
        /// Chord length of the current segment, used to turn elapsed milliseconds into factor
        /// progress; rebuilds reset it to 1000.
        /// </summary>
        private float m_SplineSegmentDistance = 1000.0f;
        private float m_CollisionStopTimer;
        private float m_DestroyEffectTimer;
        protected bool m_bWantsToAvoidPlayer;
        /// <summary>
        /// Small random tilt of up to 1/30 radian per axis, multiplied into m_CrashRotationMatrix
        /// every crashing frame so the spin accumulates.
        /// </summary>
        private Matrix m_CrashOffsetMatrix = Matrix.CreateFromYawPitchRoll((float)GameGlobals.g_Random.NextDouble() / 30.0f, (float)GameGlobals.g_Random.NextDouble() / 30.0f, (float)GameGlobals.g_Random.NextDouble() / 30.0f);
        private Matrix m_CrashRotationMatrix = Matrix.Identity;
        private GameModelEntity m_CollisionProbe;
        //Render Data
        private static float s_AIMaxSpeed = 1.0f;
        private static float s_AIMinSpeed = s_AIMaxSpeed * c_MinSpeedFactor;

        //Behavior Data
        private static List<PerModelTypeData> s_PerModelTypeData = new List<PerModelTypeData>();
        protected class PerModelTypeData
        {
            public List<GameAIVehicle> vehiclesOfThisType;
            public MazeRace.Utilities.AudioInstancesManager audioManagerForThisType;
        };
        protected PerModelTypeData m_MyModelTypeDataReference;
        protected int m_AudioInstanceIndex;
        //Memory pool for render calc's to not go nuts
        private static Matrix[] s_RenderMatrices = new Matrix[34];
        private static GameModelEntityRenderData[] s_RenderInstanceData = new GameModelEntityRenderData[34];

        //***Construction***//
        public GameAIVehicle(string name, string filename)
            : base(name, filename)
        {
            DrawPriority = DrawPriorityFlags.DistantWorld;
            MakeAmbient();
            // Next(300, 1000) yields 300 to 999, so the factor lies in 0.3 to 0.999.
            m_SpeedPerformanceFactor = (GameGlobals.g_Random.Next(300, 1000) / 1000.0f);
            m_TurnPerformanceFactor = (GameGlobals.g_Random.Next(600, 1000) / 1000.0f);
            m_bAmbientDirection = (GameGlobals.g_Random.Next(2) == 0) ? true : false;

            m_Particles = new GameParticles("AIVehicleParticles", GameParticles.ParticleType.ProjectileTrail);
            m_CollisionProbe = new GameModelEntity("CollisionProbe", "Biohazard\\CollisionProbe");


            // A group is found by comparing this vehicle's name with the first member of each
            // existing group.
            bool bAlreadyHaveThisOneRegistered = false;
            for (int i = 0; i < s_PerModelTypeData.Count; i++)
            {
                PerModelTypeData perModelRef = s_PerModelTypeData[i];
                if (GetName().Equals(perModelRef.vehiclesOfThisType[0].GetName()))
                {
                    m_MyModelTypeDataReference = perModelRef;
                   perModelRef.vehiclesOfThisType.Add(this);
                    bAlreadyHaveThisOneRegistered = true;
                    break;
                }
            }
            if (!bAlreadyHaveThisOneRegistered)
            {
                PerModelTypeData newModelRef = new PerModelTypeData();
                newModelRef.vehiclesOfThisType = new List<GameAIVehicle>();
                m_MyModelTypeDataReference = newModelRef;
                newModelRef.vehiclesOfThisType.Add(this);
                s_PerModelTypeData.Add(newModelRef);
            }

            CollisionEnabled = false; //AI's dont dynamically react to collisions.
        }

        //***Properties***//
        public bool Active
        {
            get { return m_Active; }
            set 
            { 
                // Any change of activity also clears the crash and shrink state.
                m_Active = value;
                m_Crashing = false;
                m_Destroying = false;
                m_DestroyEffectTimer = 0.0f; 
            }
        }
        /// <summary>
        /// Multiplies spline advancement, so it scales travel speed directly.
        /// </summary>
        private float m_Difficulty = GameStatus.GetAmbientDefaultDifficulty();

        public float Difficulty
        {
            get { return m_Difficulty; }
            set { m_Difficulty = value; }
        }

        //***Methods***//
        public void MakeAmbient()
        {
            m_VehicleType = VehicleType.Ambient_AI;
        }
        /// <summary>
        /// Scores and enters the crashing state only on the first hit that brings health to zero or
        /// below; further damage while crashing or shrinking changes nothing else.
        /// </summary>
        public virtual void TakeDamage(float damage)
        {
            m_Health -= damage;

            if (m_Health <= 0)
            {
                if (!m_Crashing && !m_Destroying)
                {
                    GameGlobals.g_GameStatus.ScoreAIDestruction(this, Translation);

                    m_Crashing = true;
                    m_CrashRotationMatrix = Matrix.Identity;
                }
            }
        }
        /// <summary>
        /// Starts the shrink timer; UpdateEntity deactivates the vehicle when it runs out.
        /// </summary>
        public virtual void Destroy()
        {
            m_DestroyEffectTimer = c_DestroyEffectTime;
            m_Crashing = false;
            m_Destroying = true;
        }
        public void SetRandomStartingLocation()
        {
            SetStartingLocation(GameGlobals.g_Track.GetRandomAIStartPosition());
        }
       
        /// <summary>
        /// Resets health and builds a fresh path starting from the new position.
        /// </summary>
        public void SetStartingLocation(Vector3 location)
        {
            Translation = location;
            m_Health = 1.0f;
            BuildSplineTargetArray(true);
        }

        public void EnableSmokeTrail()
        {
            m_bSmokeTrailEnabled = true;
        }
        /// <summary>
        /// Fills slots 2 to 9 by asking navigation for the next location in each next tile,
        /// offsetting each one with ApplyTrafficRulesToNewTravelTarget. Slots 0 and 1 copy the
        /// points at m_SplineIndex - 1 and m_SplineIndex, so the new curve continues from the
        /// segment just finished. UpdateEntity calls this at index 8, which copies slots 7 and 8.
        /// </summary>
        private void BuildSplineTargetArray(Boolean bInitialize)
        {
            GameModelEntity.AILocationData newLoc;
            // On initialize, slots 7 and 8 both hold the current position and index 8 is chosen,
            // so the copy below makes the vehicle's own position both the lead-in and the start
            // point.
            if (bInitialize == true)
            {
                newLoc = GameAINavigation.GetNearestAILocation(Translation);
                m_SplineTargetsAI[7] = newLoc;
                m_SplineTargetsAI[8] = newLoc;

                m_SplineTargetsPos[7] = Translation;
                m_SplineTargetsPos[8] = Translation;
                m_SplineIndex = 8;
            }

            Vector3 lastTravelTo = Translation;
            GameRaceTrack.TilePosition tilepos = new GameRaceTrack.TilePosition();
            tilepos.x = 0;
            tilepos.z = 0;
            Vector3 oldPos = Vector3.Zero;
            oldPos = Translation;

            Vector3 prevLoc;
            float newRadius;
            GameModelEntity.AILocationData newLocAI;
            Vector3 travelDirection;
            Matrix aiWorld;

            aiWorld = Transform;
            // Transform is built by rotating about Y by atan2(x, z) of the movement direction,
            // which maps +Z (Backward) onto the heading, so Backward is the direction of travel.
            tilepos = GameAINavigation.GetNextTile(aiWorld.Translation, Transform.Backward, m_bCanPassClosedGates, m_bWantsToAvoidPlayer, ref m_bAmbientDirection);

            m_SplineTargetsAI[0] = m_SplineTargetsAI[m_SplineIndex - 1];
            m_SplineTargetsAI[1] = m_SplineTargetsAI[m_SplineIndex];

            m_SplineTargetsPos[0] = m_SplineTargetsPos[m_SplineIndex - 1];
            m_SplineTargetsPos[1] = m_SplineTargetsPos[m_SplineIndex];

            oldPos = Translation;
            for (int i = 2; i < c_SplineIndexCount; i++)
            {
                newLocAI = GameAINavigation.GetNextLocation(out newRadius, lastTravelTo, tilepos);
                //quick fix for problems with lookups
                if (m_SplineTargetsAI[i - 2] == newLocAI)
                {
                    // A lookup that returns the location two slots back would make the path double
                    // back, so the previous location is repeated instead.
                    newLocAI = m_SplineTargetsAI[i - 1];
                }
                m_SplineTargetsAI[i] = newLocAI;


                //apply traffic rules to new target position
                prevLoc = lastTravelTo;
                lastTravelTo = ApplyTrafficRulesToNewTravelTarget(newLocAI, oldPos);
                travelDirection = lastTravelTo - prevLoc;
                // A near-zero direction would not normalize, so the vehicle's transform supplies a
                // fallback.
                if (travelDirection.Length() < 1.0f)
                {
                    travelDirection = Transform.Forward;
                }
                travelDirection.Normalize();
                tilepos = GameAINavigation.GetNextTile(lastTravelTo, travelDirection, m_bCanPassClosedGates, m_bWantsToAvoidPlayer, ref m_bAmbientDirection);

                m_SplineTargetsPos[i] = lastTravelTo;
                oldPos = lastTravelTo;
            }

            // Index 1 makes the next segment run from slot 1 to slot 2, with slot 0 as the lead-in
            // point.
            m_SplineIndex = 1;
            m_SplineFactor = 0;
            m_SplineSegmentDistance = 1000.0f;
        }

        /// <summary>
        /// Offsets the location's centre sideways and vertically within its scale. Example: scale
        /// (4, 2, 6) gives a sideways spread of (4 + 6) / 2 / 2 = 2.5 times a random 0.5 to 0.799,
        /// so 1.25 to 2.0, and a vertical spread of 2 * 0.75 = 1.5.
        /// </summary>
        private Vector3 ApplyTrafficRulesToNewTravelTarget(GameModelEntity.AILocationData aiLoc, Vector3 fromPosition)
        {
            //default behaviour
            float spreadHorizontal = aiLoc.scale.Y;
            float spreadLateral = (aiLoc.scale.X + aiLoc.scale.Z) / 2.0f;
            spreadLateral /= 2.0f;
            spreadLateral *= ((float)GameGlobals.g_Random.Next(500, 800) / 1000.0f);
            spreadHorizontal *= 0.75f;

            Vector3 directionVector = aiLoc.position - fromPosition;
            if (directionVector.Length() < 1.0f)
            {
                directionVector = Transform.Forward;
            }

            directionVector.Normalize();
            // The sideways spread is never negative and is applied along direction cross up, so
            // targets always shift to the same side of the travel direction.
            Vector3 rightDirectionVector = Vector3.Cross(directionVector, Matrix.Identity.Up);
            rightDirectionVector.Normalize();
            rightDirectionVector *= spreadLateral;

            //for initialization when the max speed is still probably 0, assume it will 
            //be equal to the "minimum speed" calculated for the AI class - which is probably 
            //set to a sane speed, since all AI classes are probably the same
            if (m_MaxSpeed < s_AIMinSpeed)
            {
                m_MaxSpeed = s_AIMinSpeed;
            }
            
            //default case for the following vertical random offset calculations
            float speedRatio = (m_MaxSpeed - s_AIMinSpeed) / (s_AIMaxSpeed - s_AIMinSpeed) - 0.5f;

            if (m_VehicleType == VehicleType.Racer_AI)
            {
                // Racers instead take a random height, re-rolled when unset or on about one call
                // in twenty.
                if (m_RacerVerticalOffsetFactor == 0.0f || GameGlobals.g_Random.Next(20) == 0)
                {
                    m_RacerVerticalOffsetFactor = GameGlobals.g_Random.Next(-500, 500) / 1000.0f;
                }
                speedRatio = m_RacerVerticalOffsetFactor;
            }


            speedRatio *= spreadHorizontal;

            Vector3 verticalVector = Matrix.Identity.Up * speedRatio;
            Vector3 newTarget = aiLoc.position;
            newTarget += rightDirectionVector;
            newTarget += verticalVector;

            return newTarget;
        }

        //***Inherited Methods***//
        public override void Initialize()
        {
            // Only the instance that is last in its group at this moment creates the group's
            // shared audio manager.
            if(ThisInstanceIsModelTypeManager()==true)
            m_MyModelTypeDataReference.audioManagerForThisType = new AudioInstancesManager("AmbientEngine", 3);
            m_Particles.Initialize();
            m_CollisionProbe.Initialize();
            base.Initialize();
        }

        public override void LoadContent()
        {
            m_AudioInstanceIndex = m_MyModelTypeDataReference.audioManagerForThisType.AddInstance();
            // Gives each vehicle a random pitch from -10 to 9 within the shared manager.
            m_MyModelTypeDataReference.audioManagerForThisType.SetPitch(m_AudioInstanceIndex, GameGlobals.g_Random.Next(-10, 10));
            m_Particles.LoadContent();
            m_CollisionProbe.LoadContent();
            base.LoadContent();
        }
       
        public override void UpdateControlData(float deltaMilliSeconds)
        {
            if(!Active)
            {
                return;
            }
            base.UpdateControlData(deltaMilliSeconds);
        }
        /// <summary>
        /// True only when the move crosses into a different tile and that tile is the player's.
        /// </summary>
        private bool CheckIfEnteringPlayerTile(Vector3 Old, Vector3 New)
        {
            GameRaceTrack.TilePosition OldPos, NewPos;
            GameGlobals.g_Track.GetMazeIndicesFromLocation(out OldPos, Old, false);
            GameGlobals.g_Track.GetMazeIndicesFromLocation(out NewPos, New, false);

            if (OldPos.x == NewPos.x && OldPos.z == NewPos.z)
            {
                return false;
            }

            GameRaceTrack.TilePosition PlayerPos;
            GameGlobals.g_Track.GetMazeIndicesFromLocation(out PlayerPos, GameGlobals.g_World.GetPlayerVehicle().Translation, false);
            if (NewPos.x == PlayerPos.x && NewPos.z == PlayerPos.z)
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// False when the move stays in one tile or neither tile's gate is closed; otherwise
        /// navigation decides whether a closed gate lies between the tiles.
        /// </summary>
        private bool CheckIfCollidingWithClosedGate(Vector3 Old, Vector3 New)
        {
            GameRaceTrack.TilePosition OldPos, NewPos;
            GameGlobals.g_Track.GetMazeIndicesFromLocation(out OldPos, Old, false);
            GameGlobals.g_Track.GetMazeIndicesFromLocation(out NewPos, New, false);

            if (OldPos.x == NewPos.x && OldPos.z == NewPos.z)
            {
                return false;
            }

            GameRaceTrack.MazeInfo[,] mazeData =GameGlobals.g_Track.GetMazeData();
            if (GameGlobals.g_Track.IsGateClosed(mazeData[OldPos.x, OldPos.z].m_Gate) == false 
                && GameGlobals.g_Track.IsGateClosed(mazeData[NewPos.x, NewPos.z].m_Gate) == false)
            {
                return false;
            }
            return GameAINavigation.AreTilesSeperatedByClosedGate(OldPos.x, OldPos.z, NewPos.x, NewPos.z);
        }

        public override void UpdateEntity(float deltaMilliSeconds)
        {
            if(!Active)
            {
                return;
            }

            // The collision timer keeps falling below zero after it expires, and advancement
            // requires it to be negative.
            m_CollisionStopTimer -= deltaMilliSeconds;
            m_StartDelay += deltaMilliSeconds;

            if (m_DestroyEffectTimer > 0.0f)
            {
                m_DestroyEffectTimer -= deltaMilliSeconds;
                if (m_DestroyEffectTimer <= 0.0f)
                {
                    m_DestroyEffectTimer = 0.0f;
                    m_Destroying = false;
                    // The Active setter also clears the crash and shrink flags.
                    Active = false;
                    return;
                }
            }


            // Sharper turns slow advancement. Example: a turn of 0.01 rad over 16 ms with turn
            // factor 0.8 gives 0.01 / 16 * 1600 = 1.0, clamped to 0.8, so the vehicle advances at
            // 0.2 of its normal rate.
            float turnDamping = Math.Abs(m_SplineTurnAngle) / deltaMilliSeconds * (2000.0f * m_TurnPerformanceFactor);
            if (turnDamping > 0.8f) turnDamping = 0.8f;
            float splineDamping = 1.0f - turnDamping;
            
            if (m_StartDelay > 0.0f && m_CollisionStopTimer < 0.0f)
            {
                // Dividing by the segment length keeps the speed per millisecond roughly constant
                // at speedFactor / 2 * damping * difficulty. Example: 16 ms on a 200-unit segment
                // with speed factor 0.6 adds 16 / 200 * 0.3 = 0.024.
                m_SplineFactor += deltaMilliSeconds / m_SplineSegmentDistance * (m_SpeedPerformanceFactor / 2) * splineDamping * m_Difficulty;
            }
           
            //accept a new segment of the spline every time the length factor reaches 1.0f;
            if (m_SplineFactor > 1.0f)
            {
                m_SplineFactor -= 1.0f;
                m_SplineIndex++;
                // At index 8 only slots 7 to 9 remain ahead, so the buffer is refilled, which
                // shifts slots 7 and 8 down to 0 and 1.
                if (m_SplineIndex >= 8)
                {
                   BuildSplineTargetArray(false);
                }
            }



            // Four consecutive points shape the curve; indices past the end fall back to the last
            // slot.
            Vector3 prevTarget = (m_SplineIndex-1) < 0? Translation: m_SplineTargetsPos[m_SplineIndex - 1];
            Vector3 thisTarget = (m_SplineIndex) < 0 ? Translation : m_SplineTargetsPos[m_SplineIndex];
            Vector3 nextTarget = (m_SplineIndex + 1) >= c_SplineIndexCount ? m_SplineTargetsPos[c_SplineIndexCount - 1] : m_SplineTargetsPos[m_SplineIndex + 1];
            Vector3 lastTarget = (m_SplineIndex + 2) >= c_SplineIndexCount ? m_SplineTargetsPos[c_SplineIndexCount - 1] : m_SplineTargetsPos[m_SplineIndex + 2];
            m_SplineSegmentDistance = (nextTarget - thisTarget).Length();

            Vector3 oldPosition = Translation;
            // Position at m_SplineFactor on the curve defined by the four points.
            Vector3 newPosition = Spline.Interpolate(m_SplineFactor, prevTarget, thisTarget, nextTarget, lastTarget);
            if (m_Crashing)
            {
               // A crashing vehicle keeps its spline XZ but sinks deltaMs / 15 units per frame,
               // about 1.07 units at 16 ms.
               newPosition.Y = oldPosition.Y - deltaMilliSeconds/15.0f;
               m_CrashRotationMatrix *= m_CrashOffsetMatrix;
            }
            if (m_Destroying)
            {
                newPosition = oldPosition;
            }
            if (m_bCanPassClosedGates == false)
            {
                if (CheckIfCollidingWithClosedGate(Translation, newPosition))
                {
                    // A fresh path from the current position replaces the blocked one, and this
                    // frame's movement is skipped while the base update still runs.
                    BuildSplineTargetArray(true);
                    base.UpdateEntity(deltaMilliSeconds);
                    return;
                }
            }
            //Ensure the AI's are avoiding the player if it's initialized to behave that way
            if (m_bWantsToAvoidPlayer == true)
            {
                if (CheckIfEnteringPlayerTile(Translation, newPosition))
                {
                    BuildSplineTargetArray(true);
                    base.UpdateEntity(deltaMilliSeconds);
                    return;
                }
            }
            // Looks ahead about one unit along the segment to get the heading. Example: factor
            // 0.995 on a 100-unit segment gives 1.005; the overshoot 0.005 shifts the sample back
            // to 0.99, and the heading runs from 0.99 to 1.0, inside the segment.
            float turnStep = m_SplineFactor + (1.0f / m_SplineSegmentDistance);
            Vector3 newStepPos = newPosition;

            Vector3 newStepTarget = Spline.Interpolate(turnStep, prevTarget, thisTarget, nextTarget, lastTarget);
            if (turnStep > 1.0f)
            {

                float segment2factor =  turnStep - 1.0f;
                float segment1factor = m_SplineFactor - segment2factor;
                newStepPos = Spline.Interpolate(segment1factor, prevTarget, thisTarget, nextTarget, lastTarget);
                newStepTarget = Spline.Interpolate(1.0f, prevTarget, thisTarget, nextTarget, lastTarget);
            }
            Vector3 moveVector = newStepTarget - newStepPos;
            // Flattening the vector keeps the heading a pure yaw.
            moveVector.Y = 0.0f;
            moveVector.Normalize();

            float angle = (float)Math.Atan2(moveVector.X, moveVector.Z);
            
            // Velocity is in units per millisecond, the unit used by m_MaxSpeed and the shared
            // speed range.
            m_LinearVelocity = newPosition - Translation;
            m_LinearVelocity /= (deltaMilliSeconds);
            Transform = Matrix.CreateRotationY(angle); 

            Translation = newPosition;
            // Kept for the next frame's turn damping.
            m_SplineTurnAngle = angle - m_LastAngle;
            m_LastAngle = angle;

            // The smoothed angular velocity moves toward the measured one by at most deltaMs /
            // 100000 per frame and is clamped to ±0.3926991 rad per ms.
            float angularVelocity = m_SplineTurnAngle / deltaMilliSeconds;
            if (angularVelocity > m_AngularVelocity)
            {
                m_AngularVelocity += (deltaMilliSeconds / 100000.0f);
                if (m_AngularVelocity > angularVelocity) m_AngularVelocity = angularVelocity;
                if (m_AngularVelocity > 0.3926991f) m_AngularVelocity = 0.3926991f;
            } else
            {
                m_AngularVelocity -= (deltaMilliSeconds / 100000.0f);
                if(m_AngularVelocity < angularVelocity) m_AngularVelocity = angularVelocity;
                if (m_AngularVelocity < -0.3926991f) m_AngularVelocity = -0.3926991f;
            }
            
            float currentSpeed = m_LinearVelocity.Length();
            // Raising this vehicle's peak can raise the shared max and min. Example: an observed
            // speed of 1.5 sets the max to 1.5 and the min to 0.45, which changes the vertical
            // offsets of every vehicle.
            if (currentSpeed > m_MaxSpeed)
            {
                m_MaxSpeed = currentSpeed;
                if (m_MaxSpeed > s_AIMaxSpeed)
                {
                    s_AIMaxSpeed = m_MaxSpeed;
                    s_AIMinSpeed = s_AIMaxSpeed * c_MinSpeedFactor;
                }
            }
            base.UpdateEntity(deltaMilliSeconds);
        }

        //***Physics Methods***//
        public override Vector3 GetAppliedLinearVelocity()
        {
            // Both velocities are scaled by 100 from their per-millisecond units.
            return m_LinearVelocity * 100.0f;
        }

        public override Quaternion GetAngularVelocity()
        {
            return Quaternion.CreateFromAxisAngle(Vector3.Up, m_AngularVelocity* 100.0f);
        }

        public override void UpdatePhysics(float deltaMilliSeconds)
        {
           if (!Active)
           {
                return;
           }
           base.UpdatePhysics(deltaMilliSeconds);
        }
       
         public override void HandleCollision(Vector3 collisionNormal, float deltaMilliSeconds)
         {
             if (!Active)
             {
                 return;
             }

             // Halts spline advancement for c_CollisionStopTime milliseconds.
             m_CollisionStopTimer = c_CollisionStopTime;
            base.HandleCollision(collisionNormal, deltaMilliSeconds);
        }
  
         public override void PostRenderProcessing()
         {
             // While crashing, a probe is placed at the vehicle's position and tested against the
             // track; any hit starts the shrink.
             if (m_Crashing)
             {
                 m_CollisionProbe.Translation = Translation;
                 m_CollisionProbe.HasCollided = false;
                 m_CollisionProbe.UpdateCollisionData();
                 GameGlobals.g_Track.CheckCollision(m_CollisionProbe);
                 if (m_CollisionProbe.HasCollided)
                 {
                     Destroy();
                 }
             }
             base.PostRenderProcessing();
         }

         protected bool ThisInstanceIsModelTypeManager()
         {
             // The last vehicle added to the group counts as its manager; the list is never empty,
             // because the constructor always adds the new vehicle.
             return this == m_MyModelTypeDataReference.vehiclesOfThisType[m_MyModelTypeDataReference.vehiclesOfThisType.Count - 1];
         }

         

        #region GameTemplate
        ////***Rendering Methods***//
        public override void ThreadDraw(float deltaMilliSeconds, RenderMode renderMode)
        {
            // Every instance draws its own cameras, but only the group manager draws the vehicles
            // of the group.
            GameModelEntityRenderData aiRenderData = (GameModelEntityRenderData)GetActiveRenderDataClone();
            m_PilotCam.ThreadDraw(deltaMilliSeconds, renderMode);
            m_ThirdPersonCam.ThreadDraw(deltaMilliSeconds, renderMode);
            if(ThisInstanceIsModelTypeManager() == true)
            {
                GameRaceTrackRenderData trackRenderData = (GameRaceTrackRenderData)GameGlobals.g_Track.GetActiveRenderDataClone();
                int instanceCount = 0;
                // First pass: a member is drawn only if it is active and its maze tile is visible
                // in the track's render data.
                for (int i = 0; i < m_MyModelTypeDataReference.vehiclesOfThisType.Count; ++i)
                {
                    GameAIVehicle thisGuy = m_MyModelTypeDataReference.vehiclesOfThisType[i];
                    GameModelEntityRenderData thisGuyRender = (GameModelEntityRenderData)thisGuy.GetActiveRenderDataClone();
                    GameRaceTrack.TilePosition thisGuyPos;
                    GameGlobals.g_Track.GetMazeIndicesFromLocation(out thisGuyPos, thisGuyRender.transform.Translation, true);
                    if (thisGuy.Active == true && trackRenderData.mazeData[thisGuyPos.x, thisGuyPos.z].bVisible == true)
                    {
                        instanceCount++;
                        thisGuyRender.bRenderMe = true;
                    }
                    else
                    {
                        thisGuyRender.bRenderMe = false;
                    }
                }
                
                int arrayIndex = 0;
                // Second pass packs the marked members into the shared scratch arrays in list
                // order, so arrayIndex ends equal to instanceCount.
                for (int i = 0; i < m_MyModelTypeDataReference.vehiclesOfThisType.Count; ++i)
                {
                    GameAIVehicle thisGuy = m_MyModelTypeDataReference.vehiclesOfThisType[i];
                    GameModelEntityRenderData thisGuyRender = (GameModelEntityRenderData)thisGuy.GetActiveRenderDataClone();
                    if (thisGuyRender.bRenderMe == true)
                    {
                        if(thisGuy.m_bSmokeTrailEnabled == true)
                        {
                            // A shrinking vehicle stops emitting trail particles, but the
                            // particles it already emitted are still drawn.
                            if(thisGuy.m_Destroying == false)
                            {
                                Vector3 trailVector = thisGuyRender.transform.Forward;
                                trailVector.Normalize();
                                trailVector *= 50.0f;
                                Vector3 trailPosition = thisGuyRender.transform.Translation;
                                trailPosition.Y += 3.0f;
                                thisGuy.m_Particles.ThreadDrawUpdate(deltaMilliSeconds, renderMode, trailPosition, trailVector);
                            }
                            thisGuy.m_Particles.ThreadDraw(deltaMilliSeconds, renderMode);
                        }
                        Matrix dying = Matrix.Identity;
                        if(thisGuy.m_Destroying)
                        {
                            // The scale falls from 1 to 0 over the effect. Example: 500 ms left of
                            // 2000 gives a scale of 0.25.
                            float effectRatio = thisGuy.m_DestroyEffectTimer / c_DestroyEffectTime;
                            dying = Matrix.CreateScale(effectRatio);
                        }
                        s_RenderMatrices[arrayIndex] = dying * thisGuyRender.transform;
                        if (thisGuy.m_Crashing == true || thisGuy.m_Destroying == true)
                        {
                            // The crash rotation is applied in model space, before the scale and
                            // the world transform.
                            s_RenderMatrices[arrayIndex] = thisGuy.m_CrashRotationMatrix * s_RenderMatrices[arrayIndex];
                        }
                        s_RenderInstanceData[arrayIndex] = thisGuyRender;
                        arrayIndex++;
                    }
                }
                // The manager's own render transform is set to identity for the instanced call and
                // restored afterwards.
                Matrix oldMatrix = aiRenderData.transform;
                aiRenderData.transform = Matrix.Identity;
                ThreadDraw(renderMode, s_RenderMatrices, instanceCount, s_RenderInstanceData);
                aiRenderData.transform = oldMatrix;
            }
        }
        #endregion

        public override void UpdateAudio(float deltaMilliSeconds)
        {
            if (Active == false)
            {
                m_MyModelTypeDataReference.audioManagerForThisType.StopInstance(m_AudioInstanceIndex);
            }
            else
            {
                // Crashing halves the distance modifier, and shrinking stops the engine sound.
                if (m_Crashing == true || m_Destroying == true)
                {
                    if (m_Crashing == true)
                    {
                        m_MyModelTypeDataReference.audioManagerForThisType.SetDistanceModifier(m_AudioInstanceIndex, .5f);
                    }
                    if (m_Destroying == true)
                    {
                        m_MyModelTypeDataReference.audioManagerForThisType.StopInstance(m_AudioInstanceIndex);
                    }
                }
                else
                {
                    m_MyModelTypeDataReference.audioManagerForThisType.PlayInstance(m_AudioInstanceIndex, Transform);
                }
            }
            // The manager updates the shared audio manager once per frame for its whole group.
            if(ThisInstanceIsModelTypeManager() == true)
            {
                m_MyModelTypeDataReference.audioManagerForThisType.UpdateAudio(deltaMilliSeconds);
            }
            base.UpdateAudio(deltaMilliSeconds);
        }

    }
}
