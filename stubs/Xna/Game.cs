// Stand-in for the XNA 3.1 game host (Microsoft.Xna.Framework.Game): Game, its components and the
// GraphicsDeviceManager. Run() ticks the game until Exit(); EndDraw presents a frame, waiting for
// the 60 Hz refresh when SynchronizeWithVerticalRetrace is set, as the Xbox 360 does.
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework
{
    public interface IGameComponent
    {
        void Initialize();
    }

    public sealed class GameComponentCollection : Collection<IGameComponent>
    {
    }

    public class GraphicsDeviceManager
    {
        private GraphicsDevice m_GraphicsDevice;

        public GraphicsDeviceManager(Game game)
        {
            game.m_GraphicsDeviceManager = this;
        }

        public GraphicsDevice GraphicsDevice
        {
            get { return m_GraphicsDevice; }
        }

        public bool SynchronizeWithVerticalRetrace { get; set; } = true;
        public int PreferredBackBufferWidth { get; set; }
        public int PreferredBackBufferHeight { get; set; }
        public bool IsFullScreen { get; set; }

        internal void CreateDevice()
        {
            m_GraphicsDevice = new GraphicsDevice(PreferredBackBufferWidth, PreferredBackBufferHeight);
        }
    }

    public class Game : IDisposable
    {
        // the TV's refresh: every vertical retrace falls on a whole 1/60 s of this clock
        private static readonly Stopwatch s_RefreshClock = Stopwatch.StartNew();

        internal GraphicsDeviceManager m_GraphicsDeviceManager;
        private ContentManager m_Content;
        private GameComponentCollection m_Components = new GameComponentCollection();
        private bool m_bExit = false;
        private bool m_bSuppressDraw = false;

        public Game()
        {
            m_Content = new ContentManager(this);
        }

        #region Properties
        public ContentManager Content
        {
            get { return m_Content; }
        }

        public GraphicsDevice GraphicsDevice
        {
            get { return m_GraphicsDeviceManager.GraphicsDevice; }
        }

        public GameComponentCollection Components
        {
            get { return m_Components; }
        }

        /// <summary>
        /// Always true here, whereas XNA reports a game whose window lacks focus as inactive.
        /// </summary>
        public bool IsActive
        {
            get { return true; }
        }

        /// <summary>
        /// Kept but never read: Run calls Update once a frame with the real elapsed time. XNA, with
        /// its default of true, steps Update at fixed 1/60 s intervals instead.
        /// </summary>
        public bool IsFixedTimeStep { get; set; }
        #endregion

        #region Game loop
        public void Run()
        {
            // XNA creates the device before Initialize
            m_GraphicsDeviceManager.CreateDevice();
            GamePad.StartReader();
            Initialize();

            Stopwatch clock = Stopwatch.StartNew();
            TimeSpan lastTime = TimeSpan.Zero;
            while (!m_bExit)
            {
                // advance the controller one frame (the on-screen keyboard takes the input while it shows)
                GamePad.Advance(Guide.UpdateKeyboard());

                TimeSpan now = clock.Elapsed;
                GameTime gameTime = new GameTime(now, now - lastTime);
                lastTime = now;

                m_bSuppressDraw = false;
                Update(gameTime);
                if (!m_bSuppressDraw)
                {
                    // The result of BeginDraw is not checked here, whereas XNA skips Draw and
                    // EndDraw for that frame when BeginDraw returns false.
                    BeginDraw();
                    Draw(gameTime);
                    EndDraw();
                }
            }

            OnExiting(this, EventArgs.Empty);
            UnloadContent();
        }

        public void Exit()
        {
            m_bExit = true;
        }

        public void SuppressDraw()
        {
            m_bSuppressDraw = true;
        }

        public void Dispose()
        {
        }
        #endregion

        #region Overridables
        protected virtual void Initialize()
        {
            foreach (IGameComponent component in m_Components)
            {
                component.Initialize();
            }
            LoadContent();
        }

        protected virtual void LoadContent()
        {
        }

        protected virtual void UnloadContent()
        {
        }

        protected virtual void Update(GameTime gameTime)
        {
        }

        protected virtual bool BeginDraw()
        {
            return true;
        }

        protected virtual void Draw(GameTime gameTime)
        {
        }

        protected virtual void EndDraw()
        {
            if (m_GraphicsDeviceManager.SynchronizeWithVerticalRetrace)
            {
                // wait for the next refresh (sleeping whole milliseconds, rounded up)
                double refreshes = s_RefreshClock.Elapsed.TotalSeconds * 60.0;
                Thread.Sleep((int)Math.Ceiling((Math.Floor(refreshes) + 1.0 - refreshes) * 1000.0 / 60.0));
            }
            GraphicsDevice.Present();
        }

        protected virtual void OnExiting(object sender, EventArgs args)
        {
        }
        #endregion
    }
}
