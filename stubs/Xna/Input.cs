// Stand-in for the XNA 3.1 controller (Microsoft.Xna.Framework.Input.GamePad). Pad one is connected and
// played from standard input: each game tick takes the next line, which names the Buttons held for that
// frame (e.g. "A", "DPadDown", "RightTrigger LeftThumbstickLeft"); "*N" at the end holds it for N frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Microsoft.Xna.Framework.Input
{
    public static class GamePad
    {
        private static readonly GamePadState s_Idle = new GamePadState(Vector2.Zero, Vector2.Zero, 0, 0, (Buttons)0);

        private static Queue<string> s_Lines;   // lines read, not yet used
        private static GamePadState s_Held;     // what the current line holds
        private static int s_HeldFrames;        // frames it still holds
        private static GamePadState s_State;    // pad one this frame

        public static GamePadState GetState(PlayerIndex playerIndex)
        {
            return playerIndex == PlayerIndex.One ? s_State : new GamePadState();
        }

        #region Standard input
        // A new reader on the standard input of now: the lines of an earlier run are dropped
        internal static void StartReader()
        {
            TextReader input = Console.In;
            Queue<string> lines = new Queue<string>();
            s_Lines = lines;
            s_Held = s_State = s_Idle;
            s_HeldFrames = 0;

            Thread reader = new Thread(delegate()
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    lock (lines)
                    {
                        lines.Enqueue(line);
                    }
                }
            });
            reader.IsBackground = true;
            reader.Start();
        }

        // The next waiting line, or null if none waits
        internal static string ReadLine()
        {
            Queue<string> lines = s_Lines;
            lock (lines)
            {
                return lines.Count > 0 ? lines.Dequeue() : null;
            }
        }

        // One game tick: nothing is held while the guide shows
        internal static void Advance(bool bGuideVisible)
        {
            if (bGuideVisible)
            {
                s_State = s_Idle;
                return;
            }
            if (s_HeldFrames <= 0)
            {
                string line = ReadLine();
                s_Held = line == null ? s_Idle : Parse(line, out s_HeldFrames);
            }
            s_HeldFrames--;
            s_State = s_Held;
        }

        private static GamePadState Parse(string line, out int frames)
        {
            frames = 1;
            int star = line.LastIndexOf('*');
            if (star >= 0)
            {
                int.TryParse(line.Substring(star + 1), out frames);
                line = line.Substring(0, star);
            }

            Buttons buttons = 0;
            foreach (string word in line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (Enum.IsDefined(typeof(Buttons), word))
                {
                    buttons |= (Buttons)Enum.Parse(typeof(Buttons), word);
                }
            }

            Vector2 left = Stick(buttons, Buttons.LeftThumbstickLeft, Buttons.LeftThumbstickRight, Buttons.LeftThumbstickDown, Buttons.LeftThumbstickUp);
            Vector2 right = Stick(buttons, Buttons.RightThumbstickLeft, Buttons.RightThumbstickRight, Buttons.RightThumbstickDown, Buttons.RightThumbstickUp);
            return new GamePadState(left, right, Trigger(buttons, Buttons.LeftTrigger), Trigger(buttons, Buttons.RightTrigger), buttons);
        }

        // full deflection towards each direction held
        private static Vector2 Stick(Buttons buttons, Buttons left, Buttons right, Buttons down, Buttons up)
        {
            return new Vector2(Trigger(buttons, right) - Trigger(buttons, left), Trigger(buttons, up) - Trigger(buttons, down));
        }

        // full travel when held
        private static float Trigger(Buttons buttons, Buttons trigger)
        {
            return (buttons & trigger) != 0 ? 1.0f : 0.0f;
        }
        #endregion
    }
}
