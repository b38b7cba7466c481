// Stand-in for XNA 3.1 gamer services (Microsoft.Xna.Framework.GamerServices): the Guide finds one storage
// device at once; its on-screen keyboard prints its title and description and takes the next line of
// standard input as the typed text (an empty line accepts the default). Sign-in is not rebuilt: no gamer
// is signed in.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class GamerServicesComponent : IGameComponent
    {
        public GamerServicesComponent(Game game)
        {
        }

        public void Initialize()
        {
        }
    }

    public abstract class Gamer
    {
        private static SignedInGamerCollection s_SignedInGamers = new SignedInGamerCollection();

        public static SignedInGamerCollection SignedInGamers
        {
            get { return s_SignedInGamers; }
        }

        public string Gamertag { get; }
    }

    public sealed class SignedInGamer : Gamer
    {
        public PlayerIndex PlayerIndex { get; }
    }

    public sealed class SignedInGamerCollection : ReadOnlyCollection<SignedInGamer>
    {
        internal SignedInGamerCollection()
            : base(new List<SignedInGamer>())
        {
        }
    }

    public static class Guide
    {
        // The result handed to a guide callback
        private sealed class GuideResult : IAsyncResult
        {
            internal AsyncCallback m_Callback;
            internal object m_State;
            internal string m_Text;
            internal bool m_bCompleted = false;

            public object AsyncState
            {
                get { return m_State; }
            }

            public WaitHandle AsyncWaitHandle
            {
                get { return null; }
            }

            public bool CompletedSynchronously
            {
                get { return false; }
            }

            public bool IsCompleted
            {
                get { return m_bCompleted; }
            }
        }

        private static GuideResult s_Keyboard;  // the keyboard waiting for its line

        public static bool IsVisible
        {
            get { return s_Keyboard != null; }
        }

        #region Storage device selector
        public static IAsyncResult BeginShowStorageDeviceSelector(AsyncCallback callback, object state)
        {
            GuideResult result = new GuideResult();
            result.m_State = state;
            result.m_bCompleted = true;
            callback(result);
            return result;
        }

        public static StorageDevice EndShowStorageDeviceSelector(IAsyncResult result)
        {
            return new StorageDevice();
        }
        #endregion

        #region On-screen keyboard
        public static IAsyncResult BeginShowKeyboardInput(PlayerIndex player, string title, string description,
            string defaultText, AsyncCallback callback, object state)
        {
            GuideResult result = new GuideResult();
            result.m_Callback = callback;
            result.m_State = state;
            result.m_Text = defaultText;
            s_Keyboard = result;

            // the keyboard's screen: its title, description and the text it starts with
            Console.Out.WriteLine(String.Join(Environment.NewLine, "--", title, description, defaultText));
            return result;
        }

        public static string EndShowKeyboardInput(IAsyncResult result)
        {
            return ((GuideResult)result).m_Text;
        }

        // One game tick: the waiting keyboard takes the next input line; true while it shows
        internal static bool UpdateKeyboard()
        {
            GuideResult keyboard = s_Keyboard;
            if (keyboard == null)
            {
                return false;
            }

            string line = GamePad.ReadLine();
            if (line != null)
            {
                if (line.Length > 0)
                {
                    keyboard.m_Text = line;
                }
                keyboard.m_bCompleted = true;
                s_Keyboard = null;
                keyboard.m_Callback(keyboard);
            }
            return true;
        }
        #endregion
    }
}
