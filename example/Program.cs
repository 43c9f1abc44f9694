// The start: does Unity's part for one component and no more. It creates the component, sets the
// Inspector fields a scene would set, sends OnEnable, then each frame Update, OnRenderObject and
// OnGUI, then OnDrawGizmos and OnDisable, and prints what the component shows.
//   dotnet run --project example -- COMPONENT FRAMES NUM_PARTICLES_EXP [RESTART_FRAME]
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class Program
{
    static readonly Stopwatch clock = new Stopwatch();

    public static void Main(string[] args)
    {
        MonoBehaviour component = Start(args[0], int.Parse(args[2]));
        Frames(component, int.Parse(args[1]), args.Length > 3 ? int.Parse(args[3]) : -1);
        Send(component, "OnDrawGizmos");

        Material material = (Material) component.GetType().GetField("matParticleRenderer").GetValue(component);
        Vector3[] positions = Read<Vector3>(material.GetBuffer("ParticlesPositionRO"));
        float[] densities = Read<float>(material.GetBuffer("ParticlesDensityRO"));
        int[] drawArgs = Read<int>(Graphics.bufferWithArgs);
        Send(component, "OnDisable");

        foreach (string label in GUILayout.labels) Console.WriteLine(label);
        Console.WriteLine("Draw: " + Graphics.topology + ", " + drawArgs[0] + " points");
        Vector3[] finite = positions.Where(p => float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z)).ToArray();
        Vector3 min = finite.Aggregate(Vector3.Min), max = finite.Aggregate(Vector3.Max);
        Vector3 mean = finite.Aggregate((a, b) => a + b) / finite.Length;
        Console.WriteLine("Position: min " + min + ", max " + max + ", mean " + mean + ", not finite " + (positions.Length - finite.Length));
        float[] finiteDensities = densities.Where(float.IsFinite).ToArray();
        Console.WriteLine("Density: min " + finiteDensities.Min() + ", max " + finiteDensities.Max() + ", mean " + finiteDensities.Average()
            + ", not finite " + (densities.Length - finiteDensities.Length));
        Console.WriteLine("Gizmo box: centre " + Gizmos.wireCubeCenter + ", size " + Gizmos.wireCubeSize);
    }

    /// <summary>
    /// Creates the named component as a scene would hold it, and sends OnEnable.
    /// </summary>
    public static MonoBehaviour Start(string name, int numParticlesExp)
    {
        MonoBehaviour component = (MonoBehaviour) Activator.CreateInstance(typeof(GpuSPH).Assembly.GetType(name, true));
        Shader shader = (Shader) Resources.Load("GpuSPH/Particles", typeof(Shader));
        component.GetType().GetField("numParticlesExp").SetValue(component, numParticlesExp);
        component.GetType().GetField("renderScale").SetValue(component, 10.0f);
        component.GetType().GetField("renderRadius").SetValue(component, 0.005f);
        component.GetType().GetField("matParticleRenderer").SetValue(component, new Material(shader));
        clock.Restart();
        Time.time = 0.0f;
        Send(component, "OnEnable");
        return component;
    }

    /// <summary>
    /// Runs frames frames, pressing "Reiniciar" during the OnGUI of restartFrame (counted from 0).
    /// </summary>
    public static void Frames(MonoBehaviour component, int frames, int restartFrame = -1)
    {
        for (int frame = 0; frame < frames; frame++)
        {
            Time.time = (float) clock.Elapsed.TotalSeconds;
            Send(component, "Update");
            Send(component, "OnRenderObject");
            if (frame == restartFrame) GUILayout.pressed = "Reiniciar";
            Send(component, "OnGUI");
        }
    }

    /// <summary>
    /// Unity's messages are private methods, found by name.
    /// </summary>
    public static void Send(MonoBehaviour component, string message)
    {
        MethodInfo method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    public static T[] Read<T>(ComputeBuffer buffer)
    {
        T[] data = new T[buffer.count * buffer.stride / System.Runtime.CompilerServices.Unsafe.SizeOf<T>()];
        buffer.GetData(data);
        return data;
    }
}
