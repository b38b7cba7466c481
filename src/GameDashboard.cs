/*
 * Draws the vehicle dashboard into a texture that stands in for the dashboard model's
 * "Dashboard_R" texture. SetData and SetRenderData copy vehicle, AI, bug and hive state into a
 * GameDashboardRenderData snapshot. DrawTextures reads that snapshot in three stages. Every 500 ms
 * it repaints the whole maze into one target. On every call it rotates that maze to the vehicle's
 * heading into a second target, then lays the map, gauge bars, overlay image and LCD text into a
 * third. LoadContent and CreateDashboardMap must run before DrawTextures. Timers in ThreadDraw and
 * DrawLCDText drive the blinking, the text refresh and the alternating last LCD line.
 */
namespace MazeRace
{
    using System.Linq;
    using System;
    using System.Text;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Audio;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;
    using Microsoft.Xna.Framework.Storage;
    using MazeRace;
    using MazeRace.Biohazard;

    /// <summary>
    /// This is a custom game model entity class
    /// </summary>
    public class GameDashboard : GameModelEntity
    {
        private const int c_MazeMapBorderOffset = 12;  //if map is updated, this value needs to updated
        private const int c_MazeMapBlockSize = 8;  //if map is updated, this value needs to updated
        /// <summary>
        /// Zoom range applied by UpdateControlData; m_MapZoomFactor starts at 3, in the middle of
        /// it.
        /// </summary>
        private const float c_MaxMapZoom = 5.0f;
        private const float c_MinMapZoom = 1.0f;
        private const float c_XScale = 1.0f;
        private const float c_YScale = 1.0f;
        /// <summary>
        /// Milliseconds between maze repaints, which also sets the blink half-period of the player
        /// marker and the LCD text refresh interval.
        /// </summary>
        private const float c_MapBlinkTime = 500.0f;
        /// <summary>
        /// Length in milliseconds of the cycle that ThreadDraw counts through; DrawLCDText splits
        /// it into two halves for the last LCD line.
        /// </summary>
        private const float c_LCDCycleTime = 10000.0f;

        /// <summary>
        /// Vehicle state handed in by SetData. DrawGauges treats speed and boost as fractions of a
        /// full bar and clamps them at 1. The direction is a yaw in radians that the map turns
        /// against. The position is converted to a maze tile to find the player.
        /// </summary>
        public struct DashboardData
        {
            public float speed;
            public float direction;
            public float damage;
            public float boost;
            public Vector3 position;
        }
        /// <summary>
        /// Latest value from SetData; the drawing code reads the copy placed in the render data by
        /// SetRenderData, not this field.
        /// </summary>
        GameDashboard.DashboardData m_Data;

        private Texture2D m_EngineHighlight = null;
        private Texture2D m_MazeSprite = null;
        private Texture2D m_GateSprite = null;
        private Texture2D m_GaugeSprite = null;
        private Texture2D m_DashboardTexture = null;
        /// <summary>
        /// Unrotated maze image, repainted only when m_DrawMapTimer runs out; allocated here but
        /// sized in CreateDashboardMap.
        /// </summary>
        private GameRenderTarget m_MazeRenderTarget = null;
        /// <summary>
        /// The maze rotated to the vehicle heading over a translucent background, redrawn on every
        /// DrawTextures call.
        /// </summary>
        private GameRenderTarget m_MazeScaleTarget = null;
        /// <summary>
        /// Final dashboard image returned by GetTexture; unlike the two maze targets it is sized in
        /// the constructor, using the display's format.
        /// </summary>
        private GameRenderTarget m_DashboardRenderTarget = null;
        /// <summary>
        /// Static, so every dashboard instance shares the font most recently loaded by LoadContent.
        /// </summary>
        private static SpriteFont m_Font = null;
        /// <summary>
        /// Milliseconds left until the next maze repaint; CreateDashboardMap resets it to zero so
        /// the first DrawTextures call paints the maze.
        /// </summary>
        private float m_DrawMapTimer = 0.0f;
        /// <summary>
        /// Counted up in ThreadDraw and wrapped after c_LCDCycleTime; DrawLCDText shows the score
        /// while it is under 5000 and level and difficulty otherwise.
        /// </summary>
        private float m_LCDDisplayTimer = 0.0f;
        private float m_MapZoomFactor = 3.0f;
        /// <summary>
        /// Toggled on each maze repaint; the player's tile is painted yellow only while it is true,
        /// so the marker blinks.
        /// </summary>
        private bool m_MapBlinkFlag = true;
        /// <summary>
        /// Pixel position of the player's tile inside the maze target, written during the repaint
        /// and read by DrawMap to keep the player in the middle of the map.
        /// </summary>
        private Vector3 m_MyPosOnMap = Vector3.Zero;
        /// <summary>
        /// Side length in pixels of all three square render targets, equal to the screen height;
        /// the gauge, map and LCD positions are fractions of it.
        /// </summary>
        private int m_DashboardTextureSize = GameGlobals.g_ScreenHeight;

        /// <summary>
        /// Four reusable LCD lines that DrawLCDText empties and rebuilds in place.
        /// </summary>
        private System.Text.StringBuilder[] m_LCDText = new System.Text.StringBuilder[4];
        /// <summary>
        /// One countdown per view mode, index 0 for third person and 1 for cockpit, so each mode
        /// refreshes its text on its own schedule.
        /// </summary>
        private float[] m_LCDUpdateTimer = new float[2];
        /// <summary>
        /// Scratch digit buffer for StringAppendInt; it is static, so all callers share it.
        /// </summary>
        static int[] m_TempAppendArray = new int[32];
        Color m_LCDColorCockpit = new Color(129, 216, 155);
        Color m_LCDColorThirdPerson = new Color(159, 246, 185);

