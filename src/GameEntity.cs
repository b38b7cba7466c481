/*
 * Keeps per-entity render snapshots so that update code and drawing code can work on different
 * copies of an entity's render state. Each GameEntity owns one fill object, which update code
 * writes, and a ring of c_RenderCloneListSize preallocated instances. CloneRenderData copies the
 * fill object's values into the slot at the static s_CurrentUpdateFillIndex, and
 * GetActiveRenderDataClone returns the slot at s_CurrentRenderReadIndex. Both indices are static,
 * so every entity writes and reads the same slot number at any moment. The Clone overrides copy
 * fields into an existing slot object rather than allocating a new one.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace MazeRace
{
    public class GameEntityRenderData : IRenderData
    {
        public GameEntityRenderData()
        {
            // Derived parameterless constructors also run this, so m_RenderDataType holds the base
            // type until GameEntity overwrites it on the fill object.
            m_RenderDataType = typeof(GameEntityRenderData);
        }
        public GameEntityRenderData(Type renderDataType)
        {
            m_RenderDataType = renderDataType;
        }
        public Type m_RenderDataType;
        /// <summary>
        /// Set only on an entity's fill object, where it is the same array as that entity's
        /// m_RenderCloneList. The slot instances leave it null, so Clone works only when called on
        /// the fill object.
        /// </summary>
        public IRenderData[] m_RenderInstanceList;
        /// <summary>
        /// Returns the existing instance at the current fill slot, not a new object; overrides then
        /// copy their fields into it. With a fill index of 3, for example, the fill values land in
        /// slot 3 of the shared array.
        /// </summary>
        public virtual IRenderData Clone()
        {
            return m_RenderInstanceList[GameEntity.s_CurrentUpdateFillIndex];
        }
    }
    public class GameModelEntityRenderData : GameEntityRenderData
    {
        public GameModelEntityRenderData()
        { }
        public GameModelEntityRenderData(Type renderDataType)
            : base(renderDataType)
        { }

        public Matrix transform;
        public Matrix[] absBoneTransforms;
        public bool bRenderMe;
        public override IRenderData Clone()
        {
            GameModelEntityRenderData clone = (GameModelEntityRenderData)base.Clone();
            clone.transform = transform;
            // Copies element by element into the slot's own array, so that array must already
            // exist and hold at least as many matrices as this one, or the loop throws.
            int count = absBoneTransforms.Count();
            for (int i = 0; i < count; i++)
            {
                clone.absBoneTransforms[i] = absBoneTransforms[i];
            }
            return clone;
        }


    }
    public class GameDashboardRenderData : GameModelEntityRenderData
    {
        public GameDashboardRenderData()
        {
        }
        public GameDashboardRenderData(Type renderDataType)
            : base(renderDataType)
        {
        }

        public GameDashboard.DashboardData dashdata;
        public struct BioHazardData
        {
            public Vector3 position;
            public int status;
        };
        /// <summary>
        /// Lengths come from fixed counts, so the fill object and every slot get arrays of the same
        /// size and the copy loops in Clone stay in range.
        /// </summary>
        public BioHazardData[] ambients = new GameDashboardRenderData.BioHazardData[GameWorld.c_AICount];
        public BioHazardData[] bugInfo = new GameDashboardRenderData.BioHazardData[Biohazard.Manager.c_MaxBugCount];
        public BioHazardData[] hiveInfo = new GameDashboardRenderData.BioHazardData[Biohazard.Manager.c_MaxHiveCount];


        public override IRenderData Clone()
        {
            GameDashboardRenderData clone = (GameDashboardRenderData)base.Clone();
            clone.dashdata = dashdata;

            // Field-by-field copies write into the slot's own preallocated structs, so the slot
            // keeps its own arrays instead of sharing this object's.
            int count = ambients.Count();
            for (int i = 0; i < count; i++)
            {
                clone.ambients[i].position = ambients[i].position;
                clone.ambients[i].status = ambients[i].status;
            } 
            count = bugInfo.Count();
            for (int i = 0; i < count; i++)
            {
                clone.bugInfo[i].position = bugInfo[i].position;
                clone.bugInfo[i].status = bugInfo[i].status;
            }
            count = hiveInfo.Count();
            for (int i = 0; i < count; i++)
            {
                clone.hiveInfo[i].position = hiveInfo[i].position;
                clone.hiveInfo[i].status = hiveInfo[i].status;
            }
           
            return clone;
        }
    }
   
    public class GameEntity : IGameEntity
    {
        public enum DrawPriorityFlags
        {
            Skybox = 0,
            DistantWorld,
            NearObjects,
            HUD
        }
        /// <summary>
        /// Number of snapshot slots per entity; both static indices must stay below this or array
        /// access throws.
        /// </summary>
        public const int c_RenderCloneListSize = 10;
        private string m_Name = "no name";
        private Matrix m_Transform = Matrix.Identity;
        private Vector3 m_CollisionNormal = Vector3.Zero;
        private GameEntity.DrawPriorityFlags m_DrawPriority = GameEntity.DrawPriorityFlags.DistantWorld;
        private bool m_bCollisionEnabled = true;
        /// <summary>
        /// Slot that the next CloneRenderData call writes into, shared by every entity.
        /// </summary>
        public static int s_CurrentUpdateFillIndex = 0;
        /// <summary>
        /// Slot that drawing code reads, shared by every entity. While it equals the fill index,
        /// reading and writing touch the same instance.
        /// </summary>
        public static int s_CurrentRenderReadIndex = 0;

        private bool m_bHasCollided;
        private Object m_CollisionObject;
        private ModelMesh m_CollisionMesh;

        protected IRenderData m_RenderFillData;
        protected IRenderData[] m_RenderCloneList;
        public IRenderData GetRenderDataClone(int index)
        {
            return m_RenderCloneList[index];
        }
        public IRenderData GetActiveRenderDataClone()
        {
            return m_RenderCloneList[s_CurrentRenderReadIndex];
        }

        public GameEntity(string name, Type renderDataType)
        {
            m_Name = name;
            m_RenderCloneList = new IRenderData[c_RenderCloneListSize];
            for (int i = 0; i < c_RenderCloneListSize; i++)
            {
                // Activator needs renderDataType to have a public parameterless constructor, and
                // the cast below needs it to derive from GameEntityRenderData; otherwise
                // construction throws.
                m_RenderCloneList[i] = (IRenderData)Activator.CreateInstance(renderDataType);
            }
            m_RenderFillData = (IRenderData)Activator.CreateInstance(renderDataType);
            // by setting the fill data list to the clones, we send a pointer to the entire list instead of one data item. 
            // this allows objects to retain data across frames, where as in the first rev of this data, the data is NULL after it is cloned.
            GameEntityRenderData fill = (GameEntityRenderData)m_RenderFillData;
            fill.m_RenderDataType = renderDataType;       
            fill.m_RenderInstanceList = m_RenderCloneList;

        }
        public string GetName()
        {
            return m_Name;
        }
        public GameEntity.DrawPriorityFlags DrawPriority
        {
            set { m_DrawPriority = value; }
            get { return m_DrawPriority; }
        }
        public bool CollisionEnabled 
        {
            set { m_bCollisionEnabled = value; }
            get { return m_bCollisionEnabled; }
        }
        public bool HasCollided
        {
            set { m_bHasCollided = value; }
            get { return m_bHasCollided; }
        }
        public Vector3 CollisionNormal
        {
            set { m_CollisionNormal = value; }
            get { return m_CollisionNormal; }
        }
        public Object CollisionObject
        {
            set { m_CollisionObject = value; }
            get { return m_CollisionObject; }
        }
        public ModelMesh CollisionMesh
        {
            set { m_CollisionMesh = value; }
            get { return m_CollisionMesh; }
        }
        public Matrix Transform
        {
            set { m_Transform = value; }
            get { return m_Transform; }
        }
        public Vector3 Translation
        {
           
            // Changes the matrix in place because m_Transform is a field; through a property it
            // would change only a copy.
            set { m_Transform.Translation = value; }
            get { return m_Transform.Translation; }
        }
        public Matrix Rotation
        {
            set 
            { 
                // Keeps the current position when a new orientation is assigned, discarding the
                // incoming matrix's translation. Assigning a matrix with translation (5,0,0) to an
                // entity at (1,2,3) leaves it at (1,2,3).
                Vector3 old_trans = m_Transform.Translation;
                m_Transform = value;
                m_Transform.Translation = old_trans;
            }
            get
            {
                // Returns a copy with translation zeroed; any scale in the matrix remains.
                Matrix rot = m_Transform;
                rot.Translation = Vector3.Zero;
                return rot;
            }
}



        /// <summary>
        /// Lifecycle hooks with empty bodies; subclasses override the ones they use.
        /// </summary>
        public virtual void Initialize() { }
        public virtual void LoadContent() { }
        public virtual void CloneRenderData()
        {
            // The fill object's Clone returns the slot it wrote into, so this assignment normally
            // stores the same instance back. An override returning a new object would replace the
            // slot instead.
            m_RenderCloneList[s_CurrentUpdateFillIndex] = m_RenderFillData.Clone();
        }
        public virtual void UpdateControlData(float deltaMilliSeconds) { }
        public virtual void UpdateEntity(float deltaMilliSeconds) { }
        public virtual void UpdatePhysics(float deltaMilliSeconds) { }
        public virtual void CheckCollision(IGameEntity other)
        {
            
        }
        public virtual void HandleCollision(Vector3 collisionNormal, float deltaMilliSeconds) { }
        public virtual void PostRenderProcessing() { }
        public virtual void SetRenderData() { }
        public virtual void UpdateAudio(float deltaMilliSeconds) { }
        public virtual void DrawTextures(float deltaMilliSeconds) { }
        public virtual void ThreadDraw(float deltaMilliSeconds, RenderMode renderMode) { }
    }
}
