using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MazeRace
{
    // A render target that remembers what was bound before it, so it can be put back
    public class GameRenderTarget
    {
        #region Private Members
        private RenderTarget2D m_RenderTarget = null;
        private RenderTarget2D m_PreviousRenderTarget = null;
        private int m_Width = 0;
        private int m_Height = 0;
        #endregion

        /// <summary>
        /// Defaults to DiscardContents, so contents are not kept once the target is unbound.
        /// </summary>
        public void CreateRenderTarget(int width, int height, SurfaceFormat format)
        {
            CreateRenderTarget(width, height, format, RenderTargetUsage.DiscardContents);
        }

        public void CreateRenderTarget(int width, int height, SurfaceFormat format, RenderTargetUsage usage)
        {
            // created again for every new maze, so let go of the old one first
            if (m_RenderTarget != null)
            {
                m_RenderTarget.Dispose();
            }
            m_RenderTarget = new RenderTarget2D(GameGlobals.g_GraphicsDeviceManager.GraphicsDevice, width, height, 1, format, usage);
            m_Width = width;
            m_Height = height;
        }

        /// <summary>
        /// Saves whatever is bound at slot 0 so RestoreRenderTarget can put it back. Calls must
        /// come in pairs, because a second SetRenderTarget before a restore overwrites the saved
        /// target.
        /// </summary>
        public void SetRenderTarget()
        {
            GraphicsDevice device = GameGlobals.g_GraphicsDeviceManager.GraphicsDevice;
            m_PreviousRenderTarget = (RenderTarget2D)device.GetRenderTarget(0);
            device.SetRenderTarget(0, m_RenderTarget);
        }

        public void RestoreRenderTarget()
        {
            // binding the previous target resolves this one
            GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.SetRenderTarget(0, m_PreviousRenderTarget);
            // Cleared so the next SetRenderTarget starts a fresh pair.
            m_PreviousRenderTarget = null;
        }

        public Texture2D GetTexture()
        {
            return m_RenderTarget.GetTexture();
        }

        public int GetWidth()
        {
            return m_Width;
        }

        public int GetHeight()
        {
            return m_Height;
        }
    }
}
