/*
 * Turns pad input into the ship's controls and weapon flags each frame, repairs damage near a
 * machine and adds damage on collisions. UpdateControlData clears every control, then sets only
 * what the current control type allows before the base class applies them. UpdateEntity, while the
 * ship is damaged, picks the nearest machine within one grid size and lets it repair.
 * HandleCollision raises Damage by the impact speed.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

using MazeRace.Biohazard;

namespace MazeRace
{
    // The player's ship: flies and fires from the pad, takes crash damage and is repaired at machines
    public class GamePlayerVehicle : GameVehicle
    {
        #region Members
        private const float c_TurnScale = 0.15f;        // full stick turns c_TurnFactor * this per ms
        private const float c_MaxLookAngle = MathHelper.PiOver2;
        /// <summary>
        /// At 0.05 per second, a 16 ms frame removes 0.0008 damage.
        /// </summary>
        private const float c_RepairRate = 0.05f;       // 5 % damage repaired per second

        /// <summary>
        /// Set by UpdateEntity each frame; null while undamaged or when no machine is in range.
        /// </summary>
        private Machine m_RepairingMachine;
        #endregion

        #region Constructors
        public GamePlayerVehicle(string name, string filename)
            : base(name, filename) {
            m_VehicleType = VehicleType.Player;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Grows in HandleCollision and is repaired down to zero, not below, in UpdateEntity.
        /// </summary>
        public float Damage { get; set; }
        public bool FiringSpray { get; private set; }
        public bool FiringWitherRay { get; private set; }
        public bool FiringHatchRay { get; private set; }
        public bool FiringFlamethrower { get; private set; }
        #endregion

        #region Accessor Methods
        public Machine GetRapairingMachine() {
            return m_RepairingMachine;
        }
        #endregion

        #region Method Overrides
        public override void UpdateControlData(float deltaMilliSeconds) {
            GameStatus status = GameGlobals.g_GameStatus;
            GameStatus.ControlType control = status.GetCurrentControlType();

            // Every control is cleared first, so any control the current type does not set stays
            // zero for the base class.
            m_Thrust = m_Brake = m_Turn = m_Elevator = m_Boost = 0.0f;
            m_LookingSide = m_LookingVert = 0.0f;
            FiringSpray = FiringWitherRay = FiringHatchRay = FiringFlamethrower = false;

            // the countdown starts every level at rest
            if (control == GameStatus.ControlType.VehicleLook) {
                ResetPhysicsData();
            }

            // look around and switch cameras
            if (control != GameStatus.ControlType.MenuControl) {
                Vector2 look = GameController.GetThumbStickRight();
                m_LookingSide = -look.X * c_MaxLookAngle;
                m_LookingVert = look.Y * c_MaxLookAngle;

                if (GameController.WasButtonPushed(Buttons.RightStick)) {
                    // The right stick switches between the pilot and third-person cameras; from
                    // any other camera it goes to the pilot camera.
                    GameGlobals.g_RequestedNewCamera = (GameGlobals.g_CurrCamera == m_PilotCam) ? m_ThirdPersonCam : m_PilotCam;
                }
            }

            // fly and fire
            if (control == GameStatus.ControlType.VehicleFull) {
                Vector2 stick = GameController.GetThumbStickLeft();
                m_Turn = -stick.X * c_TurnFactor * c_TurnScale;
                m_Elevator = stick.Y * c_ElevatorFactor;
                m_Brake = GameController.GetTriggerLeft() * c_BrakeFactor;

                // Boost needs the button held, boost allowed by the status and reserve left. The
                // reserve drains by deltaMilliSeconds times the use factor / 1000 and is clamped
                // at zero.
                if (GameController.IsButtonDown(Buttons.LeftShoulder) && status.BoostAvailable() && (m_BoostReserve > 0.0f)) {
                    m_Boost = c_BoostFactor;
                    m_BoostReserve = Math.Max(0.0f, m_BoostReserve - deltaMilliSeconds * status.GetBoostUseFactor() / 1000.0f);
                }
                // Boost is added to thrust, so it pushes even with the right trigger released.
                m_Thrust = GameController.GetTriggerRight() * c_ThrustFactor + m_Boost;

                FiringSpray = GameController.IsButtonDown(Buttons.A);
                FiringHatchRay = GameController.IsButtonDown(Buttons.Y);
                // Holding Y suppresses X, so at most one of the two rays fires.
                FiringWitherRay = GameController.IsButtonDown(Buttons.X) && !FiringHatchRay;
                FiringFlamethrower = GameController.IsButtonDown(Buttons.RightShoulder);

                if (GameController.WasButtonPushed(Buttons.B) && status.BombAvailable()) {
                    GameGlobals.g_World.GetPlayerEquipment().TriggerRadiationBomb();
                }
                if (GameController.WasButtonPushed(Buttons.LeftStick) && status.GatesAvailable()) {
                    GameGlobals.g_BiohazardMgr.ToggleGate();
                }
            }

            // The base class runs after the fields are set, so it sees this frame's input.
            base.UpdateControlData(deltaMilliSeconds);
        }

        public override void UpdateEntity(float deltaMilliSeconds) {
            // the nearest machine within a tile repairs a damaged ship
            m_RepairingMachine = null;
            if (Damage > 0.0f) {
                // Only machines strictly closer than one grid size count, and the nearest of them
                // does the repair.
                float minDistance = GameRaceTrack.c_GridSize;
                foreach (Machine machine in GameGlobals.g_BiohazardMgr.GetMachines()) {
                    float distance = (machine.MachineTransform.Translation - Translation).Length();
                    if (distance < minDistance) {
                        minDistance = distance;
                        m_RepairingMachine = machine;
                    }
                }

                if (m_RepairingMachine != null) {
                    Damage = Math.Max(0.0f, Damage - deltaMilliSeconds * c_RepairRate / 1000.0f);
                }
            }

            base.UpdateEntity(deltaMilliSeconds);
        }

        public override void HandleCollision(Vector3 collisionNormal, float deltaMilliSeconds) {
            // a crash damages the ship by the speed it hits with
            float impactSpeed = -Vector3.Dot(GetLinearVelocity(), CollisionNormal);
            if (impactSpeed > 0.0f) {
                Damage += impactSpeed * GameGlobals.g_GameStatus.GetPlayerVehicleDamageFactor();
            }

            base.HandleCollision(collisionNormal, deltaMilliSeconds);
        }
        #endregion
    }
}
