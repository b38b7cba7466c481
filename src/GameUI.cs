/*
 * Runs the front-end screens and the in-game HUD from one entity whose active screen is
 * m_ActiveUI. UpdateControlData reads the gamepad, moves the highlighted entry and passes Select,
 * Back, X, Left and Right presses to EditCurrentMenuEntry. That method changes the active screen
 * and edits mode, difficulty and sequence settings on the global game status. A countdown,
 * m_TimeTilMenuHidden, decides whether the menu is shown or the title screen with its start prompt
 * takes over. SetRenderData copies status into render data, DrawTextures renders the 3D title
 * model or the map into off-screen targets, and ThreadDraw composes the text and textures.
 * UpdateAudio plays the cues flagged during input and fades the menu music; Initialize must run
 * before LoadContent because it creates the title model that LoadContent loads.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;
using MazeRace.Utilities;
using System.Text;

#endregion

namespace MazeRace
{
    /* ----------------------------------------
    GameUI
    ---------------------------------------- */
    public class GameUI : GameEntity
    {
        /// <summary>
        /// Repeat interval for held menu input: once a move or edit fires, a held D-pad or stick
        /// fires again only after this many milliseconds.
        /// </summary>
        private const float c_MenuDelayMilliSec = 200f;
        /// <summary>
        /// Idle time before the main or pause menu hides and the title screen with its start prompt
        /// returns.
        /// </summary>
        private const float c_MenuHidingTimer = 5000f;
        /// <summary>
        /// Longer idle time for the game setup menu, the score table, game over and the credits.
        /// </summary>
        private const float c_ScoresCreditsHidingTimer = 60000f;
        /// <summary>
        /// 1e9 ms is about 11.6 days, so the story, instruction and level-complete screens stay up
        /// in practice until the player leaves them.
        /// </summary>
        private const float c_InfiniteHidingTimer = 1000000000f;

        /// <summary>
        /// The kinds of input EditCurrentMenuEntry reacts to; Left and Right change values on the
        /// setup menu, and XButton steps back a page on the story and instruction screens.
        /// </summary>
        public enum MenuEditType
        {
            Select,
            Back,
            Right,
            Left,
            XButton
        }

        /// <summary>
        /// Chosen by the caller of GameOver and read by DrawLevelStats to pick the reason line
        /// under the heading; None matches no reason text there.
        /// </summary>
        public enum GameOverReason
        {
            None,
            PlayerExited,
            ShipDestroyed,
            InfestationLimitExceeded,
            NoGrowthsLeft
        }

        /// <summary>
        /// Label prefixes for the setup menu; DrawMenu rebuilds those entries each frame by
        /// appending the current value after these strings.
        /// </summary>
        const string c_GameModeMenuText = "Game Mode: ";
        const string c_DifficultyMenuText = "Difficulty: ";

        #region class member variables

        // which ui is currently running
        public enum UIType
        {
            /// <summary>
            /// The integer value of each member indexes m_MenuEntries, so Initialize must add one
            /// list (or null) per member in exactly this order.
            /// </summary>
            Story,
            Instructions,
            MainMenu,
            GameMenu,
            PauseMenu,
            LevelCompleted,
            GameOver,
            Scores,
            Credits,
            /// <summary>
            /// A count marker with no list in m_MenuEntries, so it must never become m_ActiveUI or
            /// the list lookup would run past the end.
            /// </summary>
            MaxUITypes
        };

        /// <summary>
        /// The screen currently in charge of input and drawing; startup begins on the main menu.
        /// </summary>
        UIType m_ActiveUI = UIType.MainMenu;
        /// <summary>
        /// Size of the floating score pool; AddScore drops a score when every slot is still
        /// running.
        /// </summary>
        const int c_MaxScoreDisplays = 50;
        /// <summary>
        /// True while Back is held during play outside tutorial mode; ThreadDraw then overlays the
        /// help screen.
        /// </summary>
        bool m_RenderHelpScreen = false;
        bool m_IntialHighscoresLoaded = false;
        /// <summary>
        /// Set when Instructions is opened from the pause menu, so leaving the instructions returns
        /// there instead of to the main menu.
        /// </summary>
        bool m_bReturnToPauseMenu = false;

        /// <summary>
        /// Static, so FixStringForHighscoreList can use the score font without an instance; both
        /// fonts stay null until LoadContent runs.
        /// </summary>
        static SpriteFont m_MenuFont;
        static SpriteFont m_ScoreFont;

        /// <summary>
        /// One entry list per UIType, indexed by the enum value; screens without selectable entries
        /// hold null and are drawn by their own methods.
        /// </summary>
        List<List<string>> m_MenuEntries = new List<List<String>>();
        /// <summary>
        /// Index of the highlighted entry; UpdateControlData wraps it into the range of the active
        /// list, and EditCurrentMenuEntry resets it to 0 when returning to a menu.
        /// </summary>
        int m_MenuSelection = 0;
        /// <summary>
        /// Counts down each update while a menu is active; below zero, held input may repeat.
        /// </summary>
        float m_MenuDelay = 0f;
        /// <summary>
        /// Status captured at the moment of pausing, so Resume and End Game can restore it before
        /// acting.
        /// </summary>
        GameStatus.StatusType m_StatusBeforePause;

        /// <summary>
        /// Set by Draw3DModelTexture during DrawTextures and read in ThreadDraw to decide which
        /// off-screen texture to put on screen; DrawTextures clears both each call.
        /// </summary>
        bool m_bRenderShipTexture = false;
        bool m_bRenderTitleTexture = false;
        /// <summary>
        /// Map target edge in pixels, 200 at a 720-pixel screen height and scaled in proportion,
        /// for example 300 at 1080.
        /// </summary>
        int m_MapRenderTargetSize = (int)(200f * GameGlobals.g_ScreenHeight / 720f);

        /// <summary>
        /// Off-screen targets: the title model image, a half-screen image for the spinning vehicle,
        /// and the square mini-map drawn during play.
        /// </summary>
        GameRenderTarget m_TitleRenderTarget = new GameRenderTarget();
        GameRenderTarget m_UIRenderTarget = new GameRenderTarget();
        GameRenderTarget m_MapRenderTarget = new GameRenderTarget();
        /// <summary>
        /// Private camera swapped in while a model is rendered into a target, so the world camera
        /// is left as it was.
        /// </summary>
        GameCamera m_UICamera = new GameCamera("UI Camera");

        /// <summary>
        /// Milliseconds until the menu hides; negative means hidden, and the more negative it gets
        /// the further DrawTitle slides the title down. Starting at -10000 puts the game on the
        /// title screen with the start prompt showing.
        /// </summary>
        float m_TimeTilMenuHidden = -10000f;
        /// <summary>
        /// Accumulated spin of the vehicle view, advanced only when Draw3DModelTexture renders the
        /// vehicle.
        /// </summary>
        float m_UIViewAngle = 0f;
        /// <summary>
        /// Rotation used for the title model; Draw3DModelTexture sets it to zero, so the title is
        /// drawn facing front.
        /// </summary>
        float m_UITitleAngle = 0f;
        GameModelEntity m_GameNameModel;

        /// <summary>
        /// One floating score popup; a slot is in use while timer is above zero, and timerBase
        /// keeps its starting length so the fade can be computed as a fraction.
        /// </summary>
        class ScoreDisplay
        {
            public Vector3 worldPos;
            public float timerBase = 0f;
            public float timer = 0f;
            public int score = 0;
            /// <summary>
            /// The digits to draw, written into this reused builder so a new score does not need a
            /// new string.
            /// </summary>
            public StringBuilder text = new StringBuilder(16);
        };
        /// <summary>
        /// Preallocated pool that AddScore searches for a free slot and DrawGameHUD animates.
        /// </summary>
        List<ScoreDisplay> m_ScoreDisplay = new List<ScoreDisplay>(c_MaxScoreDisplays);

        /// <summary>
        /// Stored by GameOver and read by DrawLevelStats to choose the reason line.
        /// </summary>
        GameUI.GameOverReason m_GameOverReason;

        /// <summary>
        /// Text scale relative to a 720-pixel-high screen, for example 1.5 at 1080, applied to
        /// every string drawn.
        /// </summary>
        Vector2 m_FontScale = Vector2.One * (float)GameGlobals.g_ScreenHeight / 720f;
        /// <summary>
        /// Set when a game is started at difficulty 1; DrawGameHUD clears it when the tutorial text
        /// is a single dash.
        /// </summary>
        bool m_bTutorialMode = false;
        /// <summary>
        /// Current page numbers and the names handed to the loading screen's help display, such as
        /// i3 or s2.
        /// </summary>
        int m_InstructionsPage = 1;
        string m_InstructionPageName = @"i1";
        int m_StoryPage = 1;
        string m_StoryPageName = @"s1";
        /// <summary>
        /// Number of consecutive repeated Right or Left edits while the direction stays held;
        /// EditCurrentMenuEntry uses them to speed up sequence number changes.
        /// </summary>
        int m_WasHoldingRight = 0;
        int m_WasHoldingLeft = 0;
        /// <summary>
        /// Total milliseconds since start, used as the phase of the bouncing-text animations.
        /// </summary>
        float m_ElapsedTime = 0;

        /// <summary>
        /// Reused builder for the level banner shown during the countdown.
        /// </summary>
        StringBuilder m_TempString = new StringBuilder(16);

        //Audio
        bool m_bPlayNavSound = false;
        /// <summary>
        /// Sound requests raised during input handling and played by UpdateAudio; both are cleared
        /// at the start of each UpdateControlData.
        /// </summary>
        bool m_bPlaySelSound = false;
        /// <summary>
        /// The playing music cue, or null before the first start; UpdateAudio restarts it when it
        /// has stopped.
        /// </summary>
        Cue m_MenuMusic = null;
        /// <summary>
        /// Menu music volume from 0 to 1, moved toward 0 during play and toward 1 elsewhere.
        /// </summary>
        float m_MenuMusicVolume = 1f;
        #endregion

        /* ----------------------------------------
         constructor
        ---------------------------------------- */
        /// <summary>
        /// Constructor which initializes the member variables and draw priority for this class
        /// </summary>
        public GameUI(String name)
            : base(name, typeof(GameUIRenderData))
        {
            // Marks this entity as HUD in the draw ordering.
            DrawPriority = (GameEntity.DrawPriorityFlags.HUD);
            // Fills the score pool up front; AddScore only reuses these slots and never adds to
            // the list.
            for (int i = 0; i < c_MaxScoreDisplays; ++i)
            {
                m_ScoreDisplay.Add(new ScoreDisplay());
            }
        }

        /* ----------------------------------------
         GetScoreFont
        ---------------------------------------- */
        public SpriteFont GetScoreFont()
        {
            return m_ScoreFont;
        }

        /* ----------------------------------------
         ShowScores
        ---------------------------------------- */
        public void ShowScores()
        {
            // m_ActiveUI is set first because GetMenuHidingTime reads it; here it yields the
            // 60-second timeout.
            m_ActiveUI = GameUI.UIType.Scores;
            m_TimeTilMenuHidden = GetMenuHidingTime();
        }

        /* ----------------------------------------
         LevelComplete
        ---------------------------------------- */
        public void LevelComplete()
        {
            // The level-complete screen gets the effectively endless timeout, so it waits for a
            // button press.
            m_ActiveUI = GameUI.UIType.LevelCompleted;
            m_TimeTilMenuHidden = GetMenuHidingTime();
        }

        /* ----------------------------------------
         GameOver
        ---------------------------------------- */
        public void GameOver(GameOverReason reason)
        {
            // The screen is switched before the timeout is computed, giving game over the
            // 60-second value.
            m_ActiveUI = GameUI.UIType.GameOver;
            m_TimeTilMenuHidden = GetMenuHidingTime();
            m_GameOverReason = reason;
        }

        /* ----------------------------------------
         AddScore
        ---------------------------------------- */
        public void AddScore(int score, Vector3 pos)
        {
            // Takes the first slot whose timer has run out; when all 50 are busy the score is not
            // shown.
            for (int i = 0; i < c_MaxScoreDisplays; ++i)
            {
                ScoreDisplay scoreDisplay = m_ScoreDisplay[i];

                if (scoreDisplay.timer <= 0f)
                {
                    // The magnitude sets the lifetime, so large gains and losses stay on screen
                    // longer.
                    int sscore = (score > 0 ? score : -score);
                    // For example, a score of 150 or -150 gives 500 + 300 = 800 ms.
                    scoreDisplay.timerBase = 500f + sscore * 2f;
                    scoreDisplay.timer = scoreDisplay.timerBase;
                    // Clears the reused builder before writing the new number into it.
                    scoreDisplay.text.Length = 0;
                    GameDashboard.StringAppendInt(scoreDisplay.text, score);
                    scoreDisplay.worldPos = pos;
                    scoreDisplay.score = score;
                    break;
                }
            }
        }

        /* ----------------------------------------
         Initialize
        ---------------------------------------- */
        /// <summary>
        /// Allows this object to initialize itself.
        /// </summary>
        public override void Initialize()
        {
            // Runs the audio logic once at zero elapsed time so the menu music cue starts right
            // away, since the volume starts at 1.
            UpdateAudio(0f);

            List<String> standardMenu = new List<string>();
            standardMenu.Add("Start Game");
            standardMenu.Add("Instructions");
            standardMenu.Add("Replay Intro");
            standardMenu.Add("Story");
            standardMenu.Add("Highscores");
            standardMenu.Add("Credits");
            standardMenu.Add("Exit Game");

            List<String> newGameMenu = new List<string>();
            newGameMenu.Add("Start");
            newGameMenu.Add(c_GameModeMenuText);
            newGameMenu.Add(c_DifficultyMenuText);
            // Slot for the sequence line; DrawMenu writes its text in sequence mode and sets it to
            // null otherwise, and null entries are not drawn.
            newGameMenu.Add("");

            List<String> pauseMenu = new List<string>();
            pauseMenu.Add("Resume");
            pauseMenu.Add("End Game");
            pauseMenu.Add("Instructions");

            // The add order must follow UIType, because lists are fetched with the enum value as
            // index.
            m_MenuEntries.Add(null);    // Story
            m_MenuEntries.Add(null);    // Instructions
            m_MenuEntries.Add(standardMenu); // MainMenu
            m_MenuEntries.Add(newGameMenu); // GameMenu
            m_MenuEntries.Add(pauseMenu); // PauseMenu
            m_MenuEntries.Add(null);    // LevelCompleted
            m_MenuEntries.Add(null);    // GameOver
            m_MenuEntries.Add(null);    // Scores
            m_MenuEntries.Add(null);    // Credits

            // Title target spans the screen width minus both side safe margins and half the height
            // minus the top margin.
            m_TitleRenderTarget.CreateRenderTarget(GameGlobals.g_ScreenWidth - GameGlobals.g_TitleSafeArea.X * 2, GameGlobals.g_ScreenHeight / 2 - GameGlobals.g_TitleSafeArea.Y, SurfaceFormat.Color);
            // Vehicle view target is a quarter of the screen area: half the width and half the
            // height.
            m_UIRenderTarget.CreateRenderTarget(GameGlobals.g_ScreenWidth / 2, GameGlobals.g_ScreenHeight / 2, SurfaceFormat.Color);
            m_MapRenderTarget.CreateRenderTarget(m_MapRenderTargetSize, m_MapRenderTargetSize, SurfaceFormat.Color);
            // The title model is created here and loaded in LoadContent, so Initialize must be
            // called first.
            m_GameNameModel = new GameModelEntity("GameName", @"UI\Gamename");
            m_GameNameModel.Initialize();

            m_UICamera.Initialize();
        }

        /// <summary>
        /// The timeout depends on the screen in m_ActiveUI when called, so callers must switch
        /// screens before calling. MainMenu and PauseMenu fall through to the 5-second default.
        /// </summary>
        private float GetMenuHidingTime()
        {
            float menuHidingTime = c_MenuHidingTimer;
            if (m_ActiveUI == UIType.GameMenu || m_ActiveUI == UIType.Scores || m_ActiveUI == UIType.GameOver || m_ActiveUI == UIType.Credits)
            {
                menuHidingTime = c_ScoresCreditsHidingTimer;
            }
            else if (m_ActiveUI == UIType.Story || m_ActiveUI == UIType.Instructions || m_ActiveUI == UIType.LevelCompleted)
            {
                menuHidingTime = c_InfiniteHidingTimer;
            }
            return menuHidingTime;
        }

        /* ----------------------------------------
         EditCurrentMenuEntry
        ---------------------------------------- */
        private void EditCurrentMenuEntry(MenuEditType editType)
        {
            // Starts as the current index, so a screen change that does not reset it keeps the
            // highlighted position.
            int newMenuSelection = m_MenuSelection;

            switch (m_ActiveUI)
            {
                // Scores and Credits leave to the main menu on either A or B; other inputs are
                // ignored.
                case UIType.Scores:
                case UIType.Credits:
                    if (editType == MenuEditType.Select || editType == MenuEditType.Back)
                    {
                        m_ActiveUI = UIType.MainMenu;
                        newMenuSelection = 0;
                        m_bPlayNavSound = true;
                    }
                    break;
                case UIType.Story:
                    if (editType == MenuEditType.Back)
                    {
                        m_ActiveUI = UIType.MainMenu;
                        newMenuSelection = 0;
                        m_bPlayNavSound = true;
                    }
                    else if (editType == MenuEditType.Select)
                    {
                        // Pages run from 1 to 5; stepping past 5 returns to the main menu and
                        // rewinds to page 1 for the next visit.
                        m_StoryPage++;
                        if (m_StoryPage > 5)
                        {
                            m_ActiveUI = UIType.MainMenu;
                            newMenuSelection = 0;
                            m_StoryPage = 1;
                        }
                        m_bPlaySelSound = true;
                        // The page number is turned into the help screen name, for example page 3
                        // gives s3.
                        m_StoryPageName = String.Format("s{0}", m_StoryPage.ToString());
                    }
                    else if (editType == MenuEditType.XButton)
                    {
                        // X steps back a page; on page 1 it stays put and plays no sound.
                        m_StoryPage--;
                        if (m_StoryPage < 1)
                        {
                            m_StoryPage = 1;
                        }
                        else
                        {
                            m_bPlaySelSound = true;
                        }
                        m_StoryPageName = String.Format("s{0}", m_StoryPage.ToString());
                    }
                    break;
                case UIType.Instructions:
                    if (editType == MenuEditType.Back)
                    {
                        // Returns to whichever menu opened the instructions, as recorded in
                        // m_bReturnToPauseMenu.
                        m_ActiveUI = m_bReturnToPauseMenu ? UIType.PauseMenu : UIType.MainMenu;
                        newMenuSelection = 0;
                        m_bPlayNavSound = true;
                    }
                    else if (editType == MenuEditType.Select)
                    {
                        // Eight instruction pages; moving past the last leaves the screen and
                        // resets to page 1.
                        m_InstructionsPage++;
                        if (m_InstructionsPage > 8)
                        {
                            m_ActiveUI = m_bReturnToPauseMenu ? UIType.PauseMenu : UIType.MainMenu;
                            newMenuSelection = 0;
                            m_InstructionsPage = 1;
                        }
                        m_bPlaySelSound = true;
                        m_InstructionPageName = String.Format("i{0}", m_InstructionsPage.ToString());
                    }
                    else if (editType == MenuEditType.XButton)
                    {
                        m_InstructionsPage--;
                        if (m_InstructionsPage < 1)
                        {
                            m_InstructionsPage = 1;
                        }
                        else
                        {
                            m_bPlaySelSound = true;
                        }
                        m_InstructionPageName = String.Format("i{0}", m_InstructionsPage.ToString());
                    }
                    break;
                case UIType.MainMenu:
                    // Back does nothing on the main menu, and every entry below acts only on
                    // Select, so Left, Right and X have no effect here.
                    if (editType != MenuEditType.Back)
                    {
                        switch (m_MenuSelection)
                        {
                            case 0:     // start game
                                if (editType == MenuEditType.Select)
                                {
                                    m_ActiveUI = UIType.GameMenu;
                                    m_bPlaySelSound = true;
                                    // In random mode a fresh sequence is chosen each time the
                                    // setup menu is entered.
                                    if (GameGlobals.g_GameStatus.GameMode == (int)GameStatus.GameModeValues.Random)
                                    {
                                        GameGlobals.g_GameStatus.SetNewSequence();
                                    }
                                }
                                break;
                            case 1:     // instructions
                                if (editType == MenuEditType.Select)
                                {
                                    m_ActiveUI = UIType.Instructions;
                                    m_bReturnToPauseMenu = false;
                                    m_bPlaySelSound = true;
                                }
                                break;
                            case 2:     // replay story
                                if (editType == MenuEditType.Select)
                                {
                                    // Restarts the intro without changing the active screen.
                                    GameGlobals.g_GameObject.RestartStory();
                                    m_bPlaySelSound = true;
                                }
                                break;
                            case 3:     // story
                                if (editType == MenuEditType.Select)
                                {
                                    m_ActiveUI = UIType.Story;
                                    m_bPlaySelSound = true;
                                }
                                break;
                            case 4:     // highscores
                                if (editType == MenuEditType.Select)
                                {
                                    m_ActiveUI = UIType.Scores;
                                    m_bPlaySelSound = true;
                                }
                                break;
                            case 5:     // credits
                                if (editType == MenuEditType.Select)
                                {
                                    m_ActiveUI = UIType.Credits;
                                    m_bPlaySelSound = true;
                                }
                                break;
                            case 6:     // exit game
                                if (editType == MenuEditType.Select)
                                {
                                    // Raises the global exit flag for the game loop to act on.
                                    GameGlobals.g_bExitGame = true;
                                    m_bPlaySelSound = true;
                                }
                                break;
                        }
                    }
                    break;
                case UIType.GameMenu:
                    // Back leaves setup for the main menu; every other input is applied to the
                    // highlighted setting.
                    if (editType == MenuEditType.Back)
                    {
                        m_ActiveUI = UIType.MainMenu;
                        newMenuSelection = 0;
                        m_bPlayNavSound = true;
                    }
                    else
                    {
                        switch (m_MenuSelection)
                        {
                            case 0:
                                if (editType == MenuEditType.Select)
                                {
                                    // Launches the game and puts it into the countdown state;
                                    // difficulty 1 turns on the tutorial prompts.
                                    GameGlobals.g_GameStatus.LaunchNewGame();
                                    GameGlobals.g_GameStatus.SetGameStatus(GameStatus.StatusType.Countdown);
                                    m_bTutorialMode = (GameGlobals.g_GameStatus.Difficulty == 1);
                                    m_bPlaySelSound = true;
                                }
                                break;
                            case 1:
                                // The mode has two values, 0 and 1, and wraps: Left from 0 gives 1
                                // and Right from 1 gives 0.
                                if (editType == MenuEditType.Left)
                                {
                                    --GameGlobals.g_GameStatus.GameMode;
                                    m_bPlayNavSound = true;
                                }
                                if (editType == MenuEditType.Right)
                                {
                                    ++GameGlobals.g_GameStatus.GameMode;
                                    m_bPlayNavSound = true;
                                }
                                if (GameGlobals.g_GameStatus.GameMode < 0)
                                {
                                    GameGlobals.g_GameStatus.GameMode = 1;
                                }
                                else if (GameGlobals.g_GameStatus.GameMode > 1)
                                {
                                    GameGlobals.g_GameStatus.GameMode = 0;
                                }
                                newMenuSelection = m_MenuSelection;
                                // A new sequence is chosen on any input that reaches this entry,
                                // including Select.
                                GameGlobals.g_GameStatus.SetNewSequence();
                                break;
                            case 2:
                                if (editType == MenuEditType.Left)
                                {
                                    --GameGlobals.g_GameStatus.Difficulty;
                                    m_bPlayNavSound = true;
                                }
                                if (editType == MenuEditType.Right)
                                {
                                    ++GameGlobals.g_GameStatus.Difficulty;
                                    m_bPlayNavSound = true;
                                }
                                // Difficulty is clamped at both limits rather than wrapped.
                                if (GameGlobals.g_GameStatus.Difficulty < GameStatus.c_MinDifficulty)
                                {
                                    GameGlobals.g_GameStatus.Difficulty = GameStatus.c_MinDifficulty;
                                }
                                else if (GameGlobals.g_GameStatus.Difficulty > GameStatus.c_MaxDifficulty)
                                {
                                    GameGlobals.g_GameStatus.Difficulty = GameStatus.c_MaxDifficulty;
                                }
                                newMenuSelection = m_MenuSelection;
                                break;
                            case 3:
                                // The upper limit depends on mode: fixed-sequence numbers or
                                // random seeds.
                                bool bFixedSequence = (GameGlobals.g_GameStatus.GameMode == (int)GameStatus.GameModeValues.Sequence);
                                int SequenceMax = bFixedSequence ? GameStatus.c_MaxSequenceNumber : GameStatus.c_MaxRandomSeed;
                                if (editType == MenuEditType.Left)
                                {
                                    // Step size grows with the hold count: (n/5)^3 + 1 using
                                    // integer division. For example n = 4 gives 1, n = 10 gives 9,
                                    // n = 15 gives 28.
                                    int p = m_WasHoldingLeft / 5;
                                    GameGlobals.g_GameStatus.SequenceNumber -= p * p * p + 1;
                                    m_bPlayNavSound = true;
                                }
                                if (editType == MenuEditType.Right)
                                {
                                    int q = m_WasHoldingRight / 5;
                                    GameGlobals.g_GameStatus.SequenceNumber += q * q * q + 1;
                                    m_bPlayNavSound = true;
                                }
                                // Wraps around: below 1 goes to the maximum and past the maximum
                                // goes back to 1.
                                if (GameGlobals.g_GameStatus.SequenceNumber < 1)
                                {
                                    GameGlobals.g_GameStatus.SequenceNumber = SequenceMax;
                                }
                                else if (GameGlobals.g_GameStatus.SequenceNumber > SequenceMax)
                                {
                                    GameGlobals.g_GameStatus.SequenceNumber = 1;
                                }
                                newMenuSelection = m_MenuSelection;
                                break;
                        }
                    }

                    break;
                case UIType.PauseMenu:
                    // Back is ignored on the pause menu; only Select on an entry acts.
                    if (editType != MenuEditType.Back)
                    {
                        switch (m_MenuSelection)
                        {
                            case 0: // Resume Current Game
                                if (editType == MenuEditType.Select)
                                {
                                    // Restores the status saved when pausing, so play continues
                                    // from countdown or cleaning as before.
                                    GameGlobals.g_GameStatus.SetGameStatus(m_StatusBeforePause);
                                    m_bPlaySelSound = true;
                                }
                                break;
                            case 1: // End Current Game
                                if (editType == MenuEditType.Select)
                                {
                                    // The saved status is restored before PlayerEndedGame runs, so
                                    // the game ends from its running state rather than from
                                    // paused.
                                    GameGlobals.g_GameStatus.SetGameStatus(m_StatusBeforePause);
                                    GameGlobals.g_GameStatus.PlayerEndedGame();
                                    newMenuSelection = 0;
                                    m_bPlaySelSound = true;
                                }
                                break;
                            case 2: // Instructions
                                if (editType == MenuEditType.Select)
                                {
                                    m_ActiveUI = UIType.Instructions;
                                    // Remembers the origin, so leaving the instructions comes back
                                    // to the pause menu.
                                    m_bReturnToPauseMenu = true;
                                    m_bPlaySelSound = true;
                                }
                                break;
                        }
                    }
                    break;
                case UIType.LevelCompleted:
                    // Any input moves to the next level's countdown; the active screen is left
                    // unchanged here.
                    GameGlobals.g_GameStatus.SetGameStatus(GameStatus.StatusType.Countdown);
                    m_bPlaySelSound = true;
                    break;
                case UIType.GameOver:
                    // Any input ends the game-over screen and returns to the menu state and main
                    // menu.
                    GameGlobals.g_GameStatus.SetGameStatus(GameStatus.StatusType.Menu);
                    m_ActiveUI = UIType.MainMenu;
                    m_bPlaySelSound = true;
                    break;
            }

            // The selection is applied after the switch, so branches that reset it to 0 take
            // effect here.
            m_MenuSelection = newMenuSelection;
            // Restarts the hide countdown using the timeout for the screen that is now active.
            m_TimeTilMenuHidden = GetMenuHidingTime();
        }

        /* ----------------------------------------
         LoadContent
        ---------------------------------------- */
        /// <summary>
        /// Load your graphics content.
        /// </summary>
        public override void LoadContent()
        {
            // Loads the shared fonts; every text measurement and FixStringForHighscoreList depend
            // on these being loaded.
            m_MenuFont = GameGlobals.g_GameObject.Content.Load<SpriteFont>(@"Fonts\UIMenuFont");
            m_ScoreFont = GameGlobals.g_GameObject.Content.Load<SpriteFont>(@"Fonts\UIScoreFont");
            m_UICamera.LoadContent();
            // Loads the title model created in Initialize.
            m_GameNameModel.LoadContent();
        }

        /* ----------------------------------------
         UpdateEntity
        ---------------------------------------- */
        /// <summary>
        /// updates this object
        /// </summary>
        public override void UpdateEntity(float deltaMilliSeconds)
        {
            // Accumulates time for the bounce animations; it keeps growing regardless of screen.
            m_ElapsedTime += deltaMilliSeconds;
            m_UICamera.UpdateEntity(deltaMilliSeconds);
            m_GameNameModel.UpdateEntity(deltaMilliSeconds);

            base.UpdateEntity(deltaMilliSeconds);
        }

        /* ----------------------------------------
         UpdateControlData
        ---------------------------------------- */
        /// <summary>
        /// Allows the game component to update itself.
        /// </summary>
        /// <param name="deltaMilliSeconds">Elapsed time in milliseconds.</param>
        public override void UpdateControlData(float deltaMilliSeconds)
        {
            // Keeps counting down even after the menu hides, and the growing negative value drives
            // the title slide.
            m_TimeTilMenuHidden -= deltaMilliSeconds;
            // Sound requests last for one update; UpdateAudio reads whatever this pass sets.
            m_bPlayNavSound = false;
            m_bPlaySelSound = false;
            GameStatus.StatusType gameStatus = GameGlobals.g_GameStatus.GetCurrentStatus();

            // All input is ignored while the story is loading.
            if (GameGlobals.g_GameObject.IsLoadingStoryInProgress())
                return;

            // wake UI up from sleep mode (for never ending games)
            if (m_TimeTilMenuHidden < 0f && GameController.WasAnyControlTouched())
            {
                // While the menu is hidden, any control only wakes it; returning here stops that
                // same press from also acting on a menu.
                m_TimeTilMenuHidden = GetMenuHidingTime();
                if (!GameGlobals.g_GameObject.IsLoadingStoryInProgress() && !GameGlobals.g_GameObject.IntialHighscoresLoaded)
                {
                    // The first wake-up syncs the storage device once, and the flag on the game
                    // object stops it from running again.
                    GameGlobals.g_GameObject.IntialHighscoresLoaded = true;
                    GameGlobals.g_World.SyncStorageDevice(true);
                }
                return;
            }
            // in case the player is putting in his name for highscores, don't hide the UI
            else if (GameGlobals.g_GameStatus.IsPlayerEnteringName())
            {
                // The timeout is refreshed each update so the UI never hides during name entry.
                m_TimeTilMenuHidden = GetMenuHidingTime();
                return;
            }
            // launch or quit game loop with START button
            // also read button push to show help or restore game
            else if (gameStatus == GameStatus.StatusType.Cleaning || gameStatus == GameStatus.StatusType.Countdown)
            {
                // Go to pause menu
                if (GameController.WasButtonPushed(Buttons.Start) || !GameController.IsAnyPlayerConnected() || !GameGlobals.g_GameObject.IsActive)
                {
                    // Start, a disconnected controller or an inactive game window pauses play; the
                    // current status is saved so Resume can restore it.
                    m_StatusBeforePause = gameStatus;
                    GameGlobals.g_GameStatus.SetGameStatus(GameStatus.StatusType.Paused);
                    m_ActiveUI = UIType.PauseMenu;
                    m_TimeTilMenuHidden = GetMenuHidingTime();
                    m_bPlaySelSound = true;
                    m_MenuSelection = 0;
                }

                // In tutorial mode Back and B go to the tutorial, with a flag telling which of the
                // two was pressed; outside it, holding Back shows help.
                if (m_bTutorialMode)
                {
                    if (GameController.WasButtonPushed(Buttons.Back) || GameController.WasButtonPushed(Buttons.B))
                    {
                        GameGlobals.g_GameStatus.TutorialBackButtonPressed(GameController.WasButtonPushed(Buttons.B));
                    }
                }
                else if (GameController.IsButtonDown(Buttons.Back))
                {
                    m_RenderHelpScreen = true;
                }
                else
                {
                    m_RenderHelpScreen = false;
                }
            }
            // in main menu: navigation
            if (gameStatus == GameStatus.StatusType.Menu || gameStatus == GameStatus.StatusType.Paused)
            {
                // gameStatus was read at the top, so a pause entered above in this same update
                // starts menu navigation on the next update.
                m_MenuDelay -= deltaMilliSeconds;
                bool bMenuTimer = (m_MenuDelay < 0);
                bool bEditRight = false;
                bool bEditLeft = false;
                bool bEditMenu = false;
                Vector2 thumbLeft = GameController.GetThumbStickLeft();
                Vector2 thumbRight = GameController.GetThumbStickRight();

                // A fresh D-pad press moves at once, and a held one repeats each time the 200 ms
                // delay runs out; sticks past 0.8 move only when the delay has run out.
                if ((GameController.IsButtonDown(Buttons.DPadDown) && (bMenuTimer || GameController.WasButtonPushed(Buttons.DPadDown))) ||
                    (bMenuTimer && thumbLeft.Y < -0.8f) ||
                    (bMenuTimer && thumbRight.Y < -0.8f))
                {
                    m_MenuSelection++;
                    m_bPlayNavSound = true;
                    bEditMenu = true;
                }
                if ((GameController.IsButtonDown(Buttons.DPadUp) && (bMenuTimer || GameController.WasButtonPushed(Buttons.DPadUp))) ||
                    (bMenuTimer && thumbLeft.Y > 0.8f) ||
                    (bMenuTimer && thumbRight.Y > 0.8f))
                {
                    m_MenuSelection--;
                    m_bPlayNavSound = true;
                    bEditMenu = true;
                }

                // make sure that the menu selection stays in range
                List<String> menu = m_MenuEntries[(int)m_ActiveUI];
                // Wraps the selection at both ends; screens with a null list skip this.
                if (menu != null)
                {
                    if (m_MenuSelection < 0)
                    {
                        m_MenuSelection = menu.Count() - 1;
                        // In random mode the sequence entry is skipped, so wrapping up from the
                        // top lands on difficulty, index 2 of 4.
                        if (m_ActiveUI == UIType.GameMenu && GameGlobals.g_GameStatus.GameMode != (int)GameStatus.GameModeValues.Sequence)
                        {
                            m_MenuSelection = menu.Count() - 2;
                        }
                    }
                    if (m_MenuSelection >= menu.Count())
                        m_MenuSelection = 0;
                    // Also skips the sequence entry going down in random mode, sending index 3
                    // back to 0.
                    if (m_ActiveUI == UIType.GameMenu && GameGlobals.g_GameStatus.GameMode != (int)GameStatus.GameModeValues.Sequence && m_MenuSelection >= menu.Count() - 1)
                        m_MenuSelection = 0;
                }

                // allow to exit a menu screen with a press of the back, or action buttons
                if (GameController.WasButtonPushed(Buttons.A))
                {
                    // A, B and X act only on a fresh press, with no repeat while held.
                    EditCurrentMenuEntry(MenuEditType.Select);
                }
                if (GameController.WasButtonPushed(Buttons.B))
                {
                    EditCurrentMenuEntry(MenuEditType.Back);
                }
                if (GameController.WasButtonPushed(Buttons.X))
                {
                    EditCurrentMenuEntry(MenuEditType.XButton);
                }
                // Left and Right repeat like up and down and also mark the hold for sequence
                // acceleration.
                if ((GameController.IsButtonDown(Buttons.DPadLeft) && (bMenuTimer || GameController.WasButtonPushed(Buttons.DPadLeft))) ||
                        (bMenuTimer && thumbLeft.X < -0.8f) ||
                        (bMenuTimer && thumbRight.X < -0.8f))
                {
                    EditCurrentMenuEntry(MenuEditType.Left);
                    bEditMenu = true;
                    bEditLeft = true;
                }
                if ((GameController.IsButtonDown(Buttons.DPadRight) && (bMenuTimer || GameController.WasButtonPushed(Buttons.DPadRight))) ||
                        (bMenuTimer && thumbLeft.X > 0.8f) ||
                        (bMenuTimer && thumbRight.X > 0.8f))
                {
                    EditCurrentMenuEntry(MenuEditType.Right);
                    bEditMenu = true;
                    bEditRight = true;
                }

                // Releasing the direction clears its hold count so the next press steps by 1.
                if (!(GameController.IsButtonDown(Buttons.DPadLeft) || thumbLeft.X < -0.8f))
                {
                    m_WasHoldingLeft = 0;
                }
                if (!(GameController.IsButtonDown(Buttons.DPadRight) || thumbLeft.X > 0.8f))
                {
                    m_WasHoldingRight = 0;
                }

                // Any move or edit restarts the repeat delay and the hide countdown; a direction's
                // hold count grows only on the updates where that direction fired.
                if (bEditMenu)
                {
                    m_MenuDelay = c_MenuDelayMilliSec;
                    m_WasHoldingRight = (bEditRight ? (m_WasHoldingRight + 1) : 0);
                    m_WasHoldingLeft = (bEditLeft ? (m_WasHoldingLeft + 1) : 0);
                    m_TimeTilMenuHidden = GetMenuHidingTime();
                }
            }
        }

        /* ----------------------------------------
         SetRenderData
        ---------------------------------------- */
        public override void SetRenderData()
        {
            // Copies the screen and status values into the render data that the drawing methods
            // read back through the render-data clone.
            GameUIRenderData renderData = (GameUIRenderData)m_RenderFillData;
            renderData.gameStatus = GameGlobals.g_GameStatus.GetCurrentStatus();
            renderData.uiType = m_ActiveUI;
            renderData.difficulty = GameGlobals.g_GameStatus.Difficulty;
            renderData.gameMode = GameGlobals.g_GameStatus.GameMode;
            renderData.sequence = GameGlobals.g_GameStatus.SequenceNumber;
            renderData.activeGameStats = GameGlobals.g_GameStatus.GetRunningGameStats();
            renderData.lastLevelStats = GameGlobals.g_GameStatus.GetLastLevelStats();

            // The child camera and title model pass their state on in the same step.
            m_UICamera.SetRenderData();
            m_GameNameModel.SetRenderData();

            base.SetRenderData();
        }

        /* ----------------------------------------
         CloneRenderData
        ---------------------------------------- */
        public override void CloneRenderData()
        {
            // Clones the children's render data along with this entity's own.
            m_UICamera.CloneRenderData();
            m_GameNameModel.CloneRenderData();

            base.CloneRenderData();
        }

        /// <summary>
        /// Visible only while the countdown is positive and the rendered status is Menu or Paused;
        /// during play or after the timeout this returns false.
        /// </summary>
        public bool IsMenuVisible()
        {
            GameUIRenderData renderData = (GameUIRenderData)GetActiveRenderDataClone();

            if (m_TimeTilMenuHidden < 0)
            {
                return false;
            }
            else if (renderData.gameStatus != GameStatus.StatusType.Menu && renderData.gameStatus != GameStatus.StatusType.Paused)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Prepares off-screen images before ThreadDraw: with the menu visible it renders the title
        /// model, during play it redraws the mini-map, and on other hidden states it renders the
        /// title model for the title screen.
        /// </summary>
        public override void DrawTextures(float deltaMilliSeconds)
        {
            GameUIRenderData renderData = (GameUIRenderData)GetActiveRenderDataClone();

            List<string> menu = m_MenuEntries[(int)renderData.uiType];
            // Cleared each call so ThreadDraw shows only what this pass rendered.
            m_bRenderShipTexture = false;
            m_bRenderTitleTexture = false;

            if (IsMenuVisible())
            {
                Draw3DModelTexture(deltaMilliSeconds, false);
                base.DrawTextures(deltaMilliSeconds);
            }
            else
            {
                if (renderData.gameStatus == GameStatus.StatusType.Countdown ||
                    renderData.gameStatus == GameStatus.StatusType.Cleaning)
                {
                    // The mini-map is redrawn only when the current camera is not the vehicle's
                    // pilot camera.
                    if (GameGlobals.g_CurrCamera != GameGlobals.g_World.GetPlayerVehicle().GetPilotCamera())
                    {
                        m_MapRenderTarget.SetRenderTarget();
                        // clear render target
                        GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.Clear(Color.TransparentBlack);

                        GameGlobals.g_SpriteBatch.Begin(SpriteBlendMode.AlphaBlend);

                        // Zoom combines the dashboard zoom with the screen scale, and the map is
                        // centred by offsetting half the scaled size from the target centre.
                        Vector2 Zoom = 0.3f * GameGlobals.g_World.GetDashboard().GetMapZoomFactor() * Vector2.One * m_FontScale.Y;
                        int mapSize = GameGlobals.g_World.GetDashboard().GetMapTextureSize();

                        Vector2 mapPos = Vector2.Zero;
                        mapPos.X = (m_MapRenderTargetSize / 2 - mapSize * Zoom.X / 2);
                        mapPos.Y = (m_MapRenderTargetSize / 2 - mapSize * Zoom.Y / 2);

                        GameGlobals.g_World.GetDashboard().DrawMap(mapPos, Zoom);

                        GameGlobals.g_SpriteBatch.End();

                        m_MapRenderTarget.RestoreRenderTarget();
                    }
                }
                else
                {
                    Draw3DModelTexture(deltaMilliSeconds, false);
                }
            }
        }

        /// <summary>
        /// Renders a model into a target: the vehicle spinning into the half-screen target when
        /// bShip is set, otherwise the title model facing front into the title target. The global
        /// camera and the model's transform are swapped out and put back, so world drawing is left
        /// as it was.
        /// </summary>
        private void Draw3DModelTexture(float deltaMilliSeconds, bool bShip)
        {
            byte alpha = 0;
            GameModelEntity model = null;
            GameRenderTarget renderTarget = null;
            Vector3 camPos = Vector3.Zero;
            camPos.Y = 10f;
            camPos.Z = 40f;
            camPos.X = -5f;
            float rotAngle = 0f;

            if (bShip)
            {
                model = GameGlobals.g_World.GetPlayerVehicle();
                renderTarget = m_UIRenderTarget;

                // Adds pi per 3000 ms, one full turn every 6 seconds.
                m_UIViewAngle += (float)Math.PI * deltaMilliSeconds / 3000;
                rotAngle = m_UIViewAngle;

                m_bRenderShipTexture = true;
            }
            else
            {
                model = m_GameNameModel;
                renderTarget = m_TitleRenderTarget;

                m_UITitleAngle = 0;
                rotAngle = m_UITitleAngle;

                m_bRenderTitleTexture = true;
            }

            // The world camera is saved and replaced because the model drawing uses whatever
            // global camera is current.
            GameCamera camera = GameGlobals.g_CurrCamera;
            GameGlobals.g_CurrCamera = m_UICamera;
            m_UICamera.Transform = Matrix.Identity;
            m_UICamera.Translation = camPos;
            m_UICamera.LookAt = Vector3.Zero;

            renderTarget.SetRenderTarget();
            GameGlobals.g_GameObject.GraphicsDevice.RenderState.DepthBufferEnable = true;

            // Alpha 0 makes the background transparent, so only the model shows when the texture
            // is put on screen.
            Color backcol = Color.Black;
            backcol.A = alpha;
            GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.Clear(backcol);

            GameModelEntityRenderData modelRenderData = (GameModelEntityRenderData)model.GetActiveRenderDataClone();
            // The model's render transform is replaced with a pure Y rotation at the origin for
            // this draw and restored afterwards.
            Matrix saveTransform = modelRenderData.transform;

            modelRenderData.transform = Matrix.CreateRotationY(rotAngle);
            modelRenderData.transform.Translation = Vector3.Zero;

            // Draws the opaque, alpha-tested and translucent passes in that order so see-through
            // parts blend over solid ones.
            model.ThreadDraw(0f, RenderMode.Opaque);
            model.ThreadDraw(0f, RenderMode.OpaqueWithAlpha);
            model.ThreadDraw(0f, RenderMode.Translucent);

            // The camera and render target are restored in reverse order of their setup.
            modelRenderData.transform = saveTransform;

            renderTarget.RestoreRenderTarget();

            GameGlobals.g_CurrCamera = camera;
        }


        /// <summary>
        /// Draws the off-screen textures prepared in DrawTextures, then, in the translucent pass
        /// only, the visible menu screen or the play HUD, all within one sprite batch.
        /// </summary>
        public override void ThreadDraw(float deltaMilliSeconds, RenderMode renderMode)
        {
            GameUIRenderData renderData = (GameUIRenderData)GetActiveRenderDataClone();
            GameGlobals.g_SpriteBatch.Begin(SpriteBlendMode.AlphaBlend);

            // The vehicle image is placed at a quarter of the width and 60% of the height.
            if (m_bRenderShipTexture)
            {
                Vector2 shipPos = Vector2.Zero;
                shipPos.X = (GameGlobals.g_ScreenWidth / 4);
                shipPos.Y = (GameGlobals.g_ScreenHeight * 0.6f);

                GameGlobals.g_SpriteBatch.Draw(m_UIRenderTarget.GetTexture(), shipPos, Color.White);
            }

            if (m_bRenderTitleTexture)
            {
                DrawTitle();
            }

            // Menu and HUD text is drawn only in the translucent pass.
            if (renderMode == RenderMode.Translucent)
            {
                // show menu or HUD or stats
                if (IsMenuVisible())
                {
                    // Screens with a list go to DrawMenu; the rest are picked by screen type, and
                    // Credits is the remaining case.
                    List<string> menu = m_MenuEntries[(int)renderData.uiType];
                    if (menu != null)
                    {
                        DrawMenu(menu);
                    }
                    else if (renderData.uiType == UIType.Scores)
                    {
                        DrawScores(renderData);
                    }
                    else if (renderData.uiType == UIType.LevelCompleted || renderData.uiType == UIType.GameOver)
                    {
                        DrawLevelStats(renderData.uiType == UIType.GameOver);
                    }
                    else if (renderData.uiType == UIType.Story)
                    {
                        GameGlobals.g_LoadingScreen.ShowHelpScreen(m_StoryPageName);
                    }
                    else if (renderData.uiType == UIType.Instructions)
                    {
                        GameGlobals.g_LoadingScreen.ShowHelpScreen(m_InstructionPageName);
                    }
                    else
                    {
                        DrawCredits();
                    }
                }
                else if (renderData.gameStatus == GameStatus.StatusType.Countdown ||
                    renderData.gameStatus == GameStatus.StatusType.Cleaning)
                {
                    DrawGameHUD(deltaMilliSeconds);
                }

                // The help overlay is drawn after the HUD so it sits on top.
                if (m_RenderHelpScreen)
                {
                    GameGlobals.g_LoadingScreen.ShowHelpScreen("HelpScreen");
                }
            }
            GameGlobals.g_SpriteBatch.End();
        }

        /// <summary>
        /// Draws the best score, the title texture, a subtitle, a notice and the start prompt.
        /// While the menu is hidden the title slides down with the countdown and the notice moves
        /// up to make room.
        /// </summary>
        private void DrawTitle()
        {
            Vector2 titlePos = Vector2.Zero;

            // render high score
            List<GameStatus.HighscoreEntry> scores = GameGlobals.g_GameStatus.GetScores();
            string text = "";
            // With no stored scores the text stays empty and nothing visible is drawn.
            if (scores.Count > 0)
            {
                GameStatus.HighscoreEntry topScore = scores[0];
                text = String.Format("High Score {0}", topScore.score.ToString());
            }
            Vector2 HighscorePos = Vector2.Zero;
            Vector2 HighscoreScale = m_FontScale * 1.2f;
            // Centred using the measured width times the font scale.
            HighscorePos.X = (GameGlobals.g_ScreenWidth - (int)(m_ScoreFont.MeasureString(text).X * m_FontScale.X)) / 2;
            HighscorePos.Y = GameGlobals.g_TitleSafeArea.Y;

            // title pos
            titlePos.Y = GameGlobals.g_TitleSafeArea.Y;
            titlePos.X += GameGlobals.g_TitleSafeArea.X;

            // Black first, then the coloured copy one pixel up and left, giving a drop shadow; the
            // same pattern is used for the text throughout.
            GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, text, HighscorePos,
                Color.Black, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);
            HighscorePos.X -= 1;
            HighscorePos.Y -= 1;
            GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, text, HighscorePos,
                Color.LightYellow, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);

            // compute title height here
            if (m_TimeTilMenuHidden < 0)
            {
                // The title moves down 1 pixel per 10 ms hidden, from half the top margin, clamped
                // between the top margin and a quarter of the height; at 720 high it stops at 180.
                int yCutOff = GameGlobals.g_ScreenHeight / 4;
                titlePos.Y = -m_TimeTilMenuHidden / 10f;
                titlePos.Y += GameGlobals.g_TitleSafeArea.Y / 2;
                if (titlePos.Y < GameGlobals.g_TitleSafeArea.Y)
                    titlePos.Y = GameGlobals.g_TitleSafeArea.Y;
                if (titlePos.Y > yCutOff)
                    titlePos.Y = yCutOff;
            }

            // render title texture
            GameGlobals.g_SpriteBatch.Draw(m_TitleRenderTarget.GetTexture(), titlePos, Color.White);

            // render "of SL49"
            text = @"of SL49";
            Vector2 SL49Pos = Vector2.Zero;
            // The subtitle is centred and follows the title, sitting 2/7 of the screen height
            // below it.
            SL49Pos.X = (GameGlobals.g_ScreenWidth - (int)(m_MenuFont.MeasureString(text).X * m_FontScale.X)) / 2;
            SL49Pos.Y = titlePos.Y - GameGlobals.g_TitleSafeArea.Y / 2 + GameGlobals.g_ScreenHeight * 2 / 7;

            GameGlobals.g_SpriteBatch.DrawString(m_MenuFont, text, SL49Pos,
                Color.Black, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);
            SL49Pos.X -= 1;
            SL49Pos.Y -= 1;
            GameGlobals.g_SpriteBatch.DrawString(m_MenuFont, text, SL49Pos,
                Color.LightYellow, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);

            // render "copyright" unless entering credits
            if (m_ActiveUI != UIType.Credits)
            {
                // Not drawn on the credits screen.
                text = @"©2009 by Redbrook Studio -REDBROOK LLC-      All Rights Reserved";
                Vector2 CopyRightPos = Vector2.Zero;
                Vector2 textSize = m_ScoreFont.MeasureString(text);
                Vector2 CopyRightScale = m_FontScale;
                CopyRightScale *= 1.2f;
                CopyRightPos.X = (GameGlobals.g_ScreenWidth - (int)(textSize.X * CopyRightScale.X)) / 2;
                // As the title slides down, the notice rises by 1.4 times the title's offset from
                // the top margin, keeping the bottom margin clear.
                CopyRightPos.Y = GameGlobals.g_ScreenHeight - (int)((titlePos.Y - GameGlobals.g_TitleSafeArea.Y) * 1.4f) - textSize.Y - GameGlobals.g_TitleSafeArea.Y;

                GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, text, CopyRightPos,
                    Color.Black, 0, Vector2.Zero, CopyRightScale, SpriteEffects.None, 0);
                CopyRightPos.X -= 1;
                CopyRightPos.Y -= 1;
                GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, text, CopyRightPos,
                    Color.LightYellow, 0, Vector2.Zero, CopyRightScale, SpriteEffects.None, 0);
            }

            // render prompt (conly when title is visible)
            if (m_TimeTilMenuHidden < 0)
            {
                // The prompt appears only while the menu is hidden.
                AddPushButtonText("PUSH BUTTON TO START");
            }
        }

        /// <summary>
        /// Draws a centred bottom-line prompt whose height pulses with time and which is shifted up
        /// as it grows, so it bounces.
        /// </summary>
        private void AddPushButtonText(string text)
        {
            Vector2 promptScale = m_FontScale * 1.2f;            
            Vector2 promptPos = Vector2.Zero;
            Vector2 promptSize = m_ScoreFont.MeasureString(text);
            promptPos.X = (GameGlobals.g_ScreenWidth - (int)(promptSize.X * promptScale.X)) / 2;
            promptPos.Y = GameGlobals.g_ScreenHeight - promptSize.Y - GameGlobals.g_TitleSafeArea.Y;

            // integrate sin-function to get nice up and down jumps
            float sinValue = (float)Math.Sin(m_ElapsedTime / 150);
            // The sine has a period of about 942 ms (2π·150), and this maps it to a range of 0.8
            // to 1.2.
            sinValue /= 5f;
            sinValue += 1;

            promptScale.Y += sinValue;

            // Lifts the text by 22 pixels per unit of stretch, about 18 to 26 pixels, so the
            // taller text grows upward from the bottom edge.
            int shiftCompensation = (int)(sinValue * (-22f));
            promptPos.Y += shiftCompensation;
            GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, text, promptPos,
                Color.Black, 0, Vector2.Zero, promptScale, SpriteEffects.None, 0);
            promptPos.X -= 1;
            promptPos.Y -= 1;
            GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, text, promptPos,
                Color.White, 0, Vector2.Zero, promptScale, SpriteEffects.None, 0);
        }

        /// <summary>
        /// Draws the running play HUD: floating score popups, the level banner during the
        /// countdown, the mini-map and dashboard when not in the pilot view, and tutorial prompts.
        /// </summary>
        private void DrawGameHUD(float deltaMilliSeconds)
        {
            GameUIRenderData renderData = (GameUIRenderData)GetActiveRenderDataClone();
            GameGlobals.g_BiohazardMgr.GetMachines();

            // for all elements with a timer that is running
            for (int i = 0; i < m_ScoreDisplay.Count; ++i)
            {
                ScoreDisplay scoreDisplay = m_ScoreDisplay[i];

                // A slot's timer only counts down here, so popups hold their state while the HUD
                // is not drawn.
                if (scoreDisplay.timer > 0)
                {
                    Vector3 pos = scoreDisplay.worldPos;
                    // Takes the world position through view and projection, then divides by the
                    // resulting Z to place it on screen.
                    pos = Vector3.Transform(pos, GameGlobals.g_CurrCamera.View);
                    pos = Vector3.Transform(pos, GameGlobals.g_CurrCamera.Projection);

                    // Points with Z at or below zero are skipped for drawing, but their timer
                    // still runs down.
                    if (pos.Z > 0f)
                    {
                        Vector2 TempScreenPos = Vector2.Zero;
                        // X is multiplied by the aspect ratio and Z is divided by half the screen
                        // height before the divide maps the point into pixels around the screen
                        // centre.
                        pos.X *= ((float)GameGlobals.g_ScreenWidth/(float)GameGlobals.g_ScreenHeight);
                        pos.Z /= (GameGlobals.g_ScreenHeight / 2f);
                        TempScreenPos.X = (pos.X / pos.Z) + GameGlobals.g_ScreenWidth / 2;
                        TempScreenPos.Y = -(pos.Y / pos.Z) + GameGlobals.g_ScreenHeight / 2;

                        Color col = scoreDisplay.score < 0 ? Color.LightSalmon : Color.LightYellow;
                        // fade runs from 1 to 0. Alpha stays 255 for the first half and then falls
                        // linearly, for example fade 0.25 gives 127.
                        float fade = scoreDisplay.timer / scoreDisplay.timerBase;
                        col.A = (byte)(255f * (fade > .5f ? 1f : fade * 2f));

                        // Scale grows from 0 to 3 as the popup ages, so numbers start tiny and
                        // swell while fading.
                        float scale = (-fade + 1f) * 3f;
                        Vector2 scaleVec = Vector2.One;
                        scaleVec *= scale;

                        Vector2 txtSize = m_ScoreFont.MeasureString(scoreDisplay.text);
                        txtSize *= scaleVec;

                        // Centred on the projected point using the scaled text size.
                        TempScreenPos.X -= txtSize.X / 2f;
                        TempScreenPos.Y -= txtSize.Y / 2f;

                        GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, scoreDisplay.text, TempScreenPos, col, 0, Vector2.Zero, scaleVec, SpriteEffects.None, 0);
                    }

                    // update effect timer
                    scoreDisplay.timer -= deltaMilliSeconds;
                }
            }

            // The level banner shows while the countdown value is nonzero.
            if (GameGlobals.g_GameStatus.GetCountDown() != 0f)
            {
                int level, difficulty;
                GameStatus.GetLevelAndDiff(out level, out difficulty, renderData.activeGameStats.level_and_diff);
                m_TempString.Length = 0;
                m_TempString.Append("Level: ");
                m_TempString.Append(level);
                int xPos = ( GameGlobals.g_ScreenWidth - (int)(m_MenuFont.MeasureString(m_TempString).X * m_FontScale.X) ) / 2;
                int yPos = ( GameGlobals.g_ScreenHeight - (int)(m_MenuFont.MeasureString(m_TempString).Y * m_FontScale.Y) ) / 2;

                Vector2 textPos = Vector2.Zero;
                textPos.X = xPos;
                textPos.Y = yPos;

                GameGlobals.g_SpriteBatch.DrawString(m_MenuFont, m_TempString, textPos,
                    Color.Black, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);
                textPos.X = xPos - 1;
                textPos.Y = yPos - 1;
                GameGlobals.g_SpriteBatch.DrawString(m_MenuFont, m_TempString, textPos,
                    Color.Red, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);
            }

            // The map, gauges and LCD text are skipped in the pilot view.
            if( GameGlobals.g_CurrCamera != GameGlobals.g_World.GetPlayerVehicle().GetPilotCamera() )
            {
                // map
                Rectangle mapRect = Rectangle.Empty;
                // Bottom-left corner, 10 pixels in from the edges plus the title-safe margins.
                mapRect.X = 10;
                mapRect.Y = GameGlobals.g_ScreenHeight - m_MapRenderTargetSize;
                mapRect.Y -= 10;
                mapRect.Width = m_MapRenderTargetSize;
                mapRect.Height = m_MapRenderTargetSize;

                mapRect.X += GameGlobals.g_TitleSafeArea.X;
                mapRect.Y -= GameGlobals.g_TitleSafeArea.Y;

                GameGlobals.g_SpriteBatch.Draw(m_MapRenderTarget.GetTexture(), mapRect, Color.White);

                // speed
                GameGlobals.g_World.GetDashboard().DrawGauges(true);

                // radio chatter
                GameGlobals.g_World.GetDashboard().DrawLCDText(Vector2.One, true, deltaMilliSeconds);
            }

            if (m_bTutorialMode)
            {
                string tutorialText = GameGlobals.g_GameStatus.GetTutorialText(deltaMilliSeconds);
                // Null or empty text shows nothing; a single dash ends tutorial mode; any other
                // text names the help screen to show.
                if (tutorialText != null && tutorialText.Length > 0)
                {
                    if (tutorialText == "-")
                    {
                        m_bTutorialMode = false;
                    }
                    else
                    {
                        GameGlobals.g_LoadingScreen.ShowHelpScreen(tutorialText);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the given list centred, with the highlighted entry bouncing in red. The setup
        /// menu's value entries are rewritten in place first, and help lines follow below it.
        /// </summary>
        private void DrawMenu(List<string> menu)
        {
            GameUIRenderData renderData = (GameUIRenderData)GetActiveRenderDataClone();

            if (renderData.uiType == UIType.GameMenu)
            {
                // Labels are rebuilt from render data each frame, so changes made during input
                // appear at once.
                menu[1] = String.Format("{0}{1}", c_GameModeMenuText, renderData.gameMode == (int)GameStatus.GameModeValues.Sequence ? "Fixed Sequence" : "Random");
                if (renderData.difficulty == 1)
                {
                    menu[2] = String.Format("{0}{1} (Tutorial)", c_DifficultyMenuText, renderData.difficulty.ToString());
                }
                else
                {
                    menu[2] = String.Format("{0}{1}", c_DifficultyMenuText, renderData.difficulty.ToString());
                }
                // prepare sequence number for menu entries
                menu[3] = null;
                // Only sequence mode gets a sequence line; in random mode the null slot is skipped
                // in the loop below.
                if (renderData.gameMode == (int)GameStatus.GameModeValues.Sequence)
                {
                    menu[3] = String.Format("{0}{1} of {2}", "Sequence Number ", renderData.sequence.ToString(), GameStatus.c_MaxSequenceNumber);
                }
            }

            int yMenuLower = 0;
            // show menu entries
            for (int i = 0; i < menu.Count(); i++)
            {
                // Null entries take no space of their own, but the count still includes them when
                // the offset is computed.
                if (menu[i] != null)
                {
                    Vector2 menuScale = m_FontScale;
                    menuScale *= 0.9f;
                    int menuHeight = (int)(m_MenuFont.MeasureString(menu[i]).Y * menuScale.Y);
                    // Space left after the entries, split above them. For example 720 high,
                    // 40-pixel rows and 7 entries give 440, placed at 308 on the main menu (70%).
                    int menuOffset = GameGlobals.g_ScreenHeight - (menuHeight * menu.Count());
                    if (renderData.uiType == UIType.MainMenu)
                    {
                        menuOffset = menuOffset * 7 / 10;
                    }
                    else if (renderData.uiType == UIType.GameMenu || renderData.uiType == UIType.PauseMenu)
                    {
                        menuOffset = menuOffset * 6 / 10;
                    }
                    else
                    {
                        menuOffset /= 2;
                    }

                    int yMenu = (menuHeight * i) + menuOffset;
                    int menuWidth = (int)(m_MenuFont.MeasureString(menu[i]).X * menuScale.X);
                    int xMenu = (GameGlobals.g_ScreenWidth - menuWidth) / 2;

                    Vector2 FontScaleNow = menuScale;
                    int additionalShift = 0;

                    // check for selection
                    if (i == m_MenuSelection)
                    {
                        // integrate sin-function to get nice up and down jumps
                        float sinValue = (float)Math.Sin(m_ElapsedTime / 150);
                        // Gives a 0.3 to 0.7 added height for the highlighted entry, less than the
                        // prompt's bounce.
                        sinValue /= 5f;
                        sinValue += 0.5f;

                        FontScaleNow.Y += sinValue;

                        // Shifts the entry up as it stretches, so it grows upward.
                        additionalShift = (int)(sinValue * (-22f));
                    }

                    Vector2 ShadowPos = Vector2.Zero;
                    Vector2 TextPos = Vector2.Zero;
                    ShadowPos.X = (xMenu + 3);
                    ShadowPos.Y = (yMenu + 3) + additionalShift;
                    TextPos.X = (xMenu);
                    TextPos.Y = yMenu + additionalShift;

                    GameGlobals.g_SpriteBatch.DrawString(m_MenuFont, menu[i], ShadowPos,
                        Color.Black, 0, Vector2.Zero, FontScaleNow, SpriteEffects.None, 0);
                    GameGlobals.g_SpriteBatch.DrawString(m_MenuFont, menu[i], TextPos,
                        (i == m_MenuSelection ? Color.Red : Color.White), 0, Vector2.Zero, FontScaleNow, SpriteEffects.None, 0);

                    // Tracks the bottom of the last drawn entry, where the setup help text begins.
                    yMenuLower = yMenu + menuHeight;
                }
            }

            // show additional help text for changing sequence number
            if (renderData.uiType == UIType.GameMenu)
            {
                // prepare text lines...
                List<string> helpTextLines = new List<string>();

                // Help text explaining the two game modes, each line centred and stacked by its
                // measured height.
                helpTextLines.Add("in SEQUENCE game mode, the same level layout can be played repeatedly");
                helpTextLines.Add("each SEQUENCE NUMBER generates a different, but repeatable sequence");
                helpTextLines.Add(" ");
                helpTextLines.Add("in RANDOM game mode, the levels are always entirely different");

                for (int i = 0; i < helpTextLines.Count; i++)
                {
                    string text = helpTextLines[i];
                    Vector2 textSize = m_ScoreFont.MeasureString(text) * m_FontScale;
                    int xPos = (GameGlobals.g_ScreenWidth - (int)(textSize.X)) / 2;

                    Vector2 ShadowPos = Vector2.Zero;
                    Vector2 TextPos = Vector2.Zero;
                    ShadowPos.X = (xPos + 1);
                    ShadowPos.Y = (yMenuLower + 1);
                    TextPos.X = (xPos);
                    TextPos.Y = yMenuLower;

                    GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, text, ShadowPos,
                        Color.Black, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);
                    GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, text, TextPos,
                        Color.LightSkyBlue, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);

                    yMenuLower = yMenuLower + (int)(textSize.Y);
                }
            }
        }

        /// <summary>
        /// Shows the end-of-level or game-over summary: a heading, a reason or machine count, then
        /// stats from the last level's record, stacked and centred.
        /// </summary>
        private void DrawLevelStats(bool bGameOver)
        {
            GameUIRenderData renderData = (GameUIRenderData)GetActiveRenderDataClone();

            String text;
            int width = GameGlobals.g_ScreenWidth;
            int height = GameGlobals.g_ScreenHeight;
            int textHeight = (int)(m_ScoreFont.MeasureString("X").Y * m_FontScale.Y);
            // The ten-line block is centred vertically and then moved down two lines, for example
            // 720 high with 30-pixel lines gives (720 - 300) / 2 + 60 = 270.
            int yText = height - textHeight * 10;
            yText /= 2;
            yText += textHeight * 2;

            // render level and difficulty
            int level, difficulty;
            // Level and difficulty are unpacked from one combined field; only the level is shown
            // here.
            GameStatus.GetLevelAndDiff(out level, out difficulty, renderData.lastLevelStats.level_and_diff);
            if (bGameOver)
            {
                text = String.Format("Game Over");
            }
            else
            {
                text = String.Format("Level {0} Complete", level);
            }
            int xText = (int)(m_MenuFont.MeasureString(text).X * m_FontScale.X);
            xText = (width - xText) / 2;

            Vector2 textLoc = Vector2.Zero;
            textLoc.X = xText;
            textLoc.Y = yText;
            GameGlobals.g_SpriteBatch.DrawString(m_MenuFont, text, textLoc,
                Color.Black, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);

            textLoc.X = xText - 1;
            textLoc.Y = yText - 1;
            GameGlobals.g_SpriteBatch.DrawString(m_MenuFont, text, textLoc,
                Color.White, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);

            // render game over notice
            if (bGameOver)
            {
                // Picks the reason line from the value stored by GameOver.
                switch (m_GameOverReason)
                {
                    case GameOverReason.InfestationLimitExceeded:
                        text = String.Format("Infestation Limit Exceeded");
                        break;
                    case GameOverReason.NoGrowthsLeft:
                        text = String.Format("No hatchable growth left");
                        break;
                    case GameOverReason.ShipDestroyed:
                        text = String.Format("Vehicle destroyed");
                        break;
                    case GameOverReason.PlayerExited:
                        text = String.Format("Game interrupted");
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // render list of active machines
                int numMachines = GameGlobals.g_BiohazardMgr.GetMachines().Count;
                // The plural suffix is added only when more than one machine is running.
                text = String.Format("{0} Machine{1} running at full effectiveness", numMachines, numMachines > 1 ? "s":"");
            }
            xText = (int)(m_ScoreFont.MeasureString(text).X * m_FontScale.X);
            xText = (width - xText) / 2;
            // One and a half lines of gap before this line and the hive count; later lines are one
            // line apart.
            yText += textHeight + textHeight/2;
            textLoc.X = xText;
            textLoc.Y = yText;
            GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, text, textLoc,
                Color.Black, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);
            textLoc.X = xText - 1;
            textLoc.Y = yText - 1;
            GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, text, textLoc,
                Color.Yellow, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);

            // render created hive count for level
            text = String.Format("Created Hives: {0}", renderData.lastLevelStats.createdHives.ToString());
            xText = (int)(m_ScoreFont.MeasureString(text).X * m_FontScale.X);
            xText = (width - xText) / 2;
            yText += textHeight + textHeight / 2;
            textLoc.X = xText;
            textLoc.Y = yText;
            GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, text, textLoc,
                Color.Black, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);
            textLoc.X = xText - 1;
            textLoc.Y = yText - 1;
            GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, text, textLoc,
                Color.White, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);

            text = String.Format("Destroyed Hives: {0}", renderData.lastLevelStats.destroyedHives.ToString());
            xText = (int)(m_ScoreFont.MeasureString(text).X * m_FontScale.X);
            xText = (width - xText) / 2;
            yText += textHeight;
            textLoc.X = xText;
            textLoc.Y = yText;
            GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, text, textLoc,
                Color.Black, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);
            textLoc.X = xText - 1;
            textLoc.Y = yText - 1;
            GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, text, textLoc,
                Color.White, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);

            text = String.Format("Destroyed Bugs: {0}", renderData.lastLevelStats.destroyedBugs.ToString());
            xText = (int)(m_ScoreFont.MeasureString(text).X * m_FontScale.X);
            xText = (width - xText) / 2;
            yText += textHeight;
            textLoc.X = xText;
            textLoc.Y = yText;
            GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, text, textLoc,
                Color.Black, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);
            textLoc.X = xText - 1;
            textLoc.Y = yText - 1;
            GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, text, textLoc,
                Color.White, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);

            text = String.Format("Infestations removed: {0}", renderData.lastLevelStats.removedInfestations.ToString());
            xText = (int)(m_ScoreFont.MeasureString(text).X * m_FontScale.X);
            xText = (width - xText) / 2;
            yText += textHeight;
            textLoc.X = xText;
            textLoc.Y = yText;
            GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, text, textLoc,
                Color.Black, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);
            textLoc.X = xText - 1;
            textLoc.Y = yText - 1;
            GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, text, textLoc,
                Color.White, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);

            // render level completion bonus
            text = String.Format("Completion Bonus: {0}", renderData.lastLevelStats.levelCompletionBonus.ToString());
            xText = (int)(m_ScoreFont.MeasureString(text).X * m_FontScale.X);
            xText = (width - xText) / 2;
            yText += textHeight;
            textLoc.X = xText;
            textLoc.Y = yText;
            GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, text, textLoc,
                Color.Black, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);
            textLoc.X = xText - 1;
            textLoc.Y = yText - 1;
            GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, text, textLoc,
                Color.White, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);


            // render level score
            text = String.Format("Level Score: {0}", renderData.lastLevelStats.levelScore.ToString());
            xText = (int)(m_ScoreFont.MeasureString(text).X * m_FontScale.X);
            xText = (width - xText) / 2;
            yText += textHeight;
            textLoc.X = xText;
            textLoc.Y = yText;
            GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, text, textLoc,
                Color.Black, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);
            textLoc.X = xText - 1;
            textLoc.Y = yText - 1;
            GameGlobals.g_SpriteBatch.DrawString(m_ScoreFont, text, textLoc,
                Color.White, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);

            // render total score
            text = String.Format("Total Score: {0}", renderData.lastLevelStats.totalScore.ToString());
            // The total uses the larger menu font.
            xText = (int)(m_MenuFont.MeasureString(text).X * m_FontScale.X);
            xText = (width - xText) / 2;
            yText += textHeight;
            textLoc.X = xText;
            textLoc.Y = yText;
            GameGlobals.g_SpriteBatch.DrawString(m_MenuFont, text, textLoc,
                Color.Black, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);
            textLoc.X = xText - 1;
            textLoc.Y = yText - 1;
            GameGlobals.g_SpriteBatch.DrawString(m_MenuFont, text, textLoc,
                Color.White, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);
        }

        /// <summary>
        /// Draws the top ten scores, or fewer, as an eight-column table with a title row and a
        /// header row above the entries.
        /// </summary>
        private void DrawScores(GameUIRenderData data)
        {
            // draw the top scores
            int scoresNum = 10;
            List<GameStatus.HighscoreEntry> scores = GameGlobals.g_GameStatus.GetScores();
            // With fewer stored scores, only those rows are drawn; with none, just the title and
            // headers.
            if (scores.Count < scoresNum)
            {
                scoresNum = scores.Count;
            }

            int textHeight = (int)(m_ScoreFont.MeasureString("X").Y * m_FontScale.Y);
            int columnSizeDescription = GameGlobals.g_TitleSafeArea.Width / 10;
            int SizeWholeTable = columnSizeDescription * 8;

            // Vertical start from the number of score rows, for example 10 rows at 30 pixels on a
            // 720-high screen starts at 255.
            int yPos = (GameGlobals.g_ScreenHeight - (scoresNum - 3) * textHeight) / 2;
            // Rows 0 and 1 are the title and headers, so score rows run from 2 to scoresNum + 1.
            for (int y = 0; y < scoresNum + 2; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    String table = "";

                    SpriteFont currentFont = m_ScoreFont;
                    Color currentColor = Color.White;

                    if (y == 0)
                    {
                        if (x == 0)
                        {
                            table = "Top Scores";
                        }
                        currentFont = m_MenuFont;
                        currentColor = Color.LightSkyBlue;
                    }
                    else if (y == 1)
                    {
                        switch (x)
                        {
                            case 0:
                                table = "Rank";
                                break;
                            case 1:
                                table = "Name";
                                break;
                            case 2:
                                table = "Lvl/Diff";
                                break;
                            case 3:
                                table = "Score";
                                break;
                            case 4:
                                table = "Date";
                                break;
                            case 5:
                                table = "Time";
                                break;
                            case 6:
                                table = "Mode";
                                break;
                            case 7:
                                table = "Seq";
                                break;
                        }
                        currentColor = Color.Red;
                    }
                    else
                    {
                        // Score rows map to list index row minus 2, and rank is that index plus 1.
                        int currentScoreIndex = y - 2;
                        GameStatus.HighscoreEntry currentScore = scores[currentScoreIndex];

                        int level, diff;
                        GameStatus.GetLevelAndDiff(out level, out diff, currentScore.level_and_diff);
                        switch (x)
                        {
                            case 0:
                                table = (currentScoreIndex+1).ToString();
                                break;
                            case 1:
                                table = currentScore.name;
                                break;
                            case 2:
                                table = String.Format("{0}/{1}", level.ToString(), diff.ToString());
                                break;
                            case 3:
                                table = currentScore.score.ToString();
                                break;
                            case 4:
                                // Date and time use the short patterns of the current culture.
                                table = currentScore.time.ToShortDateString();
                                break;
                            case 5:
                                table = currentScore.time.ToShortTimeString();
                                break;
                            case 6:
                                table = currentScore.gameMode == (int)GameStatus.GameModeValues.Sequence ? "Fixed" : "Rand";
                                break;
                            case 7:
                                table = currentScore.gameMode == (int)GameStatus.GameModeValues.Sequence ? currentScore.sequence.ToString() : "-";
                                break;

                        }
                    }

                    // compute x position of text
                    float xOffsetPercent = 0f;
                    // Each column sits at a fixed fraction of the table width past the first
                    // column; the level column's header and data use different fractions.
                    switch (x)
                    {
                        case 0:     // rank
                            xOffsetPercent = -0.1076922f;
                            break;
                        case 1:     // name
                            xOffsetPercent = 0.0f;
                            break;
                        case 2:     // level/difficulty
                            xOffsetPercent = (y == 1) ? (3 * 0.0769230f) : (3.8f * 0.0769230f);
                            break;
                        case 3:     // score
                            xOffsetPercent = 0.39230728f;
                            break;
                        case 4:     // date
                            xOffsetPercent = 0.53846097f;
                            break;
                        case 5:     // time
                            xOffsetPercent = 0.7307685f;
                            break;
                        case 6:     // mode
                            xOffsetPercent = 0.91538364f;
                            break;
                        case 7:     // sequence
                            xOffsetPercent = 1.053845f;
                            break;
                    }

                    // The table starts one tenth of the safe-area width in from its left edge.
                    int xPos = columnSizeDescription + (int)(xOffsetPercent * SizeWholeTable);
                    xPos += GameGlobals.g_TitleSafeArea.X;

                    // print text
                    Vector2 Pos = Vector2.Zero;
                    Pos.X = xPos;
                    Pos.Y = yPos;
                    GameGlobals.g_SpriteBatch.DrawString(currentFont, table, Pos,
                        Color.Black, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);
                    Pos.X = xPos - 1;
                    Pos.Y = yPos - 1;
                    GameGlobals.g_SpriteBatch.DrawString(currentFont, table, Pos,
                        currentColor, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);
                }
                // The title row takes two line heights, so there is a gap before the headers.
                yPos += (y == 0 ? textHeight * 2 : textHeight);
            }
        }

        /* ----------------------------------------
         fixStringForHighscoreList
        ---------------------------------------- */
        public static String FixStringForHighscoreList(String text)
        {
            // Keeps only characters the score font has glyphs for, so names can be drawn with it;
            // the font must be loaded first.
            String newString = "";

            char[] arrayText = text.ToCharArray();

            for (int i = 0; i < arrayText.Count(); ++i)
            {
                // Unsupported characters are dropped rather than replaced, so a name made only of
                // them becomes empty.
                if (m_ScoreFont.Characters.Contains(arrayText[i]))
                {
                    newString += arrayText[i];
                }
            }
            return newString;
        }

        /* ----------------------------------------
         UpdateAudio
        ---------------------------------------- */
        /// <summary>
        /// Update audio for this object
        /// </summary>
        public override void UpdateAudio(float deltaMilliSeconds)
        {
            // Quick Menu navigation sound
            if (m_bPlayNavSound)
            {
                // Plays the one-shot cues requested during this frame's input handling.
                AudioHelper.PlayCue("UI_Navigate");
            }

            // Quick Menu selection sound
            if (m_bPlaySelSound)
            {
                AudioHelper.PlayCue("UI_Select");
            }

            // fade out and in menu music
            GameStatus.StatusType gameStatus = GameGlobals.g_GameStatus.GetCurrentStatus();
            // Music fades out during play and story loading and fades back in otherwise.
            if (gameStatus == GameStatus.StatusType.Cleaning ||
                gameStatus == GameStatus.StatusType.Countdown ||
                GameGlobals.g_GameObject.IsLoadingStoryInProgress())
            {
                if (m_MenuMusicVolume > 0)
                {
                    // Changes by 1 per 2000 ms, so a full fade takes two seconds, clamped at 0 and
                    // 1.
                    m_MenuMusicVolume -= deltaMilliSeconds / 2000f;
                    if (m_MenuMusicVolume < 0f)
                        m_MenuMusicVolume = 0f;
                }
            }
            else
            {
                if (m_MenuMusicVolume < 1f)
                {
                    m_MenuMusicVolume += deltaMilliSeconds / 2000f;
                    if (m_MenuMusicVolume > 1f)
                        m_MenuMusicVolume = 1f;
                }
            }

            // loop and fade this rock solid tune
            if (m_MenuMusic == null || m_MenuMusic.IsStopped)
            {
                // The theme restarts once stopped, but not while the story loads or the volume is
                // zero.
                if (!GameGlobals.g_GameObject.IsLoadingStoryInProgress() && m_MenuMusicVolume > 0)
                {
                    m_MenuMusic = AudioHelper.PlayCue("ContagionTheme");
                }
            }
            else
            {
                // fade out when game starts
                if (m_MenuMusicVolume == 0)
                {
                    // At zero volume the cue is paused, and it resumes once the volume rises
                    // again.
                    m_MenuMusic.Pause();
                }
                else
                {
                    if (m_MenuMusic.IsPaused)
                    {
                        m_MenuMusic.Resume();
                    }
                    // Applies the fading volume to the cue each update while it plays.
                    AudioHelper.SetVariable(m_MenuMusic, "Volume", m_MenuMusicVolume);
                }
            }

            base.UpdateAudio(deltaMilliSeconds);
        }

        /* ----------------------------------------
         DrawCredits
        ---------------------------------------- */
        private void DrawCredits()
        {
            // prepare text lines...
            List<string> creditTextLines = new List<string>();
            // Credits
            creditTextLines.Add("Credits");
            creditTextLines.Add("programming, design and music by TOBIAS RENWICK");
            creditTextLines.Add("additional code from MICROSOFT'S XNA SAMPLES and ZIGGYWARE");
            creditTextLines.Add(" ");
            creditTextLines.Add("Intro narrated by Nora Castellan");
            creditTextLines.Add("tatum ship based on high poly model by ORBISMODEL");
            creditTextLines.Add("maze textures and machine models by DEXSOFT");
            creditTextLines.Add("skyboxes by VELLIAN ~ dragonfly by ROB TENNANT");
            creditTextLines.Add("organic textures by LIAM DORSETT ~ drone by 3DRT");
            creditTextLines.Add("All other graphics content by TOBIAS RENWICK");
            creditTextLines.Add(" ");
            creditTextLines.Add("testing BRUNO, FELIX and");
            creditTextLines.Add("the XNA CREATORS CLUB COMMUNITY");

            // Credits start two fifths down the screen.
            int yPos = GameGlobals.g_ScreenHeight / 5 * 2;

            // show menu entries
            for (int i = 0; i < creditTextLines.Count(); i++)
            {
                string text = creditTextLines[i];
                // The first line is the heading, in the menu font and sky blue; the rest use the
                // score font.
                SpriteFont FontToUse = (i == 0) ? m_MenuFont : m_ScoreFont;
                Vector2 textSize = FontToUse.MeasureString(text) * m_FontScale;
                int xPos = (GameGlobals.g_ScreenWidth - (int)(textSize.X)) / 2;

                Vector2 ShadowPos = Vector2.Zero;
                Vector2 TextPos = Vector2.Zero;
                ShadowPos.X = (xPos + 1);
                ShadowPos.Y = (yPos + 1);
                TextPos.X = (xPos);
                TextPos.Y = yPos;

                GameGlobals.g_SpriteBatch.DrawString(FontToUse, text, ShadowPos,
                    Color.Black, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);
                GameGlobals.g_SpriteBatch.DrawString(FontToUse, text, TextPos,
                    (i == 0) ? Color.LightSkyBlue : Color.White, 0, Vector2.Zero, m_FontScale, SpriteEffects.None, 0);

                yPos = yPos + (int)(textSize.Y);
            }

            // The bouncing prompt at the bottom tells the player how to leave.
            AddPushButtonText("PUSH BUTTON TO RETURN TO MENU");
        }
    }
}
