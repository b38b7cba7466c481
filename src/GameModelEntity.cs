using System;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using MazeRace.Utilities;

namespace MazeRace
{
    /// <summary>
    /// Model-backed entity. LoadContent builds per-part draw data in ModelMeshPart.Tag, per-mesh
    /// collision boxes and AI points read from bone names. Every other member assumes LoadContent
    /// has run.
    /// </summary>
    public class GameModelEntity : GameEntity
    {
        #region CONSTS

            /// <summary>
            /// Bones whose names start with AI_ become AI locations, and AI_S_ marks an entry. The
            /// first number in the name is the 1-based location, and every later number is a
            /// 1-based connection. Example: "AI_S_3_1_4" gives location index 2, an entry, with
            /// connections {0, 3}.
            /// </summary>
            const string AI_BONE_TAG = "AI_";
            const String AI_BONE_TAG_ENTRY = "AI_S_";

            /// <summary>
            /// Each part's index buffer repeats its indices this many times, so one draw call
            /// covers up to 50 instances. m_TempInstRenderingTransforms has exactly this length.
            /// </summary>
            const int c_MAX_INSTANCE_COUNT = 50;

        #endregion

        #region VARS

            protected Model m_XnaModel;
            Matrix[] m_InstanceBoneTransforms;
            /// <summary>
            /// ThreadDraw grows this to count + 100 when more instances arrive. It never shrinks.
            /// </summary>
            Matrix[] m_InstanceTransforms = new Matrix[1800];

            MeshCollisionData[] m_MeshCollisions;

            // this is a personal transform that does not get shared with all the other render data    
            Matrix[] m_CurrAbsoluteBoneTransforms;

            // texture overriding
            string m_TextureOverrideMeshName;
            Texture2D m_TextureOverrideTexture;

            AILocationData[] m_AILocations;

            string m_Filename;

            protected float m_MilliSecTimer;

            /// <summary>
            /// Filled once per effect. An entry is null where the effect has no parameter of that
            /// name.
            /// </summary>
            private class EffectParameters
            {
                public EffectParameter Alpha;
                public EffectParameter BasicTexture;
                public EffectParameter DiffuseColor;
                public EffectParameter AmbientLightColor;
                public EffectParameter EmissiveColor;
                public EffectParameter SpecularColor;
                public EffectParameter SpecularPower;
                public EffectParameter DirLightDirections;
                public EffectParameter DirLightDiffuseColors;
                public EffectParameter DirLightSpecularColors;
                public EffectParameter PointLightOn;
                public EffectParameter PointLightPosition;
                public EffectParameter CameraPosition;
                public EffectParameter ShadowsEnabled;
                public EffectParameter ShadowMap;
                public EffectParameter World;
                public EffectParameter View;
                public EffectParameter Projection;
                public EffectParameter LightViewProj;
                public EffectParameter VertexCount;
                public EffectParameter BaseVertex;
                public EffectParameter InstanceTransforms;
                public EffectParameter MilliSecTimer;
                public EffectParameter EnvironmentTexture;
            }

            /// <summary>
            /// Replaces each part's Tag during LoadContent. An alphaOverride below zero means no
            /// override, and zero hides the part.
            /// </summary>
            private class PartTagData
            {
                public RenderMode renderMode;

                public VertexDeclaration vertexDeclaration;
                public Effect shadowEffect;

                public EffectParameters parmEffectPart = new EffectParameters(); // params for both shader types

                public EffectParameters parmEffectShadow = new EffectParameters(); // params for both shader types

                public int vertexCount;
                public int indexCount;
                public float alphaOverride;
                public IndexBuffer partIndexBuffer;
            }

            public class AILocationData
            {
                public int[] connections;
                public bool bIsEntry;
                public Vector3 scale = Vector3.One;
                public Vector3 position = Vector3.Zero;
            }

            int[] m_MeshVertexCounts;
            bool[] m_MeshIsRendered;
            bool[] m_MeshCastsShadow;
            bool[] m_MeshDoubleSided;

            static EffectParameters s_GlobalSimpleEffectParms = new EffectParameters();
            /// <summary>
            /// Three zeros, one per point light, matching GameLights.c_PointLightCount.
            /// </summary>
            static int[] s_DisabledPointLightData = new int[3];

            Matrix[] m_TempInstRenderingTransforms;
            #endregion
            
        #region PROPERTIES


            #endregion

        #region FUNCTIONS

            public GameModelEntity(System.String name, String filename)
                : base(name, typeof(GameModelEntityRenderData))
            {
                m_Filename = filename;
            }

            public GameModelEntity(System.String name, String filename, Type renderDataType)
                : base(name, renderDataType)
            {
                m_Filename = filename;
            }

            /// <summary>
            /// Substring match where the first bone wins, or -1 if none. Example: "Arm" matches a
            /// bone named "LeftArm".
            /// </summary>
            public int GetBoneIndex(String boneName)
            {
                for (int i = 0; i < m_XnaModel.Bones.Count<ModelBone>(); i++)
                {
                    if (m_XnaModel.Bones[i].Name.Contains(boneName))
                        return i;
                }

                return -1;

            }

