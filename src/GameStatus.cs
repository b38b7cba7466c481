/*
 * Tracks the game's state machine and tuning for one player session. Each status change sets the
 * camera and control type, and entering Countdown calls StartLevel, which reseeds the shared
 * random generator, rebuilds the maze and resets the player. UpdateEntity then runs once per
 * frame: it advances the race clock, switches Countdown to Cleaning when the clock passes zero,
 * and recomputes hive, bug, infestation and machine statistics. When a level ends it snapshots the
 * running stats, returns to the menu, and on a loss ranks the total score and opens the keyboard
 * dialog whose callback inserts the highscore entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.GamerServices;
using MazeRace.Biohazard;

namespace MazeRace
{
	public class GameStatus : GameEntity
	{
		public enum StatusType
		{ Menu,
          Demo,
          Countdown,
          Cleaning,
		  Paused }

		public enum GameModeValues
		{ Sequence = 0,
		  Random = 1 }

		public enum ControlType
		{ MenuControl,
		  VehicleLook,
		  VehicleFull}

		// scoring data
		const int c_ScoreDestroyHive = 500;
		const int c_ScoreDestroyBug = 300;
		const int c_ScoreCreateHive = 75;
		const int c_ScoreRemoveInfestation = 50;
		const int c_ScoreLevelCompletion = 1000;

		// game setup values
		public const int c_MinMazeSize = 2;
		public const int c_MaxMazeSize = 15;
		public const int c_MinDifficulty = 1;
		public const int c_MaxDifficulty = 10;
		public const int c_MaxSequenceNumber = 100;
		public const int c_MaxRandomSeed = 10000;
		public const int c_MaxMachines = 10;

		public const float c_CountDown = 1f; // seconds

		/// <summary>
		/// Race clock in seconds; StartLevel sets it to -1 and UpdateEntity adds elapsed time, so
		/// values below zero mean the countdown is still running.
		/// </summary>
		float m_CurrRaceTime;
		
		const float c_TutorialMessageTime = 40000; // ms
		/// <summary>
		/// Counts down in milliseconds inside GetTutorialText; a negative value means the current
		/// tutorial page has timed out.
		/// </summary>
		float m_TutorialMessageTimer = 0;
		/// <summary>
		/// Stage of the tutorial sequence; StartLevel resets it to 0 and GetTutorialText moves it
		/// forward.
		/// </summary>
		int m_CurrTutorialText = 0;
        string m_LastTutorialPage;

		const float c_DefaultAmbientDifficulty = 0.25f;

        const float c_BugMinDifficulty = 0.5f;
        const float c_BugMaxDifficulty = 1f;

        const int c_MinBugSpawnTime = 5000; // ms
		const int c_MaxBugSpawnTime = 10000;

        const int c_SpawnAddPerDiffTime = 1000;

		const int c_MinSprayIntervalTime = 3000; // ms
        const int c_MaxSprayIntervalTime = 10000;

        const int c_SprayAddPerDiffTime = 1000;

        const float c_MinGrowthDistance = 250f;
		const float c_MaxGrowthDistance = 450f;

		const float c_BoostUseFactor = 0.3f; // 30 % boost usage per second
		const float c_MinBoostRestoreFactor = 0.03f; // 3 % boost restoration per second
		const float c_MaxBoostRestoreFactor = 0.1f; // 10 % boost restoration per second

		const float c_CrashDamageFactor = 0.001f;

		StatusType m_CurrStatus = StatusType.Menu;
		ControlType m_CurrControl = ControlType.MenuControl;

		int m_Difficulty = 1;

        int m_GameMode;
        int m_SequenceNumber;

		int m_Level = 1;

		/// <summary>
		/// Scales the infestation cap in UpdateEntity; StartLevel sets it to 10 on level 1, 5 on
		/// levels 2 to 5 and 3 afterwards, so early levels tolerate more growth.
		/// </summary>
		int m_ExcessGrowthFactor = 3;

		public GameStatus(string name) : base(name, typeof(GameEntityRenderData)) {

			m_CurrGameStats = new RunningGameStats();
			m_CurrGameStats.level_and_diff = 0;
			m_CurrGameStats.totalScore = 0;
			m_CurrGameStats.levelScore = 0;
			m_CurrGameStats.destroyedHives = 0;
			m_CurrGameStats.destroyedBugs = 0;
			m_CurrGameStats.createdHives = 0;
			m_CurrGameStats.removedInfestations = 0;
			m_CurrGameStats.activeHives = 0;
			m_CurrGameStats.activeBugs = 0;
			m_CurrGameStats.infestation = 0;
			m_CurrGameStats.infestationPercent = 0;
			m_CurrGameStats.machines = 0;
			m_CurrGameStats.machinesPercent = 0;

			m_LastLevelStats = new LastLevelStats();
			m_LastLevelStats.level_and_diff = 0;
			m_LastLevelStats.levelScore = 0;
			m_LastLevelStats.totalScore = 0;
			m_LastLevelStats.levelCompletionBonus = 0;
			m_LastLevelStats.destroyedHives = 0;
			m_LastLevelStats.destroyedBugs = 0;
			m_LastLevelStats.createdHives = 0;
			m_LastLevelStats.removedInfestations = 0;

			m_CurrentScoreEntry = new HighscoreEntry();

			m_HighScoreList = new List<HighscoreEntry>();
		}
		
		// status handling
		public StatusType GetCurrentStatus() {
			return m_CurrStatus; }
		public ControlType GetCurrentControlType() {
			return m_CurrControl; }

		public float GetRaceTime() {
			return m_CurrRaceTime; }
		
        bool m_bPlayerExit = false;
        public void PlayerEndedGame() {
            m_bPlayerExit = true; }

		public static float GetAmbientDefaultDifficulty() {
			return c_DefaultAmbientDifficulty;
		}

		/// <summary>
		/// Linear from 0.5 at difficulty 1 to 1.0 at difficulty 10; difficulty 4 gives 0.5 + 0.5 /
		/// 9 * 3 ≈ 0.667.
		/// </summary>
		public float GetBugDifficulty() {
            float bugMinDiff = c_BugMinDifficulty, bugMaxDiff = c_BugMaxDifficulty;
            float fast_diff = c_MaxDifficulty - 1;
			return bugMinDiff + (bugMaxDiff - bugMinDiff) / fast_diff * (Difficulty-1);
		}

		/// <summary>
		/// Random.Next excludes its upper bound, and each level of difficulty below 10 adds 1000 ms
		/// to both bounds: difficulty 10 yields 5000 to 9999 ms, difficulty 1 yields 14000 to 18999
		/// ms.
		/// </summary>
		public float GetBugSpawnTime() {
			int diff = c_MaxDifficulty - m_Difficulty;
			diff *= c_SpawnAddPerDiffTime;
			return GameGlobals.g_Random.Next(c_MinBugSpawnTime + diff, c_MaxBugSpawnTime + diff);
		}

		/// <summary>
		/// Same shift as the spawn time: difficulty 10 yields 3000 to 9999 ms, difficulty 1 yields
		/// 12000 to 18999 ms.
		/// </summary>
		public float GetBugSprayTime() {
			int diff = c_MaxDifficulty - m_Difficulty;
			diff *= c_SprayAddPerDiffTime;
			return GameGlobals.g_Random.Next(c_MinSprayIntervalTime + diff, c_MaxSprayIntervalTime + diff);
		}

		/// <summary>
		/// Lower bound of the GetBugSprayTime range, e.g. 12000 ms at difficulty 1 and 3000 ms at
		/// difficulty 10.
		/// </summary>
		public float GetMinBugSprayTime() {
			float diff = c_MaxDifficulty - m_Difficulty;
			diff *= (float)c_SprayAddPerDiffTime;
			return (float)c_MinSprayIntervalTime + diff;
		}

		/// <summary>
		/// Falls linearly from 450 at difficulty 1 to 250 at difficulty 10; difficulty 4 gives 450
		/// - 200 / 9 * 3 ≈ 383.3.
		/// </summary>
		public float GetGrowthEnergyDistance() {
			float fast_diff = c_MaxGrowthDistance - c_MinGrowthDistance;
			float fast_dur = c_MaxDifficulty - 1;
			return c_MaxGrowthDistance - fast_diff / fast_dur * (m_Difficulty - 1);
		}

		public float GetBoostUseFactor() {
			return c_BoostUseFactor;
		}

		/// <summary>
		/// Falls linearly from 0.1 per second at difficulty 1 to 0.03 at difficulty 10; difficulty
		/// 4 gives 0.1 - 0.07 / 9 * 3 ≈ 0.077.
		/// </summary>
		public float GetBoostRestoreFactor() {
			float min = c_MinBoostRestoreFactor, max = c_MaxBoostRestoreFactor;
			float fast_diff = max - min;
			float fast_dur = c_MaxDifficulty - 1;
			return max - fast_diff / fast_dur * (m_Difficulty - 1);
		}

		/// <summary>
		/// Grows linearly with difficulty: 0.001 at difficulty 1, 0.01 at difficulty 10.
		/// </summary>
		public float GetPlayerVehicleDamageFactor() {
			return c_CrashDamageFactor * m_Difficulty;
		}

		public int Difficulty {
			set {
				m_Difficulty = value; }
			get {
				return m_Difficulty;}
		}

		/// <summary>
		/// Unpacks a value built by CalcLevelAndDiff: level sits in the low 12 bits (0 to 4095),
		/// difficulty in bits 12 to 15 (0 to 15).
		/// </summary>
		public static void GetLevelAndDiff(out int level, out int diff, int level_and_diff) {
			level = level_and_diff & 0xFFF;
			diff = (level_and_diff & 0xF000) >> 12;
		}
		/// <summary>
		/// Example: level 3 at difficulty 5 packs to (5 &lt;&lt; 12) + 3 = 20483. It round-trips
		/// only while level stays below 4096 and difficulty below 16.
		/// </summary>
		public static int CalcLevelAndDiff(int level, int diff) {
			return (diff << 12) + level;
		}

		public bool BoostAvailable()
		{
			// first feature introduced in level 2
			return m_Level > 1;
		}
		public bool BombAvailable()
		{
			// second feature introduced in level 3
			return m_Level > 2;
		}
		public bool GatesAvailable()
		{
			// third feature introduced in level 4
			return m_Level > 3;
		}

		/// <summary>
		/// Temporarily lowers m_Level to ask whether the feature existed on the previous level,
		/// then restores it. The result is true only on the exact level that unlocks the feature:
		/// level 2 here, level 3 for bombs, level 4 for gates.
		/// </summary>
		public bool NewBoostFeature()
		{
			// first feature introduced in level 2
			int curr_level = m_Level;
			m_Level = curr_level - 1;
			bool prev_avail = BoostAvailable();

			m_Level = curr_level;
			bool curr_avail = BoostAvailable();

			if (!curr_avail || prev_avail)
				return false;

			return true;
		}
		public bool NewBombFeature()
		{
			// second feature introduced in level 3
			int curr_level = m_Level;
			m_Level = curr_level - 1;
			bool prev_avail = BombAvailable();

			m_Level = curr_level;
			bool curr_avail = BombAvailable();

			if (!curr_avail || prev_avail)
				return false;

			return true;
		}
		public bool NewGateFeature()
		{
			// third feature introduced in level 4
			int curr_level = m_Level;
			m_Level = curr_level - 1;
			bool prev_avail = GatesAvailable();

			m_Level = curr_level;
			bool curr_avail = GatesAvailable();

			if (!curr_avail || prev_avail)
				return false;

			return true;
		}
		public int GameMode 
		{
            get { return m_GameMode; }
            set { m_GameMode = value; } 
        }
        public int SequenceNumber 
		{ 
			get { return m_SequenceNumber; }
			set { m_SequenceNumber = value; }
		}
        public int Level
        {
            get { return m_Level; }
			set { m_Level = value; }
        }
		public bool IsPlayerEnteringName() {
			return m_bPlayerEnteringName;
		}
		public List<HighscoreEntry> GetScores() {
            return m_HighScoreList;
        }
		/// <summary>
		/// With bExitOnly set, the button can only hide a shown page, never bring one back.
		/// </summary>
		public void TutorialBackButtonPressed(bool bExitOnly) {
			// pressing back while a message is shown -> hide it
			// pressing back while no message is shown -> show it for 40 sec
			if (m_TutorialMessageTimer > 0) {
				m_TutorialMessageTimer = 0;
				return;
			}
			if (!bExitOnly)
				m_TutorialMessageTimer = c_TutorialMessageTime;
		}
		/// <summary>
		/// Returns a tutorial page key or null. The timer is reduced by the elapsed time on every
		/// call, so it must be called once per frame. Tutorials appear only at difficulty 1. Level
		/// 1 walks through pages t0 to t5 as the game state changes; later levels show one page on
		/// the level where a feature unlocks.
		/// </summary>
		public string GetTutorialText(float deltaMilliSeconds) {
			if (m_Difficulty > 1)
				return null;

			m_TutorialMessageTimer -= deltaMilliSeconds;

			if (m_Level == 1) {	// special tutorial for first, easiest level

				if (GameGlobals.g_BiohazardMgr.IsPlayerTransportingGrowth()) {

					// t0 is shown only while the 40 s timer set by StartLevel is still running and
					// no later page has started.
					if (m_CurrTutorialText == 0 &&	m_TutorialMessageTimer > 0) {
						m_LastTutorialPage = "t0";
						return m_LastTutorialPage;
					}

					// The first frame a page is selected restarts its 40 s timer. Once that timer
					// runs out, null is returned even though the condition still holds.
					if (m_CurrTutorialText != 1) {
						m_CurrTutorialText = 1;
						m_TutorialMessageTimer = c_TutorialMessageTime;
					}
					else
						if (m_TutorialMessageTimer < 0)
						return null;

					m_LastTutorialPage = "t1";
					return m_LastTutorialPage;
				}
				// Shown once nothing is left but a single infestation unit and no hives or bugs
				// are active.
				if (m_CurrGameStats.activeBugs == 0 && m_CurrGameStats.activeHives == 0 && GameGlobals.g_BiohazardMgr.GetTotalInfestation() == 1) {
					if (m_CurrTutorialText != 2) {
						m_CurrTutorialText = 2;
						m_TutorialMessageTimer = c_TutorialMessageTime;
					}
					else
						if (m_TutorialMessageTimer < 0)
						return null;

					m_LastTutorialPage = "t2";
					return m_LastTutorialPage;
				}
				if (m_CurrGameStats.activeHives == 1 && m_CurrGameStats.activeBugs > 0 && m_CurrGameStats.activeBugs < 3) {
					if (m_CurrTutorialText != 3) {
						m_CurrTutorialText = 3;
						m_TutorialMessageTimer = c_TutorialMessageTime;
					}
					else
						if (m_TutorialMessageTimer < 0)
						return null;

					m_LastTutorialPage = "t3";
					return m_LastTutorialPage;
				}
				// t4 applies only before stage 4 is passed and at three or more bugs, and only
				// when infestation exceeds 30 % or every machine averages 100 %.
				if (m_CurrTutorialText < 4 && m_CurrGameStats.activeBugs >= 3) {
					if (m_CurrGameStats.infestationPercent > 30 || m_CurrGameStats.machinesPercent == 100) {
						if (m_CurrTutorialText != 4) {
							m_CurrTutorialText = 4;
							m_TutorialMessageTimer = c_TutorialMessageTime;
						}
						else
							if (m_TutorialMessageTimer < 0)
							return null;

						m_LastTutorialPage = "t4";
						return m_LastTutorialPage;
					}
				}

				// After t4, once hives are gone and bugs drop below three, t4 keeps showing until
				// its timer expires; then t5 starts with a fresh 40 s timer.
				if (m_CurrTutorialText == 4 && m_CurrGameStats.activeHives == 0 && m_CurrGameStats.activeBugs < 3) {
					if (m_TutorialMessageTimer < 0) {
						m_CurrTutorialText = 5;
						m_TutorialMessageTimer = c_TutorialMessageTime;
					}
					else
						return m_LastTutorialPage;	// page 4 stays until its time is up

					m_LastTutorialPage = "t5";
					return m_LastTutorialPage;
				}

			}

			/* new tutorial text */
			if (m_CurrTutorialText == 0 && NewBoostFeature()) {
				if (m_TutorialMessageTimer < 0)
				{
					m_CurrTutorialText = 1;
					return null;
				}

				m_LastTutorialPage = "t6";
				return m_LastTutorialPage;
			}
			if (m_CurrTutorialText == 0 && NewBombFeature()) {
				if (m_TutorialMessageTimer < 0)
				{
					m_CurrTutorialText = 1;
					return null;
				}

				m_LastTutorialPage = "t7";
				return m_LastTutorialPage;
			}
			if (m_CurrTutorialText == 0 && NewGateFeature()) {
				if (m_TutorialMessageTimer < 0)
				{
					m_CurrTutorialText = 1;
					return null;
				}

				m_LastTutorialPage = "t8";
				return m_LastTutorialPage;
			}

			// Levels with no new feature store "-" as the page, so the back button has something
			// to display.
			if (m_CurrTutorialText == 0 && m_Level != 1) {
				m_LastTutorialPage = "-";
			}

			// return null if message finished and page shouldn't display
			if (m_TutorialMessageTimer < 0)
				return null;

			return m_LastTutorialPage;
		}

		/// <summary>
		/// Entering Countdown calls StartLevel, which rebuilds the maze, so setting Countdown twice
		/// regenerates the level.
		/// </summary>
		public void SetGameStatus(StatusType newStatus) {
			m_CurrStatus = newStatus;
			switch (m_CurrStatus) {
				case StatusType.Menu:
				case StatusType.Demo:
					GameGlobals.g_World.SetCameraToAIVehicle();
					m_CurrControl = ControlType.MenuControl;
					break;
				case StatusType.Paused:
					m_CurrControl = ControlType.MenuControl;
					break;
				case StatusType.Countdown:
					GameGlobals.g_World.SetCameraToPlayer();
					m_CurrControl = ControlType.VehicleLook;

					/* create and activate infestation */
					StartLevel();
					break;
				case StatusType.Cleaning:
					GameGlobals.g_World.SetCameraToPlayer();
					m_CurrControl = ControlType.VehicleFull;
					break;
			}
		}

		/// <summary>
		/// Example: level 5 at difficulty 6 gives 2 + 5 / 2 + 6 / 4 = 2 + 2 + 1 = 5, using integer
		/// division, capped at 15.
		/// </summary>
		int GetMazeSize() {
			// minimum size of maze
			int a = c_MinMazeSize;
			a += m_Level / 2;
			a += m_Difficulty / 4;
			if (a > c_MaxMazeSize)
				a = c_MaxMazeSize;
			return a;
		}

		/// <summary>
		/// Example: level 3 at difficulty 7 gives 3 + 7 / 3 = 5 machines, capped at 10.
		/// </summary>
		int GetMachineCount() {
			int n = m_Level + m_Difficulty / 3;
			if (n > c_MaxMachines)
				n = c_MaxMachines;

			return n;
		}

		public void SetNewSequence()
		{
            // Sequence mode always starts at sequence 1; random mode picks 1 to 10000, since
            // Next(10000) returns 0 to 9999.
            SequenceNumber = GameMode == 0 ? 1 : GameGlobals.g_Random.Next(c_MaxRandomSeed) + 1;
        }

        /// <summary>
        /// Resets level and total score, then builds a maze with the current generator, which is
        /// not reseeded here. StartLevel builds the playable maze later.
        /// </summary>
        public void CreateInitialMaze() {
			LaunchNewGame();
            SetNewSequence();
			GameGlobals.g_World.CreateNewMaze(GetMazeSize(), GetMachineCount());
        }

		/* called from countdown status handler */
		// set new random seed, regenerate maze
		// reset time, damage and boost
		public void StartLevel() {

			m_bPlayerExit = false;
			// The render thread is paused while the maze and player state are replaced, then
			// resumed after the reset.
			GameGlobals.g_GameObject.PauseRenderThread();

			m_ExcessGrowthFactor = 3;
			if (m_Level == 1) {
				m_ExcessGrowthFactor = 10;
			}
			else if (m_Level < 6) {
				m_ExcessGrowthFactor = 5;
			}

			// Sequence mode seeds with sequence * 1000 + level, e.g. 1003 for sequence 1 on level
			// 3, so the same sequence reproduces the same mazes. Random mode seeds from the clock
			// ticks truncated to int.
			if (GameMode == 0)
				GameGlobals.g_Random = new Random(SequenceNumber * 1000 + m_Level);
			else
				GameGlobals.g_Random = new Random((int)DateTime.UtcNow.Ticks);

			GameGlobals.g_World.CreateNewMaze(GetMazeSize(), GetMachineCount());

			m_CurrRaceTime = -1f;  // negative values indicate countdown before race
			m_CurrGameStats.levelScore = 0;
			GameGlobals.g_World.GetPlayerVehicle().Damage = 0;
			// Boost starts full only once the boost feature has been unlocked.
			GameGlobals.g_World.GetPlayerVehicle().Boost = BoostAvailable() ? 1 : 0;

			GameGlobals.g_GameObject.ResumeRenderThread();

			m_CurrTutorialText = 0;
			// Restarting the timer lets the first tutorial page of the level display for 40 s.
			m_TutorialMessageTimer = c_TutorialMessageTime;
		}

		public void LaunchNewGame() {
			m_Level = 1;
			m_CurrGameStats.totalScore = 0;
		}

		public void AdvanceToNextLevel() {
			m_Level++;
		}

		/// <summary>
		/// Returns the remaining countdown as a positive number of seconds, or 0 once the race has
		/// started.
		/// </summary>
		public float GetCountDown()
		{
			if (m_CurrRaceTime < 0)
				return -m_CurrRaceTime;
			return 0;
		}

		public RunningGameStats GetRunningGameStats() {
			return m_CurrGameStats;
		}
		public LastLevelStats GetLastLevelStats() {
			return m_LastLevelStats;
		}

		// *******************************************
		// scoring control
		int ApplyDifficultyToScore(int score) {
			float fast_dur = c_MaxDifficulty - 1;
			float fast_diff = score;
			float val = fast_diff / fast_dur;
			fast_diff = val * (m_Difficulty - 1);

			return score + (int)fast_diff;
		}

		public void ScoreHiveDestruction(Vector3 pos) {
			int score = ApplyDifficultyToScore(c_ScoreDestroyHive);

			m_CurrGameStats.totalScore += score;
			m_CurrGameStats.levelScore += score;
			m_CurrGameStats.destroyedHives++;

			GameGlobals.g_GameUI.AddScore(score, pos);
		}
		public void ScoreHiveCreation(Vector3 pos) {
			int score = ApplyDifficultyToScore(c_ScoreCreateHive);

			m_CurrGameStats.totalScore += score;
			m_CurrGameStats.levelScore += score;
			m_CurrGameStats.createdHives++;

			GameGlobals.g_GameUI.AddScore(score, pos);
		}
		/// <summary>
		/// The same amount is subtracted when the destroyed vehicle is not a Bug, yet the
		/// destroyedBugs counter still increases.
		/// </summary>
		public void ScoreAIDestruction(GameAIVehicle ai, Vector3 pos) {
			int score = ApplyDifficultyToScore(c_ScoreDestroyBug);

			// destroying anything but a bug costs points
			if (!typeof(Bug).IsAssignableFrom(ai.GetType()))
				score = -score;

			m_CurrGameStats.totalScore += score;
			m_CurrGameStats.levelScore += score;
			m_CurrGameStats.destroyedBugs++;

			GameGlobals.g_GameUI.AddScore(score, pos);
		}
		public void ScoreInfestationRemoval(Vector3 pos) {
			int score = ApplyDifficultyToScore(c_ScoreRemoveInfestation);

			m_CurrGameStats.totalScore += score;
			m_CurrGameStats.levelScore += score;
			m_CurrGameStats.removedInfestations++;

			GameGlobals.g_GameUI.AddScore(score, pos);
		}
		/// <summary>
		/// Bonus grows with level: level 3 at difficulty 1 earns 3000. The caller stores the return
		/// value as the completion bonus.
		/// </summary>
		public int ScoreLevelCompletion(int level) {
			int score = ApplyDifficultyToScore(level*c_ScoreLevelCompletion);

			m_CurrGameStats.totalScore += score;
			m_CurrGameStats.levelScore += score;

			return score;
		}

		// ****************************************
		// input
		bool m_bPlayerEnteringName = false;

		RunningGameStats m_CurrGameStats;
		LastLevelStats m_LastLevelStats;

		/// <summary>
		/// Value types: GetRunningGameStats and GetLastLevelStats return copies, so changing the
		/// result does not change this object's state.
		/// </summary>
		public struct RunningGameStats {
			public int level_and_diff;
			public int levelScore;
			public int totalScore;
			public int destroyedHives;
			public int destroyedBugs;
			public int createdHives;
			public int removedInfestations;
			public int activeHives;
			public int activeBugs;
			public int infestation;
			public int infestationPercent;
			public int machines;
			public int machinesPercent;
		};
		public struct LastLevelStats {
			public int level_and_diff;
			public int levelScore;
			public int totalScore;
			public int levelCompletionBonus;
			public int destroyedHives;
			public int destroyedBugs;
			public int createdHives;
			public int removedInfestations;
		};

		public struct HighscoreEntry {
			public DateTime time;
			public string name;
			public int score;
			public int gameMode;
			public int sequence;
			public int level_and_diff;
		};

		List<HighscoreEntry> m_HighScoreList = new List<HighscoreEntry>();

		HighscoreEntry m_CurrentScoreEntry;
		/// <summary>
		/// Set by UpdateEntity when a score qualifies and read later by KeyboardInputCallback to
		/// place the entry.
		/// </summary>
		int m_CurrentScoreInsertionIndex;

		/// <summary>
		/// Runs when the keyboard dialog closes. A null text means no entry is inserted, but the
		/// name-entry flag is cleared in either case. An inserted entry triggers a storage sync.
		/// </summary>
		void KeyboardInputCallback(IAsyncResult result) {

			string resultText = Guide.EndShowKeyboardInput(result);
			if (result.IsCompleted) {
				if (resultText != null)
				{
					m_CurrentScoreEntry.name = GameUI.FixStringForHighscoreList(resultText);
					m_HighScoreList.Insert(m_CurrentScoreInsertionIndex, m_CurrentScoreEntry);

					GameGlobals.g_World.SyncStorageDevice(false);
				}

				m_bPlayerEnteringName = false;
			}
		}

		/// <summary>
		/// Appends in the order given. The ranking in UpdateEntity assumes the list is sorted by
		/// descending score.
		/// </summary>
		public void AddLoadedScore(HighscoreEntry entry) {
			m_HighScoreList.Add(entry);
		}

		/// <summary>
		/// The race clock advances in every status, but end-of-level checks run only during
		/// Countdown and Cleaning.
		/// </summary>
		public override void UpdateEntity(float deltaMilliSeconds) {

			m_CurrRaceTime += deltaMilliSeconds / 1000f;

			// evaluate end of game conditions
			switch (m_CurrStatus) {
				case StatusType.Countdown:
				case StatusType.Cleaning:
					if (m_CurrStatus == StatusType.Countdown) {
						if (m_CurrRaceTime > 0)
							SetGameStatus(StatusType.Cleaning); // after countdown, set to cleaning
					}

					// Hive and bug counts are rebuilt from scratch every frame, so they always
					// reflect the biohazard manager's current lists.
					m_CurrGameStats.activeHives = 0;
					foreach (Hive h in GameGlobals.g_BiohazardMgr.GetHives()) {
						if (h.IsActive() && !h.IsDead())
							m_CurrGameStats.activeHives++;
					}

					m_CurrGameStats.activeBugs = 0;
					foreach (Bug b in GameGlobals.g_BiohazardMgr.GetBugs()) {
						if (b.Active)
							m_CurrGameStats.activeBugs++;
					}

					m_CurrGameStats.infestation = GameGlobals.g_BiohazardMgr.GetTotalInfestation();
					
                    GameGlobals.g_Track.GetMazeData();
                    int n_machines = GameGlobals.g_BiohazardMgr.GetMachines().Count;
					// The cap is machines * 3 * excess factor, limited to 90. Example: 4 machines
					// on level 1 gives 120, clamped to 90, so 45 infestation units read as 50 %.
					// The alarm turns on at 90 % or more.
					int max_infestation = n_machines * 3 * m_ExcessGrowthFactor;
					if (max_infestation > (100-10))
						max_infestation = 100-10;

					m_CurrGameStats.infestationPercent = (100 * m_CurrGameStats.infestation) / max_infestation;

					bool bAlarm = m_CurrGameStats.infestationPercent >= 100-10;
					GameGlobals.g_BiohazardMgr.SetAlarm(bAlarm);
					GameGlobals.g_Lights.SetAlarm(bAlarm);

					List<Machine> machines = GameGlobals.g_BiohazardMgr.GetMachines();
					m_CurrGameStats.machines = machines.Count;
					float total_eff = 0;
					for (int i = 0; i < m_CurrGameStats.machines; i++) {
						Machine m = machines[i];
						total_eff += m.GetEffectivnessPercent();
					}
					// Average machine effectiveness; the float total is truncated to int before
					// dividing.
					m_CurrGameStats.machinesPercent = (int)total_eff / m_CurrGameStats.machines;

					m_CurrGameStats.level_and_diff = CalcLevelAndDiff(m_Level, m_Difficulty);

                    // A win needs every machine at an average of 100 % and no active hives or
                    // bugs.
                    bool won = (m_CurrGameStats.machinesPercent >= 100f && m_CurrGameStats.activeHives == 0 && m_CurrGameStats.activeBugs == 0);
                    bool infestationExceeded = (m_CurrGameStats.infestationPercent >= 100);
					bool death = (GameGlobals.g_World.GetPlayerVehicle().Damage > 1.0f);
					bool cleared = (m_CurrGameStats.infestation == 0 && 
									!GameGlobals.g_BiohazardMgr.IsPlayerTransportingGrowth() &&
									m_CurrGameStats.activeHives == 0 &&
									m_CurrGameStats.activeBugs == 0);
					// Any ending awards a bonus only on a win, copies the running stats into the
					// last-level record and clears the per-level counters. The total score is kept
					// across levels.
					if (won || infestationExceeded || death || cleared || m_bPlayerExit) {
						m_LastLevelStats.levelCompletionBonus = 0;
						{
							int level, diff;
							GameStatus.GetLevelAndDiff(out level, out diff, m_CurrGameStats.level_and_diff);
							if (won)
								m_LastLevelStats.levelCompletionBonus = ScoreLevelCompletion(level);
						}
						m_LastLevelStats.level_and_diff = m_CurrGameStats.level_and_diff;
						m_LastLevelStats.levelScore = m_CurrGameStats.levelScore;
						m_LastLevelStats.totalScore = m_CurrGameStats.totalScore;
						m_LastLevelStats.destroyedHives = m_CurrGameStats.destroyedHives;
						m_LastLevelStats.destroyedBugs = m_CurrGameStats.destroyedBugs;
						m_LastLevelStats.createdHives = m_CurrGameStats.createdHives;
						m_LastLevelStats.removedInfestations = m_CurrGameStats.removedInfestations;

						m_CurrGameStats.levelScore = 0;
						m_CurrGameStats.destroyedHives = 0;
						m_CurrGameStats.destroyedBugs = 0;
						m_CurrGameStats.createdHives = 0;
						m_CurrGameStats.removedInfestations = 0;

						GameGlobals.g_GameStatus.SetGameStatus(StatusType.Menu);

						if (won) {
							GameGlobals.g_GameUI.LevelComplete();
							AdvanceToNextLevel();
						}
						else if (infestationExceeded || death || cleared || m_bPlayerExit) {
							// Later assignments override earlier ones, so the reported reason
							// ranks player exit over no growths left, over infestation limit, over
							// ship destroyed.
							GameUI.GameOverReason reason = GameUI.GameOverReason.None;
							if (death) reason = GameUI.GameOverReason.ShipDestroyed;
							if (infestationExceeded) reason = GameUI.GameOverReason.InfestationLimitExceeded;
							if (cleared) reason = GameUI.GameOverReason.NoGrowthsLeft;
							if (m_bPlayerExit) reason = GameUI.GameOverReason.PlayerExited;

							GameGlobals.g_GameUI.GameOver(reason);

							// evaluate high-score
							m_CurrentScoreEntry.time = DateTime.Now;
							m_CurrentScoreEntry.score = m_LastLevelStats.totalScore;
							m_CurrentScoreEntry.gameMode = m_GameMode;
							m_CurrentScoreEntry.sequence = m_SequenceNumber;
							m_CurrentScoreEntry.level_and_diff = m_LastLevelStats.level_and_diff;

							// Stops at the first entry with a lower score, so a new score ties in
							// after existing equal scores. It qualifies only when nonzero and
							// landing in the first ten positions.
							int i = 0;
							for (; i < m_HighScoreList.Count; i++) {
								HighscoreEntry entry = m_HighScoreList[i];
								if (entry.score < m_CurrentScoreEntry.score)
									break;
							}
							if (m_CurrentScoreEntry.score != 0 && i < 10) { // qualifies for score list (will be inserted at pos i!)
								m_CurrentScoreInsertionIndex = i;

								string postfix = "";
								// Converts the zero-based index to an ordinal: 0 gives "1st", 2
								// gives "3rd", 3 to 9 give "4th" to "10th".
								switch (i) {
									case 0:
										postfix = "st"; break;
									case 1:
										postfix = "nd"; break;
									case 2:
										postfix = "rd"; break;
									default:
										postfix = "th"; break;
								}
								// Defaults to the gamertag of the signed-in gamer on the active
								// controller, otherwise to "Name".
								string cur_gamer = "Name";
								PlayerIndex activeGamer = GameController.GetActivePlayerIndex();
								for (int g = 0; g < Gamer.SignedInGamers.Count; g++) {
									if (Gamer.SignedInGamers[g].PlayerIndex == activeGamer)
										cur_gamer = Gamer.SignedInGamers[g].Gamertag;
								}

								string msg = string.Format("Congratulations! You placed {0}{1} in the top ten score list. Please enter your name:", i+1, postfix);
								
								Guide.BeginShowKeyboardInput(GameController.GetActivePlayerIndex(),
									"Top 10 Score",
									msg,
									cur_gamer,
									new AsyncCallback(KeyboardInputCallback), 0);

								// Stays true until KeyboardInputCallback finishes, which lets
								// IsPlayerEnteringName report that the dialog is open.
								m_bPlayerEnteringName = true;
							}
						}
					}

					break;
			}

			base.UpdateEntity(deltaMilliSeconds);

		}


	}
}
