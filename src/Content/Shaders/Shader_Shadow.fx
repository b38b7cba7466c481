// Placeholder: parameter and technique declarations of the lost shadow-depth shader (no shader code)
float Alpha = 1.0f;
texture BasicTexture;
float4x4 View;
float4x4 Projection;
float4x4 LightViewProj;
int VertexCount;
int BaseVertex;
float4x4 InstanceTransforms[50];
float MilliSecTimer;
technique Shadow { pass P0 { } }
