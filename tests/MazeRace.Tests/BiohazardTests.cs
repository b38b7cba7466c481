using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using MazeRace.Biohazard;
using Xunit;

namespace MazeRace.Tests
{
    // The biohazard jobs as the player meets them. Level 1 of sequence 1 is a 5x5 maze: a ring of open tiles
    // around the wall (2,2), the ship at (1,1) = (400,100,400) heading +Z, the one machine at (670,0,1070).
    public class BiohazardTests
    {
        /// <summary>
        /// These re-read the globals on every access, so they follow whichever run is current.
        /// </summary>
        private static GamePlayerVehicle Ship { get { return GameGlobals.g_World.GetPlayerVehicle(); } }
        private static Manager Biohazard { get { return GameGlobals.g_BiohazardMgr; } }
        private static GameStatus.RunningGameStats Stats { get { return GameGlobals.g_GameStatus.GetRunningGameStats(); } }

        // holds the buttons, a few frames ahead of the game, until the condition holds
        private static void Hold(GameRun run, string buttons, Func<bool> condition, int ms)
        {
            DateTime start = DateTime.UtcNow;
            // Fails once the time is up; the condition is polled every 20 ms.
            for (int sent = 0; !condition(); Thread.Sleep(20))
            {
                double elapsed = (DateTime.UtcNow - start).TotalMilliseconds;
                Assert.True(elapsed < ms, "held " + buttons + " in vain");
                // Keeps the sent frames 6 ahead of 60 per second (0.06 per ms). After 500 ms the
                // total sent is 36.
                int frames = (int)(elapsed * 0.06) + 6 - sent;
                if (frames > 0)
                {
                    run.Send(buttons + "*" + frames);
                    sent += frames;
                }
            }
        }

        // the test sets state only while the game is paused
        private static void Paused(GameRun run, Action action)
        {
            run.Send("Start");
            run.WaitUntil(() => GameGlobals.g_GameStatus.GetCurrentStatus() == GameStatus.StatusType.Paused, 3000);
            action();
            // A leaves the pause; Cleaning is the status while a level is in play.
            run.Send("A");
            run.WaitUntil(() => GameGlobals.g_GameStatus.GetCurrentStatus() == GameStatus.StatusType.Cleaning, 3000);
        }

        // the seconds a growth or hive takes to grow or burn, passed at once
        private static void Age(GameModelEntity entity, float ms)
        {
            // Updates in 50 ms steps, so 20000 ms is 400 updates. A remainder under 50 still runs
            // one full step.
            for (; ms > 0.0f; ms -= 50.0f)
            {
                entity.UpdateEntity(50.0f);
            }
        }

        // a growth where a bug's spray would put it
        private static Growth Spray(int index, Vector3 position, Vector3 normal)
        {
            GameRaceTrack.TilePosition tile;
            GameGlobals.g_Track.GetMazeIndicesFromLocation(out tile, position);
            // The tile is looked up from the position itself, so the growth is filed under the
            // tile it sits in.
            Biohazard.GetGrowths()[index].Activate(position, normal, tile, false);
            return Biohazard.GetGrowths()[index];
        }

        // the random draws in a range are the given numbers, then random again
        private class Draws : Random
        {
            private readonly Queue<int> m_Draws;

            public Draws(params int[] draws)
            {
                m_Draws = new Queue<int>(draws);
            }

            /// <summary>
            /// Queued values come back as they are, even outside the range; the other Next
            /// overloads are untouched.
            /// </summary>
            public override int Next(int minValue, int maxValue)
            {
                return m_Draws.Count > 0 ? m_Draws.Dequeue() : base.Next(minValue, maxValue);
            }
        }

        // J22 a bug's spray from the start tile, touching the border wall at z = 200: the probe's walk back leaves
        // the maze through the wall and the spray makes no growth (it walked on for ever)
        [Fact]
        public void ASprayWhoseWalkBackLeavesTheMazeEndsWithNoGrowth()
        {
            using (GameRun run = GameRun.Start())
            {
                run.StartLevel();
                Paused(run, () =>
                {
                    // the seed is put down first: while it is carried, every frame moves the probe the spray uses
                    Biohazard.GetGrowths()[0].DropTransportHere(Ship.Translation, Vector3.Down);
                    // Gives the game thread time to see the seed dropped before the probe is used.
                    Thread.Sleep(100);
                    Random random = GameGlobals.g_Random;
                    // The global random is swapped for the spray only and put back before the
                    // asserts.
                    GameGlobals.g_Random = new Draws(906, -422, 11);
                    Vector3 direction;
                    // Runs on a task so that a walk which never ends fails after 10 s instead of
                    // hanging the test.
                    Task<bool> spray = Task.Run(() => Biohazard.CreateGrowth(out direction, new Vector3(562.36f, 97.64f, 202.97f)));
                    // Returns false on timeout; the task itself keeps running.
                    bool ended = spray.Wait(10000);
                    GameGlobals.g_Random = random;
                    Assert.True(ended, "the spray's probe never stopped walking");
                    // Result is read only after the task is known to have ended, since it would
                    // block otherwise.
                    Assert.False(spray.Result);
                });
            }
        }

