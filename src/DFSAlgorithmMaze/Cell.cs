using System;

namespace DFSAlgorithmMaze
{
	public class Cell
	{
		// Walls: 0 = towards Column-1, 1 = towards Row-1, 2 = towards Column+1, 3 = towards Row+1
		public int[] Walls = new int[4] { 1, 1, 1, 1 };
		public int Row;
		public int Column;

		public bool HasAllWalls()
		{
			for (int i = 0; i < 4; i++)
			{
				if (Walls[i] == 0)
					return false;
			}
			return true;
		}

		public void KnockDownWall(Cell theCell)
		{
			// find the wall shared with the neighbour and remove it on both sides
			int wall;
			if (theCell.Row == Row)
				wall = theCell.Column < Column ? 0 : 2;
			else
				wall = theCell.Row < Row ? 1 : 3;

			Walls[wall] = 0;
			// (wall + 2) % 4 is the opposite side, so wall 0 pairs with 2 and 1 pairs with 3.
			theCell.Walls[(wall + 2) % 4] = 0;
		}
	}
}
