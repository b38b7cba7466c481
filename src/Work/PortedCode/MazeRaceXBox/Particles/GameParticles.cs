using System;
using Microsoft.Xna.Framework;

namespace MazeRace
{
    // SHELL: particle systems (issue 6 fills it in)
    public class GameParticles : GameEntity
    {
        public enum ParticleType
        {
            ProjectileTrail,
            BugSpray,
            Fire,
            SmokePlume,
            Spray,
            FlameThrower
        }

        public GameParticles(string name, ParticleType type)
            : base(name, typeof(GameEntityRenderData))
        {
        }

        public void ThreadDrawUpdate(float deltaMilliSeconds, RenderMode renderMode, Vector3 position, Vector3 velocity)
        {
        }
    }
}
