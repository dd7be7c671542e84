// Stands in for the POS vendor's native ECR library: the native callback objects, each holding a
// GCHandle of the managed wrapper it forwards to.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace soldetec
{
    public unsafe struct TLVCallbackServer
    {
        private IntPtr owner;

        public static TLVCallbackServer* create(TLVCallbackServerCs target)
        {
            TLVCallbackServer* callback = (TLVCallbackServer*)NativeMemory.AllocZeroed((nuint)sizeof(TLVCallbackServer));
            callback->owner = GCHandle.ToIntPtr(GCHandle.Alloc(target));
            return callback;
        }

        public void onResponse(TLVContainer* request, TLVContainer* response, int channelId)
        {
            ((TLVCallbackServerCs)GCHandle.FromIntPtr(owner).Target!).callOnResponse(request, response, channelId);
        }

        public void onError(int errCode)
        {
            ((TLVCallbackServerCs)GCHandle.FromIntPtr(owner).Target!).callOnError(errCode);
        }

        public void destroy(uint flags)
        {
            GCHandle.FromIntPtr(owner).Free();
            owner = IntPtr.Zero;
            if ((flags & 1) != 0)
            {
                NativeMemory.Free(Unsafe.AsPointer(ref this));
            }
        }
    }

    public unsafe struct TLVCallbackClient
    {
        private IntPtr owner;

        public void onResponse(TLVContainer* response, int channelId)
        {
            ((TLVCallbackClientCs)GCHandle.FromIntPtr(owner).Target!).callOnResponse(response, channelId);
        }

        public void destroy(uint flags)
        {
            GCHandle.FromIntPtr(owner).Free();
            owner = IntPtr.Zero;
            if ((flags & 1) != 0)
            {
                NativeMemory.Free(Unsafe.AsPointer(ref this));
            }
        }
    }

    public unsafe struct DisconnectCallback
    {
        private IntPtr owner;

        public void onDisconnect()
        {
            ((DisconnectCallbackCs)GCHandle.FromIntPtr(owner).Target!).callOnDisconnect();
        }

        public void destroy(uint flags)
        {
            GCHandle.FromIntPtr(owner).Free();
            owner = IntPtr.Zero;
            if ((flags & 1) != 0)
            {
                NativeMemory.Free(Unsafe.AsPointer(ref this));
            }
        }
    }
}
