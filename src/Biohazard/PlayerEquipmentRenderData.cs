/*
 * Render data for a player's equipment that adds two on/off flags, for the bomb and the light ray,
 * to the base entity render data; Clone copies both flags onto the object returned by the base
 * Clone.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace MazeRace.Biohazard
{
	public class PlayerEquipmentRenderData : GameEntityRenderData
	{
		public PlayerEquipmentRenderData()
		{
		}
		public PlayerEquipmentRenderData(Type renderDataType)
			: base(renderDataType)
		{
		}

		public override IRenderData Clone()
		{
			PlayerEquipmentRenderData cloned = (PlayerEquipmentRenderData)base.Clone();

			cloned.bombOn = this.bombOn;
			cloned.lightRayOn = this.lightRayOn;

			return cloned;
		}

		public bool bombOn;
		public bool lightRayOn;
	}
}
