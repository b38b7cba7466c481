/*
 * Holds one XACT audio engine, sound bank and wave bank in static fields; InitAudio loads them
 * from the Content\Audio folder and must run before any other member. SetAudioData fills an
 * emitter and/or a listener from a world transform, with X mirrored.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace MazeRace.Utilities
{
    class AudioHelper
    {
        public const string c_AudioPath = "Content\\Audio\\";
        static AudioEngine soundEngine;
        static SoundBank soundBank;
        static WaveBank waveBank;

        public static void InitAudio()
        {
            soundEngine = new AudioEngine(c_AudioPath + "MazeRace.xgs");
            soundBank = new SoundBank(soundEngine, c_AudioPath + "SoundBank.xsb");
            waveBank = new WaveBank(soundEngine, c_AudioPath + "WaveBank.xwb");
        }

        public static void UpdateAudio()
        {
            soundEngine.Update();
        }

        public static Vector3 SetAudioData(AudioEmitter emitter, AudioListener listener, Matrix transform, Vector3 lastPosition)
        {
            Vector3 position = transform.Translation;
            Vector3 up = transform.Up;
            Vector3 forward = transform.Forward;

            // X is mirrored, so lastPosition must be the value this method returned on the
            // previous call, which is already mirrored.
            position.X = -position.X;
            up.X = -up.X;
            forward.X = -forward.X;

            Vector3 velocity = position - lastPosition;
            // A move of more than 100 units in one call, such as a teleport, gives zero velocity
            // instead of a huge one.
            if (velocity.Length() > 100)
            {
                velocity = Vector3.Zero;
            }
            velocity *= 30;
            if (emitter != null)
            {
                emitter.Position = position;
                emitter.Up = up;
                emitter.Forward = forward;
                emitter.Velocity = velocity;
            }
            if (listener != null)
            {
                listener.Position = position;
                listener.Up = up;
                listener.Forward = forward;
                listener.Velocity = velocity;
            }
            return position;
        }

        public static Cue GetCue(string name)
        {
            return soundBank.GetCue(name);
        }

        public static Cue PlayCue(string name)
        {
            Cue cue = soundBank.GetCue(name);
            cue.Play();
            return cue;
        }

        public static void Apply3D(Cue cue, AudioListener listener, AudioEmitter emitter)
        {
            cue.Apply3D(listener, emitter);
        }

        public static void SetVariable(Cue cue, string name, float value)
        {
            cue.SetVariable(name, value);
        }

        public static float GetVariable(Cue cue, string name)
        {
            return cue.GetVariable(name);
        }

        /// <summary>
        /// Starts a prepared cue that is not playing, and resumes one that Stop paused.
        /// </summary>
        public static void Play(Cue cue)
        {                                    
            if (!cue.IsPlaying && cue.IsPrepared)
            {
                cue.Play();
            }
            if (cue.IsPaused)
            {
                cue.Resume();
            }
        }

        public static void Stop(Cue cue)
        {
            // Pauses rather than stops, so Play can resume the same cue.
            if (cue.IsPlaying)
            {
                cue.Pause();
            }
        }
    }
}
