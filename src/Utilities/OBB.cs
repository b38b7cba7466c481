using System;
using Microsoft.Xna.Framework;

namespace MazeRace.Utilities
{
    // Oriented bounding box: a centre, half sizes along the box axes and a rotation
    public class OBB
    {
        #region Private Members
        private Vector3 m_Center;
        private Vector3 m_Extents;
        /// <summary>
        /// Identity by default, so a box whose rotation is never set has world-aligned unit axes.
        /// </summary>
        private Matrix m_Rotation = Matrix.Identity;
        #endregion

        public OBB(Vector3 center, Vector3 extents)
        {
            m_Center = center;
            m_Extents = extents;
        }

        public Vector3 Center
        {
            get { return m_Center; }
            set { m_Center = value; }
        }

        // may carry the bone scale: the axes are its rows, their lengths scale the extents
        public Matrix Rotation
        {
            get { return m_Rotation; }
            set { m_Rotation = value; }
        }

        // Separating axis test of the two boxes. On a hit, collisionNormal is the axis of least
        // penetration, pointing from the other box towards this one.
        public bool Intersects(out Vector3 collisionNormal, ref OBB other)
        {
            Vector3[] axesA = new Vector3[3];
            Vector3[] axesB = new Vector3[3];
            Vector3 extA = GetWorldAxes(axesA);
            Vector3 extB = other.GetWorldAxes(axesB);

            // Fifteen candidate axes: the three face normals of each box (0..5), then the nine
            // edge cross products at 6 + i*3 + j.
            Vector3[] testAxes = new Vector3[15];
            for (int i = 0; i < 3; i++)
            {
                testAxes[i] = axesA[i];
                testAxes[3 + i] = axesB[i];
                for (int j = 0; j < 3; j++)
                    testAxes[6 + i * 3 + j] = Vector3.Cross(axesA[i], axesB[j]);
            }

            // Points from the other box to this one, so a negative projection flips the normal
            // towards this box.
            Vector3 centerDiff = m_Center - other.m_Center;
            float minOverlap = float.MaxValue;
            collisionNormal = Vector3.Zero;

            foreach (Vector3 testAxis in testAxes)
            {
                // parallel edges give no cross-product axis
                float length = testAxis.Length();
                // Two parallel edges give a zero cross product; normalizing it would divide by
                // about zero.
                if (length < 0.0001f)
                    continue;
                Vector3 axis = testAxis / length;

                float distance = Vector3.Dot(centerDiff, axis);
                // Sum of the two projected half lengths minus the centre distance. For example,
                // half sizes 1 and 1 with centres 1.5 apart give an overlap of 0.5.
                float overlap = Project(axesA, extA, axis) + Project(axesB, extB, axis) - Math.Abs(distance);
                // A single gap on any axis means no hit, and touching (overlap 0) counts as a gap.
                if (overlap <= 0.0f)
                {
                    collisionNormal = Vector3.Zero;
                    return false;
                }
                if (overlap < minOverlap)
                {
                    minOverlap = overlap;
                    collisionNormal = distance < 0.0f ? -axis : axis;
                }
            }
            return true;
        }

        // unit axes of the box in world space, returns the half sizes along them
        private Vector3 GetWorldAxes(Vector3[] axes)
        {
            axes[0] = new Vector3(m_Rotation.M11, m_Rotation.M12, m_Rotation.M13);
            axes[1] = new Vector3(m_Rotation.M21, m_Rotation.M22, m_Rotation.M23);
            axes[2] = new Vector3(m_Rotation.M31, m_Rotation.M32, m_Rotation.M33);
            // The row lengths are read before Normalize. For example, a row of length 2 with
            // extent 5 gives a half size of 10.
            Vector3 extents = new Vector3(m_Extents.X * axes[0].Length(), m_Extents.Y * axes[1].Length(), m_Extents.Z * axes[2].Length());
            for (int i = 0; i < 3; i++)
                axes[i].Normalize();
            return extents;
        }

        // half length of a box projected on an axis
        private static float Project(Vector3[] axes, Vector3 extents, Vector3 axis)
        {
            return extents.X * Math.Abs(Vector3.Dot(axes[0], axis))
                + extents.Y * Math.Abs(Vector3.Dot(axes[1], axis))
                + extents.Z * Math.Abs(Vector3.Dot(axes[2], axis));
        }
    }
}
