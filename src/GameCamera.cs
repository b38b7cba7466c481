/*
 * Keeps a camera's view and projection matrices in step with its transform and lens settings, and
 * hands a snapshot of them to the render thread. The hiding Transform, Translation and Rotation
 * setters and the LookAt setter rebuild the view, while Near, Far, Fov and SetFrustum rebuild the
 * projection; a value assigned directly to View or Projection is replaced by the next such
 * rebuild. SetRenderData copies transform, view and projection into GameCameraRenderData, and its
 * Clone carries them into the copy that the GetRender methods read. Each update also moves the
 * audio listener to the camera.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using MazeRace.Utilities;

namespace MazeRace
{
    public class GameCameraRenderData : GameModelEntityRenderData
    {
        public Matrix view;
        public Matrix projection;

        public GameCameraRenderData() : base() { }
        public GameCameraRenderData( Type renderDataType ) : base( renderDataType ) { }
        
        public override IRenderData Clone()
        {
            GameCameraRenderData newRenderData = (GameCameraRenderData) base.Clone();
            // Matrices are structs, so these assignments copy values and the clone does not change
            // when the camera later moves.
            newRenderData.transform = transform;
            newRenderData.view = view;
            newRenderData.projection = projection;
            return newRenderData;
        }
    }

    public class GameCamera : GameModelEntity
    {       
        bool m_bHasTarget = false;
        AudioListener m_AudioListener;    
        Matrix m_view = Matrix.Identity;
        Matrix m_projection = Matrix.Identity;
        float m_fov_deg = 45.0f;
        float m_near = 0.1f;
        float m_far = 100.0f;
        Vector3 m_lookat = Vector3.Zero;
        int m_BoneIndex = -1;

        Vector3 m_LastAudioPos = Vector3.Zero;

        public GameCamera(string name)
            : base(name, "Camera\\Camera", typeof(GameCameraRenderData))
        {
            m_AudioListener = new AudioListener();
            // The projection is built at construction, so the graphics device viewport must
            // already exist; the render clone may not exist yet, which SetProjection checks for.
            SetProjection();
        }

        public Matrix GetRenderTransform()
        {
            GameCameraRenderData cameraRenderData = (GameCameraRenderData)GetActiveRenderDataClone();
            return cameraRenderData.transform;
        }

        public Matrix GetRenderView()
        {
            GameCameraRenderData cameraRenderData = (GameCameraRenderData)GetActiveRenderDataClone();
            return cameraRenderData.view;
        }

        public Matrix GetRenderProjection()
        {
            GameCameraRenderData cameraRenderData = (GameCameraRenderData)GetActiveRenderDataClone();
            return cameraRenderData.projection;
        }

        public int BoneIndex 
        {
            get { return m_BoneIndex; }
            set { m_BoneIndex = value; }
        }

        public float Near
        {
            get { return m_near; }
            set { m_near = value; SetProjection(); }
        }

        public float Far
        {
            get { return m_far; }
            set { m_far = value; SetProjection(); }
        }

        public float Fov
        {
            get { return m_fov_deg; }
            set { m_fov_deg = value; SetProjection(); }
        }

        public void SetFrustum( float near, float far )
        {
            m_near = near;
            m_far = far;
            SetProjection(); 
        }

        public Vector3 LookAt
        {
            get { return m_lookat; }
            set { m_bHasTarget = true; m_lookat = value; SetView(); }
        }

        public Matrix View
        {
            get
            {
                return m_view;
            }
            set
            {
                m_view = value;              
            }
        }

        public Matrix Projection
        {
            get
            {
                return m_projection;
            }
            set
            {
                m_projection = value;                
            }
        }

        /// <summary>
        /// Declared with new, so assigning through a GameModelEntity reference uses the base
        /// property and does not rebuild the view; the same holds for Translation and Rotation.
        /// </summary>
        public new Matrix Transform
        {
            get
            {
                return base.Transform;
            }
            set
            {
                base.Transform = value;                
                SetView();
            }
        }

        public new Vector3 Translation
        {
            get 
            { 
                return base.Translation; 
            }
            set
            {
                base.Translation = value;
                SetView();
            }
        }

        public new Matrix Rotation
        {
            get { return base.Rotation; }
            set
            {
                base.Rotation = value;
                SetView();
            }
        }

        public AudioListener GetAudioListener()
        {
            return m_AudioListener;
        }

        public void SetProjection()
        {
            // Fov is stored in degrees, so the default 45 becomes about 0.785 radians.
            float fov_rad = MathHelper.ToRadians(m_fov_deg);
            m_projection = Matrix.CreatePerspectiveFieldOfView(
                fov_rad,
                GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.Viewport.AspectRatio,
                m_near,
                m_far);

            // Also patches the active render clone, so a lens change takes effect without waiting
            // for the next SetRenderData.
            GameCameraRenderData cameraRenderData = (GameCameraRenderData)GetActiveRenderDataClone();
            if (cameraRenderData != null)
                cameraRenderData.projection = m_projection;
        }

        public void SetView()
        {            
            // Without a look-at target, subtracting Forward puts the target on the transform's
            // Backward side, so the view looks along Backward. Once LookAt is set, m_bHasTarget is
            // never cleared in this class, so later transform changes keep aiming at that point.
            Vector3 target = (m_bHasTarget) ? m_lookat : Transform.Translation - Transform.Forward;
            m_view = Matrix.CreateLookAt(Transform.Translation, target, Transform.Up);
        }

        public Vector3 GetViewVector()
        {
            Vector3 target = (m_bHasTarget) ? m_lookat : Transform.Translation - Transform.Forward;            
            return Vector3.Normalize(target - Transform.Translation);                                                  
        }

        public override void UpdateEntity( float deltaMilliSeconds )
        {
            // The position this returns is passed back in on the next update.
            m_LastAudioPos = AudioHelper.SetAudioData(null, m_AudioListener, Transform, m_LastAudioPos);

            base.UpdateEntity(deltaMilliSeconds);
        }

        public override void SetRenderData()
        {
            GameCameraRenderData pRenderData = (GameCameraRenderData)m_RenderFillData;

            pRenderData.transform = Transform;
            pRenderData.view = View;
            pRenderData.projection = Projection;

            base.SetRenderData();
        }        

        /// <summary>
        /// Empty, because the camera itself is not drawn.
        /// </summary>
        public override void ThreadDraw(float deltaMilliSeconds, RenderMode renderMode)
        {
        }
    }
}
