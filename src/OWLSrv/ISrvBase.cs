/*
 * Internal contract for a component that starts, stops and reports whether it is running.
 */
namespace Vallator.QUANOMEX.OWLSrv
{
  internal interface ISrvBase
  {
    bool Start();
    bool Stop();
    bool IsRunning();
  }
}
