/*
 * Runs the player vehicle's weapon effects: a sweeping light ray that withers or hatches growths,
 * a timed radiation bomb, two flamethrower nozzles and a spray. UpdateEntity advances the timers,
 * PostRenderProcessing turns them into transforms, lights and gameplay hits, ThreadDraw emits and
 * draws particles, and UpdateAudio drives the sound cues. The flamethrower's burning flag is set
 * only in UpdateAudio, and it gates flame particles and damage in the other methods. One shared
 * frustum is rebuilt by each hit test just before it is used. Every lifecycle call is passed on to
 * the child particle systems and model entities before the base call.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using MazeRace;
using MazeRace.Utilities;

namespace MazeRace.Biohazard
{
    public class PlayerEquipment : GameEntity
    {
        /// <summary>
        /// Far plane of the spray's hit frustum.
        /// </summary>
        private const float    c_SprayRange = 275.0f;
        /// <summary>
        /// Far plane of each flame hit frustum; a quarter of it (50) also offsets the
        /// flamethrower's point light from the vehicle.
        /// </summary>
        private const float    c_FireRange = 200.0f;
        /// <summary>
        /// Multiplies the ray's scale to give its hit frustum's far plane, so at the scale cap of
        /// 60 the ray reaches 300 units.
        /// </summary>
        private const float    c_DefaultLightRaySize = 5.0f;
        /// <summary>
        /// Cap on the ray's scale; timer/10 reaches 60 after 600 ms of firing.
        /// </summary>
        private const float    c_MaxLightrayScale = 60.0f;
        private const int      c_FlameThrowerCount = 2;

        private GameParticles   m_SprayParticles;
        /// <summary>
        /// One particle system per nozzle; array index i matches m_TurretBoneIndices[i] and
        /// m_FlamethrowerMatrices[i].
        /// </summary>
        private GameParticles[] m_FlameParticles;
        private GameParticles[] m_FlameSmokeParticles;

        private GameModelEntity m_LightRay;
        private Matrix          m_LightRayScale = Matrix.Identity;
        private bool            m_LightRayOn;
        /// <summary>
        /// -1 means the bone has not been looked up yet; it is resolved on the first frame the ray
        /// fires and then kept.
        /// </summary>
        private int             m_LightRayEmitterBoneIndex = -1;
        /// <summary>
        /// Milliseconds the wither or hatch ray has been firing, reset to 0 when neither fires;
        /// drives ray scale, sweep angle and cue pitch.
        /// </summary>
        private float           m_LightRayTimer;
        /// <summary>
        /// Milliseconds of continuous spraying, used only to fade in the spray volume.
        /// </summary>
        private float           m_SprayTimer;

        private GameModelEntity m_RadiationBomb;
        private Matrix          m_BombScale = Matrix.Identity;
        private bool            m_BombOn;
        /// <summary>
        /// Grows only while m_BombOn; reset to 0 by TriggerRadiationBomb, not when the bomb ends.
        /// </summary>
        private float           m_BombTimer;

        private int             m_SprayEmitterBoneIndex = -1;
        private Matrix          m_SprayMatrix = Matrix.Identity;

        /// <summary>
        /// Null until the flamethrower first burns; ThreadDraw tests it before reading
        /// m_FlamethrowerMatrices.
        /// </summary>
        private int[]           m_TurretBoneIndices;
        private Matrix[]        m_FlamethrowerMatrices;

        /// <summary>
        /// Flamethrower sound state: starting while the start cue plays, then burning; see
        /// UpdateAudio.
        /// </summary>
        private bool            m_FlameThrowerStarting;
        private bool            m_FlameThrowerBurning;

        /// <summary>
        /// Reused by RadiateGrowths, SetOnFire and SprayStuff, each of which overwrites its matrix
        /// before testing, so it only ever holds the last computed frustum.
        /// </summary>
        private BoundingFrustum m_Frustum = new BoundingFrustum(Matrix.Identity);
        /// <summary>
        /// Frame time saved in UpdateEntity so the hit tests run from PostRenderProcessing can
        /// scale damage by it.
        /// </summary>
        private float           m_DeltaMilliSeconds;

        /// <summary>
        /// Colour applied to every part of the ray model while the wither ray fires; the hatch
        /// colour below is used otherwise.
        /// </summary>
        private Vector3         m_WitherRayColor = new Vector3(1.0f, 0.3f, 0.3f);
        private Vector3         m_HatchRayColor  = new Vector3(0.3f, 1.0f, 0.3f);

        // audio

        private Cue             m_LightrayCue;
        private Cue             m_SprayCue;
        /// <summary>
        /// Not loaded in Initialize; it is created by PlayCue when the flamethrower starts, so it
        /// can be null.
        /// </summary>
        private Cue             m_BurnStartCue;
        private Cue             m_BurnCue;

        /// <summary>
        /// constructor
        /// </summary>
        public PlayerEquipment() : 
            base("PlayerEquipment", typeof(PlayerEquipmentRenderData))
        {
            DrawPriority = DrawPriorityFlags.DistantWorld;

            m_SprayParticles    = new GameParticles("PlayerVehicle_Spray", GameParticles.ParticleType.Spray);
            m_FlameParticles    = new GameParticles[c_FlameThrowerCount];
            m_FlameSmokeParticles = new GameParticles[c_FlameThrowerCount];
            for (int i = 0; i < c_FlameThrowerCount; i++)
            { 
                m_FlameParticles[i] = new GameParticles("PlayerVehicle_Flamethrower", GameParticles.ParticleType.FlameThrower);
                m_FlameSmokeParticles[i] = new GameParticles("PlayerVehicle_FlamethrowerSmoke", GameParticles.ParticleType.SmokePlume);
            }
            
            m_LightRay      = new GameModelEntity("Lightray", "Biohazard\\Lightray");
            m_RadiationBomb = new GameModelEntity("RadiationBomb", "Biohazard\\RadiationBomb");
        }
        
        /// <summary>
        /// Initialize()
        /// </summary>
        public override void Initialize()
        {
            // load the audio
            m_LightrayCue       = AudioHelper.GetCue("Lightray");
            // The start and end flame sounds are not fetched here; UpdateAudio plays them through
            // PlayCue when needed.
            m_SprayCue          = AudioHelper.GetCue("Spray");
            m_BurnCue           = AudioHelper.GetCue("Burn");

            m_SprayParticles.Initialize();

            m_LightRay.Initialize();
            m_RadiationBomb.Initialize();

            for (int i = 0; i < c_FlameThrowerCount; i++)
            {
                m_FlameParticles[i].Initialize();
                m_FlameSmokeParticles[i].Initialize();
            }

            base.Initialize();
        }

        /// <summary>
        /// LoadContent
        /// </summary>
        public override void LoadContent()
        {
            m_SprayParticles.LoadContent();

            m_LightRay.LoadContent();
            m_RadiationBomb.LoadContent();

            for (int i = 0; i < c_FlameThrowerCount; i++)
            {
                m_FlameParticles[i].LoadContent();
                m_FlameSmokeParticles[i].LoadContent();
            }

            base.LoadContent();
        }

        /// <summary>
        /// UpdateEntity
        /// </summary>
        /// <param name="deltaMilliSeconds"></param>
        public override void UpdateEntity(float deltaMilliSeconds)
        {
            GamePlayerVehicle vehicle = GameGlobals.g_World.GetPlayerVehicle();

            m_DeltaMilliSeconds = deltaMilliSeconds;

            // Either ray keeps the same timer running, so switching between wither and hatch does
            // not restart the sweep or growth.
            if (vehicle.FiringWitherRay || vehicle.FiringHatchRay)
            {
                m_LightRayTimer += deltaMilliSeconds;
            }
            else
            {
                m_LightRayTimer = 0.0f;
            }
            
            if (vehicle.FiringSpray)
            {
                m_SprayTimer += deltaMilliSeconds;
            }
            else
            {
                m_SprayTimer = 0.0f;
            }

            // The bomb timer is not cleared here when the bomb is off; it keeps its last value
            // until the next trigger.
            if (m_BombOn)
            {
                m_BombTimer += deltaMilliSeconds;
            }
            
            m_SprayParticles.UpdateEntity(deltaMilliSeconds);

            m_LightRay.UpdateEntity(deltaMilliSeconds);
            m_RadiationBomb.UpdateEntity(deltaMilliSeconds);

            for (int i = 0; i < c_FlameThrowerCount; i++)
            {
                m_FlameParticles[i].UpdateEntity(deltaMilliSeconds);
                m_FlameSmokeParticles[i].UpdateEntity(deltaMilliSeconds);
            }

            base.UpdateEntity(deltaMilliSeconds);
        }
        /// <summary>
        /// SetRenderData
        /// </summary>
        public override void SetRenderData()
        {
            // The on/off flags are copied into render data because ThreadDraw reads them from the
            // active clone, not from the fields.
            PlayerEquipmentRenderData renderData    = (PlayerEquipmentRenderData)m_RenderFillData;

            renderData.bombOn       = m_BombOn;
            renderData.lightRayOn   = m_LightRayOn;

            m_SprayParticles.SetRenderData();

            m_LightRay.SetRenderData();
            m_RadiationBomb.SetRenderData();

            for (int i = 0; i < c_FlameThrowerCount; i++)
            {
                m_FlameParticles[i].SetRenderData();
                m_FlameSmokeParticles[i].SetRenderData();
            }

            base.SetRenderData();
        }

        /// <summary>
        /// CloneRenderData
        /// </summary>
        public override void CloneRenderData()
        {
            m_SprayParticles.CloneRenderData();

            m_LightRay.CloneRenderData();
            m_RadiationBomb.CloneRenderData();

            for (int i = 0; i < c_FlameThrowerCount; i++)
            {
                m_FlameParticles[i].CloneRenderData();
                m_FlameSmokeParticles[i].CloneRenderData();
            }

            base.CloneRenderData();
        }
        
        /// <summary>
        /// PostRenderProcessing
        /// </summary>
        public override void PostRenderProcessing()
        {
            GamePlayerVehicle vehicle = GameGlobals.g_World.GetPlayerVehicle();

            // Limits this call to one added point light: the ray adds it first, and the
            // flamethrower adds one only if the ray did not.
            bool flareLight = false;
            if (vehicle.FiringWitherRay || vehicle.FiringHatchRay)
            {
                // If both rays report firing, wither's colour is used for the model, but the hatch
                // flag still decides the effect passed to RadiateGrowths.
                if (vehicle.FiringWitherRay)
                {
                    m_LightRay.SetAllPartsEmissiveTo(m_WitherRayColor);
                    m_LightRay.SetAllPartsDiffuseTo(m_WitherRayColor);
                    m_LightRay.SetAllPartsSpecularTo(m_WitherRayColor);
                }
                else
                {
                    m_LightRay.SetAllPartsEmissiveTo(m_HatchRayColor);
                    m_LightRay.SetAllPartsDiffuseTo(m_HatchRayColor);
                    m_LightRay.SetAllPartsSpecularTo(m_HatchRayColor);
                }
                
                if (m_LightRayEmitterBoneIndex < 0)
                {
                    m_LightRayEmitterBoneIndex = vehicle.GetBoneIndex("Lamp_R_DS");
                }
                m_LightRayOn = true; 

                // Example: 300 ms of firing gives scale 30; any time from 600 ms on gives the cap
                // of 60.
                float scaleMagnitude = m_LightRayTimer / 10.0f;
                if (scaleMagnitude > c_MaxLightrayScale)
                {
                    scaleMagnitude = c_MaxLightrayScale;
                }

                m_LightRayScale = Matrix.CreateScale(scaleMagnitude);

                // Bone transform in model space composed with the vehicle transform gives the
                // emitter's world matrix.
                Matrix absoluteBoneMatrix = vehicle.GetCurrAbsoluteBoneTransform(m_LightRayEmitterBoneIndex) * vehicle.Transform;
                Matrix xform = absoluteBoneMatrix;
                // Translation is removed so the sweep rotation and the uniform scale act about the
                // origin; the bone's position is put back as Translation afterwards.
                xform.Translation = Vector3.Zero;
                Matrix rotXform = Matrix.CreateRotationX(CalculateLightraySweepAngle());
                xform = rotXform * xform;
                m_LightRay.Transform = xform * m_LightRayScale;
                m_LightRay.Translation = absoluteBoneMatrix.Translation;

                // The unscaled, swept matrix with its position restored is the origin and aim of
                // the growth hit frustum.
                xform.Translation = absoluteBoneMatrix.Translation;
                RadiateGrowths(xform, scaleMagnitude, vehicle.FiringHatchRay);
                
                Vector3 position = m_LightRay.Translation;

                GameGlobals.g_Lights.AddPointLight(position);
                flareLight = true;
            }
            else
            {
                m_LightRay.Transform    = Matrix.Identity;
                m_LightRayOn            = false;
            }

            if (m_BombOn)
            {
                // Example: at 375 ms the radius is 250 and alpha 0.25; at 750 ms the radius is 500
                // and alpha 0.
                float  scaleMagnitude = m_BombTimer * 0.6666666666f;
                float alpha = 0.5f - ((m_BombTimer / 750.0f) * 0.5f);
                m_RadiationBomb.OverrideAlpha(alpha, null);
                m_BombScale = Matrix.CreateScale(scaleMagnitude);

                // The trigger position is saved and set again after Transform is replaced by the
                // pure scale matrix.
                Vector3 position = m_RadiationBomb.Translation;
                m_RadiationBomb.Transform = m_BombScale;
                m_RadiationBomb.Translation = position;

                // The bomb's current scale doubles as its kill radius.
                WitherGrowths(position, scaleMagnitude);

                // The bomb's last frame, past 750 ms, has still scaled and withered before it
                // turns off.
                if (m_BombTimer > 750.0f)
                {
                    m_BombOn = false;
                }
            }

            // Firing alone is not enough: flames start only once UpdateAudio has moved to burning
            // after the start cue.
            if (vehicle.FiringFlamethrower && m_FlameThrowerBurning)
            {
                if (m_TurretBoneIndices == null)
                {
                    m_TurretBoneIndices = new int[c_FlameThrowerCount];
                    m_FlamethrowerMatrices = new Matrix[c_FlameThrowerCount];
                    for (int i = 0; i < c_FlameThrowerCount; i++)
                    {
                        // Nozzle bones are found by name, Fire1 and Fire2.
                        m_TurretBoneIndices[i] = vehicle.GetBoneIndex(String.Format("Fire{0}", i + 1));
                    }
                }
                for (int i = 0; i < c_FlameThrowerCount; i++)
                {
                    m_FlamethrowerMatrices[i] = vehicle.GetCurrAbsoluteBoneTransform(m_TurretBoneIndices[i]);
                    // Each nozzle is turned 0.07 rad about the model Y axis, in opposite
                    // directions, after its bone transform and before the vehicle transform.
                    Matrix turretAim = Matrix.CreateRotationY(i == 0 ? 0.07f : -0.07f);
                    m_FlamethrowerMatrices[i] *= turretAim;
                    m_FlamethrowerMatrices[i] *= vehicle.Transform;

                    // SetOnFire runs once per nozzle, so a target inside both frustums takes
                    // damage twice this frame.
                    SetOnFire(m_FlamethrowerMatrices[i]);
                }

                if (!flareLight)
                {
                    // Light placed 50 units against the vehicle transform's Forward vector from
                    // the vehicle position.
                    Vector3 position = vehicle.Translation - (vehicle.Transform.Forward * (c_FireRange / 4.0f));
                    GameGlobals.g_Lights.AddPointLight(position);
                    flareLight = true;
                }
            }

            if (vehicle.FiringSpray)
            {
                if (m_SprayEmitterBoneIndex < 0)
                {
                    m_SprayEmitterBoneIndex = vehicle.GetBoneIndex("Spray_R");
                }
                // Stored for ThreadDraw's spray emission; it is only refreshed while spraying.
                m_SprayMatrix = vehicle.GetCurrAbsoluteBoneTransform(m_SprayEmitterBoneIndex) * vehicle.Transform;

                SprayStuff(m_SprayMatrix);
            }

            m_SprayParticles.PostRenderProcessing();

            m_LightRay.PostRenderProcessing();
            m_RadiationBomb.PostRenderProcessing();

            for (int i = 0; i < c_FlameThrowerCount; i++)
            {
                m_FlameParticles[i].PostRenderProcessing();
                m_FlameSmokeParticles[i].PostRenderProcessing();
            }

            base.PostRenderProcessing();
        }

        /// <summary>
        /// Draw
        /// </summary>
        /// <param name="deltaMilliSeconds"></param>
        public override void ThreadDraw(float deltaMilliSeconds, RenderMode renderMode)
        {
            // Flags come from the render data snapshot filled by SetRenderData, so drawing does
            // not read the fields being changed by update.
            PlayerEquipmentRenderData renderData = (PlayerEquipmentRenderData)GetActiveRenderDataClone();

            // Particles are emitted and drawn only in the translucent pass; the ray and bomb
            // models below draw in every mode.
            if (renderMode == RenderMode.Translucent)
            {
                GamePlayerVehicle vehicle = GameGlobals.g_World.GetPlayerVehicle();
                GameModelEntityRenderData vehicleRenderData = (GameModelEntityRenderData)vehicle.GetActiveRenderDataClone();
                Vector3 direction = vehicleRenderData.transform.Forward;
                direction.Normalize();
                direction *= c_FireRange;

                // The null test covers the case where the burning flag is set but
                // PostRenderProcessing has not yet built the nozzle matrices.
                if (vehicle.FiringFlamethrower && m_FlameThrowerBurning && m_TurretBoneIndices != null)
                {
                    for (int i = 0; i < c_FlameThrowerCount; i++)
                    {
                        // Particles go along the nozzle's -Forward, the same way the hit frustum
                        // looks.
                        direction = -m_FlamethrowerMatrices[i].Forward;
                        direction.Normalize();
                        Vector3 velocity = direction * 2000.0f;
                        // Vehicle velocity scaled by frame time times 3 is added so the flames
                        // travel with the moving vehicle.
                        velocity += vehicle.GetAppliedLinearVelocity() * deltaMilliSeconds * 3;
                        m_FlameParticles[i].ThreadDrawUpdate(deltaMilliSeconds, renderMode, m_FlamethrowerMatrices[i].Translation, velocity);

                        // Smoke uses a much slower launch: 15 units along the nozzle plus vehicle
                        // velocity times frame time over 20.
                        direction *= 15;
                        direction += vehicle.GetAppliedLinearVelocity() * deltaMilliSeconds / 20;
                        m_FlameSmokeParticles[i].ThreadDrawUpdate(deltaMilliSeconds, renderMode, m_FlamethrowerMatrices[i].Translation, direction);
                    }
                }
                // Drawing runs even when not firing, so particles already emitted keep rendering
                // until they expire.
                for (int i = 0; i < c_FlameThrowerCount; i++)
                {
                    m_FlameParticles[i].ThreadDraw(deltaMilliSeconds, renderMode);
                    m_FlameSmokeParticles[i].ThreadDraw(deltaMilliSeconds, renderMode);
                }
                if (vehicle.FiringSpray)
                {
                    direction = -m_SprayMatrix.Forward;
                    direction.Normalize();
                    Vector3 velocity = direction * 2000.0f;
                    velocity += vehicle.GetAppliedLinearVelocity() * deltaMilliSeconds * 3;

                    m_SprayParticles.ThreadDrawUpdate(deltaMilliSeconds, renderMode, m_SprayMatrix.Translation, velocity);
                }
                m_SprayParticles.ThreadDraw(deltaMilliSeconds, renderMode);
            }

            if (renderData.lightRayOn)
            {
                m_LightRay.ThreadDraw(deltaMilliSeconds, renderMode);
            }
            if (renderData.bombOn)
            {
                m_RadiationBomb.ThreadDraw(deltaMilliSeconds, renderMode);
            }

            base.ThreadDraw(deltaMilliSeconds, renderMode);
        }

        /// <summary>
        /// UpdateAudio()
        /// </summary>
        /// <param name="deltaMilliSeconds"></param>
        public override void UpdateAudio(float deltaMilliSeconds)
        {
            GamePlayerVehicle vehicle = GameGlobals.g_World.GetPlayerVehicle();

            // m_LightRayOn is set in PostRenderProcessing, so this follows the state from the last
            // such call.
            if (m_LightRayOn)
            { 
                // Pitch runs from -5 at 0 ms to the cap of 5 at 200 ms; at 100 ms it is 0.
                float pitch = m_LightRayTimer / 20.0f;
                pitch -= 5.0f;
                if (pitch > 5.0f)
                {
                    pitch = 5.0f;
                }
                // Sweep angle lies in [-1/3, 1/3], so volume is 1 when the ray points straight and
                // 1/3 at either end of the sweep.
                float volume = 1.0f - (2.0f * Math.Abs(CalculateLightraySweepAngle()));
                
                AudioHelper.SetVariable(m_LightrayCue, "Pitch", pitch);
                AudioHelper.SetVariable(m_LightrayCue, "Volume", volume);
                AudioHelper.Play(m_LightrayCue);
            }
            else
            {
                AudioHelper.Stop(m_LightrayCue);
            }
            
            if (vehicle.FiringSpray)
            {
                // Volume fades in over 200 ms; at 100 ms it is 0.5.
                float volume = m_SprayTimer / 200.0f;
                if (volume > 1.0f)
                {
                    volume = 1.0f;
                }
                AudioHelper.SetVariable(m_SprayCue, "Volume", volume);
                AudioHelper.Play(m_SprayCue);
            }
            else
            {
                AudioHelper.Stop(m_SprayCue);
            }

            if (vehicle.FiringFlamethrower)
            {
                // First frame of firing: the start cue is played unless an earlier one is still
                // playing, and the state becomes starting.
                if (!m_FlameThrowerStarting && !m_FlameThrowerBurning)
                {
                    if (m_BurnStartCue == null ||
                        !m_BurnStartCue.IsPlaying)
                    {
                        m_BurnStartCue = AudioHelper.PlayCue("BurnStart");
                    }
                    m_FlameThrowerStarting = true;
                }
                // Once the start cue has finished, the state becomes burning and the loop cue
                // plays; this also runs on every later frame while firing.
                if (m_BurnStartCue == null ||
                    !m_BurnStartCue.IsPlaying)
                {
                    m_FlameThrowerStarting = false;
                    m_FlameThrowerBurning = true;
                    AudioHelper.Play(m_BurnCue);
                }
            }
            else
            {
                // Releasing after burning plays the end cue and stops the loop; releasing during
                // start only clears the flag and leaves the start cue playing.
                if (m_FlameThrowerBurning)
                {
                    AudioHelper.PlayCue("BurnEnd");
                    m_FlameThrowerBurning = false;
                    AudioHelper.Stop(m_BurnCue);
                }
                else
                {
                    m_FlameThrowerStarting = false;
                }
            }

            base.UpdateAudio(deltaMilliSeconds);
        }

        /// <summary>
        /// Sine of timer/200 divided by 3: a sweep of ±1/3 rad repeating about every 1257 ms; at
        /// 314 ms it is close to +1/3.
        /// </summary>
        private float CalculateLightraySweepAngle()
        {
            return (float)Math.Sin(m_LightRayTimer / 200.0f) / 3;
        }

        /// <summary>
        /// Returns false while a bomb is active, so only one can run; the bomb stays where the
        /// vehicle was when it was triggered.
        /// </summary>
        public bool TriggerRadiationBomb()
        {
            if (!m_BombOn)
            {
                m_RadiationBomb.Translation = GameGlobals.g_World.GetPlayerVehicle().Translation;
                
                m_BombScale = Matrix.Identity;
                m_BombTimer = 0.0f;
                m_BombOn = true;

                Cue cue = AudioHelper.GetCue("Bomb");
                AudioHelper.Play(cue);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a thin frustum from the ray origin with a very small vertical field of view and
        /// an aspect of 100, far plane scale times 5 (at least 1). Each instance inside it in a
        /// growth within 600 units is hatched or killed. The scan of a growth stops once it is no
        /// longer in use.
        /// </summary>
        private void RadiateGrowths(Matrix transform, float scale, bool bHatch)
        {
            Growth[] growths = GameGlobals.g_BiohazardMgr.GetGrowths();

            // Looking at Translation minus Forward aims the frustum along the bone's -Forward
            // axis.
            Vector3 forward = transform.Translation - transform.Forward;
            Matrix viewMatrix = Matrix.CreateLookAt(transform.Translation, forward, transform.Up);
            float effectScale = scale * c_DefaultLightRaySize;
            if (effectScale < 1.0f)
            {
                effectScale = 1.0f;
            }
            Matrix projectionMatrix = Matrix.CreatePerspectiveFieldOfView(0.022439947f, 100.0f, 0.1f, effectScale);

            m_Frustum.Matrix = viewMatrix * projectionMatrix;

            foreach (Growth growth in growths)
            {
                if (growth.InUse)
                {
                    if ((growth.Translation - transform.Translation).Length() < 600.0f)
                    {
                        // The count is read once before the loop, so instances changed by kills or
                        // hatches within the loop are not recounted.
                        int instanceCount = growth.GetActiveInstanceCount();
                        for (int j = 0; j < instanceCount; j++)
                        {
                            Vector3 instancePos = growth.GetInstanceWorldPosition(j);

                            if (m_Frustum.Contains(instancePos) == ContainmentType.Contains)
                            {
                                if (bHatch)
                                {
                                    growth.TriggerHatch(j);
                                }
                                else
                                {
                                    growth.KillInstance(j);
                                }
                                if (!growth.InUse)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Coarse test on the growth centre within twice the radius, then each instance within the
        /// radius is killed. Example: radius 250 tests growths within 500 and kills instances
        /// within 250.
        /// </summary>
        private void WitherGrowths(Vector3 position, float radius)
        {
            Growth[] growths = GameGlobals.g_BiohazardMgr.GetGrowths();

            foreach (Growth growth in growths)
            {
                if (growth.InUse)
                {
                    Vector3 dist = growth.Translation - position;
                    if (dist.Length() < radius * 2)
                    {
                        int instanceCount = growth.GetActiveInstanceCount();
                        for (int j = 0; j < instanceCount; j++)
                        {
                            Vector3 instancePos = growth.GetInstanceWorldPosition(j);

                            if ((instancePos - position).Length() < radius)
                            {
                                growth.KillInstance(j);

                                if (!growth.InUse)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Frustum of 22.5 degrees, square aspect, reaching c_FireRange. Hives within 800 units get
        /// the frustum to test themselves. Ambient AI vehicles and bugs inside it take frame
        /// seconds as damage, 0.016 for a 16 ms frame.
        /// </summary>
        private void SetOnFire(Matrix transform)
        {
            Hive[] hives = GameGlobals.g_BiohazardMgr.GetHives();

            Vector3 forward = transform.Translation - transform.Forward;
            Matrix viewMatrix = Matrix.CreateLookAt(transform.Translation, forward, transform.Up);
            Matrix projectionMatrix = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(22.5f), 1.0f, 0.1f, c_FireRange);

            m_Frustum.Matrix = viewMatrix * projectionMatrix;

            foreach (Hive hive in hives)
            {
                if (hive.IsActive())
                {
                    if ((hive.Translation - transform.Translation).Length() < 800.0f)
                    {
                        hive.CatchFire(m_Frustum);
                    }
                }
            }

            GameAIVehicle[] gridlocks = GameGlobals.g_World.GetAIAmbients();
            GameAIVehicle[] bugs = GameGlobals.g_BiohazardMgr.GetBugs();

            foreach (GameAIVehicle gridlock in gridlocks)
            {
                if (gridlock.Active &&
                    m_Frustum.Contains(gridlock.Translation) == ContainmentType.Contains)
                {
                    gridlock.TakeDamage(m_DeltaMilliSeconds / 1000.0f);
                }
            }
            foreach (GameAIVehicle bug in bugs)
            {
                if (bug.Active &&
                    m_Frustum.Contains(bug.Translation) == ContainmentType.Contains)
                {
                    bug.TakeDamage(m_DeltaMilliSeconds / 1000.0f);
                }
            }
        }

        /// <summary>
        /// Same cone shape as the flames but reaching 275 units; only bugs are hit, at twice the
        /// flame rate: a 16 ms frame deals 0.032.
        /// </summary>
        private void SprayStuff(Matrix transform)
        {
            Vector3 forward = transform.Translation - transform.Forward;
            Matrix viewMatrix = Matrix.CreateLookAt(transform.Translation, forward, transform.Up);
            Matrix projectionMatrix = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(22.5f), 1.0f, 0.1f, c_SprayRange);

            m_Frustum.Matrix = viewMatrix * projectionMatrix;

            GameAIVehicle[] bugs = GameGlobals.g_BiohazardMgr.GetBugs();

            foreach (GameAIVehicle bug in bugs)
            {
                if (bug.Active &&
                    m_Frustum.Contains(bug.Translation) == ContainmentType.Contains)
                {
                    bug.TakeDamage(m_DeltaMilliSeconds / 500.0f);
                }
            }
        }
    }
}
