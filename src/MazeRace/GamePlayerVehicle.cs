using System;
using Microsoft.Xna.Framework;

using MazeRace.Biohazard;

namespace MazeRace
{
    // SHELL: the player's ship (issue 7 fills it in)
    public class GamePlayerVehicle : GameVehicle
    {
        public GamePlayerVehicle(string name, string filename)
            : base(name, filename)
        {
            m_VehicleType = VehicleType.Player;
        }

        public float Damage { get; set; }
        public bool FiringSpray { get { return false; } }
        public bool FiringWitherRay { get { return false; } }
        public bool FiringHatchRay { get { return false; } }
        public bool FiringFlamethrower { get { return false; } }

        public Machine GetRapairingMachine()
        {
            return null;
        }
    }
}
