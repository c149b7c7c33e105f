/*
 * Wraps the native merge engine. A ObbetecTableSynchronize synchronizes a table on a subscriber
 * connection with a publisher given by a connection string, then hands out conflicts one by one.
 * MergeConflict forwards every call to its native conflict, casting enum arguments to int. Both
 * classes keep no state beyond the native object they wrap.
 */
using System;
using scdriverNative;

namespace Obbetec.Data.GarveDex
{
  public class MergeConflict
  {
    private CMergeConflict sdkConflict;

    public MergeConflict(CMergeConflict msdk)
    {
      sdkConflict = msdk;
    }

    public void Resolve(ObbetecMergeType type) {
      sdkConflict.Resolve((int)type);
    }

    public void ExecutePublisher(string sql) {
      sdkConflict.ExecutePublisher(sql);
    }

    public string MakeSQL(ObbetecMergeDataVersion version) {
      return sdkConflict.MakeSQL((int)version);
    }
  }

  public class ObbetecTableSynchronize : IDisposable
  {
    private CTableSynchronize sdkSynchronize;

    public ObbetecTableSynchronize() {
      sdkSynchronize = new CTableSynchronize();
    }

    /// <summary>
    /// Disposes the native object only when it implements IDisposable.
    /// </summary>
    private void DisposeSDKRes() {
      if (sdkSynchronize != null) {
        sdkSynchronize.Dispose();
      }
    }

#region Public interface

    public bool Synchronize(ObbetecConnection sub_conn, string pub_conn, string sub_table, string pub_table, string filter) {
      // Passes the subscriber's native connection, so sub_conn must be a connection whose
      // sdkConnection is set.
      return sdkSynchronize.Synchronize(sub_conn.sdkConnection, pub_conn, sub_table, pub_table, filter);
    }

    public MergeConflict ReadNextConflict() {
      CMergeConflict msdkConflict = sdkSynchronize.ReadNextConflict();
      MergeConflict conflict;
      // A null from the native side stays null, which tells callers there are no more conflicts.
      if (msdkConflict != null) {
        conflict = new MergeConflict(msdkConflict);
      }
      else {
        conflict = null;
      }

      return conflict;
    }

    public void Commit() {
      sdkSynchronize.Commit();
    }

#endregion

    /// <summary>
    /// Only Dispose() reaches this, because the class declares no finalizer; an undisposed instance
    /// never releases its native object.
    /// </summary>
    protected virtual void Dispose (bool disposing) {
      if (disposing) {
        this.DisposeSDKRes();
      }
    }

    public void Dispose() {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }
  }
};