            public Matrix GetCurrAbsoluteBoneTransform(int boneIndex)
            {
                return m_CurrAbsoluteBoneTransforms[boneIndex];    
            }

            public Matrix GetLocalBoneTransform(int boneIndex)
            {
                return m_InstanceBoneTransforms[boneIndex];
            }

            public void SetFilename(String filename)
            {
                m_Filename = filename;
            }

            public void SetLocalBoneTransform(int boneIndex, Matrix transform)
            {
                m_InstanceBoneTransforms[boneIndex] = transform;
            }

            public AILocationData[] GetAILocations()
            {
                return m_AILocations;
            }

            /// <summary>
            /// Applied in ThreadDraw to every part of the mesh whose name equals meshName.
            /// </summary>
            public void OverrideTexture(String meshName, Texture2D texture)
            {
                m_TextureOverrideMeshName = meshName;
                m_TextureOverrideTexture = texture;
            }

            // Pass in a null meshName, to set all meshes on the model
            public void OverrideAlpha(float alpha, String meshName)
            {
                // The render mode stays as set at load, so a part still draws only in its original
                // pass. Zero hides it, and a negative value stops further Alpha writes.
                for (int i = 0; i < m_XnaModel.Meshes.Count; i++)
                {
                    ModelMesh mesh = m_XnaModel.Meshes[i];
                    if (meshName == null || meshName.Equals(mesh.Name))
                    {
                        for (int k = 0; k < mesh.MeshParts.Count; k++)
                        {
                            ModelMeshPart part = mesh.MeshParts[k];
                            PartTagData t = (PartTagData)part.Tag;
                            t.alphaOverride = alpha;
                        }
                    }
                }
            
            }

            // sets diffuse color for all parts
            public void SetAllPartsDiffuseTo(Vector3 color)
            {
                // Requires LoadContent. Only the normal-pass effect is changed, not the part's
                // shadow effect clone.
                for (int i = 0; i < m_XnaModel.Meshes.Count; i++)
                {
                    ModelMesh mesh = m_XnaModel.Meshes[i];

                    for (int k = 0; k < mesh.MeshParts.Count; k++)
                    {
                        ModelMeshPart part = mesh.MeshParts[k];
                        PartTagData t = (PartTagData)part.Tag;
                        t.parmEffectPart.DiffuseColor.SetValue(color);
                    }
                }
            }

            // DONT use this without changing tag stuff
            public void SetCustomIntShaderParameter(String parmName, int value)
            {
                for (int i = 0; i < m_XnaModel.Meshes.Count; i++)
                {
                    ModelMesh mesh = m_XnaModel.Meshes[i];

                    for (int k = 0; k < mesh.MeshParts.Count; k++)
                    {
                        // Looks the name up on every part's effect on each call. Parts whose
                        // effect lacks it are skipped.
                        EffectParameter ep = mesh.MeshParts[k].Effect.Parameters[parmName];      
                        if(ep != null)
                            ep.SetValue(value);
                    }
                }
            
            }

            public void SetAllPartsEmissiveTo(Vector3 color)
            {
                for (int i = 0; i < m_XnaModel.Meshes.Count; i++)
                {
                    ModelMesh mesh = m_XnaModel.Meshes[i];

                    for (int k = 0; k < mesh.MeshParts.Count; k++)
                    {

                        ModelMeshPart part = mesh.MeshParts[k];

                        PartTagData t = (PartTagData)part.Tag;
                        t.parmEffectPart.EmissiveColor.SetValue(color);
                    }
                }
            }

            public void SetAllPartsSpecularTo(Vector3 color)
            {
                for (int i = 0; i < m_XnaModel.Meshes.Count; i++)
                {
                    ModelMesh mesh = m_XnaModel.Meshes[i];

                    for (int k = 0; k < mesh.MeshParts.Count; k++)
                    {

                        ModelMeshPart part = mesh.MeshParts[k];

                        PartTagData t = (PartTagData)part.Tag;
                        t.parmEffectPart.SpecularColor.SetValue(color);
                    }
                }
            }

            // it seems dumb that I need to copy the local bone transforms over to the model that I'm using
            // to copy the absolute bone transforms from.
            void CopyAbsoluteBoneTransformsTo(Matrix[] dest)
            {
                // custom local transforms
                ModelBoneCollection boneCollection = m_XnaModel.Bones;

                // Content.Load returns one Model per asset path, shared by every entity using it.
                // So this entity's local transforms are written into the bones before every
                // absolute copy.
                for (int i = 0; i < m_XnaModel.Bones.Count; i++)
                    m_XnaModel.Bones[i].Transform = m_InstanceBoneTransforms[i];

                m_XnaModel.CopyAbsoluteBoneTransformsTo(dest);
            }

