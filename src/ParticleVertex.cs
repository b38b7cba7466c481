/*
 * Defines the vertex layout used to draw particles as points: a position, a velocity, a random
 * color and a time value, packed into 32 bytes per vertex.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MazeRace
{
    /// <summary>
    /// Custom vertex structure for drawing points as particles.
    /// </summary>
    struct ParticleVertex
    {
        public Vector3 Position;
        public Vector3 Velocity;
        public Color Random;
        public float Time;

        public const int SizeInBytes = 32;
        /// <summary>
        /// Offsets follow the field order: Position at 0, Velocity at 12 (tagged Normal), Random at
        /// 24 taking 4 bytes, and Time at 28 (tagged TextureCoordinate), ending at 32, which must
        /// equal SizeInBytes.
        /// </summary>
        public static readonly VertexElement[] VertexElements = new VertexElement[]
        {
            new VertexElement(
                0,
                0,
                VertexElementFormat.Vector3,
                VertexElementMethod.Default,
                VertexElementUsage.Position,
                0
            ),
            new VertexElement(
                0,
                12,
                VertexElementFormat.Vector3,
                VertexElementMethod.Default,
                VertexElementUsage.Normal,
                0
            ),

            new VertexElement(
                0,
                24,
                VertexElementFormat.Color,
                VertexElementMethod.Default,
                VertexElementUsage.Color,
                0
            ),
            new VertexElement(
                0,
                28,
                VertexElementFormat.Single,
                VertexElementMethod.Default,
                VertexElementUsage.TextureCoordinate,
                0
            ),
        };
    }
}
