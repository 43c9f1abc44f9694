// Stands in for Unity's ComputeShader: each #pragma kernel of the .compute file is compiled by
// glslangValidator to SPIR-V and run on the Vulkan device of Gpu. Constants and buffers are found
// by name through glslang's reflection, so a constant or buffer that a kernel doesn't use is
// ignored, as in Unity.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Silk.NET.Vulkan;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace UnityEngine {

    public unsafe class ComputeShader {

        class Kernel {
            public string name;
            public readonly Dictionary<string, uint> bindings = new Dictionary<string, uint>();
            public readonly Dictionary<string, int> offsets = new Dictionary<string, int>();
            public readonly Dictionary<string, ComputeBuffer> bound = new Dictionary<string, ComputeBuffer>();
            public uint globalsBinding;
            public byte* globalsData;
            public PipelineLayout layout;
            public Pipeline pipeline;
            public DescriptorSet set;
        }

        static readonly Regex pragma = new Regex(@"^\s*#pragma\s+kernel\s+(\w+)");
        static readonly Regex reflection = new Regex(@"^(\S+): offset (-?\d+), type \w+, size (\d+), index \d+, binding (-?\d+)");

        readonly List<Kernel> kernels = new List<Kernel>();
        readonly Dictionary<string, byte[]> constants = new Dictionary<string, byte[]>();

        internal ComputeShader(string file) {
            foreach (string line in File.ReadLines(file)) {
                Match match = pragma.Match(line);
                if (match.Success) kernels.Add(Compile(file, match.Groups[1].Value));
            }
        }

        public int FindKernel(string name) {
            int index = kernels.FindIndex(k => k.name == name);
            if (index < 0) throw new ArgumentException("Kernel " + name + " not found.");
            return index;
        }

        public void SetInt(string name, int val) { constants[name] = BitConverter.GetBytes(val); }
        public void SetFloat(string name, float val) { constants[name] = BitConverter.GetBytes(val); }
        /// <summary>
        /// This stub takes a Vector3 and writes three floats, whereas Unity's SetVector takes a
        /// Vector4 and writes four.
        /// </summary>
        public void SetVector(string name, Vector3 val) { SetFloats(name, val.x, val.y, val.z); }

        public void SetFloats(string name, params float[] values) {
            constants[name] = MemoryMarshal.AsBytes(values.AsSpan()).ToArray();
        }

        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) {
            kernels[kernelIndex].bound[name] = buffer;
        }

        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) {
            Kernel kernel = kernels[kernelIndex];
            foreach (KeyValuePair<string, int> offset in kernel.offsets) {
                if (constants.TryGetValue(offset.Key, out byte[] value)) value.CopyTo(new Span<byte>(kernel.globalsData + offset.Value, value.Length));
            }
            int count = kernel.bindings.Count;
            DescriptorBufferInfo* infos = stackalloc DescriptorBufferInfo[count];
            WriteDescriptorSet* writes = stackalloc WriteDescriptorSet[count];
            int i = 0;
            foreach (KeyValuePair<string, uint> binding in kernel.bindings) {
                if (!kernel.bound.TryGetValue(binding.Key, out ComputeBuffer buffer) || buffer.disposed) {
                    throw new InvalidOperationException("Kernel " + kernel.name + ": buffer " + binding.Key + " is not set.");
                }
                infos[i] = new DescriptorBufferInfo { Buffer = buffer.buffer, Offset = 0, Range = Vk.WholeSize };
                writes[i] = new WriteDescriptorSet {
                    SType = StructureType.WriteDescriptorSet, DstSet = kernel.set, DstBinding = binding.Value,
                    DescriptorCount = 1, DescriptorType = DescriptorType.StorageBuffer, PBufferInfo = &infos[i]
                };
                i++;
            }
            Gpu.vk.UpdateDescriptorSets(Gpu.device, (uint)count, writes, 0, null);
            Gpu.Dispatch(kernel.pipeline, kernel.layout, kernel.set, (uint)threadGroupsX, (uint)threadGroupsY, (uint)threadGroupsZ);
        }

        static Kernel Compile(string file, string name) {
            Kernel kernel = new Kernel { name = name };
            string spirvFile = Path.GetTempFileName();
            ProcessStartInfo start = new ProcessStartInfo("glslangValidator") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string arg in new[] { "-D", "-V", "-S", "comp", "-e", name, "--amb", "-q", "-o", spirvFile, file }) start.ArgumentList.Add(arg);
            string output;
            byte[] spirv;
            using (Process glslang = Process.Start(start)) {
                output = glslang.StandardOutput.ReadToEnd();
                glslang.WaitForExit();
                if (glslang.ExitCode != 0) throw new InvalidOperationException("glslangValidator failed on " + name + ":\n" + output);
                spirv = File.ReadAllBytes(spirvFile);
                File.Delete(spirvFile);
            }

            uint globalsSize = 0;
            bool blocks = false;
            foreach (string line in output.Split('\n')) {
                if (line.StartsWith("Uniform block reflection:")) blocks = true;
                if (line.StartsWith("Buffer variable reflection:")) blocks = false;
                Match match = reflection.Match(line);
                if (!match.Success || match.Groups[1].Value.Contains('.')) continue;
                if (!blocks) {
                    kernel.offsets[match.Groups[1].Value] = int.Parse(match.Groups[2].Value);
                } else if (match.Groups[1].Value == "$Global") {
                    kernel.globalsBinding = uint.Parse(match.Groups[4].Value);
                    globalsSize = uint.Parse(match.Groups[3].Value);
                } else {
                    kernel.bindings[match.Groups[1].Value] = uint.Parse(match.Groups[4].Value);
                }
            }
            FixFloat3Strides(MemoryMarshal.Cast<byte, uint>(spirv.AsSpan()));
            CreatePipeline(kernel, spirv, globalsSize);
            return kernel;
        }

        /// <summary>
        /// glslang gives runtime arrays of float3 a 16-byte stride; the C# buffers of Vector3 have 12.
        /// </summary>
        static void FixFloat3Strides(Span<uint> words) {
            HashSet<uint> vectors3 = new HashSet<uint>();
            HashSet<uint> arrays3 = new HashSet<uint>();
            for (int pass = 0; pass < 2; pass++) {
                for (int i = 5; i < words.Length; i += (int)(words[i] >> 16)) {
                    uint opcode = words[i] & 0xffff;
                    if (opcode == 23 && words[i + 3] == 3) vectors3.Add(words[i + 1]);
                    if (opcode == 29 && vectors3.Contains(words[i + 2])) arrays3.Add(words[i + 1]);
                    if (pass == 1 && opcode == 71 && words[i + 2] == 6 && arrays3.Contains(words[i + 1])) words[i + 3] = 12;
                }
            }
        }

        static void CreatePipeline(Kernel kernel, byte[] spirv, uint globalsSize) {
            Vk vk = Gpu.vk;
            Device device = Gpu.device;
            int count = kernel.bindings.Count + (globalsSize > 0 ? 1 : 0);
            DescriptorSetLayoutBinding* bindings = stackalloc DescriptorSetLayoutBinding[count];
            int i = 0;
            foreach (uint binding in kernel.bindings.Values) {
                bindings[i++] = new DescriptorSetLayoutBinding {
                    Binding = binding, DescriptorType = DescriptorType.StorageBuffer, DescriptorCount = 1, StageFlags = ShaderStageFlags.ComputeBit
                };
            }
            if (globalsSize > 0) {
                bindings[i] = new DescriptorSetLayoutBinding {
                    Binding = kernel.globalsBinding, DescriptorType = DescriptorType.UniformBuffer, DescriptorCount = 1, StageFlags = ShaderStageFlags.ComputeBit
                };
            }
            DescriptorSetLayoutCreateInfo setLayoutInfo = new DescriptorSetLayoutCreateInfo {
                SType = StructureType.DescriptorSetLayoutCreateInfo, BindingCount = (uint)count, PBindings = bindings
            };
            Gpu.Check(vk.CreateDescriptorSetLayout(device, &setLayoutInfo, null, out DescriptorSetLayout setLayout), "vkCreateDescriptorSetLayout");
            PipelineLayoutCreateInfo layoutInfo = new PipelineLayoutCreateInfo {
                SType = StructureType.PipelineLayoutCreateInfo, SetLayoutCount = 1, PSetLayouts = &setLayout
            };
            Gpu.Check(vk.CreatePipelineLayout(device, &layoutInfo, null, out kernel.layout), "vkCreatePipelineLayout");

            ShaderModule module;
            fixed (byte* code = spirv) {
                ShaderModuleCreateInfo moduleInfo = new ShaderModuleCreateInfo {
                    SType = StructureType.ShaderModuleCreateInfo, CodeSize = (nuint)spirv.Length, PCode = (uint*)code
                };
                Gpu.Check(vk.CreateShaderModule(device, &moduleInfo, null, out module), "vkCreateShaderModule");
            }
            IntPtr entry = Marshal.StringToHGlobalAnsi(kernel.name);
            ComputePipelineCreateInfo pipelineInfo = new ComputePipelineCreateInfo {
                SType = StructureType.ComputePipelineCreateInfo, Layout = kernel.layout,
                Stage = new PipelineShaderStageCreateInfo {
                    SType = StructureType.PipelineShaderStageCreateInfo, Stage = ShaderStageFlags.ComputeBit, Module = module, PName = (byte*)entry
                }
            };
            Gpu.Check(vk.CreateComputePipelines(device, default, 1, &pipelineInfo, null, out kernel.pipeline), "vkCreateComputePipelines");
            Marshal.FreeHGlobal(entry);

            DescriptorPoolSize* sizes = stackalloc DescriptorPoolSize[] {
                new DescriptorPoolSize { Type = DescriptorType.StorageBuffer, DescriptorCount = (uint)Math.Max(kernel.bindings.Count, 1) },
                new DescriptorPoolSize { Type = DescriptorType.UniformBuffer, DescriptorCount = 1 }
            };
            DescriptorPoolCreateInfo poolInfo = new DescriptorPoolCreateInfo {
                SType = StructureType.DescriptorPoolCreateInfo, MaxSets = 1, PoolSizeCount = 2, PPoolSizes = sizes
            };
            Gpu.Check(vk.CreateDescriptorPool(device, &poolInfo, null, out DescriptorPool pool), "vkCreateDescriptorPool");
            DescriptorSetAllocateInfo setInfo = new DescriptorSetAllocateInfo {
                SType = StructureType.DescriptorSetAllocateInfo, DescriptorPool = pool, DescriptorSetCount = 1, PSetLayouts = &setLayout
            };
            Gpu.Check(vk.AllocateDescriptorSets(device, &setInfo, out kernel.set), "vkAllocateDescriptorSets");

            if (globalsSize > 0) {
                kernel.globalsData = Gpu.CreateBuffer(globalsSize, BufferUsageFlags.UniformBufferBit, out Buffer globals, out _);
                DescriptorBufferInfo info = new DescriptorBufferInfo { Buffer = globals, Offset = 0, Range = Vk.WholeSize };
                WriteDescriptorSet write = new WriteDescriptorSet {
                    SType = StructureType.WriteDescriptorSet, DstSet = kernel.set, DstBinding = kernel.globalsBinding,
                    DescriptorCount = 1, DescriptorType = DescriptorType.UniformBuffer, PBufferInfo = &info
                };
                vk.UpdateDescriptorSets(device, 1, &write, 0, null);
            }
        }
    }
}
