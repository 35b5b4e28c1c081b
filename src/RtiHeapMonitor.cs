/*
 * Wraps the library heap monitor. The constructor enables monitoring, snapshots are written to a
 * named file, and disposal pauses the monitor before disposing it.
 */
using ElviLor.Enc.Common;
using Rti.Utility;
using System.IO;

namespace ElviLor.Enc.Net
{
    public class RtiHeapMonitor : DisposableBase
    {
        readonly HeapMonitor heapMonitor;
        public RtiHeapMonitor()
        {
            HeapMonitor.Enable();
            heapMonitor = HeapMonitor.Instance;
        }

        public HeapMonitor.Snapshot TakeSnapshot(string fileName = "", bool printDetails = false)
        {
            // A null or empty name is replaced by a random one from Path.GetRandomFileName, so
            // each default call gets a fresh random name.
            if ( string.IsNullOrEmpty(fileName) )
            {
                fileName = Path.GetRandomFileName();
            }
            return heapMonitor.TakeSnapshot(fileName, printDetails);
        }

        public void Pause() => heapMonitor.Pause();
        public void Resume() => heapMonitor.Resume();

        protected override void DisposeManagedResources()
        {
            heapMonitor.Pause();
            heapMonitor.Dispose();
        }
    }
}
