/*
 * Runs a predictive-corrective SPH fluid simulation on the GPU and draws its particles as points.
 * On enable it derives the physical constants from the particle count and the fluid cube size,
 * loads one compute shader and its kernels, allocates the per-particle buffers and seeds a cube of
 * particles; on disable it releases them. Each Update numbers its stages, binds buffers for each
 * stage and dispatches kernels in a fixed order: hash grid, sort, offsets, reordering into the
 * sorted buffers, densities, viscosity, a loop of integrate, predict and pressure-force passes,
 * then a final integrate into the main position and velocity buffers. Rendering reads those
 * buffers through a material using an indirect draw.
 */
using UnityEngine;

public class GpuPCISPH : MonoBehaviour
{
    /// <summary>
    /// Threads per group assumed by every dispatch. Group counts use integer division, so with
    /// 65536 particles there are 128 groups, and a count below 512 gives zero groups.
    /// </summary>
    private const int SIMULATION_BLOCK_SIZE = 512;
    
    /// <summary>
    /// Byte strides per buffer element: positions, velocities and forces are three floats (12
    /// bytes), while density and pressure are one float each.
    /// </summary>
    private const int SIZEOF_UINT = 4;
    private const int SIZEOF_POSITION = 12;
    private const int SIZEOF_VELOCITY = 12;
    private const int SIZEOF_VISCOSITY_FORCES = 12;
    private const int SIZEOF_PRESSURE_FORCES = 12;
    private const int SIZEOF_DENSITY = 4;
    private const int SIZEOF_PRESSURE = 4;
    /// <summary>
    /// Grid entries are 8 bytes each, the element size that GpuSort.BitonicSort64 sorts between the
    /// two bucket buffers.
    /// </summary>
    private const int SIZEOF_BUCKET = 8;
    private const int SIZEOF_OFFSETS = 8;

    // PCISPH params:
    public float correctionBeta;
    /// <summary>
    /// Both values are written by StartSimulationPCIConstant; only correctionDelta is sent to the
    /// shader.
    /// </summary>
    public float correctionDelta;
    
    private ComputeShader csSPHSimulation;
    
    /// <summary>
    /// The unsorted position and velocity buffers carry particle state between frames. The sorted
    /// pair is refilled each frame in grid order, and the neighbor kernels read that pair.
    /// </summary>
    private ComputeBuffer bufParticlesPosition;
    private ComputeBuffer bufParticlesVelocity;
    private ComputeBuffer bufSortedParticlesPosition;
    private ComputeBuffer bufSortedParticlesVelocity;
    private ComputeBuffer bufParticlesDensity;
    private ComputeBuffer bufParticlesPressure;
    private ComputeBuffer bufParticlesViscosityForces;
    private ComputeBuffer bufParticlesPressureForces;
    private ComputeBuffer bufParticlesPredictedDensity;
    private ComputeBuffer bufGridBuckets;
    private ComputeBuffer bufGridSortedBuckets;
    private ComputeBuffer bufGridOffsets;
    
    /// <summary>
    /// Kernel indices from FindKernel, valid only after StartSimulationShaders has run.
    /// </summary>
    private int kBuildGrid;
    private int kClearOffsets;
    private int kBuildOffsets;
    private int kRearrangeParticles;
    private int kComputeDensities;
    private int kPredictAndCorrectDensities;
    private int kComputeViscosityForces;
    private int kPredictPressureForces;
    private int kIntegrate;

    /// <summary>
    /// Set once in StartSimulationConstants; buffer sizes and dispatch counts depend on them, so
    /// changing numParticlesExp has no effect until the component is enabled again.
    /// </summary>
    private int numParticles;
    private int numBuckets;

    // Debug info:
    public float lastUpdateTime;
    public float updateTime;
    public float simulationTime;
    public float fps;
    