            // This does all the major initializaiton, for rendering and physics 
            public override void LoadContent()
            {
                // Load the actual model
                String modelPath = "Models\\" + m_Filename;
                m_XnaModel = GameGlobals.g_GameObject.Content.Load<Model>(modelPath);

                // create initial clones for slice threading
                ((GameModelEntityRenderData)m_RenderFillData).absBoneTransforms = new Matrix[m_XnaModel.Bones.Count<ModelBone>()]; 
                // The fill data and all slots need bone arrays before the first SetRenderData or
                // Clone. These casts require a render data type derived from
                // GameModelEntityRenderData.
                for (int i = 0; i < c_RenderCloneListSize; i++)          
                {
                    ((GameModelEntityRenderData)GetRenderDataClone(i)).absBoneTransforms = new Matrix[m_XnaModel.Bones.Count<ModelBone>()];
                }
            
                // This entity's own copy of the local bone transforms, starting from the model's.
                // SetLocalBoneTransform edits this copy, not the shared model.
                m_InstanceBoneTransforms = new Matrix[m_XnaModel.Bones.Count<ModelBone>()];
                for (int i = 0; i < m_XnaModel.Bones.Count<ModelBone>(); i++)
                    m_InstanceBoneTransforms[i] = m_XnaModel.Bones[i].Transform;

                m_CurrAbsoluteBoneTransforms = new Matrix[m_XnaModel.Bones.Count<ModelBone>()];

            
                int meshCount = m_XnaModel.Meshes.Count;

                m_MeshIsRendered = new bool[meshCount];
                m_MeshCastsShadow = new bool[meshCount];
                m_MeshDoubleSided = new bool[meshCount];

                // bounding boxes
                m_MeshCollisions = new MeshCollisionData[meshCount];
                for (int i = 0; i < meshCount; i++)
                {
                    // Expected mesh Tag layout. [0] is the box pivot offset. [1] is the box size,
                    // where zero length means no box and the entry stays null. [2] holds flags (X
                    // rendered, Y casts shadow, Z double-sided), each on when > 0. [3 + k] holds
                    // part k's vertex count in X and index count in Y.
                    Vector3[] tagInfo = (Vector3[])m_XnaModel.Meshes[i].Tag;
                    if (tagInfo[2].X > 0.0f)
                        m_MeshIsRendered[i] = true;

                    if (tagInfo[2].Y > 0.0f)
                        m_MeshCastsShadow[i] = true;

                    if (tagInfo[2].Z > 0.0f)
                        m_MeshDoubleSided[i] = true;

                    if (tagInfo[1].Length() != 0)
                    {
                        m_MeshCollisions[i] = new MeshCollisionData();
                        m_MeshCollisions[i].m_BoundBoxPivotOffset = tagInfo[0];
                        m_MeshCollisions[i].m_BoundingBox = new OBB(Vector3.Zero, tagInfo[1]);
                        m_MeshCollisions[i].m_MeshReference = m_XnaModel.Meshes[i];
                    }
                }

                // add path points based off the ai location bones
                CopyAbsoluteBoneTransformsTo(m_CurrAbsoluteBoneTransforms);
                
                // Counting first sizes the array. Location numbers must run 1..count without gaps
                // or repeats, otherwise indexing throws or slots stay null.
                int aiPointCount = 0;
                foreach (ModelBone b in m_XnaModel.Bones)
                {
                    if(b.Name.StartsWith(AI_BONE_TAG))
                        aiPointCount++;
                }

                m_AILocations = new AILocationData[aiPointCount];  

                int entryPointCount = 0;

                foreach(ModelBone b in m_XnaModel.Bones)
                {
                    if(b.Name.StartsWith(AI_BONE_TAG))
                    {
                        char[] chars = b.Name.ToCharArray();
                        int nowIndex = 0;

                        int loc;
                        ReadNextNumber(out loc, out nowIndex, chars, nowIndex);
                        // Bone names are 1-based, and the array is 0-based.
                        loc--;

                        m_AILocations[loc] = new AILocationData();

                        if(b.Name.StartsWith(AI_BONE_TAG_ENTRY))
                        {
                            m_AILocations[loc].bIsEntry = true;
                            entryPointCount++;
                        }

                        // A bone name may list at most 100 connections.
                        int[] connections = new int[100];
                        int connectionsCount = 0;
                        while(true)
                        {
                            int connection;
                            ReadNextNumber(out connection, out nowIndex, chars, nowIndex);

                            if(connection == -1)
                                break;

                            connections[connectionsCount] = connection - 1;
                            connectionsCount++;
                        }

                        m_AILocations[loc].connections = new int[connectionsCount];
                        if(connectionsCount > 0)
                        {
                            for(int x=0; x < connectionsCount; x++)
                            {
                                m_AILocations[loc].connections[x] = connections[x];
                            }
                        }

                        // Position and scale come from the bone's local transform, not the
                        // absolute one, so they are relative to its parent bone.
                        m_AILocations[loc].position = b.Transform.Translation;
                        Matrix br = b.Transform;
                        br.Translation = Vector3.Zero;
                        m_AILocations[loc].scale = Vector3.Transform(Vector3.One, br);
                        // Hack for now
                        m_AILocations[loc].scale.X = Math.Abs(m_AILocations[loc].scale.X);
                        m_AILocations[loc].scale.Y = Math.Abs(m_AILocations[loc].scale.Y);
                        m_AILocations[loc].scale.Z = Math.Abs(m_AILocations[loc].scale.Z);

                        // Example: a bone scaled (4, 2, 6) with no rotation ends as (2, 1, 3)
                        // after the abs and halving.
                        m_AILocations[loc].scale = m_AILocations[loc].scale/2.0f;
                    }
                }

                // Order matters here. InitializeVFetchInstancing reads m_MeshVertexCounts and each
                // part's PartTagData, and both are filled here.
                InitializePartTagData();
                InitializeVFetchInstancing();

                // beware of your things getting set ater this base.loadcontet, they might just be overwritten!
                base.LoadContent();
            }

