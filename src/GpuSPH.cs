/*
 * Runs a smoothed-particle fluid simulation on the GPU and draws its particles as points. Each
 * frame, Update moves one wall of the box and uploads the constants, then dispatches a fixed chain
 * of kernels: bucket the particles into a grid, sort the buckets with GpuSort, rebuild per-bucket
 * offsets, copy particles into sorted order, compute densities, compute forces, and integrate back
 * into the unsorted buffers that the next frame reads. The coefficients are derived once in
 * StartSimulationConstants, and the buffers are created once per OnEnable and released in
 * OnDisable. OnRenderObject draws numParticles points straight from the position buffer through an
 * indirect draw call.
 */
using UnityEngine;

class PingPong<T> {
    /// <summary>
    /// Index of the slot that This returns, always 0 or 1; Other reads the remaining slot.
    /// </summary>
    int current = 0;
    T[] objects = new T[2];

    /// <summary>
    /// Ping and Pong always address slots 0 and 1, whatever the value of current.
    /// </summary>
    public T Ping { get { return objects[0]; } set { objects[0] = value; } }
    public T Pong { get { return objects[1]; } set { objects[1] = value; } }
    public T This { get { return objects[current]; } }
    public T Other { get { return objects[1 - current]; } }

    /// <summary>
    /// Flipping current swaps the roles of This and Other without moving either object.
    /// </summary>
    public void Swap() {
        current = 1 - current;
    }
}

#region Structures

/// <summary>
/// Plain field layouts of two to four ints or uints.
/// </summary>
public struct int2 { public int x; public int y; }
public struct int3 { public int x; public int y; public int z; }
public struct int4 { public int x; public int y; public int z; public int w; }
public struct uint2 { public uint x; public uint y; }
public struct uint3 { public uint x; public uint y; public uint z; }
public struct uint4 { public uint x; public uint y; public uint z; public uint w; }

#endregion

public class GpuSPH : MonoBehaviour
{
    #region Simulation data

    // Thread group size.
    const int SIMULATION_BLOCK_SIZE = 512;

    // Data size in bytes.
    const int SIZEOF_UINT = 4;
    /// <summary>
    /// Per-element strides in bytes for the ComputeBuffers; each must match the element size the
    /// shader reads.
    /// </summary>
    const int SIZEOF_POSITION = 12; // 3 floats
    const int SIZEOF_VELOCITY = 12; // 3 floats
    const int SIZEOF_FORCES = 12; // 3 floats
    const int SIZEOF_DENSITY = 4; // 1 float
    /// <summary>
    /// Two uints make a 64-bit element, which is what BitonicSort64 is handed in Update.
    /// </summary>
    const int SIZEOF_BUCKET = 8; // 2 uints
    const int SIZEOF_OFFSETS = 8; // 2 uints

    // Public parameters
    public int numParticlesExp = 16;
    /// <summary>
    /// Number of neighbours expected inside one smoothing sphere; StartSimulationConstants uses it
    /// to derive smoothLen.
    /// </summary>
    public int kernelParticles = 20;
    public float kernelCubeSize = 0.1f;
    public float pressureStiffness = 3.0f;
    public float viscosity = 0.3f;
    public float restDensity = 998.87f;
    public float wallStiffness = 3000.0f;
    public Vector3 gravity = Vector3.up * 0.98f;
    public float deltaTime = 0.005f;
    
    // Simulation domain. Simple cube.
    public float[] domain = new float[] {
    1.00f, 0.0f, 0.0f, 0.50f,
    0.00f, 1.0f, 0.0f, 0.50f,
    0.00f, 0.0f, 1.0f, 0.50f,
    -1.00f, 0.0f, 0.0f, 0.50f,
    0.00f, -1.0f, 0.0f, 0.50f,
    0.00f, 0.0f, -1.0f, 0.50f };
    
    // Center of particle cube
    public Vector3 testCaseCubeCenter = Vector3.zero;

    // Shaders and compute buffers
    ComputeShader csSPHSimulation;
    /// <summary>
    /// The unsorted buffers carry particle state from one frame to the next, while the sorted
    /// buffers are refilled every frame in grid-bucket order.
    /// </summary>
    ComputeBuffer bufParticlesIndices;
    ComputeBuffer bufParticlesPosition;
    ComputeBuffer bufParticlesVelocity;
    ComputeBuffer bufSortedParticlesIndices;
    ComputeBuffer bufSortedParticlesPosition;
    ComputeBuffer bufSortedParticlesVelocity;
    ComputeBuffer bufParticlesDensity;
    ComputeBuffer bufParticlesForces;
    ComputeBuffer bufGridBuckets;
    ComputeBuffer bufGridSortedBuckets;
    ComputeBuffer bufGridOffsets;
    
