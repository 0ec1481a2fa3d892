// Stands in for Java.Lang.Object, the base of every Android object bound into .NET.
using System;

namespace Java.Lang
{
  public class Object : IDisposable
  {
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }
  }
}
