/*
 * Backs a managed, mutable list of video encoding properties for native WinRT callers. Each
 * stdcall entry point forwards one vector operation to the shared generic list helper. Incoming
 * element pointers become managed objects through the ABI type's FromAbi, and outgoing ones become
 * native pointers through FromManaged. Calls that take arrays convert whole buffers. Every entry
 * point catches all exceptions, records error info and returns an HRESULT, which is zero on
 * success, so that no exception unwinds into the native caller.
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
    internal static partial class IList_Windows_Media_MediaProperties_VideoEncodingProperties
    {
        /// <summary>
        /// Runs Init once, when the class is first used. Reading Initialized forces that.
        /// </summary>
        private static readonly bool _initialized = Init();

        internal static bool Initialized => _initialized;

        /// <summary>
        /// Fetches the element at index and hands it out as a native pointer. On failure the out
        /// slot stays null, because it was cleared before the call.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_GetAt_0(IntPtr thisPtr, uint index, IntPtr* __return_value__)
        {
            
            global::Windows.Media.MediaProperties.VideoEncodingProperties __retval = default;
            *__return_value__ = default;
            try
            {
                __retval = IListMethods<global::Windows.Media.MediaProperties.VideoEncodingProperties>.Abi_GetAt_0(thisPtr, index);
                *__return_value__ = ABI.Windows.Media.MediaProperties.VideoEncodingProperties.FromManaged(__retval);
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return default;
        }

        /// <summary>
        /// Hands out the helper's read-only view of the list as a native IReadOnlyList interface
        /// pointer.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_GetView_2(IntPtr thisPtr, IntPtr* __return_value__)
        {
            global::System.Collections.Generic.IReadOnlyList<global::Windows.Media.MediaProperties.VideoEncodingProperties> __retval = default;
            *__return_value__ = default;
            try
            {
                __retval = IListMethods<global::Windows.Media.MediaProperties.VideoEncodingProperties>.Abi_GetView_2(thisPtr);
                *__return_value__ = MarshalInterface<global::System.Collections.Generic.IReadOnlyList<global::Windows.Media.MediaProperties.VideoEncodingProperties>>.FromManaged(__retval);
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return default;
        }

        /// <summary>
        /// Both outputs are cleared up front, so a throwing helper leaves the caller with index 0
        /// and a false result.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_IndexOf_3(IntPtr thisPtr, IntPtr value, uint* index, byte* __return_value__)
        {
            
            bool __retval = default;
            *index = default;
            *__return_value__ = default;
            // The helper needs a managed out variable, so the index is written through the native
            // pointer only after the call returns.
            uint __index_raw = default;
            try
            {
                // The native value pointer is converted to a managed VideoEncodingProperties
                // before the search. The found flag goes back as byte 1 or 0.
                __retval = IListMethods<global::Windows.Media.MediaProperties.VideoEncodingProperties>.Abi_IndexOf_3(thisPtr, ABI.Windows.Media.MediaProperties.VideoEncodingProperties.FromAbi(value), out __index_raw);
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
        /// Replaces the element at index with the converted value. Any error the helper throws,
        /// such as a bad index, reaches the caller only as the returned HRESULT.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static int Do_Abi_SetAt_4(IntPtr thisPtr, uint index, IntPtr value)
        {
            try
            {
                IListMethods<global::Windows.Media.MediaProperties.VideoEncodingProperties>.Abi_SetAt_4(thisPtr, index, ABI.Windows.Media.MediaProperties.VideoEncodingProperties.FromAbi(value));
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return default;
        }

        /// <summary>
        /// Inserts the converted value at index. These mutating entry points have no out
        /// parameters, so the HRESULT is the caller's only sign of success.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static int Do_Abi_InsertAt_5(IntPtr thisPtr, uint index, IntPtr value)
        {
            try
            {
                IListMethods<global::Windows.Media.MediaProperties.VideoEncodingProperties>.Abi_InsertAt_5(thisPtr, index, ABI.Windows.Media.MediaProperties.VideoEncodingProperties.FromAbi(value));
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return default;
        }

        /// <summary>
        /// Removes the element at index. As with SetAt, an error the helper raises comes back
        /// through the HRESULT.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static int Do_Abi_RemoveAt_6(IntPtr thisPtr, uint index)
        {
            try
            {
                IListMethods<global::Windows.Media.MediaProperties.VideoEncodingProperties>.Abi_RemoveAt_6(thisPtr, index);
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return default;
        }

        /// <summary>
        /// Adds the converted value at the end of the list.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static int Do_Abi_Append_7(IntPtr thisPtr, IntPtr value)
        {
            try
            {
                IListMethods<global::Windows.Media.MediaProperties.VideoEncodingProperties>.Abi_Append_7(thisPtr, ABI.Windows.Media.MediaProperties.VideoEncodingProperties.FromAbi(value));
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return default;
        }

        /// <summary>
        /// Drops the last element. The helper decides what happens on an empty list, and the
        /// outcome shows only in the HRESULT.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static int Do_Abi_RemoveAtEnd_8(IntPtr thisPtr)
        {
            try
            {
                IListMethods<global::Windows.Media.MediaProperties.VideoEncodingProperties>.Abi_RemoveAtEnd_8(thisPtr);
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return default;
        }

        /// <summary>
        /// Empties the list through the helper.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static int Do_Abi_Clear_9(IntPtr thisPtr)
        {
            try
            {
                IListMethods<global::Windows.Media.MediaProperties.VideoEncodingProperties>.Abi_Clear_9(thisPtr);
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return default;
        }

        /// <summary>
        /// Copies elements starting at startIndex into the caller's buffer of __itemsSize slots and
        /// returns the count the helper reports.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_GetMany_10(IntPtr thisPtr, uint startIndex, int __itemsSize, IntPtr items, uint* __return_value__)
        {
            
            uint __retval = default;
            *__return_value__ = default;
            // The native buffer is first wrapped as a managed array so the helper can fill it by
            // reference.
            global::Windows.Media.MediaProperties.VideoEncodingProperties[] __items = ABI.Windows.Media.MediaProperties.VideoEncodingProperties.FromAbiArray((__itemsSize, items));
            try
            {
                __retval = IListMethods<global::Windows.Media.MediaProperties.VideoEncodingProperties>.Abi_GetMany_10(thisPtr, startIndex, ref __items);
                // Writes the managed items back into the native buffer. Without this step the
                // caller's buffer would not receive the elements.
                Marshaler<global::Windows.Media.MediaProperties.VideoEncodingProperties>.CopyManagedArray(__items, items);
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
        /// Builds a managed array from the caller's __itemsSize native pointers and passes it to
        /// the helper as the new contents of the list.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static int Do_Abi_ReplaceAll_11(IntPtr thisPtr, int __itemsSize, IntPtr items)
        {
            try
            {
                IListMethods<global::Windows.Media.MediaProperties.VideoEncodingProperties>.Abi_ReplaceAll_11(thisPtr, ABI.Windows.Media.MediaProperties.VideoEncodingProperties.FromAbiArray((__itemsSize, items)));
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return default;
        }

        /// <summary>
        /// Returns the element count as a uint. On failure the caller reads 0, because the slot was
        /// cleared first.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_get_Size_1(IntPtr thisPtr, uint* __return_value__)
        {
            
            uint __retval = default;
            *__return_value__ = default;
            try
            {
                __retval = IListMethods<global::Windows.Media.MediaProperties.VideoEncodingProperties>.Abi_get_Size_1(thisPtr);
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
