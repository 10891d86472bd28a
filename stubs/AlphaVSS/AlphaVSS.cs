// Stand-in for AlphaVSS (Alphaleonis.Win32.Vss), which drives Windows' Volume Shadow Copy service.
// It takes no shadow copy: a snapshot's device is its volume itself, named without the trailing separator.
using System;
using System.Collections.Generic;

namespace Alphaleonis.Win32.Vss
{
    public enum VssBackupType { Full }

    public class VssSnapshotProperties
    {
        internal VssSnapshotProperties(string snapshotDeviceObject)
        {
            SnapshotDeviceObject = snapshotDeviceObject;
        }

        /// <summary>
        /// Only the device path is carried here, while the real AlphaVSS class has many more
        /// snapshot properties.
        /// </summary>
        public string SnapshotDeviceObject { get; }
    }

    public interface IVssAsync : IDisposable
    {
        void Wait();
    }

    public interface IVssBackupComponents : IDisposable
    {
        void InitializeForBackup(string bmxmlDocument);
        void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport);
        IVssAsync GatherWriterMetadata();
        Guid StartSnapshotSet();
        Guid AddToSnapshotSet(string volumeName, Guid providerId);
        IVssAsync PrepareForBackup();
        IVssAsync DoSnapshotSet();
        VssSnapshotProperties GetSnapshotProperties(Guid snapshotId);
        void DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete);
    }

    public interface IVssImplementation
    {
        IVssBackupComponents CreateVssBackupComponents();
    }

    public static class VssUtils
    {
        public static IVssImplementation LoadImplementation()
        {
            return new VssImplementation();
        }
    }

    internal class VssImplementation : IVssImplementation
    {
        public IVssBackupComponents CreateVssBackupComponents()
        {
            return new VssBackupComponents();
        }
    }

    // Every operation finishes at once.
    internal class VssCompleted : IVssAsync
    {
        public void Wait() { }
        public void Dispose() { }
    }

    internal class VssBackupComponents : IVssBackupComponents
    {
        private Guid m_SnapshotSetId;
        private Dictionary<Guid, string> m_Added = new Dictionary<Guid, string>();
        private readonly Dictionary<Guid, Dictionary<Guid, string>> m_Taken = new Dictionary<Guid, Dictionary<Guid, string>>();

        /// <summary>
        /// Both setup calls ignore their arguments here, while the real component passes them to
        /// the VSS service.
        /// </summary>
        public void InitializeForBackup(string bmxmlDocument) { }
        public void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport) { }
        public IVssAsync GatherWriterMetadata() { return new VssCompleted(); }
        public IVssAsync PrepareForBackup() { return new VssCompleted(); }

        public Guid StartSnapshotSet()
        {
            m_SnapshotSetId = Guid.NewGuid();
            m_Added = new Dictionary<Guid, string>();
            return m_SnapshotSetId;
        }

        /// <summary>
        /// Any string is accepted and providerId is ignored here, while the real call passes both
        /// to VSS.
        /// </summary>
        public Guid AddToSnapshotSet(string volumeName, Guid providerId)
        {
            Guid oSnapshotId = Guid.NewGuid();
            m_Added.Add(oSnapshotId, volumeName);
            return oSnapshotId;
        }

        public IVssAsync DoSnapshotSet()
        {
            m_Taken[m_SnapshotSetId] = m_Added;
            m_Added = new Dictionary<Guid, string>();
            return new VssCompleted();
        }

        public VssSnapshotProperties GetSnapshotProperties(Guid snapshotId)
        {
            foreach (Dictionary<Guid, string> oSet in m_Taken.Values)
                if (oSet.TryGetValue(snapshotId, out string sVolume))
                    return new VssSnapshotProperties(sVolume.TrimEnd('\\', '/'));
            throw new ArgumentException("No snapshot was taken with the id " + snapshotId);
        }

        public void DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete)
        {
            m_Taken.Remove(snapshotSetId);
        }

        public void Dispose() { }
    }
}
