/*
 * Checks the particle emitters in two ways. Inside a running level, reflection reads the world's
 * private list of ambient AI vehicles and each vehicle's emitter, and the test waits until their
 * summed live count is positive. Standalone, it builds one emitter for each particle type and
 * feeds it in every render mode. It then checks the live count after the shadow-pass feed, the
 * translucent feed and a long unfed stretch. The standalone part needs the camera global that the
 * first game run sets.
 */
using System;
using System.Reflection;
using Microsoft.Xna.Framework;
using Xunit;

namespace MazeRace.Tests
{
    public class GameParticlesTests
    {
        // the ambient ships trail smoke while a level runs
        [Fact]
        public void AISmokeTrailsHoldParticlesWhileALevelRuns()
        {
            // GetField returns null if the private field is renamed, and the GetValue calls below
            // then throw instead of failing an assertion.
            FieldInfo ambients = typeof(GameWorld).GetField("m_AIAmbients", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo trail = typeof(GameAIVehicle).GetField("m_Particles", BindingFlags.NonPublic | BindingFlags.Instance);
            using (GameRun run = GameRun.Start())
            {
                run.StartLevel();
                // GameRun.WaitUntil throws a TimeoutException after 10000 ms if no vehicle's
                // emitter holds a live particle.
                run.WaitUntil(() =>
                {
                    int live = 0;
                    foreach (GameAIVehicle ai in (GameAIVehicle[])ambients.GetValue(GameGlobals.g_World))
                        live += ((GameParticles)trail.GetValue(ai)).GetLiveParticleCount();
                    return live > 0;
                }, 10000);
            }
        }

        // owners feed every pass: only the translucent one (not the shadow pass) emits, once a frame;
        // unfed, every particle retires after its duration
        [Fact]
        public void EachKindEmitsInTheTranslucentPassOnlyAndRetiresUnfed()
        {
            // the camera is set when the content is loaded; the game then ends, so nothing else draws
            GameGlobals.g_CurrCamera = null;
            using (GameRun run = GameRun.Start())
            {
                // The default 30 s wait applies here; disposing the run then sets the exit flag
                // and joins the game thread, so only the test draws the emitters below.
                run.WaitUntil(() => GameGlobals.g_CurrCamera != null);
            }

            foreach (GameParticles.ParticleType type in Enum.GetValues(typeof(GameParticles.ParticleType)))
            {
                GameParticles particles = new GameParticles("Test", type);
                particles.LoadContent();

                Feed(particles, RenderMode.Opaque);
                Feed(particles, RenderMode.OpaqueWithAlpha);
                // With the shadow flag set, the translucent feed counts as a shadow pass and must
                // add nothing. The flag is cleared again before the next feed, or it would emit
                // nothing too.
                GameGlobals.g_bRenderingShadows = true;
                Feed(particles, RenderMode.Translucent);
                GameGlobals.g_bRenderingShadows = false;
                Assert.Equal(0, particles.GetLiveParticleCount());

                Feed(particles, RenderMode.Translucent);
                Assert.True(particles.GetLiveParticleCount() > 0, type + " holds no particles");

                // 600 draws of 16.7 add up to 10020 of elapsed time with no update call, which the
                // test takes to be longer than every type's particle duration.
                for (int frame = 0; frame < 600; frame++)
                    particles.ThreadDraw(16.7f, RenderMode.Translucent);
                Assert.Equal(0, particles.GetLiveParticleCount());
            }
        }

        /// <summary>
        /// Each of the 30 frames calls the update before the draw in the same mode, moving the
        /// position 10 along Z per frame (0 to 290) with a fixed Forward*2000 vector.
        /// </summary>
        private static void Feed(GameParticles particles, RenderMode mode)
        {
            for (int frame = 0; frame < 30; frame++)
            {
                particles.ThreadDrawUpdate(16.7f, mode, new Vector3(0, 0, frame * 10), Vector3.Forward * 2000.0f);
                particles.ThreadDraw(16.7f, mode);
            }
        }
    }
}
