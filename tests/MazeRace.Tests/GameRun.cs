using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

// the game is static state: one game at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MazeRace.Tests
{
    // Runs the whole game as a player does: button lines in on standard input, screen text out
    public sealed class GameRun : IDisposable
    {
        // standard input that waits for the lines a test sends
        private class LineReader : TextReader
        {
            public BlockingCollection<string> m_Lines = new BlockingCollection<string>();

            // the end of input once the run is over
            public override string ReadLine()
            {
                string line;
                // TryTake waits without limit; once adding is complete and the queue is empty it
                // returns false, and the game reads null as end of input.
                return m_Lines.TryTake(out line, Timeout.Infinite) ? line : null;
            }
        }

        private readonly LineReader m_Input = new LineReader();
        private readonly StringBuilder m_Output = new StringBuilder();
        private TextWriter m_Writer;
        private Thread m_GameThread;
        private Exception m_GameException;

        public static GameRun Start()
        {
            GameRun run = new GameRun();
            Console.SetIn(run.m_Input);
            // Game-thread writes and test-thread reads of Output serialize on this writer's own
            // lock.
            run.m_Writer = TextWriter.Synchronized(new StringWriter(run.m_Output));
            Console.SetOut(run.m_Writer);
            run.m_GameThread = new Thread(run.RunGame);
            run.m_GameThread.Start();
            return run;
        }

        private void RunGame()
        {
            try
            {
                using (MazeRaceGame game = new MazeRaceGame())
                {
                    game.Run();
                }
            }
            catch (Exception e)
            {
                // Kept for the test thread, which rethrows it; an exception left unhandled on this
                // thread would end the whole test process.
                m_GameException = e;
            }
        }

        public string Output
        {
            // the synchronized writer locks itself while it writes
            get { lock (m_Writer) { return m_Output.ToString(); } }
        }

        public bool HasExited
        {
            get { return !m_GameThread.IsAlive; }
        }

        public void Send(string line)
        {
            m_Input.m_Lines.Add(line);
        }

        public void WaitUntil(Func<bool> condition, int timeoutMs = 30000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                // Checked on every poll, so a crashed game fails at once instead of waiting out
                // the timeout.
                if (m_GameException != null)
                    throw new Exception("The game failed", m_GameException);
                if (DateTime.UtcNow > end)
                    throw new TimeoutException("Waited in vain; the screen showed:\n" + Tail());
                Thread.Sleep(20);
            }
        }

        public void WaitForLine(string text, int timeoutMs = 30000)
        {
            // Only a whole line equal to text counts, and the whole output is searched, so a line
            // printed earlier satisfies it at once.
            WaitUntil(() => Array.IndexOf(Output.Split('\n'), text) >= 0, timeoutMs);
        }

        // skips the story and wakes the title screen, which hides the menu until a button is touched
        public void ShowMainMenu()
        {
            WaitForLine("Press START to skip");
            Send("Start");
            Send("*10");
            Send("B");
            WaitForLine("Start Game");
        }

        // from the start of the game to a level at difficulty 1; returns when the player flies
        public void StartLevel()
        {
            ShowMainMenu();
            Send("A");
            WaitForLine("Difficulty: 1 (Tutorial)");
            Send("A");
            WaitUntil(() => GameGlobals.g_GameStatus.GetCurrentStatus() == GameStatus.StatusType.Cleaning);
        }

        private string Tail()
        {
            string output = Output;
            // Only the last 2000 characters, to keep the timeout message readable.
            return output.Length > 2000 ? output.Substring(output.Length - 2000) : output;
        }

        public void Dispose()
        {
            // The flag ends the game loop; the join gives it up to 20 s.
            GameGlobals.g_bExitGame = true;
            m_GameThread.Join(20000);
            // A ReadLine still waiting now returns null instead of blocking forever.
            m_Input.m_Lines.CompleteAdding();
            // Later writes go to the real console, not this run's buffer.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            // A game failure fails the test even when its body passed.
            if (m_GameException != null)
                throw new Exception("The game failed", m_GameException);
        }
    }
}