            /// <summary>
            /// Skips to the next run of digits at or after startIndex and parses it. When none
            /// remains, number is -1 and newIndex is the length. '-' is only a separator, so there
            /// are no negatives. Example: from 0 on "AI_12_5", number is 12 and newIndex is 5.
            /// </summary>
            private void ReadNextNumber(out int number, out int newIndex, char[] chars, int startIndex)
            {
                number = -1;
                newIndex = startIndex;

                bool numFound = false;
                while(!numFound)
                {
                    if(newIndex >= chars.Count<char>())
                        return;

                    if(chars[newIndex] >= '0' && chars[newIndex] <= '9')
                    {
                        numFound = true;
                    }
                    else
                    {
                        newIndex++;
                    }
                }

                number = 0;  

                do
                {
                    number *= 10;
                    number += (chars[newIndex] - '0');
                    newIndex++;

                    if(newIndex >= chars.Count<char>())
                        return;
                }
                while(chars[newIndex] >= '0' && chars[newIndex] <= '9');
         
            }

            /// <summary>
            /// Any name e does not define is stored as null. Callers that dereference it need the
            /// effect to define that name.
            /// </summary>
            static void GetEffectParams(ref EffectParameters p, Effect e)
            {

                p.Alpha = e.Parameters["Alpha"];
                p.BasicTexture = e.Parameters["BasicTexture"];
                p.DiffuseColor = e.Parameters["DiffuseColor"];
                p.AmbientLightColor = e.Parameters["AmbientLightColor"];
                p.EmissiveColor = e.Parameters["EmissiveColor"];
                p.SpecularColor = e.Parameters["SpecularColor"];
                p.SpecularPower = e.Parameters["SpecularPower"];
                p.DirLightDirections = e.Parameters["DirLightDirections"];
                p.DirLightDiffuseColors = e.Parameters["DirLightDiffuseColors"];
                p.DirLightSpecularColors = e.Parameters["DirLightSpecularColors"];
                p.PointLightOn = e.Parameters["PointLightOn"];
                p.PointLightPosition = e.Parameters["PointLightPosition"];
                p.CameraPosition = e.Parameters["CameraPosition"];
                p.ShadowsEnabled = e.Parameters["ShadowsEnabled"];
                p.ShadowMap = e.Parameters["ShadowMap"];
                p.World = e.Parameters["World"];
                p.View = e.Parameters["View"];
                p.Projection = e.Parameters["Projection"];
                p.LightViewProj = e.Parameters["LightViewProj"];
                p.VertexCount = e.Parameters["VertexCount"];
                p.BaseVertex = e.Parameters["BaseVertex"];
                p.InstanceTransforms = e.Parameters["InstanceTransforms"];
                p.MilliSecTimer = e.Parameters["MilliSecTimer"];
                p.EnvironmentTexture = e.Parameters["EnvironmentTexture"];
            }

            /// <summary>
            /// Must run before the static setters below, which dereference these parameters.
            /// </summary>
            public static void StoreGlobalEffectParameters()
            {
                // this also needs to change a little bit since each effect shader has different parm names
                GetEffectParams(ref s_GlobalSimpleEffectParms, GameGlobals.g_SimpleEffect);
            }

            public static void SetSharedEnvironmentTextureParameter(TextureCube texture)
            {
                s_GlobalSimpleEffectParms.EnvironmentTexture.SetValue(texture);
            }

            // These are fucking sneaky values that trace back to gameworld, 
            // it's annoying to look through every single entity
            public static void SetSharedEffectParameters()
            {
                // these are all the same and just change based on the world
                s_GlobalSimpleEffectParms.AmbientLightColor.SetValue(GameGlobals.g_Lights.GetAmbientColor());
                s_GlobalSimpleEffectParms.DirLightDirections.SetValue(GameGlobals.g_Lights.GetDirLightsDirections());
                s_GlobalSimpleEffectParms.DirLightDiffuseColors.SetValue(GameGlobals.g_Lights.GetDirLightsDiffuseColors());
                s_GlobalSimpleEffectParms.DirLightSpecularColors.SetValue(GameGlobals.g_Lights.GetDirLightsSpecularColors());
                s_GlobalSimpleEffectParms.PointLightOn.SetValue(GameGlobals.g_Lights.GetPointLightsOn());
                s_GlobalSimpleEffectParms.PointLightPosition.SetValue(GameGlobals.g_Lights.GetPointLightPositions());
                // Light values come from g_Lights' active render slot, and the camera from its
                // render transform, so both match the frame being drawn.
                s_GlobalSimpleEffectParms.CameraPosition.SetValue(GameGlobals.g_CurrCamera.GetRenderTransform().Translation);
            }

