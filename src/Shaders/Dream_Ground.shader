// Placeholder shader for the engine stand-in (nothing is rendered): a small working ShaderLab shader with the properties the game sets.
Shader "Dream/Ground"
{
    Properties
    {
        _Color ("Color", Color) = (1,1,1,1)
        _MainTex ("Texture", 2D) = "white" {}
        _Path ("Path", Range(0,1)) = 0
        _Tiling ("Tiling", Float) = 0.35
        _ShadowStrength ("Shadow Strength", Range(0,1)) = 0.45
    }
    SubShader
    {
        Tags { "RenderType"="Opaque" "Queue"="Geometry" }
        Pass
        {
            Tags { "LightMode"="ForwardBase" }
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #include "UnityCG.cginc"
            #include "UnityLightingCommon.cginc"
            sampler2D _MainTex; float4 _MainTex_ST; fixed4 _Color; float _Path; float _Tiling; float _ShadowStrength;
            struct v2f { float4 pos : SV_POSITION; float2 uv : TEXCOORD0; float3 normal : TEXCOORD1; float3 world : TEXCOORD2; fixed4 color : COLOR; };
            v2f vert (appdata_full v)
            {
                v2f o;
                o.pos = UnityObjectToClipPos(v.vertex);
                o.uv = TRANSFORM_TEX(v.texcoord, _MainTex);
                o.normal = UnityObjectToWorldNormal(v.normal);
                o.world = mul(unity_ObjectToWorld, v.vertex).xyz;
                o.color = v.color;
                return o;
            }
            fixed4 frag (v2f i) : SV_Target
            {
                fixed4 c = tex2D(_MainTex, i.uv) * _Color;
                float light = saturate(dot(normalize(i.normal), _WorldSpaceLightPos0.xyz));
                c = tex2D(_MainTex, i.world.xz * _Tiling) * _Color;
                c.rgb *= 1 + _Path * .12 * saturate(1 - abs(sin(i.world.x * .15 + i.world.z * .1)));
                light = lerp(1, light, _ShadowStrength);
                c.rgb *= UNITY_LIGHTMODEL_AMBIENT.rgb + _LightColor0.rgb * light;
                return c;
            }
            ENDCG
        }
    }
}
