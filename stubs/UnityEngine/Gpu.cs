// Stands in for the GPU that Unity's engine drives: one Vulkan 1.2 compute queue on the first device
// the loader offers (Mesa's lavapipe on machines without a GPU), through Silk.NET.Vulkan.
using System;
using Silk.NET.Vulkan;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace UnityEngine {

    internal static unsafe class Gpu {
        public static readonly Vk vk = Vk.GetApi();
        public static readonly Device device;
        static readonly PhysicalDevice physicalDevice;
        static readonly Queue queue;
        static readonly CommandBuffer commands;
        static readonly Fence fence;

        static Gpu() {
            ApplicationInfo appInfo = new ApplicationInfo { SType = StructureType.ApplicationInfo, ApiVersion = Vk.Version12 };
            InstanceCreateInfo instanceInfo = new InstanceCreateInfo { SType = StructureType.InstanceCreateInfo, PApplicationInfo = &appInfo };
            Check(vk.CreateInstance(&instanceInfo, null, out Instance instance), "vkCreateInstance");

            uint count = 0;
            vk.EnumeratePhysicalDevices(instance, &count, null);
            if (count == 0) throw new InvalidOperationException("No Vulkan device: install mesa-vulkan-drivers and libvulkan1.");
            PhysicalDevice* devices = stackalloc PhysicalDevice[(int)count];
            vk.EnumeratePhysicalDevices(instance, &count, devices);
            physicalDevice = devices[0];

            uint family = 0;
            vk.GetPhysicalDeviceQueueFamilyProperties(physicalDevice, &count, null);
            QueueFamilyProperties* families = stackalloc QueueFamilyProperties[(int)count];
            vk.GetPhysicalDeviceQueueFamilyProperties(physicalDevice, &count, families);
            while ((families[family].QueueFlags & QueueFlags.ComputeBit) == 0) family++;

            float priority = 1.0f;
            DeviceQueueCreateInfo queueInfo = new DeviceQueueCreateInfo {
                SType = StructureType.DeviceQueueCreateInfo, QueueFamilyIndex = family, QueueCount = 1, PQueuePriorities = &priority
            };
            // Buffers of float3 keep a 12-byte stride, as on D3D, which needs the scalar layout.
            PhysicalDeviceVulkan12Features features12 = new PhysicalDeviceVulkan12Features {
                SType = StructureType.PhysicalDeviceVulkan12Features, ScalarBlockLayout = true
            };
            DeviceCreateInfo deviceInfo = new DeviceCreateInfo {
                SType = StructureType.DeviceCreateInfo, PNext = &features12, QueueCreateInfoCount = 1, PQueueCreateInfos = &queueInfo
            };
            Check(vk.CreateDevice(physicalDevice, &deviceInfo, null, out device), "vkCreateDevice");
            vk.GetDeviceQueue(device, family, 0, out queue);

            CommandPoolCreateInfo poolInfo = new CommandPoolCreateInfo {
                SType = StructureType.CommandPoolCreateInfo, Flags = CommandPoolCreateFlags.ResetCommandBufferBit, QueueFamilyIndex = family
            };
            Check(vk.CreateCommandPool(device, &poolInfo, null, out CommandPool pool), "vkCreateCommandPool");
            CommandBufferAllocateInfo allocateInfo = new CommandBufferAllocateInfo {
                SType = StructureType.CommandBufferAllocateInfo, CommandPool = pool, Level = CommandBufferLevel.Primary, CommandBufferCount = 1
            };
            Check(vk.AllocateCommandBuffers(device, &allocateInfo, out commands), "vkAllocateCommandBuffers");
            FenceCreateInfo fenceInfo = new FenceCreateInfo { SType = StructureType.FenceCreateInfo };
            Check(vk.CreateFence(device, &fenceInfo, null, out fence), "vkCreateFence");
        }

        public static void Check(Result result, string call) {
            if (result != Result.Success) throw new InvalidOperationException(call + " failed: " + result);
        }

        /// <summary>
        /// A host-visible, coherent buffer of size bytes, zeroed (fresh memory is not) and mapped for
        /// as long as it lives.
        /// </summary>
        public static byte* CreateBuffer(ulong size, BufferUsageFlags usage, out Buffer buffer, out DeviceMemory memory) {
            BufferCreateInfo bufferInfo = new BufferCreateInfo {
                SType = StructureType.BufferCreateInfo, Size = size, Usage = usage, SharingMode = SharingMode.Exclusive
            };
            Check(vk.CreateBuffer(device, &bufferInfo, null, out buffer), "vkCreateBuffer");
            vk.GetBufferMemoryRequirements(device, buffer, out MemoryRequirements requirements);
            vk.GetPhysicalDeviceMemoryProperties(physicalDevice, out PhysicalDeviceMemoryProperties properties);
            MemoryPropertyFlags wanted = MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit;
            uint type = 0;
            while ((requirements.MemoryTypeBits & (1u << (int)type)) == 0 || (properties.MemoryTypes[(int)type].PropertyFlags & wanted) != wanted) type++;
            MemoryAllocateInfo memoryInfo = new MemoryAllocateInfo {
                SType = StructureType.MemoryAllocateInfo, AllocationSize = requirements.Size, MemoryTypeIndex = type
            };
            Check(vk.AllocateMemory(device, &memoryInfo, null, out memory), "vkAllocateMemory");
            Check(vk.BindBufferMemory(device, buffer, memory, 0), "vkBindBufferMemory");
            void* mapped;
            Check(vk.MapMemory(device, memory, 0, size, 0, &mapped), "vkMapMemory");
            new Span<byte>(mapped, (int)size).Clear();
            return (byte*)mapped;
        }

        public static void DestroyBuffer(Buffer buffer, DeviceMemory memory) {
            vk.DestroyBuffer(device, buffer, null);
            vk.FreeMemory(device, memory, null);
        }

        /// <summary>
        /// Runs one dispatch and waits for it, so each dispatch finishes before the next begins.
        /// </summary>
        public static void Dispatch(Pipeline pipeline, PipelineLayout layout, DescriptorSet set, uint x, uint y, uint z) {
            CommandBufferBeginInfo beginInfo = new CommandBufferBeginInfo {
                SType = StructureType.CommandBufferBeginInfo, Flags = CommandBufferUsageFlags.OneTimeSubmitBit
            };
            Check(vk.BeginCommandBuffer(commands, &beginInfo), "vkBeginCommandBuffer");
            vk.CmdBindPipeline(commands, PipelineBindPoint.Compute, pipeline);
            vk.CmdBindDescriptorSets(commands, PipelineBindPoint.Compute, layout, 0, 1, &set, 0, null);
            vk.CmdDispatch(commands, x, y, z);
            Check(vk.EndCommandBuffer(commands), "vkEndCommandBuffer");
            CommandBuffer submitted = commands;
            Fence done = fence;
            SubmitInfo submitInfo = new SubmitInfo { SType = StructureType.SubmitInfo, CommandBufferCount = 1, PCommandBuffers = &submitted };
            Check(vk.QueueSubmit(queue, 1, &submitInfo, done), "vkQueueSubmit");
            // Unity's Dispatch only queues the work and returns at once, but this stub waits on
            // the fence, so a later GetData reads finished results straight from the mapped
            // memory.
            Check(vk.WaitForFences(device, 1, &done, true, ulong.MaxValue), "vkWaitForFences");
            Check(vk.ResetFences(device, 1, &done), "vkResetFences");
        }
    }
}
