// Stand-in for XNA 3.1 XACT audio (Microsoft.Xna.Framework.Audio): the engine and banks open their
// placeholder files, and every cue is silent: it keeps XACT's states and variables, and a played cue
// ends at the next AudioEngine.Update, as a zero-length sound would.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Xna.Framework.Audio
{
    public enum AudioStopOptions
    {
        Immediate
    }

    public class AudioEngine
    {
        internal int m_UpdateCount = 0;

        public AudioEngine(string settingsFile)
        {
            Open(settingsFile);
        }

        public void Update()
        {
            m_UpdateCount++;
        }

        // XACT files are relative to the program's directory
        internal static void Open(string fileName)
        {
            string path = Path.Combine(AppContext.BaseDirectory, fileName.Replace('\\', '/'));
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Could not find file '" + path + "'.", path);
            }
        }
    }

    public class WaveBank
    {
        public WaveBank(AudioEngine audioEngine, string nonStreamingWaveBankFilename)
        {
            AudioEngine.Open(nonStreamingWaveBankFilename);
        }
    }

    public class SoundBank
    {
        private AudioEngine m_Engine;

        public SoundBank(AudioEngine audioEngine, string filename)
        {
            AudioEngine.Open(filename);
            m_Engine = audioEngine;
        }

        /// <summary>
        /// The name is not read, so every name gives a new silent cue, whereas XNA looks the cue up
        /// by name in the sound bank.
        /// </summary>
        public Cue GetCue(string name)
        {
            return new Cue(m_Engine);
        }
    }

    public class Cue
    {
        private enum State
        {
            Prepared,
            Playing,
            Stopped
        }

        private AudioEngine m_Engine;
        private State m_State = State.Prepared;
        private bool m_bPaused = false;
        private int m_PlayedAtUpdate;
        private Dictionary<string, float> m_Variables = new Dictionary<string, float>();

        internal Cue(AudioEngine engine)
        {
            m_Engine = engine;
        }

        #region State
        public bool IsPrepared
        {
            get { return CurrentState() == State.Prepared; }
        }

        // a paused cue is still playing, as in XACT
        public bool IsPlaying
        {
            get { return CurrentState() == State.Playing; }
        }

        public bool IsPaused
        {
            get { return CurrentState() == State.Playing && m_bPaused; }
        }

        public bool IsStopped
        {
            get { return CurrentState() == State.Stopped; }
        }

        // the sound has no length: it ends at the first engine update after it plays
        private State CurrentState()
        {
            if (m_State == State.Playing && !m_bPaused && m_Engine.m_UpdateCount != m_PlayedAtUpdate)
            {
                m_State = State.Stopped;
            }
            return m_State;
        }
        #endregion

        #region Control
        public void Play()
        {
            if (CurrentState() != State.Prepared)
            {
                throw new InvalidOperationException("This cue has already been played.");
            }
            m_State = State.Playing;
            m_PlayedAtUpdate = m_Engine.m_UpdateCount;
        }

        public void Pause()
        {
            if (CurrentState() == State.Playing)
            {
                m_bPaused = true;
            }
        }

        public void Resume()
        {
            if (IsPaused)
            {
                m_bPaused = false;
                m_PlayedAtUpdate = m_Engine.m_UpdateCount;
            }
        }

        /// <summary>
        /// The option is not read: every stop here is immediate.
        /// </summary>
        public void Stop(AudioStopOptions options)
        {
            m_State = State.Stopped;
            m_bPaused = false;
        }
        #endregion

        #region Variables
        /// <summary>
        /// A variable that was never set reads as 0 here, and any name can be set, whereas XNA's
        /// cue variables are the ones its sound bank defines.
        /// </summary>
        public float GetVariable(string name)
        {
            float value;
            m_Variables.TryGetValue(name, out value);
            return value;
        }

        public void SetVariable(string name, float value)
        {
            m_Variables[name] = value;
        }

        // XACT's 3D sets the cue's Distance variable
        public void Apply3D(AudioListener listener, AudioEmitter emitter)
        {
            SetVariable("Distance", Vector3.Distance(listener.Position, emitter.Position));
        }
        #endregion
    }
}
