// Placeholder: parameter and technique declarations of the lost post-effects shader (no shader code)
texture2D ScreenTexture;
texture2D EffectTexture;
float BloomThreshold = 0.8f;
float BloomIntensity = 1.0f;
float BaseIntensity = 1.0f;
float BloomSaturation = 0.6f;
float BaseSaturation = 0.6f;
float SampleWeightsHor[15];
float2 SampleOffsetsHor[15];
float SampleWeightsVer[15];
float2 SampleOffsetsVer[15];
technique BlackAndWhite { pass P0 { } }
technique BloomExtract { pass P0 { } }
technique Blur { pass Hor { } pass Ver { } }
technique BloomCombine { pass P0 { } }
technique VideoNoise { pass P0 { } }