        /// <summary>
        /// Text positions for each view mode as fractions of the texture size: entries 0 to 3 place
        /// the LCD lines, and 4 to 6 place the gauge labels drawn only in third person.
        /// </summary>
        private Vector2[,] m_LCDRows = new Vector2[2, 7]; 


        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="name"></param>
        /// <param name="filename"></param>
        public GameDashboard(String name, String filename)
            : base(name, filename, typeof(GameDashboardRenderData))
        {
            // Since the game object is a custom entity we need to set the specific properties to false
            CollisionEnabled = false;
            DrawPriority = DrawPriorityFlags.NearObjects;

            // The maze targets are only allocated here; CreateDashboardMap gives them their size
            // once the track exists.
            m_MazeRenderTarget = new GameRenderTarget();
            m_MazeScaleTarget = new GameRenderTarget();
            m_DashboardRenderTarget = new GameRenderTarget();
            m_DashboardRenderTarget.CreateRenderTarget(m_DashboardTextureSize, m_DashboardTextureSize, GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.DisplayMode.Format);

            for (int i = 0; i < 4; i++)
                m_LCDText[i] = new System.Text.StringBuilder(128);
        }

        /// <summary>
        /// DashboardData is a struct, so the assignment copies the values. Nothing reaches the
        /// drawing code until SetRenderData moves them into the render data.
        /// </summary>
        public void SetData(GameDashboard.DashboardData data)
        {
            m_Data = data;
        }
            
        /// <summary>
        /// Returns the composed dashboard; ThreadDraw swaps it in for the model's own dashboard
        /// texture.
        /// </summary>
        public Texture2D GetTexture()
        {
            return m_DashboardRenderTarget.GetTexture();
        }

        public int GetMapTextureSize()
        {
            return m_DashboardTextureSize;
        }

        public float GetMapZoomFactor()
        {
            return m_MapZoomFactor;
        }

        /// <summary>
        /// Loads the sprites and font used by DrawTextures and its helpers; it must run before the
        /// first DrawTextures call.
        /// </summary>
        public override void LoadContent()
        {
            m_EngineHighlight = GameGlobals.g_GameObject.Content.Load<Texture2D>("Sprites\\EngineHilight");
            m_MazeSprite = GameGlobals.g_GameObject.Content.Load<Texture2D>("Sprites\\MazeSprite");
            m_GateSprite = GameGlobals.g_GameObject.Content.Load<Texture2D>("Sprites\\GateSprite");
            m_GaugeSprite = GameGlobals.g_GameObject.Content.Load<Texture2D>("Sprites\\GaugeSprite");
            m_DashboardTexture = GameGlobals.g_GameObject.Content.Load<Texture2D>("Models\\Vehicle\\Dashboard\\Dashboard_Alpha");
            m_Font = GameGlobals.g_GameObject.Content.Load<SpriteFont>(@"Fonts\DashboardFont");
        }

        /// <summary>
        /// Create the map texture.  Implement renderTarget
        /// </summary>
        public void CreateDashboardMap()
        {
            //create the maze render target
            GameRaceTrack.MazeInfo[,] trackdata = GameGlobals.g_Track.GetMazeData();
            // Gives both maze targets the dashboard texture size with a colour format;
            // DrawTextures draws into them, so this must run first.
            m_MazeRenderTarget.CreateRenderTarget(m_DashboardTextureSize, m_DashboardTextureSize, SurfaceFormat.Color);
            m_MazeScaleTarget.CreateRenderTarget(m_DashboardTextureSize, m_DashboardTextureSize, SurfaceFormat.Color);

            m_DrawMapTimer = 0.0f;
            base.LoadContent();
        }

        /// <summary>
        /// Holding up or right zooms in and down or left zooms out at 0.005 per millisecond, so
        /// holding for 200 ms changes the zoom by 1.0. Pressing both an in and an out button
        /// cancels out.
        /// </summary>
        public override void UpdateControlData(float deltaMilliSeconds)
        {
            //attempt to zoom
            if (GameController.IsButtonDown(Buttons.DPadUp) ||
                GameController.IsButtonDown(Buttons.DPadRight))
                m_MapZoomFactor += 0.005f * deltaMilliSeconds;
            if (GameController.IsButtonDown(Buttons.DPadDown) ||
                GameController.IsButtonDown(Buttons.DPadLeft))
                m_MapZoomFactor -= 0.005f * deltaMilliSeconds;

            // The clamps come after both adjustments, so the zoom stays between 1 and 5 however
            // long the frame was.
            if (m_MapZoomFactor < c_MinMapZoom)
                m_MapZoomFactor = c_MinMapZoom;

            if (m_MapZoomFactor > c_MaxMapZoom)
                m_MapZoomFactor = c_MaxMapZoom;

            base.UpdateControlData(deltaMilliSeconds);
        }

