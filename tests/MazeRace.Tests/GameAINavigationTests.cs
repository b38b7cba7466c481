using System;
using System.Collections.Generic;
using System.Threading;
using MazeRace.Biohazard;
using Microsoft.Xna.Framework;
using Xunit;

namespace MazeRace.Tests
{
    // The AI ships' way through the maze. Level 1 of sequence 1 is a 5x5 maze: a ring of open tiles
    // around the wall (2,2), the player's ship at (1,1).
    public class GameAINavigationTests
    {
        private static GameRaceTrack.TilePosition TileOf(Vector3 position)
        {
            GameRaceTrack.TilePosition tile;
            GameGlobals.g_Track.GetMazeIndicesFromLocation(out tile, position, false);
            return tile;
        }

        private static void Pause(GameRun run)
        {
            run.Send("Start");
            run.WaitUntil(() => GameGlobals.g_GameStatus.GetCurrentStatus() == GameStatus.StatusType.Paused, 3000);
        }

        [Fact]
        public void ShipsAndBugsFlyOnOpenTilesAndBugsStopAtAClosedGate()
        {
            using (GameRun run = GameRun.Start())
            {
                run.StartLevel();
                Pause(run);

                // a hive in the wall (4,3) beside the far corner (3,3), its bugs, and the gate from (2,3) to (3,3) closed
                GameRaceTrack.MazeInfo[,] maze = GameGlobals.g_Track.GetMazeData();
                Assert.True(maze[4, 3].m_IsWall && !maze[3, 3].m_IsWall && !maze[2, 3].m_IsWall && !maze[3, 2].m_IsWall);
                // The direction is stored plus one, because 0 means no gate.
                maze[2, 3].m_Gate = (int)GameRaceTrack.CardinalDirection.Right + 1;
                // The gate was set open; this toggle closes it.
                GameGlobals.g_Track.ToggleGate(2, 3);
                Manager manager = GameGlobals.g_BiohazardMgr;
                // x = 1400 lies on the edge between tile 3 (1200) and wall tile 4 (1600), so the
                // hive faces into (3,3).
                manager.CreateHive(new Vector3(1400, 100, 1200), Vector3.Left);
                Hive hive = Array.Find(manager.GetHives(), h => h.IsActive());
                for (int i = 0; i < 3; i++)
                {
                    Assert.True(manager.SpawnBug(hive));
                }

                List<GameAIVehicle> ships = new List<GameAIVehicle>();
                ships.AddRange(Array.FindAll(GameGlobals.g_World.GetAIAmbients(), s => s.Active));
                ships.AddRange(Array.FindAll(manager.GetBugs(), b => b.Active));
                // Two ambient ships plus the three bugs just spawned.
                Assert.Equal(5, ships.Count);
                Vector3[] starts = ships.ConvertAll(s => s.Translation).ToArray();

                run.Send("*20");
                run.Send("A");
                run.WaitUntil(() => GameGlobals.g_GameStatus.GetCurrentStatus() == GameStatus.StatusType.Cleaning, 3000);

                // for five seconds every ship keeps to open tiles (bugs leave the hive's wall), and no bug
                // gets behind the gate: (2,3) is reached only through it or through the player's tile
                for (DateTime end = DateTime.UtcNow.AddMilliseconds(5000); DateTime.UtcNow < end; Thread.Sleep(10))
                {
                    foreach (GameAIVehicle ship in ships)
                    {
                        GameRaceTrack.TilePosition tile = TileOf(ship.Translation);
                        // Bugs start inside the hive's wall tile, so only that wall is allowed,
                        // and only to bugs.
                        bool bInHive = ship is Bug && tile.x == 4 && tile.z == 3;
                        Assert.True(!maze[tile.x, tile.z].m_IsWall || bInHive, ship.GetName() + " in the wall " + tile.x + "," + tile.z);
                        Assert.False(ship is Bug && tile.x == 2 && tile.z == 3, "a bug passed the closed gate");
                    }
                }
                for (int i = 0; i < ships.Count; i++)
                {
                    // Each must have moved more than 100 in the five seconds, so a ship that stood
                    // still cannot pass the tile checks.
                    Assert.True((ships[i].Translation - starts[i]).Length() > 100.0f, ships[i].GetName() + " did not move");
                }
            }
        }

        [Fact]
        public void AGateClosesOnlyItsEdgeAndTheWayOnTurnsBackOrHoldsWhenBlocked()
        {
            using (GameRun run = GameRun.Start())
            {
                run.StartLevel();
                Pause(run);

                // (1,2) is a corridor between the player's tile (1,1) and (1,3); its gate faces up (+Z)
                GameRaceTrack.MazeInfo[,] maze = GameGlobals.g_Track.GetMazeData();
                Assert.True(maze[0, 2].m_IsWall && maze[2, 2].m_IsWall && !maze[1, 3].m_IsWall);
                maze[1, 2].m_Gate = (int)GameRaceTrack.CardinalDirection.Up + 1;
                // A gate only blocks once it is closed.
                Assert.False(GameAINavigation.AreTilesSeperatedByClosedGate(1, 2, 1, 3));
                GameGlobals.g_Track.ToggleGate(1, 2);
                Assert.True(GameAINavigation.AreTilesSeperatedByClosedGate(1, 2, 1, 3));
                // The check holds in both directions.
                Assert.True(GameAINavigation.AreTilesSeperatedByClosedGate(1, 3, 1, 2));
                Assert.False(GameAINavigation.AreTilesSeperatedByClosedGate(1, 2, 1, 1));
                // The gate closes only its +Z edge; the edge back to (1,1) stays open.
                Assert.False(GameAINavigation.AreTilesSeperatedByClosedGate(1, 1, 1, 2));

                // flying up through (1,2): on through the gate if it may, else back, else (the player is
                // there) it stays on its tile
                Vector3 at = new Vector3(400, 100, 800);
                bool bSide = true;
                GameRaceTrack.TilePosition next = GameAINavigation.GetNextTile(at, Vector3.Backward, true, false, ref bSide);
                Assert.Equal(new int[] { 1, 3 }, new int[] { next.x, next.z });
                // With the way on refused, it turns back to (1,1).
                next = GameAINavigation.GetNextTile(at, Vector3.Backward, false, false, ref bSide);
                Assert.Equal(new int[] { 1, 1 }, new int[] { next.x, next.z });
                // With the way back blocked too, it holds on (1,2).
                next = GameAINavigation.GetNextTile(at, Vector3.Backward, false, true, ref bSide);
                Assert.Equal(new int[] { 1, 2 }, new int[] { next.x, next.z });
            }
        }
    }
}