    // Rendering parameters:
    public float renderScale;
    public int numParticlesExp = 16;
    public int kernelParticles = 20;
    public int pciIterations = 20;
    /// <summary>
    /// Side length of the fluid cube. It fixes the total fluid volume used for the mass and the
    /// smoothing length, and also the spacing of the seeded particles.
    /// </summary>
    public float kernelCubeSize = 0.1f;
    /// <summary>
    /// Overwritten with smoothLen at start, so one grid cell spans one kernel radius.
    /// </summary>
    public float cellSize;
    public float viscosity = 0.3f;
    public float restDensity = 998.87f;
    public float wallStiffness = 3000f;
    public Vector3 gravity = Vector3.up * 0.98f;
    public float deltaTime = 0.005f;
    /// <summary>
    /// Six planes stored as four floats each: a normal followed by a distance. ComputeDomainMinMax
    /// places each face at normal times minus distance, so the defaults give a box from -0.5 to
    /// +0.5 on every axis. UpdateDomain animates entry 3.
    /// </summary>
    public float[] domain = {
        +1f, 0f, 0f, .5f,
        0f, +1f, 0f, .5f,
        0f, 0f, +1f, .5f,
        -1f, 0f, 0f, .5f,
        0f, -1f, 0f, .5f,
        0f, 0f, -1f, .5f
    };

    public Vector3 testCaseCubeCenter = Vector3.zero;
    
    /// <summary>
    /// Both smoothLen and particleMass are recomputed in StartSimulationConstants, so inspector
    /// values set here are replaced.
    /// </summary>
    public float smoothLen = 0.012f;
    public float particleMass = 0.0002f;

    /// <summary>
    /// Precomputed kernel factors with particle mass folded in: the poly6 density kernel, the spiky
    /// pressure gradient and the viscosity Laplacian.
    /// </summary>
    public float densityCoef;
    public float gradPressureCoef;
    public float lapViscosityCoef;
    
    public Material matParticleRenderer;
    private ComputeBuffer bufRenderDrawArgs;
    public float renderRadius;

    /// <summary>
    /// Constants must exist before the render buffers are built, because the draw arguments use
    /// numParticles.
    /// </summary>
    void OnEnable()
    {
        StartSimulation();
        StartRender();
        lastUpdateTime = Time.time;
    }

    void OnDisable()
    {
        DisposeSimulation();
        DisposeRender();
    }
    
    void OnGUI()
    {
        // updateTime is the real frame interval measured in Update, so this gives frames per
        // second rather than simulation steps.
        fps = 1 / updateTime;
        GUILayout.BeginArea(new Rect(10, 10, 300, 90));
        GUILayout.BeginVertical("box");
        GUILayout.Label("Num. particles: " + numParticles);
        GUILayout.Label("Update time: " + updateTime);
        GUILayout.Label("FPS: " + fps);

        // Restarting only rewrites positions and velocities. simulationTime, and so the animated
        // wall, keeps advancing.
        if (GUILayout.Button("Reiniciar"))
        {
            StartSimulationTestCase();
        }

        GUILayout.EndVertical();
        GUILayout.EndArea();
    }
    
    void StartSimulation()
    {
        StartSimulationConstants();
        StartSimulationShaders();
        StartSimulationBuffers();
        StartSimulationTestCase();
    }

    void StartSimulationConstants()
    {
        // With the default exponent of 16 this gives 65536 particles.
        numParticles = 1 << numParticlesExp;
        // About two buckets per particle, rounded up to a power of two. For 65536 particles, the
        // next prime above 131072 lies below 262144, so numBuckets is 262144.
        numBuckets = NextPowerOfTwo(NextPrime(numParticles * 2));
        // Volume of the fluid cube: 0.1³ = 0.001 with the defaults.
        float V = Mathf.Pow(kernelCubeSize, 3);
        // Spreads the cube's rest mass evenly: 998.87 × 0.001 / 65536 ≈ 1.52e-5 per particle.
        particleMass = restDensity * V / numParticles;
        // Chooses h so that a sphere of radius h holds kernelParticles particles at the cube's
        // density, from (4/3)πh³ = V·kernelParticles/numParticles. The defaults give h ≈ 0.0042.
        smoothLen = Mathf.Pow(3 * V * kernelParticles / (Mathf.PI * 4 * numParticles), 1f/3);
        cellSize = smoothLen;
        // Must follow the particleMass and smoothLen assignments, because the PCI constant reads
        // both.
        correctionDelta = StartSimulationPCIConstant();
        densityCoef = particleMass * 315 / (64 * Mathf.PI * Mathf.Pow(smoothLen, 9));
        gradPressureCoef = particleMass * -45 / (Mathf.PI * Mathf.Pow(smoothLen, 6));
        lapViscosityCoef = particleMass * viscosity * 45 / (Mathf.PI * Mathf.Pow(smoothLen, 6));
    }

