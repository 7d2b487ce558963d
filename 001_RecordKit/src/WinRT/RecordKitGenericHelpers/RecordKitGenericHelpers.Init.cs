using ABI.System.Collections.Generic;

// The other half of the CsWinRT generic-instantiation helpers beside this file: each Init() registers the
// class's Do_Abi_* thunks as the vtable of the WinRT interface it implements, in the interface's ABI order.
namespace WinRT.RecordKitGenericHelpers
{
    internal static partial class IEnumerable_Windows_Media_Capture_MediaStreamType
    {
        private static unsafe bool Init() =>
            IEnumerableMethods<global::Windows.Media.Capture.MediaStreamType, global::Windows.Media.Capture.MediaStreamType>.InitCcw(
                &Do_Abi_First_0);
    }

    internal static partial class IEnumerator_System_Collections_Generic_IEnumerable_char_
    {
        private static unsafe bool Init() =>
            IEnumeratorMethods<global::System.Collections.Generic.IEnumerable<char>, IntPtr>.InitCcw(
                &Do_Abi_get_Current_0, &Do_Abi_get_HasCurrent_1, &Do_Abi_MoveNext_2, &Do_Abi_GetMany_3);
    }

    internal static partial class IList_Windows_Media_MediaProperties_VideoEncodingProperties
    {
        private static unsafe bool Init() =>
            IListMethods<global::Windows.Media.MediaProperties.VideoEncodingProperties, IntPtr>.InitCcw(
                &Do_Abi_GetAt_0, &Do_Abi_get_Size_1, &Do_Abi_GetView_2, &Do_Abi_IndexOf_3, &Do_Abi_SetAt_4, &Do_Abi_InsertAt_5,
                &Do_Abi_RemoveAt_6, &Do_Abi_Append_7, &Do_Abi_RemoveAtEnd_8, &Do_Abi_Clear_9, &Do_Abi_GetMany_10, &Do_Abi_ReplaceAll_11);
    }

    internal static partial class IReadOnlyList_System_Collections_Generic_IEnumerable_char_
    {
        private static unsafe bool Init() =>
            IReadOnlyListMethods<global::System.Collections.Generic.IEnumerable<char>, IntPtr>.InitCcw(
                &Do_Abi_GetAt_0, &Do_Abi_get_Size_1, &Do_Abi_IndexOf_2, &Do_Abi_GetMany_3);
    }

    internal static partial class IReadOnlyList_System_Collections_Generic_IEnumerable_object_
    {
        private static unsafe bool Init() =>
            IReadOnlyListMethods<global::System.Collections.Generic.IEnumerable<object>, IntPtr>.InitCcw(
                &Do_Abi_GetAt_0, &Do_Abi_get_Size_1, &Do_Abi_IndexOf_2, &Do_Abi_GetMany_3);
    }

    internal static partial class IReadOnlyList_System_Collections_IEnumerable
    {
        private static unsafe bool Init() =>
            IReadOnlyListMethods<global::System.Collections.IEnumerable, IntPtr>.InitCcw(
                &Do_Abi_GetAt_0, &Do_Abi_get_Size_1, &Do_Abi_IndexOf_2, &Do_Abi_GetMany_3);
    }

    internal static partial class IReadOnlyList_byte
    {
        private static unsafe bool Init() =>
            IReadOnlyListMethods<byte, byte>.InitCcw(&Do_Abi_GetAt_0, &Do_Abi_get_Size_1, &Do_Abi_IndexOf_2, &Do_Abi_GetMany_3);
    }

    internal static partial class IReadOnlyList_int
    {
        private static unsafe bool Init() =>
            IReadOnlyListMethods<int, int>.InitCcw(&Do_Abi_GetAt_0, &Do_Abi_get_Size_1, &Do_Abi_IndexOf_2, &Do_Abi_GetMany_3);
    }
}
