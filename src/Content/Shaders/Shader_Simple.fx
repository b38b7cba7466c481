// Placeholder: parameter and technique declarations of the lost model shader (no shader code)
float Alpha = 1.0f;
texture BasicTexture;
float3 DiffuseColor;
float3 EmissiveColor;
float3 SpecularColor;
float SpecularPower;
shared float3 AmbientLightColor;
shared float3 DirLightDirections[2];
shared float3 DirLightDiffuseColors[2];
shared float3 DirLightSpecularColors[2];
shared int PointLightOn[3];
shared float3 PointLightPosition[3];
shared float3 CameraPosition;
shared float ShadowsEnabled;
shared texture2D ShadowMap;
shared textureCUBE EnvironmentTexture;
float4x4 World;
float4x4 View;
float4x4 Projection;
float4x4 LightViewProj;
int VertexCount;
int BaseVertex;
float4x4 InstanceTransforms[50];
float MilliSecTimer;
technique Simple { pass P0 { } }
