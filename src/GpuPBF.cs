/*
 * Simulates a particle fluid on the GPU with a position-based density constraint and draws the
 * particles as procedural points. OnEnable derives the particle count, mass, smoothing length and
 * kernel coefficients, loads the compute kernels, allocates the particle and grid buffers and
 * seeds a cube of resting particles; OnDisable frees those buffers. Each Update uploads the
 * constants and dispatches eleven kernel stages in a fixed order. The stages predict positions,
 * bucket and sort particles on a grid, reorder them, iterate the density correction, write back
 * positions and velocities, and finish with vorticity and viscosity passes. BindSimulationBuffers
 * ties each stage to its buffers and flips the ping-pong pairs, so stages must be bound and
 * dispatched exactly in Update's order. OnRenderObject then draws the current position buffer with
 * an indirect draw.
 */
using UnityEngine;

/// <summary>
/// Runs one position-based fluid step per Update on the GPU and draws the particles as points.
/// Update, OnRenderObject and OnDisable all use the buffers that OnEnable creates.
/// </summary>
public class GpuPBF : MonoBehaviour {

    // dirt:
    public int numParticlesExp = 16;
    /// <summary>
    /// Number of lambda, delta and prediction passes run per Update. Zero skips the density loop,
    /// so the predictions from stage 0 go straight to stage 8.
    /// </summary>
    public int pbdIterations = 4;
    /// <summary>
    /// Target neighbour count for one smoothing radius. StartSimulationConstants sizes smoothLen so
    /// that a sphere of that radius holds this many particles at the seeded density.
    /// </summary>
    public int kernelParticles = 20;
    /// <summary>
    /// Edge length of the seeded cube. It sets the volume used to derive mass and smoothLen, and
    /// the particle spacing in StartSimulationTestCase.
    /// </summary>
    public float testCubeSize = 0.1f;
    public Vector3 testCubeCenter = Vector3.zero;
    public float smoothLen = 0.012f;
    public float pressureK = 0.001f;
    public float pressureN = 4.0f;
    public float viscosity = 0.3f;
    public float vorticity = 100.0f;
    /// <summary>
    /// particleMass and smoothLen are overwritten at OnEnable, so values typed in the Inspector for
    /// them never reach the shader.
    /// </summary>
    public float particleMass;
    public float restDensity = 998.87f;
    public float relaxation;
    public Vector3 gravity = Vector3.up * 0.98f;
    /// <summary>
    /// Simulated seconds per Update. It is sent as FC_DeltaTime and added to simulationTime each
    /// frame, whatever the real frame time is.
    /// </summary>
    public float deltaTime = 0.005f;
    public float pressureDQ;
    /// <summary>
    /// Six boundary planes of four floats each: a normal and a distance. ComputeDomainMinMax places
    /// each plane at minus its distance along its normal, so the +X row with 0.5 bounds the box at
    /// x = -0.5. The whole array is uploaded as FC_Domain every Update.
    /// </summary>
    public float[] domain = {
           1,  0, 0, 0.5f, // +X
           0,  1, 0, 0.5f, // +Y
           0,  0, 1, 0.5f, // +Z
          -1,  0, 0, 0.5f, // -X
           0, -1, 0, 0.5f, // -Y
           0,  0,-1, 0.5f, // -Z
    };

    // shaders:
    private ComputeShader csPBFSimulation;

    // buffers:
    private PingPong<ComputeBuffer> bufParticlesPosition;
    /// <summary>
    /// Predicted positions. Stage 0 writes them, the grid is built from them, and the density
    /// iterations refine them.
    /// </summary>
    private PingPong<ComputeBuffer> bufParticlesPositionStar;
    private PingPong<ComputeBuffer> bufParticlesVelocity;
    /// <summary>
    /// Written by the lambda stage and also read by the particle material in BindRenderBuffers.
    /// </summary>
    private ComputeBuffer bufParticlesDensity;
    private ComputeBuffer bufParticlesLambda;
    private ComputeBuffer bufParticlesDelta;
    private ComputeBuffer bufParticlesVorticity;
    /// <summary>
    /// One uint2 entry per particle, written by BuildGrid and passed unsorted to
    /// GpuSort.BitonicSort64.
    /// </summary>
    private ComputeBuffer bufGridBuckets;
    /// <summary>
    /// Receives the sorted entries, which BuildOffsets and RearrangeParticles read.
    /// </summary>
    private ComputeBuffer bufGridSortedBuckets;
    /// <summary>
    /// One uint2 per bucket, so it is sized by numBuckets rather than numParticles. ClearOffsets
    /// resets it every frame before BuildOffsets fills it.
    /// </summary>
    private ComputeBuffer bufGridOffsets;
    
