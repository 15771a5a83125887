/*
 * Drives the log service through the Module lifecycle: Init, InfraRegister, Register, Connect,
 * Prepare, Start, and then Stop, Disconnect and Terminate. Each step reports exceptions through
 * Dus.FatalException and then always calls its Confirm method, so the lifecycle continues after a
 * failure. The steps depend on their order. The filter built in InfraRegister is passed to the
 * LogServer in Register. The Ssm client created in Register is connected in Connect. The usage
 * logging session assigned in Connect is used by a handler installed in Register. The later steps
 * undo what the earlier ones set up.
 */
using System;
using System.IO;
using Ixvera.Proglibs.Dus;
using Ixvera.IFace.Pri2;


namespace Ixvera.Ctlrsvc.Log
{
  using Ixvera.IFace.Cosi;
  using Ixvera.Ctlrsvc.ErrorMon;
  using Ixvera.IFace.Ulogi;
  using Ixvera.IFace.Logi;
  using Ixvera.IFace.Logmonitor;
  
  
  // Describes the Pri2 module
  public class LogModule:Module
  {
    private LogServer                   mLogServer;
    private LogMonitor                  mLogMonitorServer;
    private LogSlamiClient              mLogSlamiClient;
    private PersistClient               mPersistClient;
    private Ssm2Client                  mSsmClient;
    private ILogFilter                  mLogFilter;

    private Ixvera.IFace.Cosi.IServerSession  mCosServerSession;
    private IFirewall                   mFirewallConfiguration;
    private Ixvera.IFace.Ulogi.IServerSession UsageLoggingServer;
    private Ixvera.IFace.Logi.IServerSession  mServerInternalZipLogClientSession;

    internal const string LogClientTmpPath        = @"c:\ixvera\repro\log\tmp";
    internal const string ZipLogTmpPath           = @"c:\ixvera\repro\log\tmp\ziplog";
  
    /// <summary>
    /// The whole temporary tree is deleted recursively, then the zip log subfolder is recreated.
    /// CreateDirectory also creates the missing parent folder. If the delete throws, the folder is
    /// not recreated either.
    /// </summary>
    protected override void Init()
    {
      try
      {
        //Clean up old temporary log client directory
        if(Directory.Exists(LogClientTmpPath))
        {
          Directory.Delete(LogClientTmpPath, true);
        }
        Directory.CreateDirectory(ZipLogTmpPath);
      }
      catch(Exception e)
      {
        Dus.Trace2("Deleting directory failed: " + e);
      }

      ConfirmInit();
    }
    
