/*
 * Lets native WinRT code get an iterator over a managed sequence of media stream types. The
 * stdcall entry point forwards to the shared generic enumerable helper and returns the iterator as
 * a native interface pointer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ABI.System;
using ABI.System.Collections.Generic;
using global::Windows.Media.Capture;
#pragma warning disable 


namespace WinRT.RecordKitGenericHelpers
{
    internal static partial class IEnumerable_Windows_Media_Capture_MediaStreamType
    {
        private static readonly bool _initialized = Init();

        internal static bool Initialized => _initialized;

        /// <summary>
        /// The out slot is zeroed first, so a failure hands back null. Exceptions must not reach
        /// the native caller, so they are caught and turned into error info plus a failing HRESULT
        /// instead of zero.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_First_0(IntPtr thisPtr, IntPtr* __return_value__)
        {
            *__return_value__ = default;
            try
            {
                *__return_value__ = MarshalInterface<global::System.Collections.Generic.IEnumerator<global::Windows.Media.Capture.MediaStreamType>>.FromManaged(IEnumerableMethods<global::Windows.Media.Capture.MediaStreamType>.Abi_First_0(thisPtr));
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
