using System.IO;
using System.Text.RegularExpressions;
using MazeRace.Biohazard;
using Xunit;

namespace MazeRace.Tests
{
    // The menus, picture pages, HUD and high-score entry as the player walks them with the pad
    public class GameUITests
    {
        private static GameUI.UIType Ui
        {
            get { return ((GameUIRenderData)GameGlobals.g_GameUI.GetActiveRenderDataClone()).uiType; }
        }

        private static GameStatus.StatusType Status
        {
            get { return GameGlobals.g_GameStatus.GetCurrentStatus(); }
        }

        // presses and releases a button the given number of times
        private static void Press(GameRun run, string button, int times = 1)
        {
            for (int i = 0; i < times; i++)
            {
                run.Send(button);
                // The empty line is the release, so the next send counts as a new press.
                run.Send("");
            }
        }

        // waits for screen lines in a row, printed after the mark
        private static void WaitForLines(GameRun run, int mark, string lines)
        {
            // Text before mark is ignored; the newlines on both sides require whole lines.
            run.WaitUntil(() => run.Output.IndexOf("\n" + lines + "\n", mark) >= 0, 5000);
        }

        [Fact]
        public void MainMenuPicturePagesCreditsAndReplayIntro()
        {
            using (GameRun run = GameRun.Start())
            {
                run.ShowMainMenu();

                // Instructions: eight pages, X turns one back, A on the last returns to the main menu
                Press(run, "DPadDown");
                Press(run, "A");
                run.WaitUntil(() => Ui == GameUI.UIType.Instructions);
                // Seven presses reach page 8, X goes back to 7, and two more A presses reach 8 and
                // then leave.
                Press(run, "A", 7);
                Press(run, "X");
                Press(run, "A", 2);
                run.WaitUntil(() => Ui == GameUI.UIType.MainMenu);

                // Story: five pages (leaving a page puts the cursor back on the first entry)
                Press(run, "DPadDown", 3);
                Press(run, "A");
                run.WaitUntil(() => Ui == GameUI.UIType.Story);
                Press(run, "A", 5);
                run.WaitUntil(() => Ui == GameUI.UIType.MainMenu);

                // Credits, left with B
                Press(run, "DPadDown", 5);
                Press(run, "A");
                WaitForLines(run, 0, "Credits\nprogramming, design and music by TOBIAS RENWICK\n" +
                    "additional code from MICROSOFT'S XNA SAMPLES and ZIGGYWARE\n \nIntro narrated by Nora Castellan\n" +
                    "tatum ship based on high poly model by ORBISMODEL\nmaze textures and machine models by DEXSOFT\n" +
                    "skyboxes by VELLIAN ~ dragonfly by ROB TENNANT\norganic textures by LIAM DORSETT ~ drone by 3DRT\n" +
                    "All other graphics content by TOBIAS RENWICK\n \ntesting BRUNO, FELIX and\n" +
                    "the XNA CREATORS CLUB COMMUNITY\nPUSH BUTTON TO RETURN TO MENU");
                Press(run, "B");
                run.WaitUntil(() => Ui == GameUI.UIType.MainMenu);

                // Replay Intro runs the story again until Start skips it
                int mark = run.Output.Length;
                Press(run, "DPadDown", 2);
                Press(run, "A");
                WaitForLines(run, mark, "Press START to skip");
                Assert.True(GameGlobals.g_GameObject.IsLoadingStoryInProgress());
                Press(run, "Start");
                run.WaitUntil(() => !GameGlobals.g_GameObject.IsLoadingStoryInProgress() && Status == GameStatus.StatusType.Menu, 5000);
            }
        }