    // Kernel indices to the GPU program
    int kBuildGrid;
    int kClearOffsets;
    int kBuildOffsets;
    int kRearrangeParticles;
    int kComputeDensities;
    int kComputeForces;
    int kIntegrate;
    
    // Simulation constants:
    int numParticles;
    int numBuckets;
    float cellSize;
    float densityCoef;
    float gradPressureCoef;
    float lapViscosityCoef;
    /// <summary>
    /// These starting values are overwritten by StartSimulationConstants before any kernel runs.
    /// </summary>
    float smoothLen = 0.012f;
    float particleMass = 0.0002f;
    
    // Time variables
    float lastUpdateTime = 0.0f;
    /// <summary>
    /// updateTime is wall-clock seconds between Update calls and only feeds the display;
    /// simulationTime advances by the fixed deltaTime on every frame, whatever the real frame rate.
    /// </summary>
    float updateTime = 0.0f;
    float simulationTime = 0.0f;
    float fps = 0.0f;

    #endregion

    #region Rendering data

    // Scale for rendering
    public float renderScale;
    // Particle radius
    public float renderRadius;
    // Rdering material
    public Material matParticleRenderer;
    // Draw args compute buffer
    ComputeBuffer bufRenderDrawArgs;
    
    #endregion

    #region Unity functions

    void OnEnable () {

        // The simulation must start first, because the draw arguments created in StartRender use
        // numParticles.
        StartSimulation();     
        StartRender();
        // Seeding the clock here keeps the first updateTime from spanning everything since the app
        // started.
        lastUpdateTime = Time.time;
    }
    
    void OnDisable () {
        // The null checks let this run safely even if OnEnable stopped partway.
        DisposeSimulation();
        DisposeRender();
    }
    
    void OnGUI() {
        // Before the first Update, updateTime is 0, so the float division shows Infinity rather
        // than throwing.
        fps = 1.0f / updateTime;
        
        GUILayout.BeginArea(new Rect(10, 10, 300, 90));
        GUILayout.BeginVertical("box");
        GUILayout.Label("Num. particles: " + numParticles);
        GUILayout.Label("Update time: " + updateTime);
        GUILayout.Label("FPS: " + fps);
            
        if (GUILayout.Button("Reiniciar") == true) {
            // Re-uploads the starting cube into the existing buffers; simulationTime is not reset,
            // so the moving wall keeps its phase.
            StartSimulationTestCase();
        }
        GUILayout.EndVertical();
        GUILayout.EndArea();
    }

    #endregion

    #region Simulation Init

    void StartSimulation () {
        // Constants come first because buffer sizes depend on numParticles and numBuckets, and the
        // buffers must exist before the test case calls SetData on them.
        StartSimulationConstants();
        StartSimulationShaders();
        StartSimulationBuffers();
        StartSimulationTestCase();
    }
    
    void StartSimulationConstants () {
        
        // Simulation constants:
        numParticles = 1 << numParticlesExp;
        // With the default exponent of 16, 65536 particles give 131072, the next prime above that,
        // and then 262144 buckets, a multiple of the 512-thread group used by the clear-offsets
        // dispatch.
        numBuckets = NextPowerOfTwo(NextPrime(numParticles * 2));
        
        float cubeSize3 = Mathf.Pow(kernelCubeSize, 3);

        // The mass spreads the rest density over the start cube: 998.87 × 0.1³ / 65536 ≈ 1.52e-5
        // per particle with the defaults.
        particleMass = restDensity * cubeSize3 / numParticles;
        // Solves (4/3)πh³ = kernelParticles × cube volume / numParticles for h, so that each
        // sphere holds about kernelParticles particles; the defaults give h ≈ 0.00418.
        smoothLen = Mathf.Pow(3.0f * cubeSize3 * kernelParticles / (4.0f * Mathf.PI * numParticles), 1.0f / 3.0f);
        cellSize = smoothLen;
        // Mass-scaled poly6 density coefficient, 315/(64πh⁹).
        densityCoef = particleMass * 315.0f / (64.0f * Mathf.PI * Mathf.Pow(smoothLen, 9.0f));
        // Mass-scaled spiky-kernel gradient coefficient for pressure, −45/(πh⁶).
        gradPressureCoef = particleMass * -45.0f / (Mathf.PI * Mathf.Pow(smoothLen, 6.0f));
        // Viscosity is folded in here once, so changing it in the inspector after start has no
        // effect until the component is re-enabled.
        lapViscosityCoef = particleMass * viscosity * 45.0f / (Mathf.PI * Mathf.Pow(smoothLen, 6.0f));
    }
    
