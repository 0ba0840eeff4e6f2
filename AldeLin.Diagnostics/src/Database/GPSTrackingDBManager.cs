using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.GPSTracking;
using SQLite;

namespace AldeLin.Database
{
    /// <summary>
    /// Records GPS positions keyed by their time; two positions with the same time fail the primary
    /// key.
    /// </summary>
    public class GPSTrackingDbManager : SimpleDBManagerBase, IGPSTrackingDBManager<object>
    {
        public GPSTrackingDbManager(SQLiteConnection connection) : base(connection) { }

        public string[] GetCreateSQLs(string dbTypePostFix = null)
        {
            return new string[]
                {
					@"CREATE TABLE IF NOT EXISTS GPSTracking
		(
		Time DATETIME,
		Longitude DOUBLE,
		Latitude DOUBLE,
		Accuracy DOUBLE,
		PRIMARY KEY (Time)
		);"
                };
        }

        #region Positions

        /// <summary>
        /// Inserts the position.
        /// </summary>
        /// <param name="position">The position.</param>
        public void InsertPosition(GPSTrackingPosition position)
        {
            _Connection.Insert(new GPSTrackingRow { Time = position.Time, Longitude = position.Longitude, Latitude = position.Latitude, Accuracy = position.Accuracy});
        }

        /// <summary>
        /// Gets the positions.
        /// </summary>
        /// <param name="to">To.</param>
        /// <returns></returns>
        public IList<GPSTrackingPosition> GetPositions(DateTime to)
        {
            // The upper bound is inclusive, and results come oldest first.
            var rows = _Connection.Query<GPSTrackingRow>("SELECT * FROM GPSTracking WHERE Time <= @Time ORDER BY Time ASC", to);
            return rows.Select(row => CreateGPSTrackingPosition(row)).ToList();
        }

        /// <summary>
        /// Removes the position.
        /// </summary>
        /// <param name="to">To.</param>
        public void DeletePositions(DateTime to)
        {
            // Uses the same inclusive bound as GetPositions, so deleting with the same time
            // removes exactly the rows read.
            _Connection.Execute("DELETE FROM GPSTracking WHERE Time <= @Time", to);
        }

        /// <summary>
        /// Check if there are any stored positions
        /// </summary>
        /// <returns>there are any stored positions</returns>
        public bool AreStoredPositions()
        {
            return _Connection.ExecuteScalar<int>("SELECT Count(*) FROM GPSTracking") > 0;
        }

        /// <summary>
        /// Gets the last position.
        /// </summary>
        /// <returns>the last position</returns>
        public GPSTrackingPosition GetLastPosition()
        {
            // Takes the newest row as a whole; an empty table yields no row, so null is returned.
            var row = _Connection.Query<GPSTrackingRow>("SELECT * FROM GPSTracking ORDER BY Time DESC LIMIT 1").FirstOrDefault();

            if (row == null)
            {
                return null;
            }

            return CreateGPSTrackingPosition(row);
        }
        #endregion

        private static GPSTrackingPosition CreateGPSTrackingPosition(GPSTrackingRow row)
        {
            // Stored times are treated as UTC when read back. Accuracy is passed twice because the
            // row keeps only one accuracy value.
            return new GPSTrackingPosition(DateTime.SpecifyKind(row.Time, DateTimeKind.Utc), row.Longitude, row.Latitude, row.Accuracy, row.Accuracy);
        }

        #region GPSTrackingRow
        [Table("GPSTracking")]
        class GPSTrackingRow
        {
            [PrimaryKey]
            public DateTime Time { get; set; }

            public double Longitude { get; set; }

            public double Latitude { get; set; }

            public double Accuracy { get; set; }
        }
        #endregion
    }
}