    // kernels
    private int kApplyExternalForces;
    /// <summary>
    /// Indices from FindKernel in StartSimulationShaders. BindSimulationBuffers stages 0 to 10 use
    /// them in the order listed here.
    /// </summary>
    private int kBuildGrid;
    private int kClearOffsets;
    private int kBuildOffsets;
    private int kRearrangeParticles;
    private int kCalculateLambda;
    private int kComputeDelta;
    private int kUpdatePrediction;
    private int kUpdatePositionVelocity;
    private int kComputeVorticity;
    private int kApplyVorticityViscosity;

    // params:
    private int numParticles;
    /// <summary>
    /// Set to NextPowerOfTwo(NextPrime(2 * numParticles)). For 65536 particles, 131072 is even, so
    /// the prime lies above it and below 262144, giving 262144 buckets.
    /// </summary>
    private int numBuckets;
    /// <summary>
    /// Kernel normalisation factors, computed once in StartSimulationConstants from smoothLen.
    /// </summary>
    public float poly6Coef;
    public float spikyGradCoef;
    public float viscosityLapCoef;

    // profiling:
    public float lastUpdateTime;
    /// <summary>
    /// Wall-clock seconds between the last two Updates, taken from Time.time. It measures frame
    /// time, not GPU work.
    /// </summary>
    public float updateTime;
    /// <summary>
    /// Sum of deltaTime over all Updates. It drives the moving wall in UpdateDomain.
    /// </summary>
    public float simulationTime;
    public float fps;

    // renderer:
    public float renderScale;
    /// <summary>
    /// renderScale multiplies the gizmo box and is passed to the material as _Scale. renderRadius
    /// divides smoothLen to give _Size.
    /// </summary>
    public float renderRadius;
    public Material matParticleRenderer;
    private ComputeBuffer bufRenderDrawArgs;

    // constants:
    private const int SIMULATION_BLOCK_SIZE = 512;
    /// <summary>
    /// Byte strides for ComputeBuffer: 4 for uint and float, 8 for uint2, 12 for float3.
    /// </summary>
    private const int SIZEOF_UINT = sizeof(uint);
    private const int SIZEOF_UINT2 = sizeof(uint) * 2;
    private const int SIZEOF_FLOAT = sizeof(float);
    private const int SIZEOF_FLOAT3 = sizeof(float) * 3;

    /// <summary>
    /// StartSimulation runs first because the draw arguments need numParticles. lastUpdateTime is
    /// seeded so the first Update measures from enable time rather than from zero.
    /// </summary>
    private void OnEnable () {
        StartSimulation();
        StartRender();
        lastUpdateTime = Time.time;
    }

    /// <summary>
    /// Releases the ComputeBuffers created in OnEnable. Enabling again recomputes the constants and
    /// rebuilds every buffer, so changes to numParticlesExp or testCubeSize apply after a disable
    /// and enable.
    /// </summary>
    private void OnDisable () {
        DisposeSimulation();
        DisposeRender();
    }

    private void OnGUI () {
        // fps is the reciprocal of the measured frame time. If updateTime is 0, the float division
        // gives Infinity rather than throwing.
        fps = 1.0f / updateTime;
        GUILayout.BeginArea(new Rect(10, 10, 300, 110));
        GUILayout.BeginVertical("box");
        GUILayout.Label("Num. particles: " + numParticles);
        GUILayout.Label("Update time: " + updateTime);
        GUILayout.Label("FPS: " + fps);
        if (GUILayout.Button("Reiniciar")) {
            // Reseeds only positions and velocities, keeping the current buffers and constants.
            // simulationTime is not reset, so the moving wall keeps its phase.
            StartSimulationTestCase();
        }
        GUILayout.EndVertical();
        GUILayout.EndArea();
    }

    //
    // SIMULATION:
    //

    private void StartSimulation () {
        // Order matters: the buffers are sized from numParticles and numBuckets set by the
        // constants step, and the test case writes into those buffers.
        StartSimulationConstants();   // 1st
        StartSimulationShaders();     // 2nd 
        StartSimulationBuffers();     // 3rd

        StartSimulationTestCase();
    }

