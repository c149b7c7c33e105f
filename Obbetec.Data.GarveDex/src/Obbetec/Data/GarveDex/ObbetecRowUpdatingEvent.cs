/*
 * Handler type that the adapter's RowUpdating event stores and the command builder subscribes
 * with.
 */
namespace Obbetec.Data.GarveDex
{
  public delegate void ObbetecRowUpdatingEventHandler(object sender, ObbetecRowUpdatingEventArgs e);
}
