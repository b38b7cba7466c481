/*
 * Draws a randomly chosen skybox model with scene lighting switched off. Each of the five
 * SkyboxData entries pairs a model path with a matching main-light direction and colour. The
 * constructor picks an entry but only sets the model file. CreateNewSkybox picks again, reloads
 * the model, loads that entry's environment cube map for all model entities, and sets the main
 * light to match. LoadContent overrides every mesh part's material so only the sky's own texture
 * shows.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MazeRace
{
    /// <summary>
    /// Specialized model for skybox that does no lighting calculations.
    /// </summary>
    public class GameSkybox : GameModelEntity
    {
        /// <summary>
        /// Emissive level written to every mesh part. At 1.0 the texture shows at full brightness.
        /// </summary>
        const float c_Brightness = 1.0f;

        SkyboxData[] m_SkyBoxes;
        int m_SkyBoxIndex;

        class SkyboxData
        {
            public String filename;
            public Vector3 lightDirection;
            public Color lightColor;
        };

        Microsoft.Xna.Framework.Graphics.TextureCube m_EnvironmentTexture;

        public GameSkybox(String name) : base(name, null) 
        {
            // Adding a skybox means enlarging this array. The random pick draws from the array's
            // Count, so it adapts automatically.
            m_SkyBoxes = new SkyboxData[5];

            m_SkyBoxes[0] = new SkyboxData();
            m_SkyBoxes[0].filename = "Skybox\\Skybox_BlueSky";
            m_SkyBoxes[0].lightDirection = new Vector3(5000, 3600, 700);
            m_SkyBoxes[0].lightColor = new Color(225, 232, 255);

            m_SkyBoxes[1] = new SkyboxData();
            m_SkyBoxes[1].filename = "Skybox\\Skybox_gray_matter";
            m_SkyBoxes[1].lightDirection = new Vector3(-5000, 3600, -2700);
            m_SkyBoxes[1].lightColor = new Color(219, 193, 187);

            m_SkyBoxes[2] = new SkyboxData();
            m_SkyBoxes[2].filename = "Skybox\\Skybox_hot_nebula";
            m_SkyBoxes[2].lightDirection = new Vector3(-3000, 5000, -5000);
            m_SkyBoxes[2].lightColor = new Color(255, 208, 126);

            m_SkyBoxes[3] = new SkyboxData();
            m_SkyBoxes[3].filename = "Skybox\\Skybox_ice_field";
            m_SkyBoxes[3].lightDirection = new Vector3(-5000, 2500, 5000);
            m_SkyBoxes[3].lightColor = new Color(191, 200, 201);

            m_SkyBoxes[4] = new SkyboxData();
            m_SkyBoxes[4].filename = "Skybox\\Skybox_solar_bloom";
            m_SkyBoxes[4].lightDirection = new Vector3(-5000, 5000, -5000);
            m_SkyBoxes[4].lightColor = new Color(235, 234, 190);

            // Next(5) yields an index from 0 to 4.
            m_SkyBoxIndex = GameGlobals.g_Random.Next(m_SkyBoxes.Count());
            SetFilename(m_SkyBoxes[m_SkyBoxIndex].filename);
            DrawPriority = DrawPriorityFlags.Skybox;
            CollisionEnabled = false;
        }

        public void CreateNewSkybox()
        {
            m_SkyBoxIndex = GameGlobals.g_Random.Next(m_SkyBoxes.Count());
            SetFilename(m_SkyBoxes[m_SkyBoxIndex].filename);
            // Must follow SetFilename so the newly chosen model is loaded.
            LoadContent();

            // The cube map path is derived from the model path. For entry 0 it becomes
            // Models\Skybox\Skybox_BlueSky_env.
            m_EnvironmentTexture = GameGlobals.g_GameObject.Content.Load<TextureCube>(String.Format(@"Models\{0}_env", m_SkyBoxes[m_SkyBoxIndex].filename));
            // The texture is set as a shared parameter, so every model entity reflects the new
            // sky.
            GameModelEntity.SetSharedEnvironmentTextureParameter(m_EnvironmentTexture);
            GameGlobals.g_Lights.SetMainLightDirection(m_SkyBoxes[m_SkyBoxIndex].lightDirection);
            GameGlobals.g_Lights.SetMainLightColor(m_SkyBoxes[m_SkyBoxIndex].lightColor);
        }

        public override void LoadContent()
        {
            base.LoadContent();

            // The sample code also pulled textures per model group, meaning this
            // effect was being applied often, moving it to one-time effect application.
            foreach (ModelMesh mesh in m_XnaModel.Meshes)
            {
                for (int i = 0; i < mesh.MeshParts.Count; i++)
                {
                    ModelMeshPart part = mesh.MeshParts[i];
                    // Emissive is set to full while ambient, diffuse and specular are zeroed.
                    // Scene lights then have no effect and the sky shows only its texture.
                    EffectParameter param = part.Effect.Parameters["EmissiveColor"];
                    param.SetValue(new Vector3(c_Brightness, c_Brightness, c_Brightness));
                    param = part.Effect.Parameters["AmbientLightColor"];
                    param.SetValue(Vector3.Zero);
                    param = part.Effect.Parameters["DiffuseColor"];
                    param.SetValue(Vector3.Zero);
                    param = part.Effect.Parameters["SpecularColor"];
                    param.SetValue(Vector3.Zero);
                }
            }
        }

    }
}
