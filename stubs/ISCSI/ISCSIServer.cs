// Stand-in for the iSCSI target library's server (ISCSI.Server), which no package serves and a
// real target would outgrow all its callers. It speaks NO iSCSI: it holds the targets and binds a
// TCP listener on the endpoint while started, so a taken port fails as it would, and accepts
// nothing on it.
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using DiskAccessLibrary;

namespace ISCSI.Server
{
    public class ISCSITarget
    {
        public ISCSITarget(string name, List<Disk> disks)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class ISCSIServer
    {
        private readonly List<ISCSITarget> _targets = new List<ISCSITarget>();
        private TcpListener _listener;

        public void AddTarget(ISCSITarget target)
        {
            _targets.Add(target);
        }

        public void RemoveTarget(string targetName)
        {
            _targets.RemoveAll(target => target.Name == targetName);
        }

        public void Start(IPEndPoint endPoint)
        {
            _listener = new TcpListener(endPoint);
            _listener.Start();
        }

        public void Stop()
        {
            if (_listener != null) _listener.Stop();
            _listener = null;
        }
    }
}
