/*
 * Holds per-frame lightning render state: an instance count and up to 40 transform matrices. Clone
 * copies the count and only that many leading matrices into the object returned by the base Clone.
 */
using System;
using Microsoft.Xna.Framework;

namespace MazeRace.Biohazard
{
    public class BiohazardManagerRenderData : GameEntityRenderData
    {
        public int lightningInstanceCount;

        public Matrix[] lightningMatrices = new Matrix[40];

        public BiohazardManagerRenderData()
        {

        }

        public BiohazardManagerRenderData(Type renderDataType)
            : base(renderDataType)
        {

        }

        public override IRenderData Clone()
        {
            BiohazardManagerRenderData data = (BiohazardManagerRenderData)base.Clone();

            data.lightningInstanceCount = lightningInstanceCount;
            // The count must stay within 0 to 40, the array length.
            for (int i = 0; i < lightningInstanceCount; i++)
            {
                data.lightningMatrices[i] = lightningMatrices[i];
            }

            return data;
        }
    }
}