        [Fact]
        public void GameMenuSetsModeDifficultyAndSequenceThenTheLevelCountsDownAndShowsTheLcd()
        {
            using (GameRun run = GameRun.Start())
            {
                run.ShowMainMenu();
                Press(run, "A");
                WaitForLines(run, 0, "Start\nGame Mode: Fixed Sequence\nDifficulty: 1 (Tutorial)\nSequence Number 1 of 100\n" +
                    "in SEQUENCE game mode, the same level layout can be played repeatedly");

                // Random mode drops the sequence number; back to Fixed
                int mark = run.Output.Length;
                Press(run, "DPadDown");
                Press(run, "DPadRight");
                WaitForLines(run, mark, "Start\nGame Mode: Random\nDifficulty: 1 (Tutorial)\nin SEQUENCE game mode, the same level layout can be played repeatedly");
                Press(run, "DPadLeft");

                // difficulty 2; the sequence number wraps from 1 to 100
                Press(run, "DPadDown");
                Press(run, "DPadRight");
                Press(run, "DPadDown");
                Press(run, "DPadLeft");
                WaitForLines(run, mark, "Start\nGame Mode: Fixed Sequence\nDifficulty: 2\nSequence Number 100 of 100");

                // Start (the cursor wraps to it): the level's number during the countdown, then the cockpit LCD
                Press(run, "DPadDown");
                Press(run, "A");
                run.WaitForLine("Level: 1", 5000);
                // Checks that the game state took the values, not just the menu text.
                Assert.Equal(100, GameGlobals.g_GameStatus.SequenceNumber);
                Assert.Equal(2, GameGlobals.g_GameStatus.Difficulty);
                run.WaitUntil(() => Status == GameStatus.StatusType.Cleaning, 3000);
                mark = run.Output.Length;
                // The alternation accepts either last LCD line, since the LCD switches between
                // score and level every 5 s.
                run.WaitUntil(() => Regex.IsMatch(run.Output.Substring(mark),
                    "\n1 Machines at 0%\nInfestation: 0/0%\nHives: 0 Bugs: 0\n(Score: 0|Level/Diff: 1/2)\n"), 5000);
            }
        }

        [Fact]
        public void PauseMenuThenEndGameWithAScoreAsksForANameSavesItAndListsIt()
        {
            string file = Path.Combine("SavedGames", "Contagion", "highscores.sav");
            // With no old scores this run places 1st.
            if (File.Exists(file))
                File.Delete(file);

            using (GameRun run = GameRun.Start())
            {
                run.StartLevel();

                // spray down a bug hovering ahead: +300 on the LCD
                GamePlayerVehicle ship = GameGlobals.g_World.GetPlayerVehicle();
                Bug bug = GameGlobals.g_BiohazardMgr.GetBugs()[0];
                bug.SetHive(GameGlobals.g_BiohazardMgr.GetHives()[0]);
                // 120 units along the ship's Backward vector.
                bug.Translation = ship.Translation + ship.Transform.Backward * 120.0f;
                bug.SetStartingLocation(bug.Translation);
                bug.Difficulty = 0.0f;
                bug.Active = true;
                run.Send("A*60");
                run.WaitForLine("Score: 300", 11000); // the LCD shows the score every other 5 s

                // pause; Resume plays on
                Press(run, "Start");
                WaitForLines(run, 0, "Resume\nEnd Game\nInstructions");
                Press(run, "A");
                run.WaitUntil(() => Status == GameStatus.StatusType.Cleaning, 3000);

                // pause again: Instructions, B returns to the pause menu (on Resume), then End Game
                Press(run, "Start");
                // Two downs from Resume reach Instructions.
                Press(run, "DPadDown", 2);
                Press(run, "A");
                run.WaitUntil(() => Ui == GameUI.UIType.Instructions, 3000);
                Press(run, "B");
                run.WaitUntil(() => Ui == GameUI.UIType.PauseMenu, 3000);
                // B left the cursor on Resume, so one down is End Game.
                Press(run, "DPadDown");
                Press(run, "A");
                WaitForLines(run, 0, "Game Over\nGame interrupted\nCreated Hives: 0\nDestroyed Hives: 0\nDestroyed Bugs: 1\n" +
                    "Infestations removed: 0\nCompletion Bonus: 0\nLevel Score: 300\nTotal Score: 300");

                // the top-10 keyboard asks for a name (no gamer signed in: "Name") and takes it; the list is saved
                WaitForLines(run, 0, "Top 10 Score\nCongratulations! You placed 1st in the top ten score list. Please enter your name:\nName");
                run.Send("Tester");
                run.WaitUntil(() => !GameGlobals.g_GameStatus.IsPlayerEnteringName(), 3000);
                using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
                {
                    // File layout as written: entry count, a double not checked here, then name
                    // and score of the entry.
                    Assert.Equal(1, reader.ReadInt32());
                    reader.ReadDouble();
                    Assert.Equal("Tester", reader.ReadString());
                    Assert.Equal(300, reader.ReadInt32());
                }

                // back to the main menu, whose Highscores table lists it
                Press(run, "A");
                run.WaitUntil(() => Ui == GameUI.UIType.MainMenu && Status == GameStatus.StatusType.Menu, 3000);
                Press(run, "DPadDown", 4);
                Press(run, "A");
                // Header cells, then the first row: rank, name, level/difficulty, score.
                WaitForLines(run, 0, "Top Scores\n\nRank\nName\nLvl/Diff\nScore\nDate\nTime\nMode\nSeq\n1\nTester\n1/1\n300");
                run.WaitForLine("High Score 300");
            }
            File.Delete(file);
        }
    }
}
