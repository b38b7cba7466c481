using System;
using Microsoft.Xna.Framework;

namespace MazeRace
{
    // Finds the way through the maze for the AI vehicles (ambients and bugs):
    // which tile to fly to next and which AI location of that tile to steer to
    public static class GameAINavigation
    {
        #region Tiles
        // the tile beside a tile in a cardinal direction
        private static GameRaceTrack.TilePosition GetNeighbour(GameRaceTrack.TilePosition tile, int direction)
        {
            // Only z and x change; there is no bounds check. A value outside the four cases
            // returns the tile unchanged.
            switch ((GameRaceTrack.CardinalDirection)direction)
            {
                case GameRaceTrack.CardinalDirection.Up:
                    tile.z++;
                    break;
                case GameRaceTrack.CardinalDirection.Right:
                    tile.x++;
                    break;
                case GameRaceTrack.CardinalDirection.Down:
                    tile.z--;
                    break;
                case GameRaceTrack.CardinalDirection.Left:
                    tile.x--;
                    break;
            }
            return tile;
        }

        // whether a gate value is a closed gate on the edge in a cardinal direction
        private static bool IsGateClosedTowards(int gate, int direction)
        {
            // The low four bits hold the direction plus one, so direction 2 matches a low nibble
            // of 3. A low nibble of 0 matches no direction.
            return GameGlobals.g_Track.IsGateClosed(gate) && (gate & 0x0F) == direction + 1;
        }

