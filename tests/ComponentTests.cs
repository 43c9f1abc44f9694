/*
 * Drives each particle component by name through Program and sends its Unity messages in the order
 * a running scene would, then checks what it leaves behind. Positions and densities are read back
 * from the buffers bound on the component's particle material. Private fields such as domain,
 * smoothLen and renderScale are read by reflection through Field. Tests that start a component run
 * frames, read what they need and then send OnDisable, while the last two tests call private
 * methods directly on new instances.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Each component runs through its own messages as the start sends them, at 2^12 particles.
/// </summary>
public class ComponentTests
{
    /// <summary>
    /// 2^12 = 4096 particles, the count that the HUD text, draw arguments and buffer sizes below
    /// are checked against.
    /// </summary>
    const int NUM_PARTICLES_EXP = 12;

    [Theory]
    [InlineData("GpuSPH")]
    [InlineData("GpuPCISPH")]
    [InlineData("GpuPBF")]
    public void StepFallsAndStaysInsideTheDomain(string name)
    {
        MonoBehaviour component = Program.Start(name, NUM_PARTICLES_EXP);
        Program.Send(component, "OnRenderObject");
        // The mean height at the start is the baseline that the fall is measured from.
        float startMeanY = Positions(component).Average(p => p.y);

        Program.Frames(component, 60);
        Vector3[] positions = Positions(component);
        float[] densities = Program.Read<float>(Material(component).GetBuffer("ParticlesDensityRO"));
        // Copied before OnDisable so the planes can be checked after the component is disabled.
        float[] domain = Field<float[]>(component, "domain");
        Program.Send(component, "OnDisable");

        // 60 frames of 0.005 fall 0.044 freely.
        Assert.True(positions.Average(p => p.y) < startMeanY - 0.02f);
        foreach (Vector3 p in positions)
        {
            // A liquid that bursts leaves the column of the cube, which is centred on the origin.
            Assert.True(MathF.Abs(p.x) <= 0.25f && MathF.Abs(p.z) <= 0.25f, "burst: " + p);
            // Each group of four floats is one plane (a, b, c, d), and a point counts as inside
            // when a*x + b*y + c*z + d is at least 0, with 0.01 of slack for points resting on a
            // wall.
            for (int k = 0; k < domain.Length; k += 4)
            {
                Assert.True(domain[k] * p.x + domain[k + 1] * p.y + domain[k + 2] * p.z + domain[k + 3] >= -0.01f, "outside: " + p);
            }
        }
        // A zero, negative, infinite or NaN density in any one particle fails the test.
        Assert.All(densities, d => Assert.True(d > 0 && float.IsFinite(d)));
    }

    [Theory]
    [InlineData("GpuSPH")]
    [InlineData("GpuPCISPH")]
    [InlineData("GpuPBF")]
    public void RestartPutsTheCubeBack(string name)
    {
        MonoBehaviour component = Program.Start(name, NUM_PARTICLES_EXP);
        Program.Frames(component, 30);
        // After 30 frames, some particle must be below -0.05, outside the start cube, so the
        // restart below has a fall to undo.
        Assert.Contains(Positions(component), p => p.y < -0.05f);

        // One more frame is called with a trailing 0, and the asserts below expect the start cube
        // back after it.
        Program.Frames(component, 1, 0);
        Program.Send(component, "OnRenderObject");
        Vector3[] positions = Positions(component);
        Program.Send(component, "OnDisable");

        // Each particle must lie in the cube of half-width 0.05 around the origin, measured by its
        // largest absolute coordinate.
        Assert.All(positions, p => Assert.True(MathF.Max(MathF.Abs(p.x), MathF.Max(MathF.Abs(p.y), MathF.Abs(p.z))) <= 0.05f, "outside the cube: " + p));
        // A mean height near 0 shows that the cube is centred and not just resting inside the
        // bound.
        Assert.InRange(positions.Average(p => p.y), -0.01f, 0.01f);
    }

    [Theory]
    [InlineData("GpuSPH")]
    [InlineData("GpuPCISPH")]
    [InlineData("GpuPBF")]
    public void HudNamesTheParticleCount(string name)
    {
        MonoBehaviour component = Program.Start(name, NUM_PARTICLES_EXP);
        Program.Frames(component, 1);
        Program.Send(component, "OnDisable");

        // A single frame must produce exactly three labels in this order, and 2^12 is written out
        // as 4096.
        Assert.Equal(3, GUILayout.labels.Count);
        Assert.Equal("Num. particles: 4096", GUILayout.labels[0]);
        Assert.StartsWith("Update time: ", GUILayout.labels[1]);
        Assert.StartsWith("FPS: ", GUILayout.labels[2]);
    }

    [Theory]
    [InlineData("GpuSPH")]
    [InlineData("GpuPCISPH")]
    [InlineData("GpuPBF")]
    public void DrawsOnePointPerParticle(string name)
    {
        MonoBehaviour component = Program.Start(name, NUM_PARTICLES_EXP);
        Program.Frames(component, 1);
        int[] drawArgs = Program.Read<int>(Graphics.bufferWithArgs);
        Material material = Material(component);
        int numPositions = material.GetBuffer("ParticlesPositionRO").count;
        int numDensities = material.GetBuffer("ParticlesDensityRO").count;
        Program.Send(component, "OnDisable");

        Assert.Equal(MeshTopology.Points, Graphics.topology);
        // Indirect draw arguments: 4096 vertices per instance, one instance, and zero for the
        // start vertex and start instance.
        Assert.Equal(new[] { 4096, 1, 0, 0 }, drawArgs);
        Assert.Equal(4096, numPositions);
        Assert.Equal(4096, numDensities);
        // Compared for exact float equality, so _Size must be computed as this same quotient.
        Assert.Equal(Field<float>(component, "smoothLen") / Field<float>(component, "renderRadius"), material.GetFloat("_Size"));
        Assert.Equal(Field<float>(component, "renderScale"), material.GetFloat("_Scale"));
    }

    [Theory]
    [InlineData("GpuSPH")]
    [InlineData("GpuPCISPH")]
    [InlineData("GpuPBF")]
    public void GizmoDrawsTheDomainWithTheMovingWall(string name)
    {
        MonoBehaviour component = Program.Start(name, NUM_PARTICLES_EXP);
        Program.Frames(component, 20);
        Program.Send(component, "OnDrawGizmos");
        Program.Send(component, "OnDisable");

        // domain[3] is the offset of the first plane, the one that moves as the wall.
        float wall = Field<float[]>(component, "domain")[3];
        // After 20 frames of 0.005, this is 0.25 + 0.05·cos(1.25) ≈ 0.25 + 0.0158 = 0.2658.
        Assert.Equal(0.25f + 0.05f * MathF.Cos(20 * 0.005f * 12.5f), wall, 1e-4f);
        float scale = Field<float>(component, "renderScale");
        // For wall 0.2658, the centre is 0.1171 and the size is 0.7658, so the box spans x from
        // -wall to 0.5 and y and z across 1, all multiplied by renderScale.
        Assert.Equal(new Vector3((0.5f - wall) * 0.5f, 0, 0) * scale, Gizmos.wireCubeCenter);
        Assert.Equal(new Vector3(0.5f + wall, 1, 1) * scale, Gizmos.wireCubeSize);
    }

    [Theory]
    [InlineData("GpuSPH")]
    [InlineData("GpuPCISPH")]
    [InlineData("GpuPBF")]
    public void DisableReleasesTheBuffersOnceAndEnableMakesThemAgain(string name)
    {
        MonoBehaviour component = Program.Start(name, NUM_PARTICLES_EXP);
        Program.Frames(component, 1);
        ComputeBuffer positions = Material(component).GetBuffer("ParticlesPositionRO");

        Program.Send(component, "OnDisable");
        // A second OnDisable in a row must not throw, and a read from the earlier buffer must
        // throw ObjectDisposedException.
        Program.Send(component, "OnDisable");
        Assert.Throws<ObjectDisposedException>(() => Program.Read<Vector3>(positions));

        Program.Send(component, "OnEnable");
        Program.Frames(component, 1);
        Vector3[] enabled = Positions(component);
        Program.Send(component, "OnDisable");
        Assert.Equal(4096, enabled.Length);
        // After re-enabling, every particle must be near the start height again, within 0.06 of y
        // = 0.
        Assert.All(enabled, p => Assert.True(MathF.Abs(p.y) <= 0.06f, "not restarted: " + p));
    }

    [Theory]
    [InlineData("GpuSPH")]
    [InlineData("GpuPCISPH")]
    [InlineData("GpuPBF")]
    public void BucketCountIsThePowerOfTwoAtOrAboveTheNextPrime(string name)
    {
        // Created with Activator rather than Program.Start, so no message is sent and only the
        // private helpers run.
        object component = Activator.CreateInstance(typeof(GpuSPH).Assembly.GetType(name));
        Func<string, int, int> call = (method, n) => (int) component.GetType()
            .GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(component, new object[] { n });

        // A prime input returns itself (2, 3, 5), other inputs return the next prime (4 → 5,
        // 131072 → 131101), and -1 gives 0.
        Assert.Equal(new[] { 0, 2, 3, 5, 5, 131101 }, new[] { -1, 2, 3, 4, 5, 131072 }.Select(n => call("NextPrime", n)));
        // Powers of two return themselves (1, 8192), and other values round up: 131101 → 262144 =
        // 2^18.
        Assert.Equal(new[] { 1, 8192, 262144 }, new[] { 1, 8192, 131101 }.Select(n => call("NextPowerOfTwo", n)));
    }

    [Fact]
    public void PciConstantFollowsTheDefaults()
    {
        GpuPCISPH component = new GpuPCISPH();
        // Called on a new instance, this returns delta and also sets correctionBeta.
        float delta = component.StartSimulationPCIConstant();

        Assert.True(delta > 0 && float.IsFinite(delta));
        // beta = 2·(dt·m/ρ0)², taken from the component's defaults and compared with a relative
        // tolerance of 1e-5.
        float expectedBeta = 2 * MathF.Pow(component.deltaTime * component.particleMass / component.restDensity, 2);
        Assert.Equal(expectedBeta, component.correctionBeta, expectedBeta * 1e-5f);
    }

    static Vector3[] Positions(MonoBehaviour component)
    {
        return Program.Read<Vector3>(Material(component).GetBuffer("ParticlesPositionRO"));
    }

    static Material Material(MonoBehaviour component)
    {
        return Field<Material>(component, "matParticleRenderer");
    }

    /// <summary>
    /// Reads public or non-public instance fields. An unknown name makes GetField return null, and
    /// GetValue then throws NullReferenceException.
    /// </summary>
    static T Field<T>(MonoBehaviour component, string name)
    {
        return (T) component.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.NonPublic).GetValue(component);
    }
}
