/*
 * Declares storage for GPS tracking positions: insert one, read or delete positions bounded by a
 * DateTime, check whether any are stored, and get the last one.
 */
using System;
using System.Collections.Generic;
using AldeLin.GPSTracking;

namespace AldeLin.Database
{
    public interface IGPSTrackingDBManager<T> : ITransactionDBManager<T>
        where T : class
    {
        // Creation related operations.
        string[] GetCreateSQLs(string dbTypePostFix = null);
        void InsertPosition(GPSTrackingPosition position);
        IList<GPSTrackingPosition> GetPositions(DateTime to);
        void DeletePositions(DateTime to);
        bool AreStoredPositions();
        GPSTrackingPosition GetLastPosition();
    }
}
