// Stands in for Unity's ComputeBuffer: count elements of stride bytes in Vulkan memory that the
// host maps, so SetData and GetData copy whole arrays of structs in and out.
using System;
using System.Runtime.InteropServices;
using Silk.NET.Vulkan;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace UnityEngine {

    public unsafe class ComputeBuffer : IDisposable {
        internal Buffer buffer;
        DeviceMemory memory;
        byte* data;

        public int count { get; }
        public int stride { get; }

        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default) {
        }

        /// <summary>
        /// The type is ignored and every buffer gets both storage and indirect usage, whereas Unity
        /// chooses the kind of buffer from the type.
        /// </summary>
        public ComputeBuffer(int count, int stride, ComputeBufferType type) {
            // Unlike Unity, this stub does not reject a stride that is not a multiple of 4.
            this.count = count;
            this.stride = stride;
            data = Gpu.CreateBuffer((ulong)count * (ulong)stride, BufferUsageFlags.StorageBufferBit | BufferUsageFlags.IndirectBufferBit, out buffer, out memory);
        }

        public void SetData(Array data) {
            Copy(data, true);
        }

        public void GetData(Array data) {
            Copy(data, false);
        }

        void Copy(Array array, bool toBuffer) {
            if (data == null) throw new ObjectDisposedException(nameof(ComputeBuffer));
            long bytes = (long)array.Length * Marshal.SizeOf(array.GetType().GetElementType());
            if (bytes > (long)count * stride) throw new ArgumentException("The array is larger than the buffer.");
            GCHandle handle = GCHandle.Alloc(array, GCHandleType.Pinned);
            try {
                byte* pinned = (byte*)handle.AddrOfPinnedObject();
                if (toBuffer) System.Buffer.MemoryCopy(pinned, data, bytes, bytes);
                else System.Buffer.MemoryCopy(data, pinned, bytes, bytes);
            } finally {
                handle.Free();
            }
        }

        public void Dispose() {
            if (data == null) return;
            Gpu.DestroyBuffer(buffer, memory);
            data = null;
        }

        internal bool disposed { get { return data == null; } }
    }
}
