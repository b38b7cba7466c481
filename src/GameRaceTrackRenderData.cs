/*
 * Holds the per-cell maze state that the render thread reads, as a grid of MazeInfo cells indexed
 * by x and z. Clone copies every cell field into the copy produced by the base class, except
 * visibility, which it resets to hidden so that each cloned frame starts with no tile visible.
 */
namespace MazeRace
{
    using System;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Storage;
    using MazeRace.Utilities;
    using MazeRace.Biohazard;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Audio;

    public class GameRaceTrackRenderData : GameEntityRenderData
    {

        public class MazeInfo
        {
            public bool bIsWall;
            public bool bContainsAmbient;
            public bool bContainsBug;
            public bool bContainsHive;
            public float machineStatus;
            public int modelIndex;
            public int ceilingIndex;
            public int gate;
            public float yRotation;
            public bool bVisible;
        }

        /// <summary>
        /// Indexed [x, z] by tile; Hive reads bVisible at its stored tile position.
        /// </summary>
        public MazeInfo[,] mazeData;

        public GameRaceTrackRenderData()
        {
        }

        public GameRaceTrackRenderData(Type renderDataType)
            : base(renderDataType)
        {
        }

        //*********************************************************************
        //
        override public IRenderData Clone()
        {
            // The loop below writes into the clone's existing MazeInfo objects, so the clone's
            // mazeData must already hold non-null entries covering at least this grid's
            // dimensions.
            GameRaceTrackRenderData clone = (GameRaceTrackRenderData)base.Clone();
            int iX = mazeData.GetLength(0);
            int iZ = mazeData.GetLength(1);

            for (int x = 0; x < iX; ++x)
            {
                for (int z = 0; z < iZ; ++z)
                {
                    clone.mazeData[x, z].bIsWall = mazeData[x, z].bIsWall;
                    clone.mazeData[x, z].bContainsAmbient = mazeData[x, z].bContainsAmbient;
                    clone.mazeData[x, z].bContainsBug = mazeData[x, z].bContainsBug;
                    clone.mazeData[x, z].bContainsHive = mazeData[x, z].bContainsHive;
                    clone.mazeData[x, z].machineStatus = mazeData[x, z].machineStatus;
                    clone.mazeData[x, z].modelIndex = mazeData[x, z].modelIndex;
                    clone.mazeData[x, z].ceilingIndex = mazeData[x, z].ceilingIndex;
                    clone.mazeData[x, z].gate = mazeData[x, z].gate;
                    clone.mazeData[x, z].yRotation = mazeData[x, z].yRotation;
                    // Visibility is not copied. Every cell in the clone starts hidden and must be
                    // marked visible again before anything checks it, such as Hive.ThreadDraw.
                    clone.mazeData[x, z].bVisible = false;
                }
            }

            return clone;
        }
    }
}