        /// <summary>
        /// Set the render data that the client is interested in.
        /// In this case GameDashboardRenderData
        /// </summary>
        public override void SetRenderData()
        {
             //assign the fill data
             GameDashboardRenderData renderData = (GameDashboardRenderData)m_RenderFillData;
             // Fills the snapshot that DrawTextures and the draw helpers read. It holds the
             // vehicle state from SetData and, for each AI vehicle, bug and hive, that object's
             // position and a status code. Index i of each render data array mirrors element i of
             // the array returned by the world or the biohazard manager.
             renderData.dashdata = m_Data;

            GameAIVehicle[] ambient = GameGlobals.g_World.GetAIAmbients();
            for (int i = 0; i < ambient.Count<GameAIVehicle>(); i++)
            {
                renderData.ambients[i].position = ambient[i].Translation;
                // Ambient vehicles and bugs use status 1 when active and 0 otherwise; the maze
                // pass marks only tiles whose status is above zero.
                renderData.ambients[i].status = ambient[i].Active ? 1 : 0;
            }

           Bug[] bug = GameGlobals.g_BiohazardMgr.GetBugs();
           for (int i = 0; i < bug.Count<Bug>(); i++)
           {
               renderData.bugInfo[i].position = bug[i].Translation;
               renderData.bugInfo[i].status = bug[i].Active ? 1 : 0;
           }

           Hive[] hive = GameGlobals.g_BiohazardMgr.GetHives();
           for (int i = 0; i < hive.Count<Hive>(); i++)
           {
               renderData.hiveInfo[i].position = hive[i].Translation;

                if (hive[i].IsActive())
                {
                    // Hives use three states: 0 for inactive, 1 for active and alive, and 2 for
                    // active but dead. The maze pass marks only status 1, so dead hives drop off
                    // the map.
                    renderData.hiveInfo[i].status = hive[i].IsDead() ? 2 : 1;
                }
                else
                {
                    renderData.hiveInfo[i].status = 0;
                }
            }
       
            base.SetRenderData();
        }

        /*
         * mapPos in screen pixel units
         * mapScale in screen pixel units
         */
        public void DrawMap(Vector2 mapPos, Vector2 mapScale)
        {
            //get the render data
            GameDashboardRenderData renderData = (GameDashboardRenderData)GetActiveRenderDataClone();

            //rotate the map to face yaw of vehicle
            float angle = ((float)Math.PI) - renderData.dashdata.direction;

            //move the map so the player is in the middle
            Vector2 center = new Vector2(m_DashboardTextureSize / 2, m_DashboardTextureSize / 2);
            Vector3 c3 = new Vector3(center.X, center.Y, 0.0f);
            // The player's tile position relative to the texture center, which is also the point
            // the second pass rotates the maze about.
            Vector3 localPos = m_MyPosOnMap - c3;

            //Apply Vehicle Rotation
            Matrix rotMatrix = Matrix.CreateRotationZ(angle);
            // Rotating by the same angle as the second pass gives where the player's tile ended up
            // inside the rotated maze texture, still relative to its center.
            Vector3 result = Vector3.Transform(localPos, rotMatrix);

            //move the map position
            mapPos.X = mapPos.X - (result.X * mapScale.X);
            // The caller picks mapPos so the texture center lands on the map window's center.
            // Shifting by the rotated offset times the scale moves the player's tile there
            // instead. For example, a rotated offset of (10, 0) at scale (4, 2) moves the draw
            // position 40 pixels left.
            mapPos.Y = mapPos.Y - (result.Y * mapScale.Y);

            //Draw the render target
            GameGlobals.g_SpriteBatch.Draw(
               m_MazeScaleTarget.GetTexture(),
               mapPos,
               null,
               Color.White,
               0.0f,
               new Vector2(1.0f, 1.0f),
               mapScale,
               SpriteEffects.None,
               0.0f); 
        }
        /// <summary>
        /// Draws the speed, boost and damage bars in two passes over the same rectangles. Pass 0
        /// paints each bar at full width in dark slate gray as a background. Pass 1 paints the
        /// filled part in red for speed, light green for boost and light blue for damage. Third
        /// person uses a different set of fractions and adds the title-safe offset.
        /// </summary>
        public void DrawGauges(bool bThirdPersonMode)
        {
            int sx = 0;
            int sy = 0;

            GameDashboardRenderData renderData = (GameDashboardRenderData)GetActiveRenderDataClone();

            for (int gaugeIndex = 0; gaugeIndex < 2; gaugeIndex++)
            {
                // The cockpit fractions are set again on every loop pass, and the third person
                // branch overrides them.
                float m_SpeedGaugePosX0 = 0.076172f;
                float m_SpeedGaugePosY0 = 0.515625f;
                float m_SpeedGaugePosX1 = 0.386719f;
                float m_SpeedGaugePosY1 = 0.564453f;

                float m_BoostGaugePosX0 = m_SpeedGaugePosX0;
                float m_BoostGaugePosY0 = 0.640625f;
                float m_BoostGaugePosX1 = m_SpeedGaugePosX1;
                float m_BoostGaugePosY1 = 0.69043f;

                float m_DamageGaugePosX0 = m_SpeedGaugePosX0;
                float m_DamageGaugePosY0 = 0.777344f;
                float m_DamageGaugePosX1 = m_SpeedGaugePosX1;
                float m_DamageGaugePosY1 = 0.825195f;

                if (bThirdPersonMode)
                {
                    m_SpeedGaugePosX0 = 0.01f;
                    m_SpeedGaugePosY0 =  0.015f;
                    m_SpeedGaugePosX1 = 0.14f;
                    m_SpeedGaugePosY1 = 0.055f;

                    m_BoostGaugePosX0 = m_SpeedGaugePosX0;
                    m_BoostGaugePosY0 = 0.065f;
                    m_BoostGaugePosX1 = m_SpeedGaugePosX1;
                    m_BoostGaugePosY1 = 0.105f;

                    m_DamageGaugePosX0 = m_SpeedGaugePosX0;
                    m_DamageGaugePosY0 = 0.115f;
                    m_DamageGaugePosX1 = m_SpeedGaugePosX1;
                    m_DamageGaugePosY1 = 0.155f;

                    // sx and sy stay zero in cockpit mode, so there the fractions alone place the
                    // bars.
                    sx = GameGlobals.g_TitleSafeArea.X;
                    sy = GameGlobals.g_TitleSafeArea.Y;
                }

                //Speed Gauge
                int x0 = (int)(m_DashboardTextureSize * m_SpeedGaugePosX0) + sx;
                int y0 = (int)(m_DashboardTextureSize * m_SpeedGaugePosY0) + sy;
                int x1 = (int)(m_DashboardTextureSize * m_SpeedGaugePosX1) + sx;
                int y1 = (int)(m_DashboardTextureSize * m_SpeedGaugePosY1) + sy;

                // The width counts both end pixels. With a texture size of 720, x0 is (int)54.84 =
                // 54 and x1 is (int)278.44 = 278, so the full bar is 225 pixels wide; a speed of
                // 0.5 then fills (int)112.5 = 112.
                int width = x1 - x0 + 1;
                float speedPercent = (gaugeIndex == 0) ? 1.0f : renderData.dashdata.speed;
                // Values above 1 are clamped so the filled part never runs past its background
                // bar.
                if (speedPercent > 1.0f)
                    speedPercent = 1.0f;
                width = (int)(width * speedPercent);

                Rectangle rect = new Rectangle(x0, y0, width, y1 - y0 + 1);
                GameGlobals.g_SpriteBatch.Draw(m_GaugeSprite, rect, (gaugeIndex == 0) ? Color.DarkSlateGray : Color.Red);

                //Boost Gauge
                x0 = (int)(m_DashboardTextureSize * m_BoostGaugePosX0) + sx;
                y0 = (int)(m_DashboardTextureSize * m_BoostGaugePosY0) + sy;
                x1 = (int)(m_DashboardTextureSize * m_BoostGaugePosX1) + sx;
                y1 = (int)(m_DashboardTextureSize * m_BoostGaugePosY1) + sy;

                width = x1 - x0 + 1;
                float boostPercent = (gaugeIndex == 0) ? 1.0f : renderData.dashdata.boost;
                if (boostPercent > 1.0f)
                    boostPercent = 1.0f;
                width = (int)(width * boostPercent);

                rect = new Rectangle(x0, y0, width, y1 - y0 + 1);
                GameGlobals.g_SpriteBatch.Draw(m_GaugeSprite, rect, (gaugeIndex == 0) ? Color.DarkSlateGray : Color.LightGreen);

                //Damage Gauge
                x0 = (int)(m_DashboardTextureSize * m_DamageGaugePosX0) + sx;
                y0 = (int)(m_DashboardTextureSize * m_DamageGaugePosY0) + sy;
                x1 = (int)(m_DashboardTextureSize * m_DamageGaugePosX1) + sx;
                y1 = (int)(m_DashboardTextureSize * m_DamageGaugePosY1) + sy;

                width = x1 - x0 + 1;
                // Damage is read live from the player vehicle, not from the render data snapshot
                // that speed and boost come from.
                float damagePercent = (gaugeIndex == 0) ? 1.0f : GameGlobals.g_World.GetPlayerVehicle().Damage;

                if (damagePercent > 1.0f)
                    damagePercent = 1.0f;
                width = (int)(width * damagePercent);

                rect = new Rectangle(x0, y0, width, y1 - y0 + 1);
                GameGlobals.g_SpriteBatch.Draw(m_GaugeSprite, rect, (gaugeIndex == 0) ? Color.DarkSlateGray : Color.LightBlue);
            }
        }

