// Stand-in for the XNA 3.1 model classes: Model, ModelBone(+Collection), ModelMesh(+Collection),
// ModelMeshPart(+Collection), and the reader of the placeholder .model files (README.md, "Content formats"), which
// builds the model as the game's lost model processor did. Models keep bones and tags; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Microsoft.Xna.Framework.Content;

namespace Microsoft.Xna.Framework.Graphics
{
    #region Model

    public class Model
    {
        ModelBoneCollection m_Bones;
        ModelMeshCollection m_Meshes;

        internal Model(ModelBoneCollection bones, ModelMeshCollection meshes)
        {
            m_Bones = bones;
            m_Meshes = meshes;
        }

        public ModelBoneCollection Bones
        {
            get { return m_Bones; }
        }

        public ModelMeshCollection Meshes
        {
            get { return m_Meshes; }
        }

        // Parents come before their children (file order)
        public void CopyAbsoluteBoneTransformsTo(Matrix[] destinationBoneTransforms)
        {
            // A null array throws NullReferenceException and one shorter than Bones.Count throws
            // IndexOutOfRangeException partway through, whereas XNA checks the argument first and
            // throws ArgumentNullException or ArgumentOutOfRangeException.
            for (int i = 0; i < m_Bones.Count; i++)
            {
                ModelBone bone = m_Bones[i];
                destinationBoneTransforms[i] = (bone.m_Parent == null) ? bone.Transform
                    : bone.Transform * destinationBoneTransforms[bone.m_Parent.Index];
            }
        }

        // One line per bone or mesh:
        //   bone <Name> <parent> <tx> <ty> <tz> [<sx> <sy> <sz>]
        //   mesh <Name> <bone> <cx> <cy> <cz> <hx> <hy> <hz> [alpha <a>]
        internal static Model Read(string text, ContentManager content, GraphicsDevice device)
        {
            List<ModelBone> bones = new List<ModelBone>();
            List<ModelMesh> meshes = new List<ModelMesh>();

            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;

                string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f[0] == "bone")
                {
                    int parent = int.Parse(f[2]);
                    Matrix transform = Matrix.CreateTranslation(Number(f, 3), Number(f, 4), Number(f, 5));
                    if (f.Length > 6)
                        transform = Matrix.CreateScale(Number(f, 6), Number(f, 7), Number(f, 8)) * transform;
                    bones.Add(new ModelBone(f[1], bones.Count, parent < 0 ? null : bones[parent], transform));
                }
                else if (f[0] == "mesh")
                {
                    // flags from the name's suffixes: _R rendered, _S casts shadow, _DS double-sided
                    string[] tokens = f[1].Split('_');
                    Vector3 flags = Vector3.Zero;
                    for (int i = 1; i < tokens.Length; i++)
                    {
                        if (tokens[i] == "R")
                            flags.X = 1.0f;
                        else if (tokens[i] == "S")
                            flags.Y = 1.0f;
                        else if (tokens[i] == "DS")
                            flags.Z = 1.0f;
                    }

                    // one empty part per mesh, (vertex count, index count) = (0, 0)
                    Vector3[] tag = new Vector3[]
                    {
                        new Vector3(Number(f, 3), Number(f, 4), Number(f, 5)),
                        new Vector3(Number(f, 6), Number(f, 7), Number(f, 8)),
                        flags,
                        Vector3.Zero
                    };

                    Effect effect = content.Load<Effect>("Shaders\\Shader_Simple").Clone(device);
                    if (f.Length > 10 && f[9] == "alpha")
                        effect.Parameters["Alpha"].SetValue(Number(f, 10));

                    ModelMeshPart part = new ModelMeshPart(effect, new VertexDeclaration(device, new VertexElement[0]));
                    meshes.Add(new ModelMesh(f[1], bones[int.Parse(f[2])], tag, part, device));
                }
            }

            return new Model(new ModelBoneCollection(bones), new ModelMeshCollection(meshes));
        }

        static float Number(string[] fields, int index)
        {
            return float.Parse(fields[index], CultureInfo.InvariantCulture);
        }
    }

    #endregion

    #region Bones

    public class ModelBoneCollection : ReadOnlyCollection<ModelBone>
    {
        internal ModelBoneCollection(IList<ModelBone> bones)
            : base(bones)
        {
        }
    }

    public class ModelBone
    {
        string m_Name;
        int m_Index;
        internal ModelBone m_Parent;

        internal ModelBone(string name, int index, ModelBone parent, Matrix transform)
        {
            m_Name = name;
            m_Index = index;
            m_Parent = parent;
            Transform = transform;
        }

        public string Name
        {
            get { return m_Name; }
        }

        public int Index
        {
            get { return m_Index; }
        }

        public Matrix Transform { get; set; }
    }

    #endregion

    #region Meshes

    public class ModelMeshCollection : ReadOnlyCollection<ModelMesh>
    {
        internal ModelMeshCollection(IList<ModelMesh> meshes)
            : base(meshes)
        {
        }
    }

    public class ModelMesh
    {
        string m_Name;
        ModelBone m_ParentBone;
        ModelMeshPartCollection m_MeshParts;
        IndexBuffer m_IndexBuffer;
        VertexBuffer m_VertexBuffer;

        internal ModelMesh(string name, ModelBone parentBone, object tag, ModelMeshPart part, GraphicsDevice device)
        {
            m_Name = name;
            m_ParentBone = parentBone;
            Tag = tag;
            m_MeshParts = new ModelMeshPartCollection(new ModelMeshPart[] { part });
            m_IndexBuffer = new IndexBuffer(device, 0, BufferUsage.None, IndexElementSize.SixteenBits);
            m_VertexBuffer = new VertexBuffer(device, typeof(VertexPositionTexture), 0, BufferUsage.None);
        }

        public string Name
        {
            get { return m_Name; }
        }

        public ModelBone ParentBone
        {
            get { return m_ParentBone; }
        }

        public ModelMeshPartCollection MeshParts
        {
            get { return m_MeshParts; }
        }

        public IndexBuffer IndexBuffer
        {
            get { return m_IndexBuffer; }
        }

        public VertexBuffer VertexBuffer
        {
            get { return m_VertexBuffer; }
        }

        public object Tag { get; set; }
    }

    public class ModelMeshPartCollection : ReadOnlyCollection<ModelMeshPart>
    {
        internal ModelMeshPartCollection(IList<ModelMeshPart> parts)
            : base(parts)
        {
        }
    }

    // An empty part: no vertices, no primitives
    public class ModelMeshPart
    {
        Effect m_Effect;
        VertexDeclaration m_VertexDeclaration;

        internal ModelMeshPart(Effect effect, VertexDeclaration vertexDeclaration)
        {
            m_Effect = effect;
            m_VertexDeclaration = vertexDeclaration;
        }

        public Effect Effect
        {
            get { return m_Effect; }
        }

        public VertexDeclaration VertexDeclaration
        {
            get { return m_VertexDeclaration; }
        }

        /// <summary>
        /// This is always 0 in this stub, as are PrimitiveCount, StartIndex, BaseVertex,
        /// StreamOffset and VertexStride, whereas in XNA they give the part's real size and place
        /// in the mesh's vertex and index buffers.
        /// </summary>
        public int NumVertices
        {
            get { return 0; }
        }

        public int PrimitiveCount
        {
            get { return 0; }
        }

        public int StartIndex
        {
            get { return 0; }
        }

        public int BaseVertex
        {
            get { return 0; }
        }

        public int StreamOffset
        {
            get { return 0; }
        }

        public int VertexStride
        {
            get { return 0; }
        }

        public object Tag { get; set; }
    }

    #endregion
}
