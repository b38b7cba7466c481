/*
 * Tracks three separate frame-rate averages for CPU, render and audio updates, each kept in slot
 * 0, 1 or 2 of three parallel arrays. Each public Update_ method passes one frame's elapsed
 * milliseconds into the shared Update, which recomputes that slot's average in batches of frames.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace MazeRace
{
    public class GameFPSTracker
    {

        const int c_FrameCount = 20; // how many frames until update average fps

        int[] m_ElapsedFrameCount = new int[3];
        float[] m_ElapsedTime = new float[3];

        /// <summary> CPU / Render / Audio </summary>
        float[] m_CurrAverage = new float[3];

        public GameFPSTracker()
        {
            for (int i = 0; i < 3; i++)
            {
                m_ElapsedFrameCount[i] = 0;
                m_ElapsedTime[i] = 0.0f;
                m_CurrAverage[i] = 0.0f;
            }

        }

        /// <summary>
        /// Setters overwrite the current average directly, and the next completed batch replaces
        /// it.
        /// </summary>
        public float FPS_CPU { get { return m_CurrAverage[0]; } set { m_CurrAverage[0] = value; } }
        public float FPS_Render { get { return m_CurrAverage[1]; } set { m_CurrAverage[1] = value; } }
        public float FPS_Audio { get { return m_CurrAverage[2]; } set { m_CurrAverage[2] = value; } }

        public void Update_CPU(float deltaMilliSeconds) { Update(deltaMilliSeconds, 0); }
        public void Update_Render(float deltaMilliSeconds) { Update(deltaMilliSeconds, 1); }
        public void Update_Audio(float deltaMilliSeconds) { Update(deltaMilliSeconds, 2); }
        private void Update(float deltaMilliSeconds, int index)
        {
            m_ElapsedFrameCount[index]++;
            m_ElapsedTime[index] += deltaMilliSeconds;
            // The average is refreshed on the 21st call, because the count must exceed
            // c_FrameCount. Both accumulators then reset, so each batch starts from zero.
            if (m_ElapsedFrameCount[index] > c_FrameCount)
            {
                m_CurrAverage[index] = m_ElapsedTime[index];


                // Frames per second is 1000 divided by the mean frame time. For example, 21 frames
                // totalling 350 ms average 16.67 ms each, which gives about 60 FPS. A zero total
                // gives an infinite float result.
                m_CurrAverage[index] = 1000.0f / (m_CurrAverage[index] / m_ElapsedFrameCount[index]);

                m_ElapsedFrameCount[index] = 0;
                m_ElapsedTime[index] = 0.0f;
            }
        }
    }
}
