// Stand-in for XNA 3.1 SpriteBatch, SpriteBlendMode, SaveStateMode and SpriteFont (read from the .spritefont
// font description, README.md). Nothing is drawn: DrawString records the strings, and
// GraphicsDevice.Present prints each changed frame of them to standard output (the screen text).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Xna.Framework.Graphics
{
    #region SpriteBatch

    public enum SpriteBlendMode
    {
        None,
        AlphaBlend
    }

    public enum SaveStateMode
    {
        None
    }

    public class SpriteBatch
    {
        GraphicsDevice m_Device;

        public SpriteBatch(GraphicsDevice graphicsDevice)
        {
            m_Device = graphicsDevice;
        }

        /// <summary>
        /// Begin and End keep no state here, so a Draw or End without Begin, or a second Begin,
        /// goes through silently, where XNA throws InvalidOperationException.
        /// </summary>
        public void Begin(SpriteBlendMode blendMode)
        {
        }

        public void Begin(SpriteBlendMode blendMode, SpriteSortMode sortMode, SaveStateMode stateMode)
        {
        }

        public void End()
        {
        }

        public void Draw(Texture2D texture, Vector2 position, Color color)
        {
        }

        public void Draw(Texture2D texture, Rectangle destinationRectangle, Color color)
        {
        }

        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth)
        {
        }

        public void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, SpriteEffects effects, float layerDepth)
        {
        }

        /// <summary>
        /// Only the text is used: position, color, rotation, origin, scale, effects and depth are
        /// ignored and nothing is drawn.
        /// </summary>
        public void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth)
        {
            spriteFont.MeasureString(text); // throws on a character the font lacks
            m_Device.m_ScreenText.Record(text);
        }

        public void DrawString(SpriteFont spriteFont, StringBuilder text, Vector2 position, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth)
        {
            DrawString(spriteFont, text.ToString(), position, color, rotation, origin, scale, effects, layerDepth);
        }
    }

    // The strings drawn between two presents, from any thread (the game draws on its own thread)
    internal class ScreenTextRecorder
    {
        List<string> m_Drawn = new List<string>();
        List<string> m_LastPrinted = new List<string>();

        internal void Record(string text)
        {
            lock (m_Drawn)
                m_Drawn.Add(text);
        }

        // Prints the frame's strings after a line "--" when they differ from the last frame printed;
        // a string equal to the one drawn just before it (the drop shadow) is printed once
        internal void Present()
        {
            lock (m_Drawn)
            {
                List<string> frame = new List<string>();
                foreach (string text in m_Drawn)
                {
                    if (frame.Count == 0 || frame[frame.Count - 1] != text)
                        frame.Add(text);
                }

                if (!frame.SequenceEqual(m_LastPrinted))
                {
                    TextWriter output = Console.Out;
                    output.WriteLine("--");
                    foreach (string text in frame)
                        output.WriteLine(text);
                    output.Flush();
                    m_LastPrinted = frame;
                }
                m_Drawn.Clear();
            }
        }
    }

    #endregion

    #region SpriteFont

    public class SpriteFont
    {
        ReadOnlyCollection<char> m_Characters;
        char? m_DefaultCharacter;
        float m_Advance;
        float m_LineHeight;

        // Reads an XNA FontDescription: Size, Spacing, CharacterRegions, optional DefaultCharacter
        internal SpriteFont(string xml)
        {
            XElement asset = XDocument.Parse(xml, LoadOptions.PreserveWhitespace).Root.Element("Asset");
            float size = float.Parse(asset.Element("Size").Value.Trim(), System.Globalization.CultureInfo.InvariantCulture);
            float spacing = float.Parse(asset.Element("Spacing").Value.Trim(), System.Globalization.CultureInfo.InvariantCulture);
            m_Advance = size * 0.6f + spacing;
            m_LineHeight = size * 1.25f;

            List<char> characters = new List<char>();
            foreach (XElement region in asset.Element("CharacterRegions").Elements("CharacterRegion"))
            {
                for (int c = region.Element("Start").Value[0]; c <= region.Element("End").Value[0]; c++)
                    characters.Add((char)c);
            }
            m_Characters = new ReadOnlyCollection<char>(characters);

            XElement defaultCharacter = asset.Element("DefaultCharacter");
            if (defaultCharacter != null)
                m_DefaultCharacter = defaultCharacter.Value[0];
        }

        public ReadOnlyCollection<char> Characters
        {
            get { return m_Characters; }
        }

        // Each character advances Size * 0.6 + Spacing, each line is Size * 1.25 high
        public Vector2 MeasureString(string text)
        {
            if (text.Length == 0)
                return Vector2.Zero;

            float width = 0.0f;
            float lineWidth = 0.0f;
            int lines = 1;
            foreach (char c in text)
            {
                if (c == '\n')
                {
                    lineWidth = 0.0f;
                    lines++;
                    continue;
                }
                if (c == '\r')
                    continue;
                if (!m_Characters.Contains(c) && m_DefaultCharacter == null)
                    throw new ArgumentException(String.Format("The character '{0}' (0x{1:x4}) is not available in this SpriteFont.", c, (int)c), "text");

                lineWidth += m_Advance;
                width = Math.Max(width, lineWidth);
            }
            return new Vector2(width, lines * m_LineHeight);
        }

        public Vector2 MeasureString(StringBuilder text)
        {
            return MeasureString(text.ToString());
        }
    }

    #endregion
}