    void StartSimulationBuffers () {
        
        bufParticlesIndices = new ComputeBuffer(numParticles, SIZEOF_UINT);
        bufParticlesPosition = new ComputeBuffer(numParticles, SIZEOF_POSITION);
        bufParticlesVelocity = new ComputeBuffer(numParticles, SIZEOF_VELOCITY);
    
        bufSortedParticlesIndices = new ComputeBuffer(numParticles, SIZEOF_UINT);
        bufSortedParticlesPosition = new ComputeBuffer(numParticles, SIZEOF_POSITION);
        bufSortedParticlesVelocity = new ComputeBuffer(numParticles, SIZEOF_VELOCITY);
    
        bufParticlesDensity = new ComputeBuffer(numParticles, SIZEOF_DENSITY);
        bufParticlesForces = new ComputeBuffer(numParticles, SIZEOF_FORCES);
    
        // There is one bucket entry per particle, while the offsets table has one entry per
        // bucket.
        bufGridBuckets = new ComputeBuffer(numParticles, SIZEOF_BUCKET);
        bufGridSortedBuckets = new ComputeBuffer(numParticles, SIZEOF_BUCKET);
        bufGridOffsets = new ComputeBuffer(numBuckets, SIZEOF_OFFSETS);
    }
    
    void StartSimulationShaders () {
        
        csSPHSimulation = (ComputeShader) Resources.Load("GpuSPH/GpuSPH", typeof(ComputeShader));

        // Find shader kernels
        kBuildGrid = csSPHSimulation.FindKernel("Kernel_BuildGrid");
        kClearOffsets = csSPHSimulation.FindKernel("Kernel_ClearOffsets");
        kBuildOffsets = csSPHSimulation.FindKernel("Kernel_BuildOffsets");
        kRearrangeParticles = csSPHSimulation.FindKernel("Kernel_RearrangeParticles");
        kComputeDensities = csSPHSimulation.FindKernel("Kernel_ComputeDensities");
        kComputeForces = csSPHSimulation.FindKernel("Kernel_ComputeForces");
        kIntegrate = csSPHSimulation.FindKernel("Kernel_Integrate");
    }
    
    /// <summary>
    /// Lays particles out row by row on a lattice of cubeSize per axis, centred on
    /// testCaseCubeCenter.
    /// </summary>
    void StartSimulationTestCase () {
        
        // Initialize cube of particles
        int[] indices = new int[numParticles];
        Vector3[] positions = new Vector3[numParticles];
        Vector3[] velocities = new Vector3[numParticles];
        
        // Cube maximum size (number of particles per axis)
        int cubeSize = Mathf.CeilToInt(Mathf.Pow(numParticles, 1.0f / 3.0f));
        float spaceSeparation = kernelCubeSize / cubeSize;
        
        for (int i = 0; i < numParticles; i++) {
            // cubeSize / 2 is integer division, so with 41 each of x and y runs from −20 to 20; z
            // only reaches 65535 / 1681 − 20 = 18, leaving the top layers empty.
            float x = (i % cubeSize) - cubeSize / 2;
            float y = (i / cubeSize) % cubeSize - cubeSize / 2;
            float z = (i / (cubeSize * cubeSize)) - cubeSize / 2;
            
            indices[i] = i;
            positions[i] = testCaseCubeCenter + new Vector3(x, y, z) * spaceSeparation;
            velocities[i] = Vector3.zero;
        }
        
        // Set input buffers
        bufParticlesIndices.SetData(indices);        
        bufParticlesPosition.SetData(positions);        
        bufParticlesVelocity.SetData(velocities);
    }
    
