using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using Ellemex.Framework.SmmBasics;

namespace Ellemex.Framework.ObjectIdPathMapper
{
    internal class PathMapperDatabase : IDisposable
    {
        private SQLiteConnection connection;        
        private SQLiteTransaction transaction;
        private bool disposed;
        /// <summary>
        /// Ordered embedded resource names: the script at position n upgrades a database whose
        /// user_version is n.
        /// </summary>
        private List<string> databaseVersions = new List<string>();

        public PathMapperDatabase(string databasePath)
        {            
            // With this single entry, a database at user_version 0 runs this script once, and one
            // at 1 or higher runs nothing.
            databaseVersions.Add("Ellemex.Framework.ObjectIdPathMapper.Resources.DBScheme1.sql");            
            string connectionString = string.Format(CultureInfo.InvariantCulture, "data source={0}", databasePath);
            try
            {
                connection = new SQLiteConnection(connectionString);
                connection.Open();                
            }
            catch (Exception ex)
            {
                // Open failures are wrapped so callers see PathMapperException, with the original
                // as the inner exception.
                throw new PathMapperException("An exception during open OIDPathMapper database", ex);
            }
            try
            {
                CheckDatabase();
            }
            catch
            {
                // The constructor is throwing, so no instance will exist to dispose; the
                // connection must be released here before rethrowing with the original stack.
                connection.Dispose();
                throw;
            }
        }

        public long AddVolume(string volumeDescriptor)
        {
            // The -1 is always overwritten or replaced by an exception, since a null scalar throws
            // below.
            long volumeId = -1;
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // The trailing SELECT in the same batch returns the rowid just assigned, which
                // becomes the VolumeId.
                command.CommandText = "INSERT INTO Volume (VolumeDescriptor) VALUES (@param); SELECT last_insert_rowid()";
                command.Parameters.Add("param", DbType.String).Value = volumeDescriptor;
                var scalar = command.ExecuteScalar();
                if (scalar == null)
                {
                    throw new PathMapperException("Insert volume error.");
                }
                volumeId = Convert.ToInt64(scalar, CultureInfo.InvariantCulture);
            }
            return volumeId;
        }

