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
		public bool[]	bInstanceDead;
		public float[]	hatchingScale;
		public Matrix[] instances;

		public GrowthRenderData() {
			this.bInstanceDead = new bool[20];
			this.hatchingScale = new float[20];
			this.instances = new Matrix[20];
		}
        public GrowthRenderData(Type renderDataType) : base(renderDataType) {
		}

        public override IRenderData Clone() {

			GrowthRenderData clonedData = (GrowthRenderData)base.Clone();

			clonedData.bInUse = this.bInUse;
			clonedData.vanishingTimer = this.vanishingTimer;
			
			clonedData.bHatching = this.bHatching;
			clonedData.activeInstances = this.activeInstances;

			for (int i = 0; i < clonedData.activeInstances; i++) {
				clonedData.bInstanceDead[i] = this.bInstanceDead[i];
				clonedData.hatchingScale[i] = this.hatchingScale[i];
				clonedData.instances[i] = this.instances[i];
			}

			return clonedData;
        }
    }
}
