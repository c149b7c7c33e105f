/*
 * Values that MergeConflict casts to int for MakeSQL and Resolve.
 */
namespace Obbetec.Data.GarveDex
{
  public enum ObbetecMergeDataVersion : int
  {
    NEW_PUB_ROW = 2,
    NEW_SUB_ROW = 1,
    OLD_SUB_ROW = 0,
  }

  public enum ObbetecMergeType : int
  {
    REVERT = 3,
    AUTO = 2,
    CUSTOM = 1,
  }
}
