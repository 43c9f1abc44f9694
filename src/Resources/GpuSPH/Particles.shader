// Draws one point per particle for GpuSPH, GpuPCISPH and GpuPBF: the vertex id picks the particle,
// placed at its position times _Scale, sized by _Size and coloured by its density.
Shader "GpuSPH/Particles"
{
    Properties
    {
        _Size ("Size", Float) = 1
        _Scale ("Scale", Float) = 1
    }
    SubShader
    {
        Tags { "RenderType" = "Opaque" }
        Pass
        {
            CGPROGRAM
            #pragma target 5.0
            #pragma vertex vert
            #pragma fragment frag
            #include "UnityCG.cginc"

            StructuredBuffer<float3> ParticlesPositionRO;
            StructuredBuffer<float> ParticlesDensityRO;
            float _Size;
            float _Scale;

            struct v2f
            {
                float4 position : SV_POSITION;
                float4 color : COLOR;
                float size : PSIZE;
            };

            v2f vert(uint id : SV_VertexID)
            {
                v2f o;
                o.position = UnityObjectToClipPos(float4(ParticlesPositionRO[id] * _Scale, 1));
                o.size = _Size;
                // Blue at rest density or below, toward white as the particle is compressed.
                float compression = saturate(ParticlesDensityRO[id] / 998.87 - 1);
                o.color = float4(lerp(float3(0.1, 0.3, 1.0), float3(1, 1, 1), compression * 4), 1);
                return o;
            }

            float4 frag(v2f i) : SV_Target
            {
                return i.color;
            }
            ENDCG
        }
    }
}
