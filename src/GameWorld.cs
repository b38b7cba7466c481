/*
 * Builds and drives the game scene. Initialize creates the entities and registers them in the
 * shared GameGlobals entity list, and LoadContent loads shaders and entity content and then adds
 * the current player vehicle. Each frame, Update runs the entities through control, entity,
 * physics, collision, post-render and render-data phases, and ThreadDraw draws the list layer by
 * layer into the main render target, with a shadow map for the distant world and bloom and
 * black-and-white post effects, before copying the result to the screen. Render data is written
 * under a lock on the game object, and player vehicle swaps are deferred to the start of Update
 * while the render thread is paused. High scores are loaded from or saved to a storage container.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.GamerServices;

using MazeRace.Utilities;
using MazeRace.Biohazard;

namespace MazeRace
{
    public class GameWorld
    {
        #region Game World Declarations
        /// <summary>
        /// Number of ambient AI vehicles allocated in Initialize; CreateNewMaze activates only the
        /// first mazeSize of them.
        /// </summary>
        public const int c_AICount = 10;

        // Camera Constants
        const int c_ShadowMapSize = 2048;

        /// <summary>
        /// The distant pair is used for the Skybox and DistantWorld layers and whenever the free
        /// camera is active.
        /// </summary>
        const float c_NearDistant = 2.0f;
        const float c_FarDistant = 20000.0f;
        /// <summary>
        /// The close pair is used for NearObjects and HUD, so nearby geometry gets its own depth
        /// range.
        /// </summary>
        const float c_NearClose = 0.001f;
        const float c_FarClose = 100.0f;

        /// <summary>
        /// Per-layer shadow settings: the light sits lightDist from the camera, its depth range is
        /// lightDist ± halfFrust and its field of view is Pi / fovDivide. For the distant world
        /// that gives near 38400, far 41600 and a 3 degree view.
        /// </summary>
        const float c_Shadow_LightDist_DistantWorld = 40000.0f;
        const float c_Shadow_HalfFrust_DistantWorld = 1600.0f;
        const float c_Shadow_FovDivide_DistantWorld = 60.0f;

        /// <summary>
        /// For near objects the same formulas give near 450, far 550 and about a 1.06 degree view.
        /// </summary>
        const float c_Shadow_LightDist_NearObjects = 500.0f;
        const float c_Shadow_HalfFrust_NearObjects = 50.0f;
        const float c_Shadow_FovDivide_NearObjects = 170.0f;

        Color m_BackgroundColor = new Color(88, 129, 219);

        /// <summary>
        /// Storage container name and file name that AccessStorageDevice combines into the high
        /// score path.
        /// </summary>
        string m_ContainerName = "Contagion";
        string m_HighscoreFilename = "highscores.sav";
        
        #endregion

        #region Private Members
        GameStatus m_GameStatus;
        GameUI m_GameUI;
        GameRaceTrack m_Track;
        GameVehicleTypes m_VehicleTypes;

        GamePlayerVehicle m_Vehicle;
        /// <summary>
        /// Pending vehicle set by SetPlayerVehicle; SwitchPlayerVehicle swaps it in at the start of
        /// the next Update and then clears it.
        /// </summary>
        GamePlayerVehicle m_ReqNewVehicle;
        GameAIVehicle[] m_AIAmbients;
        GameDashboard m_Dashboard;
        GameSkybox m_Skybox;

        GameCamera m_FreeCamera;

        GameRenderTarget m_MainRenderTarget;
        GameRenderTarget m_ShadowRenderTarget;
        DepthStencilBuffer m_ShadowDepthBuffer;
        /// <summary>
        /// Copy of the device viewport taken in Initialize; RenderEntities resizes it whenever a
        /// render target's size differs from the screen size.
        /// </summary>
        Viewport m_OverrideViewPort;

        GamePostEffects.PostEffectType m_CurrentPostEffectType;
        Manager m_BioHazardManager;
        PlayerEquipment m_Equipment;

        StorageDevice m_StorageDevice;
        /// <summary>
        /// Direction of the next storage access (true loads, false saves). It is kept in a field
        /// because the access may happen later, from StorageSelectorCallback.
        /// </summary>
        bool m_bLoadHighScores;
        /// <summary>
        /// Milliseconds left until the next full track visibility calculation; zero or below forces
        /// a full calculation on the next RenderEntities.
        /// </summary>
        float m_CalcVisibilityTimer;
        #endregion

        #region Initialization

        public GameWorld()
        {            
        }

        /// <summary>
        /// Creates every entity, adds each one to GameGlobals.g_EntityList, then calls Initialize
        /// on the whole list. The player vehicle is not in the list yet; LoadContent adds it after
        /// the entity content has loaded.
        /// </summary>
        public void Initialize()
        { 
            GameGlobals.g_LoadingScreen.LoadContent();
            AudioHelper.InitAudio();
            GameGlobals.g_GameObject.RestartStory();

            // Create the main render target
            Viewport parentViewport = GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.Viewport;
            // The main target matches the back buffer size and display format. PreserveContents
            // keeps its contents when targets are switched, which the layered drawing and the
            // shadow pass in between rely on.
            m_MainRenderTarget = new GameRenderTarget();
            m_MainRenderTarget.CreateRenderTarget(parentViewport.Width, parentViewport.Height, GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.DisplayMode.Format, RenderTargetUsage.PreserveContents);
            
            // For custom render targets: override viewport settings
            m_OverrideViewPort = new Viewport();
            m_OverrideViewPort.X = parentViewport.X;
            m_OverrideViewPort.Y = parentViewport.Y;
            m_OverrideViewPort.Width = parentViewport.Width;
            m_OverrideViewPort.Height = parentViewport.Height;
            m_OverrideViewPort.MaxDepth = parentViewport.MaxDepth;
            m_OverrideViewPort.MinDepth = parentViewport.MinDepth;

            // Initialize the postFx pipeline
            GameGlobals.g_GamePostEffects = new GamePostEffects(m_MainRenderTarget);

            // Create shadow render target
            m_ShadowRenderTarget = new GameRenderTarget();
            // Single-channel float shadow map. It gets its own 2048 square depth buffer because
            // the device's default depth buffer is sized to the back buffer.
            m_ShadowRenderTarget.CreateRenderTarget(c_ShadowMapSize, c_ShadowMapSize, SurfaceFormat.Single);
            m_ShadowDepthBuffer = new DepthStencilBuffer(GameGlobals.g_GraphicsDeviceManager.GraphicsDevice, c_ShadowMapSize, c_ShadowMapSize, DepthFormat.Depth24);

            m_Equipment = new PlayerEquipment();
            GameGlobals.g_EntityList.Add(m_Equipment);

            // Create the lights
            GameGlobals.g_Lights = new GameLights("Lights");
            GameGlobals.g_EntityList.Add(GameGlobals.g_Lights);

            // Create a new random race tract.  This will give us our randomly generated starting position
            m_Track = new GameRaceTrack("RaceTrack");
            GameGlobals.g_EntityList.Add(m_Track);
            GameGlobals.g_Track = m_Track;

            // Create the vehicle types
            m_VehicleTypes = new GameVehicleTypes("GameVehicleTypes");
            GameGlobals.g_EntityList.Add(m_VehicleTypes);

            m_AIAmbients = new GameAIVehicle[c_AICount];
            // Every AI vehicle uses the same model and gets a smoke trail. All of them are created
            // and registered here; CreateNewMaze decides which ones are active.
            for (int ii = 0; ii < c_AICount; ++ii)
            {
                m_AIAmbients[ii] = new GameAIVehicle("Command Module", @"Vehicle\Spaceship01CommandModule\Spaceship01CommandModule");
                m_AIAmbients[ii].EnableSmokeTrail();
                GameGlobals.g_EntityList.Add(m_AIAmbients[ii]);
            }

            // Create the dashboard
            m_Dashboard = new GameDashboard("Dashboard", @"Vehicle\Dashboard\Dashboard");
            GameGlobals.g_EntityList.Add(m_Dashboard);            

            // Create the free camera
            m_FreeCamera = new GameCamera("FreeCamera");
            m_FreeCamera.CollisionEnabled = false;
            GameGlobals.g_EntityList.Add(m_FreeCamera);

            // Set the free camera's position.  
            m_FreeCamera.Translation = new Vector3(350.0f, 1200.0f, 400.0f);
            m_FreeCamera.Fov = 30;
            
            m_GameStatus = new GameStatus("GameStatus");
            GameGlobals.g_EntityList.Add(m_GameStatus);
            // GameStatus and GameUI are also published through GameGlobals, which
            // AccessStorageDevice and RenderEntities read back.
            GameGlobals.g_GameStatus = m_GameStatus;

            m_GameUI = new GameUI("GameUI");
            GameGlobals.g_EntityList.Add(m_GameUI);
            GameGlobals.g_GameUI = m_GameUI;

            m_Skybox = new GameSkybox("Skybox");
            GameGlobals.g_EntityList.Add(m_Skybox);

            m_BioHazardManager = new MazeRace.Biohazard.Manager();
            GameGlobals.g_EntityList.Add(m_BioHazardManager);
            GameGlobals.g_BiohazardMgr = m_BioHazardManager;

            // Count is read again on each pass, so an entity added to the list during another
            // entity's Initialize is also initialized.
            for (int ii = 0; ii < GameGlobals.g_EntityList.Count; ++ii)
            {
                GameGlobals.g_EntityList[ii].Initialize();
            }
        }

        /// <summary>
        /// Must run after Initialize, because it uses m_VehicleTypes, m_Dashboard, m_GameStatus and
        /// the entity list built there. The shared effects are loaded and their parameters stored
        /// before any entity loads content, and the loading screen advances after each step.
        /// </summary>
        public void LoadContent()
        {
            GameGlobals.g_LoadingScreen.UpdateLoadPercentage();
            GameController.UpdateControllerStates();

            GameGlobals.g_BasicEffect = new BasicEffect(GameGlobals.g_GraphicsDeviceManager.GraphicsDevice, null);
            GameGlobals.g_SimpleEffect = GameGlobals.g_GameObject.Content.Load<Effect>("Shaders\\Shader_Simple");
            GameGlobals.g_ShadowEffect = GameGlobals.g_GameObject.Content.Load<Effect>("Shaders\\Shader_Shadow");
            GameGlobals.g_PostEffectsShader = GameGlobals.g_GameObject.Content.Load<Effect>("Shaders\\Shader_PostEffects");
            GameGlobals.g_ParticleEffect = GameGlobals.g_GameObject.Content.Load<Effect>("Shaders\\Shader_Particles");

            GameModelEntity.StoreGlobalEffectParameters();
            GamePostEffects.StoreGlobalEffectParameters();

            GameGlobals.g_LoadingScreen.UpdateLoadPercentage();

            // Load all the content for the various entities
            for (int ii = 0; ii < GameGlobals.g_EntityList.Count; ++ii)
            {
                GameGlobals.g_EntityList[ii].LoadContent();
                GameGlobals.g_LoadingScreen.UpdateLoadPercentage();
            }

            // Set some initial values
            m_Vehicle = m_VehicleTypes.GetCurrentVehicle();
            GameGlobals.g_EntityList.Add(m_Vehicle);

            m_Vehicle.SetDashboard(m_Dashboard);
            GameGlobals.g_CurrCamera = m_Vehicle.GetThirdPersonCamera();
            m_BioHazardManager.InitEntities();

            // The initial maze is built before the status becomes Menu.
            m_GameStatus.CreateInitialMaze();

            m_GameStatus.SetGameStatus(GameStatus.StatusType.Menu);
        }

        /// <summary>
        /// Completion handler for the asynchronous storage device selector. If a connected device
        /// was chosen, it performs the pending load or save. Any exception, including one rethrown
        /// from AccessStorageDevice, is swallowed here, so a cancelled selection or failed access
        /// leaves no visible error.
        /// </summary>
        void StorageSelectorCallback(IAsyncResult result)
        {
            try
            {
                m_StorageDevice = Guide.EndShowStorageDeviceSelector(result);
                if (m_StorageDevice != null && m_StorageDevice.IsConnected)
                {
                    AccessStorageDevice();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// bLoad true reads high scores into GameStatus; false writes them out. With a connected
        /// device the access runs synchronously; otherwise the selector is shown and the access
        /// happens later in StorageSelectorCallback.
        /// </summary>
        public void SyncStorageDevice(bool bLoad)
        {
            m_bLoadHighScores = bLoad;

            if (m_StorageDevice == null || !m_StorageDevice.IsConnected)
            {
                // The user has not selected a storage device yet.                    
                // Force the console to display the storage selection     
                // UI the next time the Guide.IsVisible property is checked,
                // which is during the game Update method.
                while (Guide.IsVisible)
                    Thread.Sleep(100); //Wait until the guide is closed

                // The wait above blocks the calling thread in 100 ms steps, because the selector
                // cannot be opened while the Guide is visible. This call returns at once, so the
                // access has not happened when SyncStorageDevice returns.
                Guide.BeginShowStorageDeviceSelector(StorageSelectorCallback, 0);
                return;
            }
            else
            {
                // Access the device and load the high scores.                    
                AccessStorageDevice();
            }
        }

        /// <summary>
        /// File layout: an Int32 count, then for each entry a double OLE Automation date, a string
        /// name and four Int32s (score, gameMode, sequence, level_and_diff). The read and write
        /// orders below must stay identical. Disposing the container at the end commits the
        /// changes.
        /// </summary>
        private void AccessStorageDevice()
        {
            // Open a storage container.                
            StorageContainer container = m_StorageDevice.OpenContainer(m_ContainerName);

            // Get the path of the save game.                            
            string path = Path.Combine(container.Path, m_HighscoreFilename);

            // Open the file.                
            FileStream fileStream = null;
            bool bFileExists = File.Exists(path);

            if (m_bLoadHighScores)
            {
                //Load the highscores
                try
                {   
                    // A missing file is not an error when loading: the container is released and
                    // the scores already in GameStatus are left untouched.
                    if (bFileExists)
                        fileStream = File.OpenRead(path);
                    else
                    {
                        container.Dispose();
                        return;
                    }

                    // Read the data from the file.                                      
                    BinaryReader binReader = new BinaryReader(fileStream);
                    {
                        // Each entry is passed to AddLoadedScore as soon as it is read, so entries
                        // read before a failure stay loaded.
                        int nSize = binReader.ReadInt32();
                        for (int ii = 0; ii < nSize; ++ii)
                        {
                            double time = binReader.ReadDouble();
                            GameStatus.HighscoreEntry scoreEntry;
                            scoreEntry.time = DateTime.FromOADate(time);
                            scoreEntry.name = binReader.ReadString();
                            scoreEntry.score = binReader.ReadInt32();
                            scoreEntry.gameMode = binReader.ReadInt32();
                            scoreEntry.sequence = binReader.ReadInt32();
                            scoreEntry.level_and_diff = binReader.ReadInt32();
                            // Loaded names pass through FixStringForHighscoreList before they are
                            // stored.
                            scoreEntry.name = GameUI.FixStringForHighscoreList(scoreEntry.name);

                            GameGlobals.g_GameStatus.AddLoadedScore(scoreEntry);
                        }
                    }
                }
                catch (Exception e)
                {
                    // The stream and container are released on every failure. A truncated file
                    // (EndOfStreamException) ends the load quietly with the entries read so far;
                    // any other exception is rethrown to the caller.
                    if (fileStream != null)
                        fileStream.Close();
                    container.Dispose();
                    if (!(e is EndOfStreamException))
                        throw;
                    return;
                }
            }
            else
            {
                // Delete the file if it exists.                
                if (bFileExists)
                    File.Delete(path);

                // Saving replaces the whole file: any old file is deleted and every current score
                // is written, preceded by the count.
                fileStream = File.Create(path);
                // Write the data to the file.  
                BinaryWriter binWriter = new BinaryWriter(fileStream);
                List<GameStatus.HighscoreEntry> scoreList = GameGlobals.g_GameStatus.GetScores();
                binWriter.Write(scoreList.Count);
                foreach (GameStatus.HighscoreEntry scoreEntry in scoreList)
                {
                    // The time is stored as an OLE Automation date double, which the load path
                    // turns back with DateTime.FromOADate.
                    binWriter.Write(scoreEntry.time.ToOADate());
                    binWriter.Write(scoreEntry.name);
                    binWriter.Write(scoreEntry.score);
                    binWriter.Write(scoreEntry.gameMode);
                    binWriter.Write(scoreEntry.sequence);
                    binWriter.Write(scoreEntry.level_and_diff);
                }
            }

            fileStream.Close();

            // Dispose the container, to commit changes.                
            container.Dispose();
        }
        #endregion

        #region Destruction
        /// <summary>
        /// Unloads everything loaded through the shared ContentManager, including the shaders
        /// loaded in LoadContent.
        /// </summary>
        public void UnloadContent()
        {
            GameGlobals.g_GameObject.Content.Unload();
        }
        #endregion

        #region Update
        /// <summary>
        /// Pending vehicle swaps happen first, before any entity is updated, so the whole frame
        /// works on the same player vehicle.
        /// </summary>
        public void Update(float deltaMilliSeconds)
        {
            GameController.UpdateControllerStates();
            SwitchPlayerVehicle();
            
            // We only want to update the UI if the game has been paused.
            if (m_GameStatus.GetCurrentStatus() == GameStatus.StatusType.Paused)
            {
                // While paused, only GameUI runs its phases, so the rest of the scene stays frozen
                // but the menu still responds and its render data stays current.
                m_GameUI.UpdateControlData(deltaMilliSeconds);
                m_GameUI.UpdateEntity(deltaMilliSeconds);
                m_GameUI.UpdatePhysics(deltaMilliSeconds);

                m_GameUI.PostRenderProcessing();
                m_GameUI.SetRenderData();
            }
            else
            {
                // Update passed in milliseconds to all entities.  
                for (int ii = 0; ii < GameGlobals.g_EntityList.Count; ++ii)
                    GameGlobals.g_EntityList[ii].UpdateControlData(deltaMilliSeconds);

                // Each phase runs over the whole list before the next begins, so every entity's
                // physics sees the updated control and entity state of all others.
                for (int ii = 0; ii < GameGlobals.g_EntityList.Count; ++ii)
                    GameGlobals.g_EntityList[ii].UpdateEntity(deltaMilliSeconds);

                for (int ii = 0; ii < GameGlobals.g_EntityList.Count; ++ii)
                    GameGlobals.g_EntityList[ii].UpdatePhysics(deltaMilliSeconds);
                
                // Flags are cleared before the pair checks, so only collisions found this frame
                // are handled below.
                for (int ii = 0; ii < GameGlobals.g_EntityList.Count; ++ii)
                    GameGlobals.g_EntityList[ii].HasCollided = false;

                // Check to see if any entity has collided with another entity
                for (int ii = 0; ii < GameGlobals.g_EntityList.Count; ++ii)
                {
                    // Every ordered pair of distinct entities is checked, so each pair is tested
                    // twice, once from each side; with 3 entities that is 6 CheckCollision calls,
                    // and the cost grows with the square of the list size.
                    for (int jj = 0; jj < GameGlobals.g_EntityList.Count; ++jj)
                    {
                        if (GameGlobals.g_EntityList[ii] != GameGlobals.g_EntityList[jj])
                            GameGlobals.g_EntityList[ii].CheckCollision(GameGlobals.g_EntityList[jj]);
                    }
                }

                // Handle the collision for all colliding entities.
                for (int ii = 0; ii < GameGlobals.g_EntityList.Count; ++ii)
                {
                    if (GameGlobals.g_EntityList[ii].HasCollided == true)
                        GameGlobals.g_EntityList[ii].HandleCollision(Vector3.Zero, deltaMilliSeconds);
                }
            }
            
            // Post Rendering Processing
            for (int ii = 0; ii < GameGlobals.g_EntityList.Count; ++ii)
                GameGlobals.g_EntityList[ii].PostRenderProcessing();

            // The free camera follows the player vehicle each frame, and the skybox is centered on
            // the current camera so it always surrounds the viewer.
            m_FreeCamera.LookAt = m_Vehicle.Translation;
            m_Skybox.Translation = GameGlobals.g_CurrCamera.Translation;

            // Set the render data for all entities, so that the render thread can use it.
            lock (GameGlobals.g_GameObject)
            {
                // Render data is written under the same lock SwitchPlayerVehicle takes while it
                // edits the list, so the two never interleave.
                for (int ii = 0; ii < GameGlobals.g_EntityList.Count; ++ii)
                    GameGlobals.g_EntityList[ii].SetRenderData();
            }

            for (int ii = 0; ii < GameGlobals.g_EntityList.Count; ++ii)
                GameGlobals.g_EntityList[ii].UpdateAudio(deltaMilliSeconds);
            AudioHelper.UpdateAudio();
        }
        #endregion

        #region Draw

        /// <summary>
        /// Entities first draw their textures, then the scene is drawn into the main render target
        /// with shadows. The post-effect result is then drawn over the screen at the origin with no
        /// blending.
        /// </summary>
        public void ThreadDraw(float deltaMilliSeconds)
        {
            #region Draw Textures
            GameModelEntity.SetSharedEffectParameters();
            for (int ii = 0; ii < GameGlobals.g_EntityList.Count; ++ii)
                GameGlobals.g_EntityList[ii].DrawTextures(deltaMilliSeconds);
            #endregion

            #region Draw without post processing
            // Render all the entities to the rendertarget.             
            RenderEntities(deltaMilliSeconds, m_MainRenderTarget, true);

            Texture2D textureResult = GameGlobals.g_GamePostEffects.Draw(m_CurrentPostEffectType, deltaMilliSeconds, false);
            GameGlobals.g_SpriteBatch.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, SaveStateMode.None);
            GameGlobals.g_SpriteBatch.Draw(textureResult, Vector2.Zero, Color.White);
            GameGlobals.g_SpriteBatch.End();
            #endregion
        }

        /// <summary>
        /// Renders the given layer's depth from the first directional light into the shadow map and
        /// leaves the light's view-projection in GameGlobals.g_LightViewProjection.
        /// g_bRenderingShadows is true only for the duration of this pass.
        /// </summary>
        private void RenderShadowMap(float deltaMilliSeconds, GameEntity.DrawPriorityFlags drawPriority)
        {
            GameGlobals.g_bRenderingShadows = true;

            Vector3 lightDir = GameGlobals.g_Lights.GetDirLightsDirections()[0];

            // Create light view projection matrix
            Matrix lightViewMatrix, lightProjectionMatrix;
            CreateLightViewProjectionMatrix(out lightViewMatrix, out lightProjectionMatrix, lightDir, drawPriority);
            GameGlobals.g_LightViewProjection = lightViewMatrix * lightProjectionMatrix;

            // Switch render targets
            DepthStencilBuffer oldStencilBuffer = GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.DepthStencilBuffer;
            m_ShadowRenderTarget.SetRenderTarget();
            GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.DepthStencilBuffer = m_ShadowDepthBuffer;
            // Clearing to white sets every texel to 1.0 in the single-float format, so texels that
            // no caster covers hold the largest value.
            GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.Clear(new Color(Color.White.ToVector3()));

            // Draw all entities to the texture.
            for (int ii = 0; ii < GameGlobals.g_EntityList.Count; ++ii)
                if (GameGlobals.g_EntityList[ii].DrawPriority == drawPriority)
                {
                    // Only the two opaque passes cast shadows; translucent entities are not drawn
                    // into the shadow map.
                    GameGlobals.g_EntityList[ii].ThreadDraw(deltaMilliSeconds, RenderMode.Opaque);
                    GameGlobals.g_EntityList[ii].ThreadDraw(deltaMilliSeconds, RenderMode.OpaqueWithAlpha);
                }

            // The device's own depth buffer and render target are restored, so the layer drawing
            // that follows is unaffected.
            GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.DepthStencilBuffer = oldStencilBuffer;
            m_ShadowRenderTarget.RestoreRenderTarget();

            GameGlobals.g_bRenderingShadows = false;
        }

        /// <summary>
        /// lightDir is treated as pointing from the scene toward the light. The light sits
        /// lightDist along it from the current camera and looks back along -lightDir, so the camera
        /// lies at the middle of the depth range, lightDist ± halfFrustSize. The aspect ratio comes
        /// from the current viewport.
        /// </summary>
        private void CreateLightViewProjectionMatrix(out Matrix lightView, out Matrix lightProjection, Vector3 lightDir, GameEntity.DrawPriorityFlags drawPriority)
        {
            float lightDist = c_Shadow_LightDist_DistantWorld;
            float halfFrustSize = c_Shadow_HalfFrust_DistantWorld;
            float fovDivide = c_Shadow_FovDivide_DistantWorld;

            // If using the stadard camera, use the near plane settings
            if (drawPriority == GameEntity.DrawPriorityFlags.NearObjects)
            {
                lightDist = c_Shadow_LightDist_NearObjects;
                halfFrustSize = c_Shadow_HalfFrust_NearObjects;
                fovDivide = c_Shadow_FovDivide_NearObjects;
            }

            Matrix ortho = Matrix.CreateLookAt(Vector3.Zero, -lightDir, Vector3.Up);

            Vector3 worldCenter = GameGlobals.g_CurrCamera.GetRenderTransform().Translation + (lightDir * lightDist);
            lightView = Matrix.CreateLookAt(worldCenter, worldCenter - lightDir, Vector3.Up);
            lightProjection = Matrix.CreatePerspectiveFieldOfView(MathHelper.Pi / fovDivide, GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.Viewport.AspectRatio, lightDist - halfFrustSize, lightDist + halfFrustSize);
        }

        /// <summary>
        /// Each mode sets up the blend state for one pass. Opaque enables blending with source One
        /// and destination Zero, which replaces the color, and turns on depth test and depth write.
        /// </summary>
        private void SetAlphaBlend(RenderMode rendermode)
        {
            GraphicsDevice graphics = GameGlobals.g_GameObject.GraphicsDevice;
            switch (rendermode)
            {
                case RenderMode.Opaque:
                    graphics.RenderState.DepthBufferEnable = true;
                    graphics.RenderState.DepthBufferWriteEnable = true;
                    graphics.RenderState.AlphaBlendEnable = true;
                    graphics.RenderState.DestinationBlend = Blend.Zero;
                    graphics.RenderState.SourceBlend = Blend.One;
                    graphics.RenderState.BlendFunction = BlendFunction.Add;
                    break;

                // Changes only the destination blend and keeps source One and Add from the Opaque
                // setup, so it must follow Opaque. With a blend factor of (0,0,0,1), color =
                // source RGB and alpha = source alpha + destination alpha.
                case RenderMode.OpaqueWithAlpha:
                    Color blendcolor = Color.Black;
                    blendcolor.A = 255;
                    graphics.RenderState.BlendFactor = blendcolor;
                    graphics.RenderState.DestinationBlend = Blend.BlendFactor;
                    break;

                // Additive: color = source × source alpha + destination. Depth writes are off, but
                // the depth test is left as Opaque set it.
                case RenderMode.Translucent:
                    graphics.RenderState.DestinationBlend = Blend.One;
                    graphics.RenderState.SourceBlend = Blend.SourceAlpha;
                    graphics.RenderState.BlendFunction = BlendFunction.Add;
                    graphics.RenderState.DepthBufferWriteEnable = false;
                    break;
            }
        }

        /// <summary>
        /// Picks the camera's near and far planes for a layer. With the free camera, every layer
        /// uses 2 to 20000. Otherwise NearObjects and HUD use 0.001 to 100, and Skybox,
        /// DistantWorld and any other value use 2 to 20000.
        /// </summary>
        private void SetFrustum(GameEntity.DrawPriorityFlags p)
        {
            // Set the frustum
            // If free camera is active, always set frustum to standard fov
            if (GameGlobals.g_CurrCamera == m_FreeCamera)
            {
                GameGlobals.g_CurrCamera.SetFrustum(c_NearDistant, c_FarDistant);
            }
            // If regular camera, base frustum on drawing priority
            else
            {
                switch (p)
                {
                    case GameEntity.DrawPriorityFlags.NearObjects:
                    case GameEntity.DrawPriorityFlags.HUD:
                        GameGlobals.g_CurrCamera.SetFrustum(c_NearClose, c_FarClose);
                        break;

                    default:
                        GameGlobals.g_CurrCamera.SetFrustum(c_NearDistant, c_FarDistant);
                        break;
                }
            }
        }

        /// <summary>
        /// A shadow map is rendered only for the DistantWorld layer when shadows are requested. For
        /// every other layer SetShadowMap(false) is passed, so those layers draw without shadow
        /// lookup.
        /// </summary>
        private void RenderShadows(float deltaMilliSeconds, GameEntity.DrawPriorityFlags p, bool bDrawWithShadows)
        {
            bool bIsShadowTextureSet = false;

            // Draw the shadow texture
            if (bDrawWithShadows && p == GameEntity.DrawPriorityFlags.DistantWorld)
            {
                RenderShadowMap(deltaMilliSeconds, p);
                bIsShadowTextureSet = true;
            }

            GameModelEntity.SetShadowMap(bIsShadowTextureSet);
        }

        /// <summary>
        /// Draws only entities whose DrawPriority equals p exactly, in list order.
        /// </summary>
        private void CallThreadDraw(float deltaMilliSeconds, GameEntity.DrawPriorityFlags p, RenderMode rendermode)
        {
            for (int ii = 0; ii < GameGlobals.g_EntityList.Count; ++ii)
                if (GameGlobals.g_EntityList[ii].DrawPriority == p)
                {
                    GameGlobals.g_EntityList[ii].ThreadDraw(deltaMilliSeconds, rendermode);
                }
        }

        /// <summary>
        /// Draws one layer in three passes: opaque, opaque with alpha, then translucent. The shadow
        /// pass runs before this layer's render target is set, because RenderShadowMap switches
        /// targets itself.
        /// </summary>
        private void RenderDrawPriorityLayer(float deltaMilliSeconds, GameEntity.DrawPriorityFlags p, GameRenderTarget renderTarget, bool bUseOverrideViewport, bool bDrawWithShadows)
        {
            GraphicsDevice graphics = GameGlobals.g_GameObject.GraphicsDevice;
            SetAlphaBlend(RenderMode.Opaque);

            SetFrustum(p);

            RenderShadows(deltaMilliSeconds, p, bDrawWithShadows);

            renderTarget.SetRenderTarget();

            // Only the depth buffer is cleared, so the color from earlier layers stays while each
            // layer starts with fresh depth. Distant geometry therefore never hides near objects
            // or the HUD.
            if (bUseOverrideViewport)
                GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.Viewport = m_OverrideViewPort;

            // Clear the depth buffer.
            GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.Clear(ClearOptions.DepthBuffer, Color.Black, 1.0f, 0);

            #region Render the opaque entities         
            CallThreadDraw(deltaMilliSeconds, p, RenderMode.Opaque);
            #endregion

            #region Render the opaque w/ alpha entities         
            SetAlphaBlend(RenderMode.OpaqueWithAlpha);
            CallThreadDraw(deltaMilliSeconds, p, RenderMode.OpaqueWithAlpha);
            #endregion

            #region Render the vertex colored or transparent entities with alpha blending.
            SetAlphaBlend(RenderMode.Translucent);
            // Depth writes are turned back on after the translucent pass so the next layer starts
            // in the opaque state.
            graphics.RenderState.DepthBufferWriteEnable = false;
            CallThreadDraw(deltaMilliSeconds, p, RenderMode.Translucent);
            graphics.RenderState.DepthBufferWriteEnable = true;
            #endregion

            renderTarget.RestoreRenderTarget();
        }

        /// <summary>
        /// Draws the layers back to front: Skybox, DistantWorld, NearObjects and, only for the main
        /// target, HUD. Post effects also run only when the target is the main one.
        /// </summary>
        public void RenderEntities(float deltaMilliSeconds, GameRenderTarget renderTarget, bool bDrawWithShadows)
        {
            // Only allow certain things (such as post processing) if we are rendering to a render target
            bool bRenderingToRenderTarget = (renderTarget == m_MainRenderTarget);

            GraphicsDevice graphics = GameGlobals.g_GameObject.GraphicsDevice;

            bool bUseOverrideViewPort = false;

            // Calculate the visibility of the track and machines
            m_CalcVisibilityTimer -= deltaMilliSeconds;
            // A full visibility calculation runs once the timer drops below zero, then the timer
            // resets to 100 ms; other frames use the fast calculation. For example, with 16 ms
            // frames after a reset the timer goes 84, 68, 52, 36, 20, 4, -12, so every seventh
            // frame is a full calculation.
            bool bFastCalc = true;
            if (m_CalcVisibilityTimer < 0.0f)
            {
                bFastCalc = false;
                m_CalcVisibilityTimer = 100.0f;
            }
            m_Track.CalculateVisibility(bFastCalc);
            
            graphics.RenderState.FillMode = FillMode.Solid;

            // When the target size differs from the screen size, the override viewport takes the
            // target's size and is applied to every layer.
            if (GameGlobals.g_ScreenWidth != renderTarget.GetWidth() || GameGlobals.g_ScreenHeight != renderTarget.GetHeight())
            {
                m_OverrideViewPort.Width = renderTarget.GetWidth();
                m_OverrideViewPort.Height = renderTarget.GetHeight();
                bUseOverrideViewPort = true;
            }

            // Draw from a certain drawing priority             
            RenderDrawPriorityLayer(deltaMilliSeconds, GameEntity.DrawPriorityFlags.Skybox, renderTarget, bUseOverrideViewPort, bDrawWithShadows);

            // Draw from a certain drawing priority             
            RenderDrawPriorityLayer(deltaMilliSeconds, GameEntity.DrawPriorityFlags.DistantWorld, renderTarget, bUseOverrideViewPort, bDrawWithShadows);

            // Apply a bloom effect to the distant objects ONLY when rendering directly to the backbuffer
            // This post effect pipeline behaves differently while it's still too busy processing the menu screen
            if (bRenderingToRenderTarget)
            {
                // Bloom runs before NearObjects and HUD are drawn, so only the skybox and distant
                // layers are affected. Point lights are then switched off for the near layer. The
                // black-and-white effect comes before the HUD, so menus and the HUD stay in color.
                GameGlobals.g_GamePostEffects.Draw(GamePostEffects.PostEffectType.Bloom, deltaMilliSeconds, true);
            }

            // Turn off explosions (point lighting) before drawing close world
            GameModelEntity.DisablePointLights();

            // Draw from a certain drawing priority             
            RenderDrawPriorityLayer(deltaMilliSeconds, GameEntity.DrawPriorityFlags.NearObjects, renderTarget, bUseOverrideViewPort, bDrawWithShadows);

            // Render p3 entities after rendering the scene down to a texture.  
            // The HUD/ Menus are seperated from the scene so that the scene can have a postprocessing effect applied.

            if (bRenderingToRenderTarget)
            {
                // Make the scene BnW if our menu is still visible
                if (GameGlobals.g_GameUI.IsMenuVisible())
                    GameGlobals.g_GamePostEffects.Draw(GamePostEffects.PostEffectType.BlackAndWhite, deltaMilliSeconds, true);

                // Draw from a certain drawing priority             
                RenderDrawPriorityLayer(deltaMilliSeconds, GameEntity.DrawPriorityFlags.HUD, renderTarget, bUseOverrideViewPort, bDrawWithShadows);
            }
        }
        #endregion

        /// <summary>
        /// Clears the old biohazard maze, has the track build the new one, then rebuilds the
        /// dashboard map and skybox. The start transform is read only after the track rebuild, then
        /// applied to the player vehicle.
        /// </summary>
        public void CreateNewMaze(int mazeSize, int machineCount)
        {
            m_BioHazardManager.ClearMaze();
            m_Track.CreateNewMaze(mazeSize, machineCount);
            m_Dashboard.CreateDashboardMap();
            m_Skybox.CreateNewSkybox();

            Matrix startingPoint = m_Track.GetStartingPositionAndOrientation();

            m_BioHazardManager.SetUpNewMaze();
            int aiTunedCount = mazeSize;
            // Every AI vehicle gets a new random start, but only indices below mazeSize are
            // active. For example, mazeSize 4 activates indices 0 to 3 and leaves 4 to 9 inactive;
            // 10 or more activates all of them, and 0 or less none.
            for (int ii = 0; ii < c_AICount; ii++)
            {
                m_AIAmbients[ii].SetRandomStartingLocation();
                m_AIAmbients[ii].Active = (ii < aiTunedCount);
            }

            m_Vehicle.Transform = startingPoint;

            //Make sure to update the visibility because things are now in new locations
            m_CalcVisibilityTimer = 0.0f;
        }

        /// <summary>
        /// Pauses the render thread and, under the game object lock, replaces the old vehicle in
        /// the list with the requested one. Its render data and dashboard are set before it joins
        /// the list. The request is cleared only after the render thread resumes.
        /// </summary>
        private void SwitchPlayerVehicle()
        {
            if (m_ReqNewVehicle != null)
            {
                GameGlobals.g_GameObject.PauseRenderThread();

                lock (GameGlobals.g_GameObject)
                {
                    GameGlobals.g_EntityList.Remove(m_Vehicle);

                    m_Vehicle = m_ReqNewVehicle;
                    m_ReqNewVehicle.SetRenderData();
                    m_Vehicle.SetDashboard(m_Dashboard);

                    GameGlobals.g_EntityList.Add(m_Vehicle);
                }

                GameGlobals.g_GameObject.ResumeRenderThread();

                m_ReqNewVehicle = null;
            }
        }

        /// <summary>
        /// Writes a camera request instead of changing g_CurrCamera, and does nothing while the
        /// free camera is active. The array always holds c_AICount vehicles, so the first AI
        /// vehicle's camera is requested whether or not it is active; the player fallback applies
        /// only to an empty array.
        /// </summary>
        public void SetCameraToAIVehicle()
        {
            if (GameGlobals.g_CurrCamera != m_FreeCamera)
            {
                int nNumAIVehicles = m_AIAmbients.Count();
                if (nNumAIVehicles > 0)
                {
                    GameGlobals.g_RequestedNewCamera = m_AIAmbients.First().GetThirdPersonCamera();
                }
                else
                {
                    GameGlobals.g_RequestedNewCamera = m_Vehicle.GetThirdPersonCamera();
                }
            }
        }

        /// <summary>
        /// Requests the pilot camera only when the current camera is neither the free camera nor
        /// one of the player's own cameras, so an active player third-person view is left alone.
        /// </summary>
        public void SetCameraToPlayer()
        {
            if ((GameGlobals.g_CurrCamera != m_FreeCamera)
                && (GameGlobals.g_CurrCamera != m_Vehicle.GetThirdPersonCamera())
                && (GameGlobals.g_CurrCamera != m_Vehicle.GetPilotCamera()))
            {
                GameGlobals.g_RequestedNewCamera = m_Vehicle.GetPilotCamera();
            }
        }

        #region Accessors/ Mutators
        public GameAIVehicle[] GetAIAmbients() { return m_AIAmbients; }
        public GamePlayerVehicle GetPlayerVehicle() { return m_Vehicle; }
        public GameDashboard GetDashboard() { return m_Dashboard; }
        public GameVehicleTypes GetVehicleTypes() { return m_VehicleTypes; }
        /// <summary>
        /// Does not swap at once; the vehicle is stored and swapped in by SwitchPlayerVehicle at
        /// the start of the next Update.
        /// </summary>
        public void SetPlayerVehicle(GamePlayerVehicle newVehicle) { m_ReqNewVehicle = newVehicle; }

        public GameRenderTarget GetMainRenderTarget() { return m_MainRenderTarget; }
        public GameRenderTarget GetShadowRenderTarget() { return m_ShadowRenderTarget; }

        public PlayerEquipment GetPlayerEquipment() { return m_Equipment; }
        #endregion
    }
}
