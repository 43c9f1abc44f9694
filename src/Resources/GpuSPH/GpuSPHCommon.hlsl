// What GpuSPH.compute and GpuPCISPH.compute share: the constants and buffers that both components
// set, the grid kernels, the densities, the viscosity and the walls.
#include "GpuSPHGrid.hlsl"

uint g_numParticles;
float g_deltaTime;
float g_smoothLen;
float g_restDensity;
float g_densityCoef;
float g_gradPressureCoef;
float g_lapViscosityCoef;
float g_wallStiffness;
float3 g_gravity;
float4 g_domain[6];
float g_cellSize;
uint g_numBuckets;

StructuredBuffer<float3> ParticlesPositionRO;
RWStructuredBuffer<float3> ParticlesPositionRW;
StructuredBuffer<float3> ParticlesVelocityRO;
RWStructuredBuffer<float3> ParticlesVelocityRW;
StructuredBuffer<float> ParticlesDensityRO;
RWStructuredBuffer<float> ParticlesDensityRW;

[numthreads(SIMULATION_BLOCK_SIZE, 1, 1)]
void Kernel_BuildGrid(uint3 id : SV_DispatchThreadID)
{
    BuildGrid(id.x, ParticlesPositionRO[id.x], g_cellSize, g_numBuckets);
}

[numthreads(SIMULATION_BLOCK_SIZE, 1, 1)]
void Kernel_ClearOffsets(uint3 id : SV_DispatchThreadID)
{
    ClearOffsets(id.x);
}

[numthreads(SIMULATION_BLOCK_SIZE, 1, 1)]
void Kernel_BuildOffsets(uint3 id : SV_DispatchThreadID)
{
    BuildOffsets(id.x, g_numParticles);
}

[numthreads(SIMULATION_BLOCK_SIZE, 1, 1)]
void Kernel_ComputeDensities(uint3 id : SV_DispatchThreadID)
{
    uint i = id.x;
    float3 position = ParticlesPositionRO[i];
    float density = 0;
    FOR_EACH_NEIGHBOUR(j, position, g_cellSize, g_numBuckets)
    {
        float3 diff = ParticlesPositionRO[j] - position;
        density += Poly6(dot(diff, diff), g_smoothLen * g_smoothLen);
    }
    ParticlesDensityRW[i] = g_densityCoef * density;
}

// The viscosity acceleration of sorted particle i.
float3 Viscosity(uint i)
{
    float3 position = ParticlesPositionRO[i];
    float3 velocity = ParticlesVelocityRO[i];
    float3 acceleration = 0;
    FOR_EACH_NEIGHBOUR(j, position, g_cellSize, g_numBuckets)
    {
        float r = length(ParticlesPositionRO[j] - position);
        if (r > 0 && r < g_smoothLen)
        {
            acceleration += g_lapViscosityCoef / ParticlesDensityRO[j] * (g_smoothLen - r) * (ParticlesVelocityRO[j] - velocity);
        }
    }
    return acceleration / ParticlesDensityRO[i];
}

// The walls' penalty, pushing back along each plane's normal whatever lies outside it, and gravity.
float3 WallsAndGravity(float3 position)
{
    float3 acceleration = -g_gravity;
    for (uint k = 0; k < 6; k++)
    {
        acceleration += min(dot(float4(position, 1), g_domain[k]), 0) * -g_wallStiffness * g_domain[k].xyz;
    }
    return acceleration;
}