    /// <summary>
    /// Called every frame, so inspector edits to deltaTime, the stiffness values, gravity or the
    /// domain apply at once; the derived coefficients do not change.
    /// </summary>
    void UpdateSimulationConstants () {
        
        csSPHSimulation.SetInt("g_numParticles", numParticles);
        csSPHSimulation.SetFloat("g_deltaTime", deltaTime);
        csSPHSimulation.SetFloat("g_smoothLen", smoothLen);
        csSPHSimulation.SetFloat("g_pressureStiffness", pressureStiffness);
        csSPHSimulation.SetFloat("g_restDensity", restDensity);
        csSPHSimulation.SetFloat("g_densityCoef", densityCoef);
        csSPHSimulation.SetFloat("g_gradPressureCoef", gradPressureCoef);
        csSPHSimulation.SetFloat("g_lapViscosityCoef", lapViscosityCoef);
        csSPHSimulation.SetFloat("g_wallStiffness", wallStiffness);
        csSPHSimulation.SetVector("g_gravity", gravity);
        
        // Uploads all 24 domain floats, including the wall offset that UpdateDomain has just
        // changed.
        csSPHSimulation.SetFloats("g_domain", domain);
        csSPHSimulation.SetFloat("g_cellSize", cellSize);
        csSPHSimulation.SetInt("g_numBuckets", numBuckets);
        csSPHSimulation.SetFloat("g_scale", renderScale);
    }
    
    #endregion

    #region Simulation Actions

    void DisposeSimulation () {

		if (bufParticlesIndices != null)			bufParticlesIndices.Dispose();
		if (bufParticlesPosition != null)			bufParticlesPosition.Dispose();
		if (bufParticlesVelocity != null)			bufParticlesVelocity.Dispose();
                                                
		if (bufSortedParticlesIndices != null)		bufSortedParticlesIndices.Dispose();
		if (bufSortedParticlesPosition != null)		bufSortedParticlesPosition.Dispose();
		if (bufSortedParticlesVelocity != null)		bufSortedParticlesVelocity.Dispose();
                                                
		if (bufParticlesDensity != null)			bufParticlesDensity.Dispose();
		if (bufParticlesForces != null)				bufParticlesForces.Dispose();
                                                
		if (bufGridBuckets != null)					bufGridBuckets.Dispose();
		if (bufGridSortedBuckets != null)			bufGridSortedBuckets.Dispose();
		if (bufGridOffsets != null)					bufGridOffsets.Dispose();
                                                
        bufParticlesIndices = null;
        bufParticlesPosition = null;
        bufParticlesVelocity = null;
        
        bufSortedParticlesIndices = null;
        bufSortedParticlesPosition = null;
        bufSortedParticlesVelocity = null;
        
        bufParticlesDensity = null;
        bufParticlesForces = null;

        bufGridBuckets = null;
        bufGridSortedBuckets = null;
        bufGridOffsets = null;
    }
    
