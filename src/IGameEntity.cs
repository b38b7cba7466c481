using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MazeRace
{
    //The types of rendering mode for render data drawing method
    public enum RenderMode
    {
        /// <summary>
        /// Opaque is pinned to 0, so default(RenderMode) and any unset field of this type mean
        /// Opaque. The later values follow in declaration order.
        /// </summary>
        Opaque = 0,
        OpaqueWithAlpha,
        Translucent,
    }

    /// <summary>
    /// Update work is split into separate hooks for controls, entity, physics, collision and audio,
    /// and drawing into render-data and draw hooks, so callers can run each phase across all
    /// entities in turn. ThreadDraw takes a RenderMode, so one entity can be drawn in several
    /// passes.
    /// </summary>
    public interface IGameEntity
    {
        //Get/set transformation matrix of object
        Matrix Transform { get; set; }

        //Get/set translation component of transformation matrix
        Vector3 Translation { get; set; }

        //Get/set rotation component of transformation matrix
        Matrix Rotation { get; set; }

        //Called to initialize data
        void Initialize();

        //Called to load content (.fbx, .spriteFont, etc.)
        void LoadContent();

        //Called to refresh the render data
        void CloneRenderData();

        //Called to update controls and control data, such as applying forces to velocity
        void UpdateControlData(float deltaMilliSeconds);

        //Called to update misc entity data
        void UpdateEntity(float deltaMilliSeconds);

        //Called to update the world matrix of the object using physics data
        void UpdatePhysics(float deltaMilliSeconds);

        //Called to make this object check collision with the other object
        void CheckCollision(IGameEntity other);

        //Called when a collision occurs
        void HandleCollision(Vector3 collisionNormal, float deltaMilliSeconds);

        //Called to write values to the render data buffer
        void PostRenderProcessing();

        //Called to set the render data used
        void SetRenderData();

        //Called to update audio data if the entity requires audio
        void UpdateAudio(float deltaMilliSeconds);

        //Called to draw 2D sprites/text/whatever non-mesh stuff the entity wants
        //These are drawn after all 3D meshes are drawn by this entity
        void DrawTextures(float deltaMilliSeconds);

        //Called to begin drawing this object
        void ThreadDraw(float deltaMilliSeconds, RenderMode renderMode);
    }
}
