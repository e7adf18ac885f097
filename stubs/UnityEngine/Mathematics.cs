// Part of the engine stand-in (stands in for Unity's Unity.Mathematics package).
#pragma warning disable CS8981 // Unity.Mathematics names its types in lower case.
using System;
using UnityEngine;

namespace Unity.Mathematics;

public struct float2
{
    public float x, y;
    public float2(float x, float y) { this.x = x; this.y = y; }
    public static readonly float2 zero = default;
    public static float2 operator +(float2 a, float2 b) => new(a.x + b.x, a.y + b.y);
    public static float2 operator -(float2 a, float2 b) => new(a.x - b.x, a.y - b.y);
    public static float2 operator *(float2 a, float b) => new(a.x * b, a.y * b);
    public static float2 operator *(float a, float2 b) => b * a;
    public static float2 operator /(float2 a, float b) => new(a.x / b, a.y / b);
    public static implicit operator Vector2(float2 v) => new(v.x, v.y);
    public static implicit operator float2(Vector2 v) => new(v.x, v.y);
}

public struct float3
{
    public float x, y, z;
    public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static readonly float3 zero = default;
    public float2 xz => new(x, z);
    public static float3 operator +(float3 a, float3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static float3 operator -(float3 a, float3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static float3 operator *(float3 a, float b) => new(a.x * b, a.y * b, a.z * b);
    public static float3 operator *(float a, float3 b) => b * a;
    public static implicit operator Vector3(float3 v) => new(v.x, v.y, v.z);
    public static implicit operator float3(Vector3 v) => new(v.x, v.y, v.z);
}

public struct float4
{
    public float x, y, z, w;
    public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
}

public struct float4x4
{
    public float4 c0, c1, c2, c3;

    public static float4x4 TRS(float3 translation, quaternion rotation, float3 scale)
    {
        float3 x = math.mul(rotation, new float3(scale.x, 0, 0));
        float3 y = math.mul(rotation, new float3(0, scale.y, 0));
        float3 z = math.mul(rotation, new float3(0, 0, scale.z));
        return new float4x4
        {
            c0 = new float4(x.x, x.y, x.z, 0), c1 = new float4(y.x, y.y, y.z, 0),
            c2 = new float4(z.x, z.y, z.z, 0), c3 = new float4(translation.x, translation.y, translation.z, 1),
        };
    }
}

public struct quaternion
{
    public float4 value;
    public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }
    public static readonly quaternion identity = new(0, 0, 0, 1);
    public static quaternion RotateY(float angle) => new(0, MathF.Sin(angle * 0.5f), 0, MathF.Cos(angle * 0.5f));
    public static implicit operator Quaternion(quaternion q) => new(q.value.x, q.value.y, q.value.z, q.value.w);
    public static implicit operator quaternion(Quaternion q) => new(q.x, q.y, q.z, q.w);
}

public static class math
{
    public const float HALFPI = MathF.PI / 2f;
    public static float sin(float x) => MathF.Sin(x);
    public static float cos(float x) => MathF.Cos(x);
    public static float atan2(float y, float x) => MathF.Atan2(y, x);
    public static float radians(float degrees) => degrees * (MathF.PI / 180f);
    public static float round(float x) => MathF.Round(x);
    public static float max(float a, float b) => a > b ? a : b;
    public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
    public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static float lengthsq(float2 v) => dot(v, v);
    public static float lengthsq(float3 v) => dot(v, v);
    public static float2 normalize(float2 v) => v / MathF.Sqrt(dot(v, v));
    public static float2 normalizesafe(float2 v, float2 defaultvalue = default)
    {
        float len = dot(v, v);
        return len > 1.17549435e-38f ? v / MathF.Sqrt(len) : defaultvalue;
    }
    public static float distance(float2 a, float2 b) => MathF.Sqrt(lengthsq(a - b));
    public static float distance(float3 a, float3 b) => MathF.Sqrt(lengthsq(a - b));
    public static float distancesq(float3 a, float3 b) => lengthsq(a - b);
    public static float3 mul(quaternion q, float3 v) => (Vector3)((Quaternion)q * (Vector3)v);
}
