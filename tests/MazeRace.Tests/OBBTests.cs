/*
 * Checks the oriented-box intersection: the normal it returns for overlapping boxes, a rotated box
 * held apart on a face axis, and a pair that only an edge cross-product axis separates.
 */
using System;
using MazeRace.Utilities;
using Microsoft.Xna.Framework;
using Xunit;

namespace MazeRace.Tests
{
    public class OBBTests
    {
        /// <summary>
        /// The box is built at the origin with its half extents, then given its rotation and moved
        /// to its centre.
        /// </summary>
        private static OBB Box(Vector3 center, Vector3 extents, Matrix rotation)
        {
            OBB box = new OBB(Vector3.Zero, extents);
            box.Rotation = rotation;
            box.Center = center;
            return box;
        }

        [Fact]
        public void OverlapGivesTheLeastPenetrationAxisPointingAwayFromTheOther()
        {
            // a ship-sized box sunk 2 units into the side of a wall block
            OBB wall = Box(new Vector3(0, 200, 0), new Vector3(200, 200, 200), Matrix.Identity);
            // The ship spans X -222 to -198 and the wall X -200 to 200, an overlap of 2. On Y and
            // Z the ship lies well inside the wall, so X has the least penetration, and each
            // normal points away from the other box.
            OBB ship = Box(new Vector3(-210, 100, 0), new Vector3(12, 6, 18), Matrix.Identity);

            Vector3 normal;
            Assert.True(ship.Intersects(out normal, ref wall));
            Assert.Equal(-Vector3.UnitX, normal);
            Assert.True(wall.Intersects(out normal, ref ship));
            Assert.Equal(Vector3.UnitX, normal);
        }

        [Fact]
        public void SeparatedBoxesDoNotIntersect()
        {
            OBB a = Box(Vector3.Zero, new Vector3(10, 10, 10), Matrix.Identity);
            // Along X, b reaches 10cos0.3+10sin0.3 ≈ 12.5 from its centre, so it starts near 12.5.
            // That is past a's face at 10, so the X axis separates them.
            OBB b = Box(new Vector3(25, 0, 0), new Vector3(10, 10, 10), Matrix.CreateRotationY(0.3f));
            Vector3 normal;
            Assert.False(a.Intersects(out normal, ref b));
        }

        [Fact]
        public void EdgeToEdgeBoxesAreSeparatedOnlyByACrossProductAxis()
        {
            // two long bars crossing above each other, turned 45 degrees about different axes: no face
            // axis separates them, only the cross product of their long edges does
            Matrix turnA = Matrix.CreateRotationZ(MathHelper.PiOver4);
            // Along world Y, which is the cross product of a's Z and b's X long edges, each bar is
            // a 45° diamond of half-height √2 ≈ 1.414, together about 2.83.
            Matrix turnB = Matrix.CreateRotationX(MathHelper.PiOver4);
            OBB a = Box(Vector3.Zero, new Vector3(1, 1, 50), turnA);
            OBB b = Box(new Vector3(0, 3.0f, 0), new Vector3(50, 1, 1), turnB);
            Vector3 normal;
            Assert.False(a.Intersects(out normal, ref b));

            // At 2.6, below the 2.83 sum, no axis separates the bars and they intersect; at 3.0
            // above they are apart.
            b.Center = new Vector3(0, 2.6f, 0);
            Assert.True(a.Intersects(out normal, ref b));
        }
    }
}
