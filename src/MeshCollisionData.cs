/*
 * Holds one mesh's oriented collision box, the box's offset from the pivot, and the mesh it
 * belongs to.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using MazeRace.Utilities;

namespace MazeRace
{
    class MeshCollisionData
    {
        public OBB m_BoundingBox;
        public Vector3 m_BoundBoxPivotOffset;
        public ModelMesh m_MeshReference;

        public MeshCollisionData()
        {
            m_BoundingBox = null;
            m_BoundBoxPivotOffset = Vector3.Zero;
            m_MeshReference = null;
        }
    }
}