            public static void DisablePointLights()
            {
                // since it's 3 ints
                s_GlobalSimpleEffectParms.PointLightOn.SetValue(s_DisabledPointLightData);
            }

            /// <summary>
            /// With bOn false, only the flag changes, and the previous shadow map stays bound.
            /// </summary>
            public static void SetShadowMap(bool bOn)
            {
                float shadowsOn = 0.0f;
                if (bOn)
                {
                    // get the shadow render target
                    GameRenderTarget shadowTarget = GameGlobals.g_World.GetShadowRenderTarget();
                    s_GlobalSimpleEffectParms.ShadowMap.SetValue(shadowTarget.GetTexture());

                    shadowsOn = 1.0f;
                }

                s_GlobalSimpleEffectParms.ShadowsEnabled.SetValue(shadowsOn);
            }

            /// <summary>
            /// Must run after the model is loaded. Every part's effect must define Alpha and
            /// BasicTexture, since both are read without a null check.
            /// </summary>
            private void InitializePartTagData()
            {
                m_MeshVertexCounts = new int[m_XnaModel.Meshes.Count];

                for (int i = 0; i < m_XnaModel.Meshes.Count; i++)
                {
                    ModelMesh mesh = m_XnaModel.Meshes[i];
                    Vector3[] tagInfo = (Vector3[])mesh.Tag;

                    for (int k = 0; k < mesh.MeshParts.Count; k++)
                    {

                        ModelMeshPart part = mesh.MeshParts[k];
                        PartTagData t = new PartTagData();

                        t.alphaOverride = -1.0f;

                        // Each part gets its own shadow effect clone, so per-part texture and
                        // alpha on the shadow pass never overwrite each other.
                        t.shadowEffect = GameGlobals.g_ShadowEffect.Clone(GameGlobals.g_GraphicsDeviceManager.GraphicsDevice);
                        GetEffectParams(ref t.parmEffectPart, part.Effect);
                        GetEffectParams(ref t.parmEffectShadow, t.shadowEffect);

                        t.vertexCount = (int)tagInfo[k + 3].X;
                        t.indexCount = (int)tagInfo[k + 3].Y;
                        // Ends as the sum of the mesh's part vertex counts, which is the
                        // per-instance index offset.
                        m_MeshVertexCounts[i] += t.vertexCount;

                        // check if mesh part is cloaked
                        Effect partEffect = part.Effect;
                        EffectParameter alphaParm = t.parmEffectPart.Alpha;
                        float alpha = alphaParm.GetValueSingle();
                        // The material's alpha picks the pass: 0.5 → Translucent, 2.0 →
                        // OpaqueWithAlpha, exactly 1 → Opaque.
                        if (alpha < 1.0f)
                            t.renderMode = RenderMode.Translucent;
                        else if (alpha > 1.0f)
                            t.renderMode = RenderMode.OpaqueWithAlpha;
                        else
                            t.renderMode = RenderMode.Opaque;
                       
                        t.vertexDeclaration = part.VertexDeclaration;

                        // Copies the part's texture into its shadow effect.
                        t.parmEffectShadow.BasicTexture.SetValue(t.parmEffectPart.BasicTexture.GetValueTexture2D());

                        part.Tag = t;
                    }
                }
            }