    /// <summary>
    /// Estimates the PCISPH pressure scaling over a prototype neighborhood: a 3×3×3 lattice with
    /// spacing 0.4h around one particle. It sets correctionBeta = 2·dt²·m²/ρ0² as a side effect and
    /// returns 1 / (beta·(Σ|∇W|² + |Σ∇W|²)). The centre point is skipped by the 1e-5 test. The
    /// corner offsets reach only √3·0.4h ≈ 0.69h, so all 26 neighbors contribute. Because the
    /// lattice is symmetric, Σ∇W cancels to zero apart from rounding.
    /// </summary>
    public float StartSimulationPCIConstant()
    {
        Vector3 sumGradW = Vector3.zero;
        float sumDotGradW = 0f;

        correctionBeta = 2 * deltaTime * deltaTime * particleMass * particleMass / (restDensity * restDensity);

        for (int z = -1; z < 2; z++)
        {
            for (int y = -1; y < 2; y++)
            {
                for (int x = -1; x < 2; x++)
                {
                    Vector3 gradW;
                    Vector3 offset = new Vector3(x, y, z) * 0.4f * smoothLen;
                    float norm = offset.magnitude;
                    if (norm >= 1e-5f && norm <= smoothLen)
                    {
                        // Spiky kernel gradient, -45/(πh⁶)·(h−r)² along the unit offset. It points
                        // from the neighbor toward the centre.
                        gradW = -45f / (Mathf.PI * Mathf.Pow(smoothLen, 6f)) * Mathf.Pow(smoothLen - norm, 2f) * (offset / norm);
                    }
                    else
                    {
                        gradW = Vector3.zero;
                    }
                    
                    sumGradW += gradW;
                    sumDotGradW += gradW.sqrMagnitude;
                }
            }
        }

        return -1 / (correctionBeta * (-sumDotGradW - sumGradW.sqrMagnitude));
    }

    /// <summary>
    /// Every buffer holds one element per particle except the offsets table, which has one element
    /// per bucket.
    /// </summary>
    void StartSimulationBuffers()
    {
        bufParticlesPosition = new ComputeBuffer(numParticles, SIZEOF_POSITION);
        bufParticlesVelocity = new ComputeBuffer(numParticles, SIZEOF_VELOCITY);
        bufSortedParticlesPosition = new ComputeBuffer(numParticles, SIZEOF_POSITION);
        bufSortedParticlesVelocity = new ComputeBuffer(numParticles, SIZEOF_VELOCITY);
        bufParticlesDensity = new ComputeBuffer(numParticles, SIZEOF_DENSITY);
        bufParticlesPredictedDensity = new ComputeBuffer(numParticles, SIZEOF_DENSITY);
        bufParticlesPressure = new ComputeBuffer(numParticles, SIZEOF_PRESSURE);
        bufParticlesViscosityForces = new ComputeBuffer(numParticles, SIZEOF_VISCOSITY_FORCES);
        bufParticlesPressureForces = new ComputeBuffer(numParticles, SIZEOF_PRESSURE_FORCES);
        bufGridBuckets = new ComputeBuffer(numParticles, SIZEOF_BUCKET);
        bufGridSortedBuckets = new ComputeBuffer(numParticles, SIZEOF_BUCKET);
        bufGridOffsets = new ComputeBuffer(numBuckets, SIZEOF_OFFSETS);
    }

    void StartSimulationShaders()
    {
        csSPHSimulation = (ComputeShader) Resources.Load("GpuSPH/GpuPCISPH", typeof(ComputeShader));
        kBuildGrid = csSPHSimulation.FindKernel("Kernel_BuildGrid");
        kClearOffsets = csSPHSimulation.FindKernel("Kernel_ClearOffsets");
        kBuildOffsets = csSPHSimulation.FindKernel("Kernel_BuildOffsets");
        kRearrangeParticles = csSPHSimulation.FindKernel("Kernel_RearrangeParticles");
        kComputeDensities = csSPHSimulation.FindKernel("Kernel_ComputeDensities");
        kPredictAndCorrectDensities = csSPHSimulation.FindKernel("Kernel_PredictAndCorrectDensities");
        kComputeViscosityForces = csSPHSimulation.FindKernel("Kernel_ComputeViscosityForces");
        kPredictPressureForces = csSPHSimulation.FindKernel("Kernel_PredictPressureForces");
        kIntegrate = csSPHSimulation.FindKernel("Kernel_Integrate");
    }

