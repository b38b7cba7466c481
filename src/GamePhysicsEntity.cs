/*
 * Moves the entity each physics step using a linear velocity and a quaternion angular velocity,
 * which callers build up through the thrust and angular-velocity methods, and then damps both.
 * UpdatePhysics saves the transform from before the move. HandleCollision restores that saved
 * transform and bounces both velocities. A collision is therefore undone correctly only when
 * UpdatePhysics ran earlier in the same step.
 */
using Microsoft.Xna.Framework;
using System;
using MazeRace.Utilities;

namespace MazeRace
{
    public class GamePhysicsEntity : GameModelEntity
    {
        private const float c_TranslationDampFactor = 0.0012f;
        private const float c_RotationDampFactor = 0.01f;
        private const float c_CollisionTranslationDamping = 0.5f;
        private const float c_CollisionRotationDamping = 0.8f;

        /// <summary>
        /// Accumulated velocity. AddThrust and MultiplyThrust change it, and UpdatePhysics damps it
        /// once per step.
        /// </summary>
        private Vector3 m_linearVelocity = Vector3.Zero;
        /// <summary>
        /// Copy of the linear velocity actually used for the last move, after the height limit has
        /// scaled any upward speed.
        /// </summary>
        private Vector3 m_appliedLinearVelocity = Vector3.Zero;
        private Quaternion m_angularVelocity = Quaternion.Identity;

        /// <summary>
        /// Transform from before the most recent UpdatePhysics move; HandleCollision snaps back to
        /// it.
        /// </summary>
        private Matrix m_lastTransform = Matrix.Identity;

        #region Constructors
        public GamePhysicsEntity(string name, string filename)
            : base(name, filename) {
        }

        public GamePhysicsEntity(string name, string filename, Type renderDataType)
            : base(name, filename, renderDataType) {
        }
        #endregion

        #region Accessor Methods

        /// <summary>
        /// Leaves m_appliedLinearVelocity untouched, so its getter keeps reporting the last move
        /// until UpdatePhysics runs again.
        /// </summary>
        public void ResetPhysicsData() {
            m_linearVelocity = Vector3.Zero;
            m_angularVelocity = Quaternion.Identity;
            m_lastTransform = Matrix.Identity;
        }

        public void AddThrust(Vector3 thrust) {
            m_linearVelocity += thrust;
        }

        public void MultiplyThrust(float factor) {
            m_linearVelocity *= factor;
        }

        public void AddAngularVelocity(Vector3 axis, float angle) {
            m_angularVelocity += Quaternion.CreateFromAxisAngle(axis, angle);
        }

        public Vector3 GetLinearVelocity() {
            return m_linearVelocity;
        }

        public virtual Vector3 GetAppliedLinearVelocity() {
            return m_appliedLinearVelocity;
        }

        public virtual Quaternion GetAngularVelocity() {
            return m_angularVelocity;
        }
        #endregion

        #region Method Overrides

        public override void UpdatePhysics(float deltaMilliSeconds) {
            m_lastTransform = Transform;
            m_appliedLinearVelocity = m_linearVelocity;

            // Above this height upward speed is scaled down linearly. At Y 333.2 the factor is 1 -
            // 58.8/117.6 = 0.5, and at Y 392 it reaches zero. Downward speed is never scaled.
            if (Translation.Y > 274.4f && m_linearVelocity.Y > 0.0f) {
                float height_pct = 1.0f - ((Translation.Y - 274.4f) / 117.600006f);
                m_appliedLinearVelocity.Y *= height_pct;
            }

            // Velocity is expressed in units per 100 ms, so a speed of 2.0 over a 16 ms step moves
            // 0.32 units.
            Translation += (m_appliedLinearVelocity * deltaMilliSeconds / 100.0f);

            // The angular velocity is multiplied onto the current orientation. Normalizing
            // afterwards keeps a scaled, non-unit quaternion from skewing the rotation matrix.
            Quaternion rotationHelper = Quaternion.CreateFromRotationMatrix(Rotation);
            rotationHelper *= m_angularVelocity;
            rotationHelper.Normalize();
            Rotation = Matrix.CreateFromQuaternion(rotationHelper);

            // Damping is linear in the step length. At 16 ms the linear velocity keeps 1 - 0.0192
            // = 0.9808 of its value and the angular velocity keeps 0.84.
            m_linearVelocity *= (1.0f - c_TranslationDampFactor * deltaMilliSeconds);
            m_angularVelocity *= (1.0f - c_RotationDampFactor * deltaMilliSeconds);

            base.UpdatePhysics(deltaMilliSeconds);
        }

        public override void HandleCollision(Vector3 collisionNormal, float deltaMilliSeconds) {
            Transform = m_lastTransform;

            float linLength = m_linearVelocity.Length();
            if (linLength > 0) {
                // Reflects the velocity about the entity's CollisionNormal, then rescales it to
                // half the old speed: a speed of 10 leaves as 5 in the mirrored direction. The
                // zero-length check avoids normalizing a zero vector.
                m_linearVelocity = Vector3.Reflect(m_linearVelocity, CollisionNormal);
                m_linearVelocity.Normalize();
                m_linearVelocity *= (linLength * c_CollisionTranslationDamping);
            }

            float angLength = m_angularVelocity.Length();
            // Reverses the spin by inverting the quaternion, then scales it to 0.8 of its former
            // length.
            m_angularVelocity = Quaternion.Inverse(m_angularVelocity);
            m_angularVelocity.Normalize();
            m_angularVelocity *= angLength * c_CollisionRotationDamping;
        }

        #endregion
    }
}
