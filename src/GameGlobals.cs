using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using MazeRace.Biohazard;

namespace MazeRace
{

    /// <summary>
    /// Static-only holder shared by the whole game. Reference fields stay null, flags false and
    /// numbers zero until something assigns them, so readers must run after that.
    /// </summary>
    public class GameGlobals
    {

        // hardware instancing is only supported on vista/dx 10 and consoles. 
        // it must be set before the constructor of all the objects takes place
        // atm input is writer manually inside the shader
        public const bool c_bUseHardwareInstancing = true;


        public static GraphicsDeviceManager g_GraphicsDeviceManager;
        public static SpriteBatch g_SpriteBatch;

        public static MazeRaceGame g_GameObject;

        public static GameWorld g_World;
        public static GameLights g_Lights;
        public static GameStatus g_GameStatus;

        public static GameUI g_GameUI;
        /// <summary>
        /// Per the note on g_RequestedNewCamera, camera changes should go through that request and
        /// be applied at the start of the loop, not mid-frame.
        /// </summary>
        public static GameCamera g_CurrCamera;
        public static GameRaceTrack g_Track;
        public static List<GameEntity> g_EntityList;
        public static Manager g_BiohazardMgr;
        /// <summary>
        /// One Random instance serves every caller, so all random draws share a single sequence.
        /// </summary>
        public static System.Random g_Random;
        public static bool g_bExitGame;


        // shadow buffer
        public static bool g_bRenderingShadows = false;
        public static Matrix g_LightViewProjection;

        public static BasicEffect g_BasicEffect;
        public static Effect g_SimpleEffect;
        public static Effect g_ShadowEffect;
        public static Effect g_PostEffectsShader;
        public static Effect g_ParticleEffect;

        public static GamePostEffects g_GamePostEffects;


        public static int g_ScreenWidth;
        public static int g_ScreenHeight;


        // camera changes need to come from the start of the loop
        public static GameCamera g_RequestedNewCamera;

        public static GameLoadingScreen g_LoadingScreen;
        /// <summary>
        /// Rectangle is a struct, so readers get a copy and editing it does not change this field.
        /// </summary>
        public static Rectangle g_TitleSafeArea;

    }
}