            /// <summary>
            /// Builds one index buffer per part holding 50 offset copies of that part's indices.
            /// The original mesh buffer must be read before any of that.
            /// </summary>
            private void InitializeVFetchInstancing()
            {
                m_TempInstRenderingTransforms = new Matrix[c_MAX_INSTANCE_COUNT];

                for (int i = 0; i < m_XnaModel.Meshes.Count; i++)
                {
                    ModelMesh mesh = m_XnaModel.Meshes[i];

                    // first we must retreive the default index buffer. We want to do this before we change
                    // the index buffer as only then we will be able to get the index buffer contents.
                    IndexElementSize indexElementSize = mesh.IndexBuffer.IndexElementSize;
                    // Each index takes 2 bytes when 16-bit, otherwise 4.
                    int indexSizeInBytes = mesh.IndexBuffer.SizeInBytes;
                    int dataLength = (indexElementSize == IndexElementSize.SixteenBits) ? 2 : 4;

                    int numIndices = mesh.IndexBuffer.SizeInBytes / dataLength;
                    int[] originalMeshIndices = new int[numIndices];
                    if (dataLength == 2)
                    {
                        ushort[] shortIndices = new ushort[numIndices];
                        mesh.IndexBuffer.GetData(shortIndices);
                        Array.Copy(shortIndices, originalMeshIndices, numIndices);
                    }
                    else
                        mesh.IndexBuffer.GetData(originalMeshIndices);

                    // offsets past 16 bits need 32-bit indices
                    if (m_MeshVertexCounts[i] * c_MAX_INSTANCE_COUNT > ushort.MaxValue + 1)
                    {
                        // Example: 1400 vertices × 50 = 70000 needs 32-bit. 1300 × 50 = 65000
                        // stays 16-bit, because the highest index is below 65000.
                        indexElementSize = IndexElementSize.ThirtyTwoBits;
                        dataLength = 4;
                    }
                
                    foreach(ModelMeshPart part in mesh.MeshParts) {

                        PartTagData pTag = (PartTagData)part.Tag;

                        // Holds indexCount × 50 indices. Example: 36 indices in a 24-vertex mesh
                        // give 1800 indices, with copy n offset by n × 24.
                        pTag.partIndexBuffer = new IndexBuffer(GameGlobals.g_GraphicsDeviceManager.GraphicsDevice,
                            pTag.indexCount * dataLength * c_MAX_INSTANCE_COUNT, BufferUsage.None, indexElementSize);

                        int[] instancedIndices = new int[pTag.indexCount * c_MAX_INSTANCE_COUNT];
                        int indiceCounter = 0;
                        for (int instCount = 0; instCount < c_MAX_INSTANCE_COUNT; instCount++)
                        {
                            /* The current instance index buffer must be offsetted by the vertex count times the previous instances count,
                             * as the indices will be applied per mesh (not per part as is the case when both mesh count and instance count
                             * are equal to zero).
                             */
                            var indexOffset = instCount * m_MeshVertexCounts[i];

                            // Loop through each index in the current part (offsetted as specified above) saving to the new instanced index buffer
                            for (var index = 0; index < pTag.indexCount; index++)
                            {
                                // StartIndex selects this part's own range of the mesh buffer.
                                instancedIndices[indiceCounter] = originalMeshIndices[index + part.StartIndex] + indexOffset;
                                indiceCounter++;
                            }
                        }

                        if (dataLength == 2)
                            pTag.partIndexBuffer.SetData<ushort>(Array.ConvertAll(instancedIndices, value => (ushort)value));
                        else
                            pTag.partIndexBuffer.SetData<int>(instancedIndices);
                    }
                }
            }

            // This entity update isn't the normal one, it's a deltatime straight from the main loop
            public override void UpdateEntity(float deltaMilliSeconds)
            {
                // Accumulated time, passed to effects that define MilliSecTimer.
                m_MilliSecTimer += deltaMilliSeconds;
              
                // update render transform here since we have deltatime..
                CopyAbsoluteBoneTransformsTo(m_CurrAbsoluteBoneTransforms);
                
                base.UpdateEntity(deltaMilliSeconds);
            }

            public override void UpdatePhysics(float deltaMilliSeconds)
            {
                base.UpdatePhysics(deltaMilliSeconds);

                UpdateCollisionData();

            }

            // This update for the bounding boxes should be called every time the matrix is changed
            public void UpdateCollisionData()
            {
                if(CollisionEnabled)
                {
                    // for each bouding box
                    foreach (MeshCollisionData m in m_MeshCollisions)
                    {
                        if (m != null)
                        {
                            // translate the center of the bounding box so that the pivot relative to each respective mesh is kept
                            Matrix absTran = m_CurrAbsoluteBoneTransforms[m.m_MeshReference.ParentBone.Index];
                            // The mesh pivot is moved into the bone's unrotated axes and added to
                            // the stored offset. The sum is rotated by the bone rotation and then
                            // the entity Rotation, and the entity Translation is added last.
                            Vector3 meshPivotTranslation = absTran.Translation;
                            absTran.Translation = Vector3.Zero;
                            Matrix inv = Matrix.Invert(absTran);
                            Vector3.Transform(ref meshPivotTranslation, ref inv, out meshPivotTranslation);

                            Vector3 newCenter;
                            Vector3.Add(ref m.m_BoundBoxPivotOffset, ref meshPivotTranslation, out newCenter);

                            // the box follows the mesh rotation combined with the entity rotation
                            Matrix entityRotation = Rotation;
                            Matrix boxRotation;
                            Matrix.Multiply(ref absTran, ref entityRotation, out boxRotation);
                            m.m_BoundingBox.Rotation = boxRotation;

                            m.m_BoundingBox.Center = Vector3.Transform(newCenter, m.m_BoundingBox.Rotation);
                            m.m_BoundingBox.Center += this.Translation;
                        }
                    }
                }
            }
            // Collision detection
            // NOTE the models bounding sphere are not calculated correctly, so they are useless
            public override void CheckCollision(IGameEntity other)
            {
                // Calculate collisions


                if (HasCollided || !CollisionEnabled)
                    return;

                // Once HasCollided is set, no pair is tested until something clears it. Only
                // GameModelEntity targets are compared.
                if(!typeof(GameModelEntity).IsAssignableFrom(other.GetType()))
                    return;

                GameModelEntity otherModelEntity = (GameModelEntity)other;

                if(!otherModelEntity.CollisionEnabled)
                    return ;

                // do full bounding box checks, should only be ran 
                // this is ran many more times than it should!
                
                foreach (MeshCollisionData a in m_MeshCollisions)
                {
                    if (a == null)
                        continue;

                    foreach (MeshCollisionData b in otherModelEntity.m_MeshCollisions)
                    {
                        if (b == null)
                            continue;

                        Vector3 collisionNormal;
                        // The first intersecting pair wins. Both entities are flagged, with
                        // opposite normals, each holding the other's mesh.
                        if (a.m_BoundingBox.Intersects(out collisionNormal, ref b.m_BoundingBox))
                        {
                            HasCollided = true;
                            CollisionNormal = collisionNormal;
                            CollisionObject = other;
                            CollisionMesh = b.m_MeshReference;

                            otherModelEntity.HasCollided = true;
                            otherModelEntity.CollisionNormal = -collisionNormal;
                            otherModelEntity.CollisionObject = this;
                            otherModelEntity.CollisionMesh = a.m_MeshReference;

                            return;
                        }
                    }
                }
            }

        
            /// <summary>
            /// Copies update-side state into the fill data, and CloneRenderData then moves it into
            /// a slot. Both bone arrays come from the model's bone count.
            /// </summary>
            public override void SetRenderData()
            {
                // cast to the correct render data type and fill it
                GameModelEntityRenderData t = (GameModelEntityRenderData)m_RenderFillData;

                t.transform = Transform;
                int absTCount = m_CurrAbsoluteBoneTransforms.Count<Matrix>();//number of bone transforms
                for (int i = 0; i < absTCount; i++)
                {
                    t.absBoneTransforms[i] = m_CurrAbsoluteBoneTransforms[i];
                }

                // call the base one too
                base.SetRenderData();
            }

