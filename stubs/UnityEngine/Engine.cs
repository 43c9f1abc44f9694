// Stands in for Unity's engine: the math, time, GUI, gizmo, resource and drawing members the
// components use. It draws nothing; what would be shown is kept for the host to read.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine {

    public class MonoBehaviour {
    }

    public struct Vector3 {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 up { get { return new Vector3(0, 1, 0); } }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return MathF.Sqrt(sqrMagnitude); } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return a * d; }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }

        public static Vector3 Min(Vector3 a, Vector3 b) { return new Vector3(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z)); }
        public static Vector3 Max(Vector3 a, Vector3 b) { return new Vector3(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z)); }

        public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
    }

    public static class Mathf {
        public const float PI = MathF.PI;
        public static float Pow(float f, float p) { return MathF.Pow(f, p); }
        public static float Cos(float f) { return MathF.Cos(f); }
        public static int CeilToInt(float f) { return (int)MathF.Ceiling(f); }
    }

    /// <summary>
    /// The host sets time, the seconds since it started, before each frame.
    /// </summary>
    public static class Time {
        public static float time { get; set; }
    }

    public struct Rect {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    /// <summary>
    /// Keeps the labels of the last OnGUI. A Button answers true once, when the host has set
    /// pressed to its text.
    /// </summary>
    public static class GUILayout {
        public static readonly List<string> labels = new List<string>();
        public static string pressed;

        public static void BeginArea(Rect screenRect) { labels.Clear(); }
        public static void EndArea() { }
        public static void BeginVertical(string style) { }
        public static void EndVertical() { }
        public static void Label(string text) { labels.Add(text); }

        public static bool Button(string text) {
            if (text != pressed) return false;
            pressed = null;
            return true;
        }
    }

    /// <summary>
    /// Keeps the last wire cube it was asked to draw.
    /// </summary>
    public static class Gizmos {
        public static Vector3 wireCubeCenter;
        public static Vector3 wireCubeSize;

        public static void DrawWireCube(Vector3 center, Vector3 size) {
            wireCubeCenter = center;
            wireCubeSize = size;
        }
    }

    public enum MeshTopology { Points = 5 }

    /// <summary>
    /// Keeps the last procedural draw it was asked for.
    /// </summary>
    public static class Graphics {
        public static MeshTopology topology;
        public static ComputeBuffer bufferWithArgs;
        public static int argsOffset;

        public static void DrawProceduralIndirect(MeshTopology topology, ComputeBuffer bufferWithArgs, int argsOffset) {
            Graphics.topology = topology;
            Graphics.bufferWithArgs = bufferWithArgs;
            Graphics.argsOffset = argsOffset;
        }
    }

    public class Shader {
        public readonly string name;
        public Shader(string name) { this.name = name; }
    }

    /// <summary>
    /// Keeps the buffers and floats set on it.
    /// </summary>
    public class Material {
        public readonly Shader shader;
        readonly Dictionary<string, ComputeBuffer> buffers = new Dictionary<string, ComputeBuffer>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public Material(Shader shader) { this.shader = shader; }

        public void SetBuffer(string name, ComputeBuffer value) { buffers[name] = value; }
        public ComputeBuffer GetBuffer(string name) { return buffers[name]; }
        public void SetFloat(string name, float value) { floats[name] = value; }
        public float GetFloat(string name) { return floats[name]; }
        public bool SetPass(int pass) { return true; }
    }

    /// <summary>
    /// Loads Resources/&lt;path&gt;.compute or .shader beside the built assemblies, once a path as
    /// Unity does; null where there is none.
    /// </summary>
    public static class Resources {
        static readonly Dictionary<string, object> loaded = new Dictionary<string, object>();

        public static object Load(string path, Type systemTypeInstance) {
            string extension = systemTypeInstance == typeof(ComputeShader) ? ".compute" : ".shader";
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + extension);
            if (!File.Exists(file)) return null;
            if (!loaded.TryGetValue(file, out object asset)) {
                asset = systemTypeInstance == typeof(ComputeShader) ? new ComputeShader(file) : new Shader(path);
                loaded[file] = asset;
            }
            return asset;
        }
    }

    public enum ComputeBufferType { Default = 0, DrawIndirect = 256, IndirectArguments = 256 }
}
