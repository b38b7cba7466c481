// Placeholder: parameter and technique declarations of the lost particle shader (no shader code)
float4x4 View;
float4x4 Projection;
float ViewportHeight;
float CurrentTime;
float Duration;
float DurationRandomness;
float3 Gravity;
float EndVelocity;
float4 MinColor;
float4 MaxColor;
float2 RotateSpeed;
float2 StartSize;
float2 EndSize;
texture Texture;
technique NonRotatingParticles { pass P0 { } }
technique RotatingParticles { pass P0 { } }
