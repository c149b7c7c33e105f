/*
 * Field-stream access through ForwardRef extern methods. Only ReadField runs under an error
 * buffer, so a native error there becomes a ServerException, while GetFieldSize and IsNull return
 * raw results. Native byte results become bool by treating any nonzero value as true, so 0 gives
 * false and 1 or -1 gives true.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace scdriverNative
{
    internal class CFieldStream
	{	       
		[MethodImpl(MethodImplOptions.ForwardRef | MethodImplOptions.PreserveSig)]
		private extern int CFieldStream_GetFieldSize();

		[MethodImpl(MethodImplOptions.ForwardRef | MethodImplOptions.PreserveSig)]
		private extern sbyte CFieldStream_IsNull();

		[MethodImpl(MethodImplOptions.ForwardRef | MethodImplOptions.PreserveSig)]
		private extern sbyte CFieldStream_ReadField(IntPtr data, [MarshalAs(UnmanagedType.I4)] ref int size);

        public int GetFieldSize()
        {
            return CFieldStream_GetFieldSize();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsNull()
        {
            return CFieldStream_IsNull() != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool ReadField(IntPtr data, ref int size)
        {
            using (_node_exception _node_exception = new _node_exception())
            {
                _node_exception.begin_handler();
                // size goes by reference, so the native side can change it, and the result is
                // saved before end_handler may throw.
                bool flag = CFieldStream_ReadField(data, ref size) != 0;
                _node_exception.end_handler();
                return flag;
            }
        }
    }
}
