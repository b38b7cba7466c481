/*
 * Emits, ages and draws point particles in one of six preset looks, kept in a fixed circular array
 * of vertices. The constructor fills the settings for the type and sizes the array. LoadContent
 * must run before any drawing, because it creates the texture, a vertex buffer of the same size
 * and the vertex declaration. Each frame ThreadDrawUpdate spreads new particles along the line
 * from the last emitter position and stamps them with the running clock. ThreadDraw then advances
 * that clock, retires expired particles from the front, uploads the array when it changed and
 * draws the live range with the shared particle effect.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MazeRace
{
    // A particle system: the XNA Particles3D sample's ParticleSystem with its ParticleEmitter folded in.
    // Its owner drives it on the render thread: ThreadDrawUpdate emits, ThreadDraw ages and draws.
    public class GameParticles : GameEntity
    {
        /// <summary>
        /// The constructor uses the type to pick one set of settings and an emission rate; the type
        /// itself is not kept.
        /// </summary>
        public enum ParticleType
        {
            ProjectileTrail,
            BugSpray,
            Fire,
            SmokePlume,
            Spray,
            FlameThrower
        }

        #region Fields

        // owners give the jets this speed (units/s); a jet's life times it covers the weapon's range
        private const float c_JetSpeed = 2000.0f;
        private const float c_SprayRange = 275.0f;
        private const float c_FireRange = 200.0f;

        /// <summary>
        /// Shared by all instances; AddParticle draws every random value of a particle from it.
        /// </summary>
        private static Random s_Random = new Random();

        private ParticleSettings m_Settings = new ParticleSettings();
        /// <summary>
        /// The emission rate of the preset; ThreadDrawUpdate places particles 1 / rate seconds
        /// apart.
        /// </summary>
        private float m_ParticlesPerSecond;

        // circular array: the live particles run from m_FirstActive up to m_FirstFree
        private ParticleVertex[] m_Particles;
        /// <summary>
        /// The oldest live particle; ThreadDraw moves it forward as particles expire.
        /// </summary>
        private int m_FirstActive;
        /// <summary>
        /// The slot the next particle goes into. One slot always stays empty so that equal indices
        /// mean no live particles, which leaves room for at most length - 1, for example 399 of
        /// 400.
        /// </summary>
        private int m_FirstFree;
        /// <summary>
        /// Set by AddParticle, so ThreadDraw uploads the array to the vertex buffer only after a
        /// change.
        /// </summary>
        private bool m_bNewParticles;
        /// <summary>
        /// Seconds since the system was last empty. Each particle stores this value at its birth,
        /// and the same value goes to the effect.
        /// </summary>
        private float m_CurrentTime;

        // emitter
        private Vector3 m_PreviousPosition;
        /// <summary>
        /// Emission time carried into the next frame, at most one particle interval.
        /// </summary>
        private float m_TimeLeftOver;
        /// <summary>
        /// ThreadDraw copies this flag into m_bEmittedLastFrame and then clears it, so a frame
        /// without emission makes the next burst restart at the emitter's position.
        /// </summary>
        private bool m_bEmitted;
        private bool m_bEmittedLastFrame;

        private Texture2D m_Texture;
        private VertexBuffer m_VertexBuffer;
        private VertexDeclaration m_VertexDeclaration;

        #endregion

        #region Construction

        /// <summary>
        /// The particle array is allocated after the switch because its size comes from the
        /// MaxParticles the preset sets.
        /// </summary>
        public GameParticles(string name, ParticleType type)
            : base(name, typeof(GameEntityRenderData))
        {
            ParticleSettings s = m_Settings;
            switch (type)
            {
                case ParticleType.ProjectileTrail:
                    s.TextureName = "smoke";
                    s.MaxParticles = 400;
                    s.Duration = TimeSpan.FromSeconds(3);
                    s.DurationRandomness = 1.5f;
                    // A trail particle keeps a tenth of the emitter velocity passed to
                    // ThreadDrawUpdate.
                    s.EmitterVelocitySensitivity = 0.1f;
                    s.MaxHorizontalVelocity = 5;
                    s.MinVerticalVelocity = -5;
                    s.MaxVerticalVelocity = 5;
                    s.MinColor = new Color(64, 96, 128, 255);
                    s.MaxColor = new Color(255, 255, 255, 128);
                    s.MinRotateSpeed = -4;
                    s.MaxRotateSpeed = 4;
                    s.MinStartSize = 5;
                    s.MaxStartSize = 15;
                    s.MinEndSize = 20;
                    s.MaxEndSize = 55;
                    m_ParticlesPerSecond = 100;
                    break;

                case ParticleType.SmokePlume:
                    s.TextureName = "smoke";
                    s.MaxParticles = 250;
                    s.Duration = TimeSpan.FromSeconds(5);
                    s.MaxHorizontalVelocity = 15;
                    s.MinVerticalVelocity = 10;
                    s.MaxVerticalVelocity = 20;
                    // Gravity and EndVelocity reach only the effect, as parameters in ThreadDraw;
                    // the CPU side never moves a particle after it is placed.
                    s.Gravity = new Vector3(-20, -5, 0);
                    s.EndVelocity = 0.75f;
                    s.MinRotateSpeed = -1;
                    s.MaxRotateSpeed = 1;
                    s.MinStartSize = 5;
                    s.MaxStartSize = 10;
                    s.MinEndSize = 50;
                    s.MaxEndSize = 200;
                    m_ParticlesPerSecond = 40;
                    break;

                case ParticleType.Fire:
                    s.TextureName = "fire";
                    s.MaxParticles = 500;
                    s.Duration = TimeSpan.FromSeconds(2);
                    s.DurationRandomness = 1;
                    s.MaxHorizontalVelocity = 15;
                    s.MinVerticalVelocity = -10;
                    s.MaxVerticalVelocity = 10;
                    s.Gravity = new Vector3(0, 15, 0);
                    s.MinColor = new Color(255, 255, 255, 10);
                    s.MaxColor = new Color(255, 255, 255, 40);
                    s.MinStartSize = 5;
                    s.MaxStartSize = 10;
                    s.MinEndSize = 10;
                    s.MaxEndSize = 40;
                    // Blend.One makes this preset additive; ThreadDraw sets the preset's blend
                    // before drawing and puts the translucent blend back afterwards.
                    s.DestinationBlend = Blend.One;
                    m_ParticlesPerSecond = 200;
                    break;

                case ParticleType.FlameThrower:
                    s.TextureName = "fire";
                    s.MaxParticles = 150;
                    // 200 / 2000 gives each flame particle a life of 0.1 s.
                    s.Duration = TimeSpan.FromSeconds(c_FireRange / c_JetSpeed);
                    s.MaxHorizontalVelocity = 100;
                    s.MinVerticalVelocity = -100;
                    s.MaxVerticalVelocity = 100;
                    s.MinColor = new Color(255, 255, 255, 40);
                    s.MaxColor = new Color(255, 255, 255, 120);
                    s.MinRotateSpeed = -4;
                    s.MaxRotateSpeed = 4;
                    s.MinStartSize = 10;
                    s.MaxStartSize = 20;
                    s.MinEndSize = 40;
                    s.MaxEndSize = 80;
                    s.DestinationBlend = Blend.One;
                    m_ParticlesPerSecond = 600;
                    break;

                case ParticleType.Spray:
                    s.TextureName = "spray";
                    // 275 / 2000 gives 0.1375 s. This preset and BugSpray leave MaxParticles at
                    // the ParticleSettings default.
                    s.Duration = TimeSpan.FromSeconds(c_SprayRange / c_JetSpeed);
                    s.MaxHorizontalVelocity = 100;
                    s.MinVerticalVelocity = -100;
                    s.MaxVerticalVelocity = 100;
                    s.MinColor = new Color(200, 230, 255, 64);
                    s.MaxColor = new Color(255, 255, 255, 160);
                    s.MinStartSize = 5;
                    s.MaxStartSize = 10;
                    s.MinEndSize = 20;
                    s.MaxEndSize = 40;
                    m_ParticlesPerSecond = 300;
                    break;

                case ParticleType.BugSpray:
                    s.TextureName = "spray";
                    s.Duration = TimeSpan.FromSeconds(c_SprayRange / c_JetSpeed);
                    s.MaxHorizontalVelocity = 50;
                    s.MinVerticalVelocity = -50;
                    s.MaxVerticalVelocity = 50;
                    s.MinColor = new Color(64, 255, 64, 128);
                    s.MaxColor = new Color(160, 255, 96, 200);
                    s.MinStartSize = 5;
                    s.MaxStartSize = 10;
                    s.MinEndSize = 10;
                    s.MaxEndSize = 20;
                    m_ParticlesPerSecond = 200;
                    break;
            }

            m_Particles = new ParticleVertex[s.MaxParticles];
        }

        #endregion

        #region Entity

        public override void LoadContent()
        {
            GraphicsDevice device = GameGlobals.g_GameObject.GraphicsDevice;

            // The texture is loaded from the Particles content folder under the preset's name, for
            // example Particles\\smoke.
            m_Texture = GameGlobals.g_GameObject.Content.Load<Texture2D>("Particles\\" + m_Settings.TextureName);
            // Sized like the particle array, so ThreadDraw can upload the whole array with one
            // SetData and draw using the same slot numbers.
            m_VertexBuffer = new VertexBuffer(device, typeof(ParticleVertex), m_Particles.Length, BufferUsage.WriteOnly);
            m_VertexDeclaration = new VertexDeclaration(device, ParticleVertex.VertexElements);

            base.LoadContent();
        }

        // live particles (the tests read it)
        internal int GetLiveParticleCount()
        {
            // Adding the length before the modulo keeps the result positive after wrapping: with
            // 400 slots, m_FirstActive 390 and m_FirstFree 5, (5 - 390 + 400) % 400 = 15.
            return (m_FirstFree - m_FirstActive + m_Particles.Length) % m_Particles.Length;
        }

        #endregion

        #region Render thread

        /// <summary>
        /// Emits from the last position to this one, at the particle rate of the type
        /// </summary>
        public void ThreadDrawUpdate(float deltaMilliSeconds, RenderMode renderMode, Vector3 position, Vector3 velocity)
        {
            // owners call this in every pass: emit once a frame
            if (renderMode != RenderMode.Translucent || GameGlobals.g_bRenderingShadows)
            {
                return;
            }

            // a new jet starts here, not along the way from where the last one stopped
            if (!m_bEmittedLastFrame)
            {
                m_PreviousPosition = position;
            }
            m_bEmitted = true;

            float elapsedTime = deltaMilliSeconds / 1000.0f;
            float timeBetweenParticles = 1.0f / m_ParticlesPerSecond;
            float timeToSpend = m_TimeLeftOver + elapsedTime;
            // currentTime counts from the end of the last particle interval. At 100 particles/s
            // (0.01 s apart), with 0.004 s left over and a 0.016 s frame, timeToSpend is 0.02. One
            // particle is placed at currentTime 0.006, which is 0.375 of the way from the previous
            // position. The remaining 0.01 carries over, because the loop needs strictly more than
            // one interval.
            float currentTime = -m_TimeLeftOver;

            while (timeToSpend > timeBetweenParticles)
            {
                currentTime += timeBetweenParticles;
                timeToSpend -= timeBetweenParticles;

                // Interpolating by the fraction of the frame spreads the new particles evenly
                // along the path the emitter moved this frame.
                AddParticle(Vector3.Lerp(m_PreviousPosition, position, currentTime / elapsedTime), velocity);
            }

            m_TimeLeftOver = timeToSpend;
            // The next frame interpolates from this position.
            m_PreviousPosition = position;
        }

        private void AddParticle(Vector3 position, Vector3 velocity)
        {
            // a full array drops the particle
            int nextFree = (m_FirstFree + 1) % m_Particles.Length;
            if (nextFree == m_FirstActive)
            {
                return;
            }

            // Only EmitterVelocitySensitivity of the emitter velocity is inherited; random
            // horizontal and vertical speeds are added on top.
            velocity *= m_Settings.EmitterVelocitySensitivity;

            float horizontalVelocity = MathHelper.Lerp(m_Settings.MinHorizontalVelocity, m_Settings.MaxHorizontalVelocity, (float)s_Random.NextDouble());
            // A random heading in the X-Z plane, split with cos and sin, keeps the horizontal
            // speed's length equal to horizontalVelocity.
            double horizontalAngle = s_Random.NextDouble() * MathHelper.TwoPi;
            velocity.X += horizontalVelocity * (float)Math.Cos(horizontalAngle);
            velocity.Z += horizontalVelocity * (float)Math.Sin(horizontalAngle);
            velocity.Y += MathHelper.Lerp(m_Settings.MinVerticalVelocity, m_Settings.MaxVerticalVelocity, (float)s_Random.NextDouble());

            m_Particles[m_FirstFree].Position = position;
            m_Particles[m_FirstFree].Velocity = velocity;
            // Random bytes are carried in each vertex; Next(255) yields values from 0 to 254.
            m_Particles[m_FirstFree].Random = new Color((byte)s_Random.Next(255), (byte)s_Random.Next(255), (byte)s_Random.Next(255), (byte)s_Random.Next(255));
            // The birth time on the system clock; ThreadDraw compares it with m_CurrentTime to
            // retire the particle.
            m_Particles[m_FirstFree].Time = m_CurrentTime;

            m_FirstFree = nextFree;
            m_bNewParticles = true;
        }

        /// <summary>
        /// Ages the particles, retires the dead ones and draws the live ones
        /// </summary>
        public override void ThreadDraw(float deltaMilliSeconds, RenderMode renderMode)
        {
            // owners call this in every pass: age and draw once a frame
            if (renderMode != RenderMode.Translucent || GameGlobals.g_bRenderingShadows)
            {
                return;
            }

            // Passes this frame's emission flag to the next ThreadDrawUpdate and clears it for the
            // frame after.
            m_bEmittedLastFrame = m_bEmitted;
            m_bEmitted = false;

            m_CurrentTime += deltaMilliSeconds / 1000.0f;

            float duration = (float)m_Settings.Duration.TotalSeconds;
            // Only the front is tested. Particles are appended with non-decreasing birth times, so
            // once the loop reaches one younger than Duration, every particle after it is younger
            // too.
            while (m_FirstActive != m_FirstFree && m_CurrentTime - m_Particles[m_FirstActive].Time >= duration)
            {
                m_FirstActive = (m_FirstActive + 1) % m_Particles.Length;
            }

            // nothing left: restart the clock so that it keeps its precision
            if (m_FirstActive == m_FirstFree)
            {
                // No stored birth time survives the reset, so none is measured against the new
                // zero.
                m_CurrentTime = 0.0f;
                return;
            }

            GraphicsDevice device = GameGlobals.g_GameObject.GraphicsDevice;

            if (m_bNewParticles)
            {
                // The whole array is uploaded, live slots or not, but only when AddParticle ran
                // since the last upload.
                m_VertexBuffer.SetData(m_Particles);
                m_bNewParticles = false;
            }

            // the effect is shared by every system: set all of it
            Effect effect = GameGlobals.g_ParticleEffect;
            EffectParameterCollection parms = effect.Parameters;
            parms["View"].SetValue(GameGlobals.g_CurrCamera.GetRenderView());
            parms["Projection"].SetValue(GameGlobals.g_CurrCamera.GetRenderProjection());
            parms["ViewportHeight"].SetValue(device.Viewport.Height);
            // The effect receives the same clock that stamped each particle's Time.
            parms["CurrentTime"].SetValue(m_CurrentTime);
            parms["Duration"].SetValue(duration);
            parms["DurationRandomness"].SetValue(m_Settings.DurationRandomness);
            parms["Gravity"].SetValue(m_Settings.Gravity);
            parms["EndVelocity"].SetValue(m_Settings.EndVelocity);
            // Colours go in as RGB vectors, with alpha passed separately in the range 0 to 1: an
            // alpha of 128 becomes about 0.502.
            parms["MinColor"].SetValue(m_Settings.MinColor.ToVector3());
            parms["MaxColor"].SetValue(m_Settings.MaxColor.ToVector3());
            parms["MinAlpha"].SetValue(m_Settings.MinColor.A / 255.0f);
            parms["MaxAlpha"].SetValue(m_Settings.MaxColor.A / 255.0f);
            parms["MinRotateSpeed"].SetValue(m_Settings.MinRotateSpeed);
            parms["MaxRotateSpeed"].SetValue(m_Settings.MaxRotateSpeed);
            parms["MinStartSize"].SetValue(m_Settings.MinStartSize);
            parms["MaxStartSize"].SetValue(m_Settings.MaxStartSize);
            parms["MinEndSize"].SetValue(m_Settings.MinEndSize);
            parms["MaxEndSize"].SetValue(m_Settings.MaxEndSize);
            parms["Texture"].SetValue(m_Texture);
            // Presets whose rotate speeds are both zero use the non-rotating technique;
            // SmokePlume, with -1 to 1, uses the rotating one.
            effect.CurrentTechnique = effect.Techniques[(m_Settings.MinRotateSpeed == 0 && m_Settings.MaxRotateSpeed == 0) ? "NonRotatingParticles" : "RotatingParticles"];

            // the point-sprite states come with the effect's pass
            device.RenderState.SourceBlend = m_Settings.SourceBlend;
            device.RenderState.DestinationBlend = m_Settings.DestinationBlend;
            device.RenderState.BlendFunction = m_Settings.BlendFunction;
            // Stream 0 reads the buffer with the ParticleVertex stride, so slot i of m_Particles
            // is vertex i.
            device.Vertices[0].SetSource(m_VertexBuffer, 0, ParticleVertex.SizeInBytes);
            device.VertexDeclaration = m_VertexDeclaration;

            effect.Begin();
            for (int pass = 0; pass < effect.CurrentTechnique.Passes.Count; pass++)
            {
                effect.CurrentTechnique.Passes[pass].Begin();
                // A contiguous live range takes one draw. A wrapped range, for example 390 to 5 in
                // 400 slots, takes 10 points from 390 and then 5 from 0.
                if (m_FirstActive < m_FirstFree)
                {
                    device.DrawPrimitives(PrimitiveType.PointList, m_FirstActive, m_FirstFree - m_FirstActive);
                }
                else
                {
                    // the live particles wrap around the end of the array
                    device.DrawPrimitives(PrimitiveType.PointList, m_FirstActive, m_Particles.Length - m_FirstActive);
                    // A m_FirstFree of 0 means the live range ends exactly at the array's end,
                    // leaving nothing at the start to draw.
                    if (m_FirstFree > 0)
                    {
                        device.DrawPrimitives(PrimitiveType.PointList, 0, m_FirstFree);
                    }
                }
                effect.CurrentTechnique.Passes[pass].End();
            }
            effect.End();

            // back to the translucent pass's blend (GameWorld.SetAlphaBlend)
            device.RenderState.SourceBlend = Blend.SourceAlpha;
            device.RenderState.DestinationBlend = Blend.One;
            device.RenderState.BlendFunction = BlendFunction.Add;
        }

        #endregion
    }
}