        // J21 repair, J14 plant the seed, J15 hatch it, J18 burn the hive
        [Fact]
        public void TheSeedFlownIntoAWallIsPlantedHatchedIntoAHiveAndBurnt()
        {
            using (GameRun run = GameRun.Start())
            {
                run.StartLevel();
                Growth seed = Biohazard.GetGrowths()[0];
                Assert.True(Biohazard.IsPlayerTransportingGrowth());

                // damaged, the ship is repaired beside the machine (put on tile (1,3) to save the flight there)
                Paused(run, () =>
                {
                    Ship.Damage = 0.5f;
                    // Tiles are 400 apart, so (400, 1200) is tile (1,3), just as (400, 400) is
                    // (1,1).
                    Ship.Translation = new Vector3(400, 100, 1200);
                });
                // Below 0.49 proves the repair began, not just that the machine was found.
                run.WaitUntil(() => Ship.GetRapairingMachine() == Biohazard.GetMachines()[0] && Ship.Damage < 0.49f, 2000);

                // the seed on the nose touches the wall ahead first and is planted on it
                Hold(run, "RightTrigger", () => !Biohazard.IsPlayerTransportingGrowth(), 3000);
                Assert.Equal(1, Biohazard.GetInfestationLevel(1, 3));
                Assert.InRange(seed.Translation.Z, 1370.0f, 1400.0f);

                // grown for a while, five of its instances caught by the hatch ray hatch a hive (+75)
                Paused(run, () => Age(seed, 20000));
                Hold(run, "Y", () =>
                {
                    GrowthRenderData data = (GrowthRenderData)seed.GetActiveRenderDataClone();
                    return data.hatchingScale.Take(data.activeInstances - 1).Count(s => s > 1.0f) >= 5;
                }, 5000);
                Paused(run, () => Age(seed, 8000));
                // 75 is the score of the hatched hive alone.
                Assert.Equal(75, Stats.levelScore);
                Hive hive = Array.Find(Biohazard.GetHives(), h => h.IsActive());

                // the flamethrower lights both eyes: 5 s later the hive is dead (+500)
                run.Send("RightShoulder*20");
                Paused(run, () => Age(hive, 5000));
                Assert.True(hive.IsDead());
                // 75 for the hatch plus 500 for the hive.
                Assert.Equal(575, Stats.levelScore);
            }
        }

        // J22 machines fed by growths, J16 wither, J24 level won and continued, J20 gates from level 4.
        // The quickest win the rules allow: three live growths by the machine and no hive or bug; in play
        // bugs spray them over minutes, so the test puts them where a spray would
        [Fact]
        public void GrowthsPowerTheMachineUntilWitheredAndAFullMachineWinsTheLevel()
        {
            using (GameRun run = GameRun.Start())
            {
                run.StartLevel();
                GameRaceTrack.MazeInfo[,] maze = GameGlobals.g_Track.GetMazeData();
                // Level 1 has no gates; a nonzero m_Gate marks one.
                Assert.DoesNotContain(maze.Cast<GameRaceTrack.MazeInfo>(), t => t.m_Gate != 0);

                // a growth on the centre wall, in reach of the machine and of the ship's ray: the machine runs at 33 %
                Growth growth = null;
                // Assigned inside the action, which runs before Paused returns, so the next lines
                // see the growth.
                Paused(run, () => Age(growth = Spray(1, new Vector3(595, 100, 650), Vector3.Left), 20000));
                run.WaitUntil(() => Stats.machinesPercent == 33, 2000);

                // the wither ray kills its instances: past half dead it withers (+50) and feeds the machine no more
                Hold(run, "X", growth.IsWithering, 4000);
                Assert.Equal(50, Stats.levelScore);
                // The withered growth no longer feeds the machine, so it drops from 33 to 0.
                run.WaitUntil(() => Stats.machinesPercent == 0, 2000);

                // three more by the machine: at 100 %, with no hive or bug, the level is won
                Paused(run, () =>
                {
                    for (int i = 2; i < 5; i++)
                    {
                        // Three growths at x = 700, 800 and 900, all at z = 1005, facing +Z.
                        Spray(i, new Vector3(100 * i + 500, 100, 1005), Vector3.Backward);
                    }
                });
                run.WaitForLine("Level 1 Complete", 3000);
                run.WaitForLine("1 Machine running at full effectiveness");
                run.WaitForLine("Level Score: 1050");
                Assert.Equal(2, GameGlobals.g_GameStatus.Level);

                // continued, here to level 4 (standing in for levels 2 and 3), the first with gates
                GameGlobals.g_GameStatus.Level = 4;
                run.Send("A");
                run.WaitForLine("Level: 4", 3000);
                run.WaitUntil(() => GameGlobals.g_GameStatus.GetCurrentStatus() == GameStatus.StatusType.Cleaning, 3000);

                // flown near the gate on (1,3) (facing down the corridor ahead), a left stick click closes it, another opens it
                maze = GameGlobals.g_Track.GetMazeData();
                Assert.Equal(3, maze[1, 3].m_Gate);
                Hold(run, "RightTrigger", () => Ship.Translation.Z > 650.0f, 3000);
                run.Send("LeftStick");
                // Closing sets 0xF0 over the direction 3 and opening clears it back to 3.
                run.WaitUntil(() => maze[1, 3].m_Gate == 0xF3, 1000);
                // An empty frame between the two clicks.
                run.Send("");
                run.Send("LeftStick");
                run.WaitUntil(() => maze[1, 3].m_Gate == 3, 1000);
            }
        }
    }
}