    /// <summary>
    /// Buffers are bound so data flows from positions to buckets, sorted buckets to offsets,
    /// unsorted particles to sorted copies, sorted copies to density and forces, and back to the
    /// unsorted buffers in Integrate.
    /// </summary>
    void BindSimulationBuffers () {

		// Build grid
		csSPHSimulation.SetBuffer(kBuildGrid, "ParticlesPositionRO", 		bufParticlesPosition);
		csSPHSimulation.SetBuffer(kBuildGrid, "GridRW", 					bufGridBuckets);
        
        // Clear offsets
		csSPHSimulation.SetBuffer(kClearOffsets, "GridOffsetsRW", 			bufGridOffsets);
        
		// Build offets for the current cell
		csSPHSimulation.SetBuffer(kBuildOffsets, "GridRO", 					bufGridSortedBuckets);
		csSPHSimulation.SetBuffer(kBuildOffsets, "GridOffsetsRW", 			bufGridOffsets);
        
        // Rearrange particles
		csSPHSimulation.SetBuffer(kRearrangeParticles, "GridRO", 			bufGridSortedBuckets);
		csSPHSimulation.SetBuffer(kRearrangeParticles, "ParticlesIndicesRO", 	bufParticlesIndices);
		csSPHSimulation.SetBuffer(kRearrangeParticles, "ParticlesPositionRO", 	bufParticlesPosition);
		csSPHSimulation.SetBuffer(kRearrangeParticles, "ParticlesVelocityRO",	bufParticlesVelocity);
	
		csSPHSimulation.SetBuffer(kRearrangeParticles, "ParticlesIndicesRW", 	bufSortedParticlesIndices);
		csSPHSimulation.SetBuffer(kRearrangeParticles, "ParticlesPositionRW", 	bufSortedParticlesPosition);
		csSPHSimulation.SetBuffer(kRearrangeParticles, "ParticlesVelocityRW", 	bufSortedParticlesVelocity);
        
        // Compute densities
		csSPHSimulation.SetBuffer(kComputeDensities, "ParticlesPositionRO", 	bufSortedParticlesPosition);
		csSPHSimulation.SetBuffer(kComputeDensities, "ParticlesDensityRW", 	bufParticlesDensity);
		csSPHSimulation.SetBuffer(kComputeDensities, "GridOffsetsRO", 		bufGridOffsets);
        
        // Compute forces
		csSPHSimulation.SetBuffer(kComputeForces, "ParticlesPositionRO", 	bufSortedParticlesPosition);
		csSPHSimulation.SetBuffer(kComputeForces, "ParticlesVelocityRO", 	bufSortedParticlesVelocity);
		csSPHSimulation.SetBuffer(kComputeForces, "ParticlesDensityRO", 		bufParticlesDensity);
		csSPHSimulation.SetBuffer(kComputeForces, "GridOffsetsRO", 			bufGridOffsets);
        
		csSPHSimulation.SetBuffer(kComputeForces, "ParticlesForcesRW", 		bufParticlesForces);
        
        // Integrate
        csSPHSimulation.SetBuffer(kIntegrate, "ParticlesIndicesRO", 			bufSortedParticlesIndices);
		csSPHSimulation.SetBuffer(kIntegrate, "ParticlesPositionRO", 		bufSortedParticlesPosition);
		csSPHSimulation.SetBuffer(kIntegrate, "ParticlesVelocityRO", 		bufSortedParticlesVelocity);
		csSPHSimulation.SetBuffer(kIntegrate, "ParticlesDensityRO", 			bufParticlesDensity);
		csSPHSimulation.SetBuffer(kIntegrate, "ParticlesForcesRO", 			bufParticlesForces);
		
		// Integrate writes into the unsorted buffers, which the next frame's BuildGrid reads,
		// closing the loop.
		csSPHSimulation.SetBuffer(kIntegrate, "ParticlesIndicesRW",			bufParticlesIndices);
		csSPHSimulation.SetBuffer(kIntegrate, "ParticlesPositionRW", 		bufParticlesPosition);
		csSPHSimulation.SetBuffer(kIntegrate, "ParticlesVelocityRW", 		bufParticlesVelocity);
    }
    
    void Update () {
        float now = Time.time;
        updateTime = now - lastUpdateTime;
        lastUpdateTime = now;
        // Simulated time ignores the real frame time, so slow frames slow the fluid rather than
        // making the step larger.
        simulationTime += deltaTime;
        
        UpdateDomain();
        UpdateSimulationConstants();
        BindSimulationBuffers();
        
        // Disptach build grid
		csSPHSimulation.Dispatch(kBuildGrid, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);

        // Sort grid
		GpuSort.BitonicSort64(bufGridBuckets, bufGridSortedBuckets, false);

        // Clear offsets
		csSPHSimulation.Dispatch(kClearOffsets, numBuckets / SIMULATION_BLOCK_SIZE, 1, 1);
        
        // Build offsets
		csSPHSimulation.Dispatch(kBuildOffsets, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);
        
        // Rearenge particles
		csSPHSimulation.Dispatch(kRearrangeParticles, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);

        // Compute densities
		csSPHSimulation.Dispatch(kComputeDensities, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);

        // Compute forces
		csSPHSimulation.Dispatch(kComputeForces, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);
	    
        // Integrate
		csSPHSimulation.Dispatch(kIntegrate, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);
    }

    #endregion

    #region Domain operations

    /// <summary>
    /// domain[3] is the offset of the +x plane, so the −x wall moves between −0.30 and −0.20; at
    /// cosine rate 12.5 the period is about 0.50 simulated seconds, or about 100 frames at 0.005.
    /// </summary>
    void UpdateDomain () {
        domain[3] = 0.25f + 0.05f * Mathf.Cos(simulationTime * 12.5f);
    }
    
