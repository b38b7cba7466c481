using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using System;

namespace MazeRace
{
    /// <summary>
    /// Defaults give white particles 100 units across that live one second, so each field only
    /// needs setting where a system differs.
    /// </summary>
    public class ParticleSettings
    {
        // Name of the texture used by this particle system.
        public string TextureName;

        // Maximum number of particles that can be displayed at one time.
        public int MaxParticles = 100;

        // How long will each particle live, in seconds.
        public TimeSpan Duration = TimeSpan.FromSeconds(1);

        // If Duration is less than one second, this sets
        // the maximum range of random variation to add
        // to the particle lifetime.
        public float DurationRandomness;

        // Minimum and maximum particle velocities. Each particle is assigned
        // a random velocity within this range. Velocity is in units per second.
        public float MinHorizontalVelocity;
        public float MaxHorizontalVelocity;
        public float MinVerticalVelocity;
        public float MaxVerticalVelocity;
        
        // Sets how much the particle velocity should be influenced by
        // the velocity of the object that created it. This controls how
        // much the leftover particles seem to stick with the vehicle, or get
        // left behind as it moves around.
        public float EmitterVelocitySensitivity = 1;

        // Constant acceleration to apply to all particles. This affects their
        // position, velocity (speed and direction), but does not change their rotation or rotational velocity.
        public Vector3 Gravity = Vector3.Zero;

        // Velocity multiplier to slow down or speed up the particle overtime. This zero or negative values
        // are not valid. If 1, the particle will always travel in its initial path. If > 1, the particle
        // will continously accelerate in its initial direction. If < 1, the particle will continously slow down
        // along its initial path.
        public float EndVelocity = 1;
        /// <summary>
        /// Both ends default to white, so particles get no tint variation unless one of them is
        /// changed.
        /// </summary>
        public Color MinColor = Color.White;
        public Color MaxColor = Color.White;

        // Range of values controlling the particle size when first created.
        public float MinStartSize = 100;
        /// <summary>
        /// Start and end sizes all default to 100, so particles keep one size for their whole life
        /// unless a pair is changed.
        /// </summary>
        public float MaxStartSize = 100;

        // Range of values controlling the particle size when it is destroyed at the end of its life.
        public float MinEndSize = 100;
        public float MaxEndSize = 100;

        // Rotation
        public float MinRotateSpeed;
        /// <summary>
        /// Both default to zero, so particles do not spin unless a range is set.
        /// </summary>
        public float MaxRotateSpeed;

        // Control the exact blend mode used for drawing particles.
        public Blend SourceBlend = Blend.SourceAlpha;
        /// <summary>
        /// The defaults give standard alpha blending: the source is weighted by its alpha and added
        /// to the destination weighted by one minus that alpha.
        /// </summary>
        public Blend DestinationBlend = Blend.InverseSourceAlpha;
        public BlendFunction BlendFunction = BlendFunction.Add;
    }
}
