/*
 * Native callback signatures: a byte count with its total, and a connection handle with caller
 * data.
 */
using System;
using System.Runtime.InteropServices;

namespace scdriverNative
{
  internal delegate void BULK_TRANSFER_CALLBACK(int nBytes, int nTotalBytes);

  internal delegate void CONNECTION_STATE_CALLBACK(IntPtr conn, GCHandle userData);
}
