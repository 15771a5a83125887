/*
 * Reply object given to one logging client. When the client calls Done, the handler passes that
 * client to ReportDone, which LogCreator sets to its own Done.
 */
using System;
using Ixvera.Proglibs.Dus;
using Ixvera.IFace.Logi;

namespace Ixvera.Ctlrsvc.Log
{
  public class LoggingToDiskReplyHandler:ILoggingToDiskReplyHandler
  {
    public LoggingToDiskReplyHandler()
    {
      Dus.Trace2();
    }
  
    ~LoggingToDiskReplyHandler()
    {
      Dispose(false);
    }
    
    public void Done()
    {
      // ReportDone must be assigned before the client replies, or this call throws.
      ReportDone(Client);
    }
    
     
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    
    protected virtual void Dispose(bool disposing)
    {
        if (!_mDisposed)
        {
              _mDisposed = true;
        }
    }

    public ILoggingClient Client { get; set; }
    public LogCreator.ReportDoneDelegate ReportDone { get; set; }
    private bool _mDisposed = false;
  }
}