    /// <summary>
    /// Fills a lattice of numSide³ slots centred on testCaseCubeCenter. For 65536 particles,
    /// numSide = ceil(40.3) = 41 and the spacing is 0.1/41. x and y run from -20 to 20, but z stops
    /// at 18 (65536/1681 ≈ 38.98), so the top layers are partly filled. Only position and velocity
    /// are uploaded; the other buffers are rebuilt each frame.
    /// </summary>
    void StartSimulationTestCase()
    {
        Vector3[] positions = new Vector3[numParticles];
        Vector3[] velocities = new Vector3[numParticles];
        int numSide = Mathf.CeilToInt(Mathf.Pow(numParticles, 1f/3));
        float side = kernelCubeSize / numSide;
        for (int i = 0; i < numParticles; i++)
        {
            // Integer arithmetic before the float conversion. The first particle, i = 0, lands at
            // (-20, -20, -20)·side.
            float x = i % numSide - numSide / 2;
            float y = (i / numSide) % numSide - numSide / 2;
            float z = i / (numSide * numSide) - numSide / 2;
            positions[i] = testCaseCubeCenter + new Vector3(x, y, z) * side;
            velocities[i] = Vector3.zero;
        }
        
        bufParticlesPosition.SetData(positions);
        bufParticlesVelocity.SetData(velocities);
    }

    /// <summary>
    /// Sent every frame because the domain wall moves and the public fields can change in the
    /// inspector between frames.
    /// </summary>
    void UpdateSimulationConstants()
    {
        csSPHSimulation.SetInt("g_numParticles", numParticles);
        csSPHSimulation.SetFloat("g_deltaTime", deltaTime);
        csSPHSimulation.SetFloat("g_smoothLen", smoothLen);
        csSPHSimulation.SetFloat("g_correctionDelta", correctionDelta);
        csSPHSimulation.SetFloat("g_restDensity", restDensity);
        csSPHSimulation.SetFloat("g_densityCoef", densityCoef);
        csSPHSimulation.SetFloat("g_gradPressureCoef", gradPressureCoef);
        csSPHSimulation.SetFloat("g_lapViscosityCoef", lapViscosityCoef);
        csSPHSimulation.SetFloat("g_wallStiffness", wallStiffness);
        csSPHSimulation.SetVector("g_gravity", gravity);
        csSPHSimulation.SetFloats("g_domain", domain);
        csSPHSimulation.SetFloat("g_cellSize", cellSize);
        csSPHSimulation.SetInt("g_numBuckets", numBuckets);
        csSPHSimulation.SetFloat("g_scale", renderScale);
    }

    void DisposeSimulation()
    {
        // Null checks let this run even if OnEnable never allocated. Clearing the fields afterwards
        // keeps a second call harmless.
        if (bufParticlesPosition != null) bufParticlesPosition.Dispose();
        if (bufParticlesVelocity != null) bufParticlesVelocity.Dispose();
        if (bufSortedParticlesPosition != null) bufSortedParticlesPosition.Dispose();
        if (bufSortedParticlesVelocity != null) bufSortedParticlesVelocity.Dispose();
        if (bufParticlesDensity != null) bufParticlesDensity.Dispose();
        if (bufParticlesPredictedDensity != null) bufParticlesPredictedDensity.Dispose();
        if (bufParticlesPressure != null) bufParticlesPressure.Dispose();
        if (bufParticlesViscosityForces != null) bufParticlesViscosityForces.Dispose();
        if (bufParticlesPressureForces != null) bufParticlesPressureForces.Dispose();
        if (bufGridBuckets != null) bufGridBuckets.Dispose();
        if (bufGridSortedBuckets != null) bufGridSortedBuckets.Dispose();
        if (bufGridOffsets != null) bufGridOffsets.Dispose();
        
        bufParticlesPosition = null;
        bufParticlesVelocity = null;
        bufSortedParticlesPosition = null;
        bufSortedParticlesVelocity = null;
        bufParticlesDensity = null;
        bufParticlesPredictedDensity = null;
        bufParticlesPressure = null;
        bufParticlesViscosityForces = null;
        bufParticlesPressureForces = null;
        bufGridBuckets = null;
        bufGridSortedBuckets = null;
        bufGridOffsets = null;
    }
    
