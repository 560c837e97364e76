/*
 * Receives sync manager messages as information, warnings, or errors carrying an exception.
 */
using System;

namespace TorvinixDeviceSyncer
{
    public interface ISyncManagerStatusReporter
    {
        void SyncManager_ReportInformation(string message);

        void SyncManager_ReportWarning(string message);

        void SyncManager_ReportError(Exception e, string message);
    }
}