    private void StartSimulationConstants () {

        numParticles = 1 << numParticlesExp;
        numBuckets = NextPowerOfTwo(NextPrime(numParticles * 2));

        // calculate constants:
        float testCubeVolume = Mathf.Pow(testCubeSize, 3.0f);
        // Divides the cube's rest-density mass evenly among the particles. With the defaults,
        // 998.87 × 0.1³ / 65536 ≈ 1.52e-5 per particle.
        particleMass = restDensity * testCubeVolume / numParticles;
        // Solves (4/3)π h³ · numParticles / volume = kernelParticles for h. The defaults give h =
        // cbrt(0.06 / (4π · 65536)) ≈ 0.0042.
        smoothLen = Mathf.Pow(3.0f * testCubeVolume * kernelParticles / (4.0f * Mathf.PI * numParticles), 1.0f / 3.0f);
        // These three use the derived smoothLen. Editing smoothLen after OnEnable changes FC_H but
        // leaves them unchanged until the next OnEnable.
        poly6Coef = 315.0f / (64.0f * Mathf.PI * Mathf.Pow(smoothLen, 9));
        spikyGradCoef = -45.0f / (Mathf.PI * Mathf.Pow(smoothLen, 6));
        viscosityLapCoef = 45.0f / (Mathf.PI * Mathf.Pow(smoothLen, 6));
    }
    

    /// <summary>
    /// Every buffer is sized from numParticles except bufGridOffsets, which uses numBuckets.
    /// Position, predicted position and velocity each get a Ping and a Pong of the same size.
    /// </summary>
    private void StartSimulationBuffers () {

        // create buffers:

        // particle attributes [POSITION x3] (VEC3)
        bufParticlesPosition = new PingPong<ComputeBuffer> ();
        bufParticlesPosition.Ping = new ComputeBuffer (numParticles, SIZEOF_FLOAT3);
        bufParticlesPosition.Pong = new ComputeBuffer (numParticles, SIZEOF_FLOAT3);

        // particle attributes [POSITION x3] (VEC3)
        bufParticlesPositionStar = new PingPong<ComputeBuffer> ();
        bufParticlesPositionStar.Ping = new ComputeBuffer (numParticles, SIZEOF_FLOAT3);
        bufParticlesPositionStar.Pong = new ComputeBuffer (numParticles, SIZEOF_FLOAT3);

        // particle attributes [VELOCITY x3] (VEC3)
        bufParticlesVelocity = new PingPong<ComputeBuffer> ();
        bufParticlesVelocity.Ping = new ComputeBuffer (numParticles, SIZEOF_FLOAT3);
        bufParticlesVelocity.Pong = new ComputeBuffer (numParticles, SIZEOF_FLOAT3);

        // particle attributes [DENSITY] (REAL)
        bufParticlesDensity = new ComputeBuffer(numParticles, SIZEOF_FLOAT);

        // particle attributes [LAMBDA] (REAL)
        bufParticlesLambda = new ComputeBuffer(numParticles, SIZEOF_FLOAT);

        // particle attributes [DELTA] (VEC3)
        bufParticlesDelta = new ComputeBuffer(numParticles, SIZEOF_FLOAT3);
        
        // particle attributes [VORTICITY] (VEC3)
        bufParticlesVorticity = new ComputeBuffer(numParticles, SIZEOF_FLOAT3);

        // destination grid buckets (1 per particle) (UINT2)
        bufGridBuckets = new ComputeBuffer(numParticles, SIZEOF_UINT2);

        // sorted grid buckets (1 per particle) (UINT2)
        bufGridSortedBuckets = new ComputeBuffer(numParticles, SIZEOF_UINT2);

        // grid offsets (1 per grid) (UINT2)
        bufGridOffsets = new ComputeBuffer(numBuckets, SIZEOF_UINT2);
    }

