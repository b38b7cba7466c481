/*
 * Holds the list of selectable player vehicles and the current selection, which wraps around in
 * both directions. It passes Initialize and LoadContent on to every vehicle, then sets both
 * cameras of each vehicle to a 75-degree field of view. Only one vehicle is added, so NextVehicle
 * and PreviousVehicle both return that same vehicle.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace MazeRace
{
    /// <summary>
    /// This is a game component that implements GameEntity.
    /// Player vehicles/race car types manager for the Player Vehicle Select screen.
    /// </summary>
    public class GameVehicleTypes : GameEntity
    {
        private List<GamePlayerVehicle> m_PlayerVehicleTypeInstances;
        /// <summary>
        /// Index of the selected vehicle. It stays within the list bounds while the list is
        /// non-empty.
        /// </summary>
        private int m_ActiveVehicleIndex;
        private GamePlayerVehicle m_ActiveVehicle;

        public GameVehicleTypes(String name) : base(name, typeof(GameEntityRenderData))
        {
            m_PlayerVehicleTypeInstances = new List<GamePlayerVehicle>();
            m_PlayerVehicleTypeInstances.Add(new GamePlayerVehicle("Tatum", "Vehicle\\Tatum\\Tatum"));

            // Default, select on load

            m_ActiveVehicleIndex = 0;
            // The list must hold at least one vehicle here, or indexing at 0 fails.
            m_ActiveVehicle = m_PlayerVehicleTypeInstances[m_ActiveVehicleIndex];

            // Copied only from the initial vehicle; changing the selection does not update it.
            DrawPriority = m_ActiveVehicle.DrawPriority;
        }

        public int GetTypeCount()
        {
            return m_PlayerVehicleTypeInstances.Count;
        }

        public GamePlayerVehicle NextVehicle()
        {
            m_ActiveVehicleIndex++;
            // Wraps forward: with three vehicles, index 2 goes back to 0.
            if (m_ActiveVehicleIndex >= m_PlayerVehicleTypeInstances.Count)
            {
                m_ActiveVehicleIndex = 0;
            }

            m_ActiveVehicle = m_PlayerVehicleTypeInstances[m_ActiveVehicleIndex];
            return m_ActiveVehicle;
        }

        public GamePlayerVehicle PreviousVehicle()
        {
            m_ActiveVehicleIndex--;
            if (m_ActiveVehicleIndex < 0)
            {
                // Wraps backward: from index 0 to the last vehicle.
                m_ActiveVehicleIndex = m_PlayerVehicleTypeInstances.Count - 1;
            }

            m_ActiveVehicle = m_PlayerVehicleTypeInstances[m_ActiveVehicleIndex];
            return m_ActiveVehicle;
        }

        public GamePlayerVehicle GetCurrentVehicle()
        {
            return m_ActiveVehicle;
        }

        public override void Initialize()
        {
            foreach (GamePlayerVehicle type in m_PlayerVehicleTypeInstances)
            {
                type.Initialize();
            }
            base.Initialize();
        }

        public override void LoadContent()
        {
            foreach (GamePlayerVehicle type in m_PlayerVehicleTypeInstances)
            {
                type.LoadContent();
                // Set after the vehicle's LoadContent, so this value overrides any field of view
                // the vehicle set. The cameras must exist by this point.
                type.GetPilotCamera().Fov = 75.0f;
                type.GetThirdPersonCamera().Fov = 75.0f;
            }
            base.LoadContent();
        }

    }
}
