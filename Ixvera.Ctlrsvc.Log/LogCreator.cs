/*
 * Builds a diagnostic zip log on request. CreateZipLogFile saves a screenshot and asks every
 * client in LogClients to write its logging to disk. Zipping starts when each client has reported
 * Done or the client timeout elapses. The code then builds a local zip, merges zips fetched from
 * each rip unit when there is no error code, and passes the resulting path to
 * CreateZipLogFileClient. Every step first checks _mActiveObject.IsScheduled and otherwise
 * reschedules itself on the active object, so LogClients and the flags are changed there.
 * LogClients, LogType, ErrorCode and CreateZipLogFileClient must be set before CreateZipLogFile is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.CreateZipLogFile;
using Ixvera.IFace.AO;
using Ixvera.IFace.Logi;
using Ixvera.IFace.Logmonitor;
using Ixvera.Stushd.InstallService;      


namespace Ixvera.Ctlrsvc.Log
{
  public class LogCreator: IDisposable
  {
    /// <summary>
    /// The timeout is given in minutes and converted to milliseconds, so 5 gives 5*60*1000 = 300000
    /// ms. System.Timers.Timer rejects an interval of zero or less, so log2DiskTimeout must be
    /// positive. The int product overflows above 35791 minutes.
    /// </summary>
    public LogCreator(IActiveObject activeObject, int log2DiskTimeout, Ssm2Client ssmClient, bool parallelZip)
    {
      Dus.Trace2();
      _mActiveObject          = activeObject;
      WaitForClientTimeoutInMin = log2DiskTimeout;
      _mClientTimeoutTimer    = new System.Timers.Timer(WaitForClientTimeoutInMin*60*1000);
      _mClientTimeoutTimer.Elapsed   += OnWaitForClientTimeout;
      mSsmClient = ssmClient;
      mParallelZip = parallelZip;
    }
    
    
    /// <summary>
    /// Clearing the client means no finished zip is reported. Setting Stopped keeps
    /// AllClientsPrepared from starting a zip.
    /// </summary>
    public void OnStop()
    {
      if(CreateZipLogFileClient != null)
      {
        CreateZipLogFileClient = null;
      }
      Stopped             = true;
    }
    
    
    /// <summary>
    /// Exceptions from notifying clients are reported through Dus.FatalException and are not passed
    /// to the caller.
    /// </summary>
    public void CreateZipLogFile()
    {
      Dus.Trace2("CreateZipLogFile");
      if (_mActiveObject.IsScheduled)
      {
        try
        {
          NotifyClientsToPrepare();
        }
        catch (Exception e)
        {
          Dus.FatalException(e);
        }
      }
      else
      {
        Dus.Trace2("schedule CreateZipLogFile");
        _mActiveObject.Schedule(CreateZipLogFile);
      }
    }

    /// <summary>
    /// Reached in three ways: from Done when the last client reports, from the timeout handler, or
    /// directly when there are no clients.
    /// </summary>
    private void AllClientsPrepared()
    {
      Dus.Trace2("allClientsPrepared");
      if (_mActiveObject.IsScheduled)
      {
        if (!Stopped)
        {
          Dus.Trace2("allClientsPrepared !Stopped");
          ZipTheLogfiles();
        }
      }
      else
      {
        Dus.Trace2("schedule allClientsPrepared");
        _mActiveObject.Schedule(AllClientsPrepared);
      }
    }

    /// <summary>
    /// Runs on a timer thread, not on the active object. The count logged is the number of clients
    /// still outstanding.
    /// </summary>
    private void OnWaitForClientTimeout(Object source, ElapsedEventArgs e) 
    {
      Dus.Trace2(LogClients.Count + " client(s) did not report ready yet, start zipping because of timeout.");
      _mClientTimeoutTimer.Stop();
      // Set before zipping so that late Done calls no longer start a second zip.
      TimedOut = true;
      AllClientsPrepared();
    }

    private void ZipTheLogfiles()
    {
      if(_mActiveObject.IsScheduled)
      {
        try
        {
          string localLogPath = "";
          
          // The lock object is static, so zip creation is serialized across all LogCreator
          // instances in the process. The Ssm client is put into background processing for the
          // whole zip. IdleState is called only after the lock is released.
          lock(MCreateZipLogFileLock)
          {
            mSsmClient.BackgroundProcessingState();
          
            Dus.Trace2("Creating ziplogfile of type: " + LogType + (string.IsNullOrEmpty(ErrorCode) ? "without error code" : " with error code " + ErrorCode) + ".");
            ICreateZipLogFile createZipLogClient=new ZipLogFile(mParallelZip);

            // Without an error code, the local zip is built and zips from every rip unit are
            // merged into it. With an error code, only a local zip carrying that code is built.
            if(string.IsNullOrEmpty(ErrorCode))
            {
              localLogPath = createZipLogClient.CreateZipLogFileLocal(convertZipLogTypeToEnum(LogType), "", "");
              
              Dus.Trace2("Creating meta");

              List<string> remoteZipLogFile = new List<string>();

              List<string> ripunitIps = LogSlamiClient.GetRipUnitAdresses();

              foreach(string s in ripunitIps)
              {
                // Empty rip unit addresses are traced and skipped, so they never produce a remote
                // zip.
                if(s.Length == 0)
                {
                  Dus.Trace2("ERROR NO RIPUNIT: numof ripuinits:" + ripunitIps.Count);
                  continue;
                }

                string ripunitId = LogSlamiClient.GetRipunitId(s);

                string zipLogFileName;
                // Only the remote zip creation runs under network-user impersonation. The
                // impersonation ends when the using block disposes it.
                using(Impersonator.ImpersonateNetworkUser())
                {
                   zipLogFileName = createZipLogClient.CreateZipLogFileRemote(convertZipLogTypeToEnum(LogType), s, ripunitId,  "",  "");
                }
                remoteZipLogFile.Add(zipLogFileName);

                // The remote zip is merged into the local zip and then deleted. A failed delete is
                // only traced and does not stop the loop.
                createZipLogClient.AddRipUnitZipLogFile(localLogPath, zipLogFileName);

                try
                {
                  System.IO.File.Delete(zipLogFileName);
                }
                catch(Exception e)
                {
                  Dus.Trace2("ERROR deleting ziplog file: " + zipLogFileName + " " + e);
                }
              }
            }
            else
            {
              localLogPath = createZipLogClient.CreateZipLogFileLocal(convertZipLogTypeToEnum(LogType), "", ErrorCode);
            }
          }
          
          Dus.Trace2("Created ziplogfile: ");

          mSsmClient.IdleState();
          
          // The path is reported at most once per request, because the client reference is cleared
          // after the call. Nothing is reported after OnStop.
          if (CreateZipLogFileClient != null && !Stopped)
          {
            CreateZipLogFileClient.ZippedLogfileCreated(localLogPath);
            CreateZipLogFileClient = null;
          }
        }
        catch (Exception e)
        {
          Dus.FatalException(e);
        }
      }
      else
      {
        Dus.Trace2("schedule Creating ziplogfile ");
        _mActiveObject.Schedule(ZipTheLogfiles);
      }
    }
    
    
    /// <summary>
    /// The screenshot is written before any client is notified. With an empty client list, zipping
    /// starts at once and the timer is never started.
    /// </summary>
    private void NotifyClientsToPrepare()
    {
      if (_mActiveObject.IsScheduled)
      {
        Dus.Trace2("NotifyClientsToPrepare");
        
        createScreenShot(MScreenShotLocation);
      
        if (LogClients.Count == 0)
        {
          AllClientsPrepared();
          return;
        }
      
        foreach (Ixvera.IFace.Logi.ILoggingClient client in LogClients)
        {
          // Each client gets its own reply handler that carries the client reference. This lets
          // Done remove exactly the client that answered.
          LoggingToDiskReplyHandler loggingToDiskReplyHandler = new LoggingToDiskReplyHandler();
          loggingToDiskReplyHandler.Client = client;
          loggingToDiskReplyHandler.ReportDone = Done;
          client.LoggingToDisk(loggingToDiskReplyHandler);
        }
      
        // The timeout timer starts only after all requests have been sent.
        _mClientTimeoutTimer.Start();
      }
      else
      {
        Dus.Trace2("schedule NotifyClientsToPrepare");
        _mActiveObject.Schedule(NotifyClientsToPrepare);
      }
    }
    
    private Ixvera.Proglibs.CreateZipLogFile.ZiplogType convertZipLogTypeToEnum(ZipLogType logType)
    {
      switch (logType)
      {
        case ZipLogType.CRASHLOG :
          return ZiplogType.ZIPLOGTYPE_CRASH;
        case ZipLogType.TROUBLELOG :
          return ZiplogType.ZIPLOGTYPE_TRBL;
        case ZipLogType.CUSTOMERLOG :
          // A customer log becomes the encrypted functional type when PassWordOnFunctionalLogging
          // is set, and the plain functional type otherwise.
          if (PassWordOnFunctionalLogging)
          {
            return ZiplogType.ZIPLOGTYPE_FUNCENCRYPT;
          }
          return ZiplogType.ZIPLOGTYPE_FUNCLOG;
        // An unknown value is reported with Dus.Fatal and then falls through to the trouble-log
        // type.
        default:
          //should never occur
          Dus.Fatal("Error Invalid logType: " + logType);
        break;
      }

      return ZiplogType.ZIPLOGTYPE_TRBL;
    }
    
    /// <summary>
    /// Only the primary screen is captured, at its full bounds, and saved as a BMP that overwrites
    /// fileLocation. Failures are only traced, so a missing screenshot does not stop zipping.
    /// </summary>
    private void createScreenShot(string fileLocation)
    {
      try
      {
        Dus.Trace2("Creating screenshot");
        
        using(Bitmap screenBmp = new Bitmap(Screen.PrimaryScreen.Bounds.Width,
                                      Screen.PrimaryScreen.Bounds.Height))
        using(Graphics Gfx = Graphics.FromImage(screenBmp))
        {
            Gfx.CopyFromScreen(Screen.PrimaryScreen.Bounds.X, Screen.PrimaryScreen.Bounds.Y,0,0, screenBmp.Size, CopyPixelOperation.SourceCopy);
            screenBmp.Save(fileLocation, ImageFormat.Bmp);

        }
      }
      catch(Exception e)
      {
        Dus.Trace2("Exception during screenshot creation: " + e.Message);
      }
    }
    
    public void Done(ILoggingClient client)
    {
      if (_mActiveObject.IsScheduled)
      {
        Dus.Trace2("Done");
        // Removing a client that is not in the list leaves the count unchanged.
        LogClients.Remove(client);

        // After a timeout has already started zipping, later replies only shrink the list. The
        // timer is stopped so that it cannot fire after the last reply.
        if(!TimedOut && LogClients.Count <= 0)
        {
          _mClientTimeoutTimer.Stop();
          Dus.Trace2("All clients prepared logging.");
          AllClientsPrepared();
        }
      }
      else
      {
        Dus.Trace2("schedule Done");
        _mActiveObject.Schedule(() => Done(client));
      }
    }

    
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    
    /// <summary>
    /// Only drops the reference to the zip client. Repeated calls have no further effect.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_mDisposed)
        {
            if (disposing)
            {
                // Dispose managed resources.
                if (CreateZipLogFileClient != null)
                {
                  CreateZipLogFileClient = null;
                }
            }

            // There are no unmanaged resources to release, but
            // if we add them, they need to be released here.
        }
        _mDisposed = true;
    }

    public ICreateZipLogFileClient CreateZipLogFileClient { get; set; }
    public delegate void ReportDoneDelegate(ILoggingClient client);
    /// <summary>
    /// The list is consumed while waiting: Done removes each client that replies.
    /// </summary>
    public List<ILoggingClient> LogClients { get; set; }
    public ZipLogType LogType { get; set; }
    public string ErrorCode { get; set; }
    public bool PassWordOnFunctionalLogging { get; set; }
    private bool Stopped { get; set; }
    private int WaitForClientTimeoutInMin { get; set; }
    private bool TimedOut { get; set; }
    public readonly Ssm2Client mSsmClient;

    private readonly System.Timers.Timer _mClientTimeoutTimer;
    private readonly bool mParallelZip;
    private readonly IActiveObject _mActiveObject;
    private static readonly object MCreateZipLogFileLock = new object();
    private const string MScreenShotLocation = @"c:\Ixvera\Repro\log\diagnostic\screenshot.bmp";
    private bool _mDisposed = false;
  }
}
