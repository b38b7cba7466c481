// Placeholder: parameter and technique declarations of the lost particle shader (no shader code)
float4x4 View;
float4x4 Projection;
float ViewportHeight;
float CurrentTime;
float Duration;
float DurationRandomness;
float3 Gravity;
float EndVelocity;
float3 MinColor;
float3 MaxColor;
float MinAlpha;
float MaxAlpha;
float MinRotateSpeed;
float MaxRotateSpeed;
float MinStartSize;
float MaxStartSize;
float MinEndSize;
float MaxEndSize;
texture Texture;
technique NonRotatingParticles { pass P0 { } }
technique RotatingParticles { pass P0 { } }
