/*
 * Walks a whole session: the loading percentage and story skip, all seven main-menu entries, then
 * DPadUp from the first entry wraps to Exit Game and A ends the game thread.
 */
using System;
using Xunit;

namespace MazeRace.Tests
{
    public class StartTests
    {
        [Fact]
        public void StoryThenMainMenuThenExitGameEndsTheProgram()
        {
            using (GameRun run = GameRun.Start())
            {
                run.ShowMainMenu();
                Assert.Matches(@"(?s)\nLoading\.\.\. \d+%\n.*\nPress START to skip\n", run.Output);
                foreach (string entry in new string[] { "Start Game", "Instructions", "Replay Intro", "Story", "Highscores", "Credits", "Exit Game" })
                {
                    run.WaitForLine(entry);
                }

                // the cursor wraps from the first entry to the last
                run.Send("DPadUp");
                run.Send("*20");
                run.Send("A");
                // HasExited is true once the game thread has stopped; the default 30 s limit
                // applies.
                run.WaitUntil(() => run.HasExited);
            }
        }
    }
}