        /// <summary>
        /// Appends an int in decimal one character at a time, using string literals. Digits are
        /// collected least significant first in m_TempAppendArray and then appended in reverse. For
        /// example, -305 appends "-", stores 5, 0, 3 and appends "3", "0", "5".
        /// </summary>
        public static void StringAppendInt(StringBuilder stringBuilder, int value)
        {
            int index;

            // Render the value in reverse
            index = 0;
            if (value < 0)
            {
                stringBuilder.Append("-");
                value = -value;
            }

            // A do-while rather than a while makes a value of zero produce a single "0" instead of
            // nothing.
            do
            {
                m_TempAppendArray[index] = value % 10;
                value = value / 10;
                index++;

            } while (value != 0);



            // Reverse the characters
            for (int i = index - 1; i >= 0; i--)
            {
                // A remainder taken from a non-negative value is 0 to 9 and selects the matching
                // digit literal.
                switch (m_TempAppendArray[i])
                {
                    case 0:
                        stringBuilder.Append("0");
                        break;
                    case 1:
                        stringBuilder.Append("1");
                        break;
                    case 2:
                        stringBuilder.Append("2");
                        break;
                    case 3:
                        stringBuilder.Append("3");
                        break;
                    case 4:
                        stringBuilder.Append("4");
                        break;
                    case 5:
                        stringBuilder.Append("5");
                        break;
                    case 6:
                        stringBuilder.Append("6");
                        break;
                    case 7:
                        stringBuilder.Append("7");
                        break;
                    case 8:
                        stringBuilder.Append("8");
                        break;
                    case 9:
                        stringBuilder.Append("9");
                        break;
                }
            }
        }


