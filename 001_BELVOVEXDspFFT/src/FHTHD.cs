/*
 * Wraps a native Hartley transform in mathlib.dll whose per-instance state lives on the native
 * side and is reached through an integer id. The constructor takes a fresh id under a static lock
 * and has the native side set up that id for Size points. Transform and BackTransform pin the
 * managed arrays and pass raw pointers with scale mode 1 or 0. Dispose, or the finalizer if
 * Dispose never ran, asks the native side to clear that id.
 */
using System;
using System.Runtime.InteropServices;

namespace BELVOVEX.Dsp.FFT
{
    public class FHTHD : IDisposable
    {
        /// <summary>
        /// Shared id counter, read and changed only while holding SyncRoot, so two instances built
        /// at once never get the same id.
        /// </summary>
        static uint LastID = 0;
        static readonly object SyncRoot = new object();
        uint id;
        bool disposed;

        [DllImport("mathlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void fht_init(uint id, int size);

        [DllImport("mathlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void fht_clear(uint id, int size);

        [DllImport("mathlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void fht_transform(uint id, IntPtr data_in, IntPtr data_out, int size, int scale_mode = 2);

        public int Size { get; private set; }

        public FHTHD(int Size)
        {
            lock (SyncRoot)
            {
                LastID++;
                id = LastID;
                this.Size = Size;
                fht_init(id, Size);
            }
        }

        public void Dispose()
        {
            lock (SyncRoot)
            {
                fht_clear(id, Size);
                disposed = true;
            }
        }

        ~FHTHD()
        {
            if (!disposed)
                Dispose();
        }

        /// <summary>
        /// Calculates the Hartley transform of data[] in place.
        /// </summary>
        /// <param name="data">input as well as output array.</param>
        public unsafe void Transform(double[] data)
        {
            // Taking &data[0] throws on an empty array; only the pointer and Size reach native
            // code, so the array length is not passed across.
            fixed (double* dp = &data[0])
            {
                IntPtr p = (IntPtr)dp;
                fht_transform(id, p, p, Size, 1);
            }
        }

        public unsafe void Transform(double[] data_in, double[] data_out)
        {
            fixed (double* dpi = &data_in[0], dpo = &data_out[0])
            {
                fht_transform(id, (IntPtr)dpi, (IntPtr)dpo, Size, 1);
            }
        }

        public unsafe void BackTransform(double[] data)
        {
            fixed (double* dp = &data[0])
            {
                IntPtr p = (IntPtr)dp;
                fht_transform(id, p, p, Size, 0);
            }
        }

        public unsafe void BackTransform(double[] data_in, double[] data_out)
        {
            fixed (double* dpi = &data_in[0], dpo = &data_out[0])
            {
                fht_transform(id, (IntPtr)dpi, (IntPtr)dpo, Size, 0);
            }
        }
    }
}
