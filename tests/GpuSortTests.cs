/*
 * Sorts 4096 pairs on the GPU in both directions and compares them as 64-bit keys with a sort done
 * on the CPU, then checks that the input buffer still holds its original entries.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

// The GPU queue and the stand-in's static state are shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GpuSortTests
{
    [Fact]
    public void BitonicSort64SortsAs64BitKeysAndLeavesInputAsItWas()
    {
        // The fixed seed makes the entries, and so any failure, the same on every run.
        Random random = new Random(7);
        uint2[] entries = new uint2[4096];
        for (int i = 0; i < entries.Length; i++)
        {
            // Few buckets, so that many entries share the high word.
            entries[i] = new uint2 { x = (uint) random.Next(64) * 0x01000001u, y = (uint) random.Next() };
        }
        ulong[] expected = entries.Select(Key).OrderBy(k => k).ToArray();

        using ComputeBuffer input = new ComputeBuffer(entries.Length, 8);
        using ComputeBuffer output = new ComputeBuffer(entries.Length, 8);
        input.SetData(entries);

        GpuSort.BitonicSort64(input, output, false);
        Assert.Equal(expected, Program.Read<uint2>(output).Select(Key));
        // With true, the same entries must come out in descending order.
        GpuSort.BitonicSort64(input, output, true);
        Assert.Equal(expected.Reverse(), Program.Read<uint2>(output).Select(Key));
        Assert.Equal(entries.Select(Key), Program.Read<uint2>(input).Select(Key));
    }

    static ulong Key(uint2 entry)
    {
        // x is the high word and y the low word, so entries that share x are ordered by y.
        return (ulong) entry.x << 32 | entry.y;
    }
}
