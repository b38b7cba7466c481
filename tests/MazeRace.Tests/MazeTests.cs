/*
 * Checks the depth-first maze generator, which draws from the shared global random. A size-7 maze
 * must be a (2n+1)-square block grid with a solid border. A flood fill from block (1,1) must reach
 * every open block, and those must number 2n²−1, which a loop-free tree of n² cells has. The grid
 * must repeat for the same seed and change for another.
 */
using System;
using System.Collections.Generic;
using DFSAlgorithmMaze;
using Xunit;

namespace MazeRace.Tests
{
    public class MazeTests
    {
        /// <summary>
        /// The global random must be reseeded before the constructor runs, or the same seed would
        /// not give the same grid.
        /// </summary>
        private static bool[,] NewMaze(int seed, int size)
        {
            GameGlobals.g_Random = new Random(seed);
            return new Maze(size).GetBlockData();
        }

        [Fact]
        public void NewMazeIsPerfectAndRepeatsForTheSameSeed()
        {
            const int size = 7;
            bool[,] walls = NewMaze(1001, size);
            int dim = size * 2 + 1;
            Assert.Equal(dim, walls.GetLength(0));

            for (int i = 0; i < dim; i++)
            {
                Assert.True(walls[i, 0] && walls[i, dim - 1] && walls[0, i] && walls[dim - 1, i]);
            }

            // flood from the start tile: every open block is reached, and a tree of n*n cells
            // joined by n*n-1 knocked walls has exactly 2*n*n-1 open blocks (no loops)
            bool[,] seen = new bool[dim, dim];
            Stack<int[]> todo = new Stack<int[]>();
            todo.Push(new int[] { 1, 1 });
            int reached = 0;
            while (todo.Count > 0)
            {
                int[] p = todo.Pop();
                // The solid border stops the flood before any neighbour index leaves the array.
                if (walls[p[0], p[1]] || seen[p[0], p[1]])
                    continue;
                seen[p[0], p[1]] = true;
                reached++;
                todo.Push(new int[] { p[0] + 1, p[1] });
                todo.Push(new int[] { p[0] - 1, p[1] });
                todo.Push(new int[] { p[0], p[1] + 1 });
                todo.Push(new int[] { p[0], p[1] - 1 });
            }
            int open = 0;
            foreach (bool wall in walls)
                open += wall ? 0 : 1;
            Assert.Equal(open, reached);
            // For size 7 this is 2*49-1 = 97 open blocks.
            Assert.Equal(2 * size * size - 1, open);

            Assert.Equal(walls, NewMaze(1001, size));
            Assert.NotEqual(walls, NewMaze(1002, size));
        }
    }
}
