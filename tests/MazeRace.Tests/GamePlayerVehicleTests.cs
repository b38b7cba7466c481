using System;
using System.Threading;
using Microsoft.Xna.Framework;
using MazeRace.Biohazard;
using Xunit;

namespace MazeRace.Tests
{
    // The player's ship as flown with the pad (level 1 of sequence 1: the ship starts at (400,100,400) heading +Z)
    public class GamePlayerVehicleTests
    {
        // true if the condition held at some moment within the time
        private static bool Seen(Func<bool> condition, int ms)
        {
            // False only if the condition never held in the time, so Assert.False(Seen(...))
            // proves something never happened.
            for (DateTime end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(10))
            {
                if (condition())
                    return true;
            }
            return false;
        }

        private static GamePlayerVehicle Ship
        {
            get { return GameGlobals.g_World.GetPlayerVehicle(); }
        }

        [Fact]
        public void ThrustFliesTheShipOnlyWhileTheLevelRuns()
        {
            using (GameRun run = GameRun.Start())
            {
                // in the menu the triggers do nothing
                run.ShowMainMenu();
                Vector3 start = Ship.Translation;
                run.Send("RightTrigger*30");
                Assert.False(Seen(() => Ship.Translation != start, 700));

                // in flight the ship speeds up forwards and the dashboard shows it
                run.StartLevel();
                start = Ship.Translation;
                // At the start the heading is +Z, which is the transform's Backward.
                Vector3 heading = Ship.Transform.Backward;
                run.Send("RightTrigger*60");
                run.WaitUntil(() => Vector3.Dot(Ship.Translation - start, heading) > 50.0f, 3000);
                GameDashboardRenderData dashboard = (GameDashboardRenderData)GameGlobals.g_World.GetDashboard().GetActiveRenderDataClone();
                Assert.True(dashboard.dashdata.speed > 0.1f);

                // the right stick click switches to the third-person camera, whose HUD labels the gauges
                run.Send("RightStick");
                run.WaitForLine("Damage", 3000);

                // paused, it holds still
                run.Send("Start");
                run.WaitUntil(() => GameGlobals.g_GameStatus.GetCurrentStatus() == GameStatus.StatusType.Paused, 3000);
                start = Ship.Translation;
                run.Send("RightTrigger*30");
                Assert.False(Seen(() => Ship.Translation != start, 700));
            }
        }

        [Fact]
        public void CrashIntoAWallBouncesTheShipBackAndDamagesIt()
        {
            using (GameRun run = GameRun.Start())
            {
                run.StartLevel();
                Vector3 start = Ship.Translation;
                // Transform.Forward is the reverse direction here (-Z at the start).
                Vector3 back = Ship.Transform.Forward;

                // reverse into the outer wall, whose box begins 200 behind the start
                run.Send("LeftTrigger*150");
                float closest = 0.0f;
                // Never reaching 200 shows the wall box stops the ship.
                Assert.False(Seen(() =>
                {
                    closest = Math.Max(closest, Vector3.Dot(Ship.Translation - start, back));
                    return closest >= 200.0f;
                }, 3000));
                // It still came within 50 of the wall, so it did reverse into it.
                Assert.True(closest > 150.0f);
                Assert.True(Ship.Damage > 0.0f);

                // let go: the last bounce carries it away from the wall
                run.WaitUntil(() => Vector3.Dot(Ship.Translation - start, back) < closest - 10.0f, 3000);

                // damage above 1 ends the game
                Ship.Damage = 1.5f;
                run.WaitForLine("Vehicle destroyed", 3000);
            }
        }

        [Fact]
        public void SprayHeldOnABugInRangeShootsItDownAndScores()
        {
            using (GameRun run = GameRun.Start())
            {
                run.StartLevel();

                // a bug hovering still 120 ahead of the ship
                Bug bug = GameGlobals.g_BiohazardMgr.GetBugs()[0];
                bug.SetHive(GameGlobals.g_BiohazardMgr.GetHives()[0]);
                // 120 along the ship's heading.
                bug.Translation = Ship.Translation + Ship.Transform.Backward * 120.0f;
                bug.SetStartingLocation(bug.Translation);
                bug.Difficulty = 0.0f;
                bug.Active = true;

                run.Send("A*60");
                run.WaitUntil(() => GameGlobals.g_GameStatus.GetRunningGameStats().destroyedBugs == 1, 3000);
                // 300 for the one bug.
                Assert.Equal(300, GameGlobals.g_GameStatus.GetRunningGameStats().levelScore);
                // From a hover height near 100, it falls once shot down.
                run.WaitUntil(() => bug.Translation.Y < 90.0f, 3000);

                // once it is destroyed, hits score no more
                bug.Destroy();
                // A hit after Destroy must not count the bug a second time.
                bug.TakeDamage(1.0f);
                Assert.Equal(1, GameGlobals.g_GameStatus.GetRunningGameStats().destroyedBugs);
            }
        }

        [Fact]
        public void BoostFromLevelTwoDrainsTheReserveAndTheBombComesAtLevelThree()
        {
            using (GameRun run = GameRun.Start())
            {
                run.StartLevel();
                PlayerEquipment equipment = GameGlobals.g_World.GetPlayerEquipment();
                Func<bool> bombOn = () => ((PlayerEquipmentRenderData)equipment.GetActiveRenderDataClone()).bombOn;

                // level 1: neither, even with a full reserve
                Ship.Boost = 1.0f;
                // Both buttons are held for 30 frames.
                run.Send("LeftShoulder B*30");
                Assert.False(Seen(bombOn, 700));
                // Exactly 1.0: on level 1, boost spends nothing.
                Assert.Equal(1.0f, Ship.Boost);

                // level 2: boost spends the reserve, still no bomb
                GameGlobals.g_GameStatus.Level = 2;
                run.Send("LeftShoulder B*30");
                Assert.False(Seen(bombOn, 700));
                Assert.True(Ship.Boost < 0.95f);

                // level 3: the bomb
                GameGlobals.g_GameStatus.Level = 3;
                run.Send("B");
                run.WaitUntil(bombOn, 2000);
            }
        }
    }
}
