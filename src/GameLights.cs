/*
 * Holds the scene's ambient color, two opposite directional lights and up to three point lights,
 * and writes them into GameLightsRenderData. Point-light candidates collect in a 50-entry buffer
 * through AddPointLight. PostRenderProcessing keeps the three nearest the current camera, and
 * SetRenderData copies every value into the fill data, then clears the on flags and the buffer.
 * While the alarm is on, UpdateEntity pulses the red channel of the main light.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace MazeRace
{
	public class GameLights : GameEntity
	{
		public const int c_DirectionalLightCount = 2;
		public const int c_PointLightCount = 3;

		private Vector3 m_AmbientLightColor;
		private Vector3[] m_DirLightDirections = new Vector3[c_DirectionalLightCount];
		private Vector3[] m_DirLightDiffuseColors = new Vector3[c_DirectionalLightCount];
		private Vector3[] m_DirLightSpecularColors = new Vector3[c_DirectionalLightCount];
		private Vector3 m_MainDirLightDiffColor = Vector3.Zero;

		/// <summary>
		/// One flag per point slot, set to 1 when PostRenderProcessing fills that slot; copied
		/// unchanged into the render data's pointOn array.
		/// </summary>
		private int[] m_PointLightsOn = new int[c_PointLightCount];
		private Vector3[] m_PointLightPositions = new Vector3[c_PointLightCount];
		/// <summary>
		/// AddPointLight silently drops any candidate past the 50th until the buffer is cleared.
		/// </summary>
		private Vector3[] m_TempPointLightPosBuffer = new Vector3[50];
		private float[] m_TempPointLightDist = new float[50];
		private int m_TempPointLights = 0;

		private float m_AlarmTimer = 0;
		private bool m_bAlarm = false;
		public void SetAlarm(bool on)
		{
			// The timer restarts only on an off-to-on change, so repeated SetAlarm(true) calls
			// keep the pulse running without a jump.
			if (on && m_bAlarm == false)
				m_AlarmTimer = 0;

			m_bAlarm = on;
		}

		public GameLights(string name)
			: base(name, typeof(GameLightsRenderData))
		{
			m_AmbientLightColor = Vector3.Zero;

			m_DirLightDirections[0] = Vector3.One;
			m_DirLightDiffuseColors[0] = Vector3.Zero;
			m_DirLightSpecularColors[0] = Vector3.Zero;

			// The second light always points opposite the main light, and SetMainLightDirection
			// keeps that pairing.
			m_DirLightDirections[1] = -m_DirLightDirections[0];
			m_DirLightDiffuseColors[1] = new Vector3(.109f, .133f, .109f);
			m_DirLightSpecularColors[1] = new Vector3(.109f, .133f, .109f);

			m_DirLightDirections[0].Normalize();
			m_DirLightDirections[1].Normalize();
		}

		public void AddPointLight(Vector3 position)
		{
			if (m_TempPointLights < m_TempPointLightPosBuffer.Count())
			{
				m_TempPointLightPosBuffer[m_TempPointLights] = position;
				m_TempPointLights++;
			}
		}

		public void SetMainLightDirection(Vector3 dir)
		{
			dir.Normalize();
			m_DirLightDirections[0] = dir;
			m_DirLightDirections[1] = -dir;
		}

		public void SetMainLightColor(Color color)
		{
			Vector3 col = new Vector3((float)color.R / 255.0f, (float)color.G / 255.0f, (float)color.B / 255.0f);
			m_DirLightDiffuseColors[0] = col;
			m_DirLightSpecularColors[0] = col;
			// Ambient is a third of the main color: pure white (255,255,255) gives ambient
			// (0.333,0.333,0.333).
			m_AmbientLightColor = col / 3.0f;
			m_MainDirLightDiffColor = m_DirLightDiffuseColors[0];
		}

		public Vector3 GetAmbientColor()
		{
			// These getters read from the active render data clone, not from the fields this class
			// updates.
			GameLightsRenderData renderData = (GameLightsRenderData)GetActiveRenderDataClone();
			return renderData.ambient;
		}
		public Vector3[] GetDirLightsDirections()
		{
			GameLightsRenderData renderData = (GameLightsRenderData)GetActiveRenderDataClone();
			return renderData.dirDir;
		}
		public Vector3[] GetDirLightsDiffuseColors()
		{
			GameLightsRenderData renderData = (GameLightsRenderData)GetActiveRenderDataClone();
			return renderData.dirDiff;
		}
		public Vector3[] GetDirLightsSpecularColors()
		{
			GameLightsRenderData renderData = (GameLightsRenderData)GetActiveRenderDataClone();
			return renderData.dirSpec;
		}
		public int[] GetPointLightsOn()
		{
			GameLightsRenderData renderData = (GameLightsRenderData)GetActiveRenderDataClone();
			return renderData.pointOn;
		}
		public Vector3[] GetPointLightPositions()
		{
			GameLightsRenderData renderData = (GameLightsRenderData)GetActiveRenderDataClone();
			return renderData.pointPos;
		}

		// IGameEntity implementation:
		public override void UpdateEntity(float deltaMilliSeconds)
		{
			// Restoring the stored color first keeps the alarm offset from adding up across
			// frames.
			m_DirLightDiffuseColors[0] = m_MainDirLightDiffColor;
			if (m_bAlarm)
			{
				// Alarm light:
				m_AlarmTimer += deltaMilliSeconds;
				// One sine cycle takes 2935 ms. At a timer of 733.75 the angle is pi/2, so alarm
				// is 2 and red rises by 2; at 2201.25 the angle is 3pi/2 and red gets nothing.
				const float alarmTime = 4 * 733.75f;
				float alarmRad = m_AlarmTimer / alarmTime * 2.0f; // Goes around once every alarmTime milliseconds
				alarmRad *= MathHelper.Pi;
				float alarm = (float)Math.Sin(alarmRad) + 1.0f;
				m_DirLightDiffuseColors[0].X += alarm;
			}
		}

		public override void PostRenderProcessing()
		{
			// Look through the m_TempPointLightPos* data we gathered during the frame 
			// and figure out the closest 3 lights to the camera:
			Vector3 camPos = GameGlobals.g_CurrCamera.Translation;
			for (int dst = 0; dst < m_TempPointLights; dst++)
			{
				m_TempPointLightDist[dst] = (camPos - m_TempPointLightPosBuffer[dst]).Length();
			}

			// Selection of the three nearest: each slot takes the smallest remaining distance, and
			// that entry is then set to 100000 so the strict less-than skips it. Candidates 100000
			// or more away never win a slot.
			for (int slot = 0; slot < c_PointLightCount; slot++)
			{
				float minDist = 100000.0f;
				int minDstIndex = -1;
				for (int dst = 0; dst < m_TempPointLights; dst++)
				{
					if (m_TempPointLightDist[dst] < minDist)
					{
						minDist = m_TempPointLightDist[dst];
						minDstIndex = dst;
					}
				}

				// With fewer than three candidates, the remaining slots keep the off flag left by
				// the reset in SetRenderData or by the initial zero.
				if (minDstIndex >= 0)
				{
					m_PointLightsOn[slot] = 1;
					m_PointLightPositions[slot] = m_TempPointLightPosBuffer[minDstIndex];
					m_TempPointLightDist[minDstIndex] = 100000.0f; // Kinda hacky but it works :-/
				}
			}

			base.PostRenderProcessing();
		}

		public override void SetRenderData()
		{
			GameLightsRenderData lightsRenderData = (GameLightsRenderData)m_RenderFillData;
			lightsRenderData.ambient = m_AmbientLightColor;
			for (int i = 0; i < c_DirectionalLightCount; i++)
			{
				lightsRenderData.dirDir[i] = m_DirLightDirections[i];
				lightsRenderData.dirDiff[i] = m_DirLightDiffuseColors[i];
				lightsRenderData.dirSpec[i] = m_DirLightSpecularColors[i];
			}

			for (int i = 0; i < c_PointLightCount; i++)
			{
				lightsRenderData.pointOn[i] = m_PointLightsOn[i];
				lightsRenderData.pointPos[i] = m_PointLightPositions[i];

				// Reset on/off flag:
				m_PointLightsOn[i] = 0;
			}

			base.SetRenderData();

			// Emptying the buffer here makes the next round of AddPointLight calls start from zero
			// candidates.
			m_TempPointLights = 0;
		}
	}
}