            // Never used it is called by the other one which takes null as params!
            // this one should be called by a drawing entity
            public override void ThreadDraw(float deltaMilliSeconds, RenderMode renderMode)
            {
                // Single-instance path, drawn once with the bone and entity transforms from the
                // active slot.
                ThreadDraw(renderMode, null, 0, null);


                base.ThreadDraw(deltaMilliSeconds, renderMode);
            }

            public void ThreadDraw(RenderMode renderMode, Matrix[] instanceMatrices, int passedInstanceMatrixCount)
            {
                ThreadDraw(renderMode, instanceMatrices, passedInstanceMatrixCount, null);
            }

            // instanceMatrices or instancedata can be null, instancematrixcount is not used unless instancematrices is not null
            public void ThreadDraw(RenderMode renderMode, Matrix[] instanceMatrices, int passedInstanceMatrixCount, 
                GameModelEntityRenderData[] instanceData)
            {
                // DRAW THE MODEL HERE
                // WOOT
                GameModelEntityRenderData circ = (GameModelEntityRenderData)GetActiveRenderDataClone();

                // Drawing reads only the active render slot, never the update-side fields.
                GraphicsDevice device = GameGlobals.g_GraphicsDeviceManager.GraphicsDevice;

                // CHANGED LATER but hack for now, if the instance matrices are all null and there is also a count sent
                if (instanceMatrices != null && passedInstanceMatrixCount == 0)
                    return;

                // Null matrices mean one instance, otherwise the passed count is used. When
                // instanceData is given, it needs at least that many entries.
                int instanceMatrixCount = instanceMatrices == null ? 1 : passedInstanceMatrixCount;

                if (m_InstanceTransforms.Length < instanceMatrixCount)
                    m_InstanceTransforms = new Matrix[instanceMatrixCount + 100];

                // We draw each part with it's own effect via the vertex shader for each one.
                // meshes[i] has meshparts[j]

                for (int i = 0; i < m_XnaModel.Meshes.Count; i++)
                {
                    // DONT draw if the shadow pass is enabled and the mesh does not cast a shadow
                    if ((GameGlobals.g_bRenderingShadows && !m_MeshCastsShadow[i]))
                        continue;

                    // DONT draw if the regular rendering pass is enabled and the mesh is not rendered
                    if(!GameGlobals.g_bRenderingShadows && !m_MeshIsRendered[i])
                        continue;

                    // Double-sided meshes draw with culling off.
                    device.RenderState.CullMode = m_MeshDoubleSided[i] ? CullMode.None : CullMode.CullCounterClockwiseFace;

                    ModelMesh mesh = m_XnaModel.Meshes[i];

                    for (int k = 0; k < mesh.MeshParts.Count; k++)
                    {
               
                        // PRIMITIVE TYPE MIGHT BE INCORRECT
                        
                        // I think it should be triangles since the model IS BUILT that way
                      
                        ModelMeshPart part = mesh.MeshParts[k];

                        PartTagData t = (PartTagData)part.Tag;

                        // Only parts whose load-time mode matches this pass are drawn, and none
                        // hidden by an alphaOverride of 0.
                        if (t.renderMode != renderMode || t.alphaOverride == 0.0f)
                            continue;

                        Effect meshEffect = part.Effect;
                        EffectParameters partParm = t.parmEffectPart;

                        if (GameGlobals.g_bRenderingShadows)
                        {
                            meshEffect = t.shadowEffect;
                            partParm = t.parmEffectShadow;
                        }
                        
                        // testing - Override conditionaly
                        if (m_TextureOverrideMeshName != null && mesh.Name.Equals(m_TextureOverrideMeshName))
                            partParm.BasicTexture.SetValue(m_TextureOverrideTexture);

                        // Written on every draw while the override is non-negative.
                        if (t.alphaOverride >= 0.0f)
                            partParm.Alpha.SetValue(t.alphaOverride);

                        device.Vertices[0].SetSource(mesh.VertexBuffer, part.StreamOffset, part.VertexStride);
                        device.VertexDeclaration = t.vertexDeclaration;
                        device.Indices = t.partIndexBuffer;

                        partParm.View.SetValue(GameGlobals.g_CurrCamera.GetRenderView());
                        partParm.Projection.SetValue(GameGlobals.g_CurrCamera.GetRenderProjection());
                        partParm.LightViewProj.SetValue(GameGlobals.g_LightViewProjection);
          
                        // Only uses this for the shadow effect shader
                        // if partparm doesn't have this value, there could be a NPE
                        if (partParm.MilliSecTimer != null)
                            partParm.MilliSecTimer.SetValue(m_MilliSecTimer);

                 
                        // if this instance matrices[0] is null, pretend there were no instance matrices sent
                        // not sure if this is needed
                        if (instanceMatrices == null)
                        {
                            // Multiplied as bone absolute, then entity transform, then instance
                            // matrix.
                            m_InstanceTransforms[0] = circ.absBoneTransforms[mesh.ParentBone.Index] * circ.transform;
                        }
                        else
                        {
                            // assign the whole array of custom instance matrices
                            // I don't think theres any way to combine this with any sort of pooling

                            // The whole purpose of non-instance matrices is to allow taking advantage of g_CurrCamera,
                            // which is mostly Globally Constant

                            // The object transform (g_CurrCamera) is from GameMainLoop Shader Look-ups when drawing for each Pass.

                            // The transform passed it is also a global thing. This to allow for instance transform matrix
                            // matching with each entity

                            // NOTE It might be more efficient to pass in a single matrix for each instance, and move the transform addition
                            // to the gpu for each instance. That way, all shader look-ups can take place before drawIndexPrimitives
                            // So do some testing? Could get rid of instance data too, and only use instance matrices to get rid of
                            // some redundant shader constant set calls

                            if (instanceData == null)
                            {
                                for (int j = 0; j < instanceMatrixCount; j++)
                                    m_InstanceTransforms[j] = circ.absBoneTransforms[mesh.ParentBone.Index] *
                                        circ.transform * instanceMatrices[j];
                            }
                            else
                            {
                                // With instanceData, each instance takes its own bone pose but
                                // shares this entity's transform.
                                for (int j = 0; j < instanceMatrixCount; j++)
                                    m_InstanceTransforms[j] = instanceData[j].absBoneTransforms[mesh.ParentBone.Index] *
                                        circ.transform * instanceMatrices[j];
                            }
                        }

                        // Passed alongside the replicated indices, where copy n is offset by n ×
                        // VertexCount.
                        partParm.VertexCount.SetValue(m_MeshVertexCounts[i]);
                        partParm.BaseVertex.SetValue(part.BaseVertex);
                     
                        meshEffect.Begin(SaveStateMode.None);

                        // In the case of this vshader, only one pass, but the model could have one also
                        for (int pass = 0; pass < meshEffect.CurrentTechnique.Passes.Count; pass++)
                        {
                            
                            meshEffect.CurrentTechnique.Passes[pass].Begin();

                            // count of how many instances do we have left
                            // nested up to 50 or whatever C_MAX_INSTANCE_COUNT is, 
                            // but I think the shader needs to be update too
                            for (int count = 0; count < instanceMatrixCount; count += c_MAX_INSTANCE_COUNT)
                            {
                                // Draws in batches of at most 50, so 120 instances go out as 50,
                                // 50, 20. In a short batch, the array's tail still holds earlier
                                // matrices, but the triangle count limits the draw to
                                // instDrawCount copies.
                                int instDrawCount = instanceMatrixCount - count;

                                if (instDrawCount > c_MAX_INSTANCE_COUNT)
                                    instDrawCount = c_MAX_INSTANCE_COUNT;

                                Array.Copy(m_InstanceTransforms, count, m_TempInstRenderingTransforms, 0, instDrawCount);

                                // transform array bind
                                // NOTE, might not work with other pass types, not tested
                                partParm.InstanceTransforms.SetValue(m_TempInstRenderingTransforms);
                                // Inside an active pass, parameter changes reach the device only
                                // after CommitChanges.
                                meshEffect.CommitChanges();
                                // Example: 12 triangles × 20 instances = 240 triangles, within the
                                // 50 copies the index buffer holds.
                                int triangleCount = part.PrimitiveCount * instDrawCount;

                                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, part.NumVertices, 0, triangleCount);
                            
                            }

                            meshEffect.CurrentTechnique.Passes[pass].End();
                        
                        }
                        meshEffect.End();
                      } // end part iteration

                } // end mesh iteration
            }


            #endregion
        
    }
}
