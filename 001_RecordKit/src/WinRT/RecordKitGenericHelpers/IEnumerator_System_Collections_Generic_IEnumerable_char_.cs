/*
 * Serves native WinRT callers that walk a managed iterator whose items are themselves character
 * sequences. Each stdcall entry point clears its out slots and forwards to the shared generic
 * enumerator helper for IEnumerable<char>. It converts the result to its native form and returns
 * zero. If the helper throws, it records error info and returns a failing HRESULT instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ABI.System;
using ABI.System.Collections.Generic;
#pragma warning disable 


namespace WinRT.RecordKitGenericHelpers
{
    internal static partial class IEnumerator_System_Collections_Generic_IEnumerable_char_
    {
        /// <summary>
        /// The static initializer runs Init once, the first time the class is touched; reading
        /// Initialized is enough to force it.
        /// </summary>
        private static readonly bool _initialized = Init();

        internal static bool Initialized => _initialized;

        /// <summary>
        /// The native ABI has no bool, so the result travels as a byte: true becomes 1 and false
        /// becomes 0. On an exception the byte stays 0.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_MoveNext_2(IntPtr thisPtr, byte* __return_value__)
        {
            
            bool __retval = default;
            *__return_value__ = default;
            try
            {
                __retval = IEnumeratorMethods<global::System.Collections.Generic.IEnumerable<char>>.Abi_MoveNext_2(thisPtr);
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
        /// Wraps the caller's buffer of __itemsSize slots as a managed array and lets the helper
        /// fill it. It then copies the managed items back into that native buffer. The returned
        /// count says how many leading slots hold items.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_GetMany_3(IntPtr thisPtr, int __itemsSize, IntPtr items, uint* __return_value__)
        {
            
            uint __retval = default;
            *__return_value__ = default;
            global::System.Collections.Generic.IEnumerable<char>[] __items = MarshalInterface<global::System.Collections.Generic.IEnumerable<char>>.FromAbiArray((__itemsSize, items));
            try
            {
                __retval = IEnumeratorMethods<global::System.Collections.Generic.IEnumerable<char>>.Abi_GetMany_3(thisPtr, ref __items);
                // The helper works on the managed array, so without this copy the native caller
                // would see only what its buffer held before the call.
                MarshalInterface<global::System.Collections.Generic.IEnumerable<char>>.CopyManagedArray(__items, items);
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
        /// Returns the current item as a native interface pointer made from the managed
        /// IEnumerable&lt;char&gt;. A failing call leaves the slot null.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_get_Current_0(IntPtr thisPtr, IntPtr* __return_value__)
        {
            
            global::System.Collections.Generic.IEnumerable<char> __retval = default;
            *__return_value__ = default;
            try
            {
                __retval = IEnumeratorMethods<global::System.Collections.Generic.IEnumerable<char>>.Abi_get_Current_0(thisPtr);
                *__return_value__ = MarshalInterface<global::System.Collections.Generic.IEnumerable<char>>.FromManaged(__retval);
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return default;
        }

        /// <summary>
        /// Uses the same byte encoding as MoveNext: 1 when the helper reports a current item, 0
        /// otherwise or on failure.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_get_HasCurrent_1(IntPtr thisPtr, byte* __return_value__)
        {
            
            bool __retval = default;
            *__return_value__ = default;
            try
            {
                __retval = IEnumeratorMethods<global::System.Collections.Generic.IEnumerable<char>>.Abi_get_HasCurrent_1(thisPtr);
                *__return_value__ = (byte)(__retval ? 1 : 0);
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
