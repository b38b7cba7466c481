/*
 * Holds per-frame render state for a growth model: whether it is in use, a vanishing timer, a
 * hatching flag, and fixed-size per-instance arrays sized by Growth.c_MaxInstances. Clone copies
 * these onto the object produced by the base clone.
 */
using System;
using Microsoft.Xna.Framework;

namespace MazeRace.Biohazard
{
    public class GrowthRenderData : GameModelEntityRenderData
    {
		public bool		bInUse;
		public float	vanishingTimer;

		public bool bHatching;
		public int activeInstances;
		/// <summary>
		/// Parallel arrays: index i in bInstanceDead, hatchingScale and instances describes the
		/// same instance, and only indices below activeInstances are meaningful.
		/// </summary>
		public bool[]	bInstanceDead;
		public float[]	hatchingScale;
		public Matrix[] instances;

		public GrowthRenderData() {
			this.bInstanceDead = new bool[Growth.c_MaxInstances];
			this.hatchingScale = new float[Growth.c_MaxInstances];
			this.instances = new Matrix[Growth.c_MaxInstances];
		}
        public GrowthRenderData(Type renderDataType) : base(renderDataType) {
		}

        public override IRenderData Clone() {

			GrowthRenderData clonedData = (GrowthRenderData)base.Clone();

			clonedData.bInUse = this.bInUse;
			clonedData.vanishingTimer = this.vanishingTimer;
			
			clonedData.bHatching = this.bHatching;
			clonedData.activeInstances = this.activeInstances;

			// Only the first activeInstances slots are copied, so the clone's arrays must hold at
			// least that many entries.
			for (int i = 0; i < clonedData.activeInstances; i++) {
				clonedData.bInstanceDead[i] = this.bInstanceDead[i];
				clonedData.hatchingScale[i] = this.hatchingScale[i];
				clonedData.instances[i] = this.instances[i];
			}

			return clonedData;
        }
    }
}
