// Stand-in for XNA 3.1 Microsoft.Xna.Framework.Content: ContentManager reads the placeholder content files
// (README.md, "Content formats") under the program's directory, and ContentLoadException, thrown for a missing asset.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Content
{
    public class ContentManager
    {
        Game m_Game;
        Dictionary<string, object> m_Assets = new Dictionary<string, object>();

        internal ContentManager(Game game)
        {
            m_Game = game;
        }

        public string RootDirectory { get; set; }

        // Loads <RootDirectory>/<assetName> plus the extension of T's kind; the same name gives the same asset
        public T Load<T>(string assetName)
        {
            // both the update and the render thread load content
            lock (m_Assets)
            {
                object asset;
                if (m_Assets.TryGetValue(assetName, out asset))
                    return (T)asset;

                string extension = (typeof(T) == typeof(Effect)) ? ".fx"
                    : (typeof(T) == typeof(Model)) ? ".model"
                    : (typeof(T) == typeof(SpriteFont)) ? ".spritefont"
                    : ".png";
                string path = Path.Combine(AppContext.BaseDirectory, RootDirectory, assetName.Replace('\\', '/') + extension);
                if (!File.Exists(path))
                    throw new ContentLoadException(String.Format("Error loading \"{0}\". File not found.", assetName));

                if (typeof(T) == typeof(Effect))
                    asset = Effect.Read(File.ReadAllText(path));
                else if (typeof(T) == typeof(Model))
                    asset = Model.Read(File.ReadAllText(path), this, m_Game.GraphicsDevice);
                else if (typeof(T) == typeof(SpriteFont))
                    asset = new SpriteFont(File.ReadAllText(path));
                else if (typeof(T) == typeof(TextureCube))
                    asset = new TextureCube();
                else
                {
                    // a PNG's size is in its IHDR chunk, bytes 16..23, big-endian
                    byte[] png = File.ReadAllBytes(path);
                    int width = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
                    int height = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
                    asset = new Texture2D(m_Game.GraphicsDevice, width, height);
                }

                m_Assets[assetName] = asset;
                return (T)asset;
            }
        }

        public void Unload()
        {
            lock (m_Assets)
                m_Assets.Clear();
        }
    }

    public class ContentLoadException : Exception
    {
        public ContentLoadException(string message)
            : base(message)
        {
        }
    }
}
