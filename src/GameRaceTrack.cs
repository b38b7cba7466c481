/*
 * Builds a random maze race track on a square grid, keeps per-tile data (wall flag, chosen wall,
 * floor and ceiling models, rotation, gate, navigation score, AI spawn points) and draws it with
 * instanced rendering. LoadContent loads the theme's base, gate and numbered clutter models, and
 * CreateNewMaze must then run to carve the maze, pick models and rotations, place machines, score
 * tiles from the exit corner and push everything into render data through SetRenderData. On the
 * render side CalculateVisibility reads a render-data clone, marks tiles seen along straight lines
 * from the camera's neighbourhood and fills the per-model instance matrix arrays that ThreadDraw
 * then draws. CheckCollision tests a moving model against the base, clutter, ceiling and
 * gate-frame models of the 3 by 3 tiles around it, moving each shared model onto the tile under
 * test and back. Tile (x, z) is centred at world (x * c_GridSize, 0, z * c_GridSize), which links
 * world positions to grid indices throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using DFSAlgorithmMaze;

namespace MazeRace
{
    // The race track class
    public class GameRaceTrack : GameEntity 
    {
    #region Level building
            // This structure is a record of the models on one maze tile
        public class MazeInfo
        {
            public bool m_IsWall;
            /// <summary>
            /// Y rotation in radians shared by the floor and ceiling models of the tile;
            /// CreateNewMaze sets it to a multiple of a quarter turn, and a directional ceiling can
            /// overwrite the value the floor chose.
            /// </summary>
            public float m_YRotation;
            /// <summary>
            /// Index into m_WallClutterModels when m_IsWall is set, otherwise into
            /// m_FloorClutterModels; the same number also indexes the matching per-type instance
            /// and count arrays.
            /// </summary>
            public int m_ModelIndex;
            /// <summary>
            /// Index into m_CeilingClutterModels, or -1 when the tile has no ceiling; only open
            /// tiles can get one.
            /// </summary>
            public int m_CeilingIndex;

            // navigation score indicates proximity to exit the maze from this tiel
            public int m_NavigationScore;
            // branch count indicates how many open branches there are from this tile
            public int m_BranchCount;
            // gate equals 0 for no gate, otherwise, upper byte = open state, lower byte = direction
            public int m_Gate;
            public int m_EntranceToDeadEnd;
            // deadend is set for the whole length of the deadend
            public bool m_bDeadEnd;

            /// <summary>
            /// These four values are not computed by the maze builder; SetRenderData copies them
            /// into the render-side tile record.
            /// </summary>
            public bool m_bContainsAmbient;
            public bool m_bContainsBug;
            public bool m_bContainsHive;
            public int m_MachineStatus;

            /// <summary>
            /// World-space AI locations for an open tile, made by transforming the floor model's
            /// own AI locations by the tile placement; null on wall tiles.
            /// </summary>
            public GameModelEntity.AILocationData[] m_AbsoluteAILocations;
        } // class MazeInfo

        // this is the 2D array of all on-ground maze tiles
        MazeInfo[,] m_MazeData = null;     

        // These members store the ideal start location as maze indices
        public const float c_GridSize = 400;
        /// <summary>
        /// Tile (1, 1) is kept free of machines and gets model index 0 in CreateNewMaze regardless
        /// of the random choices.
        /// </summary>
        private const int c_StartTileX = 1;
        private const int c_StartTileZ = 1;

        /// <summary>
        /// Integer grid indices of a tile, x along world X and z along world Z.
        /// </summary>
        public struct TilePosition
        {
            public int x;
            public int z;
            
        }

        // edge of a tile, in the order gates are stored (gate = direction + 1)
        public enum CardinalDirection
        {
            Up,
            Right,
            Down,
            Left
        }
        
        
        // wall and floor models are the base models for the maze
        private GameModelEntity m_WallBaseModel;
        private GameModelEntity m_FloorBaseModel;

        // stacks of Matrices for instanced rendering
        private Matrix[] m_WallBaseInstances = new Matrix[100];
        private Matrix[] m_FloorBaseInstances = new Matrix[100];

        /// <summary>
        /// Number of leading entries of the two arrays above that the last full CalculateVisibility
        /// filled and ThreadDraw draws; the arrays themselves can be longer.
        /// </summary>
        private int m_WallBaseInstanceCount;
        private int m_FloorBaseInstanceCount;


        // parallel lists of wall model objects (GameModelEntity) with 
        // a matching list of integers which specify how many instances 
        // that cause needed (stack of Matrices)
        // 20 max models per list specified by the loading code (can be less)
        private GameModelEntity[] m_WallClutterModels;
        private GameModelEntity[] m_CeilingClutterModels;
        private GameModelEntity[] m_FloorClutterModels;

        /// <summary>
        /// Write cursors, one per model type, used by CalculateVisibility while it scatters tile
        /// matrices into each type's instance array; sized to the type counts in LoadMazeTiles.
        /// </summary>
        private int[] m_tmpWallIx;
        private int[] m_tmpCeilingIx;
        private int[] m_tmpFloorIx;


        /// <summary>
        /// Per model type instance arrays and counts for drawing, plus the directional flag for
        /// ceiling and floor types.
        /// </summary>
        private TileTypeData[] m_WallClutterInstances;
        private TileTypeData[] m_CeilingClutterInstances;
        private TileTypeData[] m_FloorClutterInstances;

        /// <summary>
        /// Visible tile counts per model type, cleared and recounted on each full visibility pass
        /// to size the instance arrays.
        /// </summary>
        private int[] m_PerWallTypeCount;
        private int[] m_PerCeilingTypeCount;
        private int[] m_PerFloorTypeCount;
        

        // some floor models require ceiling models, so this function selects floor models
        // without such requirements
        private bool DoesFloorModelAllowCeiling(int type)
        {
            // Refuses only the floor model whose name is Floor6d; every other type allows a
            // ceiling.
            if(m_FloorClutterModels[type].GetName().Equals("Floor6d"))
                return false;
            return true;
        }

        /// <summary>
        /// Indices into m_FloorClutterModels of floor models that have a bone named Machine, filled
        /// by LoadMazeTiles and used by ChooseFloorType to place or avoid machines.
        /// </summary>
        private List<int> m_FloorClutterWithMachineIndices = new List<int>();

        public bool DoesFloorModelAllowHive(int type)
        {
            // Same name test as DoesFloorModelAllowCeiling.
            if (m_FloorClutterModels[type].GetName().Equals("Floor6d"))
                return false;
            return true;
        }

        // returns our 2D array of maze information for navigation
        public MazeInfo[,] GetMazeData()
        {
            // The array itself is returned, so callers read and can change the live game-side tile
            // data.
            return m_MazeData;
        }

        /// <summary>
        /// Uses the game-side m_MazeData for the grid size rather than a render clone.
        /// </summary>
        public void GetMazeIndicesFromLocation(out TilePosition tpos, Vector3 location)
        {
            GetMazeIndicesFromLocation(out tpos, location, false);
        }

        // determines what maze xz indices someone is standing on given a positions in world coordinates
        // relative to the starting spot of the maze
        public void GetMazeIndicesFromLocation(out TilePosition tpos, Vector3 location, bool bUseRenderData)
        {
            // Tile centres sit at multiples of c_GridSize, so adding half a tile before dividing
            // rounds to the nearest centre: X = 250 gives (250 + 200) / 400 = 1.125, tile 1; X =
            // 150 gives 0.875, tile 0.
            float offset = GameRaceTrack.c_GridSize * 0.5f;

            tpos.x = (int)((location.X + offset) / c_GridSize);
            tpos.z = (int)((location.Z + offset) / c_GridSize);

            int dimX = 0;
            int dimZ = 0;
            if (bUseRenderData)
            {
                GameRaceTrackRenderData data = (GameRaceTrackRenderData)GetActiveRenderDataClone();
                // The render-thread path reads the grid size from the active render clone, so
                // CalculateVisibility can call this without reading m_MazeData.
                dimX = data.mazeData.GetLength(0) - 1;
                dimZ = data.mazeData.GetLength(1) - 1;
            }
            else
            {
                dimX = m_MazeData.GetLength(0) - 1;
                dimZ = m_MazeData.GetLength(1) - 1;
            }

            // Clamp to 0 .. size - 1; the int cast truncates toward zero, so small negative
            // quotients already give 0 and farther ones are clamped here.
            if (tpos.x < 0)
                tpos.x = 0;
            if (tpos.z < 0)
                tpos.z = 0;
            // dimX and dimZ are the largest valid indices, so an index past the far edge becomes
            // the last tile.
            if (tpos.x >= dimX)
                tpos.x = dimX;
            if (tpos.z >= dimZ)
                tpos.z = dimZ;
        }

        // returns the absolute transformation for placing something on a particular xz index tile
        public Matrix GetPlacementFromMazeIndices(int x, int z, bool bUseRenderData)
        {
            // The rotation comes from the tile's stored Y rotation, so the returned matrix orients
            // the tile's models as well as placing them.
            Matrix mat;
            if (bUseRenderData)
            {
                GameRaceTrackRenderData data = (GameRaceTrackRenderData)GetActiveRenderDataClone();
                mat = Matrix.CreateFromAxisAngle(Vector3.Up, data.mazeData[x, z].yRotation);
            }
            else
            {
                mat = Matrix.CreateFromAxisAngle(Vector3.Up, m_MazeData[x, z].m_YRotation);
            }
            // No centring offset is applied: tile (x, z) sits at (x * 400, 0, z * 400), e.g. tile
            // (3, 2) at (1200, 0, 800).
            Vector3 pos = Vector3.Zero;
            pos.X = x * GameRaceTrack.c_GridSize;
            pos.Y = 0;
            pos.Z = z * GameRaceTrack.c_GridSize;
            
            mat.Translation = pos;
            return mat;
        }

        // returns a location and a rotation for a player to begin moving
        public Matrix GetStartingPositionAndOrientation()
        {
            int i;
            int j = 0;

            Vector3 pos = Vector3.Zero;
            bool bFound = false;

            // Scans x in the outer loop and z in the inner one, so the first open tile in that
            // order is taken.
            for (i = 0; i < m_MazeData.GetLength(0); i++)
            {
                for (j = 0; j < m_MazeData.GetLength(1); j++)
                {
                    if (!m_MazeData[i, j].m_IsWall)
                    {
                        pos = GetPlacementFromMazeIndices(i, j, false).Translation;
                        // The start point is lifted 100 units above the floor plane.
                        pos.Y = 100;
                        bFound = true;
                        break;
                    }
                }
                if (bFound)
                    break;
            }

            Matrix ret = Matrix.Identity;
            // i and j still hold the found tile here; if the next tile along z is a wall the start
            // faces a quarter turn round Y, otherwise it keeps the identity orientation.
            if (m_MazeData[i, j + 1].m_IsWall)
                ret = Matrix.CreateRotationY(MathHelper.PiOver2);

            ret.Translation = pos;
            return ret;
        }

        public Vector3 GetRandomAIStartPosition()
        {
            TilePosition tpos;
            do
            {
                // Random.Next's upper bound is exclusive, so indices run from 1 to size - 3,
                // skipping the border and the last inner row; the draw repeats until an open tile
                // comes up.
                tpos.x = GameGlobals.g_Random.Next(1, m_MazeData.GetLength(0) - 2);
                tpos.z = GameGlobals.g_Random.Next(1, m_MazeData.GetLength(1) - 2);
            } while (m_MazeData[tpos.x, tpos.z].m_IsWall);

            // The spawn point is one of that tile's precomputed world-space AI locations, picked
            // uniformly.
            GameModelEntity.AILocationData[] initOptions = GetAbsoluteAILocations(tpos);
            return initOptions[GameGlobals.g_Random.Next(initOptions.Count())].position;
        }

        public GameModelEntity.AILocationData[] GetAbsoluteAILocations(TilePosition tpos)
        {
            // Null for wall tiles; open tiles hold the array built in CreateNewMaze.
            return m_MazeData[tpos.x, tpos.z].m_AbsoluteAILocations;
        }

        /// <summary>
        /// Render clone index used by the last CalculateVisibility; a quick pass copies visibility
        /// from that clone, and -1 means no pass has run yet.
        /// </summary>
        private int m_PrevVisCalcRenderIndex = -1;

        // constructor
        public GameRaceTrack(string name) : base(name, typeof(GameRaceTrackRenderData))
        {
            // Track geometry is drawn in the distant-world draw group.
            DrawPriority = DrawPriorityFlags.DistantWorld;
        }

        public override void Initialize()
        {
            // do base class initialization
            base.Initialize();
        }

        /// <summary>
        /// Loads the models for one theme from Track\&lt;theme&gt;: four fixed models, then up to
        /// 20 numbered wall, ceiling and floor clutter models each, and prepares the per-type draw
        /// data sized to what loaded.
        /// </summary>
        private void LoadMazeTiles(string themeName)
        {
            int i;            
            string modelName;
            string dirName = "Track" + "\\" + themeName;
            string tmpName;

            m_WallBaseModel = new GameModelEntity("Wall", dirName + "\\" + "Wall");
            m_FloorBaseModel = new GameModelEntity("Floor", dirName + "\\" + "Floor");
            m_GateFrameModel = new GameModelEntity("GateFrame", dirName + "\\" + "GateFrame");
            m_GateClosedModel = new GameModelEntity("GateClosed", dirName + "\\" + "GateClosed");
            // Each successful load advances the loading screen, so the number of progress steps
            // equals the number of models loaded.
            m_WallBaseModel.LoadContent();
            GameGlobals.g_LoadingScreen.UpdateLoadPercentage();
            m_FloorBaseModel.LoadContent();
            GameGlobals.g_LoadingScreen.UpdateLoadPercentage();
            m_GateFrameModel.LoadContent();
            GameGlobals.g_LoadingScreen.UpdateLoadPercentage();
            m_GateClosedModel.LoadContent();
            GameGlobals.g_LoadingScreen.UpdateLoadPercentage();
            
            // initialize the wall clutter models for this theme
            GameModelEntity[] tmpWallList = new GameModelEntity[20];
            // Models Wall1, Wall2 and so on are tried in order; the first missing one ends the
            // list, so a gap in the numbering drops every later model.
            for (i = 0; i < 20; i++)
            {
                modelName = "Wall" + (i + 1);
                tmpName = dirName + "\\" + "Wall" + (i + 1);
                tmpWallList[i] = new GameModelEntity(modelName, tmpName);
                tmpWallList[i].Initialize();
                try
                {
                    tmpWallList[i].LoadContent();
                    GameGlobals.g_LoadingScreen.UpdateLoadPercentage();

                }
                catch (ContentLoadException)
                {
                    // After the break i is the number of wall models loaded; if all 20 load, the
                    // loop exit leaves i at 20.
                    break;
                }
            }
            // Arrays are trimmed to the loaded count, and the fill cursor array gets one slot per
            // wall type.
            m_WallClutterModels = new GameModelEntity[i];
            m_tmpWallIx = new int[i];

            for (int j = 0; j < i; j++)
            {
                m_WallClutterModels[j] = tmpWallList[j];
            }

            // initialize the ceiling clutter models for this theme
            GameModelEntity[] tmpCeilingList = new GameModelEntity[20];
            bool[] directionalType = new bool[20];
            // Each ceiling slot first tries CeilingN and, if that is missing, CeilingNd, marking
            // the slot directional; the list ends only when both names fail.
            for (i = 0; i < 20; i++)
            {
                modelName = "Ceiling" + (i + 1);
                tmpName = dirName + "\\" + "Ceiling" + (i + 1);
                tmpCeilingList[i] = new GameModelEntity(modelName, tmpName);
                tmpCeilingList[i].Initialize();
                directionalType[i] = false;
                try
                {
                    tmpCeilingList[i].LoadContent();
                    GameGlobals.g_LoadingScreen.UpdateLoadPercentage();
                }
                catch (ContentLoadException)
                {
                    // try again to see if it is a directional model
                    modelName = "Ceiling" + (i + 1) + "d";
                    tmpName = dirName + "\\" + "Ceiling" + (i + 1) + "d";
                    tmpCeilingList[i] = new GameModelEntity(modelName, tmpName);
                    tmpCeilingList[i].Initialize();
                    directionalType[i] = true;
                    try
                    {
                        tmpCeilingList[i].LoadContent();
                        GameGlobals.g_LoadingScreen.UpdateLoadPercentage();
                    }
                    catch (ContentLoadException)
                    {
                        break;
                    }
                }
            }
            m_CeilingClutterModels = new GameModelEntity[i];
            m_tmpCeilingIx = new int[i];
            for (int j = 0; j < i; j++)
            {
                m_CeilingClutterModels[j] = tmpCeilingList[j];
            }

            // initialize the floor clutter models for this theme
            GameModelEntity[] tmpFloorList = new GameModelEntity[20];
            // Floor slots follow the same plain-then-directional order as ceilings; a new bool
            // array starts all false, so only the fallback sets a flag.
            bool[] tmpDirectionalType = new bool[20];
            for (i = 0; i < 20; i++)
            {
                modelName = "Floor" + (i + 1);
                tmpName = dirName + "\\" + "Floor" + (i + 1);
                tmpFloorList[i] = new GameModelEntity(modelName, tmpName);
                tmpFloorList[i].Initialize();
                try
                {
                    tmpFloorList[i].LoadContent();
                    GameGlobals.g_LoadingScreen.UpdateLoadPercentage();
                }
                catch (ContentLoadException)
                {
                    // try again to see if it is a directional model
                    modelName = "Floor" + (i + 1) + "d";
                    tmpName = dirName + "\\" + "Floor" + (i + 1) + "d";
                    tmpFloorList[i] = new GameModelEntity(modelName, tmpName);
                    tmpFloorList[i].Initialize();
                    tmpDirectionalType[i] = true;
                    try
                    {
                        tmpFloorList[i].LoadContent();
                        GameGlobals.g_LoadingScreen.UpdateLoadPercentage();
                    }
                    catch (ContentLoadException)
                    {
                        break;
                    }
                }
            }

            // pick out which floor models have machines in them
            m_FloorClutterModels = new GameModelEntity[i];
            m_tmpFloorIx = new int[i];
            for (int j = 0; j < i; j++)
            {
                m_FloorClutterModels[j] = tmpFloorList[j];
                // A floor model counts as a machine bearer when GetBoneIndex returns a
                // non-negative index for a bone called Machine.
                int machineIndex = m_FloorClutterModels[j].GetBoneIndex("Machine");
                if (machineIndex >= 0)
                    m_FloorClutterWithMachineIndices.Add(j);
            }

            // One TileTypeData per loaded type, each starting with a 100-entry instance array.
            int numTypes = m_WallClutterModels.Count();
            m_WallClutterInstances = new TileTypeData[numTypes];
            numTypes = m_CeilingClutterModels.Count();
            m_CeilingClutterInstances = new TileTypeData[numTypes];
            numTypes = m_FloorClutterModels.Count();
            m_FloorClutterInstances = new TileTypeData[numTypes];
            for (int j = 0; j < m_WallClutterModels.Count(); j++)
            {
                m_WallClutterInstances[j] = new TileTypeData();
            }
            for (int j = 0; j < m_CeilingClutterModels.Count(); j++)
            {
                m_CeilingClutterInstances[j] = new TileTypeData();
                // The directional flags gathered while loading are copied into the per-type data,
                // where ChooseFloorType and CreateNewMaze read them to restrict placement and
                // rotation.
                if (directionalType[j])
                    m_CeilingClutterInstances[j].m_bDirectional = true;
            }
            for (int j = 0; j < m_FloorClutterModels.Count(); j++)
            {
                m_FloorClutterInstances[j] = new TileTypeData();
                if (tmpDirectionalType[j])
                    m_FloorClutterInstances[j].m_bDirectional = true;
            }
            // Count arrays are sized to the type counts, so modelIndex and ceilingIndex values
            // from the maze index them directly.
            m_PerWallTypeCount = new int[m_WallClutterModels.Count()];
            m_PerCeilingTypeCount = new int[m_CeilingClutterModels.Count()];
            m_PerFloorTypeCount = new int[m_FloorClutterModels.Count()];
        
        }

        public override void LoadContent()
        {
            // Base content loads first, then the fixed theme name Theme1 selects the model
            // directory.
            base.LoadContent(); // load model resources

            LoadMazeTiles("Theme1");
        }

        public override void CloneRenderData()
        {
            // Each shared sub-model keeps its own render clones, so each is cloned alongside this
            // entity's clone.
            m_WallBaseModel.CloneRenderData();
            m_FloorBaseModel.CloneRenderData();
            
            m_GateFrameModel.CloneRenderData();
            m_GateClosedModel.CloneRenderData();
            for (int i = 0; i < m_WallClutterModels.Count(); i++)
            {
                m_WallClutterModels[i].CloneRenderData();
            }
            for (int i = 0; i < m_CeilingClutterModels.Count(); i++)
            {
                m_CeilingClutterModels[i].CloneRenderData();
            }
            for (int i = 0; i < m_FloorClutterModels.Count(); i++)
            {
                m_FloorClutterModels[i].CloneRenderData();
            }
            base.CloneRenderData();
        }

        /// <summary>
        /// Reports whether a directional model fits an open tile that is a straight corridor,
        /// returning the Y angle to use in angle (0 when it does not fit). All four neighbours are
        /// indexed, so x and z must lie at least one tile in from the grid edge.
        /// </summary>
        public bool IsPlacementOkForDirectional(out float angle, int x, int z)
        {
            angle = 0;
            if (m_MazeData[x, z].m_IsWall)
                return false;

            // Open along X and closed along Z means a corridor running along X.
            if (!m_MazeData[(x - 1), z].m_IsWall
                && !m_MazeData[(x + 1), z].m_IsWall
                && m_MazeData[x, (z - 1)].m_IsWall
                && m_MazeData[x, (z + 1)].m_IsWall)
            {
                angle = MathHelper.PiOver2;
                // Half the time the quarter turn becomes three quarter turns, so the model faces
                // either way along the corridor.
                angle = GameGlobals.g_Random.Next(2) == 0 ? angle : angle * 3;
                return true;
            }
            else if (!m_MazeData[x, (z - 1)].m_IsWall
                && !m_MazeData[x, (z + 1)].m_IsWall
                && m_MazeData[(x - 1), z].m_IsWall
                && m_MazeData[(x + 1), z].m_IsWall)
            {
                // Corridor along Z: angle 0 or a half turn, chosen at random.
                angle = GameGlobals.g_Random.Next(2) == 0 ? 0 : MathHelper.Pi;
                return true;
            }
            // Junctions, corners, dead ends and open areas reject directional models.
            return false;
        }


        /// <summary>
        /// Picks a random floor model index. With bPlaceMachine the pick comes from the
        /// machine-bearing list; otherwise it is redrawn until it is not a machine bearer. The pick
        /// is then accepted only if directional models are allowed or the type is not directional,
        /// and only if the level rules below permit it; a rejected pick starts a new draw.
        /// </summary>
        public int ChooseFloorType(bool bPlaceMachine, bool bDirectionalOk)
        {
            int type = 0;
            bool bGoodPick = false;
            while (!bGoodPick)
            {
                if (bPlaceMachine)
                {
                    type = m_FloorClutterWithMachineIndices[GameGlobals.g_Random.Next(m_FloorClutterWithMachineIndices.Count)];
                }
                else
                {
                    bool bMatch;
                    do
                    {
                         // Next(count - 1) gives 0 .. count - 2 and the increment shifts it to 1
                         // .. count - 1, so type 0 is never picked here; with 12 floor models the
                         // pick is 1 to 11.
                         type = GameGlobals.g_Random.Next(m_FloorClutterModels.Count() - 1);
                         type++;
                         bMatch = false;
                         for (int i = 0; i < m_FloorClutterWithMachineIndices.Count; i++)
                         {
                             if (type == m_FloorClutterWithMachineIndices[i])
                             {
                                 bMatch = true;
                                 break;
                             }
                         }
                    } while (bMatch);
                }

                bGoodPick = false;
                if(bDirectionalOk || !m_FloorClutterInstances[type].m_bDirectional)
                    bGoodPick = true;
                // Some types are held back on early levels: 4 and 10 need level 5, 7 needs level 3
                // and 9 needs level 7.
                if (type == 4 && GameGlobals.g_GameStatus.Level < 5)
                    bGoodPick = false;
                if (type == 7 && GameGlobals.g_GameStatus.Level < 3)
                    bGoodPick = false;
                if (type == 9 && GameGlobals.g_GameStatus.Level < 7)
                    bGoodPick = false;
                if (type == 10 && GameGlobals.g_GameStatus.Level < 5)
                    bGoodPick = false;
            }
            return type;
        }

        /// <summary>
        /// Generates a new maze of mazeSize and fills all per-tile data; LoadMazeTiles must already
        /// have run, since the model lists and their directional flags drive every choice here.
        /// machineCount open tiles receive machine-bearing floors, the render fill buffer and
        /// render clones get freshly sized arrays, and the tile data is copied to render data at
        /// the end.
        /// </summary>
        public void CreateNewMaze(int mazeSize, int machineCount)
        {
            // In the block grid a true cell is a wall and a false cell is open.
            Maze newMaze = new Maze(mazeSize);
            bool[,] block = newMaze.GetBlockData();

            // post-processing the maze to remove some walls in order to increase freedom of movement
            int i;
            int j;
            // Visits cells at odd i and even j from 2 and removes a wall cell with a one in three
            // chance when it lies between two walls along either axis, opening extra routes so the
            // maze gains loops.
            for (i = 1; i < block.GetLength(0) - 1; i += 2)
            {
                for (j = 2; j < block.GetLength(1) - 1; j += 2)
                {
                    if (block[i, j])
                    {
                        if ((block[i - 1, j] && block[i + 1, j])
                            || (block[i, j - 1] && block[i, j + 1]))
                        {
                            if (GameGlobals.g_Random.Next(3) == 0)
                                block[i, j] = false;
                        }
                    }
                }
            }

            // The game-side array, the render fill buffer and every render clone get arrays of the
            // same size, since SetRenderData and CalculateVisibility use the same indices on all
            // of them.
            m_MazeData = new MazeInfo[block.GetLength(0), block.GetLength(1)];
            ((GameRaceTrackRenderData)m_RenderFillData).mazeData = new GameRaceTrackRenderData.MazeInfo[block.GetLength(0), block.GetLength(1)];
            int k;
            for (k = 0; k < c_RenderCloneListSize; k++)
            {
                ((GameRaceTrackRenderData)GetRenderDataClone(k)).mazeData = new GameRaceTrackRenderData.MazeInfo[
                    block.GetLength(0), block.GetLength(1)];
            }

            int wallTiles = 0;
            int nonWallTiles = 0;
            
            // initialize the is wall flags on the maze data
            for ( i = 0; i < m_MazeData.GetLength(0); i++)
            {
                for (j = 0; j < m_MazeData.GetLength(1); j++)
                {
                    m_MazeData[i, j] = new MazeInfo();
                    ((GameRaceTrackRenderData)m_RenderFillData).mazeData[i, j] = new GameRaceTrackRenderData.MazeInfo();
                    for (k = 0; k < c_RenderCloneListSize; k++)
                    {
                        ((GameRaceTrackRenderData)GetRenderDataClone(k)).mazeData[i, j] = new GameRaceTrackRenderData.MazeInfo();
                    }

                    // Every cell's wall flag comes straight from the block grid.
                    if (block[i, j]) {
                        m_MazeData[i, j].m_IsWall = true;
                        wallTiles++;
                    }
                    else {
                        m_MazeData[i, j].m_IsWall = false;
                        nonWallTiles++;
                    }
                }
            }

            // The exit corner is one tile in from the far edges; it seeds the navigation scores
            // below.
            int destX = m_MazeData.GetLength(0) - 2;
            int destZ = m_MazeData.GetLength(1) - 2;

            // choose where the machines are going to be
            TilePosition[] machineTilePositions = new TilePosition[machineCount];
            // k advances only on an accepted tile, so the loop retries until machineCount distinct
            // open tiles other than the start tile are found; candidates are drawn from the whole
            // grid, borders included.
            for (k = 0; k < machineCount; )
            {
                TilePosition tpos;                
                tpos.x = GameGlobals.g_Random.Next(m_MazeData.GetLength(0));
                tpos.z = GameGlobals.g_Random.Next(m_MazeData.GetLength(1));

                if (tpos.x == c_StartTileX && tpos.z == c_StartTileZ)
                    continue;

                bool bTry = false;
                int ix;
                for (ix = 0; ix < k; ix++)
                {
                    if (tpos.x == machineTilePositions[ix].x && tpos.z == machineTilePositions[ix].z)
                    {
                        bTry = true;
                        break;
                    }
                }
                // Repeats and walls are rejected, so each machine lands on its own open tile.
                if(bTry || m_MazeData[tpos.x, tpos.z].m_IsWall)
                    continue;

                machineTilePositions[k] = tpos;
                k++;
            }

            // choose where the walls, floors will be, which models will be there, how they're rotated, and whether they're dead ends
            for (i = 0; i < m_MazeData.GetLength(0); i++)
            {
                for (j = 0; j < m_MazeData.GetLength(1); j++)
                {
                    // count is the number of wall types or floor types, depending on what this
                    // tile is.
                    bool bIsWall = m_MazeData[i, j].m_IsWall;
                    int count = (bIsWall) 
                        ? m_WallClutterModels.Count() 
                        : m_FloorClutterModels.Count();
                    
                    
                    // detect whether a machine should go here
                    bool bMachine = false;
                    // A linear search over the chosen machine positions tells whether this tile
                    // gets a machine-bearing floor.
                    for (k = 0; k < machineCount; k++)
                    {
                        if (i == machineTilePositions[k].x && j == machineTilePositions[k].z)
                        {
                            bMachine = true;
                            break;
                        }
                    }


                    int typeIndex;

                    // Walls use type 0 below level 3 and a random wall type from level 3 up.
                    if (bIsWall)
                    { 
                        // choose wall type
                        if(GameGlobals.g_GameStatus.Level < 3)
                            typeIndex = 0;
                        else
                            typeIndex = GameGlobals.g_Random.Next(count);
                    }
                    else
                    { 
                        // choose floor type
                        typeIndex = ChooseFloorType(bMachine, true);
                    }

                    // choose rotation
                    float baseRot = (float)(GameGlobals.g_Random.Next(4) * Math.PI / 2);
                    // The random quarter-turn rotation stays unless the floor is directional; a
                    // directional floor takes the corridor angle, or, off a corridor, is replaced
                    // by a non-directional pick that keeps the random rotation.
                    if (!bIsWall && m_FloorClutterInstances[typeIndex].m_bDirectional)
                    {
                        float validRot;
                        if (IsPlacementOkForDirectional(out validRot, i, j))
                        {
                            baseRot = validRot;
                        }
                        else
                        {
                            // pick a floor type that isn't a directional
                            typeIndex = ChooseFloorType(bMachine, false);
                        }
                    }

                    // The start tile is forced to model index 0 after all other choices.
                    if (i == c_StartTileX && j == c_StartTileZ)
                        typeIndex = 0;

                    m_MazeData[i, j].m_ModelIndex = typeIndex;
                    m_MazeData[i, j].m_YRotation = baseRot;
                    // -1 means no ceiling until the step below decides otherwise.
                    m_MazeData[i, j].m_CeilingIndex = -1;

                    // detect whether a ceiling should be applied
                    if (!bIsWall)
                    {
                        // An open tile gets a ceiling half the time, unless its floor model
                        // refuses one.
                        bool bCeil = GameGlobals.g_Random.Next(2) == 0;
                        if (bCeil && !DoesFloorModelAllowCeiling(typeIndex))
                            bCeil = false;
                        
                        if (bCeil)
                        {
                            int ceilIndex = GameGlobals.g_Random.Next(m_CeilingClutterModels.Count());
                            // A directional ceiling is placed only on a corridor tile and then
                            // overwrites the tile's rotation, which the floor shares; off a
                            // corridor the tile stays without a ceiling.
                            if (m_CeilingClutterInstances[ceilIndex].m_bDirectional)
                            {
                                float validRot;
                                if (IsPlacementOkForDirectional(out validRot, i, j))
                                {
                                    m_MazeData[i, j].m_CeilingIndex = ceilIndex;
                                    m_MazeData[i, j].m_YRotation = validRot;
                                }
                            }
                            else
                            {
                                m_MazeData[i, j].m_CeilingIndex = ceilIndex;
                            }
                        }
                    }

                    // Wall tiles keep a null AI location array.
                    m_MazeData[i, j].m_AbsoluteAILocations = null;
                    if (!bIsWall)
                    {
                        // calculate absolution AI spawn locations for each floor placed
                        GameModelEntity placedEnt = m_FloorClutterModels[m_MazeData[i, j].m_ModelIndex];
                        GameModelEntity.AILocationData[] ail = placedEnt.GetAILocations();
                        m_MazeData[i, j].m_AbsoluteAILocations = new GameModelEntity.AILocationData[ail.Count()];
                        // The placement matrix is built from the final m_YRotation, so this must
                        // come after the ceiling step that can change it.
                        Matrix mat = GetPlacementFromMazeIndices(i, j, false);
                        for (int jj = 0; jj < ail.Count(); jj++)
                        {
                            m_MazeData[i, j].m_AbsoluteAILocations[jj] = new GameModelEntity.AILocationData();
                            m_MazeData[i, j].m_AbsoluteAILocations[jj].connections = ail[jj].connections;
                            m_MazeData[i, j].m_AbsoluteAILocations[jj].bIsEntry = ail[jj].bIsEntry;
                            m_MazeData[i, j].m_AbsoluteAILocations[jj].scale = ail[jj].scale;
                            // Only the position is transformed into world space; connections,
                            // entry flag and scale are copied as they are.
                            m_MazeData[i, j].m_AbsoluteAILocations[jj].position
                                = Vector3.Transform(ail[jj].position, mat);
                        }
                    }                    
               }
            }

            // now we have information on the model placements.  Next we want to use a recursive algorithm
            // to determine how close each maze square is to the exit (for rubber banding of AI racers)
            int rootX = destX;
            int rootZ = destZ;
            // The exit gets score 1, which also marks it as visited, since a score of 0 means not
            // yet reached.
            m_MazeData[rootX, rootZ].m_NavigationScore = 1;
            // Scores grow by one per step along the path the recursion takes from the exit; tiles
            // not reachable from the exit keep score 0 and branch count 0.
            RecurseNavigationScoreCalculation(rootX, rootZ, m_MazeData[rootX, rootZ].m_NavigationScore);

            // now identify all of the dead ends
            for (i = 0; i < m_MazeData.GetLength(0); i++)
            {
                for (j = 0; j < m_MazeData.GetLength(1); j++)
                {
                    // A branch count of 1 means a single open neighbour. Tiles whose model index
                    // is 0 or 1 are left unmarked; the others are flagged as dead ends.
                    if (m_MazeData[i, j].m_BranchCount == 1)
                    {
                        if (m_MazeData[i, j].m_ModelIndex == 0
                            || m_MazeData[i, j].m_ModelIndex == 1)
                        {
                        }
                        else
                        {
                            m_MazeData[i, j].m_bDeadEnd = true;
                        }
                    }
                }
            }

            // from each dead end, walk along the open tiles without stepping back
            // until the step limit is reached
            for (i = 0; i < m_MazeData.GetLength(0); i++)
            {
                for (j = 0; j < m_MazeData.GetLength(1); j++)
                {
                    if (m_MazeData[i, j].m_bDeadEnd)
                    {
                        // prev starts outside the grid so the first step may go in any direction.
                        int prevX = -1;
                        int prevZ = -1;
                        int currX = i;
                        int currZ = j;
                        bool bEscape = false;
                        int counter = 0;
                        do
                        {
                            // Directions are tried in the order +Z, +X, -Z, -X, and the walk takes
                            // the first open neighbour that is not the tile it just came from.
                            for (int dir = 0; dir < 4; dir++)
                            {
                                int nextX = currX;
                                int nextZ = currZ;
                                switch (dir)
                                {
                                    case 0:
                                        nextZ += 1;
                                        break;
                                    case 1:
                                        nextX += 1;
                                        break;
                                    case 2:
                                        nextZ -= 1;
                                        break;
                                    case 3:
                                        nextX -= 1;
                                        break;
                                }

                                if ((nextX != prevX || nextZ != prevZ)
                                    && !m_MazeData[nextX, nextZ].m_IsWall)
                                {
                                    prevX = currX;
                                    prevZ = currZ;
                                    currX = nextX;
                                    currZ = nextZ;
                                    break;
                                }

                                // counter grows only for rejected directions, and the walk ends
                                // once it exceeds the tile count; at a second dead end all four
                                // directions fail on every round, so each round adds four.
                                counter++;
                                if (counter > m_MazeData.GetLength(0) * m_MazeData.GetLength(1))
                                {
                                    bEscape = true;
                                    break;
                                }
                            }
                        } while (!bEscape);
                    }
                }
            }

            for (i = 0; i < m_MazeData.GetLength(0); i++)
            {
                for (j = 0; j < m_MazeData.GetLength(1); j++)
                {
                    if (!m_MazeData[i, j].m_IsWall)
                    {
                        
                        // place the machines too
                        GameModelEntity machineBearer = m_FloorClutterModels[m_MazeData[i, j].m_ModelIndex];
                        // A machine is registered wherever the tile's floor model has both a
                        // Machine and a Connector bone.
                        int machineBone = machineBearer.GetBoneIndex("Machine");
                        int connectorBone = machineBearer.GetBoneIndex("Connector");
                        if (machineBone >= 0 && connectorBone >= 0)
                        {
                            Matrix machineMat = machineBearer.GetCurrAbsoluteBoneTransform(machineBone);
                            Matrix offsMat = GetPlacementFromMazeIndices(i, j, false);
                            // Bone transforms are in model space, so multiplying by the tile
                            // placement on the right puts them in world space.
                            Matrix result = machineMat * offsMat;
                            Matrix connectorMat = machineBearer.GetCurrAbsoluteBoneTransform(connectorBone);
                            Matrix resultConnector = connectorMat * offsMat;
                            // The world matrices of the machine and its connector are handed to
                            // the biohazard manager.
                            GameGlobals.g_BiohazardMgr.AddMachine(result, resultConnector);
                        }
                    }
                }
            }
            // Pushes the new tile data and model state into the render fill buffer.
            SetRenderData();
        }

        /// <summary>
        /// Depth-first flood from (x, z): each open neighbour with score 0 gets score + 1 and is
        /// explored in turn, and every open neighbour, visited or not, adds one to this tile's
        /// branch count. Neighbours are indexed without bounds checks, so reached open tiles need
        /// in-range neighbours, and recursion depth can reach the number of open tiles.
        /// </summary>
        private void RecurseNavigationScoreCalculation(int x, int z, int score)
        {
            // Neighbour order is +X, -X, +Z, -Z; where the maze has loops, this order decides
            // which path numbers a tile first, so a score can exceed the shortest step count.
            for (int i = 0; i < 4; i++)
            {
                int newX = x;
                int newZ = z;

                switch (i)
                {
                    case 0:
                        newX += 1;
                        break;
                    case 1:
                        newX -= 1;
                        break;
                    case 2:
                        newZ += 1;
                        break;
                    case 3:
                        newZ -= 1;
                        break;
                }

                if (!m_MazeData[newX, newZ].m_IsWall)
                {
                    if (m_MazeData[newX, newZ].m_NavigationScore == 0)
                    { // not "has been visited"
                        m_MazeData[newX, newZ].m_NavigationScore = score + 1;
                        RecurseNavigationScoreCalculation(newX, newZ, m_MazeData[newX, newZ].m_NavigationScore);
                    }
                    
                    // count the branch no matter what, for dead ends must know what their adjacent branches look like
                    m_MazeData[x, z].m_BranchCount++;
                }
            }
        }

        /// <summary>
        /// Each shared sub-model is updated before the base entity update.
        /// </summary>
        public override void UpdateEntity(float deltaMilliSeconds)
        {
            m_WallBaseModel.UpdateEntity(deltaMilliSeconds);
            m_FloorBaseModel.UpdateEntity(deltaMilliSeconds);
            m_GateFrameModel.UpdateEntity(deltaMilliSeconds);
            m_GateClosedModel.UpdateEntity(deltaMilliSeconds);
            int count;
            
            count = m_WallClutterModels.Count();
            for (int i = 0; i < count; i++)
            {
                m_WallClutterModels[i].UpdateEntity(deltaMilliSeconds);
            }
            count = m_CeilingClutterModels.Count();
            for (int i = 0; i < count; i++)
            {
                m_CeilingClutterModels[i].UpdateEntity(deltaMilliSeconds);
            }
            count = m_FloorClutterModels.Count();
            for (int i = 0; i < count; i++)
            {
                m_FloorClutterModels[i].UpdateEntity(deltaMilliSeconds);
            }
            base.UpdateEntity(deltaMilliSeconds);
        }

        /// <summary>
        /// Only GameModelEntity objects are tested, and only when their collision is enabled and
        /// they have not already collided.
        /// </summary>
        public override void CheckCollision(IGameEntity other)
        {
            // can't collide with things that aren't GameModelEntity objects
            if (!typeof(GameModelEntity).IsAssignableFrom(other.GetType()))
                return;

            GameModelEntity otherModel = (GameModelEntity)other;

            // return early if this thing already collided in CheckCollision
            if (otherModel.HasCollided || !otherModel.CollisionEnabled)
                return;

            // The other model's tile comes from its translation, then the 3 by 3 block of tiles
            // around it is tested.
            Vector3 loc = otherModel.Translation;

            TilePosition tpos;
            GetMazeIndicesFromLocation(out tpos, loc, false);
            // check for collisions against a base object
            for (int x = tpos.x - 1; x <= tpos.x + 1; x++)
            {
                for (int z = tpos.z - 1; z <= tpos.z + 1; z++)
                {
                    // Out-of-grid neighbours are skipped, so models near the edge check fewer
                    // tiles.
                    if (x >= 0 && x < m_MazeData.GetLength(0)
                        && z >= 0 && z < m_MazeData.GetLength(1))
                    {
                        // First pass: the plain wall or floor base model of each tile; the first
                        // hit ends the whole check.
                        GameModelEntity trackModel = m_FloorBaseModel;
                        if (m_MazeData[x, z].m_IsWall)
                            trackModel = m_WallBaseModel;
                        
                        // The base models are shared by all tiles, so each is moved onto the tile
                        // before testing and reset afterwards by CheckModelCollision.
                        trackModel.Transform = GetPlacementFromMazeIndices(x, z, false);
                        if (CheckModelCollision(trackModel, otherModel, x, z))
                            return;
                    }
                }
            }
            // Second pass over the same block: the tile's clutter model, its ceiling if any, and
            // its gate frame.
            for (int x = tpos.x - 1; x <= tpos.x + 1; x++)
            {
                for (int z = tpos.z - 1; z <= tpos.z + 1; z++)
                {
                    if (x >= 0 && x < m_MazeData.GetLength(0)
                        && z >= 0 && z < m_MazeData.GetLength(1))
                    {
                        // check for collisions against a clutter object
                        GameModelEntity trackModel = m_FloorClutterModels[m_MazeData[x, z].m_ModelIndex];
                        // The floor clutter lookup is replaced for wall tiles, since m_ModelIndex
                        // indexes the wall list on walls.
                        Matrix mat = GetPlacementFromMazeIndices(x, z, false);
                        if (m_MazeData[x, z].m_IsWall)
                            trackModel = m_WallClutterModels[m_MazeData[x, z].m_ModelIndex];

                        trackModel.Transform = mat;
                        if (CheckModelCollision(trackModel, otherModel, x, z))
                            return;

                        // Ceilings reuse the tile matrix, so they share the tile's rotation.
                        if (m_MazeData[x, z].m_CeilingIndex >= 0)
                        {
                            trackModel = m_CeilingClutterModels[m_MazeData[x, z].m_CeilingIndex];
                            trackModel.Transform = mat;
                            if (CheckModelCollision(trackModel, otherModel, x, z))
                                return;
                        }

                        // check for collisions against the gate frame

                        if (m_MazeData[x, z].m_Gate != 0)
                        {
                            // The frame is rotated by a quarter turn for each step of the gate
                            // value minus one and placed at the tile centre.
                            Matrix gateRot = Matrix.CreateFromAxisAngle(Vector3.Up,
                                MathHelper.PiOver2 * (m_MazeData[x, z].m_Gate - 1));

                            Vector3 gateLoc = Vector3.Zero;
                            gateLoc.X = x * GameRaceTrack.c_GridSize;
                            gateLoc.Y = 0;
                            gateLoc.Z = z * GameRaceTrack.c_GridSize;

                            gateRot.Translation = gateLoc;

                            m_GateFrameModel.Transform = gateRot;
                            CheckModelCollision(m_GateFrameModel, otherModel, x, z);
                        }
                    }
                }
            }
        }

        // check a model from the racetrack against a vehicle
        //
        // trackModel: a model from the racetrack, already placed on its tile.
        // we are checking this racetrack model against our vehicle
        //
        // otherModel: a live model object (racer)
        //
        // x and z: the xz map pos of the racetrack model being checked
        private bool CheckModelCollision(GameModelEntity trackModel, GameModelEntity otherModel,
            int x, int z)
        {
            // Collision data is refreshed for the transform the caller set before testing.
            trackModel.UpdateCollisionData();
            // The flag is cleared so a hit from an earlier tile is not read as a hit here.
            trackModel.HasCollided = false;

            // trackModel.CheckCollision sets HasCollided on the models involved; the outcome is
            // read from those flags.
            trackModel.CheckCollision(otherModel);
            // For vehicles the collision normal is snapped to its dominant axis, with the
            // unsnapped normal kept through SetOriginalCollisionNormal.
            if (trackModel.HasCollided && otherModel.HasCollided 
                && typeof(GameVehicle).IsAssignableFrom(otherModel.GetType()))
            {
                GameVehicle otherVehicle = (GameVehicle)otherModel;
                Vector3 axis = otherVehicle.CollisionNormal;
                otherVehicle.SetOriginalCollisionNormal(axis);
                // Example: (0.3, -0.2, -0.9) is largest in Z, so X and Y are zeroed and
                // normalising gives (0, 0, -1). On ties Y loses to X or Z, and X loses to Z.
                if (Math.Abs(axis.Y) > Math.Abs(axis.X)
                    && Math.Abs(axis.Y) > Math.Abs(axis.Z))
                {
                    axis.Z = 0;
                    axis.X = 0;
                }
                else if (Math.Abs(axis.X) > Math.Abs(axis.Z))
                {
                    axis.Y = 0;
                    axis.Z = 0;
                }
                else
                {
                    axis.Y = 0;
                    axis.X = 0;
                }
                // Normalising restores unit length, so the result is plus or minus one on a single
                // axis.
                axis.Normalize();
                otherVehicle.CollisionNormal = axis;
            }

            // The shared model goes back to the identity transform after each test.
            trackModel.Transform = Matrix.Identity;

            // The other model's flag is returned, and true ends CheckCollision's search.
            return otherModel.HasCollided;
        }

        // gates methods

        GameModelEntity m_GateFrameModel;
        /// <summary>
        /// Gate frames and closed-gate panels share m_GateInstances: CalculateVisibility writes
        /// closed gates first, so drawing the closed model with m_GateClosedInstanceCount uses just
        /// those leading entries.
        /// </summary>
        GameModelEntity m_GateClosedModel;
        /// <summary>
        /// Starts at 100 entries and is regrown when more gates are visible.
        /// </summary>
        Matrix[] m_GateInstances = new Matrix[100];
        int m_GateInstanceCount;
        int m_GateClosedInstanceCount;

        /// <summary>
        /// Any bit in 0xF0 counts as closed, e.g. 0xF2 is closed and 0x02 is not.
        /// </summary>
        public bool IsGateClosed(int gateValue)
        {
            if((gateValue & 0xF0) != 0)
                return true;
            return false;
        }

        public void ToggleGate(int x, int z)
        {
            int gateValue = m_MazeData[x, z].m_Gate;
            // Flips the bits of 0xF0 and keeps the direction in 0x0F: 0x02 becomes 0xF2 and 0xF2
            // becomes 0x02.
            m_MazeData[x, z].m_Gate = (~(gateValue & 0xF0) & 0xF0) + (gateValue & 0x0F);
        }

        public Matrix GetGateRotation(int gateVal)
        {
            // The direction in the low four bits gives a quarter-turn count of direction - 1;
            // direction 3 gives a half turn about Y.
            return Matrix.CreateRotationY(MathHelper.PiOver2 * ((gateVal & 0x0F) - 1));
        }

        public float GetGateRotationAngle(int gateVal)
        {
            // The same angle as GetGateRotation with its sign reversed.
            return (-MathHelper.PiOver2) * ((gateVal & 0x0F) - 1);
        }

        // determine which matrices need to be drawn based on the camera angle and position
        //
        //  we do this in a greedy way:
        //    from where the camera is located, draw an opening arc in all 4 directions to cull
        //     the worst of the unseen geometry
            public void CalculateVisibility(bool bQuick)
            {
                // Reads and writes the active render clone, so it works from render-side data and
                // fills the instance arrays ThreadDraw uses.
                GameRaceTrackRenderData rendData = (GameRaceTrackRenderData)GetActiveRenderDataClone();
                // A quick pass skips all instance work and only copies each tile's visibility from
                // the clone of the previous pass, leaving the instance arrays as they were; it
                // needs an earlier pass to have set m_PrevVisCalcRenderIndex.
                if (bQuick)
                {
                    GameRaceTrackRenderData rendData0 = (GameRaceTrackRenderData)GetRenderDataClone(m_PrevVisCalcRenderIndex);
                    for (int k = 0; k < rendData.mazeData.GetLength(0); k++)
                    {
                        for (int l = 0; l < rendData.mazeData.GetLength(1); l++)
                        {
                            rendData.mazeData[k, l].bVisible = rendData0.mazeData[k, l].bVisible;
                        }
                    }
                }
                else
                {


                    // The camera position picks the starting tile; its forward vector is flattened
                    // onto the XZ plane before use.
                    Matrix mat = GameGlobals.g_CurrCamera.GetRenderTransform();

                    Vector3 loc0 = mat.Translation;
                    Vector3 forw = mat.Forward;
                    forw.Y = 0;
                    forw.Normalize();
                    forw.Normalize();
                    // loc1 is two tiles ahead of the camera along the flattened forward.
                    Vector3 loc1 = loc0 + forw * GameRaceTrack.c_GridSize * 2;

                    TilePosition tpos;
                    // Uses render data for the grid size, matching the clone read here.
                    GetMazeIndicesFromLocation(out tpos, loc0, true);

                    TilePosition tpos1;
                    GetMazeIndicesFromLocation(out tpos1, loc1, true);

                    int instanceCountWall = 0;
                    int instanceCountFloor = 0;

                    int i;
                    int j;
                    // Every tile starts hidden and only the sight lines below mark tiles visible.
                    for (i = 0; i < rendData.mazeData.GetLength(0); i++)
                    {
                        for (j = 0; j < rendData.mazeData.GetLength(1); j++)
                        {
                            rendData.mazeData[i, j].bVisible = false;
                        }
                    }

                    int sizeX = rendData.mazeData.GetLength(0);
                    int sizeZ = rendData.mazeData.GetLength(1);
                    // look from the tiles around the camera in each direction and mark visible all things
                    for (int dir = 0; dir < 4; dir++)
                    {
                        int incX = 0;
                        int incZ = 0;
                        // The four axis directions, in order: -Z, +Z, -X, +X.
                        switch (dir)
                        {
                            case 0:
                                incX = 0;
                                incZ = -1;
                                break;
                            case 1:
                                incX = 0;
                                incZ = 1;
                                break;
                            case 2:
                                incX = -1;
                                incZ = 0;
                                break;
                            case 3:
                                incX = 1;
                                incZ = 0;
                                break;
                        }
                        // Each open tile in the 3 by 3 block around the camera starts a line of
                        // sight in the current direction.
                        for (int tileX = tpos.x - 1; tileX <= tpos.x + 1; tileX++)
                        {
                            for (int tileZ = tpos.z - 1; tileZ <= tpos.z + 1; tileZ++)
                            {
                                
                            
                            int x = tileX;
                            int z = tileZ;
                                if (x >= 0 && x < sizeX
                                        && z >= 0 && z < sizeZ
                                        && !rendData.mazeData[x, z].bIsWall)
                                {
                                    rendData.mazeData[x, z].bVisible = true;
                                    // The line steps one tile at a time, marking each tile and its
                                    // two side neighbours, and stops after marking the first wall
                                    // or on leaving the grid, so a wall that blocks the view is
                                    // drawn but nothing behind it along that line.
                                    do
                                    {
                                        x += incX;
                                        z += incZ;

                                        // Leaving the grid ends the line before any out-of-range
                                        // access to the centre tile.
                                        if (x < 0 || x >= sizeX || z < 0 || z >= sizeZ)
                                            break;
                                        // mark this tile and its side neighbours visible
                                        rendData.mazeData[x, z].bVisible = true;
                                        // Moving along Z, the side neighbours lie at x - 1 and x +
                                        // 1.
                                        if (incX == 0)
                                        {
                                            if (x < sizeX - 1)
                                            {
                                                rendData.mazeData[(x + 1), z].bVisible = true;
                                            }
                                            if (x > 0)
                                            {
                                                rendData.mazeData[(x - 1), z].bVisible = true;
                                            }
                                        }
                                        // Moving along X, the side neighbours lie at z - 1 and z +
                                        // 1.
                                        if (incZ == 0)
                                        {
                                            if (z < sizeX - 1)
                                            {
                                                rendData.mazeData[x, (z + 1)].bVisible = true;
                                            }
                                            if (z > 0)
                                            {
                                                rendData.mazeData[x, (z - 1)].bVisible = true;
                                            }
                                        }
                                    } while (!rendData.mazeData[x, z].bIsWall);
                                }
                            }
                        }
                    }

                    // now count how many visible objects exist at each layer
                    for (i = 0; i < rendData.mazeData.GetLength(0); i++)
                    {
                        for (j = 0; j < rendData.mazeData.GetLength(1); j++)
                        {
                            if (rendData.mazeData[i, j].bVisible)
                            {
                                if (rendData.mazeData[i, j].bIsWall)
                                    instanceCountWall++;
                                else
                                    instanceCountFloor++;
                            }
                        }
                    }

                    // Base instance arrays grow only when too small, with 100 spare entries: 230
                    // visible walls against 100 slots gives a new array of 330.
                    m_WallBaseInstanceCount = instanceCountWall;
                    if (m_WallBaseInstances.Count() < m_WallBaseInstanceCount)
                        m_WallBaseInstances = new Matrix[m_WallBaseInstanceCount + 100];
                    m_FloorBaseInstanceCount = instanceCountFloor;
                    if (m_FloorBaseInstances.Count() < m_FloorBaseInstanceCount)
                        m_FloorBaseInstances = new Matrix[m_FloorBaseInstanceCount + 100];

                    // A second scan in the same x-then-z order fills the base matrices; its counts
                    // match the ones just taken, so indices stay within the arrays.
                    int iFloorBase = 0;
                    int iWallBase = 0;

                    for (i = 0; i < rendData.mazeData.GetLength(0); i++)
                    {
                        for (j = 0; j < rendData.mazeData.GetLength(1); j++)
                        {
                            if (rendData.mazeData[i, j].bVisible)
                            {
                                if (rendData.mazeData[i, j].bIsWall)
                                {
                                    m_WallBaseInstances[iWallBase] = GetPlacementFromMazeIndices(i, j, true);
                                    iWallBase++;
                                }
                                else
                                {
                                    m_FloorBaseInstances[iFloorBase] = GetPlacementFromMazeIndices(i, j, true);
                                    iFloorBase++;
                                }
                            }
                        }
                    }

                    // now that we have what must be drawn, we can calculate the clutter instances
                    Array.Clear(m_PerWallTypeCount, 0, m_PerWallTypeCount.Count());
                    // Per-type counts restart at zero for this pass.
                    Array.Clear(m_PerCeilingTypeCount, 0, m_PerCeilingTypeCount.Count());
                    Array.Clear(m_PerFloorTypeCount, 0, m_PerFloorTypeCount.Count());

                    // Gates are counted on visible tiles only, with closed ones also counted in
                    // gateClosedCount.
                    int gateCount = 0;
                    int gateClosedCount = 0;

                    for (i = 0; i < rendData.mazeData.GetLength(0); i++)
                    {
                        for (j = 0; j < rendData.mazeData.GetLength(1); j++)
                        {

                            if (rendData.mazeData[i, j].bVisible)
                            {
                                if (rendData.mazeData[i, j].bIsWall)
                                {
                                    m_PerWallTypeCount[rendData.mazeData[i, j].modelIndex]++;
                                }
                                else
                                {
                                    m_PerFloorTypeCount[rendData.mazeData[i, j].modelIndex]++;
                                    if (rendData.mazeData[i, j].ceilingIndex >= 0)
                                    {
                                        m_PerCeilingTypeCount[rendData.mazeData[i, j].ceilingIndex]++;
                                    }
                                }


                                // gates
                                if (rendData.mazeData[i, j].gate != 0)
                                {
                                    gateCount++;

                                    if (IsGateClosed(rendData.mazeData[i, j].gate))
                                    {
                                        gateClosedCount++;
                                    }
                                }
                            }
                        }
                    }

                    // Per-type arrays are regrown to exactly the needed size when too small;
                    // unlike the base arrays they get no spare room.
                    for (i = 0; i < m_WallClutterModels.Count(); i++)
                    {
                        m_WallClutterInstances[i].m_DrawInstanceCount = m_PerWallTypeCount[i];
                        if (m_WallClutterInstances[i].m_DrawInstances.Count()
                            < m_WallClutterInstances[i].m_DrawInstanceCount)
                            m_WallClutterInstances[i].m_DrawInstances
                                = new Matrix[m_WallClutterInstances[i].m_DrawInstanceCount];
                    }
                    for (i = 0; i < m_CeilingClutterModels.Count(); i++)
                    {
                        m_CeilingClutterInstances[i].m_DrawInstanceCount = m_PerCeilingTypeCount[i];
                        if (m_CeilingClutterInstances[i].m_DrawInstances.Count()
                            < m_CeilingClutterInstances[i].m_DrawInstanceCount)
                            m_CeilingClutterInstances[i].m_DrawInstances
                                = new Matrix[m_CeilingClutterInstances[i].m_DrawInstanceCount];
                    }
                    for (i = 0; i < m_FloorClutterModels.Count(); i++)
                    {
                        m_FloorClutterInstances[i].m_DrawInstanceCount = m_PerFloorTypeCount[i];
                        if (m_FloorClutterInstances[i].m_DrawInstances.Count()
                            < m_FloorClutterInstances[i].m_DrawInstanceCount)
                            m_FloorClutterInstances[i].m_DrawInstances
                                = new Matrix[m_FloorClutterInstances[i].m_DrawInstanceCount];
                    }

                    // The gate array grows with 100 spare entries, like the base arrays.
                    m_GateInstanceCount = gateCount;
                    m_GateClosedInstanceCount = gateClosedCount;
                    if(m_GateInstances.Count() < m_GateInstanceCount)
                        m_GateInstances = new Matrix[m_GateInstanceCount + 100];

                    // now, go through all the matrices and store them into the correct
                    // most handy stack
                    for (i = 0; i < m_tmpWallIx.Count(); i++)
                        m_tmpWallIx[i] = 0;
                    for (i = 0; i < m_tmpCeilingIx.Count(); i++)
                        m_tmpCeilingIx[i] = 0;
                    for (i = 0; i < m_tmpFloorIx.Count(); i++)
                        m_tmpFloorIx[i] = 0;


                    // Third scan: each visible tile's matrix goes into its model type's array at
                    // that type's cursor, so the entries written per type equal the counts found
                    // above. A ceiling uses the same matrix as its floor.
                    for (i = 0; i < rendData.mazeData.GetLength(0); i++)
                    {
                        for (j = 0; j < rendData.mazeData.GetLength(1); j++)
                        {
                            if (rendData.mazeData[i, j].bVisible)
                            {
                                Matrix mat0 = GetPlacementFromMazeIndices(i, j, true);
                                if (rendData.mazeData[i, j].bIsWall)
                                {
                                    m_WallClutterInstances[rendData.mazeData[i, j].modelIndex].m_DrawInstances[
                                        m_tmpWallIx[rendData.mazeData[i, j].modelIndex]] = mat0;
                                    m_tmpWallIx[rendData.mazeData[i, j].modelIndex]++;

                                }
                                else
                                {
                                    m_FloorClutterInstances[rendData.mazeData[i, j].modelIndex].m_DrawInstances[
                                        m_tmpFloorIx[rendData.mazeData[i, j].modelIndex]] = mat0;
                                    m_tmpFloorIx[rendData.mazeData[i, j].modelIndex]++;
                                    if (rendData.mazeData[i, j].ceilingIndex >= 0)
                                    {
                                        m_CeilingClutterInstances[rendData.mazeData[i, j].ceilingIndex].m_DrawInstances[
                                            m_tmpCeilingIx[rendData.mazeData[i, j].ceilingIndex]] = mat0;
                                        m_tmpCeilingIx[rendData.mazeData[i, j].ceilingIndex]++;
                                    }
                                }
                            }
                        }
                    }

                    // Two passes over the visible gates: closed gates first, then open ones, so
                    // the closed ones occupy the leading entries.
                    int gateIndex = 0;
                    for (int pass = 0; pass < 2; pass++)
                    {
                        for (i = 0; i < rendData.mazeData.GetLength(0); i++)
                        {
                            for (j = 0; j < rendData.mazeData.GetLength(1); j++)
                            {
                                if (rendData.mazeData[i, j].bVisible)
                                {
                                    if (rendData.mazeData[i, j].gate != 0)
                                    {
                                        bool gateClosed = IsGateClosed(rendData.mazeData[i, j].gate);
                                        // && binds tighter than ||, so this reads (closed and pass
                                        // 0) or (open and pass 1).
                                        if (gateClosed && pass == 0
                                            || !gateClosed && pass == 1)
                                        {
                                            // Rotation comes from the low four bits of the gate
                                            // value, and the matrix is placed at the tile centre.
                                            m_GateInstances[gateIndex] = GetGateRotation(rendData.mazeData[i, j].gate);

                                            Vector3 gateLoc = Vector3.Zero;
                                            gateLoc.X = i * GameRaceTrack.c_GridSize;
                                            gateLoc.Y = 0;
                                            gateLoc.Z = j * GameRaceTrack.c_GridSize;

                                            m_GateInstances[gateIndex].Translation = gateLoc;

                                            gateIndex++;
                                        }
                                    }

                                }
                            }
                        }
                    }
                }

                // Recorded after both kinds of pass, so the next quick pass copies from the clone
                // just written.
                m_PrevVisCalcRenderIndex = GameEntity.s_CurrentRenderReadIndex;
            }

        public override void SetRenderData()
        {
            // Copies game-side tile data into the render fill buffer; its arrays are sized by
            // CreateNewMaze, so this needs a maze to exist first.
            GameRaceTrackRenderData rendData = (GameRaceTrackRenderData)m_RenderFillData;
            int sizeX = m_MazeData.GetLength(0);
            int sizeZ = m_MazeData.GetLength(1);
            for (int i0 = 0; i0 < sizeX; i0++)
            {
                for (int j0 = 0; j0 < sizeZ; j0++)
                {
                    rendData.mazeData[i0, j0].bIsWall = m_MazeData[i0, j0].m_IsWall;
                    rendData.mazeData[i0, j0].bContainsAmbient = m_MazeData[i0, j0].m_bContainsAmbient;
                    rendData.mazeData[i0, j0].bContainsBug = m_MazeData[i0, j0].m_bContainsBug;
                    rendData.mazeData[i0, j0].bContainsHive = m_MazeData[i0, j0].m_bContainsHive;
                    rendData.mazeData[i0, j0].machineStatus = m_MazeData[i0, j0].m_MachineStatus;
                    rendData.mazeData[i0, j0].modelIndex = m_MazeData[i0, j0].m_ModelIndex;
                    rendData.mazeData[i0, j0].ceilingIndex = m_MazeData[i0, j0].m_CeilingIndex;
                    rendData.mazeData[i0, j0].gate = m_MazeData[i0, j0].m_Gate;
                    rendData.mazeData[i0, j0].yRotation = m_MazeData[i0, j0].m_YRotation;
                    // Visibility is reset here; CalculateVisibility sets it on the render side.
                    rendData.mazeData[i0, j0].bVisible = false;
                }
            }

            // Each shared sub-model pushes its own render state before the base entity does.
            m_WallBaseModel.SetRenderData();
            m_FloorBaseModel.SetRenderData();
            m_GateFrameModel.SetRenderData();
            m_GateClosedModel.SetRenderData();
            for (int i = 0; i < m_WallClutterModels.Count(); i++)
            {
                m_WallClutterModels[i].SetRenderData();
            }
            for (int i = 0; i < m_CeilingClutterModels.Count(); i++)
            {
                m_CeilingClutterModels[i].SetRenderData();
            }
            for (int i = 0; i < m_FloorClutterModels.Count(); i++)
            {
                m_FloorClutterModels[i].SetRenderData();
            }
            base.SetRenderData();
        }

        /// <summary>
        /// Draws each model once with its instance matrices and count, so the arrays and counts
        /// left by the last full CalculateVisibility decide what appears.
        /// </summary>
        public override  void ThreadDraw(float deltaMilliSeconds, RenderMode renderMode)
        {
            m_WallBaseModel.ThreadDraw(renderMode, m_WallBaseInstances, m_WallBaseInstanceCount);
            m_FloorBaseModel.ThreadDraw(renderMode, m_FloorBaseInstances, m_FloorBaseInstanceCount);

            for (int i = 0; i < m_WallClutterInstances.Count(); i++)
            {
                m_WallClutterModels[i].ThreadDraw(renderMode,
                    m_WallClutterInstances[i].m_DrawInstances,
                    m_WallClutterInstances[i].m_DrawInstanceCount);
            }
            for (int i = 0; i < m_CeilingClutterInstances.Count(); i++)
            {
                m_CeilingClutterModels[i].ThreadDraw(renderMode,
                    m_CeilingClutterInstances[i].m_DrawInstances,
                    m_CeilingClutterInstances[i].m_DrawInstanceCount);
            }
            for (int i = 0; i < m_FloorClutterInstances.Count(); i++)
            {
                m_FloorClutterModels[i].ThreadDraw(renderMode, 
                    m_FloorClutterInstances[i].m_DrawInstances, 
                    m_FloorClutterInstances[i].m_DrawInstanceCount);                    
            }

            // The frame is drawn for every visible gate and the closed panel only for the leading
            // closed entries.
            m_GateFrameModel.ThreadDraw(renderMode,
                m_GateInstances,
                m_GateInstanceCount);
            m_GateClosedModel.ThreadDraw(renderMode,
                m_GateInstances,
                m_GateClosedInstanceCount);
            
            base.ThreadDraw(deltaMilliSeconds, renderMode);
        }

        /// <summary>
        /// Per model type draw list: the matrices for visible tiles of that type, how many of them
        /// are valid, and whether the type is a directional variant.
        /// </summary>
        private class TileTypeData
        {
            public int m_DrawInstanceCount;
            public bool m_bDirectional;

            /// <summary>
            /// Starts with 100 slots; CalculateVisibility replaces it when a type has more visible
            /// tiles.
            /// </summary>
            public Matrix[] m_DrawInstances = new Matrix[100];
        }

    #endregion
    }
}
