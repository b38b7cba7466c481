using System;

namespace MazeRace
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            using (MazeRaceGame game = new MazeRaceGame())
            {
                game.Run();
            }
        }
    }
}