    /// <summary>
    /// Stage numbers follow the dispatch order in Update. Stages 6 and 9 share one binding set
    /// because both run kIntegrate.
    /// </summary>
    void BindSimulationBuffers(int stage)
    {
        switch (stage)
        {
            case 0:
                csSPHSimulation.SetBuffer(kBuildGrid, "ParticlesPositionRO", bufParticlesPosition);
                csSPHSimulation.SetBuffer(kBuildGrid, "GridRW", bufGridBuckets);
                break;
            case 1:
                csSPHSimulation.SetBuffer(kClearOffsets, "GridOffsetsRW", bufGridOffsets);
                break;
            case 2:
                csSPHSimulation.SetBuffer(kBuildOffsets, "GridRO", bufGridSortedBuckets);
                csSPHSimulation.SetBuffer(kBuildOffsets, "GridOffsetsRW", bufGridOffsets);
                break;
            // The reorder pass copies from the unsorted buffers into the sorted pair in the order
            // given by the sorted grid. It also binds pressure and pressure force for writing.
            case 3:
                csSPHSimulation.SetBuffer(kRearrangeParticles, "GridRO", bufGridSortedBuckets);
                csSPHSimulation.SetBuffer(kRearrangeParticles, "ParticlesPositionRO", bufParticlesPosition);
                csSPHSimulation.SetBuffer(kRearrangeParticles, "ParticlesVelocityRO", bufParticlesVelocity);
                csSPHSimulation.SetBuffer(kRearrangeParticles, "ParticlesPositionRW", bufSortedParticlesPosition);
                csSPHSimulation.SetBuffer(kRearrangeParticles, "ParticlesVelocityRW", bufSortedParticlesVelocity);
                csSPHSimulation.SetBuffer(kRearrangeParticles, "ParticlesPressureRW", bufParticlesPressure);
                csSPHSimulation.SetBuffer(kRearrangeParticles, "ParticlesPressureForcesRW", bufParticlesPressureForces);
                break;
            case 4:
                csSPHSimulation.SetBuffer(kComputeDensities, "ParticlesPositionRO", bufSortedParticlesPosition);
                csSPHSimulation.SetBuffer(kComputeDensities, "ParticlesDensityRW", bufParticlesDensity);
                csSPHSimulation.SetBuffer(kComputeDensities, "GridOffsetsRO", bufGridOffsets);
                break;
            case 5:
                csSPHSimulation.SetBuffer(kComputeViscosityForces, "ParticlesPositionRO", bufSortedParticlesPosition);
                csSPHSimulation.SetBuffer(kComputeViscosityForces, "ParticlesVelocityRO", bufSortedParticlesVelocity);
                csSPHSimulation.SetBuffer(kComputeViscosityForces, "ParticlesDensityRO", bufParticlesDensity);
                csSPHSimulation.SetBuffer(kComputeViscosityForces, "GridOffsetsRO", bufGridOffsets);
                csSPHSimulation.SetBuffer(kComputeViscosityForces, "ParticlesViscosityForcesRW", bufParticlesViscosityForces);
                break;
            case 6:
            case 9:
                csSPHSimulation.SetBuffer(kIntegrate, "ParticlesPositionRO", bufSortedParticlesPosition);
                csSPHSimulation.SetBuffer(kIntegrate, "ParticlesVelocityRO", bufSortedParticlesVelocity);
                csSPHSimulation.SetBuffer(kIntegrate, "ParticlesDensityRO", bufParticlesDensity);
                csSPHSimulation.SetBuffer(kIntegrate, "ParticlesViscosityForcesRO", bufParticlesViscosityForces);
                csSPHSimulation.SetBuffer(kIntegrate, "ParticlesPressureForcesRO", bufParticlesPressureForces);
                csSPHSimulation.SetBuffer(kIntegrate, "ParticlesPositionRW", bufParticlesPosition);
                csSPHSimulation.SetBuffer(kIntegrate, "ParticlesVelocityRW", bufParticlesVelocity);
                break;
            // Here the main position buffer, which the integrate pass of stage 6 has just written,
            // is read as the predicted position. The sorted buffer still holds the start-of-frame
            // positions.
            case 7:
                csSPHSimulation.SetBuffer(kPredictAndCorrectDensities, "ParticlesPositionRO", bufSortedParticlesPosition);
                csSPHSimulation.SetBuffer(kPredictAndCorrectDensities, "ParticlesPredictedPositionRO", bufParticlesPosition);
                csSPHSimulation.SetBuffer(kPredictAndCorrectDensities, "ParticlesPredictedDensityRW", bufParticlesPredictedDensity);
                csSPHSimulation.SetBuffer(kPredictAndCorrectDensities, "ParticlesPressureRW", bufParticlesPressure);
                csSPHSimulation.SetBuffer(kPredictAndCorrectDensities, "GridOffsetsRO", bufGridOffsets);
                break;
            case 8:
                csSPHSimulation.SetBuffer(kPredictPressureForces, "ParticlesPositionRO", bufSortedParticlesPosition);
                csSPHSimulation.SetBuffer(kPredictPressureForces, "ParticlesPredictedDensityRO", bufParticlesPredictedDensity);
                csSPHSimulation.SetBuffer(kPredictPressureForces, "ParticlesPressureRO", bufParticlesPressure);
                csSPHSimulation.SetBuffer(kPredictPressureForces, "GridOffsetsRO", bufGridOffsets);
                csSPHSimulation.SetBuffer(kPredictPressureForces, "ParticlesPressureForcesRW", bufParticlesPressureForces);
                break;
        }
    }