        /// <summary>
        /// Returns false for a tile that is not an edge neighbour, including the same tile.
        /// </summary>
        public static bool AreTilesSeperatedByClosedGate(int x0, int z0, int x1, int z1)
        {
            GameRaceTrack.MazeInfo[,] mazeData = GameGlobals.g_Track.GetMazeData();
            GameRaceTrack.TilePosition tile;
            tile.x = x0;
            tile.z = z0;

            // Only the neighbour in one of the four directions can match, so at most one edge is
            // tested.
            for (int dir = 0; dir < 4; dir++)
            {
                GameRaceTrack.TilePosition next = GetNeighbour(tile, dir);
                if (next.x == x1 && next.z == z1)
                {
                    // the gate may sit on either tile of the edge
                    return IsGateClosedTowards(mazeData[x0, z0].m_Gate, dir)
                        || IsGateClosedTowards(mazeData[x1, z1].m_Gate, (dir + 2) % 4);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the current tile when every neighbour is a wall, is blocked by a gate or holds
        /// the player.
        /// </summary>
        public static GameRaceTrack.TilePosition GetNextTile(Vector3 position, Vector3 direction, bool canPassClosedGates, bool avoidPlayer, ref bool ambientDirection)
        {
            GameRaceTrack.MazeInfo[,] mazeData = GameGlobals.g_Track.GetMazeData();
            GameRaceTrack.TilePosition tile, player;
            GameGlobals.g_Track.GetMazeIndicesFromLocation(out tile, position, false);

            // A wall tile has no way on. The nearest AI location lies in a surrounding tile.
            if (mazeData[tile.x, tile.z].m_IsWall)
            {
                // inside a wall (a bug at its hive): out to the tile of the nearest AI location
                GameGlobals.g_Track.GetMazeIndicesFromLocation(out tile, GetNearestAILocation(position).position, false);
                return tile;
            }

            // -1 matches no tile, so the player test below passes when avoidance is off.
            player.x = -1;
            player.z = -1;
            if (avoidPlayer)
            {
                GameGlobals.g_Track.GetMazeIndicesFromLocation(out player, GameGlobals.g_World.GetPlayerVehicle().Translation, false);
            }

            // the travel direction as a cardinal direction
            int forward;
            // A tie between |X| and |Z| goes to the Z axis. For example, (0.7, 0, -0.7) gives
            // Down.
            if (Math.Abs(direction.X) > Math.Abs(direction.Z))
                forward = (int)(direction.X > 0 ? GameRaceTrack.CardinalDirection.Right : GameRaceTrack.CardinalDirection.Left);
            else
                forward = (int)(direction.Z > 0 ? GameRaceTrack.CardinalDirection.Up : GameRaceTrack.CardinalDirection.Down);

            // now and then swap the preferred side, so ambients don't circle forever
            if (GameGlobals.g_Random.Next(8) == 0)
                ambientDirection = !ambientDirection;

            // the preferred side, straight on, the other side, and back only when nothing else is left
            int side = ambientDirection ? 1 : 3;
            // side is 1 or 3, so 4 - side is the other one. With forward 0 and side 1 the order is
            // 1, 0, 3, 2, and +2 is backwards.
            int[] turns = { side, 0, 4 - side, 2 };
            for (int i = 0; i < turns.Length; i++)
            {
                // The modulo keeps the sum in 0..3. This relies on +2 being the opposite
                // direction, as in AreTilesSeperatedByClosedGate.
                GameRaceTrack.TilePosition next = GetNeighbour(tile, (forward + turns[i]) % 4);
                if (!mazeData[next.x, next.z].m_IsWall
                    && (canPassClosedGates || !AreTilesSeperatedByClosedGate(tile.x, tile.z, next.x, next.z))
                    && (next.x != player.x || next.z != player.z))
                {
                    return next;
                }
            }
            return tile;
        }
        #endregion

        #region AI locations
        // the location of a list nearest to a position (entries only, if asked); null if there is none
        private static GameModelEntity.AILocationData GetNearest(GameModelEntity.AILocationData[] locations, Vector3 position, bool bEntriesOnly, GameModelEntity.AILocationData nearest)
        {
            // A strict < keeps the earlier of two equally near locations. Passing a non-null
            // nearest lets calls carry one result across several lists.
            foreach (GameModelEntity.AILocationData loc in locations)
            {
                if ((loc.bIsEntry || !bEntriesOnly)
                    && (nearest == null || (loc.position - position).Length() < (nearest.position - position).Length()))
                {
                    nearest = loc;
                }
            }
            return nearest;
        }

        public static GameModelEntity.AILocationData GetNearestAILocation(Vector3 position)
        {
            GameRaceTrack.MazeInfo[,] mazeData = GameGlobals.g_Track.GetMazeData();
            GameRaceTrack.TilePosition tile;
            GameGlobals.g_Track.GetMazeIndicesFromLocation(out tile, position, false);

            // the tile and its eight neighbours (walls have no AI locations)
            GameModelEntity.AILocationData nearest = null;
            // The range is clamped to the grid, so on an edge or corner fewer than nine tiles are
            // searched.
            for (int x = Math.Max(tile.x - 1, 0); x <= Math.Min(tile.x + 1, mazeData.GetLength(0) - 1); x++)
            {
                for (int z = Math.Max(tile.z - 1, 0); z <= Math.Min(tile.z + 1, mazeData.GetLength(1) - 1); z++)
                {
                    if (mazeData[x, z].m_AbsoluteAILocations != null)
                        nearest = GetNearest(mazeData[x, z].m_AbsoluteAILocations, position, false, nearest);
                }
            }
            // This is null when none of these tiles has AI locations.
            return nearest;
        }

        public static GameModelEntity.AILocationData GetNextLocation(out float radius, Vector3 fromPosition, GameRaceTrack.TilePosition tile)
        {
            GameModelEntity.AILocationData[] locations = GameGlobals.g_Track.GetMazeData()[tile.x, tile.z].m_AbsoluteAILocations;
            GameRaceTrack.TilePosition from;
            GameGlobals.g_Track.GetMazeIndicesFromLocation(out from, fromPosition, false);

            GameModelEntity.AILocationData next;
            if (locations == null)
            {
                // a wall tile has none
                next = GetNearestAILocation(fromPosition);
            }
            else if (from.x == tile.x && from.z == tile.z)
            {
                // staying in the tile: on along a connection of the nearest location
                next = GetNearest(locations, fromPosition, false, null);
                // A connection is an index into the same tile's location array.
                if (next.connections.Length > 0)
                    next = locations[next.connections[GameGlobals.g_Random.Next(next.connections.Length)]];
            }
            else
            {
                // entering the tile: the entry facing us
                next = GetNearest(locations, fromPosition, true, null);
                // This is used when the tile has no entry location.
                if (next == null)
                    next = GetNearest(locations, fromPosition, false, null);
            }

            // The radius is the mean of the X and Z scale. For example, 8 and 12 give 10.
            radius = (next.scale.X + next.scale.Z) / 2.0f;
            return next;
        }
        #endregion
    }
}