    protected override void InfraRegister()
    {
      try
      {
        mPersistClient = new PersistClient();
        mPersistClient.OnInfraRegister();
        // InitializeFilter returns the filter itself, so the compiled pattern is ready before
        // Register hands it to the LogServer.
        mLogFilter = new LogFilter(mPersistClient).InitializeFilter();
      }
      catch (Exception e)
      {
        Dus.FatalException(e);
      }

      ConfirmInfraRegister();
    }
    
    
    protected override void Register()
    {
      try
      {
        Dus.Trace2();
        mSsmClient = new Ssm2Client();
        
        mLogServer = new LogServer(mLogFilter, mSsmClient);
        LogConnector.RegisterServer(mLogServer);
      
        mLogMonitorServer = new LogMonitor();
        LogMonitorConnector.RegisterServer(mLogMonitorServer);

        // The module registers its own client session on the log server. Monitor events can then
        // request zips through the normal client path.
        mServerInternalZipLogClientSession = mLogServer.RegisterClient("Log.main internal ziplog client");
        // A monitor zip-log event produces a trouble-log zip that carries the message's error
        // code.
        mLogMonitorServer.OnCreateZipLogEventHandler = 
          logMessage => mServerInternalZipLogClientSession.CreateZippedLogFileWithErrorCode(ZipLogType.TROUBLELOG, logMessage.ErrorCode, mLogServer);
        
        // UsageLoggingServer is read when the handler runs, not now. It is assigned only later, in
        // Connect.
        mLogMonitorServer.OnFoundPrestartUsageLogHandler = 
          logMessage => UsageLoggingServer.LogPrestart(logMessage);
        
        Dus.Trace2("Server registered");
      }
      catch (Exception e)
      {
        Dus.FatalException(e);
      }

      ConfirmRegister();

    }
  
    
    protected override void Connect()
    {
      try
      {
        Dus.Trace2("mLogSlamiClient connect");
        mLogSlamiClient = new LogSlamiClient();
        mLogSlamiClient.OnConnect();
            
        ICos cos = CosConnector.Connect();
        mCosServerSession = cos.RegisterClient("mLogSlamiClient");
        mFirewallConfiguration = mCosServerSession.GetFirewallControl();
        Dus.Trace2("Enabling firewall rule: " + FirewallRule.ALLOW_INCOMING_TCP_PORT_CONTROLUSB_CLIENT.ToString());
        // The firewall rule enabled here is disabled again in Disconnect.
        mFirewallConfiguration.EnableRule(FirewallRule.ALLOW_INCOMING_TCP_PORT_CONTROLUSB_CLIENT);
        Dus.Trace2("LogSsmClient connect");
        mSsmClient.OnConnect();  
        Dus.Trace2(string.Format("{0} connect", nameof(UsageLoggingServer)));
        UsageLoggingServer = UsagelogServerConnector.Connect().RegisterClient("LogModule");
      }
      catch (Exception e)
      {
        Dus.FatalException(e);
      }
      
      ConfirmConnect();
    }
    
    protected override void Prepare()
    {
      try
      {
        Dus.Trace2();
        mLogMonitorServer.OnPrepareServer();
      }
      catch (Exception e)
      {
        Dus.FatalException(e);
      }

      ConfirmPrepare();
    }
  
    protected override void Start()
    {
      try
      {
        Dus.Trace2();
        mLogMonitorServer.OnStart();
        mLogServer.OnStart();

      }
      catch (Exception e)
      {
        Dus.FatalException(e);
      }
      ConfirmStart();
    }
    
    protected override void Disconnect()
    {
      try
      {
        Dus.Trace2();
        // Connections are released here. The servers registered in Register stay up until
        // Terminate.
        mLogSlamiClient.OnDisconnect();
        mPersistClient.OnDisconnect();
        mFirewallConfiguration.DisableRule(FirewallRule.ALLOW_INCOMING_TCP_PORT_CONTROLUSB_CLIENT);
        mCosServerSession.UnregisterClient();
        mSsmClient.OnDisconnect();
      }
      catch (Exception e)
      {
        Dus.FatalException(e);
      }
      
      ConfirmDisconnect();
    }
    
    protected override void Stop()
    {
      try
      {
        mLogMonitorServer.OnStop();
        mLogServer.OnStop();

      }
      catch (Exception e)
      {
        Dus.FatalException(e);
      }
      ConfirmStop();
    }
    
    protected override void Terminate()
    {
      try
      {
        Dus.Trace2();
        // The internal client session is unregistered before its server is unregistered and
        // disposed. Each field is then set to null.
        mServerInternalZipLogClientSession.UnregisterClient();
        mServerInternalZipLogClientSession = null;

        LogConnector.UnregisterServer();
        mLogServer.Dispose();
        mLogServer = null;  
        
        mLogMonitorServer.OnUnregisterServer();
        LogMonitorConnector.UnregisterServer();
        mLogMonitorServer.Dispose();
        mLogMonitorServer = null;

        UsageLoggingServer.Unregister();
        UsageLoggingServer = null;
        
        Dus.Trace2("Server unregistered");
      }
      catch (Exception e)
      {
        Dus.FatalException(e);
      }
      ConfirmTerminate();
    }
  }
}
