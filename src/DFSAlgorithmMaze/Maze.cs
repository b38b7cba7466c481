/*
 * Builds a square maze by randomized depth-first search over a kDimension-by-kDimension grid of
 * cells and exports it as a grid of solid and open blocks. The constructor creates the cells,
 * starts at cell (0,0) and runs Generate. Generate carves from the current cell into a random
 * neighbour that still has all its walls, pushing the current cell on a stack, and pops back to an
 * earlier cell at dead ends. It stops once every cell has been visited. GetBlockData then turns
 * each cell's walls into blocks on a (2n+1)-square grid.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace DFSAlgorithmMaze
{
	public class Maze
	{
		private int kDimension;
        private Cell[,] Cells;
        /// <summary>
        /// The cells along the current carving path, popped to backtrack.
        /// </summary>
        private Stack CellStack;
		private int VisitedCells;
		private int TotalCells;
		private Cell CurrentCell;
		
        public bool[,] GetBlockData()
        {
            // For n = 3 the grid is 7x7. Cell (i,j) has its interior at block (2i+1, 2j+1), which
            // is never set and so stays open. Walls lie on the even rows and columns.
            bool[,] mazeOutput = new bool[kDimension*2+1, kDimension*2+1];
            for (int i=0; i<kDimension; i++)
                for (int j = 0; j < kDimension; j++)
                {
                    Cell cellData = Cells[i, j];
                    // Walls[0] fills column 2j, Walls[1] fills row 2i, Walls[2] fills column 2j+2
                    // and Walls[3] fills row 2i+2, each spanning three blocks. Neighbouring cells
                    // share edge blocks, so a block is solid if either cell keeps that wall.
                    if (cellData.Walls[0] != 0)
                    {
                        mazeOutput[i*2, j*2] = true;
                        mazeOutput[i*2+1, j*2] = true;
                        mazeOutput[i*2+2, j*2] = true;
                    }
                    if (cellData.Walls[1] != 0)
                    {
                        mazeOutput[i*2, j*2] = true;
                        mazeOutput[i*2, j*2 + 1] = true;
                        mazeOutput[i*2, j*2 + 2] = true;
                    }
                    if (cellData.Walls[2] != 0)
                    {
                        mazeOutput[i*2, j*2 + 2] = true;
                        mazeOutput[i*2 + 1, j*2 + 2] = true;
                        mazeOutput[i*2 + 2, j*2 + 2] = true;
                    }
                    if (cellData.Walls[3] != 0)
                    {
                        mazeOutput[i*2 + 2, j*2] = true;
                        mazeOutput[i*2 + 2, j*2 + 1] = true;
                        mazeOutput[i*2 + 2, j*2 + 2] = true;
                    }

               }
            return mazeOutput;
        }

        public Maze(int dimension)
		{
            CellStack = new Stack();
			
            kDimension = dimension;
			// Starts at 1 because the start cell (0,0) counts as visited before any carving.
			VisitedCells = 1;
			TotalCells = kDimension * kDimension;
			
			Cells = new Cell[kDimension, kDimension];

			TotalCells = kDimension * kDimension;

            for (int row_idx = 0; row_idx < kDimension; row_idx++)
            {
                for (int col_idx = 0; col_idx < kDimension; col_idx++)
                {
                    Cells[row_idx, col_idx] = new Cell();
                    Cells[row_idx, col_idx].Row = row_idx;
                    Cells[row_idx, col_idx].Column = col_idx;
                }
            }

            CurrentCell  = Cells[0, 0];
			VisitedCells = 1;
            
            CellStack.Clear();

            Generate();
		}


        
		private void Generate()
		{
			// Every carve visits exactly one new cell, so the loop ends after n*n - 1 carves plus
			// any backtracking pops.
			while (VisitedCells < TotalCells) {
				List<Cell> TheNeighborsWithUnvisited = GetNeighborsWithWalls(CurrentCell);
				
				if (TheNeighborsWithUnvisited.Count > 0) {
                    // The upper bound is exclusive, so any of the candidates can be picked.
                    int randomPick = MazeRace.GameGlobals.g_Random.Next(0, TheNeighborsWithUnvisited.Count);
					Cell chosenNeighbor = TheNeighborsWithUnvisited[randomPick];
					
					CurrentCell.KnockDownWall(chosenNeighbor);
					CellStack.Push(CurrentCell);
					CurrentCell = chosenNeighbor;
					VisitedCells = VisitedCells + 1;
				} else {
					// A dead end: return to the previous cell on the path and try its neighbours.
					CurrentCell = (Cell)CellStack.Pop();
				}
			}
			
		}
		

        private List<Cell> GetNeighborsWithWalls(Cell aCell)
		{
			
			List<Cell> TheNeigbhors = new List<Cell>();

			// Offsets from -1 to 1 on both axes. The IsPureDiagonal test drops the four diagonals
			// and the zero offset, leaving only the four orthogonal neighbours that are inside the
			// grid.
			for (int row_idx = -1; row_idx <= 1; row_idx++)
            {
                for (int col_idx = -1; col_idx <= 1; col_idx++)
                {
                    #region Bounds and adjacent checking code

					bool OffLeftSide = (aCell.Row + row_idx >= kDimension);
					bool OffRightSide = (aCell.Row + row_idx < 0);
					bool OffBottom = (aCell.Column + col_idx < 0);
					bool OffTop = (aCell.Column + col_idx >= kDimension);
					
					bool IsPureDiagonal = ((row_idx == col_idx) || (row_idx == -col_idx));
					
					#endregion
                    if (!OffLeftSide && !OffRightSide && !OffBottom && !OffTop)
                    {
                        if (!IsPureDiagonal)
                        {
                            if (row_idx != col_idx)
                            {
                                Cell neighbor = Cells[aCell.Row + row_idx, aCell.Column + col_idx];
                                // A cell with all walls intact has not been carved into yet, so it
                                // counts as unvisited.
                                if (neighbor.HasAllWalls())
                                {
                                    TheNeigbhors.Add(neighbor);
                                }
                            }
                        }
                    }
                }
            }

			return TheNeigbhors;
		}
		
	}
}
