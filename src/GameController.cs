using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace MazeRace
{
    /// <summary>
    /// Static input state for up to four pads. UpdateControllerStates must run once per frame
    /// before any query, because the pushed and up checks compare against the previous frame.
    /// </summary>
    public class GameController
    {
        private const int MaxPlayers = 4;

        /// <summary>
        /// Indexed by (int)PlayerIndex; One to Four map to 0 to 3, matching MaxPlayers.
        /// </summary>
        private static GamePadState[] m_CurrGamePadStates = new GamePadState[MaxPlayers];

        private static GamePadState[] m_LastGamePadStates = new GamePadState[MaxPlayers];

        private static bool[] m_ConnectedPlayers = new bool[MaxPlayers];

        //Whether or not the controllers have been initialized
        private static bool m_Init = false;

        //Who the current active player is (whoever presses a button first becomes the active player)
        //During gameplay, the active player does not change no matter who presses buttons
        private static PlayerIndex m_ActivePlayer = PlayerIndex.One;

        /// <summary>
        /// Starts true so queries made before the first update report a player as connected.
        /// </summary>
        private static bool m_AnyPlayerConnected = true;

        private static bool m_PlayingGame = false;

        public static void UpdateControllerStates()
        {
            //Update all gamepad slots
            for (int i = 0; i < MaxPlayers; i++)
            {
                // Copy current into last before polling. Polling first would make both arrays
                // equal, and WasButtonPushed would never fire.
                m_LastGamePadStates[i] = m_CurrGamePadStates[i];
                m_CurrGamePadStates[i] = GamePad.GetState((PlayerIndex)i);
            }

            //Whether or not we are currently playing the game, this affects how controls are handled
            m_PlayingGame = GameGlobals.g_GameStatus.GetCurrentStatus() == GameStatus.StatusType.Cleaning ||
                GameGlobals.g_GameStatus.GetCurrentStatus() == GameStatus.StatusType.Countdown;

            //Check for any connected players
            m_AnyPlayerConnected = false;
            for (PlayerIndex playerIndex = PlayerIndex.One; playerIndex <= PlayerIndex.Four; playerIndex++)
            {
                if (GamePad.GetState(playerIndex).IsConnected)
                {
                    m_AnyPlayerConnected = true;
                    m_ConnectedPlayers[(int)playerIndex] = true;

                    //Default the active player as the first player connected
                    if (!m_Init)
                    {
                        m_Init = true;
                        m_ActivePlayer = playerIndex;
                    }
                }
                else
                    m_ConnectedPlayers[(int)playerIndex] = false;
            }            
        }

        //Returns the active player index when playing the game
        public static PlayerIndex GetActivePlayerIndex()
        {
            return m_ActivePlayer;
        }

        public static bool IsAnyPlayerConnected()
        {
            return m_AnyPlayerConnected;
        }

        public static bool IsButtonDown(Buttons button)
        {
            //If playing the game, control is restricted to the active player
            //During level intro, the active player is the player that pressed the Start button to begin the game
            if (m_PlayingGame)
            {
                // In gameplay the other pads are ignored entirely.
                return m_CurrGamePadStates[(int)m_ActivePlayer].IsButtonDown(button);
            }
            else
            {
                //If in menu, any player can control the menu
                //The player that presses a button first becomes the active player
                for (int i = 0; i < MaxPlayers; i++)
                {
                    // This query has a side effect: the lowest-index pad holding the button
                    // becomes the active player.
                    if (m_CurrGamePadStates[i].IsButtonDown(button))
                    {
                        m_ActivePlayer = (PlayerIndex)i;
                        return true;
                    }
                }

                return false;
            }
        }

        public static bool WasButtonUp(Buttons button)
        {
            //If playing the game, control is restricted to the active player
            //During level intro, the active player is the player that pressed the Start button to begin the game
            if (m_PlayingGame)
            {
                return m_LastGamePadStates[(int)m_ActivePlayer].IsButtonUp(button);
            }
            else
            {
                //If in menu, any player can control the menu
                //A pad that only had the button up does not become the active player
                for (int i = 0; i < MaxPlayers; i++)
                {
                    // Pads that are not connected report every button up, so in menus this is true
                    // whenever any slot is empty.
                    if (m_LastGamePadStates[i].IsButtonUp(button))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// True only on the frame the button goes from up to down, so holding it fires once.
        /// </summary>
        public static bool WasButtonPushed(Buttons button)
        {
            //If playing the game, control is restricted to the active player
            //During level intro, the active player is the player that pressed the Start button to begin the game
            if (m_PlayingGame)
            {
                if (m_CurrGamePadStates[(int)m_ActivePlayer].IsButtonDown(button) &&
                    (m_LastGamePadStates[(int)m_ActivePlayer].IsButtonUp(button)))
                {
                    return true;
                }
            }
            //If in menu, any player can control the menu
            //The player that presses a button first becomes the active player
            else
            {
                for (int i = 0; i < MaxPlayers; i++)
                {
                    if (m_CurrGamePadStates[i].IsButtonDown(button) &&
                        (m_LastGamePadStates[i].IsButtonUp(button)))
                    {
                        m_ActivePlayer = (PlayerIndex)i;
                        return true;
                    }
                }
            }

            return false;
        }

        //Returns the thumb-stick value of the active player when playing the game
        //When in the menu, any input from connected players are allowed
        public static Vector2 GetThumbStickLeft()
        {
            Vector2 stick;

            //During gameplay, input is only from the player that pressed start to begin the game
            if (m_PlayingGame)
            {
                stick = m_CurrGamePadStates[(int)m_ActivePlayer].ThumbSticks.Left;
                return stick;
            }
            //During menus, input can come from any of the 4 players
            else
            {
                // Each axis is taken from whichever pad has the largest magnitude on that axis, so
                // X and Y can come from different pads. For example, (0.8, 0.1) and (0.2, -0.5)
                // give (0.8, -0.5). On equal magnitudes the lower index wins.
                Vector2 highestStick = Vector2.Zero;
                for (int i = 0; i < MaxPlayers; i++)
                {
                    Vector2 h = m_CurrGamePadStates[i].ThumbSticks.Left;
                        if (System.Math.Abs(h.X) > System.Math.Abs(highestStick.X))
                        {
                            highestStick.X = h.X;
                        }
                        if (System.Math.Abs(h.Y) > System.Math.Abs(highestStick.Y))
                        {
                            highestStick.Y = h.Y;
                        }
                }

                return highestStick;
            }
        }

        //Returns the thumb-stick value of the active player when playing the game
        //When in the menu, any input from connected players are allowed
        public static Vector2 GetThumbStickRight()
        {
            Vector2 stick;

            //During gameplay, input is only from the player that pressed start to begin the game
            if (m_PlayingGame)
            {
                stick = m_CurrGamePadStates[(int)m_ActivePlayer].ThumbSticks.Right;
                return stick;
            }
            //During menus, input can come from any of the 4 players
            else
            {
                Vector2 highestStick = Vector2.Zero;
                for (int i = 0; i < MaxPlayers; i++)
                {
                    Vector2 h = m_CurrGamePadStates[i].ThumbSticks.Right;
                        if (System.Math.Abs(h.X) > System.Math.Abs(highestStick.X))
                        {
                            highestStick.X = h.X;
                        }
                        if (System.Math.Abs(h.Y) > System.Math.Abs(highestStick.Y))
                        {
                            highestStick.Y = h.Y;
                        }
                }

                return highestStick;
            }
        }

        public static float GetTriggerLeft()
        {
            float leftTrigger;

            //During gameplay, input is only from the player that pressed start to begin the game
            if (m_PlayingGame)
            {
                leftTrigger = m_CurrGamePadStates[(int)m_ActivePlayer].Triggers.Left;
                return leftTrigger;
            }
            //During menus, input can come from any of the 4 players
            else
            {
                // Triggers are never negative, so starting from zero returns zero when no pad
                // presses one.
                float highestTrigger = 0.0f;
                for (int i = 0; i < MaxPlayers; i++)
                {
                    if (m_CurrGamePadStates[i].Triggers.Left > highestTrigger)
                        highestTrigger = m_CurrGamePadStates[i].Triggers.Left;
                }

                return highestTrigger;
            }
        }

        public static float GetTriggerRight()
        {
            float rightTrigger;
            
            //During gameplay, input is only from the player that pressed start to begin the game
            if (m_PlayingGame)
            {
                rightTrigger = m_CurrGamePadStates[(int)m_ActivePlayer].Triggers.Right;
                return rightTrigger;
            }
            //During menus, input can come from any of the 4 players
            else
            {
                float highestTrigger = 0.0f;
                for (int i = 0; i < MaxPlayers; i++)
                {
                    if (m_CurrGamePadStates[i].Triggers.Right > highestTrigger)
                        highestTrigger = m_CurrGamePadStates[i].Triggers.Right;
                }

                return highestTrigger;
            }
        }

        //Function to see if any controller control is touched, this will allow you to join in mid-game
        public static bool WasAnyControlTouched()
        {
            //Go through all the buttons
            if (IsButtonDown(Buttons.A) || IsButtonDown(Buttons.B) ||
                IsButtonDown(Buttons.X) || IsButtonDown(Buttons.Y) ||
                IsButtonDown(Buttons.DPadDown) || IsButtonDown(Buttons.DPadUp) ||
                IsButtonDown(Buttons.DPadLeft) || IsButtonDown(Buttons.DPadRight) ||
                IsButtonDown(Buttons.RightShoulder) || IsButtonDown(Buttons.LeftShoulder) ||
                IsButtonDown(Buttons.Back) || IsButtonDown(Buttons.Start))
            {
                return true;
            }

            //Check the triggers
            float leftTrigger = GetTriggerLeft();
            float rightTrigger = GetTriggerRight();
            // The 0.1 threshold ignores small resting values from triggers and sticks.
            if ((leftTrigger > 0.1f) || (rightTrigger > 0.1f))
                return true;

            //Check the thumb-sticks
            Vector2 stickLeft = GetThumbStickLeft();
            Vector2 stickRight = GetThumbStickRight();
            if ((System.Math.Abs(stickLeft.X) > 0.1f) || (System.Math.Abs(stickLeft.Y) > 0.1f) ||
                (System.Math.Abs(stickRight.X) > 0.1f) || (System.Math.Abs(stickRight.Y) > 0.1f))
                return true;

            return false;
        }
    }
}