    /// <summary>
    /// Resources.Load returns null when no compute shader exists at that path, and the FindKernel
    /// calls then fail. Each kernel name must match one declared in the shader.
    /// </summary>
    private void StartSimulationShaders () {

        // get shader reference:
        csPBFSimulation = (ComputeShader)Resources.Load("GpuSPH/GpuPBF", typeof(ComputeShader));

        // get kernel references:
        kApplyExternalForces = csPBFSimulation.FindKernel("Kernel_ApplyExternalForces");
        kBuildGrid = csPBFSimulation.FindKernel("Kernel_BuildGrid");
        kClearOffsets = csPBFSimulation.FindKernel("Kernel_ClearOffsets");
        kBuildOffsets = csPBFSimulation.FindKernel("Kernel_BuildOffsets");
        kRearrangeParticles = csPBFSimulation.FindKernel("Kernel_RearrangeParticles");
        kCalculateLambda = csPBFSimulation.FindKernel("Kernel_CalculateLambda");
        kComputeDelta = csPBFSimulation.FindKernel("Kernel_ComputeDelta");
        kUpdatePrediction = csPBFSimulation.FindKernel("Kernel_UpdatePrediction");
        kUpdatePositionVelocity = csPBFSimulation.FindKernel("Kernel_UpdatePositionVelocity");
        kComputeVorticity = csPBFSimulation.FindKernel("Kernel_ComputeVorticity");
        kApplyVorticityViscosity = csPBFSimulation.FindKernel("Kernel_ApplyVorticityViscosity");
    }

    /// <summary>
    /// Also run by the restart button. Only current position and velocity are rewritten; the other
    /// buffers get recomputed from them by the next Update. Count, mass and smoothLen stay as set
    /// at OnEnable, so a changed testCubeSize alters spacing only.
    /// </summary>
    private void StartSimulationTestCase() {
        
        // create input arrays:
        Vector3[] initialPositions = new Vector3[numParticles];
        Vector3[] initialVelocities = new Vector3[numParticles];

        // calculate offset:
        int particlesPerSide = Mathf.CeilToInt( Mathf.Pow(numParticles, 1.0f / 3.0f));
        // With 65536 particles the cube root, 40.3, rounds up to 41 per side. The spacing is then
        // 0.1 / 41 ≈ 0.00244, and the grid has more slots than particles.
        float particleSpacing = testCubeSize / particlesPerSide;

        // Index i is unpacked with x varying fastest, then y, then z. particlesPerSide / 2 is
        // integer division, so with 41 per side each coordinate starts at -20. For 65536
        // particles, 38 full layers of 1681 are filled and the 39th holds 1658, so z runs from -20
        // to 18.
        for (int i = 0; i < numParticles; i++) {

            // calculate position: (X,Y,Z)
            float x = (i % particlesPerSide) - particlesPerSide / 2;
            float y = ((i / particlesPerSide) % particlesPerSide) - particlesPerSide / 2;
            float z = (i / (particlesPerSide * particlesPerSide)) - particlesPerSide / 2;
            
            // calculate position and velocity:
            initialPositions[i] = testCubeCenter + new Vector3(x, y, z) * particleSpacing;
            // Velocities start at rest. Both arrays are uploaded into This, which is the buffer
            // stage 0 reads on the next Update.
            initialVelocities[i] = Vector3.zero;
        }

        // send to buffers:
        bufParticlesPosition.This.SetData(initialPositions);
        bufParticlesVelocity.This.SetData(initialVelocities);
    }

    /// <summary>
    /// Runs every Update, so edits to deltaTime, gravity, viscosity, vorticity, relaxation and the
    /// artificial pressure fields take effect on the next frame. numParticles, numBuckets, mass and
    /// the coefficients change only at OnEnable.
    /// </summary>
    private void UpdateSimulationConstants () {

        // set constants:
        csPBFSimulation.SetInt("FC_NumParticles", numParticles);
        csPBFSimulation.SetInt("FC_NumBuckets", numBuckets);
        csPBFSimulation.SetFloat("FC_H", smoothLen);
        // The squared radius is computed on the CPU once per frame.
        csPBFSimulation.SetFloat("FC_HSq", smoothLen * smoothLen);
        csPBFSimulation.SetFloat("FC_DeltaTime", deltaTime);
        csPBFSimulation.SetFloat("FC_Mass", particleMass);
        csPBFSimulation.SetFloat("FC_RestDensity", restDensity);
        csPBFSimulation.SetFloat("FC_Relaxation", relaxation);
        csPBFSimulation.SetFloat("FC_ArtPressureK", pressureK);
        csPBFSimulation.SetFloat("FC_ArtPressureN", pressureN);
        csPBFSimulation.SetFloat("FC_ArtPressureDQ", pressureDQ);
        csPBFSimulation.SetFloat("FC_Viscosity", viscosity);
        csPBFSimulation.SetFloat("FC_Vorticity", vorticity); 
        csPBFSimulation.SetFloat("FC_Poly6Coef", poly6Coef);
        csPBFSimulation.SetFloat("FC_SpikyGradCoef", spikyGradCoef);
        csPBFSimulation.SetFloat("FC_ViscosityLapCoef", viscosityLapCoef);
        csPBFSimulation.SetVector("FC_Gravity", gravity);
        // Uploaded after UpdateDomain has moved the wall for this frame.
        csPBFSimulation.SetFloats("FC_Domain", domain);
    }

