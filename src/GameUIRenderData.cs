/*
 * Carries the UI state a renderer needs: status, screen type, difficulty, mode, sequence and game
 * stats, copied field by field in Clone.
 */
using System;

namespace MazeRace
{
    public class GameUIRenderData : GameEntityRenderData
    {
        #region Public Members
        public GameStatus.StatusType gameStatus;
        public GameUI.UIType uiType;
        public int difficulty;
        public int gameMode;
        public int sequence;
        public GameStatus.RunningGameStats activeGameStats;
        public GameStatus.LastLevelStats lastLevelStats;
        #endregion

        #region Base Class Overrides
        public GameUIRenderData() : base() {}
        public GameUIRenderData(Type renderDataType) : base(renderDataType) { }

        override public IRenderData Clone()
        {
            // Copies each field after the base clone; a field added to this class must also be
            // added here, or clones will lose it.
            GameUIRenderData newData = (GameUIRenderData)base.Clone();
            newData.gameStatus = this.gameStatus;
            newData.uiType = this.uiType;
            newData.difficulty = this.difficulty;
            newData.gameMode = this.gameMode;
            newData.sequence = this.sequence;
            newData.activeGameStats = this.activeGameStats;
            newData.lastLevelStats = this.lastLevelStats;
            return newData;
        }
        #endregion
    }
}