    /// <summary>
    /// simulationTime advances by the fixed deltaTime once per rendered frame, whatever real time
    /// has passed.
    /// </summary>
    void Update()
    {
        float time = Time.time;
        updateTime = (time - lastUpdateTime);
        lastUpdateTime = time;

        simulationTime += deltaTime;
        
        // Must run before UpdateSimulationConstants so the shader receives this frame's wall
        // position.
        UpdateDomain();
        UpdateSimulationConstants();

        // Build hash grid:
        BindSimulationBuffers(0);
        csSPHSimulation.Dispatch(kBuildGrid, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);
        
        // Sort hash grid:
        GpuSort.BitonicSort64(bufGridBuckets, bufGridSortedBuckets, false);
        
        // Build grid offsets:
        BindSimulationBuffers(1);
        // Offsets are cleared across all buckets before being rebuilt from the sorted particle
        // entries.
        csSPHSimulation.Dispatch(kClearOffsets, numBuckets / SIMULATION_BLOCK_SIZE, 1, 1);
        BindSimulationBuffers(2);
        csSPHSimulation.Dispatch(kBuildOffsets, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);
        
        // Rearrange particles:
        BindSimulationBuffers(3);
        csSPHSimulation.Dispatch(kRearrangeParticles, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);
        
        // Compute densities:
        BindSimulationBuffers(4);
        csSPHSimulation.Dispatch(kComputeDensities, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);

        // Compute viscosity forces:
        BindSimulationBuffers(5);
        // Reads the densities computed by the previous dispatch, so these two stages cannot swap.
        csSPHSimulation.Dispatch(kComputeViscosityForces, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);

        // Compute pressure forces iteratively:
        for (int i = 0; i < pciIterations; i++)
        {
            // Partial integrate:
            BindSimulationBuffers(6);
            // Each pass integrates from the sorted start-of-frame state using the current pressure
            // forces. Predictions are therefore recomputed on every iteration rather than
            // accumulated.
            csSPHSimulation.Dispatch(kIntegrate, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);
            
            // Predict and correct:
            BindSimulationBuffers(7);
            csSPHSimulation.Dispatch(kPredictAndCorrectDensities, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);

            // Predict pressure forces:
            BindSimulationBuffers(8);
            csSPHSimulation.Dispatch(kPredictPressureForces, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);
        }

        // Integrate:
        BindSimulationBuffers(9);
        // Writes the final state into the main buffers, which the next frame's grid build and the
        // renderer both read.
        csSPHSimulation.Dispatch(kIntegrate, numParticles / SIMULATION_BLOCK_SIZE, 1, 1);
    }

    void UpdateDomain()
    {
        // As read by ComputeDomainMinMax, this distance moves the low-x face between -0.20 and
        // -0.30. With a period of 2π/12.5 ≈ 0.50 simulation seconds, that is about 100 frames at
        // the default deltaTime.
        domain[3] = 0.25f + 0.05f * Mathf.Cos(simulationTime * 12.5f);
    }

