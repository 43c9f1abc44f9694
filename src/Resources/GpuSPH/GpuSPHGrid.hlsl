// The hashed grid that all three simulations share. A grid entry is uint2(bucket, particle index),
// sorted as a 64-bit key; the bucket hashes the particle's integer cell, the cell size being the
// smoothing length. Offsets hold, for each bucket, uint2(first, one past last) into the sorted grid.
// A shader whose grid buffers have other names defines GridRW, GridRO, GridOffsetsRW and
// GridOffsetsRO to them before including this file.

#define SIMULATION_BLOCK_SIZE 512

RWStructuredBuffer<uint2> GridRW;
StructuredBuffer<uint2> GridRO;
RWStructuredBuffer<uint2> GridOffsetsRW;
StructuredBuffer<uint2> GridOffsetsRO;

uint GridBucket(int3 cell, uint numBuckets)
{
    uint3 c = asuint(cell);
    return ((c.x * 73856093) ^ (c.y * 19349663) ^ (c.z * 83492791)) % numBuckets;
}

int3 GridCell(float3 position, float cellSize)
{
    return (int3)floor(position / cellSize);
}

// The distinct buckets of the 27 cells around the position's cell; returns how many there are.
uint NeighbourBuckets(float3 position, float cellSize, uint numBuckets, out uint buckets[27])
{
    int3 cell = GridCell(position, cellSize);
    uint count = 0;
    for (int n = 0; n < 27; n++)
    {
        uint bucket = GridBucket(cell + int3(n % 3, n / 3 % 3, n / 9) - 1, numBuckets);
        bool seen = false;
        for (uint k = 0; k < count; k++) seen = seen || buckets[k] == bucket;
        if (!seen) buckets[count++] = bucket;
    }
    return count;
}

// Runs the statement that follows for each sorted particle index j in the buckets around position.
// Particles of other cells hashed to the same buckets come too: the caller checks the distance.
#define FOR_EACH_NEIGHBOUR(j, position, cellSize, numBuckets) \
    uint neighbourBuckets[27]; \
    uint numNeighbourBuckets = NeighbourBuckets(position, cellSize, numBuckets, neighbourBuckets); \
    for (uint b = 0; b < numNeighbourBuckets; b++) \
        for (uint j = GridOffsetsRO[neighbourBuckets[b]].x; j < GridOffsetsRO[neighbourBuckets[b]].y; j++)

void BuildGrid(uint i, float3 position, float cellSize, uint numBuckets)
{
    GridRW[i] = uint2(GridBucket(GridCell(position, cellSize), numBuckets), i);
}

void ClearOffsets(uint i)
{
    GridOffsetsRW[i] = uint2(0, 0);
}

void BuildOffsets(uint i, uint numParticles)
{
    uint bucket = GridRO[i].x;
    if (i == 0 || GridRO[i - 1].x != bucket) GridOffsetsRW[bucket].x = i;
    if (i == numParticles - 1 || GridRO[i + 1].x != bucket) GridOffsetsRW[bucket].y = i + 1;
}

// (h^2 - r^2)^3 inside the smoothing length, 0 outside: the poly6 kernel less its coefficient.
float Poly6(float r2, float h2)
{
    float d = max(h2 - r2, 0);
    return d * d * d;
}
