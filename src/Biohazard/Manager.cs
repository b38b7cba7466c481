/*
 * Runs the biohazard maze mode. It owns fixed pools of 24 bugs, 8 hives and 90 growths, plus a
 * list of machines, up to 20 gates, a per-tile infestation grid, and the lightning and sound
 * effects between machines and their targets. InitEntities must run before CreateHive, SpawnBug or
 * ClearMaze, because it allocates the bug and hive arrays. SetUpNewMaze must run before any
 * infestation call, because it allocates the grid and places the gates. Each frame, UpdateEntity
 * rebuilds the packed lightning matrices, SetRenderData copies them for the render thread, and
 * ThreadDraw draws them instanced. PostRenderProcessing checks whether the carried growth has hit
 * a wall, and UpdateAudio drives the gate, alarm, electric and machine sounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using MazeRace.Utilities;

namespace MazeRace.Biohazard
{
    public class Manager : GameEntity
    {
        public const int c_MaxHiveCount = 8;
        public const int c_MaxBugsPerHive = 3;
        /// <summary>
        /// 8 hives times 3 bugs gives a bug pool of 24; SpawnBug fails once all 24 are active.
        /// </summary>
        public const int c_MaxBugCount = c_MaxHiveCount * c_MaxBugsPerHive;
        public const int c_MaxGrowthCount = 90;
        /// <summary>
        /// Caps gate placement at 20, whatever the maze size.
        /// </summary>
        public const int c_MaxGateCount = 4 * 5;

        /// <summary>
        /// The player must be closer than 400 units to a gate's stored location to toggle it. Half
        /// of this value (200) is also the vertical and sideways offset SetUpNewMaze applies to
        /// each gate location.
        /// </summary>
        public const float c_GateToggleDistance = 400.0f;

        /// <summary>
        /// Shared scratch entity. FindWallAttachPoint and CheckIfTransportedGrowthIsBeingPlaced
        /// both overwrite its Translation and HasCollided, so neither can rely on its previous
        /// state.
        /// </summary>
        private GameModelEntity m_CollisionProbe;
        private GameModelEntity m_Lightning;
        /// <summary>
        /// Slot 0 is the growth the player carries; SetUpNewMaze activates it at the player and
        /// IsPlayerTransportingGrowth reads only that slot.
        /// </summary>
        private Growth[] m_Growths;
        private List<Machine> m_Machines = new List<Machine>();
        private Bug[] m_Bugs;
        private Hive[] m_Hives;

        /// <summary>
        /// Number of valid leading entries in m_GateLocations and m_GateTiles. It can end below the
        /// requested gate count when placement attempts run out.
        /// </summary>
        int m_ActiveGateCount;
        private Vector3[] m_GateLocations = new Vector3[c_MaxGateCount];
        private GameRaceTrack.TilePosition[] m_GateTiles = new GameRaceTrack.TilePosition[c_MaxGateCount];

        /// <summary>
        /// Position of growth 0 on the previous placement check. A collision therefore drops the
        /// growth one frame back, outside the wall it just entered.
        /// </summary>
        private Vector3 m_TransportDropPoint = Vector3.Zero;

        bool m_bAlarm = false;
        /// <summary>
        /// Counts per maze tile, indexed [x, z] like the maze data. It is reallocated for each maze
        /// by SetUpNewMaze.
        /// </summary>
        int[,] m_InfestationData;

        /// <summary>
        /// The instance and audio matrices are packed, with the first m_LightningMatrixCount
        /// entries in use. The timers and draw flags are indexed per machine slot as Index * 4 +
        /// slot, and all four arrays hold 40 entries.
        /// </summary>
        Matrix[] m_LightningInstanceMatrices;
        Matrix[] m_LightningAudioMatrices;
        float[] m_LightningTimer;
        bool[] m_LightningDrawFlag;
        int m_LightningMatrixCount;

        AudioEmitter m_GateEmitter;
        Cue m_GateCue;
        Cue m_AlarmCue;
        bool m_bPlayGateSound;
        /// <summary>
        /// Where the gate cue is positioned in 3D; it is set by ToggleGate and read every audio
        /// update while the cue plays.
        /// </summary>
        Vector3 m_LastGateSoundPosition;
        AudioInstancesManager m_ElectricAudioInstances;
        AudioInstancesManager m_MachineAudioInstances;

        public Manager()
            : base("BiohazardManager", typeof(BiohazardManagerRenderData))
        {
            // Children are only constructed here; Initialize and LoadContent forward to them
            // later.
            m_CollisionProbe = new GameModelEntity("CollisionProbe" , "Biohazard\\CollisionProbe");
            m_Lightning = new GameModelEntity("Lightning", "Biohazard\\Lightning");
            m_Growths = new Growth[c_MaxGrowthCount];
            m_AlarmCue = AudioHelper.GetCue("Alarm");

            for (int i = 0; i < c_MaxGrowthCount; i++)
            {
                m_Growths[i] = new Growth(string.Format("Growth_{0}", i));
            }
        }

        public Bug[] GetBugs()
        {
            return m_Bugs;
        }

        public Hive[] GetHives()
        {
            return m_Hives;
        }

        public Growth[] GetGrowths()
        {
            return m_Growths;
        }

        public List<Machine> GetMachines()
        {
            return m_Machines;
        }

        public int GetInfestationLevel(int x, int z)
        {
            return m_InfestationData[x, z];
        }

        public void SetAlarm(bool on)
        {
            m_bAlarm = on;
        }

        /// <summary>
        /// Sums every tile of the current maze's grid.
        /// </summary>
        public int GetTotalInfestation()
        {
            int count = 0;
            for (int x = 0; x < m_InfestationData.GetLength(0); x++)
            {
                for (int z = 0; z < m_InfestationData.GetLength(1); z++)
                {
                    count += m_InfestationData[x, z];
                }
            }
            return count;
        }

        public bool IsPlayerTransportingGrowth()
        {
            return m_Growths[0].IsBeingTransported();
        }

        /// <summary>
        /// Index equals the machine's position in the list. UpdateEntity uses it both to pick
        /// lightning timers (Index * 4 + slot) and, by list position, to pick a machine audio
        /// instance. ClearMaze empties the list, so indices restart at 0.
        /// </summary>
        public void AddMachine(Matrix machineTransform, Matrix connectorTransform)
        {
            Machine machine = new Machine(machineTransform, connectorTransform);
            machine.Index = m_Machines.Count;
            m_Machines.Add(machine);
        }

        public void AddInfestation(int x, int z)
        {
            m_InfestationData[x, z]++;
        }

        /// <summary>
        /// Finds the active gate nearest the player. Starting minDistance at 10000 means that with
        /// no active gates index stays -1, but minDistance stays 10000, which fails the 400 check,
        /// so the arrays are never indexed with -1.
        /// </summary>
        public void ToggleGate()
        {
            Vector3 position = GameGlobals.g_World.GetPlayerVehicle().Translation;
            float minDistance = 10000.0f;
            int index = -1;

            for (int i = 0; i < m_ActiveGateCount; i++)
            {
                float d = (position - m_GateLocations[i]).Length();
                if (d < minDistance)
                {
                    minDistance = d;
                    index = i;
                }
            }

            if (minDistance < c_GateToggleDistance)
            {
                GameGlobals.g_Track.GetMazeData();
                GameGlobals.g_Track.ToggleGate(m_GateTiles[index].x, m_GateTiles[index].z);

                // A fresh cue is fetched per toggle; UpdateAudio plays it on its next call because
                // m_bPlayGateSound is set.
                m_GateCue = AudioHelper.GetCue("Gate");
                m_LastGateSoundPosition = m_GateLocations[index];
                m_bPlayGateSound = true;
            }
        }

        public void RemoveInfestation(int x, int z)
        {
            m_InfestationData[x, z]--;
        }

        /// <summary>
        /// Runs in two passes: first construct, register in the global entity list and Initialize
        /// every entity, then LoadContent and deactivate each. The loading bar advances once per
        /// entity, 24 + 8 = 32 steps.
        /// </summary>
        public void InitEntities()
        {
            m_Bugs = new Bug[c_MaxBugCount];
            for (int i = 0; i < m_Bugs.Count(); i++)
            {
                m_Bugs[i] = new Bug("Dragonfly", "Vehicle\\Dragonfly\\Dragonfly");
                GameGlobals.g_EntityList.Add(m_Bugs[i]);
                m_Bugs[i].Initialize();
            }

            for (int i = 0; i < m_Bugs.Count(); i++)
            {
                m_Bugs[i].LoadContent();
                m_Bugs[i].Active = false;
                GameGlobals.g_LoadingScreen.UpdateLoadPercentage();
            }

            m_Hives = new Hive[c_MaxHiveCount];
            for (int i = 0; i < m_Hives.Count(); i++)
            {
                m_Hives[i] = new Hive("Hive", "Biohazard\\Hive");
                GameGlobals.g_EntityList.Add(m_Hives[i]);
                m_Hives[i].Initialize();
            }

            for (int i = 0; i < m_Hives.Count(); i++)
            {
                m_Hives[i].LoadContent();
                m_Hives[i].Deactivate();
                GameGlobals.g_LoadingScreen.UpdateLoadPercentage();
            }
        }

        /// <summary>
        /// Activates the first inactive hive with a random yaw in [0, 2π). When all 8 are active
        /// the request is silently dropped.
        /// </summary>
        public void CreateHive(Vector3 position, Vector3 normal)
        {
            for (int i = 0; i < m_Hives.Count(); i++)
            {
                if (!m_Hives[i].IsActive())
                {
                    m_Hives[i].Activate(position, (float)GameGlobals.g_Random.NextDouble() * (float)Math.PI * 2.0f);
                    return;
                }
            }
        }

        /// <summary>
        /// Resets machines and the entity pools only; gates and the infestation grid are rebuilt by
        /// SetUpNewMaze.
        /// </summary>
        public void ClearMaze()
        {
            m_Machines.Clear();

            for (int i = 0; i < m_Bugs.Count(); i++)
            {
                m_Bugs[i].Active = false;
            }

            for (int i = 0; i < m_Hives.Count(); i++)
            {
                m_Hives[i].Deactivate();
            }

            for (int i = 0; i < c_MaxGrowthCount; i++)
            {
                m_Growths[i].InUse = false;
            }
        }

        /// <summary>
        /// Places gates on random open tiles, then allocates a zeroed infestation grid and
        /// activates growth 0 at the player. The gate request is one per five tiles, e.g. a 15 x 15
        /// maze asks for 225 / 5 = 45 gates, which is then capped to 20.
        /// </summary>
        public void SetUpNewMaze()
        {
            GameRaceTrack.MazeInfo[,] mazeData = GameGlobals.g_Track.GetMazeData();
            int gateCount = (mazeData.GetLength(0) * mazeData.GetLength(1)) / 5;
            GameRaceTrack.TilePosition tp;

            m_ActiveGateCount = 0;

            // Can't toggle gates, so none can be placed
            if (!GameGlobals.g_GameStatus.GatesAvailable())
            {
                gateCount = 0;
            }

            if (gateCount > c_MaxGateCount)
            {
                gateCount = c_MaxGateCount;
            }

            // Collects 1-based codes (j + 1) of the open neighbours of the chosen tile.
            int[] gateDirIndex = new int[4] {0, 0, 0, 0};

            for (int i = 0; i < gateCount; i++)
            {
                bool found = false;
                bool validGate = false;
                int attampts = 0;

                // Up to 50 random tries per gate; a gate whose tries all fail is skipped and
                // m_ActiveGateCount does not advance.
                do
                {
                    attampts++;
                    // Random.Next(1, len - 2) yields 1 to len - 3, so the neighbour lookups at x ±
                    // 1 and z ± 1 stay inside the array.
                    tp.x = GameGlobals.g_Random.Next(1, mazeData.GetLength(0) - 2);
                    tp.z = GameGlobals.g_Random.Next(1, mazeData.GetLength(1) - 2);
                    
                    if (!mazeData[tp.x, tp.z].m_IsWall)
                    {
                        Matrix matrix = GameGlobals.g_Track.GetPlacementFromMazeIndices(tp.x, tp.z, false);
                        // The candidate is written into the next free slot before it is validated.
                        // A rejected candidate is simply overwritten on the next try, since the
                        // count is not advanced.
                        m_GateLocations[m_ActiveGateCount] = matrix.Translation;
                        m_GateTiles[m_ActiveGateCount] = tp;

                        // Distance to the nearest gate already placed. For the first gate no loop
                        // runs, minDistance stays 10000, and the first open tile is accepted.
                        float minDistance = 10000.0f;
                        for (int j = 0; j < m_ActiveGateCount; j++)
                        {
                            float d = (m_GateLocations[j] - m_GateLocations[m_ActiveGateCount]).Length();
                            if (d < minDistance)
                            {
                                minDistance = d;
                            }
                        }

                        // Keeps gates at least 800 units apart.
                        if (minDistance >= 800.0f)
                        {
                            found = true;
                        }
                    }

                    validGate = found;
                } while (!validGate && attampts < 50);

                int indexCount = 0;

                if (validGate)
                {
                    // Checks the four neighbours in CardinalDirection order, stepping z for Up and
                    // Down and x for Right and Left.
                    for (int j = 0; j < 4; j++)
                    {
                        int x = tp.x;
                        int z = tp.z;
                        GameRaceTrack.CardinalDirection dir = (GameRaceTrack.CardinalDirection)j;

                        switch (dir)
                        {
                            case GameRaceTrack.CardinalDirection.Up:
                                z++;
                                break;
                            case GameRaceTrack.CardinalDirection.Right:
                                x++;
                                break;
                            case GameRaceTrack.CardinalDirection.Down:
                                z--;
                                break;
                            case GameRaceTrack.CardinalDirection.Left:
                                x--;
                                break;
                        }

                        if (!mazeData[x, z].m_IsWall)
                        {
                            gateDirIndex[indexCount] = j + 1;
                            indexCount++;
                        }
                    }

                    // Picks one open neighbour at random and stores its 1-based code as the tile's
                    // gate value; the same value selects the gate rotation below.
                    int gate = gateDirIndex[GameGlobals.g_Random.Next(indexCount)];
                    mazeData[tp.x, tp.z].m_Gate = gate;

                    // Moves the toggle point 200 units up, then 200 units along -Vector3.Forward
                    // (XNA's +Z) rotated by the gate's rotation.
                    Vector3 gateLocation = m_GateLocations[m_ActiveGateCount];
                    float translateToGround = c_GateToggleDistance / 2.0f;
                    gateLocation.Y += translateToGround;
                    Vector3 translateFromGround = -Vector3.Forward * translateToGround;
                    translateFromGround = Vector3.Transform(translateFromGround, GameGlobals.g_Track.GetGateRotation(gate));

                    m_GateLocations[m_ActiveGateCount] = gateLocation + translateFromGround;

                    m_ActiveGateCount++;
                }
            }

            // Sized to the current maze; the nested loop zeroes every tile.
            m_InfestationData = new int[mazeData.GetLength(0), mazeData.GetLength(1)];
            for (int x = 0; x < mazeData.GetLength(0); x++)
            {
                for (int z = 0; z < mazeData.GetLength(1); z++)
                {
                    m_InfestationData[x, z] = 0;
                }
            }

            // Starts the carried growth at the player's position and tile, facing down.
            Vector3 loc = GameGlobals.g_World.GetPlayerVehicle().Translation;
            GameRaceTrack.TilePosition iLoc;
            GameGlobals.g_Track.GetMazeIndicesFromLocation(out iLoc, loc);
            m_Growths[0].Activate(loc, Vector3.Down, iLoc, true);
        }

        /// <summary>
        /// Takes the first inactive bug. Transform is set before SetStartingLocation reads
        /// Translation, so the starting location is the hive position. Returns false when all 24
        /// bugs are active.
        /// </summary>
        public bool SpawnBug(Hive hive)
        {
            for (int i = 0; i < m_Bugs.Count(); i++)
            {
                if (!m_Bugs[i].Active)
                {
                    m_Bugs[i].Transform = hive.Transform;
                    m_Bugs[i].SetStartingLocation(m_Bugs[i].Translation);
                    m_Bugs[i].SetHive(hive);
                    m_Bugs[i].Active = true;
                    m_Bugs[i].Difficulty = GameGlobals.g_GameStatus.GetBugDifficulty();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Claims the first growth slot not InUse, then casts a random ray for a wall. Returns
        /// false when all 90 slots are used or no wall is found, and in both cases the slot stays
        /// free.
        /// </summary>
        public bool CreateGrowth(out Vector3 direction, Vector3 position)
        {

            int index = 0;

            direction = Vector3.Zero;

            while (index < c_MaxGrowthCount && m_Growths[index].InUse)
            {
                index++;
            }

            if (index == c_MaxGrowthCount)
            {
                return false;
            }

            // X and Z are drawn from -1000 to 999 but Y only from -1000 to 499, so normalized
            // directions lean downward.
            direction.X = GameGlobals.g_Random.Next(-1000, 1000);
            direction.Y = GameGlobals.g_Random.Next(-1000, 500);
            direction.Z = GameGlobals.g_Random.Next(-1000, 1000);

            direction.Normalize();

            Vector3 attachPoint;
            Vector3 attachPointNormal;
            GameRaceTrack.TilePosition infestedTile;

            if (FindWallAttachPoint(out attachPoint, out attachPointNormal, out infestedTile, position, direction))
            {
                m_Growths[index].Activate(attachPoint, attachPointNormal, infestedTile, false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs after rendering each frame. While growth 0 is carried, the probe is placed on it;
        /// if it collides or sits in a wall tile, the growth is dropped at last frame's position
        /// with the collision normal. The current position is then recorded for the next check.
        /// </summary>
        private void CheckIfTransportedGrowthIsBeingPlaced()
        {
            if (m_Growths[0].IsBeingTransported())
            {
                m_CollisionProbe.Translation = m_Growths[0].Translation;
                m_CollisionProbe.HasCollided = false;
                m_CollisionProbe.UpdateCollisionData();
                GameGlobals.g_Track.CheckCollision(m_CollisionProbe);

                GameRaceTrack.TilePosition iLoc;
                GameRaceTrack r = GameGlobals.g_Track;
                GameRaceTrack.MazeInfo[,] mazeData = r.GetMazeData();
                r.GetMazeIndicesFromLocation(out iLoc, m_CollisionProbe.Translation);
                bool currentlyInWall = mazeData[iLoc.x, iLoc.z].m_IsWall;

                if (m_CollisionProbe.HasCollided || currentlyInWall)
                {
                    m_Growths[0].DropTransportHere(m_TransportDropPoint, m_CollisionProbe.CollisionNormal);
                }

                m_TransportDropPoint = m_Growths[0].Translation;
            }
        }

        /// <summary>
        /// Marches the probe from position in 10-unit steps for up to 400 units (40 steps),
        /// remembering the last open tile as infestedTile. On a hit it backs out in 1-unit steps.
        /// It returns true with the last sampled point before the step, its collision normal, and
        /// that point's tile once the probe is clear and that tile is open.
        /// </summary>
        private bool FindWallAttachPoint(out Vector3 attachPoint, out Vector3 attachPointNormal, out GameRaceTrack.TilePosition infestedTile, Vector3 position, Vector3 direction)
        {
            GameRaceTrack.TilePosition currentTile;
            GameRaceTrack r = GameGlobals.g_Track;
            GameRaceTrack.MazeInfo[,] mazeData = r.GetMazeData();
            // Half a tile, used to express the maze's world bounds: each axis spans -offset to
            // count * c_GridSize - offset.
            float offset = GameRaceTrack.c_GridSize * 0.5f;

            m_CollisionProbe.Translation = position;
            m_CollisionProbe.HasCollided = false;
            // Normalizing then scaling makes each step exactly 10 units, whatever length the
            // caller passes.
            direction.Normalize();
            direction *= 10.0f;

            r.GetMazeIndicesFromLocation(out infestedTile, m_CollisionProbe.Translation);
            Vector3 distanceCheck = Vector3.Zero;

            do
            {
                m_CollisionProbe.UpdateCollisionData();
                r.CheckCollision(m_CollisionProbe);

                r.GetMazeIndicesFromLocation(out currentTile, m_CollisionProbe.Translation);
                if (!mazeData[currentTile.x, currentTile.z].m_IsWall)
                {
                    infestedTile = currentTile;
                }

                if (m_CollisionProbe.HasCollided)
                {
                    // Reverses the step and cuts it to 1 unit (10 / 10), so the exit point is
                    // found to within one unit.
                    direction /= 10.0f;
                    direction = -direction;

                    do
                    {
                        attachPoint = m_CollisionProbe.Translation;
                        attachPointNormal = m_CollisionProbe.CollisionNormal;
                        m_CollisionProbe.HasCollided = false;
                        m_CollisionProbe.Translation += direction;
                        m_CollisionProbe.UpdateCollisionData();
                        r.CheckCollision(m_CollisionProbe);

                        r.GetMazeIndicesFromLocation(out infestedTile, attachPoint);

                        // out of the maze a point is taken for a border wall: no open tile can follow
                        if (attachPoint.X < -offset || attachPoint.Z < -offset
                            || attachPoint.X > mazeData.GetLength(0) * GameRaceTrack.c_GridSize - offset
                            || attachPoint.Z > mazeData.GetLength(1) * GameRaceTrack.c_GridSize - offset)
                        {
                            return false;
                        }
                    } while (m_CollisionProbe.HasCollided || mazeData[infestedTile.x, infestedTile.z].m_IsWall);

                    return true;
                }

                m_CollisionProbe.Translation += direction;
                distanceCheck += direction;
            } while (distanceCheck.Length() < 400.0f);

            // No wall lies within 400 units; the outputs are zeroed and infestedTile keeps the
            // last open tile seen.
            attachPoint = Vector3.Zero;
            attachPointNormal = Vector3.Zero;

            return false;
        }

        public override void Initialize()
        {
            m_GateEmitter = new AudioEmitter();

            m_CollisionProbe.Initialize();
            m_Lightning.Initialize();

            for (int i = 0; i < c_MaxGrowthCount; i++)
            {
                m_Growths[i].Initialize();
            }

            // Each machine can have 4 lightning instances
            m_LightningInstanceMatrices = new Matrix[40];
            m_LightningAudioMatrices = new Matrix[40];
            m_LightningTimer = new float[40];
            m_LightningDrawFlag = new bool[40];

            m_ElectricAudioInstances = new AudioInstancesManager("Electric", 3);
            for (int i = 0; i < 40; i++)
            {
                int index = m_ElectricAudioInstances.AddInstance();
                // Each of the 40 electric sound instances gets a fixed random integer pitch from
                // -3 to 2, so the beams don't sound identical.
                m_ElectricAudioInstances.SetPitch(index, GameGlobals.g_Random.Next(-3, 3));
            }

            m_MachineAudioInstances = new AudioInstancesManager("MachineOn", 2);
            // One looping machine sound instance per possible machine, matched to machines by list
            // position in UpdateEntity.
            for (int i = 0; i < GameStatus.c_MaxMachines; i++)
            {
                m_MachineAudioInstances.AddInstance();
            }
            
            base.Initialize();
        }

        public override void LoadContent()
        {
            m_CollisionProbe.LoadContent();
            m_Lightning.LoadContent();
            // Sets the shader parameter to 4, the same as the per-machine slot count that
            // UpdateEntity loops over.
            m_Lightning.SetCustomIntShaderParameter("LightningCount", 4);

            for (int i = 0; i < c_MaxGrowthCount; i++)
            {
                m_Growths[i].LoadContent();
            }

            base.LoadContent();
        }

        public override void UpdateEntity(float deltaMilliSeconds)
        {
            m_CollisionProbe.UpdateEntity(deltaMilliSeconds);
            m_Lightning.UpdateEntity(deltaMilliSeconds);

            for (int i = 0; i < c_MaxGrowthCount; i++)
            {
                m_Growths[i].UpdateEntity(deltaMilliSeconds);
            }

            for (int i = 0; i < m_Machines.Count; i++)
            {
                Machine machine = m_Machines[i];
                machine.Update(deltaMilliSeconds);
            }

            // Rebuilds the packed list of visible beams each frame, from connector to growth or
            // vehicle, for visible machines only.
            m_LightningMatrixCount = 0;
            for (int machineIndex = 0; machineIndex < m_Machines.Count; machineIndex++)
            {
                Machine machine = m_Machines[machineIndex];

                if (machine.IsVisible())
                {
                    Growth[] machineGrowths = machine.GetAttachedGrowths();

                    for (int j = 0; j < 4; j++)
                    {
                        Matrix matrix = Matrix.Identity;
                        bool draw = false;

                        // Vehicle will be in final element position of growths array
                        if (j >= Machine.c_GrowthDrainCount)
                        {
                            // Slots from c_GrowthDrainCount up to 3 draw a beam to the player
                            // vehicle, and only when that vehicle is repairing this machine.
                            if (machine == GameGlobals.g_World.GetPlayerVehicle().GetRapairingMachine())
                            {
                                matrix = GameGlobals.g_World.GetPlayerVehicle().Transform;
                                draw = true;
                            }
                        }
                        // Determine if growth is actually a growth or just empty slot
                        else
                        {
                            Growth growth = machineGrowths[j];
                            if (growth != null)
                            {
                                matrix = growth.Transform;
                                draw = true;
                            }
                        }

                        if (draw)
                        {
                            // A stable per-machine-slot index, so flicker timers persist across
                            // frames even though the packed matrix position shifts.
                            int lightningIndex = (machine.Index * 4) + j;

                            // Inverting the look-at view gives a rotation whose local +Z runs
                            // along the beam and whose Y is side, perpendicular to both beam and
                            // camera direction. The uniform scale is the beam length, e.g.
                            // connector (0,0,0) and growth (0,30,0) give a scale of 30.
                            Vector3 upVector = matrix.Translation - machine.ConnectorTransform.Translation;
                            Vector3 downVector = GameGlobals.g_CurrCamera.Translation - machine.ConnectorTransform.Translation;
                            float scale = upVector.Length();
                            upVector.Normalize();
                            downVector.Normalize();
                            Vector3 side = Vector3.Cross(upVector, downVector);

                            Matrix m = Matrix.CreateScale(scale);
                            Matrix ml = Matrix.CreateLookAt(Vector3.Zero, -upVector, side);

                            m_LightningInstanceMatrices[m_LightningMatrixCount] = m * Matrix.Invert(ml);
                            m_LightningInstanceMatrices[m_LightningMatrixCount].Translation = machine.ConnectorTransform.Translation;

                            // Build special lightning matrix with the two relevent vectors for positioning sounds
                            m_LightningAudioMatrices[m_LightningMatrixCount] = m_LightningInstanceMatrices[m_LightningMatrixCount];
                            // Shifts the sound position to the beam's midpoint, half of scale
                            // along upVector.
                            m_LightningAudioMatrices[m_LightningMatrixCount].Translation += upVector * scale / 2.0f;

                            // When a timer expires it is reset to 300–799 ms and the beam's
                            // visibility flips, so each beam flickers on and off at random
                            // intervals.
                            m_LightningTimer[lightningIndex] -= deltaMilliSeconds;
                            if (m_LightningTimer[lightningIndex] < 0)
                            {
                                m_LightningTimer[lightningIndex] = GameGlobals.g_Random.Next(300, 800);
                                m_LightningDrawFlag[lightningIndex] = !m_LightningDrawFlag[lightningIndex];
                            }

                            // A hidden beam does not advance the count, so its matrix slot is
                            // overwritten by the next beam.
                            if (m_LightningDrawFlag[lightningIndex])
                            {
                                m_LightningMatrixCount++;
                            }
                        }
                    }
                }
            }

            // Electric sound i follows packed beam i; sounds past the visible beam count are
            // stopped.
            for (int i = 0; i < 40; i++)
            {
                if (i < m_LightningMatrixCount)
                {
                    m_ElectricAudioInstances.PlayInstance(i, m_LightningAudioMatrices[i]);
                }
                else
                {
                    m_ElectricAudioInstances.StopInstance(i);
                }
            }

            for (int i = 0; i < GameStatus.c_MaxMachines; i++)
            {
                Machine machine = (i < m_Machines.Count) ? m_Machines[i] : null;

                // The > 0 test also keeps the divisions below from dividing by zero.
                if (machine != null && machine.GetEffectivnessPercent() > 0.0f)
                {
                    float percent = machine.GetEffectivnessPercent();
                    m_MachineAudioInstances.PlayInstance(i, machine.MachineTransform);
                    // Pitch rises with effectiveness, e.g. 20% gives 1.0.
                    m_MachineAudioInstances.SetPitch(i, percent / 20.0f);

                    // The distance modifier shrinks as effectiveness rises, e.g. 100% gives 0.5 +
                    // 0.5 = 1.0 and 10% gives 0.5 + 5 = 5.5.
                    float dist = 0.5f + (50.0f/percent);
                    m_MachineAudioInstances.SetDistanceModifier(i, dist);
                }
                else
                {
                    m_MachineAudioInstances.StopInstance(i);
                }
            }

            base.UpdateEntity(deltaMilliSeconds);
        }

        public override void PostRenderProcessing()
        {
            m_CollisionProbe.PostRenderProcessing();
            m_Lightning.PostRenderProcessing();

            for (int i = 0; i < c_MaxGrowthCount; i++)
            {
                m_Growths[i].PostRenderProcessing();
            }

            // Placement is checked after the growths' own post-render work, so it sees this
            // frame's position of growth 0.
            CheckIfTransportedGrowthIsBeingPlaced();

            base.PostRenderProcessing();
        }

        public override void CloneRenderData()
        {
            m_CollisionProbe.CloneRenderData();
            m_Lightning.CloneRenderData();

            for (int i = 0; i < c_MaxGrowthCount; i++)
            {
                m_Growths[i].CloneRenderData();
            }

            base.CloneRenderData();
        }

        public override void SetRenderData()
        {
            // Copies only the packed, visible beam matrices into the fill buffer, so the render
            // thread reads a snapshot instead of arrays UpdateEntity rewrites.
            BiohazardManagerRenderData renderData = (BiohazardManagerRenderData)m_RenderFillData;

            // Compute indeces to draw in lightning while setting render data
            renderData.lightningInstanceCount = m_LightningMatrixCount;
            for(int i=0; i<m_LightningMatrixCount; i++)
            {
                renderData.lightningMatrices[i] = m_LightningInstanceMatrices[i];
            }

            m_CollisionProbe.SetRenderData();
            m_Lightning.SetRenderData();

            for (int i = 0; i < c_MaxGrowthCount; i++)
            {
                m_Growths[i].SetRenderData();
            }

            base.SetRenderData();
        }

        [ThreadRole(Role.RenderThread)]
        public override void ThreadDraw(float deltaMilliSeconds, RenderMode renderMode)
        {
            // Reads the active render-data clone, not the update-side arrays. The lightning model
            // is drawn only through the instanced overload, using the snapshot's matrices and
            // count.
            BiohazardManagerRenderData renderData = (BiohazardManagerRenderData)GetActiveRenderDataClone();

            m_CollisionProbe.ThreadDraw(deltaMilliSeconds, renderMode);

            for (int i = 0; i < c_MaxGrowthCount; i++)
            {
                m_Growths[i].ThreadDraw(deltaMilliSeconds, renderMode);
            }

            if (renderData.lightningInstanceCount > 0)
            {
                m_Lightning.ThreadDraw(renderMode, renderData.lightningMatrices, renderData.lightningInstanceCount);
            }

            base.ThreadDraw(deltaMilliSeconds, renderMode);
        }

        public override void UpdateAudio(float deltaMilliSeconds)
        {
            for (int i = 0; i < c_MaxGrowthCount; i++)
            {
                m_Growths[i].UpdateAudio(deltaMilliSeconds);
            }

            // While the gate cue plays, its emitter is repositioned and 3D audio is reapplied each
            // call. Apply3D runs before Play, so the cue starts at the gate's position; the flag
            // makes it start only once.
            if (m_bPlayGateSound || (m_GateCue != null && m_GateCue.IsPlaying))
            {
                Matrix m = Matrix.Identity;
                m.Translation = m_LastGateSoundPosition;

                AudioHelper.SetAudioData(m_GateEmitter, null, m, m_LastGateSoundPosition);
                AudioHelper.Apply3D(m_GateCue,GameGlobals.g_CurrCamera.GetAudioListener(), m_GateEmitter);

                if (m_bPlayGateSound)
                {
                    AudioHelper.Play(m_GateCue);
                    m_bPlayGateSound = false;
                }
            }

            // The alarm sounds only while it is set and the status is Cleaning or Countdown; in
            // every other case it is stopped.
            if (m_bAlarm)
            {
                GameStatus.StatusType type = GameGlobals.g_GameStatus.GetCurrentStatus();

                if (type == GameStatus.StatusType.Cleaning || type == GameStatus.StatusType.Countdown)
                {
                    AudioHelper.Play(m_AlarmCue);
                }
                else
                {
                    AudioHelper.Stop(m_AlarmCue);
                }
            }
            else
            {
                AudioHelper.Stop(m_AlarmCue);
            }

            m_ElectricAudioInstances.UpdateAudio(deltaMilliSeconds);
            m_MachineAudioInstances.UpdateAudio(deltaMilliSeconds);

            base.UpdateAudio(deltaMilliSeconds);
        }
    }
}