        /// <summary>
        /// Draws the four LCD lines, plus Speed, Boost and Damage labels in third person. The text
        /// and row positions are rebuilt only when the countdown for the current mode runs out. The
        /// cached builders are drawn on every call.
        /// </summary>
        public void DrawLCDText(Vector2 scale, bool bThirdPersonMode, float deltaMilliSeconds)
        {
            GameUIRenderData uidata = (GameUIRenderData)GameGlobals.g_GameUI.GetActiveRenderDataClone();
            
            //reset the color
            Color color = m_LCDColorCockpit;

            // Index 0 is third person and 1 is cockpit; it selects both the countdown and the row
            // set.
            int index = (bThirdPersonMode) ? 0 : 1;
            m_LCDUpdateTimer[index] -= deltaMilliSeconds;

            // The timer array starts at zero, so the first call in each mode with a positive delta
            // rebuilds at once instead of drawing empty text.
            if (m_LCDUpdateTimer[index] < 0.0f)
            {
                m_LCDUpdateTimer[index] = c_MapBlinkTime;
                              
                //calculate the locations
                if (bThirdPersonMode)
                {
                    float aspectRatio =  ((float)GameGlobals.g_TitleSafeArea.Width /
                                        (float)GameGlobals.g_TitleSafeArea.Height);
                    // The third person rows sit at a multiple of the safe-area aspect ratio. A
                    // 1152 by 648 safe area gives an aspect of 1.78, which is above 1.6, so rowPos
                    // is 0.85 and the X fraction is about 1.51. With a 720 texture that is about
                    // 1088 pixels before the safe-area offset is applied.
                    float rowPos = (aspectRatio > 1.6f) ? 0.85f : 0.75f;
                    m_LCDRows[index, 0].X = rowPos * aspectRatio; m_LCDRows[index,0].Y = 0.75f;
                    m_LCDRows[index, 1].X = rowPos * aspectRatio; m_LCDRows[index,1].Y = 0.80f;
                    m_LCDRows[index, 2].X = rowPos * aspectRatio; m_LCDRows[index,2].Y = 0.85f;
                    m_LCDRows[index, 3].X = rowPos * aspectRatio; m_LCDRows[index,3].Y = 0.90f;

                    m_LCDRows[index, 4].X = 0.15f; m_LCDRows[index,4].Y = 0.00f;
                    m_LCDRows[index, 5].X = 0.15f; m_LCDRows[index,5].Y = 0.05f;
                    m_LCDRows[index, 6].X = 0.15f; m_LCDRows[index,6].Y = 0.10f;
                }
                else
                {
                    m_LCDRows[index, 0].X = 0.595f; m_LCDRows[index,0].Y = 0.454f;
                    m_LCDRows[index, 1].X = 0.595f; m_LCDRows[index,1].Y = 0.57f;
                    m_LCDRows[index, 2].X = 0.595f; m_LCDRows[index,2].Y = 0.687f;
                    m_LCDRows[index, 3].X = 0.595f; m_LCDRows[index,3].Y = 0.803f;
                    
                    // The cockpit view draws no gauge labels, so rows 4 to 6 are only zeroed.
                    m_LCDRows[index, 4].X = m_LCDRows[index, 5].X = m_LCDRows[index, 6].X = 0.0f;
                    m_LCDRows[index, 4].Y = m_LCDRows[index, 5].Y = m_LCDRows[index, 6].Y = 0.0f;

                }

                // Setting Length to zero empties the builder and keeps its capacity; the numbers
                // go in through StringAppendInt rather than through formatting.
                m_LCDText[0].Length = 0;
                StringAppendInt(m_LCDText[0], uidata.activeGameStats.machines);
                m_LCDText[0].Append(" Machines at ");
                StringAppendInt(m_LCDText[0], uidata.activeGameStats.machinesPercent);
                m_LCDText[0].Append("%");
                
                m_LCDText[1].Length = 0;
                m_LCDText[1].Append("Infestation: ");
                StringAppendInt(m_LCDText[1], uidata.activeGameStats.infestation);
                m_LCDText[1].Append("/");
                StringAppendInt(m_LCDText[1], uidata.activeGameStats.infestationPercent);
                m_LCDText[1].Append("%");

                m_LCDText[2].Length = 0;
                m_LCDText[2].Append("Hives: ");
                StringAppendInt(m_LCDText[2], uidata.activeGameStats.activeHives);
                m_LCDText[2].Append(" Bugs: ");
                StringAppendInt(m_LCDText[2], uidata.activeGameStats.activeBugs);


                // Over the 10000 ms cycle, the score shows for the first 5000 ms and level and
                // difficulty for the rest. The text is rebuilt only on the countdown, so the
                // switch can come up to 500 ms late.
                if (m_LCDDisplayTimer < 5000)
                {
                    m_LCDText[3].Length = 0;
                    m_LCDText[3].Append("Score: ");
                    StringAppendInt(m_LCDText[3], uidata.activeGameStats.totalScore);

                 }
                else
                {
                    m_LCDText[3].Length = 0;
                    m_LCDText[3].Append("Level/Diff: ");
                    int level, diff;
                    GameStatus.GetLevelAndDiff(out level, out diff, uidata.activeGameStats.level_and_diff);

                    StringAppendInt(m_LCDText[3], level);
                    m_LCDText[3].Append("/");
                    StringAppendInt(m_LCDText[3], diff);
                }
                 
            }//end LCDupdate

            int px = 0;
            int py = 0;
            if (bThirdPersonMode)
            {
                // Third person text scales with the screen height relative to 1280 and is
                // narrowed, while cockpit text is narrowed further and flattened. With a scale of
                // 1.44 and a screen height of 720, third person gives about (0.49, 0.81) and
                // cockpit gives about (0.44, 1.11).
                scale = scale * ((float)GameGlobals.g_ScreenHeight/1280f);
                scale.X = scale.X / 1.65f;
                color = m_LCDColorThirdPerson;

                px = GameGlobals.g_TitleSafeArea.X;
                py = GameGlobals.g_TitleSafeArea.Y;
            }
            else
            {
                scale.X = scale.X / 3.3f;
                scale.Y = scale.Y / 1.3f;
            }

            //do the screen specific math
            Vector2 pos = m_LCDRows[index, 0] * m_DashboardTextureSize;
            // Row fractions times the texture size give pixel positions, shifted by the title-safe
            // offset in third person and left unshifted in cockpit mode, where px and py stay
            // zero.
            pos.X -= px; pos.Y -= py;
            GameGlobals.g_SpriteBatch.DrawString(m_Font, m_LCDText[0], pos, color, 0.0f, Vector2.Zero, scale, SpriteEffects.None, 0.0f);
            
            pos = m_LCDRows[index, 1] * m_DashboardTextureSize;
            pos.X -= px; pos.Y -= py;
            GameGlobals.g_SpriteBatch.DrawString(m_Font, m_LCDText[1], pos, color, 0.0f, Vector2.Zero, scale, SpriteEffects.None, 0.0f);
           
            pos = m_LCDRows[index, 2] * m_DashboardTextureSize;
            pos.X -= px; pos.Y -= py;
            GameGlobals.g_SpriteBatch.DrawString(m_Font, m_LCDText[2], pos, color, 0.0f, Vector2.Zero, scale, SpriteEffects.None, 0.0f);
            
            pos = m_LCDRows[index, 3] * m_DashboardTextureSize;
            pos.X -= px; pos.Y -= py;
            GameGlobals.g_SpriteBatch.DrawString(m_Font, m_LCDText[3], pos, color, 0.0f, Vector2.Zero, scale, SpriteEffects.None, 0.0f);

            //gauge labels, third person only
            if (bThirdPersonMode)
            {
                pos = m_LCDRows[index, 4] * m_DashboardTextureSize;
                // The labels add the title-safe offset, as DrawGauges does for the bars they name.
                pos.X += px; pos.Y += py;
                GameGlobals.g_SpriteBatch.DrawString(m_Font, "Speed", pos, color, 0.0f, Vector2.Zero, scale, SpriteEffects.None, 0.0f);
            
                pos = m_LCDRows[index, 5] * m_DashboardTextureSize;
                pos.X += px; pos.Y += py;
                GameGlobals.g_SpriteBatch.DrawString(m_Font, "Boost", pos, color, 0.0f, Vector2.Zero, scale, SpriteEffects.None, 0.0f);
            
                pos = m_LCDRows[index, 6] * m_DashboardTextureSize;
                pos.X += px; pos.Y += py;
                GameGlobals.g_SpriteBatch.DrawString(m_Font, "Damage", pos, color, 0.0f, Vector2.Zero, scale, SpriteEffects.None, 0.0f);
            }
        }


