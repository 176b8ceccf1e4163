// Placeholder shader for the engine stand-in (nothing is rendered): a small working ShaderLab shader with the properties the game sets.
Shader "Chapter/Ocean"
{
    Properties
    {
        _Color ("Color", Color) = (1,1,1,1)
        _MainTex ("Texture", 2D) = "white" {}
    }
    SubShader
    {
        Tags { "RenderType"="Transparent" "Queue"="Transparent" }
        Blend SrcAlpha OneMinusSrcAlpha
        ZWrite Off
        Pass
        {
            Tags { "LightMode"="ForwardBase" }
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #include "UnityCG.cginc"
            #include "UnityLightingCommon.cginc"
            sampler2D _MainTex; float4 _MainTex_ST; fixed4 _Color;
            struct v2f { float4 pos : SV_POSITION; float2 uv : TEXCOORD0; float3 normal : TEXCOORD1; float3 world : TEXCOORD2; fixed4 color : COLOR; };
            v2f vert (appdata_full v)
            {
                v2f o;
                v.vertex.y += sin(_Time.y + v.vertex.x * .05) * .3;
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
                c.a = .9 * _Color.a;
                c.rgb *= UNITY_LIGHTMODEL_AMBIENT.rgb + _LightColor0.rgb * light;
                return c;
            }
            ENDCG
        }
    }
}