    /// <summary>
    /// Dispose releases each buffer's GPU memory. Nulling the fields afterwards makes a repeated
    /// call skip them through the null checks. The three PingPong holders are used without a check,
    /// so StartSimulationBuffers must have run.
    /// </summary>
    private void DisposeSimulation () {

        // dispose buffers:
        if (bufParticlesPosition.Ping != null) bufParticlesPosition.Ping.Dispose();
        if (bufParticlesPosition.Pong != null) bufParticlesPosition.Pong.Dispose();
        if (bufParticlesPositionStar.Ping != null) bufParticlesPositionStar.Ping.Dispose();
        if (bufParticlesPositionStar.Pong != null) bufParticlesPositionStar.Pong.Dispose();
        if (bufParticlesVelocity.Ping != null) bufParticlesVelocity.Ping.Dispose();
        if (bufParticlesVelocity.Pong != null) bufParticlesVelocity.Pong.Dispose();
        if (bufParticlesDensity != null) bufParticlesDensity.Dispose();
        if (bufParticlesLambda != null) bufParticlesLambda.Dispose();
        if (bufParticlesDelta != null) bufParticlesDelta.Dispose();
        if (bufParticlesVorticity != null) bufParticlesVorticity.Dispose();
        if (bufGridBuckets != null) bufGridBuckets.Dispose();
        if (bufGridSortedBuckets != null) bufGridSortedBuckets.Dispose();
        if (bufGridOffsets != null) bufGridOffsets.Dispose();

        // clear references:
        bufParticlesPosition.Ping = null;
        bufParticlesPosition.Pong = null;
        bufParticlesPositionStar.Ping = null;
        bufParticlesPositionStar.Pong = null;
        bufParticlesVelocity.Ping = null;
        bufParticlesVelocity.Pong = null;
        bufParticlesDensity = null;
        bufParticlesLambda = null;
        bufParticlesDelta = null;
        bufParticlesVorticity = null;
        bufGridBuckets = null;
        bufGridSortedBuckets = null;
        bufGridOffsets = null;
    }

