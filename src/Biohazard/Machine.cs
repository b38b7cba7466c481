using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

#if BIOHAZARD

namespace MazeRace.Biohazard
{
	public class Machine
	{
		public const int c_GrowthDrainCount = 3;
		private Matrix m_MachineTransform;
		public Matrix MachineTransform { get { return m_MachineTransform; } set { m_MachineTransform = value; } }
		private Matrix m_ConnectorTransform;
		public Matrix ConnectorTransform { get { return m_ConnectorTransform; } set { m_ConnectorTransform = value; } }
		private float m_CheckTimer = 0;
		private float m_EffectivenessPercent = 0;

		private GameRaceTrack.TilePosition m_Tile;
		private Growth[] m_DrainingGrowths = new Growth[c_GrowthDrainCount];
		private float[] m_GrowthDist = new float[c_GrowthDrainCount];

		private int m_Index = -1;
		public int Index
		{
			get { return m_Index; }
			set { m_Index = value; }
		}

		public Machine(Matrix machineTransform, Matrix connectorTransform)
		{
			m_MachineTransform = machineTransform;
			m_ConnectorTransform = connectorTransform;

			GameGlobals.g_Track.GetMazeIndicesFromLocation(out m_Tile, m_MachineTransform.Translation, false);
		}

		public Growth[] GetAttachedGrowths()
		{
			return m_DrainingGrowths;
		}

		public float GetEffectivnessPercent()
		{
			return m_EffectivenessPercent;
		}

		private void UpdateMazeData(int connections)
		{
			// Light up the tile on which the machine resides:
			GameRaceTrack.MazeInfo[,] mazeData = GameGlobals.g_Track.GetMazeData();
			mazeData[m_Tile.x, m_Tile.z].m_MachineStatus = connections + 1;
		}

		public bool IsVisible()
		{
			GameRaceTrackRenderData renderData = (GameRaceTrackRenderData)GameGlobals.g_Track.GetActiveRenderDataClone();
			return renderData.mazeData[m_Tile.x, m_Tile.z].bVisible;
		}

		public void Update(float deltaMilliSeconds)
		{
			m_CheckTimer += deltaMilliSeconds;
			if (m_CheckTimer > 1000) // check every second
			{
				Growth[] growths = GameGlobals.g_BiohazardMgr.GetGrowths();

				int count = 0;
				foreach (Growth growth in growths)
				{
					if (growth.InUse && !growth.IsWithering() && !growth.IsBeingTransported())
					{
						float dist = (growth.Translation - m_MachineTransform.Translation).Length();
						if (dist < GameGlobals.g_GameStatus.GetGrowthEnergyDistance())
						{
							if (count >= c_GrowthDrainCount)
							{
								// We already have the maximum amount of growths connected, 
								// let's see if this new one is closer to a machine than the farthest of them.
								int farthest = 0;
								for (int i = 1; i < c_GrowthDrainCount; i++)
								{
									if (m_GrowthDist[i] > m_GrowthDist[farthest])
										farthest = i;
								}
								if (dist < m_GrowthDist[farthest])
								{
									// This growth is closer than the one we already got.
									// Replace old one:
									m_DrainingGrowths[farthest] = growth;
									m_GrowthDist[farthest] = dist;
								}
							}
							else
							{
								m_DrainingGrowths[count] = growth;
								m_GrowthDist[count] = dist;
								count++;
							}
						}
					}
				}

				for (int i = count; i < c_GrowthDrainCount; i++)
				{
					m_DrainingGrowths[i] = null;
					m_GrowthDist[i] = 0;
				}

				UpdateMazeData(count);
				m_EffectivenessPercent = (1.0f/c_GrowthDrainCount) * 100 * count;

				m_CheckTimer = 0;
			}

		}
	}
}

#endif