        /// <summary>
        /// Custom drawing function
        /// </summary>
        public override void DrawTextures(float deltaMilliSeconds)
        {
            // Both snapshots come from GetActiveRenderDataClone. The dashboard data gives the
            // objects and heading, and the track data supplies the tile grid whose marker flags
            // the repaint rewrites.
            GameDashboardRenderData renderData = (GameDashboardRenderData)GetActiveRenderDataClone();
            GameRaceTrackRenderData trackdata = (GameRaceTrackRenderData)GameGlobals.g_Track.GetActiveRenderDataClone();
            //Update map only* when subTimer is below 0.5 seconds... 
            //that way we won't have to render it every frame.
            m_DrawMapTimer -= deltaMilliSeconds;

            /*
             * Draw to the render target
             */
            if (m_DrawMapTimer < 0.0f)
            {
                // The flag changes only on a repaint, so the yellow player marker alternates every
                // c_MapBlinkTime milliseconds.
                m_MapBlinkFlag = !m_MapBlinkFlag;  //dis jus to bleenk ma map

                m_DrawMapTimer = c_MapBlinkTime;

                m_MazeRenderTarget.SetRenderTarget();
                // A transparent clear leaves unpainted tiles see-through, so the second pass's
                // translucent background shows behind them.
                GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.Clear(Color.TransparentBlack);
                GameGlobals.g_SpriteBatch.Begin(SpriteBlendMode.AlphaBlend);

                //clear any tiles that were marked before
                for (int x = 0; x < trackdata.mazeData.GetLength(0); x++)
                {
                    // The markers are reset first, so a tile keeps one only if an object is on it
                    // in this pass.
                    for (int y = 0; y < trackdata.mazeData.GetLength(1); y++)
                    {
                        trackdata.mazeData[x, y].bContainsAmbient = false;
                        trackdata.mazeData[x, y].bContainsBug = false;
                        trackdata.mazeData[x, y].bContainsHive = false;
                    }
                }

                //mark the tiles that contains 
                foreach (GameDashboardRenderData.BioHazardData ambient in renderData.ambients)
                {
                    if (ambient.status > 0)
                    {
                        GameRaceTrack.TilePosition pos;
                        // The lookup turns a world position into tile indices; x indexes the
                        // grid's first dimension and z its second.
                        GameGlobals.g_Track.GetMazeIndicesFromLocation(out pos, ambient.position, true);
                        trackdata.mazeData[pos.x, pos.z].bContainsAmbient = true;
                    }
                }

                foreach (GameDashboardRenderData.BioHazardData bug in renderData.bugInfo)
                {
                    if (bug.status > 0)
                    {
                        GameRaceTrack.TilePosition pos;
                        GameGlobals.g_Track.GetMazeIndicesFromLocation(out pos, bug.position, true);
                        trackdata.mazeData[pos.x, pos.z].bContainsBug = true;
                    }
                }

                foreach (GameDashboardRenderData.BioHazardData hive in renderData.hiveInfo)
                {
                    // Only status 1 hives are marked; dead and inactive hives stay off the map.
                    if (hive.status == 1)
                    {
                        GameRaceTrack.TilePosition pos;
                        GameGlobals.g_Track.GetMazeIndicesFromLocation(out pos, hive.position, true);
                        trackdata.mazeData[pos.x, pos.z].bContainsHive = true;
                    }
                }


                // Centers the maze in the square target. For example, a 64 by 48 grid at 8 pixels
                // per tile in a 720 texture gives offsets of (720 - 512) / 2 = 104 and (720 - 384)
                // / 2 = 168.
                int mazeOffsetX = (m_DashboardTextureSize - (trackdata.mazeData.GetLength(0) * c_MazeMapBlockSize)) / 2;
                int mazeOffsetY = (m_DashboardTextureSize - (trackdata.mazeData.GetLength(1) * c_MazeMapBlockSize)) / 2;

                for (int x = 0; x < trackdata.mazeData.GetLength(0); x++)
                {
                    for (int y = 0; y < trackdata.mazeData.GetLength(1); y++)
                    {
                        GameRaceTrackRenderData.MazeInfo mazeInfo = trackdata.mazeData[x, y];

                        //figure out where we are on the maze...
                        GameRaceTrack.TilePosition playerPos;
                        // Gives the player's tile for comparison with x and y, with z matching the
                        // grid's second index.
                        GameGlobals.g_Track.GetMazeIndicesFromLocation(out playerPos, renderData.dashdata.position, true);

                        bool bContainsWall = mazeInfo.bIsWall;
                        bool bContainsPlayer = (x == playerPos.x && y == playerPos.z);
                        bool bContainsAmbient = (!bContainsWall && mazeInfo.bContainsAmbient);
                        bool bContainsBug = (!bContainsWall && mazeInfo.bContainsBug);
                        bool bContainsHive = (!bContainsWall && mazeInfo.bContainsHive);

                        Rectangle rect = Rectangle.Empty;
                        rect.X = mazeOffsetX + (x * c_MazeMapBlockSize);
                        rect.Y = mazeOffsetY + (y * c_MazeMapBlockSize);
                        rect.Width = c_MazeMapBlockSize;
                        rect.Height = c_MazeMapBlockSize;

                        // Default paint is black (invisible).
                        Color color = Color.Black;
                        Color grayColor = Color.LightGray;
                        // Walls are painted light gray and skip every other layer, so nothing on a
                        // wall tile shows.
                        if (bContainsWall == true)
                        {
                            GameGlobals.g_SpriteBatch.Draw(m_GaugeSprite, rect, grayColor);
                            continue;
                        }

                        //below the wall
                        int infestationLevel = GameGlobals.g_BiohazardMgr.GetInfestationLevel(x, y);

                        // Infestation paints a base layer under the tile sprite: level 1 dark red,
                        // level 2 a brighter red, any other nonzero level the brightest red, and 0
                        // nothing. The colour is reset to black afterwards so the tile sprite does
                        // not repeat that layer.
                        switch (infestationLevel)
                        {
                            case 1: color = Color.DarkRed; break;
                            case 2: color = new Color(200, 0, 0, 255); break;
                            default: color = new Color(255, 50, 50, 255); break;
                            case 0: break;
                        }
                        if (color != Color.Black)
                        {
                            GameGlobals.g_SpriteBatch.Draw(m_GaugeSprite, rect, color);
                            color = Color.Black;
                        }
                        // The machine status picks the sprite colour by threshold, with later
                        // checks overriding earlier ones. Above 0 is dark green with its green
                        // channel halved, above 1 is green, and above 3 is light green; for
                        // example, a status of 2 ends as green.
                        if (mazeInfo.machineStatus > 0.0f)
                        {
                            color = Color.DarkGreen;
                            color.G /= 2;
                        }

                        if (mazeInfo.machineStatus > 1.0f)
                        {
                            color = Color.Green;
                        }

                        if (mazeInfo.machineStatus > 3.0f)
                        {
                            color = Color.LightGreen;
                        }


                        // From low to high the priority is machine, then hive, then bug, then the
                        // player; a bug wins over a hive on the same tile.
                        if (bContainsHive == true)
                            color = Color.Purple;
                        if (bContainsBug == true)
                            color = Color.Pink;

                        //player goes over all other colors!
                        if (bContainsPlayer == true)
                        {
                            // While the flag is false the player's tile keeps the colour chosen
                            // beneath it, which makes the marker blink. The position is recorded
                            // whether or not the marker shows.
                            if (m_MapBlinkFlag == true)
                                color = Color.Yellow;
                            m_MyPosOnMap.X = rect.X;
                            m_MyPosOnMap.Y = rect.Y;
                        }
                        // Black means nothing to draw, so empty floor stays transparent.
                        if (color != Color.Black)
                        {
                            GameGlobals.g_SpriteBatch.Draw(m_MazeSprite, rect, color);
                        }

                        // The engine highlight goes over the coloured sprite on any tile with a
                        // machine status above zero.
                        if (mazeInfo.machineStatus > 0.0f)
                        {
                            GameGlobals.g_SpriteBatch.Draw(m_EngineHighlight, rect, Color.White);
                        }

                        // A gate ID of 0 means the tile has no gate.
                        int gateID = trackdata.mazeData[x, y].gate;
                        if (gateID != 0)
                        {
                            //draw the gate on top
                            Rectangle gateRect = rect;
                            float angle = GameGlobals.g_Track.GetGateRotationAngle(gateID);
                            Vector2 origin = new Vector2(rect.Width / 2, rect.Height / 2);
                            // Rotation happens about an origin that the sprite batch places at the
                            // rectangle's position, so the rectangle is moved by half a tile to
                            // keep the gate centered. The height grows by a quarter, so 8 pixels
                            // become 10.
                            gateRect.X += (int)origin.X;
                            gateRect.Y += (int)origin.Y;
                            gateRect.Height = gateRect.Height + (gateRect.Height / 4);
                            // Closed gates are light gray and open ones a darker gray.
                            Color gateColor = (GameGlobals.g_Track.IsGateClosed(gateID)) ? grayColor : new Color(100, 100, 100, 255);

                            GameGlobals.g_SpriteBatch.Draw(m_GateSprite,
                                                            gateRect,
                                                            null,
                                                            gateColor,
                                                            angle,
                                                            origin,
                                                            SpriteEffects.None,
                                                            0.0f);
                        }
                    } //end for y
                } //end for x

                /*
                 * Done with the render target pass...
                 */
                GameGlobals.g_SpriteBatch.End();
                m_MazeRenderTarget.RestoreRenderTarget();

            } //end draw map timer

            /*
             * Second pass, rotate the render target and gauges
             */
            m_MazeScaleTarget.SetRenderTarget();
            // This pass runs on every call using the image left by the last repaint, so heading
            // changes show every frame even though the maze content updates every 500 ms.
            GameGlobals.g_SpriteBatch.Begin(SpriteBlendMode.AlphaBlend);
            {
                Color backgrndColor = Color.TransparentBlack;
                // An alpha of 170 gives a partly see-through background behind the rotated maze.
                backgrndColor.A = 170;
                GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.Clear(backgrndColor);
                // Rotating by pi minus the heading about the texture center turns the maze against
                // the vehicle's yaw; DrawMap uses the same angle to find the player.
                float angle = ((float)Math.PI) - renderData.dashdata.direction;

                Vector2 center = new Vector2(m_DashboardTextureSize / 2, m_DashboardTextureSize / 2);
                GameGlobals.g_SpriteBatch.Draw(m_MazeRenderTarget.GetTexture(),
                                                center,
                                                null,
                                                Color.White,
                                                angle,
                                                center,
                                                Vector2.One,
                                                SpriteEffects.None,
                                                0.0f); 
                GameGlobals.g_SpriteBatch.End();
                m_MazeScaleTarget.RestoreRenderTarget();


                Vector2 scale = new Vector2(c_XScale, c_YScale);
                // Scales against a 500 pixel reference, so a 720 texture gives 1.44.
                scale = scale * (m_DashboardTextureSize / 500.0f);


                /*
                 * Dashboard pass, Draw the map and gauges
                 */
                Vector2 mapScale = scale * m_MapZoomFactor;
                // The map is squashed to half height, and the draw position puts the scaled
                // texture's center at fixed fractions of the dashboard. With zoom 3 and scale
                // 1.44, mapScale is (4.32, 2.16) and X is 720 * 0.5029 - 720 * 4.32 / 2, about
                // -1193.
                mapScale.Y = mapScale.Y / 2.0f;
                Vector2 mapDrawPosition = new Vector2(m_DashboardTextureSize * 0.5029f - (m_DashboardTextureSize * mapScale.X) / 2.0f,
                                                 m_DashboardTextureSize * 0.1982f - (m_DashboardTextureSize * mapScale.Y) / 2.0f);
                    

                m_DashboardRenderTarget.SetRenderTarget();

                GameGlobals.g_SpriteBatch.Begin(SpriteBlendMode.AlphaBlend);
                // After the black clear, the layers go down in order: map, cockpit gauges, overlay
                // image, then LCD text. Within the sprite batch, each later draw covers the
                // earlier ones.
                GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.Clear(Color.Black);

                //Move and scale the diamond shaped screen target on top of 
                //the base map... it's srink wrapped to the base map's diamond shape.
                DrawMap(mapDrawPosition, mapScale);

                DrawGauges(false);

                /*
                 * Dashboard Overlay
                 */
                Vector2 overlayScale = new Vector2((float)m_DashboardTextureSize / m_DashboardTexture.Width, (float)m_DashboardTextureSize / m_DashboardTexture.Width);
                // Both axes use the overlay's width, so the image fits the square target by width
                // and keeps its aspect ratio.
                GameGlobals.g_SpriteBatch.Draw(
                   m_DashboardTexture,
                   Vector2.Zero,
                   null,
                   Color.White,
                   0.0f,
                   new Vector2(1.0f, 1.0f),
                   overlayScale,
                   SpriteEffects.None,
                   0.0f); 

                /*
                 * The LCD
                 */
                DrawLCDText(scale, false, deltaMilliSeconds);


                GameGlobals.g_SpriteBatch.End();
                m_DashboardRenderTarget.RestoreRenderTarget();
                base.DrawTextures(deltaMilliSeconds);

            }//end second pass
        }


        /// <summary>
        /// Custom drawing function
        /// </summary>
        public override void ThreadDraw(float deltaMilliSeconds, RenderMode renderMode)
        {

            /*
            * Keep track of LCD display information
            */
            if (renderMode == RenderMode.Translucent)//only count time once!
            {
                // The timer runs up to c_LCDCycleTime and then wraps to zero, which gives
                // DrawLCDText the two 5000 ms halves it switches on.
                m_LCDDisplayTimer += deltaMilliSeconds;
                if (m_LCDDisplayTimer > c_LCDCycleTime)
                    m_LCDDisplayTimer = 0.0f;
            }

            //override the dashboard so that it looks like a dynamic render target
            OverrideTexture("Dashboard_R", GetTexture());
            // Swaps the composed dashboard texture in for the model's "Dashboard_R" texture before
            // the base class draws the model.
            base.ThreadDraw(deltaMilliSeconds, renderMode);

        }

    }
}
