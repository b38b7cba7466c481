/*
 * Evaluates a Catmull–Rom curve segment between p1 and p2. It uses cubic Hermite blending, with
 * tangents taken from the neighbouring points p0 and p3.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;

namespace MazeRace.Utilities
{
    class Spline
    {
        // Catmull–Rom spline http://en.wikipedia.org/wiki/Centripetal_Catmull–Rom_spline  
        public static Vector3 Interpolate(float s, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
        {
            //s from interval <0,1>

            float s3 = s * s * s;
            float s2 = s * s;

            // At s=0, a1 is 1 and the other weights are 0, so the result is p1. At s=1, a2 is 1,
            // so the result is p2.
            float a1 = 2.0f * s3 - 3.0f * s2 + 1;
            float a2 = -2.0f * s3 + 3.0f * s2;
            float a3 = 1.0f * s3 - 2.0f * s2 + s;
            float a4 = 1.0f * s3 - s2;

            //Tangents at p1 and p2
            Vector3 v1 = 0.5f * (p2 - p0);
            // Each tangent is half the difference between the two points on either side of it.
            Vector3 v2 = 0.5f * (p3 - p1);

            return a1 * p1 + a2 * p2 + a3 * v1 + a4 * v2;
        }


    }
}