    /// <summary>
    /// Midpoint of the box found by ComputeDomainMinMax.
    /// </summary>
    Vector3 ComputeDomainCenter()
    {
        ComputeDomainMinMax(out var min, out var max);
        return (min + max) * 0.5f;
    }

    /// <summary>
    /// Edge lengths of the same box.
    /// </summary>
    Vector3 ComputeDomainSize()
    {
        ComputeDomainMinMax(out var min, out var max);
        return max - min;
    }

    /// <summary>
    /// The box starts at zero, so it always contains the origin. With the defaults and domain[3] =
    /// 0.25, it spans from (-0.25, -0.5, -0.5) to (0.5, 0.5, 0.5).
    /// </summary>
    void ComputeDomainMinMax(out Vector3 min, out Vector3 max)
    {
        min = Vector3.zero;            
        max = Vector3.zero;            
        for (int j = 0; j < domain.Length; j+=4)
        {
            Vector3 v = new Vector3(domain[j + 0], domain[j + 1], domain[j + 2]) * -domain[j + 3];
            min = Vector3.Min(min, v);
            max = Vector3.Max(max, v);
        }
    }

    void StartRender()
    {
        StartRenderBuffers();
    }

    void StartRenderBuffers()
    {
        // Indirect draw arguments: vertices per instance, instance count, start vertex and start
        // instance. This draws numParticles points once.
        bufRenderDrawArgs = new ComputeBuffer(1, 4 * SIZEOF_UINT, ComputeBufferType.IndirectArguments);
        bufRenderDrawArgs.SetData(new[] { numParticles, 1, 0, 0 });
    }

    void DisposeRender()
    {
        if (bufRenderDrawArgs != null) bufRenderDrawArgs.Dispose();
        
        bufRenderDrawArgs = null;
    }

    void BindRenderBuffers()
    {
        matParticleRenderer.SetBuffer("ParticlesPositionRO", bufParticlesPosition);
        matParticleRenderer.SetBuffer("ParticlesDensityRO", bufParticlesDensity);
        // Activates pass 0 for the procedural draw that follows.
        matParticleRenderer.SetPass(0);
    }
    
    void UpdateRenderConstants()
    {
        // Point size is the smoothing length divided by renderRadius.
        matParticleRenderer.SetFloat("_Size", smoothLen / renderRadius);
        matParticleRenderer.SetFloat("_Scale", renderScale);
    }

    /// <summary>
    /// The simulation box, scaled by renderScale, is drawn as a wire cube in the editor.
    /// </summary>
    void OnDrawGizmos()
    {
        ComputeDomainMinMax(out var min, out var max);
        min *= renderScale;
        max *= renderScale;

        Gizmos.DrawWireCube((min + max) * 0.5f, max - min);
    }

    /// <summary>
    /// Constants and buffers are bound before the draw, which reads positions that the GPU writes
    /// in Update.
    /// </summary>
    void OnRenderObject()
    {
        UpdateRenderConstants();
        BindRenderBuffers();
        Graphics.DrawProceduralIndirect(MeshTopology.Points, bufRenderDrawArgs, 0);
    }
    
    /// <summary>
    /// Smallest power of two not below n: 5 gives 8, and 8 stays 8. Any n of 1 or less returns 1.
    /// </summary>
    int NextPowerOfTwo(int n)
    {
        int p = 1;
        while (p < n)
        {
            p <<= 1;
        }

        return p;
    }

    /// <summary>
    /// Smallest prime not below n, found by trial division. Inputs from 0 to 2 return 2, and
    /// negative inputs return 0.
    /// </summary>
    int NextPrime(int n)
    {
        if (n > 2)
        {
            int i;
            
            n--;
            while (true)
            {
                n++;
                // Tests divisors from 2 while i² ≤ n. The loop stops early on a divisor, so the
                // check below passes only when no divisor was found. Starting from 8: 8 and 10
                // stop at i = 2, 9 stops at i = 3, and 11 runs to i = 4 (16 > 11), so 11 is
                // returned.
                i = 2;
                while (((n % i) > 0) && ((i * i) <= n)) i++;
                if ((i * i) > n) break;
            }
            
            return n;
        }
        else if (n < 0)
        {
            return 0;
        }
        else
        {
            return 2;
        }
    }
}
