using UnityEngine;

/// <summary>
/// Sorts grid entries (two uints, x the high word) as 64-bit keys with a bitonic network on the GPU.
/// The count must be a power of two of at least SORT_BLOCK_SIZE.
/// </summary>
public static class GpuSort
{
    const int SORT_BLOCK_SIZE = 512;

    static ComputeShader csSort;
    static int kCopy;
    static int kBitonicStep;

    /// <summary>
    /// Writes the entries of input into output in ascending order, or descending, leaving input as
    /// it was.
    /// </summary>
    public static void BitonicSort64(ComputeBuffer input, ComputeBuffer output, bool descending)
    {
        if (csSort == null)
        {
            csSort = (ComputeShader) Resources.Load("GpuSPH/GpuSort", typeof(ComputeShader));
            kCopy = csSort.FindKernel("Kernel_Copy");
            kBitonicStep = csSort.FindKernel("Kernel_BitonicStep");
        }
        int count = input.count;

        csSort.SetBuffer(kCopy, "DataRO", input);
        csSort.SetBuffer(kCopy, "DataRW", output);
        csSort.Dispatch(kCopy, count / SORT_BLOCK_SIZE, 1, 1);

        // Each block of k entries is merged by steps comparing entries j apart, k and j halving down.
        csSort.SetInt("g_descending", descending ? 1 : 0);
        csSort.SetBuffer(kBitonicStep, "DataRW", output);
        for (int k = 2; k <= count; k <<= 1)
        {
            for (int j = k >> 1; j > 0; j >>= 1)
            {
                csSort.SetInt("g_k", k);
                csSort.SetInt("g_j", j);
                csSort.Dispatch(kBitonicStep, count / SORT_BLOCK_SIZE, 1, 1);
            }
        }
    }
}
