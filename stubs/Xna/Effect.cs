// Stand-in for the XNA 3.1 effect classes: Effect, EffectParameter(+Collection), techniques, passes,
// BasicEffect, EffectPool, and the reader of the placeholder .fx files (parameter and technique
// declarations only, see README.md). Parameters keep the values they are given; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Microsoft.Xna.Framework.Graphics
{
    #region Effect

    public class Effect
    {
        EffectParameterCollection m_Parameters;
        EffectTechniqueCollection m_Techniques;

        internal Effect(EffectParameterCollection parameters, EffectTechniqueCollection techniques)
        {
            m_Parameters = parameters;
            m_Techniques = techniques;
            if (techniques.Count > 0)
                CurrentTechnique = techniques[0];
        }

        public EffectParameterCollection Parameters
        {
            get { return m_Parameters; }
        }

        public EffectTechniqueCollection Techniques
        {
            get { return m_Techniques; }
        }

        public EffectTechnique CurrentTechnique { get; set; }

        public void Begin()
        {
        }

        /// <summary>
        /// The save-state mode is ignored: no render state is saved here, and none is restored at
        /// End.
        /// </summary>
        public void Begin(SaveStateMode saveStateMode)
        {
        }

        public void End()
        {
        }

        public void CommitChanges()
        {
        }

        // A copy with its own parameter values; techniques hold no state and are shared
        public Effect Clone(GraphicsDevice device)
        {
            List<EffectParameter> parameters = new List<EffectParameter>();
            foreach (EffectParameter p in m_Parameters)
                parameters.Add(p.Clone());

            Effect clone = new Effect(new EffectParameterCollection(parameters), m_Techniques);
            clone.CurrentTechnique = CurrentTechnique;
            return clone;
        }

        // Reads a placeholder .fx: "[shared] type Name[N] [= default];" and "technique T { pass P { } }"
        internal static Effect Read(string text)
        {
            text = Regex.Replace(text, @"//[^\n]*", "");

            const string technique = @"technique\s+(\w+)\s*\{((?:[^{}]|\{[^{}]*\})*)\}";
            List<EffectTechnique> techniques = new List<EffectTechnique>();
            foreach (Match t in Regex.Matches(text, technique))
            {
                List<EffectPass> passes = new List<EffectPass>();
                foreach (Match p in Regex.Matches(t.Groups[2].Value, @"pass\s+(\w+)"))
                    passes.Add(new EffectPass());
                techniques.Add(new EffectTechnique(t.Groups[1].Value, new EffectPassCollection(passes)));
            }
            text = Regex.Replace(text, technique, "");
            text = Regex.Replace(text, @"sampler_state\s*\{[^}]*\}", "");

            List<EffectParameter> parameters = new List<EffectParameter>();
            foreach (string statement in text.Split(';'))
            {
                Match m = Regex.Match(statement, @"^\s*(?:shared\s+)?(\w+)\s+(\w+)\s*(?:\[\s*(\d+)\s*\])?\s*(?:=(.*))?$", RegexOptions.Singleline);
                if (!m.Success)
                    continue;

                int size = EffectParameter.ElementSize(m.Groups[1].Value);
                if (size < 0)
                    continue; // samplers and the like

                int count = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0;
                EffectParameter parameter = new EffectParameter(m.Groups[2].Value, size, count);
                if (m.Groups[4].Success)
                    parameter.SetDefault(m.Groups[4].Value);
                parameters.Add(parameter);
            }

            return new Effect(new EffectParameterCollection(parameters), new EffectTechniqueCollection(techniques));
        }
    }

    public class BasicEffect : Effect
    {
        /// <summary>
        /// This BasicEffect declares no parameters and no techniques, so CurrentTechnique stays
        /// null and any name looked up in Parameters gives null. XNA's BasicEffect has its
        /// transform, material and lighting parameters and a technique to draw with.
        /// </summary>
        public BasicEffect(GraphicsDevice device, EffectPool effectPool)
            : base(new EffectParameterCollection(new List<EffectParameter>()), new EffectTechniqueCollection(new List<EffectTechnique>()))
        {
        }
    }

    public class EffectPool
    {
    }

    #endregion

    #region Techniques and passes

    public class EffectTechniqueCollection : ReadOnlyCollection<EffectTechnique>
    {
        internal EffectTechniqueCollection(IList<EffectTechnique> techniques)
            : base(techniques)
        {
        }

        public EffectTechnique this[string name]
        {
            get
            {
                foreach (EffectTechnique t in this)
                    if (t.m_Name == name)
                        return t;
                return null;
            }
        }
    }

    public class EffectTechnique
    {
        internal string m_Name;
        EffectPassCollection m_Passes;

        internal EffectTechnique(string name, EffectPassCollection passes)
        {
            m_Name = name;
            m_Passes = passes;
        }

        public EffectPassCollection Passes
        {
            get { return m_Passes; }
        }
    }

    public class EffectPassCollection : ReadOnlyCollection<EffectPass>
    {
        internal EffectPassCollection(IList<EffectPass> passes)
            : base(passes)
        {
        }
    }

    public class EffectPass
    {
        public void Begin()
        {
        }

        public void End()
        {
        }
    }

    #endregion

    #region Parameters

    public class EffectParameterCollection : ReadOnlyCollection<EffectParameter>
    {
        internal EffectParameterCollection(IList<EffectParameter> parameters)
            : base(parameters)
        {
        }

        // null for a name the effect does not declare, as in XNA
        public EffectParameter this[string name]
        {
            get
            {
                foreach (EffectParameter p in this)
                    if (p.m_Name == name)
                        return p;
                return null;
            }
        }
    }

    public class EffectParameter
    {
        internal string m_Name;
        float[] m_Values;   // shared by an array and its elements
        int m_Offset;       // first value of this parameter in m_Values
        int m_ElementSize;  // values per element (0 for a texture)
        int m_Count;        // elements (0 when not an array)
        Texture m_Texture;
        EffectParameterCollection m_Elements;

        internal EffectParameter(string name, int elementSize, int count)
            : this(name, elementSize, count, new float[elementSize * Math.Max(count, 1)], 0)
        {
        }

        EffectParameter(string name, int elementSize, int count, float[] values, int offset)
        {
            m_Name = name;
            m_ElementSize = elementSize;
            m_Count = count;
            m_Values = values;
            m_Offset = offset;

            List<EffectParameter> elements = new List<EffectParameter>();
            for (int i = 0; i < count; i++)
                elements.Add(new EffectParameter(name, elementSize, 0, values, offset + i * elementSize));
            m_Elements = new EffectParameterCollection(elements);
        }

        // Values per element of an .fx type; -1 for a type that is not a parameter
        internal static int ElementSize(string type)
        {
            switch (type.ToLowerInvariant())
            {
                case "float": case "int": case "bool": return 1;
                case "float2": return 2;
                case "float3": return 3;
                case "float4": return 4;
                case "float4x4": return 16;
                case "texture": case "texture2d": case "texturecube": return 0;
                default: return -1;
            }
        }

        internal EffectParameter Clone()
        {
            EffectParameter clone = new EffectParameter(m_Name, m_ElementSize, m_Count, (float[])m_Values.Clone(), m_Offset);
            clone.m_Texture = m_Texture;
            return clone;
        }

        // "= 1.0f", "= true", "= float3(1, 1, 1)", "= {1, 1, 1}"
        internal void SetDefault(string text)
        {
            text = Regex.Replace(text, @"\btrue\b", "1");
            text = Regex.Replace(text, @"\bfalse\b", "0");
            text = Regex.Replace(text, @"\b[A-Za-z_]\w*", "");

            MatchCollection numbers = Regex.Matches(text, @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?");
            for (int i = 0; i < numbers.Count && i < m_Values.Length; i++)
                m_Values[i] = float.Parse(numbers[i].Value, CultureInfo.InvariantCulture);
        }

        // Stores items of 'itemSize' values, each at the start of its own element
        void Store(float[] values, int itemSize)
        {
            int items = Math.Min(values.Length / itemSize, Math.Max(m_Count, 1));
            int size = Math.Min(itemSize, m_ElementSize);
            for (int i = 0; i < items; i++)
                Array.Copy(values, i * itemSize, m_Values, m_Offset + i * m_ElementSize, size);
        }

        public EffectParameterCollection Elements
        {
            get { return m_Elements; }
        }

        public void SetValue(int value)
        {
            Store(new float[] { value }, 1);
        }

        public void SetValue(int[] value)
        {
            Store(Array.ConvertAll(value, v => (float)v), 1);
        }

        public void SetValue(float value)
        {
            Store(new float[] { value }, 1);
        }

        public void SetValue(float[] value)
        {
            Store(value, 1);
        }

        public void SetValue(Vector2[] value)
        {
            float[] values = new float[value.Length * 2];
            for (int i = 0; i < value.Length; i++)
            {
                values[i * 2] = value[i].X;
                values[i * 2 + 1] = value[i].Y;
            }
            Store(values, 2);
        }

        public void SetValue(Vector3 value)
        {
            SetValue(new Vector3[] { value });
        }

        public void SetValue(Vector3[] value)
        {
            float[] values = new float[value.Length * 3];
            for (int i = 0; i < value.Length; i++)
            {
                values[i * 3] = value[i].X;
                values[i * 3 + 1] = value[i].Y;
                values[i * 3 + 2] = value[i].Z;
            }
            Store(values, 3);
        }

        public void SetValue(Matrix value)
        {
            SetValue(new Matrix[] { value });
        }

        public void SetValue(Matrix[] value)
        {
            float[] values = new float[value.Length * 16];
            for (int i = 0; i < value.Length; i++)
                Matrix.ToFloatArray(value[i]).CopyTo(values, i * 16);
            Store(values, 16);
        }

        public void SetValue(Texture value)
        {
            m_Texture = value;
        }

        public float GetValueSingle()
        {
            return m_Values[m_Offset];
        }

        public Texture2D GetValueTexture2D()
        {
            return (Texture2D)m_Texture;
        }
    }

    #endregion
}