        private void CheckDatabase()
        {           
            // Example: user_version 0 and a list of length 1 runs the script at index 0, then the
            // counter reaches 1 and the loop stops.
            int currentVersionCounter = GetCurrentDatabaseVersion();
            while (currentVersionCounter < databaseVersions.Count)
            {
                string dbScriptResource = databaseVersions[currentVersionCounter++];
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    // A resource that cannot be found yields string.Empty from GetDatabaseScript
                    // instead of an exception.
                    command.CommandText = GetDatabaseScript(dbScriptResource);
                    command.ExecuteNonQuery();
                }
            }
        }

        private int GetCurrentDatabaseVersion()
        {
            int versionCounter = 0;
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // SQLite keeps user_version in the file header, and it reads 0 for a freshly
                // created file.
                command.CommandText = "PRAGMA user_version;";
                var res = command.ExecuteScalar();
                // A null result leaves the version at 0, so every script would be applied.
                if (res != null)
                {
                    versionCounter = Convert.ToInt32(res, CultureInfo.InvariantCulture);
                }
            }
            return versionCounter;
        }

        public long GetLastIndex()
        {
            long lastIndex = -1;
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // On an empty History table MAX returns SQL NULL, which arrives as DBNull rather
                // than long, so -1 is returned.
                command.CommandText = "SELECT MAX(HistoryId) FROM History";
                object result = command.ExecuteScalar();
                // Example: rows with ids 1 to 5 give 5. A value returned here can later be passed
                // to GetHistory as firstIndex to fetch only the records added after it.
                if (result is long) // there is a some history records
                {
                    lastIndex = (long)result;
                }
            }
            return lastIndex;
        }

        private static string GetDatabaseScript(string resource)
        {
            string script = string.Empty;
            // The name must be the full manifest name of a resource in the assembly that holds
            // this class.
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
            if (stream == null)
            {
                return script;
            }
            using (StreamReader reader = new StreamReader(stream))
            {
                script = reader.ReadToEnd();
            }
            return script;
        }

        public List<VolumeItem> GetVolumes()
        {
            var resultList = new List<VolumeItem>();
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                command.CommandText = "SELECT VolumeId, VolumeDescriptor FROM Volume";
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The direct casts expect VolumeId as a 64-bit integer and a non-null text
                        // descriptor.
                        long volumeId = (long)reader[0];
                        string volumeDescriptor = (string)reader[1];
                        resultList.Add(new VolumeItem() { VolumeId = volumeId, VolumeDescriptor = volumeDescriptor });
                    }
                }
            }
            return resultList;
        }

        public long GetFolderId(long volumeId, string path)
        {
            // Stays -1 when no folder matches both the volume and the exact path string.
            long id = -1;
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                command.CommandText = "SELECT FolderId FROM Folder WHERE VolumeId=@param1 AND Path=@param2";
                command.Parameters.Add("param1", DbType.Int64).Value = volumeId;
                command.Parameters.Add("param2", DbType.String).Value = path;
                var result = command.ExecuteScalar();
                if (result != null)
                {
                    id = Convert.ToInt64(result, CultureInfo.InvariantCulture);
                }
            }
            return id;
        }

        public long AddPath(long volumeId, string path)
        {
            long folderId = -1;
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // Same insert-then-last_insert_rowid batch as AddVolume, returning the new
                // FolderId.
                command.CommandText = "INSERT INTO Folder (VolumeId, Path) VALUES (@param1, @param2); SELECT last_insert_rowid()";
                command.Parameters.Add("param1", DbType.Int64).Value = volumeId;
                command.Parameters.Add("param2", DbType.String).Value = path;
                var scalar = command.ExecuteScalar();
                if (scalar == null)
                {
                    throw new PathMapperException("Insert folder error, volumeId:" + volumeId.ToString(CultureInfo.InvariantCulture) + ", path:" + path);
                }
                folderId = Convert.ToInt64(scalar, CultureInfo.InvariantCulture);
            }
            return folderId;
        }

        public void GetFolderData(long folderId, out long volumeId, out string path)
        {
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                command.CommandText = "SELECT VolumeId, Path FROM Folder WHERE FolderId=@param";
                command.Parameters.Add("param", DbType.Int64).Value = folderId;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    // Only the first row is read; a folderId with no row throws instead of leaving
                    // the out values unset.
                    if (!reader.Read())
                    {
                        throw new PathMapperException("No folder data fetched, folderId:" + folderId.ToString(CultureInfo.InvariantCulture));
                    }
                    volumeId = Convert.ToInt64(reader[0], CultureInfo.InvariantCulture);
                    path = Convert.ToString(reader[1], CultureInfo.InvariantCulture);
                }
            }
        }

        public void GetVolumeData(long volumeId, out string volumeDescriptor)
        {            
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                command.CommandText = "SELECT VolumeDescriptor FROM Volume WHERE VolumeId=@param";
                command.Parameters.Add("param", DbType.Int64).Value = volumeId;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    // An unknown volumeId throws, so the out value is always assigned when the
                    // method returns normally.
                    if (!reader.Read())
                    {
                        throw new PathMapperException("No volume data fetched, volumeId:" + volumeId.ToString(CultureInfo.InvariantCulture));
                    }
                    volumeDescriptor = Convert.ToString(reader[0], CultureInfo.InvariantCulture);
                }
            }
        }

        public void AddHistory(string oldOID, string newOID, DateTime dateTime)
        {
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                command.CommandText = "INSERT INTO History (OldOID, NewOID, Timestamp) VALUES (@param1, @param2, @param3)";
                command.Parameters.Add("param1", DbType.String).Value = oldOID;
                command.Parameters.Add("param2", DbType.String).Value = newOID;
                // Only Ticks are stored, so a DateTime rebuilt by GetHistory keeps the instant's
                // tick count but has Kind Unspecified.
                command.Parameters.Add("param3", DbType.Int64).Value = dateTime.Ticks;                
                command.ExecuteNonQuery();
            }
        }

        public List<HistoryItem> GetHistory(long firstIndex, long lastIndex)
        {
            List<HistoryItem> items = new List<HistoryItem>();
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // The range is half-open: firstIndex 3 and lastIndex 7 return ids 4 through 7.
                // Rows come back in the order SQLite yields them, since the query has no ORDER BY.
                command.CommandText = "SELECT OldOID, NewOID, Timestamp, HistoryId FROM History WHERE (HistoryId > @param1) AND (HistoryId <= @param2)";
                command.Parameters.Add("param1", DbType.Int64).Value = firstIndex;
                command.Parameters.Add("param2", DbType.Int64).Value = lastIndex;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {                    
                    while (reader.Read())
                    {
                        string oldID = (string)reader[0];
                        string newID = (string)reader[1];
                        long ticks = (long)reader[2];
                        long curHistId = (long)reader[3];
                        // The Timestamp is rebuilt from the stored tick count written by
                        // AddHistory.
                        items.Add(new HistoryItem() { Id = curHistId, OldOID = oldID, NewOID = newID, Timestamp = new DateTime(ticks) });
                    }
                }
            }
            return items;
        }

        public List<FolderItem> GetFoldersForVolumeId(long volumeId)
        {
            List<FolderItem> items = new List<FolderItem>();
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // SQLite accepts == as equality and matches table names without regard to case.
                command.CommandText = "SELECT FolderId, Path FROM FOLDER WHERE (VolumeId == @param)";
                command.Parameters.Add("param", DbType.Int64).Value = volumeId;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        long folderId = (long)reader[0];
                        string folderPath = (string)reader[1];
                        // VolumeId is taken from the argument, not read from the row, because the
                        // WHERE clause already fixes it.
                        items.Add(new FolderItem() { FolderId = folderId, VolumeId = volumeId, FolderPath = folderPath });
                    }
                }
            }
            return items;
        }

        public void UpdateFolder(long folderId, long volumeId, string path)
        {
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // Can move a folder to another volume as well as rename it. A folderId with no row
                // changes nothing and raises no error.
                command.CommandText = "UPDATE Folder SET VolumeId=@param1, Path=@param2 WHERE (FolderId == @param3)";
                command.Parameters.Add("param1", DbType.Int64).Value = volumeId;
                command.Parameters.Add("param2", DbType.String).Value = path;
                command.Parameters.Add("param3", DbType.Int64).Value = folderId;
                command.ExecuteNonQuery();
            }
        }

        public void DeleteFolder(long volumeId, long folderId)
        {
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // Both ids must match, so passing the wrong volume for a folder deletes nothing.
                command.CommandText = "DELETE FROM Folder WHERE VolumeId=@param1 AND FolderId == @param2";
                command.Parameters.Add("param1", DbType.Int64).Value = volumeId;                
                command.Parameters.Add("param2", DbType.Int64).Value = folderId;                
                command.ExecuteNonQuery();
            }
        }

        public void DeleteVolume(string volumeDesc)
        {
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // Removes every volume row with this descriptor. The statement itself touches no
                // Folder rows.
                command.CommandText = "DELETE FROM Volume WHERE VolumeDescriptor=@param1";
                command.Parameters.Add("param1", DbType.String).Value = volumeDesc;
                command.ExecuteNonQuery();
            }
        }

        public void ClearDatabase()
        {
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // History and Folder, whose rows carry VolumeIds, are emptied before Volume.
                // user_version is left unchanged, so the schema scripts are not rerun on the next
                // open.
                command.CommandText = "DELETE FROM History; DELETE FROM Folder; DELETE FROM Volume;";
                command.ExecuteNonQuery();
            }
        }

        #region IDisposable Implementation

        public void Dispose()
        {
            Dispose(true);            
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// disposed is set in finally, so later calls do nothing even if disposing the connection
        /// threw.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                if (!disposed)
                {
                    // Only an explicit Dispose touches the connection; the finalizer passes false
                    // because another managed object may already be finalized at that point.
                    if (disposing)
                    {
                        if (connection != null)
                        {
                            connection.Dispose();
                            connection = null;
                        }
                    }
                }
            }
            finally
            {
                disposed = true;
            }
        }
        #endregion

        ~PathMapperDatabase()
        {
            Dispose(false);
        }

        public void BeginTransaction()
        {
            // Nesting is not supported: a call while a transaction is open is ignored, so one
            // CommitTransaction ends all the work since the first call.
            if (transaction == null)
            {
                transaction = connection.BeginTransaction();
            }
        }

        public void CommitTransaction()
        {
            // This does nothing when no transaction is open. Clearing the field afterwards lets
            // the next BeginTransaction start a new one.
            if (transaction != null)
            {
                transaction.Commit();
                transaction.Dispose();
                transaction = null;
            }
        }

        /// <summary>
        /// True only for an SQLiteException whose result code is Constraint, such as a UNIQUE
        /// violation on insert; any other DbException gives false.
        /// </summary>
        internal static bool IsConstraintViolationException(DbException exception)
        {
            SQLiteException sqlExc = exception as SQLiteException;
            if (sqlExc != null && sqlExc.ResultCode == SQLiteErrorCode.Constraint)
            {
                return true;
            }
            return false;
        }
    }
}
