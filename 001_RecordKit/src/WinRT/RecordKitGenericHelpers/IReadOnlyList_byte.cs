/*
 * Exposes a managed read-only list of bytes to native WinRT callers. Bytes are blittable, so
 * elements pass as raw values with no per-item conversion, and buffers are moved with
 * MarshalBlittable. Every stdcall entry point clears its outputs, calls the shared read-only list
 * helper and returns zero. On an exception it records error info and returns that exception's
 * HRESULT.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ABI.System;
using ABI.System.Collections.Generic;
#pragma warning disable 


namespace WinRT.RecordKitGenericHelpers
{
    internal static partial class IReadOnlyList_byte
    {
        /// <summary>
        /// Init is called once, when the class is first touched. Initialized exists so that reading
        /// it forces this.
        /// </summary>
        private static readonly bool _initialized = Init();

        internal static bool Initialized => _initialized;

        /// <summary>
        /// The byte out slot carries the element itself, not a flag. A failing call leaves it 0,
        /// which the caller cannot tell apart from a stored 0 except by the HRESULT.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_GetAt_0(IntPtr thisPtr, uint index, byte* __return_value__)
        {
            
            byte __retval = default;
            *__return_value__ = default;
            try
            {
                __retval = IReadOnlyListMethods<byte>.Abi_GetAt_0(thisPtr, index);
                *__return_value__ = __retval;
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return default;
        }

        /// <summary>
        /// The value arrives as a plain byte, so no conversion is needed before the search. Here
        /// the separate byte result is a flag: 1 for found, 0 for not found.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_IndexOf_2(IntPtr thisPtr, byte value, uint* index, byte* __return_value__)
        {
            
            bool __retval = default;
            *index = default;
            *__return_value__ = default;
            // The helper's out index lands here first. It reaches the caller only after a
            // successful return, so failure leaves 0.
            uint __index_raw = default;
            try
            {
                __retval = IReadOnlyListMethods<byte>.Abi_IndexOf_2(thisPtr, value, out __index_raw);
                *index = __index_raw;
                *__return_value__ = (byte)(__retval ? 1 : 0);
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return default;
        }

        /// <summary>
        /// Copies bytes from startIndex into the caller's buffer of __itemsSize slots through a
        /// managed array, then returns the helper's count.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_GetMany_3(IntPtr thisPtr, uint startIndex, int __itemsSize, IntPtr items, uint* __return_value__)
        {
            
            uint __retval = default;
            *__return_value__ = default;
            // The native bytes are copied into a managed array that the helper fills by reference.
            byte[] __items = MarshalBlittable<byte>.FromAbiArray((__itemsSize, items));
            try
            {
                __retval = IReadOnlyListMethods<byte>.Abi_GetMany_3(thisPtr, startIndex, ref __items);
                // This copy puts the filled bytes back into the caller's buffer. Without it the
                // caller would see its old contents.
                MarshalBlittable<byte>.CopyManagedArray(__items, items);
                *__return_value__ = __retval;
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return default;
        }

        /// <summary>
        /// Returns the number of bytes in the list, or 0 if the helper throws.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_get_Size_1(IntPtr thisPtr, uint* __return_value__)
        {
            
            uint __retval = default;
            *__return_value__ = default;
            try
            {
                __retval = IReadOnlyListMethods<byte>.Abi_get_Size_1(thisPtr);
                *__return_value__ = __retval;
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return default;
        }
    }
}
