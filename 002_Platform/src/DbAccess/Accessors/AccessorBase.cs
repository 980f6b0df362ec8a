using System;
using NLog;
using Risk.Platform.Data;
using Risk.Platform.DbAccess.Connections;

namespace Risk.Platform.DbAccess.Accessors
{
  /// <summary>
  /// Base class for derivatives that use the conduit system for persistence.
  /// </summary>
  public abstract class AccessorBase : IDisposable
  {
    protected static readonly Logger Logger = LogManager.GetLogger("Accessor");
    protected readonly ConduitBase DbConn;

    protected AccessorBase(ConduitService conduitService)
    {
      // Each accessor takes its own conduit here and owns it for its lifetime.
      DbConn = conduitService.GetConduit();
    }

    /// <summary>
    /// Protected constructor for test contexts.
    /// </summary>
    protected AccessorBase() {}

    /// <summary>
    /// Dispose method to cascade connection cleanup.
    /// </summary>
    public void Dispose()
    {
      // Closes the conduit taken in the constructor, so finish all queries before disposing.
      DbConn.Close();
    }

  }
}