    /// <summary>
    /// Cases 4, 7, 8 and 10 bind a pair's Other as the write target and then call Swap, so later
    /// stages see the new data as This. Because the swap happens at bind time, each call must be
    /// followed by exactly one Dispatch of its stage; binding a stage twice would flip the pair
    /// twice.
    /// </summary>
    private void BindSimulationBuffers(int stage) {
        
        // bind the appropriate buffers depending on the selected stage:
        switch (stage) {

        // Writes into PositionStar.This without swapping, so the grid stage reads the same buffer.
        case 0: // kApplyExternalForces
            csPBFSimulation.SetBuffer(kApplyExternalForces, "G_Particles_PositionRO", bufParticlesPosition.This);
            csPBFSimulation.SetBuffer(kApplyExternalForces, "G_Particles_VelocityRO", bufParticlesVelocity.This);
            csPBFSimulation.SetBuffer(kApplyExternalForces, "G_Particles_PositionStarRW", bufParticlesPositionStar.This);
            break;
                    
        // BUILD GRIDS
        case 1: // kBuildGrid
            // Grid entries are built from the predicted positions, not the current ones.
            csPBFSimulation.SetBuffer(kBuildGrid, "G_Particles_PositionStarRO", bufParticlesPositionStar.This);
            csPBFSimulation.SetBuffer(kBuildGrid, "G_Grid_RW", bufGridBuckets);
            break;

        case 2: // kClearOffsets
            csPBFSimulation.SetBuffer(kClearOffsets, "G_Grid_OffsetsRW", bufGridOffsets);
            break;

        case 3: // kBuildOffsets
            // The offsets written here are read by every neighbour stage that follows: lambda,
            // delta, vorticity and viscosity.
            csPBFSimulation.SetBuffer(kBuildOffsets, "G_Grid_RO", bufGridSortedBuckets);
            csPBFSimulation.SetBuffer(kBuildOffsets, "G_Grid_OffsetsRW", bufGridOffsets);
            break;

        case 4: // kRearrangeParticles
            csPBFSimulation.SetBuffer(kRearrangeParticles, "G_Grid_RO", bufGridSortedBuckets);
            // Both position pairs are read from This, written to Other and then swapped, so stages
            // 5 to 10 and the renderer read the rearranged copies.
            csPBFSimulation.SetBuffer(kRearrangeParticles, "G_Particles_PositionRO", bufParticlesPosition.This);
            csPBFSimulation.SetBuffer(kRearrangeParticles, "G_Particles_PositionStarRO", bufParticlesPositionStar.This);
            csPBFSimulation.SetBuffer(kRearrangeParticles, "G_Particles_PositionRW", bufParticlesPosition.Other);
            csPBFSimulation.SetBuffer(kRearrangeParticles, "G_Particles_PositionStarRW", bufParticlesPositionStar.Other);
            bufParticlesPosition.Swap();
            bufParticlesPositionStar.Swap();
            break;

        case 5: // kCalculateLambda
            // Density and lambda are single buffers, overwritten on every iteration.
            csPBFSimulation.SetBuffer(kCalculateLambda, "G_Particles_PositionStarRO", bufParticlesPositionStar.This);
            csPBFSimulation.SetBuffer(kCalculateLambda, "G_Grid_OffsetsRO", bufGridOffsets);
            csPBFSimulation.SetBuffer(kCalculateLambda, "G_Particles_DensityRW", bufParticlesDensity);
            csPBFSimulation.SetBuffer(kCalculateLambda, "G_Particles_LambdaRW", bufParticlesLambda);
            break;

        case 6: // kComputeDelta
            csPBFSimulation.SetBuffer(kComputeDelta, "G_Particles_PositionStarRO", bufParticlesPositionStar.This);
            csPBFSimulation.SetBuffer(kComputeDelta, "G_Particles_LambdaRO", bufParticlesLambda);
            csPBFSimulation.SetBuffer(kComputeDelta, "G_Grid_OffsetsRO", bufGridOffsets);
            csPBFSimulation.SetBuffer(kComputeDelta, "G_Particles_DeltaRW", bufParticlesDelta);
            break;

        case 7: // kUpdatePrediction
            // Swapping on each iteration makes the next lambda pass read this iteration's
            // corrected prediction. With n iterations, the pair flips n + 1 times per frame,
            // counting stage 4.
            csPBFSimulation.SetBuffer(kUpdatePrediction, "G_Particles_PositionStarRO", bufParticlesPositionStar.This);
            csPBFSimulation.SetBuffer(kUpdatePrediction, "G_Particles_DeltaRO", bufParticlesDelta);
            csPBFSimulation.SetBuffer(kUpdatePrediction, "G_Particles_PositionStarRW", bufParticlesPositionStar.Other);
            bufParticlesPositionStar.Swap();
            break;

        case 8: // kUpdatePositionVelocity
            // Positions go from This to Other and are swapped again, the second flip this frame
            // after stage 4, so This now holds the new positions the renderer draws. Velocity is
            // bound RW on This and is not swapped.
            csPBFSimulation.SetBuffer(kUpdatePositionVelocity, "G_Particles_PositionStarRO", bufParticlesPositionStar.This);
            csPBFSimulation.SetBuffer(kUpdatePositionVelocity, "G_Particles_PositionRO", bufParticlesPosition.This);
            csPBFSimulation.SetBuffer(kUpdatePositionVelocity, "G_Particles_PositionRW", bufParticlesPosition.Other);
            csPBFSimulation.SetBuffer(kUpdatePositionVelocity, "G_Particles_VelocityRW", bufParticlesVelocity.This);
            bufParticlesPosition.Swap();
            break;

        case 9: // kComputeVorticity
            csPBFSimulation.SetBuffer(kComputeVorticity, "G_Particles_PositionRO", bufParticlesPosition.This);
            csPBFSimulation.SetBuffer(kComputeVorticity, "G_Particles_VelocityRO", bufParticlesVelocity.This);
            csPBFSimulation.SetBuffer(kComputeVorticity, "G_Grid_OffsetsRO", bufGridOffsets);
            csPBFSimulation.SetBuffer(kComputeVorticity, "G_Particles_VorticityRW", bufParticlesVorticity);
            break;

        case 10: // kApplyVorticityViscosity
            // Reads velocity from This, writes it to Other and swaps, so the next frame's stage 0
            // reads the velocity that includes this pass.
            csPBFSimulation.SetBuffer(kApplyVorticityViscosity, "G_Particles_PositionRO", bufParticlesPosition.This);
            csPBFSimulation.SetBuffer(kApplyVorticityViscosity, "G_Particles_VelocityRO", bufParticlesVelocity.This);
            csPBFSimulation.SetBuffer(kApplyVorticityViscosity, "G_Particles_VorticityRO", bufParticlesVorticity);
            csPBFSimulation.SetBuffer(kApplyVorticityViscosity, "G_Grid_OffsetsRO", bufGridOffsets);
            csPBFSimulation.SetBuffer(kApplyVorticityViscosity, "G_Particles_VelocityRW", bufParticlesVelocity.Other);
            bufParticlesVelocity.Swap();
            break;

        }
    }

