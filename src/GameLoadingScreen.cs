/*
 * Draws a timed slideshow of 17 story images while content loads. Over the images it shows a logo
 * and either a load-progress figure or a skip prompt, and it can also draw help screens on
 * request. UpdateLoadStory advances the story from wall-clock time, picks each image's duration
 * and pan direction, and sets the fade and pan values that Draw reads. LoadContent must run before
 * Draw, which uses the loaded textures and font. UpdateLoadPercentage counts load calls for the
 * percentage. While the last image fades out, Draw switches the game status to the menu.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace MazeRace
{
    public class GameLoadingScreen
    {
        string m_CurrHelpName = "";
        Texture2D m_CurrHelpScreen;

        /// <summary>
        /// This is the expected number of UpdateLoadPercentage calls. The shown percentage scales
        /// m_LoadCallCount against it and is not clamped, so extra calls show more than 100%.
        /// </summary>
        const int c_TotalCount = 74; // total number of load calls
        int m_LoadCallCount = 0;

        SpriteFont m_Font;

        Texture2D m_Logo;
        Texture2D[] m_IntroScreens;
        int m_IntroIndex = 0;

        /// <summary>
        /// This must match both the number of Sprites\\n{i} textures loaded and the cases in
        /// UpdateLoadStory's switch.
        /// </summary>
        const int c_IntroScreens = 17; // current number of intro screens
        float m_FrameTime = 0;
        float m_StoryTime = 0;

        float m_FadeIn = 0;
        /// <summary>
        /// Both fades run from 0 to 1, and Draw uses the smaller one as image brightness.
        /// </summary>
        float m_FadeOut = 1;

        /// <summary>
        /// Images are drawn 3% larger than the screen, which gives the pan offset from
        /// CalculateTextureOffset a margin to move within.
        /// </summary>
        const float c_ScreenScale = 1.03f;
        Vector2 m_TexturePos = Vector2.Zero;

        public void LoadContent()
        {
            m_Font = GameGlobals.g_GameObject.Content.Load<SpriteFont>("Fonts\\UIMenuFont");

            m_Logo = GameGlobals.g_GameObject.Content.Load<Texture2D>("Sprites\\logo");

            m_IntroScreens = new Texture2D[c_IntroScreens];
            for (int i = 0; i < c_IntroScreens; i++)
            {
                m_IntroScreens[i] = GameGlobals.g_GameObject.Content.Load<Texture2D>(String.Format("Sprites\\n{0}", i));
            }
        }

        public void UpdateLoadPercentage()
        {
            m_LoadCallCount++;
        }

        public void ShowHelpScreen(string name)
        {
            // The help texture is loaded only when the name changes, so repeated calls reuse the
            // cached texture. The caller must already have begun the shared sprite batch.
            if (name.Equals(m_CurrHelpName) != true)
            {
                m_CurrHelpScreen = GameGlobals.g_GameObject.Content.Load<Texture2D>(
                    String.Format("Sprites\\{0}",
                    name));
                m_CurrHelpName = name;
            }

            Vector2 pos = Vector2.Zero;
            pos.X = (GameGlobals.g_ScreenWidth - m_CurrHelpScreen.Width) / 2;
            pos.Y = (GameGlobals.g_ScreenHeight - m_CurrHelpScreen.Height) / 2;

            GameGlobals.g_SpriteBatch.Draw(m_CurrHelpScreen, pos, null, Color.White, 0.0f, Vector2.One, Vector2.One, SpriteEffects.None, 0.0f);
        }

        public void ResetStory()
        {
            m_StoryTime = 0;
            m_FrameTime = 0;
            m_IntroIndex = 0;
        }

        /// <summary>
        /// Pans the enlarged image: on each axis the offset swings with sin between minus the full
        /// extra size and zero. For example, at 1280 wide the extra is 38.4 px, so X ranges from
        /// -38.4 to 0. The sign of each movement component flips that axis's phase.
        /// </summary>
        void CalculateTextureOffset(Vector2 movement)
        {
            float finalScreenWidth = GameGlobals.g_ScreenWidth * c_ScreenScale;
            float finalScreenHeight = GameGlobals.g_ScreenHeight * c_ScreenScale;

            m_TexturePos.X = ((float)Math.Sin(movement.X * m_StoryTime / 3000) * ((finalScreenWidth - GameGlobals.g_ScreenWidth) / 2));
            m_TexturePos.X -= (finalScreenWidth - GameGlobals.g_ScreenWidth) / 2;

            m_TexturePos.Y = ((float)Math.Sin(movement.Y * m_StoryTime / 2000) * ((finalScreenHeight - GameGlobals.g_ScreenHeight) / 2));
            m_TexturePos.Y -= (finalScreenHeight - GameGlobals.g_ScreenHeight) / 2;
        }

        /// <summary>
        /// Each call advances story time by real elapsed time. It returns true once the story is
        /// past its last image and false otherwise.
        /// </summary>
        public bool UpdateLoadStory()
        {
            var now = DateTime.UtcNow;
            // This is milliseconds since UTC midnight, so it drops back near zero when the day
            // rolls over; the negative-delta check below catches that.
            var frame_time = now.Millisecond +
                (now.Second * 1000) +
                (now.Minute * 1000 * 60)
                + (now.Hour * 1000 * 60 * 60);


            float deltaMiliseconds = frame_time - m_FrameTime;


            // no step on the first frame, nor when the clock passes midnight
            if (m_FrameTime == 0 || deltaMiliseconds < 0)
            {
                deltaMiliseconds = 0;
            }
            m_FrameTime = (float)frame_time;
            m_StoryTime += deltaMiliseconds;


            // movement starts at (1,1) and each case overrides only one axis, so the other axis
            // keeps panning in the positive phase.
            Vector2 movement = Vector2.One;
            float imageTime = 0;

            // Each case sets how long its image shows, in milliseconds, and the pan direction on
            // one axis.
            switch (m_IntroIndex)
            {
                case 0:
                    imageTime = 9000;
                    movement.X = 1;
                    break;

                case 1:
                    imageTime = 6000;
                    movement.X = -1;
                    break;

                case 2:
                    imageTime = 7000;
                    movement.Y = -1;
                    break;

                case 3:
                    imageTime = 6000;
                    movement.X = 1;
                    break;

                case 4:
                    imageTime = 10000;
                    movement.Y = 1;
                    break;

                case 5:
                    imageTime = 6000;
                    movement.X = -1;
                    break;

                case 6:
                    imageTime = 6000;
                    movement.Y = -1;
                    break;

                case 7:
                    imageTime = 8000;
                    movement.X = 1;
                    break;

                case 8:
                    imageTime = 7000;
                    movement.Y = -1;
                    break;

                case 9:
                    imageTime = 8000;
                    movement.X = -1;
                    break;

                case 10:
                    imageTime = 10000;
                    movement.X = 1;
                    break;

                case 11:
                    imageTime = 7000;
                    movement.Y = -1;
                    break;

                case 12:
                    imageTime = 7000;
                    movement.Y = 1;
                    break;

                case 13:
                    imageTime = 7000;
                    movement.X = 1;
                    break;

                case 14:
                    imageTime = 8500;
                    movement.Y = -1;
                    break;

                case 15:
                    imageTime = 10500;
                    movement.X = -1;
                    break;

                case 16:
                    imageTime = 8000;
                    movement.Y = 1;
                    break;
            }

            // Once story time passes this image's duration, the story moves to the next image and
            // resets the fades so that image starts dark.
            if (m_StoryTime > imageTime)
            {

                m_IntroIndex++;
                m_FadeIn = 0;
                m_FadeOut = 1;
                // After the last image, the index is pinned back at 16 and fade-out is set to 0.
                // Story time is not reset, so every later call takes this path again and keeps
                // returning true.
                if (m_IntroIndex >= c_IntroScreens)
                {
                    CalculateTextureOffset(movement);

                    m_IntroIndex = 16;
                    m_FadeOut = 0;
                    return true;

                }
                else
                {
                    m_StoryTime = 0;
                }

                return false;
            }

            float t = m_StoryTime / imageTime;

            // Fades ramp over one second at each end. Fade-in is elapsed ms / 1000, capped at 1,
            // and fade-out is remaining ms / 1000. For example, a 6000 ms image at 5500 ms gives
            // fade-in 1 and fade-out 0.5.
            m_FadeIn = (t * imageTime) / 1000;
            if (m_FadeIn > 1) m_FadeIn = 1;

            m_FadeOut = ((1 - t) * imageTime) / 1000;
            // The bias keeps fade-out above zero while an image is current, so only the
            // end-of-story path sets it to exactly 0.
            m_FadeOut += 0.0001f;
            if (m_FadeOut > 1) m_FadeOut = 1;

            CalculateTextureOffset(movement);

            return false;

        }


        /// <summary>
        /// bCannotRenderGameYet selects the loading percentage instead of the skip prompt.
        /// </summary>
        public void Draw(bool bCannotRenderGameYet)
        {

            Texture2D currImage = m_IntroScreens[m_IntroIndex];

            byte currAlphaValue = 255;

            // scaler for the other UI elements
            var scaler = Vector2.One * GameGlobals.g_ScreenHeight / 720.0f;

            GameGlobals.g_SpriteBatch.Begin(SpriteBlendMode.AlphaBlend);



            // The screen is cleared to black for every image except the last, and for the last
            // only until its fade-out begins. After that nothing is cleared here, so earlier
            // drawing shows beneath the fading image.
            if (m_IntroIndex < 16 || m_FadeOut >= 1)
                GameGlobals.g_GraphicsDeviceManager.GraphicsDevice.Clear(Color.Black);


            // The image is scaled to fit the screen height, keeping its aspect ratio, and then
            // centred horizontally. For example, a 1024x768 image on a 1280x720 screen scales by
            // 0.9375 to 960 wide, giving pos.X = 160.
            Vector2 vScale = Vector2.Zero;
            vScale.Y = (float)GameGlobals.g_ScreenHeight / (float)currImage.Height;
            vScale.X = vScale.Y;
            int newWidth = (int)(currImage.Width * vScale.Y);

            Vector2 pos = Vector2.Zero;
            pos.X = pos.X - (newWidth - GameGlobals.g_ScreenWidth) / 2;

            // The 3% enlargement is applied after centring, so the image starts at the centred
            // position and overhangs to the right and bottom, where the pan offset takes it back.
            vScale *= c_ScreenScale;

            Color texColour = Color.White;


            // Brightness is the smaller fade, so each image brightens over its first second and
            // darkens over its last.
            float fadeColourValue = m_FadeIn < m_FadeOut ? m_FadeIn : m_FadeOut;
            texColour.R = texColour.G = texColour.B = (byte)(fadeColourValue * 255);

            // On the last image, once fade-out begins, the status is set to Menu on every such
            // frame. The image and prompt text then use fade-out as alpha, while the logo stays
            // opaque.
            if ((m_IntroIndex == 16) && (m_FadeOut < 1))
            {
                GameGlobals.g_GameStatus.SetGameStatus(GameStatus.StatusType.Menu);
                texColour.A = (byte)(m_FadeOut * 255);
                currAlphaValue = texColour.A;
            }




            // Draw the story sceenshot
            GameGlobals.g_SpriteBatch.Draw(currImage,
                pos + m_TexturePos,
                null,
                texColour, 0.0f, Vector2.One, vScale, SpriteEffects.None, 0.0f);



            // Draw the logo over the top of the story
            pos.X = GameGlobals.g_TitleSafeArea.X;
            pos.Y = GameGlobals.g_TitleSafeArea.Y;
            // The logo reuses the image scale, so its size follows the screen height and the 3%
            // enlargement.
            GameGlobals.g_SpriteBatch.Draw(m_Logo, pos, null, Color.White, 0.0f, Vector2.One, vScale, SpriteEffects.None, 0.0f);

            String msg = "Press START to skip";

            if (bCannotRenderGameYet == true)
            {
                // The cast truncates: for example, 10 of 74 calls gives 13.5, which shows as 13%.
                msg = String.Format("Loading... {0}%", (int)(m_LoadCallCount * (100.0f / c_TotalCount)));
            }

            Vector2 msgSize = m_Font.MeasureString(msg);

            // Text sits at the bottom-right of the title-safe area, scaled by screen height over
            // 720.
            int drawX = GameGlobals.g_ScreenWidth - GameGlobals.g_TitleSafeArea.X - (int)(msgSize.X * scaler.X);
            int drawY = GameGlobals.g_ScreenHeight - GameGlobals.g_TitleSafeArea.Y - (int)(msgSize.Y * scaler.Y);

            texColour = Color.Black;
            texColour.A = currAlphaValue;

            // A black copy offset by one pixel is drawn first as a drop shadow under the yellow
            // text.
            pos.X = drawX + 1;
            pos.Y = drawY + 1;
            GameGlobals.g_SpriteBatch.DrawString(m_Font, msg, pos, texColour, 0, Vector2.Zero, scaler, SpriteEffects.None, 0);

            texColour = Color.LightYellow;
            texColour.A = currAlphaValue;

            pos.X = drawX;
            pos.Y = drawY;
            GameGlobals.g_SpriteBatch.DrawString(m_Font, msg, pos, texColour, 0, Vector2.Zero, scaler, SpriteEffects.None, 0);


            GameGlobals.g_SpriteBatch.End();

        }

    }
}