    Vector3 ComputeDomainCenter () {
        Vector3 min, max;
        ComputeDomainMinMax(out min, out max);
        // With domain[3] at 0.25 and the other offsets at 0.5, the box spans x from −0.25 to 0.5,
        // giving a centre x of 0.125 and a size of 0.75.
        return (min + max) * 0.5f;
    }
    
    Vector3 ComputeDomainSize () {
        Vector3 min, max;
        ComputeDomainMinMax(out min, out max);
        return max - min;
    }
    
    void ComputeDomainMinMax (out Vector3 min, out Vector3 max) {
        // Starting from zero means the origin always lies inside the returned bounds.
        min = Vector3.zero;
        max = Vector3.zero;
        
        for (int i = 0; i < domain.Length; i += 4) {
            // Each plane gives the point normal × −offset; plane (1,0,0,0.5) gives (−0.5,0,0) and
            // plane (−1,0,0,0.5) gives (0.5,0,0).
            Vector3 aux = new Vector3(domain[i], domain[i + 1], domain[i + 2]) * -domain[i + 3];
            min = Vector3.Min(min, aux);
            max = Vector3.Max(max, aux);
        }
    }

    #endregion

    #region Render

    void StartRender () {
        StartRenderBuffers();
    }
    
    void StartRenderBuffers () {
        // The four uints are vertex count, instance count, start vertex and start instance: one
        // instance of numParticles points. This is fixed at enable time.
        bufRenderDrawArgs = new ComputeBuffer(1, 4 * SIZEOF_UINT, ComputeBufferType.DrawIndirect);
        bufRenderDrawArgs.SetData(new int[] { numParticles, 1, 0, 0 });
    }
    
    void DisposeRender () {
        if (bufRenderDrawArgs != null)		bufRenderDrawArgs.Dispose();
        bufRenderDrawArgs = null;
    }
    
    void BindRenderBuffers () {
        matParticleRenderer.SetBuffer("ParticlesPositionRO", bufParticlesPosition);
        matParticleRenderer.SetBuffer("ParticlesDensityRO", bufParticlesDensity);
        
        // SetPass must come after the buffers are bound, since it activates the material state
        // that the following draw uses.
        matParticleRenderer.SetPass(0);
    }
    
    void UpdateRenderConstants () {
        // With smoothLen ≈ 0.00418 and renderRadius 2, _Size is about 0.00209; a renderRadius of 0
        // gives Infinity.
        matParticleRenderer.SetFloat("_Size", smoothLen / renderRadius);
        matParticleRenderer.SetFloat("_Scale", renderScale);
    }
    
    void OnDrawGizmos () {
        
        Vector3 min, max;
        // Also runs in the editor outside play mode, where domain[3] still holds its serialized
        // value.
        ComputeDomainMinMax(out min, out max);
        
        min *= renderScale;
        max *= renderScale;
        Gizmos.DrawWireCube((min + max) * 0.5f, max - min);
    }
    
    void OnRenderObject () {
        // Constants and buffers are set on the material right before the draw call that uses them.
        UpdateRenderConstants();
        BindRenderBuffers();
        Graphics.DrawProceduralIndirect(MeshTopology.Points, bufRenderDrawArgs, 0);
    }

    #endregion

    #region Math

    /// <summary>
    /// Returns the smallest power of two at or above n. Any n of 1 or less gives 1.
    /// </summary>
    int NextPowerOfTwo (int n) {
        // For 131101 the loop doubles up to 262144.
        int result = 1;
        while (result < n) {
            result <<= 1;
        }
        return result;
    }
    
    /// <summary>
    /// Returns the smallest prime at or above n when n &gt; 2, for example 4 gives 5 and 3 gives 3;
    /// n from 0 to 2 gives 2, and negative n gives 0.
    /// </summary>
    int NextPrime (int n) {
        if (n > 2) {
            int i;
            int j = 1;
            // Step back one so the first loop pass's increment tests n itself.
            n--;
            
            while (j * j <= n) {
                n++;
            
                // Trial division stops at the first divisor or once i² exceeds n; a prime leaves
                // j² > n and ends the outer loop, while a composite keeps j² ≤ n and moves on to n
                // + 1.
                for (i = 2; n % i > 0 && i * i <= n; i++);
                j = i;
            }
            return n;
        } else {
            return n < 0 ? 0 : 2;
        }
    }

    #endregion
}