    private void Update () {

        // update profiling counters:
        float time = Time.time;
        updateTime = time - lastUpdateTime;
        lastUpdateTime = time;
        // Advances by the fixed deltaTime, not by the measured frame time.
        simulationTime += deltaTime;

        // update simulation constants:
        UpdateDomain();
        UpdateSimulationConstants();
        
        // apply external forces:
        BindSimulationBuffers(0);
        // The group count is numParticles / SIMULATION_BLOCK_SIZE: 65536 / 512 = 128 groups with
        // the defaults.
        csPBFSimulation.Dispatch(kApplyExternalForces, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);

        // construct grids:
        BindSimulationBuffers(1);
        csPBFSimulation.Dispatch(kBuildGrid, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);
        // The sort sits between BuildGrid, which writes bufGridBuckets, and BuildOffsets, which
        // reads bufGridSortedBuckets.
        GpuSort.BitonicSort64(bufGridBuckets, bufGridSortedBuckets, false);

        BindSimulationBuffers(2);
        // Offsets are cleared over numBuckets, 262144 / 512 = 512 groups, because the buffer has
        // one entry per bucket. The clear must come before BuildOffsets writes into it each frame.
        csPBFSimulation.Dispatch(kClearOffsets, numBuckets / SIMULATION_BLOCK_SIZE, 1, 1);
        BindSimulationBuffers(3);
        csPBFSimulation.Dispatch(kBuildOffsets, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);
        BindSimulationBuffers(4);
        csPBFSimulation.Dispatch(kRearrangeParticles, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);

        // iterate for density constraint:
        for (int i = 0; i < pbdIterations; i++) {
           BindSimulationBuffers(5);
           csPBFSimulation.Dispatch(kCalculateLambda, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);
           BindSimulationBuffers(6);
           csPBFSimulation.Dispatch(kComputeDelta, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);
           BindSimulationBuffers(7);
           csPBFSimulation.Dispatch(kUpdatePrediction, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);
        }

        // update velocities:
        BindSimulationBuffers(8);
        csPBFSimulation.Dispatch(kUpdatePositionVelocity, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);

        // vorticity:
        BindSimulationBuffers(9);
        csPBFSimulation.Dispatch(kComputeVorticity, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);

        // viscosity:
        BindSimulationBuffers(10);
        csPBFSimulation.Dispatch(kApplyVorticityViscosity, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);
    }

    void UpdateDomain() {
        // The +X row's distance oscillates between 0.20 and 0.30 with a period of 2π / 12.5 ≈ 0.50
        // simulated seconds, about 100 Updates at deltaTime 0.005. Through ComputeDomainMinMax,
        // this moves the wall at x = -domain[3].
        domain[3] = 0.25f + 0.05f * Mathf.Cos(simulationTime * 12.5f);
    }

    /// <summary>
    /// With the defaults, min is -0.5 and max is 0.5 on each axis, so the centre is the origin.
    /// With domain[3] at 0.25, the x centre becomes (-0.25 + 0.5) / 2 = 0.125.
    /// </summary>
    private Vector3 ComputeDomainCenter() {
        Vector3 min, max;
        ComputeDomainMinMax(out min, out max);
        return (min + max) * 0.5f;
    }

    /// <summary>
    /// Uses the same bounds as ComputeDomainCenter. The default box measures 1 on each side, or
    /// 0.75 in x when domain[3] is 0.25.
    /// </summary>
    private Vector3 ComputeDomainSize() {
        Vector3 min, max;
        ComputeDomainMinMax(out min, out max);
        return max - min;
    }

