/*
 * Holds a snapshot of the scene lighting for rendering: three point-light positions with on flags,
 * two directional lights that each have a direction, diffuse and specular color, and one ambient
 * color.
 */
using System;

using Microsoft.Xna.Framework;

namespace MazeRace
{
    public class GameLightsRenderData : GameEntityRenderData
    {
        #region Public Members
        public Vector3[] pointPos = new Vector3[3];
        public int[] pointOn = new int[3];
        public Vector3[] dirDir = new Vector3[2];
        public Vector3[] dirDiff = new Vector3[2];
        public Vector3[] dirSpec = new Vector3[2];
        public Vector3 ambient;
        #endregion

        #region Base Class Overrides
        public GameLightsRenderData() : base() {}
        public GameLightsRenderData(Type renderDataType) : base(renderDataType) { }

        /// <summary>
        /// Copies the fields declared here after base.Clone has built the object. The loop bounds 2
        /// and 3 are hard-coded and must match the array sizes above, and each element is copied
        /// into the arrays reached through newData.
        /// </summary>
        override public IRenderData Clone()
        {
            GameLightsRenderData newData = (GameLightsRenderData)base.Clone();
            newData.ambient = this.ambient;

            for (int ii = 0; ii < 2; ++ii)
            {
                newData.dirDir[ii] = this.dirDir[ii];
                newData.dirDiff[ii] = this.dirDiff[ii];
                newData.dirSpec[ii] = this.dirSpec[ii];
            }

            for (int ii = 0; ii < 3; ++ii)
            {
                newData.pointPos[ii] = this.pointPos[ii];
                newData.pointOn[ii] = this.pointOn[ii];
            }
            
            return newData;
        }
        #endregion
    }
}
