// Stand-in for XNA 3.1 Microsoft.Xna.Framework.Graphics (device side): GraphicsDevice, RenderState,
// DepthStencilBuffer, Viewport, GraphicsAdapter/DisplayMode, buffers, vertex declarations, textures and
// render targets. It keeps the state and data it is given and draws nothing.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Graphics
{
    #region Device

    public class GraphicsDevice
    {
        int m_BackBufferWidth;
        int m_BackBufferHeight;
        Viewport m_Viewport;
        DisplayMode m_DisplayMode;
        RenderState m_RenderState = new RenderState();
        VertexStreamCollection m_Vertices = new VertexStreamCollection();
        RenderTarget[] m_RenderTargets = new RenderTarget[4];

        // what SpriteBatch.DrawString drew since the last Present
        internal ScreenTextRecorder m_ScreenText = new ScreenTextRecorder();

        internal GraphicsDevice(int backBufferWidth, int backBufferHeight)
        {
            m_BackBufferWidth = backBufferWidth;
            m_BackBufferHeight = backBufferHeight;
            m_Viewport = FullViewport(backBufferWidth, backBufferHeight);
            m_DisplayMode = new DisplayMode(backBufferWidth, backBufferHeight, SurfaceFormat.Color);
            DepthStencilBuffer = new DepthStencilBuffer(this, backBufferWidth, backBufferHeight, DepthFormat.Depth24Stencil8);
        }

        static Viewport FullViewport(int width, int height)
        {
            Viewport viewport = new Viewport();
            viewport.Width = width;
            viewport.Height = height;
            viewport.MaxDepth = 1.0f;
            return viewport;
        }

        public Viewport Viewport
        {
            get { return m_Viewport; }
            set { m_Viewport = value; }
        }

        public DisplayMode DisplayMode
        {
            get { return m_DisplayMode; }
        }

        public RenderState RenderState
        {
            get { return m_RenderState; }
        }

        public VertexStreamCollection Vertices
        {
            get { return m_Vertices; }
        }

        public DepthStencilBuffer DepthStencilBuffer { get; set; }
        public VertexDeclaration VertexDeclaration { get; set; }
        public IndexBuffer Indices { get; set; }

        public void Clear(Color color)
        {
        }

        public void Clear(ClearOptions options, Color color, float depth, int stencil)
        {
        }

        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount)
        {
        }

        public void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primitiveCount)
        {
        }

        // As in XNA 3.1, setting target 0 makes the viewport the whole target (null: the back buffer)
        public void SetRenderTarget(int renderTargetIndex, RenderTarget2D renderTarget)
        {
            m_RenderTargets[renderTargetIndex] = renderTarget;
            if (renderTargetIndex == 0)
            {
                m_Viewport = (renderTarget == null) ? FullViewport(m_BackBufferWidth, m_BackBufferHeight)
                    : FullViewport(renderTarget.Width, renderTarget.Height);
            }
        }

        public RenderTarget GetRenderTarget(int renderTargetIndex)
        {
            return m_RenderTargets[renderTargetIndex];
        }

        // Called by Game.EndDraw once a frame: prints the screen text when it changed
        public void Present()
        {
            m_ScreenText.Present();
        }
    }

    /// <summary>
    /// Each state starts at its type's default (false or zero) here, not at the device defaults
    /// that XNA reports, such as depth buffering on and counter-clockwise culling.
    /// </summary>
    public class RenderState
    {
        public bool DepthBufferEnable { get; set; }
        public bool DepthBufferWriteEnable { get; set; }
        public bool AlphaBlendEnable { get; set; }
        public Blend SourceBlend { get; set; }
        public Blend DestinationBlend { get; set; }
        public BlendFunction BlendFunction { get; set; }
        public Color BlendFactor { get; set; }
        public CullMode CullMode { get; set; }
        public FillMode FillMode { get; set; }
    }

    public class VertexStreamCollection
    {
        VertexStream m_Stream = new VertexStream();

        /// <summary>
        /// The index is not read: every index gives the same stream, whereas XNA keeps a separate
        /// stream for each index.
        /// </summary>
        public VertexStream this[int index]
        {
            get { return m_Stream; }
        }
    }

    public class VertexStream
    {
        public void SetSource(VertexBuffer vb, int offsetInBytes, int vertexStride)
        {
        }
    }

    public class DepthStencilBuffer
    {
        /// <summary>
        /// The size and format are not kept, whereas XNA's DepthStencilBuffer reports its width,
        /// height and format.
        /// </summary>
        public DepthStencilBuffer(GraphicsDevice graphicsDevice, int width, int height, DepthFormat format)
        {
        }
    }

    public struct Viewport
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public float MinDepth { get; set; }
        public float MaxDepth { get; set; }

        public float AspectRatio
        {
            get { return (float)Width / (float)Height; }
        }

        // 10 % margins on each side, as on the console
        public Rectangle TitleSafeArea
        {
            get
            {
                int marginX = Width / 10;
                int marginY = Height / 10;
                return new Rectangle(X + marginX, Y + marginY, Width - 2 * marginX, Height - 2 * marginY);
            }
        }
    }

    #endregion

    #region Adapter

    public class GraphicsAdapter
    {
        static GraphicsAdapter s_DefaultAdapter = new GraphicsAdapter();

        // an Xbox 360 on a 1280x720 TV
        DisplayMode m_CurrentDisplayMode = new DisplayMode(1280, 720, SurfaceFormat.Color);

        public static GraphicsAdapter DefaultAdapter
        {
            get { return s_DefaultAdapter; }
        }

        public DisplayMode CurrentDisplayMode
        {
            get { return m_CurrentDisplayMode; }
        }
    }

    public class DisplayMode
    {
        int m_Width;
        int m_Height;
        SurfaceFormat m_Format;

        internal DisplayMode(int width, int height, SurfaceFormat format)
        {
            m_Width = width;
            m_Height = height;
            m_Format = format;
        }

        public int Width
        {
            get { return m_Width; }
        }

        public int Height
        {
            get { return m_Height; }
        }

        public SurfaceFormat Format
        {
            get { return m_Format; }
        }
    }

    #endregion

    #region Buffers and vertices

    public class IndexBuffer
    {
        byte[] m_Data;
        IndexElementSize m_IndexElementSize;

        public IndexBuffer(GraphicsDevice graphicsDevice, int sizeInBytes, BufferUsage usage, IndexElementSize elementSize)
        {
            m_Data = new byte[sizeInBytes];
            m_IndexElementSize = elementSize;
        }

        public int SizeInBytes
        {
            get { return m_Data.Length; }
        }

        public IndexElementSize IndexElementSize
        {
            get { return m_IndexElementSize; }
        }

        public void SetData<T>(T[] data) where T : struct
        {
            MemoryMarshal.AsBytes(data.AsSpan()).CopyTo(m_Data);
        }

        public void GetData<T>(T[] data) where T : struct
        {
            Span<byte> dest = MemoryMarshal.AsBytes(data.AsSpan());
            m_Data.AsSpan(0, dest.Length).CopyTo(dest);
        }
    }

    // Vertex data is never read back, so it is not kept
    public class VertexBuffer
    {
        public VertexBuffer(GraphicsDevice graphicsDevice, Type vertexType, int elementCount, BufferUsage usage)
        {
        }

        public void SetData<T>(T[] data) where T : struct
        {
        }
    }

    public class VertexDeclaration
    {
        public VertexDeclaration(GraphicsDevice graphicsDevice, VertexElement[] elements)
        {
        }
    }

    public enum VertexElementMethod
    {
        Default
    }

    public struct VertexElement
    {
        public VertexElement(short stream, short offset, VertexElementFormat elementFormat, VertexElementMethod elementMethod, VertexElementUsage elementUsage, byte usageIndex)
        {
        }
    }

    public struct VertexPositionTexture
    {
        public Vector3 Position;
        public Vector2 TextureCoordinate;

        public static readonly VertexElement[] VertexElements = new VertexElement[]
        {
            new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0),
            new VertexElement(0, 12, VertexElementFormat.Vector2, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0)
        };

        public VertexPositionTexture(Vector3 position, Vector2 textureCoordinate)
        {
            Position = position;
            TextureCoordinate = textureCoordinate;
        }

        public static int SizeInBytes
        {
            get { return 20; }
        }
    }

    #endregion

    #region Textures and render targets

    public abstract class Texture
    {
    }

    public class Texture2D : Texture
    {
        int m_Width;
        int m_Height;

        public Texture2D(GraphicsDevice graphicsDevice, int width, int height)
        {
            m_Width = width;
            m_Height = height;
        }

        public int Width
        {
            get { return m_Width; }
        }

        public int Height
        {
            get { return m_Height; }
        }

        // Pixels are never read back, so they are not kept
        public void SetData<T>(T[] data, int startIndex, int elementCount, SetDataOptions options) where T : struct
        {
        }
    }

    public class TextureCube : Texture
    {
        internal TextureCube()
        {
        }
    }

    public abstract class RenderTarget : IDisposable
    {
        int m_Width;
        int m_Height;

        internal RenderTarget(int width, int height)
        {
            m_Width = width;
            m_Height = height;
        }

        public int Width
        {
            get { return m_Width; }
        }

        public int Height
        {
            get { return m_Height; }
        }

        public void Dispose()
        {
        }
    }

    public class RenderTarget2D : RenderTarget
    {
        Texture2D m_Texture;

        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels, SurfaceFormat format)
            : base(width, height)
        {
            m_Texture = new Texture2D(graphicsDevice, width, height);
        }

        /// <summary>
        /// The usage is not kept. Nothing is drawn into the target, so it has no contents to
        /// preserve or discard.
        /// </summary>
        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels, SurfaceFormat format, RenderTargetUsage usage)
            : this(graphicsDevice, width, height, numberLevels, format)
        {
        }

        public Texture2D GetTexture()
        {
            return m_Texture;
        }
    }

    #endregion
}
