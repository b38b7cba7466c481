/*
 * Turns a vehicle's control inputs into thrust and yaw each UpdateEntity and publishes speed,
 * heading, position and boost to an attached dashboard. It also pushes the vehicle out along a
 * stored normal when it stays stuck in a collision. After rendering, it leans the hull bone from
 * yaw rate and smoothed climb speed, and it places whichever of its two cameras is the global
 * current camera. A third-person camera is pulled toward the vehicle when it hits the track. Each
 * lifecycle override first forwards the same call to both cameras and then to the base class. The
 * frame time that UpdateEntity stores is reused by the later render-side steps of the same frame.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MazeRace
{
    public class GameVehicle : GamePhysicsEntity
    {
        #region Enums
        public enum VehicleType
        {
            Static,
            Ambient_AI,
            Racer_AI,
            Player
        }
        #endregion

        #region Members
        protected const float c_MaxRotVelocity = 0.007f;
        protected const float c_MaxTransVelocity = 0.5f;
        protected const float c_ThrustFactor = 0.04f;
        protected const float c_BoostFactor = 0.02f;
        protected const float c_BrakeFactor = 0.02f;
        protected const float c_TurnFactor = 0.02f;
        protected const float c_ElevatorFactor = 1.2f;

        private const float c_PlayerCamLookAtYOffset = 35.0f;
        private const float c_AmbientCamLookAtYOffset = 15.0f;

        protected VehicleType m_VehicleType;
        /// <summary>
        /// Control inputs read by UpdateEntity and SetCameraTransform; this class itself only reads
        /// them.
        /// </summary>
        protected float m_Thrust;
        protected float m_Brake;
        protected float m_Turn;
        protected float m_Elevator;
        protected float m_LookingSide;
        protected float m_LookingVert;
        protected float m_Boost;
        /// <summary>
        /// Boost reserve kept in the range 0 to 1 by the refill in UpdateEntity; the Boost property
        /// exposes it directly without clamping.
        /// </summary>
        protected float m_BoostReserve;

        protected GameCamera m_PilotCam = new GameCamera("Pilot");
        protected GameCamera m_ThirdPersonCam = new GameCamera("ThirdPerson");

        protected GameDashboard m_Dashboard;

        /// <summary>
        /// Combined yaw-lean and pitch matrix rebuilt in every PostRenderProcessing call.
        /// </summary>
        private Matrix m_LeanPitchMatrix;

        /// <summary>
        /// Rest-pose local transform of the hull bone, so that the lean is applied on top of it
        /// rather than compounding frame after frame.
        /// </summary>
        private Matrix m_DefaultHullTransform;

        /// <summary>
        /// Set at the start of UpdateEntity and read by PostRenderProcessing and
        /// SetCameraTransform, which have no delta of their own.
        /// </summary>
        private float m_CurrFrameDeltaMilliseconds;
        private bool m_bFlyingBackwards;
        /// <summary>
        /// Smoothed vertical velocity carried between frames so that pitch changes are
        /// rate-limited.
        /// </summary>
        private float m_LastVerticalLinearVelocity;
        private Vector3 m_CollisionStuckLocation;
        /// <summary>
        /// Grows while the vehicle stays colliding at an unchanged position, and resets otherwise.
        /// </summary>
        private float m_CollisionStuckTimer;
        /// <summary>
        /// Push-out direction used when stuck; only SetOriginalCollisionNormal sets it.
        /// </summary>
        private Vector3 m_OriginalCollisionNormal;

        private GameDashboard.DashboardData m_DashboardData = new GameDashboard.DashboardData();

        /// <summary>
        /// Bone indices stay -1 until LoadContent. Hull lean is skipped, and the dashboard falls
        /// back to identity, while their index is negative.
        /// </summary>
        private int m_HullBoneIndex = -1;
        private int m_DashBoneIndex = -1;

        #endregion
        #region Constructors

        public GameVehicle(string name, string filename)
            : base(name, filename) {
            m_VehicleType = VehicleType.Static;
            DrawPriority = DrawPriorityFlags.NearObjects;
        }
        #endregion

        #region Accessor Methods

        /// <summary>
        /// Get Pilot Camera
        /// </summary>
        /// <returns></returns>
        public GameCamera GetPilotCamera() {
            return m_PilotCam;
        }

        /// <summary>
        /// Get ThirdPerson Camera
        /// </summary>
        /// <returns></returns>
        public GameCamera GetThirdPersonCamera() {
            return m_ThirdPersonCam;
        }

        public VehicleType GetVehicleType() {
            return m_VehicleType;
        }

        public void SetDashboard(GameDashboard dashboard) {
            m_Dashboard = dashboard;
        }

        public void SetOriginalCollisionNormal(Vector3 normal) {
            m_OriginalCollisionNormal = normal;
        }

        #endregion

        #region Properties
        public float Boost {
            get { return m_BoostReserve; }
            set { m_BoostReserve = value; }
        }
        #endregion

        #region Method Overrides

        /// <summary>
        /// Allow the program to initialize default states that are required for the program to proceed.
        /// </summary>
        public override void Initialize() {

            // Clear Cameras
            m_PilotCam.Initialize();
            m_ThirdPersonCam.Initialize();

            base.Initialize();
        }

        public override void LoadContent() {
            // Load the Cameras
            m_PilotCam.LoadContent();
            m_ThirdPersonCam.LoadContent();

            base.LoadContent();

            // Bone lookups come after base.LoadContent. Camera bones are found by the camera's own
            // name, and a negative index later makes that camera use the vehicle origin.
            m_HullBoneIndex = GetBoneIndex("Hull");
            m_DashBoneIndex = GetBoneIndex("Dashboard");

            if (m_HullBoneIndex >= 0) {
                m_DefaultHullTransform = GetLocalBoneTransform(m_HullBoneIndex);                
            }

            m_PilotCam.BoneIndex = GetBoneIndex(m_PilotCam.GetName());
            m_ThirdPersonCam.BoneIndex = GetBoneIndex(m_ThirdPersonCam.GetName());
        }

        public override void UpdateControlData(float deltaMilliSeconds) {
            // UpdateControlData camera controls
            m_PilotCam.UpdateControlData(deltaMilliSeconds);
            m_ThirdPersonCam.UpdateControlData(deltaMilliSeconds);

            base.UpdateControlData(deltaMilliSeconds);
        }

        public override void UpdateEntity(float deltaMilliSeconds) {
            m_CurrFrameDeltaMilliseconds = deltaMilliSeconds;

            // Refills boost per second scaled by the restore factor. With a factor of 0.5 and a 16
            // ms frame, 0.008 is added, and the result is clamped at 1.
            if (GameGlobals.g_GameStatus.BoostAvailable() && (m_BoostReserve < 1.0f)) {
                m_BoostReserve += deltaMilliSeconds * GameGlobals.g_GameStatus.GetBoostRestoreFactor() / 1000.0f;
                if (m_BoostReserve > 1.0f) {
                    m_BoostReserve = 1.0f;
                }
            }

            #region Ship Movement

            // Apply thrust and turn to ship
            float thrust = (m_Thrust * deltaMilliSeconds) - (m_Brake * deltaMilliSeconds);

            // Thrust pushes along -Forward, so applied velocity pointing more than 0.3 along
            // +Forward means the vehicle is moving tail-first.
            m_bFlyingBackwards = Vector3.Dot(GetAppliedLinearVelocity(), Transform.Forward) > 0.3f;

            Vector3 thrustVec = -(Transform.Forward);
            thrustVec *= thrust;
            // The elevator adds a fixed ±0.1 to thrust, so it still lifts or drops the vehicle
            // with no throttle. The sign flips when moving backwards.
            thrustVec.Y = m_Elevator * (thrust + (m_bFlyingBackwards ? -0.1f : 0.1f));
            AddThrust(thrustVec);

            // Yaw is accumulated as angular velocity about world up; UpdatePhysics applies and
            // damps it.
            AddAngularVelocity(Vector3.Up, m_Turn * deltaMilliSeconds);

            if (m_Dashboard != null) {
                // Speed is reported as accumulated linear velocity divided by 50, not as the
                // height-limited applied velocity.
                m_DashboardData.speed = GetLinearVelocity().Length() / 50.0f;

                {
                    Vector3 direction = Transform.Forward;
                    direction.Y = 0.0f;
                    direction.Normalize();

                    // Converts the flattened forward vector into a heading from 0 to 2π. Forward
                    // (0,0,-1) gives acos = π and asin = 0, so the else branch yields 0. (1,0,0)
                    // gives π/2, (0,0,1) gives π, and (-1,0,0) hits the negative-sine branch and
                    // yields π/2 + π = 3π/2.
                    float theta = (float) Math.Acos(direction.Z);
                    float thetaSin = (float) Math.Asin(direction.X);

                    if (thetaSin < 0) {
                        theta += MathHelper.Pi;
                    }
                    else {
                        theta = -theta + MathHelper.Pi;
                    }

                    m_DashboardData.direction = theta;
                }

                m_DashboardData.position = Translation;
                m_DashboardData.boost = m_BoostReserve;
                m_Dashboard.SetData(m_DashboardData);
            }

            if (HasCollided) {
                // Counts as stuck only if the position exactly equals the one stored in the
                // previous colliding frame.
                if (m_CollisionStuckLocation == Translation) {
                    m_CollisionStuckTimer += deltaMilliSeconds * 2.0f;
                }
                else {
                    m_CollisionStuckTimer = 0.0f;
                }

                m_CollisionStuckLocation = Translation;

                // The timer grows by twice the frame time, so at 16 ms it reads 32 and then 64.
                // The push starts on the second unchanged frame and repeats every frame until the
                // position changes.
                if (m_CollisionStuckTimer > 50.0f) {
                    Translation = Translation + (m_OriginalCollisionNormal / 10.0f);
                }
            }
            else {
                m_CollisionStuckTimer = 0.0f;
            }
            #endregion

            m_PilotCam.UpdateEntity(deltaMilliSeconds);
            m_ThirdPersonCam.UpdateEntity(deltaMilliSeconds);

            base.UpdateEntity(deltaMilliSeconds);
        }

        public override void UpdatePhysics(float deltaMilliSeconds) {
            // Update Camera Physics Data
            m_PilotCam.UpdatePhysics(deltaMilliSeconds);
            m_ThirdPersonCam.UpdatePhysics(deltaMilliSeconds);

            base.UpdatePhysics(deltaMilliSeconds);
        }

        public override void HandleCollision(Vector3 collisionNormal, float deltaMilliSeconds) {
            m_PilotCam.HandleCollision(collisionNormal, deltaMilliSeconds);
            m_ThirdPersonCam.HandleCollision(collisionNormal, deltaMilliSeconds);

            base.HandleCollision(collisionNormal, deltaMilliSeconds);
        }



        public override void CloneRenderData() {
            // Clone For Cameras
            m_PilotCam.CloneRenderData();
            m_ThirdPersonCam.CloneRenderData();

            base.CloneRenderData();
        }

        public override void PostRenderProcessing() {
            // The Y component of the angular-velocity quaternion stands in for yaw rate when
            // computing the lean.
            float yVal = GetAngularVelocity().Y;
            float linearYVal = GetAppliedLinearVelocity().Y;

            // If you are going backwards, the slant should be inverted
            if (m_bFlyingBackwards) {
                linearYVal = -linearYVal;
            }

            float velMag = GetAppliedLinearVelocity().Length();

            // Lean angle grows with speed. Speed 0 gives yVal × 0.04 × 60 = 2.4 × yVal, and speed
            // 2000 raises the multiplier to 1.04 × 60.
            float beZ = (yVal * ((velMag / 2000.0f) + c_ThrustFactor)) * 60.0f;
            
            // Caps how far the smoothed vertical velocity moves per frame. At 15 ms it can change
            // by at most 0.5, and the sign is then restored toward the new value.
            float maxVelocity = m_CurrFrameDeltaMilliseconds / 30.0f;
            float velDifference = Math.Abs(m_LastVerticalLinearVelocity - linearYVal);
            
            if (velDifference > maxVelocity) {
                velDifference = maxVelocity;
            }

            if (linearYVal < m_LastVerticalLinearVelocity) {
                velDifference = -velDifference;
            }

            linearYVal = m_LastVerticalLinearVelocity + velDifference;
            m_LastVerticalLinearVelocity = linearYVal;

            Matrix rotMatrix = Matrix.CreateFromAxisAngle(Vector3.Up, beZ);
            // Pitch follows the smoothed vertical velocity, so a climb of 10 tilts the hull by
            // 0.07 radians.
            Matrix pitchMatrix = Matrix.CreateFromAxisAngle(Vector3.Left, linearYVal * c_MaxRotVelocity);
            m_LeanPitchMatrix = rotMatrix * pitchMatrix;

            if (m_HullBoneIndex >= 0) {
                // The lean is applied to the hull bone only, leaving the vehicle transform, and
                // therefore physics, unchanged.
                SetLocalBoneTransform(m_HullBoneIndex, m_DefaultHullTransform * m_LeanPitchMatrix);
            }

            if (m_Dashboard != null) {
                Matrix dashTransform = 
                    m_DashBoneIndex >= 0 ? GetCurrAbsoluteBoneTransform(m_DashBoneIndex) : Matrix.Identity;
                // The dashboard follows the dash bone in world space, or the vehicle origin when
                // that bone is missing.
                m_Dashboard.Transform = dashTransform * Transform;
            }

            // Cameras are placed after the hull lean so they read the current frame's bone
            // transforms.
            SetCameraTransforms();

            m_PilotCam.PostRenderProcessing();
            m_ThirdPersonCam.PostRenderProcessing();

            base.PostRenderProcessing();
        }

        public override void SetRenderData() {
            // Set Camera render data
            m_PilotCam.SetRenderData();
            m_ThirdPersonCam.SetRenderData();

            base.SetRenderData();
        }

        public override void ThreadDraw(float deltaMilliSeconds, RenderMode renderMode) {
            m_PilotCam.ThreadDraw(deltaMilliSeconds, renderMode);
            m_ThirdPersonCam.ThreadDraw(deltaMilliSeconds, renderMode);

            base.ThreadDraw(deltaMilliSeconds, renderMode);
        }

        #endregion

        #region Logic
        protected void SetCameraTransforms() {
            SetCameraTransform(m_PilotCam);
            SetCameraTransform(m_ThirdPersonCam);
        }

        private void SetCameraTransform(GameCamera camera) {
            // Only the camera currently in use is positioned; the other keeps its last transform.
            if (camera != GameGlobals.g_CurrCamera) {
                return;
            }

            Matrix camBoneTransform =
                camera.BoneIndex >= 0 ?
                    GetCurrAbsoluteBoneTransform(camera.BoneIndex) :
                    Matrix.Identity;

            if (camera == m_PilotCam) {
                // Pulls the pilot camera back when the title-safe area is narrower than the
                // screen. For a 1280-wide screen and a 1152-wide safe area, (1.111 - 1) × 4 × 0.19
                // ≈ 0.084 units. Equal widths give no offset.
                float mag = ((float) GameGlobals.g_ScreenWidth / (float) GameGlobals.g_TitleSafeArea.Width);
                mag -= 1;
                mag *= 4;
                camBoneTransform.Translation -= new Vector3(0.0f, 0.0f, mag * 0.19f);

                camera.Transform = camBoneTransform * Transform;

                Vector3 rightVec = Vector3.Transform(Vector3.Right, Rotation);
                // Look-up is applied about the vehicle's own right axis, and look-side about world
                // up.
                camera.Rotation *= Matrix.CreateFromAxisAngle(rightVec, m_LookingVert);
                camera.Rotation *= Matrix.CreateFromAxisAngle(Vector3.Up, m_LookingSide);
            }
            else {
                bool bIsPlayerVehicle = (this == GameGlobals.g_World.GetPlayerVehicle());
                Matrix LookUp = Matrix.CreateFromAxisAngle(Vector3.Right, m_LookingVert);
                Matrix LookSide = Matrix.CreateFromAxisAngle(Vector3.Up, m_LookingSide);
                // Look offsets rotate the bone offset itself, swinging the third-person camera
                // around the vehicle.
                camBoneTransform *= LookUp * LookSide;

                Matrix finalTransform = camBoneTransform * Transform;
                Vector3 finalTranslation = finalTransform.Translation;

                Matrix prevCamTransform = camera.Transform;
                Vector3 prevCamTranslation = prevCamTransform.Translation;
                Vector3 velocityLead = Transform.Forward;
                Vector3 camOffsetVec = camera.Translation - Translation;

                if (velocityLead.Length() > 0) {
                    velocityLead.Normalize();
                }

                if (camOffsetVec.Length() > 0) {
                    camOffsetVec.Normalize();
                }

                // The dot product plus 2 lies between 1 and 3. A camera already on the +Forward
                // side, which is behind the direction of thrust, gives about 3 and follows most
                // slowly.
                float dot = Vector3.Dot(velocityLead, camOffsetVec);
                dot += 2.0f;

                Vector3 dTrans = finalTranslation - prevCamTranslation;
                // Fraction of the gap closed this frame. For the player at 16 ms with a dot of 3,
                // it is 0.16 / 3 ≈ 0.053. Other vehicles follow 100 times slower.
                float frameMagnitude = (bIsPlayerVehicle ? 0.01f : 0.0001f) * m_CurrFrameDeltaMilliseconds;
                float mag = dot > 0.0f ? (frameMagnitude / dot) : 0.0f;
                Vector3 currTransTargetLocation = prevCamTranslation + (dTrans * mag);

                // Only the horizontal direction of the blended point is kept. Distance is reset to
                // the bone offset's horizontal length, and height is taken straight from the
                // target, so only the orbit angle lags.
                Vector3 dirVec = currTransTargetLocation - Translation;
                dirVec.Y = 0.0f;

                if (dirVec.Length() > 0) {
                    dirVec.Normalize();
                }

                Vector3 scaleVec = camBoneTransform.Translation;
                scaleVec.Y = 0;
                float magnitude = scaleVec.Length();
                dirVec *= magnitude;
                Vector3 finalPosition = Translation + dirVec;
                finalPosition.Y = finalTranslation.Y;

                camera.Translation = finalPosition;

                Vector3 camLookAt = Translation;
                // Aims the camera above the vehicle: 35 units for the player's vehicle and 15 for
                // others.
                camLookAt.Y += (bIsPlayerVehicle ? c_PlayerCamLookAtYOffset : c_AmbientCamLookAtYOffset);
                camera.LookAt = camLookAt;
            }

            // Track collision is checked only for the third-person camera; the pilot camera is
            // never pushed.
            if (camera == GameGlobals.g_CurrCamera && camera == m_ThirdPersonCam) {
                CollideCamera(camera);
            }
        }

        /// <summary>
        /// Repeatedly checks the camera against the track and moves it one unit toward a point 13
        /// above the vehicle, or 13 below when the hit normal is mostly vertical (|Y| &gt; 0.2). It
        /// stops after a clear check or 50 moves. The two direction vectors are computed once,
        /// before any move.
        /// </summary>
        private void CollideCamera(GameCamera camera) {
            bool bHasCollided = false;
            int tries = 0;

            Vector3 targetPosTop = Translation;
            targetPosTop.Y += 13;

            Vector3 toTargetTop = targetPosTop - camera.Translation;
            toTargetTop.Normalize();

            Vector3 targetPosBottom = Translation;
            targetPosBottom.Y -= 13;

            Vector3 toTargetBottom = targetPosBottom - camera.Translation;
            toTargetBottom.Normalize();

            Vector3 totalDisplacement = Vector3.Zero;
            bool bInCollisionRange = false;

            do {
                // Collision data is refreshed before each track check so that it reflects the last
                // displacement.
                camera.UpdateCollisionData();
                GameGlobals.g_Track.CheckCollision(camera);
                bHasCollided = camera.HasCollided;

                if (camera.HasCollided) {
                    bInCollisionRange = true;
                    Matrix ctrans = camera.Transform;
                    Vector3 dispVec = toTargetTop;

                    float combinedCollisionNorm = Math.Abs(camera.CollisionNormal.Y);
                    if (combinedCollisionNorm > 0.2f) {
                        dispVec = toTargetBottom;
                    }

                    ctrans.Translation += dispVec;
                    camera.Transform = ctrans;
                    // HasCollided is cleared by hand so the next iteration reads only the new
                    // check's result.
                    camera.HasCollided = false;
                    totalDisplacement += dispVec;
                    ++tries;
                }

            } while (bHasCollided && (tries < 50));

            if (bInCollisionRange) {
                Matrix camBoneTransform =
                    camera.BoneIndex >= 0 ?
                        GetCurrAbsoluteBoneTransform(camera.BoneIndex) :
                        Matrix.Identity;

                float camBoneDistance = camBoneTransform.Translation.Length();
                // Lowers the look-at point in proportion to how far the camera was pushed. For a
                // bone distance of 100 and 20 units of displacement, the factor is 0.8 and the
                // look-at sits 28 above the vehicle.
                float percentDistFromObstruction = camBoneDistance > 0.0f ? 1.0f - (totalDisplacement.Length() / camBoneDistance) : 1.0f;

                Vector3 newLookAt = Translation;
                newLookAt.Y += (percentDistFromObstruction * c_PlayerCamLookAtYOffset);
                camera.LookAt = newLookAt;
            }
        }

        #endregion
    }
}
