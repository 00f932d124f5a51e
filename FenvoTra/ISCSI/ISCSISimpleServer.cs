/*
 * Serves caller-supplied streams as iSCSI targets on one IP endpoint. Each added stream is wrapped
 * in a StreamDisk that leaves the stream open, and is stored under a name built from the IQN and a
 * running counter. Start registers one single-disk target per stored disk and starts listening;
 * Stop removes those targets by the same names and stops the server. Every public method takes one
 * lock and calls its private counterpart. Dispose stops the server if it is running, disposes the
 * disks, and makes later Dispose calls return at once.
 */
using DiskAccessLibrary;
using ISCSI.Server;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using FenvoTra.Common;

namespace FenvoTra.ISCSI {
    public class ISCSISimpleServer : IDisposable {
        public const string DEFAULT_IP = "127.0.0.1";
        public const int DEFAULT_PORT = 3260;
        public const string DEFAULT_IQN = "iqn.com.eldalin";

        private readonly IPEndPoint _endPoint;
        private readonly string _iqn;
        private readonly int _startNumber;

        private Dictionary<string, StreamDisk> _disks;

        private ISCSIServer _server;

        private int _count;
        private bool _disposed;
        private readonly object _lock = new object();

        /// <summary>
        /// IPAddress.Parse runs here, so an address that is not an IP literal fails at
        /// construction. startNumber is the first target suffix, and the counter returns to it
        /// whenever the disks are cleared.
        /// </summary>
        public ISCSISimpleServer(string address = DEFAULT_IP, int port = DEFAULT_PORT, string iqn = DEFAULT_IQN, int startNumber = 1) {
            Guard.IsTrue<ArgumentNullException>(address != null);
            Guard.IsTrue<ArgumentException>(address.Length > 0);
            Guard.IsTrue<ArgumentException>(port > 0);
            Guard.IsTrue<ArgumentNullException>(iqn != null);
            Guard.IsTrue<ArgumentException>(iqn.Length > 0);
            Guard.IsTrue<ArgumentException>(startNumber > 0);

            _endPoint = new IPEndPoint(IPAddress.Parse(address), port);
            _iqn = iqn;
            _startNumber = startNumber;
            _count = startNumber;
        }

        /// <summary>
        /// Every disk is disposed even if one throws. Only the first exception is rethrown, and it
        /// is rethrown after the map is dropped and the counter reset.
        /// </summary>
        private void clearDisksStreams() {
            if (_disks == null) return;
            Exception error = null;
            foreach (KeyValuePair<string, StreamDisk> one in _disks) {
                try {
                    if (one.Value != null) one.Value.Dispose();
                } catch (Exception e) {
                    if (error == null) error = e;
                }
            }
            _disks = null;
            _count = _startNumber;
            if (error != null) throw error;
        }

        private void addDiskStream(Stream stream, int sectorSize) {
            // The disk is built with leaveInnerStreamOpen true, so the caller keeps ownership of
            // the stream. With the default IQN and startNumber 1, the first two names are
            // "iqn.com.eldalin:target1" and "iqn.com.eldalin:target2".
            Execute.DisposeOnException(new StreamDisk(stream, sectorSize, true), (StreamDisk disk) => {
                if (_disks == null) _disks = new Dictionary<string, StreamDisk>();
                _disks.Add(string.Format("{0}:target{1}", _iqn, _count++), disk);
            });
        }

        private void start() {
            Guard.IsTrue(_server == null);
            Guard.IsTrue(_disks != null);
            Guard.IsTrue(_disks.Count > 0);

            _server = new ISCSIServer();
            // Each target holds exactly one disk. Disks added after Start are not served until
            // Stop and Start run again.
            foreach (KeyValuePair<string, StreamDisk> one in _disks) _server.AddTarget(new ISCSITarget(one.Key, new List<Disk>() { one.Value }));

            _server.Start(_endPoint);
        }

        private void stop() {
            Guard.IsTrue(_server != null);

            // Targets are removed before the server stops. The server reference is cleared last,
            // so Start's null check passes again afterwards.
            Execute.All(
                () => {
                    if (_disks == null) return;
                    foreach (KeyValuePair<string, StreamDisk> oneDisk in _disks) {
                        Guard.IsTrue(!string.IsNullOrEmpty(oneDisk.Key));
                        _server.RemoveTarget(oneDisk.Key);
                    }
                },
                () => _server.Stop(),
                () => _server = null
            );
        }

        public void Dispose() {
            lock (_lock) {
                if (_disposed) return;
                Execute.All(
                    () => {
                        if (_server != null) stop();
                    },
                    () => clearDisksStreams(),
                    () => {
                        _server = null;
                        _disposed = true;
                    }
                );
            }
        }

        public void AddDiskStream(Stream stream, int sectorSize) {
            lock (_lock) {
                addDiskStream(stream, sectorSize);
            }
        }

        public void ClearDisksStreams() {
            lock (_lock) {
                clearDisksStreams();
            }
        }

        public void Start() {
            lock (_lock) {
                start();
            }
        }

        public void Stop() {
            lock (_lock) {
                stop();
            }
        }
    }
}
