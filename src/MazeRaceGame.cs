using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

using MazeRace.Utilities;
using MazeRace.Biohazard;

namespace MazeRace
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class MazeRaceGame : Microsoft.Xna.Framework.Game
    {
        // Minimum time for each rendering frame. Used when the update thread changed the game literally
        // right after rendering thread grabbed the state, which can cause 0 to small time diffs.
        private const float c_minTimeStep = 0.1f;
        /// <summary>
        /// Stays negative until the first Update has cloned render data into a slot. The render
        /// thread shows only the loading story until then.
        /// </summary>
        private int m_NewestRenderDataIndex = -1;
        /// <summary>
        /// Caps the render frame delta at 100 ms, so a stall or the first frame, with
        /// m_LastRenderTime still 0, does not hand ThreadDraw a huge step.
        /// </summary>
        private const float c_maxRenderTimeStep = 100.0f;

        // Forced CPU sleep time to ensure at most CPU frame rate
        private const float c_maxCPUTimeStep = 20.0f;
        private const bool c_limitCPUFrames = true;

        private Thread m_RenderThread;
        /// <summary>
        /// Set by Update on exit or by OnExiting. The render thread leaves its loop and nulls
        /// m_RenderThread, and both callers wait for that null.
        /// </summary>
        private bool m_bEndRenderThread = false;

        private ulong m_LastRenderTime = 0;
        private GameTime m_GameTime;
        private ulong m_LastUpdateTime = 0;
        /// <summary>
        /// The previous frame's forced sleep. Update's delta includes it, because m_LastUpdateTime
        /// is taken before sleeping.
        /// </summary>
        private int m_PrevCPULimitSleepTime = 0;

        private bool m_bStartWasPressed = false;
        private bool m_bLoadingStoryInProgress = true;
        private bool m_bLoadingStoryComplete = false;
        private bool m_IntialHighscoresLoaded = false;
        public bool IntialHighscoresLoaded
        {
            get { return m_IntialHighscoresLoaded; }
            set { m_IntialHighscoresLoaded = value; }
        }

        Cue m_StoryCue;

        /// <summary>
        /// Written by the render thread every loop and read by Update to decide whether Start can
        /// be taken yet.
        /// </summary>
        bool m_bCannotRenderGameYet = true;

        // Stuff to support pausing the thread. This is needed when any instance to creating loading
        // thousands of instances are needed so the device doesn't get overloaded and lock up
        private volatile bool m_RequestRenderThreadPause = false;
        /// <summary>
        /// Pause handshake. PauseRenderThread sets the request, the render thread clears it and
        /// sets m_bRenderThreadIsPausing, and ResumeRenderThread releases it.
        /// </summary>
        private volatile bool m_bRequestRenderThreadResume = false;
        private volatile bool m_bRenderThreadIsPausing = false;

        public MazeRaceGame()
        {
            GameGlobals.g_GraphicsDeviceManager = new GraphicsDeviceManager(this);
            GameGlobals.g_GameObject = this;

            GameGlobals.g_World = new GameWorld();
            GameGlobals.g_EntityList = new List<GameEntity>();

            GameGlobals.g_bExitGame = false;
            GameGlobals.g_bRenderingShadows = false;

            GameGlobals.g_RequestedNewCamera = null;

            GameGlobals.g_LoadingScreen = new GameLoadingScreen();
            GameGlobals.g_Random = new Random((int)DateTime.UtcNow.Ticks);

            Content.RootDirectory = "Content";

            // Note: We are sync'ing the graphics ourselves on the render thread and it is not richt
            // for XNA to also sync the update.
            IsFixedTimeStep = false;
            GameGlobals.g_GraphicsDeviceManager.SynchronizeWithVerticalRetrace = false;

            //
            // HARDWARE SUPPORT ADJUSTMENTS
            //
            DisplayMode desktopDisplayMode = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
            float desktopWidth = desktopDisplayMode.Width;
            float desktopHeight = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height;
            // Example: a 1920x1080 desktop gives 1.78, so it takes the 16:9 branch and becomes
            // 1152x648, which is still 16:9. A 1280x1024 desktop gives 1.25 and becomes 1024x768.
            float aspectRatio = desktopWidth / desktopHeight;

            // 24-inch: 16:9 aspect ratio
            if (aspectRatio > 1.5)
            {
                // For the base XBox 360, the native/default backbuffer is 1280x720 and the
                // TV returns default general HDMI/VGA desktop of 1360x768
                if (desktopDisplayMode.Width > 1200)
                {
                    // iXBox emulation gives 1100 and actual XDK does 1152
                    desktopWidth = 1152;
                    desktopHeight = 648;
                }
            }
            // 15-inch: can be 4:3, 16:9, or 16:10 aspect ratio
            else
            {
                // For the base XBox 360, the native/default backbuffer is 1024x768 and the
                // TV returns default general HDMI/VGA desktop of 1024x768
                if (desktopDisplayMode.Width > 1100)
                {
                    // iXBox emulation gives 1100 and actual XDK does 1152
                    desktopWidth = 1024;
                    desktopHeight = 768;
                }
            }

            GameGlobals.g_GraphicsDeviceManager.PreferredBackBufferWidth = (int)desktopWidth;
            GameGlobals.g_GraphicsDeviceManager.PreferredBackBufferHeight = (int)desktopHeight;
            // Every size chosen above is narrower than 1280, so this branch is taken and vertical
            // sync ends up on, replacing the false set earlier.
            if (desktopWidth < 1280)
            {
                // Native (default) backbuffer like 1024x768 with single-buffer deferred rendering
                // with forced vertical sync (weird as it sounds but 30fps makes rendering...well just does)
                GameGlobals.g_GraphicsDeviceManager.SynchronizeWithVerticalRetrace = true;
            }
            GameGlobals.g_GraphicsDeviceManager.IsFullScreen = true;

            // Add the GamerServices component, which handles a few tasks:
            // Guide - Needed for using some of the features provided by the Guide class,
            // which brings up a settings dialog and a friends invitation screen
            //
            // Storage - Enables reads from, and writes to, storage containers in the
            // storage device
            //
            // Signed-in gamer - Since this game will be a multi-player game, the game
            // requires a signed-in gamer to access things like Guide and PlayerIndex.
            // The Components.Add method below will display the "Sign In" Guide.
            Components.Add(new GamerServicesComponent(this));
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
            Viewport currentViewport = GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.Viewport;
            GameGlobals.g_ScreenWidth = currentViewport.Width;
            currentViewport = GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.Viewport;
            GameGlobals.g_ScreenHeight = currentViewport.Height;
            GameGlobals.g_TitleSafeArea = GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.Viewport.TitleSafeArea;

            // Created here but started only in LoadContent, after the SpriteBatch it draws with
            // exists.
            m_RenderThread = new Thread(RenderThreadFunction);

            GameGlobals.g_World.Initialize();
            base.Initialize();
        }

        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
            // Create a new SpriteBatch, which can be used to draw textures.
            GameGlobals.g_SpriteBatch = new SpriteBatch(GraphicsDevice);

            // Started before the world loads its content, so the loading story can render while
            // that load runs.
            m_RenderThread.Start();

            GameGlobals.g_World.LoadContent();
        }

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// </summary>
        protected override void UnloadContent()
        {
            GameGlobals.g_World.UnloadContent();
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            // Kept so the render thread can pass it to Draw, since Draw is never driven by XNA
            // here.
            m_GameTime = gameTime;

            //
            // CPU FRAME TIME
            //

            // Get time since we last tocked CPU frame timing
            ulong now = (ulong)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond);
            // Milliseconds since the previous Update. This includes the sleep that call forced. On
            // the first call m_LastUpdateTime is 0, so the value is huge and the clamp below cuts
            // it to 20.
            float deltaMilliSeconds = (float)(now - m_LastUpdateTime);

            // CPU delta milliseconds is the TIME ON CPU since last tock of CPU frame end so we
            // cap it since we use cpu sleeps to keep it limited, esoteric hack stuff
            deltaMilliSeconds = MathHelper.Clamp(deltaMilliSeconds, c_minTimeStep, c_maxCPUTimeStep);

            // Exit is only called once the render thread has ended and nulled its reference. Until
            // then Update keeps running and checks again next frame.
            if (GameGlobals.g_bExitGame)
            {
                m_bEndRenderThread = true;
                if (m_RenderThread == null)
                {
                    // Let XBLIG/MonoGame have time to remove/reference-count their cruff    
                    Thread.Sleep(100);
                    this.Exit();
                }
            }

            GameGlobals.g_World.Update(deltaMilliSeconds);
            // Start is only polled once the game can render, while the story runs, and until it is
            // first seen. The storage sync happens once, on the first press.
            if (!m_bCannotRenderGameYet && m_bLoadingStoryInProgress && !m_bStartWasPressed)
            {
                m_bStartWasPressed = GameController.WasButtonPushed(Buttons.Start);
                if (m_bStartWasPressed)
                {
                    if (!IntialHighscoresLoaded)
                    {
                        IntialHighscoresLoaded = true;
                        GameGlobals.g_World.SyncStorageDevice(true);
                    }
                }
            }

            #region COPY-ADVANCE UPDATE STATE - FOR RENDER

            // Stops XNA calling Draw on this thread, because all drawing is done by the render
            // thread.
            SuppressDraw();
            foreach (GameEntity entity in GameGlobals.g_EntityList)
            {
                entity.CloneRenderData();
            }
            // Publishes the slot just filled, then advances. Slots cycle 0..9, so a slot the
            // render thread picked up is overwritten only after nine more updates.
            m_NewestRenderDataIndex = GameEntity.s_CurrentUpdateFillIndex;
            GameEntity.s_CurrentUpdateFillIndex++;
            if (GameEntity.s_CurrentUpdateFillIndex >= 10)
            {
                GameEntity.s_CurrentUpdateFillIndex = 0;
            }

            #endregion

            //
            // COPY-ADVANCE for current rendering state
            //

            //
            // We are trying to gracefully handle in a more timely manner recovery of
            // updates for the next-frame's render state update. This means advacing
            // now while update thread is running instead of waiting till render frame
            // starts to do it, which means we are safe for FRAME LAG BY ONE FRAME.

            // Fill to screen's current content based on which frame the render thread is
            // done with. Also store the time the update ticks
            m_LastUpdateTime = now;

            {

                //
                //  EXCESS CPU FRAME TIME
                //

                // When diff time (with latency adjust) is under this, we have transpired enough
                // CPU (outside driver) updates for at least this LAG level.
                int limitSleepTime = (int)(1000.0f / 60.0f);

                // We use this constant to force CPU to not update any faster then actual rendering
                // rate since XNA has been proven to not limit a lot of update implict ones, like
                // Keyboard/Gamepad without implict delays :/.
                {
                    // After taking last forced sleep, how much time has passed and diff from target
                    // sleep time equals excess CPU time so if negative, that is how much sleep is needed.
                    int sleepMilliSecondsTotal = limitSleepTime - ((int)deltaMilliSeconds - m_PrevCPULimitSleepTime);
                    // Kept at zero or above, so the stored previous sleep never inflates the next
                    // work time.
                    if (sleepMilliSecondsTotal < 0)
                    {
                        sleepMilliSecondsTotal = 0;
                    }

                    if (sleepMilliSecondsTotal > 0)
                    {
                        Thread.Sleep(sleepMilliSecondsTotal);
                    }

                    // Remember for next pass, the sleep time forced on us to maintain 60fps cap
                    m_PrevCPULimitSleepTime = sleepMilliSecondsTotal;

                    // Runs after the sleep, so GamerServicesComponent and other components update
                    // at the capped rate.
                    base.Update(gameTime);
                }
            }
        }

        protected override void OnExiting(Object sender, EventArgs args)
        {
            m_bEndRenderThread = true;
            // Spins until the render thread leaves its loop, so the device is not torn down while
            // it is drawing.
            while (m_RenderThread != null)
            {
                Thread.Sleep(10);
            }
            // Let XBLIG/MonoGame have time to remove/reference-count their cruff    
            Thread.Sleep(100);
            base.OnExiting(sender, args);
        }

        /// <summary>
        /// Blocks the caller until the render thread stops after finishing a frame. This is only
        /// honoured once render data exists, so an earlier call waits until then. It stays paused
        /// until ResumeRenderThread.
        /// </summary>
        public void PauseRenderThread()
        {
            m_RequestRenderThreadPause = true;
            // wait until the render thread has taken this request, not an earlier one
            while (m_RequestRenderThreadPause || !m_bRenderThreadIsPausing)
            {
                Thread.Sleep(10);
            }
        }

        public void ResumeRenderThread()
        {
            // The render thread then draws ten black frames before it resumes drawing the world.
            m_bRequestRenderThreadResume = true;
        }

        /// <summary>
        /// Resets the flags so the render thread overlays the story again on its next frames.
        /// </summary>
        public void RestartStory()
        {
            GameGlobals.g_LoadingScreen.ResetStory();
            m_bStartWasPressed = false;
            m_bLoadingStoryComplete = false;
            m_bLoadingStoryInProgress = true;
            m_StoryCue = AudioHelper.PlayCue("Story");
        }

        public Boolean IsLoadingStoryInProgress()
        {
            return m_bLoadingStoryInProgress;
        }

        private void RenderLoadingStory()
        {
            m_bLoadingStoryComplete = GameGlobals.g_LoadingScreen.UpdateLoadStory();

            // A Start press ends the story early, the same as the story finishing.
            if (m_bLoadingStoryComplete || m_bStartWasPressed)
            {
                GameGlobals.g_GameStatus.SetGameStatus(GameStatus.StatusType.Menu);

                // Forced to true so that, after a Start press, the render thread stops calling
                // this method.
                m_bLoadingStoryComplete = true;
                m_bLoadingStoryInProgress = false;

                if (m_StoryCue != null)
                {
                    if (m_StoryCue.IsPlaying)
                    {
                        m_StoryCue.Stop(AudioStopOptions.Immediate);
                    }
                }
            }

            GameGlobals.g_LoadingScreen.Draw(m_bCannotRenderGameYet);
            Draw(m_GameTime);
            // Throttles the story loop, which has no other frame limit.
            Thread.Sleep(10);
        }

        private void RenderThreadFunction()
        {
            Thread currentThread = Thread.CurrentThread;
            // Xbox 360 only call; it pins this thread to hardware thread 5.
            currentThread.SetProcessorAffinity(5);

            // Counts the black frames still to draw after a pause.
            int skipPauseCheck = 0;

            while (!m_bEndRenderThread)
            {
                //
                //  RENDERING TIMING STUFF
                //
                m_bCannotRenderGameYet = m_NewestRenderDataIndex < 0;
                BeginDraw();
                if (m_bCannotRenderGameYet)
                {
                    RenderLoadingStory();
                    EndDraw();
                }
                else
                {
                    // Fixed for this whole frame even if Update publishes a newer slot meanwhile.
                    GameEntity.s_CurrentRenderReadIndex = m_NewestRenderDataIndex;

                    // Get time since we last tocked rendering frame timing
                    ulong now = (ulong)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond);
                    float deltaMilliSeconds = (float)(now - m_LastRenderTime);
                    deltaMilliSeconds = MathHelper.Clamp(deltaMilliSeconds, c_minTimeStep, c_maxRenderTimeStep);

                    if (skipPauseCheck == 0)
                    {
                        GameGlobals.g_World.ThreadDraw(deltaMilliSeconds);
                    }
                    else
                    {
                        GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.Clear(Color.Black);
                        skipPauseCheck--;
                    }
                    Draw(m_GameTime);
                    // The story is drawn over the world until it ends, and the game is held in
                    // Paused so the world does not advance behind it.
                    if (!m_bLoadingStoryComplete)
                    {
                        // While the story screen is still running, keep the game paused
                        if ((GameGlobals.g_GameStatus.GetCurrentStatus() != GameStatus.StatusType.Paused))
                        {
                            GameGlobals.g_GameStatus.SetGameStatus(GameStatus.StatusType.Paused);
                        }
                        RenderLoadingStory();
                    }
                    EndDraw();

                    // The camera is swapped only between frames, so one frame never mixes two
                    // cameras.
                    if (GameGlobals.g_RequestedNewCamera != null)
                    {
                        GameGlobals.g_CurrCamera = GameGlobals.g_RequestedNewCamera;
                        GameGlobals.g_RequestedNewCamera = null;
                    }
                    m_LastRenderTime = now;

                    // Checked only after EndDraw, so the device is idle while this thread waits.
                    if (m_RequestRenderThreadPause)
                    {
                        lock (GameGlobals.g_GameObject)
                        {
                            m_bRenderThreadIsPausing = true;
                            m_RequestRenderThreadPause = false;
                            // Clears any earlier resume so it cannot end this pause at once.
                            m_bRequestRenderThreadResume = false;
                        }
                        while (!m_bRequestRenderThreadResume)
                        {
                            Thread.Sleep(10);
                        }
                        m_bRenderThreadIsPausing = false;
                        skipPauseCheck = 10;
                    }
                }
            }

            // This null is what OnExiting and Update wait for.
            m_RenderThread = null;
        }
    }
}