    /// <summary>
    /// min and max start at the origin, so the result always contains it. Each row contributes the
    /// point at minus its distance along its normal, so both faces on an axis come from its
    /// positive and negative rows.
    /// </summary>
    private void ComputeDomainMinMax(out Vector3 min, out Vector3 max) {
        min = Vector3.zero;
        max = Vector3.zero;
        for (int i = 0; i < domain.Length; i += 4) {
            Vector3 pnt = new Vector3(domain[i + 0], domain[i + 1], domain[i + 2]) * -domain[i + 3];
            min = Vector3.Min(min, pnt);
            max = Vector3.Max(max, pnt);
        }
    }

    //
    // RENDERING:
    //

    private void StartRender () {
        StartRenderBuffers();
    }

    private void StartRenderBuffers () {

        // create indirect draw args:
        bufRenderDrawArgs = new ComputeBuffer (1, SIZEOF_UINT * 4, ComputeBufferType.IndirectArguments);
        // The four values are vertex count, instance count, start vertex and start instance, which
        // DrawProceduralIndirect reads at offset 0. The count is fixed when written here, so it
        // matches numParticles from the same OnEnable.
        bufRenderDrawArgs.SetData (
            new []{
                numParticles, //Number of Vertices
                1,           //Number of instances
                0,           //First vertex index
                0            //First instance index
            }
        );
    }

    private void DisposeRender () {

        // dispose buffers:
        if (bufRenderDrawArgs != null) bufRenderDrawArgs.Dispose();

        // clear references:
        bufRenderDrawArgs = null;
    }

    /// <summary>
    /// Positions come from bufParticlesPosition.This, which after Update holds the output of stage
    /// 8. SetPass(0) activates the material for the DrawProceduralIndirect that follows.
    /// </summary>
    private void BindRenderBuffers () {

        // bind buffers to material:
        matParticleRenderer.SetBuffer ("ParticlesPositionRO", bufParticlesPosition.This);
        matParticleRenderer.SetBuffer ("ParticlesDensityRO", bufParticlesDensity);
        matParticleRenderer.SetPass(0);
    }

    /// <summary>
    /// _Size scales with smoothLen; for example, smoothLen ≈ 0.0042 with renderRadius 0.5 gives
    /// about 0.0084.
    /// </summary>
    private void UpdateRenderConstants () {

        // update constants per material instance:
        matParticleRenderer.SetFloat ("_Size", smoothLen / renderRadius);
        matParticleRenderer.SetFloat ("_Scale", renderScale);
    }

    /// <summary>
    /// Draws the same bounds the simulation receives, scaled by renderScale, so the box follows the
    /// moving wall in the editor.
    /// </summary>
    private void OnDrawGizmos () {

        // calculate box:
        Vector3 min, max;
        ComputeDomainMinMax(out min, out max);
        min *= renderScale;
        max *= renderScale;

        // draw box:
        Gizmos.DrawWireCube ((min + max) * 0.5f, max - min);
    }

    /// <summary>
    /// Constants are set before BindRenderBuffers calls SetPass, since the pass takes the
    /// material's values at that call.
    /// </summary>
    private void OnRenderObject () {
        
        // update render material:
        UpdateRenderConstants();
        BindRenderBuffers();

        // issue rendering with the material of the camera object:
        Graphics.DrawProceduralIndirect (MeshTopology.Points, bufRenderDrawArgs, 0);
    }

    //
    // Utility:
    //

    private int NextPowerOfTwo (int n) {

        // find the next power of two:
        int k = 1;
        while (k < n) k <<= 1;
        // k doubles from 1 until it reaches n, so the result is the smallest power of two not
        // below n. For example, 5 gives 8, and any n of 1 or less gives 1.
        return k;
    }


    /// <summary>
    /// Returns the smallest prime not below n by trial division. Candidates step up by one, and
    /// each is tested with divisors from 2 while k² ≤ n. A candidate passes when the inner loop
    /// ends with k² &gt; n, which also ends the outer loop. Inputs 0 to 2 give 2, and negatives
    /// give 0.
    /// </summary>
    private int NextPrime (int n) {

        // sanity check:
        if (n > 2) {
            
            int k = 1;
            // Starting one below lets the loop's first pass test n itself. For example, 4 becomes
            // 3; the loop then rejects 4 on divisor 2 and accepts 5, since 5 % 2 and 5 % 3 leave
            // remainders and 3² > 5.
            n -= 1;

            // check all odd numbers:
            while (k * k <= n) {
                n += 1;
                k = 2;
                while (n % k > 0 && k * k <= n) k += 1;
            }

            // done:
            return n;

        } else if (n < 0) {
            return 0;
        }

        return 2;
    }
}
