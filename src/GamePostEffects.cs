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
	public class GamePostEffects
	{
		public enum PostEffectType
		{
			None,
			BlackAndWhite,
			VideoNoise,
			Blur,
			Bloom,

			/// <summary>
			/// Count of the real effect types, not an effect; keep it last.
			/// </summary>
			MaxPostEffectTypes
		}

		class EffectParameters
		{
			public EffectParameter BloomThreshold;
			public EffectParameter BloomIntensity;
			public EffectParameter BaseIntensity;
			public EffectParameter BloomSaturation;
			public EffectParameter BaseSaturation;
			public EffectParameter ScreenTexture;
			public EffectParameter EffectTexture;
			public EffectParameter SampleWeightsHor;
			public EffectParameter SampleOffsetsHor;
			public EffectParameter SampleWeightsVer;
			public EffectParameter SampleOffsetsVer;
		};

		// The effect parameters need to be stored globally because 
		// GraphicsDevice.SetRenderState(..) can wipe them out 
		// when using a RenderTarget2D (last tested with v3.1.0810)
		static EffectParameters s_GlobalPostEffectParms = new EffectParameters();
		/// <summary>
		/// Call after g_PostEffectsShader is loaded and before any Draw, since RenderPass and
		/// InitBlur read these cached parameters. Names must match the shader's.
		/// </summary>
		public static void StoreGlobalEffectParameters()
		{
			Effect shader = GameGlobals.g_PostEffectsShader;
			s_GlobalPostEffectParms.BloomThreshold = shader.Parameters["BloomThreshold"];
			s_GlobalPostEffectParms.BloomIntensity = shader.Parameters["BloomIntensity"];
			s_GlobalPostEffectParms.BaseIntensity = shader.Parameters["BaseIntensity"];
			s_GlobalPostEffectParms.BloomSaturation = shader.Parameters["BloomSaturation"];
			s_GlobalPostEffectParms.BaseSaturation = shader.Parameters["BaseSaturation"];
			s_GlobalPostEffectParms.ScreenTexture = shader.Parameters["ScreenTexture"];
			s_GlobalPostEffectParms.EffectTexture = shader.Parameters["EffectTexture"];
			s_GlobalPostEffectParms.SampleWeightsHor = shader.Parameters["SampleWeightsHor"];
			s_GlobalPostEffectParms.SampleOffsetsHor = shader.Parameters["SampleOffsetsHor"];
			s_GlobalPostEffectParms.SampleWeightsVer = shader.Parameters["SampleWeightsVer"];
			s_GlobalPostEffectParms.SampleOffsetsVer = shader.Parameters["SampleOffsetsVer"];
		}

		/// <summary>
		/// These are read only once, by InitBlur, so changes after the first Blur or Bloom draw
		/// have no effect.
		/// </summary>
		public float m_BloomThreshold = 0.8f;
		public float m_BloomIntensity = 1; // Strength of the bloom effect
		public float m_BaseIntensity = 1; // Strength of the non-bloom part of the rendering
		public float m_BloomSaturation = 0.6f; // Saturation for bloom objects
		public float m_BaseSaturation = 0.6f; // Saturation (colorfulness) for the rest of the rendering

		private VertexBuffer m_VertexBufferScreen;
		private VertexDeclaration m_VertexDeclaration;
		private Texture2D m_EffectTexture;
		private float m_UpdateTimer;
		private float m_LastUpdateTime;

		private bool m_bBlurInitialized;

		private int[] m_VideoNoiseData;
		private int m_VideoNoiseSize;
		private int m_VideoNoiseCopyOffset;

		private GameRenderTarget m_SourceRenderTarget;
		private GameRenderTarget[] m_WorkRenderTargets;

		public GamePostEffects(GameRenderTarget sourceRenderTarget)
		{
			// Create a vertex buffer to draw a full screen quad:
			VertexPositionTexture[] verts = new VertexPositionTexture[]
			{
				new VertexPositionTexture(new Vector3(-1, -1, 0.5f), new Vector2(				0,						1)),
				new VertexPositionTexture(new Vector3(-1,  1, 0.5f), new Vector2(				0,						0)),
				new VertexPositionTexture(new Vector3( 1, -1, 0.5f), new Vector2(				1,						1)),
				new VertexPositionTexture(new Vector3( 1,  1, 0.5f), new Vector2(				1,						0))
			};

			m_VertexBufferScreen = new VertexBuffer(GameGlobals.g_GameObject.GraphicsDevice, typeof(VertexPositionTexture), verts.Length, BufferUsage.WriteOnly);
			m_VertexBufferScreen.SetData<VertexPositionTexture>(verts);
			m_VertexDeclaration = new VertexDeclaration(GameGlobals.g_GameObject.GraphicsDevice, VertexPositionTexture.VertexElements);

			m_SourceRenderTarget = sourceRenderTarget;
			m_WorkRenderTargets = new GameRenderTarget[2];
			m_WorkRenderTargets[0] = new GameRenderTarget();
			m_WorkRenderTargets[1] = new GameRenderTarget();
			m_WorkRenderTargets[0].CreateRenderTarget(m_SourceRenderTarget.GetWidth(), m_SourceRenderTarget.GetHeight(), GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.DisplayMode.Format);
			m_WorkRenderTargets[1].CreateRenderTarget(m_SourceRenderTarget.GetWidth(), m_SourceRenderTarget.GetHeight(), GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.DisplayMode.Format);

			int width = m_SourceRenderTarget.GetWidth();
			int height = m_SourceRenderTarget.GetHeight();
			// Same size as the source, so one noise copy of width*height ints fills it.
			m_EffectTexture = new Texture2D(GameGlobals.g_GraphicsDeviceManager.GraphicsDevice, width, height);
		}

		/// <summary>
		/// deltaMilliSeconds drives the 100 ms noise refresh. None returns the source texture with
		/// no pass. Other effects return a work target's texture unless copied back.
		/// </summary>
		public Texture2D Draw(PostEffectType effectType, float deltaMilliSeconds, bool bCopyToSource)
		{
			m_UpdateTimer += deltaMilliSeconds;
			GameRenderTarget result = null;
			switch (effectType)
			{
				case PostEffectType.None:
					result = m_SourceRenderTarget; // This is the fastest and simplest solution.. Bypass any extra rendering / copying!
					break;
				case PostEffectType.BlackAndWhite:
					result = RenderPass("BlackAndWhite", 0, m_SourceRenderTarget.GetTexture(), null);
					break;
				case PostEffectType.VideoNoise:
					{
						// Kinda unoptimized solution but works for now..
						if (m_VideoNoiseData == null)
						{
							int width = m_SourceRenderTarget.GetWidth();
							int height = m_SourceRenderTarget.GetHeight();
							// Twice the screen's pixel count, so any offset below half still
							// leaves a full screen to copy. For example, 640x480 gives 614400
							// ints, with offsets 0..307199, each copying 307200.
							m_VideoNoiseSize = width * height * 2;
							m_VideoNoiseData = new int[m_VideoNoiseSize];
							m_VideoNoiseCopyOffset = 0;
							for (int i = 0; i < m_VideoNoiseSize; i++)
							{
								int rgb = GameGlobals.g_Random.Next(0xFF);
								// Next(0xFF) yields 0..254. The same value goes into the three
								// upper bytes with 0xFF in the lowest. Shifting by 24 may set the
								// sign bit, which the default unchecked context allows.
								m_VideoNoiseData[i] = 0xFF + (rgb << 8) + (rgb << 16) + (rgb << 24);
							}
						}
						// Between refreshes the previous noise frame is reused.
						if (m_LastUpdateTime < m_UpdateTimer - 100) // Update 10 fps
						{
							m_VideoNoiseCopyOffset = GameGlobals.g_Random.Next(0, m_VideoNoiseSize / 2);
							m_EffectTexture.SetData<int>(m_VideoNoiseData, m_VideoNoiseCopyOffset, m_VideoNoiseSize / 2, SetDataOptions.None);
							m_LastUpdateTime = m_UpdateTimer;
						}
						result = RenderPass("VideoNoise", 0, m_SourceRenderTarget.GetTexture(), m_EffectTexture);
						break;
					}
				case PostEffectType.Blur:
					InitBlur();
					result = RenderPass("Blur", 0, m_SourceRenderTarget.GetTexture(), null);
					break;
				case PostEffectType.Bloom:
					InitBlur();
					// Each pass writes a target other than the one it reads. Extract writes 0,
					// blur reads 0 and writes 1, and combine reads source and 1 and writes 0.
					result = RenderPass("BloomExtract", 0, m_SourceRenderTarget.GetTexture(), null);
					result = RenderPass("Blur", 1, result.GetTexture(), null);
					result = RenderPass("BloomCombine", 0, m_SourceRenderTarget.GetTexture(), result.GetTexture());
					break;
			}

			// Reference check, so None never copies the source onto itself.
			if (bCopyToSource && result != m_SourceRenderTarget)
			{
				// To make it easy for the caller to not know when a postprocess has done
				// its effect directly to the source or if it was copied to the work buffer,
				// we optionally copy the buffer back to the source.
				// The caller specifies if s/he wants this extra copy (bool flag is set)
				m_SourceRenderTarget.SetRenderTarget();
				GameGlobals.g_SpriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.None);
				GameGlobals.g_SpriteBatch.Draw(result.GetTexture(), Vector2.Zero, Color.White);
				GameGlobals.g_SpriteBatch.End();
				m_SourceRenderTarget.RestoreRenderTarget();
			}

			return result.GetTexture();
		}

		// Renders full screen with an effect
		// Specify what render target to render to and what effects texture to use:
		private GameRenderTarget RenderPass(string technique, int destIndex, Texture2D sourceTexture, Texture2D effectTexture)
		{
			m_WorkRenderTargets[destIndex].SetRenderTarget();
			// Cleared so nothing from the previous pass shows through.
			GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.Clear(Color.Black);

			Effect shader = GameGlobals.g_PostEffectsShader;

			// Set the technique:
			GameGlobals.g_PostEffectsShader.CurrentTechnique = shader.Techniques[technique];

			s_GlobalPostEffectParms.ScreenTexture.SetValue(sourceTexture);
			// A null leaves EffectTexture holding whatever was set last.
			if (effectTexture != null)
				s_GlobalPostEffectParms.EffectTexture.SetValue(effectTexture);

			shader.Begin();
			for (int i = 0; i < shader.CurrentTechnique.Passes.Count; i++)
			{
				shader.CurrentTechnique.Passes[i].Begin();

				GameGlobals.g_GameObject.GraphicsDevice.VertexDeclaration = m_VertexDeclaration;
				GameGlobals.g_GameObject.GraphicsDevice.Vertices[0].SetSource(m_VertexBufferScreen, 0, VertexPositionTexture.SizeInBytes);
				// Two triangles from the four-vertex strip cover the whole screen.
				GameGlobals.g_GameObject.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);

				shader.CurrentTechnique.Passes[i].End();
			}
			shader.End();

			m_WorkRenderTargets[destIndex].RestoreRenderTarget();

			return m_WorkRenderTargets[destIndex];
		}

		private void InitBlur()
		{
			// Weight and offset tables and bloom settings are computed once per instance.
			if (m_bBlurInitialized)
				return;

			for (int h = 0; h < 2; h++)
			{
				// Retrieve the number of samples for this blur direction and allocate weigh and offset tables for these samples.
				float tu = 1.0f / (float)GameGlobals.g_ScreenWidth;
				float tv = 0.0f;
				if (h > 0)
				{
					tu = 0.0f;
					tv = 1.0f / (float)GameGlobals.g_ScreenHeight;
				}

				EffectParameter sampleWeightsEP;
				EffectParameter sampleOffsetsEP;
				if (h == 0)
				{
					sampleWeightsEP = s_GlobalPostEffectParms.SampleWeightsHor;
					sampleOffsetsEP = s_GlobalPostEffectParms.SampleOffsetsHor;
				}
				else
				{
					sampleWeightsEP = s_GlobalPostEffectParms.SampleWeightsVer;
					sampleOffsetsEP = s_GlobalPostEffectParms.SampleOffsetsVer;
				}
				// The count comes from the shader array and must be odd. The center tap plus pairs
				// fill indices 0..count-1 exactly, for example 15 = 1 + 7 pairs. An even count
				// writes one past the end.
				int sampleCount = sampleWeightsEP.Elements.Count;
				float[] sampleWeights = new float[sampleCount];
				Vector2[] sampleOffsets = new Vector2[sampleCount];

				// The first sample always has a zero offset.
				sampleWeights[0] = ComputeGaussian(0);
				sampleOffsets[0] = new Vector2(0.0f);

				// Maintain a sum of all the weighting values.
				float totalWeights = sampleWeights[0];

				// Add pairs of additional sample taps, positioned along a line in both directions from the center.
				for (int i = 0; i < sampleCount / 2; i++)
				{
					// Store weights for the positive and negative taps.
					float weight = ComputeGaussian(i + 1);

					sampleWeights[i * 2 + 1] = weight;
					sampleWeights[i * 2 + 2] = weight;

					totalWeights += weight * 2;

					// To get the maximum amount of blurring from a limited number of pixel shader samples, we take advantage of the bilinear filtering hardware inside the texture fetch unit.
					// If we position our texture coordinates exactly halfway between two texels, the filtering unit will average them for us, giving two samples for the price of one.
					// This allows us to step in units of two texels per sample, rather than just one at a time.
					// The 1.5 offset kicks things off by positioning us nicely in between two texels.
					float sampleOffset = i * 2 + 1.5f;

					Vector2 delta = new Vector2(tu, tv) * sampleOffset;

					// Store texture coordinate offsets for the positive and negative taps.
					sampleOffsets[i * 2 + 1] = delta;
					sampleOffsets[i * 2 + 2] = -delta;
				}

				// Normalize the list of sample weightings, so they will always sum to one.
				for (int i = 0; i < sampleWeights.Length; i++)
				{
					// Dividing by the running total makes the constant factor in ComputeGaussian
					// cancel out.
					sampleWeights[i] /= totalWeights;
				}

				// Tell the effect about our new weighting and offset tables.
				sampleWeightsEP.SetValue(sampleWeights);
				sampleOffsetsEP.SetValue(sampleOffsets);
			}

			s_GlobalPostEffectParms.BloomThreshold.SetValue(m_BloomThreshold);
			s_GlobalPostEffectParms.BloomIntensity.SetValue(m_BloomIntensity);
			s_GlobalPostEffectParms.BaseIntensity.SetValue(m_BaseIntensity);
			s_GlobalPostEffectParms.BloomSaturation.SetValue(m_BloomSaturation);
			s_GlobalPostEffectParms.BaseSaturation.SetValue(m_BaseSaturation);

			m_bBlurInitialized = true;
		}

		/// <summary>
		/// Gaussian with theta fixed at 8. Only the ratios matter after normalizing: n=0 gives
		/// about 0.141 and n=1 about 0.140.
		/// </summary>
		private float ComputeGaussian(float n)
		{
			float blurAmount = 8;

			return (float)(1.0 / Math.Sqrt(2 * Math.PI * blurAmount) * Math.Exp(-(n * n) / (2 * blurAmount * blurAmount)));
		}
	}

}
