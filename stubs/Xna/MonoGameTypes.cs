// Stand-in for the XNA 3.1 value types: they are handed on to MonoGame 3.8 (referenced with the alias
// "MonoGame"), which needs no window or GPU for them. Everything else of XNA is a stand-in in this folder.
extern alias MonoGame;

global using Vector2 = MonoGame::Microsoft.Xna.Framework.Vector2;
global using Vector3 = MonoGame::Microsoft.Xna.Framework.Vector3;
global using Matrix = MonoGame::Microsoft.Xna.Framework.Matrix;
global using Quaternion = MonoGame::Microsoft.Xna.Framework.Quaternion;
global using MathHelper = MonoGame::Microsoft.Xna.Framework.MathHelper;
global using Color = MonoGame::Microsoft.Xna.Framework.Color;
global using Rectangle = MonoGame::Microsoft.Xna.Framework.Rectangle;
global using BoundingFrustum = MonoGame::Microsoft.Xna.Framework.BoundingFrustum;
global using ContainmentType = MonoGame::Microsoft.Xna.Framework.ContainmentType;
global using PlayerIndex = MonoGame::Microsoft.Xna.Framework.PlayerIndex;
global using GameTime = MonoGame::Microsoft.Xna.Framework.GameTime;
global using Buttons = MonoGame::Microsoft.Xna.Framework.Input.Buttons;
global using ButtonState = MonoGame::Microsoft.Xna.Framework.Input.ButtonState;
global using GamePadState = MonoGame::Microsoft.Xna.Framework.Input.GamePadState;
global using GamePadThumbSticks = MonoGame::Microsoft.Xna.Framework.Input.GamePadThumbSticks;
global using GamePadTriggers = MonoGame::Microsoft.Xna.Framework.Input.GamePadTriggers;
global using GamePadButtons = MonoGame::Microsoft.Xna.Framework.Input.GamePadButtons;
global using GamePadDPad = MonoGame::Microsoft.Xna.Framework.Input.GamePadDPad;
global using AudioEmitter = MonoGame::Microsoft.Xna.Framework.Audio.AudioEmitter;
global using AudioListener = MonoGame::Microsoft.Xna.Framework.Audio.AudioListener;
global using SpriteEffects = MonoGame::Microsoft.Xna.Framework.Graphics.SpriteEffects;
global using SpriteSortMode = MonoGame::Microsoft.Xna.Framework.Graphics.SpriteSortMode;
global using SurfaceFormat = MonoGame::Microsoft.Xna.Framework.Graphics.SurfaceFormat;
global using DepthFormat = MonoGame::Microsoft.Xna.Framework.Graphics.DepthFormat;
global using RenderTargetUsage = MonoGame::Microsoft.Xna.Framework.Graphics.RenderTargetUsage;
global using ClearOptions = MonoGame::Microsoft.Xna.Framework.Graphics.ClearOptions;
global using PrimitiveType = MonoGame::Microsoft.Xna.Framework.Graphics.PrimitiveType;
global using BufferUsage = MonoGame::Microsoft.Xna.Framework.Graphics.BufferUsage;
global using IndexElementSize = MonoGame::Microsoft.Xna.Framework.Graphics.IndexElementSize;
global using SetDataOptions = MonoGame::Microsoft.Xna.Framework.Graphics.SetDataOptions;
global using Blend = MonoGame::Microsoft.Xna.Framework.Graphics.Blend;
global using BlendFunction = MonoGame::Microsoft.Xna.Framework.Graphics.BlendFunction;
global using CullMode = MonoGame::Microsoft.Xna.Framework.Graphics.CullMode;
global using FillMode = MonoGame::Microsoft.Xna.Framework.Graphics.FillMode;
global using VertexElementFormat = MonoGame::Microsoft.Xna.Framework.Graphics.VertexElementFormat;
global using VertexElementUsage = MonoGame::Microsoft.Xna.Framework.Graphics.VertexElementUsage;

namespace Microsoft.Xna.Framework.Graphics
{
    // XNA 3.1 members of the value types that MonoGame lacks
    public static class XnaColorExtensions
    {
        extension(Color)
        {
            public static Color TransparentBlack
            {
                get { return new Color(0, 0, 0, 0); }
            }
        }
    }
}
