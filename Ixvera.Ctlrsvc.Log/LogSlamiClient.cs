/*
 * Keeps, in static state shared by all instances, the list of non-master rip units reported by the
 * slami server and whether this device has such a server. OnConnect reads the flag from persisted
 * settings and, if it is set, registers with the slami server, which then pushes rip unit updates.
 * The static lookups let the log server find unit addresses and ids without holding a reference to
 * an instance.
 */
using Dus = Ixvera.Proglibs.Dus;
using System;
using System.Collections.Generic;
using Ixvera.Proglibs.Dus;
using Ixvera.IFace.Slami;

namespace Ixvera.Ctlrsvc.Log {

    public class LogSlamiClient : IClientSession {
        /// <summary>
        /// False until OnConnect runs; IsMasterDevice returns it.
        /// </summary>
        private static Boolean _mHasSlamiServer = false;
        private static readonly List<RipUnitInfo> MRipunitInfo = new List<RipUnitInfo>();

        private ISlamiServer  _mSlamiServer;
        private IServerSession _mServerSession;

        private bool _disposed;

        public LogSlamiClient() {
            Dus.Dus.Trace2("");
        }

        /// <summary>
        /// Returns a copy taken under the list lock, so callers can iterate it while updates
        /// replace the list.
        /// </summary>
        public static  List<String> GetRipUnitAdresses() {
            var ripUnitAdresses = new List<String>();

            lock (MRipunitInfo) {
                foreach (var ripunitInfo in MRipunitInfo) {
                    ripUnitAdresses.Add(ripunitInfo.RipUnitCmdNetIp);
                }
            }

            return ripUnitAdresses;
        }

        /// <summary>
        /// Scans all entries and keeps the last match. If none matches, it returns an empty string
        /// and logs a fatal error, e.g. for an address whose unit was removed by a later update.
        /// </summary>
        public static String GetRipunitId(String ripunitCmdNetIp) {
            var ripunitId = "";
            var found = false;

            lock (MRipunitInfo) {
                foreach (var info in MRipunitInfo) {
                    if (ripunitCmdNetIp == info.RipUnitCmdNetIp) {
                        ripunitId = info.BmmRipUnitId;
                        found = true;
                    }
                }
            }

            if (!found) {
                Dus.Dus.Fatal("Error RipunitId not found: " + ripunitCmdNetIp);
            }

            return ripunitId;
        }

        public static Boolean IsMasterDevice() {
            return _mHasSlamiServer;
        }

        #region IClientSession Members

        public void OnConnect() {
            Dus.Dus.Trace2("");
            var pclient = new PersistClient();
            _mHasSlamiServer = pclient.HasSlamiServer();
            Dus.Dus.Trace2("Has slami server: " + _mHasSlamiServer);
            if (_mHasSlamiServer) {
                _mSlamiServer = SlamiServerConnector.Connect();
                _mServerSession = _mSlamiServer.RegisterClient("log server", this);
            }
        }

        public void OnDisconnect() {
            Dus.Dus.Trace2("");
            // Nothing was registered when the flag was false, so there is nothing to unregister.
            if (_mHasSlamiServer) {
                _mServerSession.UnregisterClient();
                _mServerSession = null;
                _mSlamiServer = null;
            }
        }

        public void RipUnitInfoUpdate(List<RipUnitInfo> ripUnitInfo) {
            lock (MRipunitInfo) {
                // Each update replaces the whole list. Master units and units that are shutting
                // down are left out, so only other running units are visited.
                MRipunitInfo.Clear();

                foreach (var info in ripUnitInfo) {
                    if (!info.IsMaster && info.State != RipUnitState.Shutdowning) {
                        Dus.Dus.Trace2("ripunitIP: " + info.RipUnitCmdNetIp + " Id: " + info.BmmRipUnitId);
                        MRipunitInfo.Add(info);
                    }
                    else {
                        Dus.Dus.Trace2("isMaster:" + info.RipUnitCmdNetIp + " Id: " + info.BmmRipUnitId);
                    }
                }
            }
        }

        #endregion

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            if (_disposed) {
                return;
            }
            Dus.Dus.Trace2("");
            _disposed = true;
        }
    }
}
