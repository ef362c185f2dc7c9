/*
 * Persists configuration entries, devices, device message history, telemetry, monitor status and
 * remote requests in a SQLite file, using Dapper to map rows to and from entity objects. The
 * constructor builds a connection string and runs the schema migration before any other method can
 * be called. Each public method then opens its own short-lived connection, and every write runs
 * inside one transaction that is committed on success or rolled back and rethrown on failure.
 * Private helpers take the open connection and transaction and hold the SQL, so several statements
 * in one public call succeed or fail together. Device settings are stored as JSON text and rebuilt
 * into objects when devices are read.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using IxtaVex.Sdk.Entities;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using NLog;
using System;

namespace IxtaVex.Sdk.Storage
{
    /// <summary>
    /// Holds no open connection between calls, so each method stands alone and readers and writers
    /// share nothing but the connection string and serializer options.
    /// </summary>
    public class Database : IDatabase
    {
        private static readonly NLog.Logger _log = LogManager.GetCurrentClassLogger();

        private string _path;
        private string _connectionString;
        /// <summary>
        /// Shared by device serialization and deserialization, so stored JSON uses camelCase names,
        /// omits null properties, and keeps non-ASCII characters unescaped because every Unicode
        /// range is allowed.
        /// </summary>
        private JsonSerializerOptions _options = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        /// <summary>
        /// The path goes through SqliteConnectionStringBuilder so it is quoted correctly in the
        /// connection string, and Init runs last because it needs that string; a schema error
        /// thrown there makes construction fail.
        /// </summary>
        public Database(string path)
        {
            _path = path;

            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = _path
            };
            _connectionString = builder.ToString();

            Init();
        }

        /// <summary>
        /// A null CreatedAt marks an item that has never been saved, so it is inserted; any value
        /// means it is updated by name. Insertion stamps CreatedAt, so a second Put of the same
        /// object updates instead of inserting again.
        /// </summary>
        public void Put(ConfigItem item)
        {
            using var cn = new SqliteConnection(_connectionString);
            cn.Open();

            using var tr = cn.BeginTransaction();
            try
            {
                if (!item.CreatedAt.HasValue)
                {
                    InsertConfig(item, cn, tr);
                }
                else
                {
                    UpdateConfig(item, cn, tr);
                }

                tr.Commit();
            }
            catch
            {
                tr.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Returns null when no config row has the given name.
        /// </summary>
        public ConfigItem? GetConfig(string name)
        {
            using var cn = new SqliteConnection(_connectionString);
            cn.Open();

            return SelectConfig(name, cn, null);
        }

        /// <summary>
        /// Same insert-or-update rule as for config items: a null CreatedAt inserts a new device
        /// row, otherwise the row whose device column matches is updated.
        /// </summary>
        public void Put(DeviceItem deviceItem)
        {
            using var cn = new SqliteConnection(_connectionString);
            cn.Open();

            using var tr = cn.BeginTransaction();
            try
            {
                if (!deviceItem.CreatedAt.HasValue)
                {
                    InsertDevice(deviceItem, cn, tr);
                }
                else 
                {
                    UpdateDevice(deviceItem, cn, tr);
                }
                tr.Commit();
            }
            catch
            {
                tr.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Devices come back sorted by name with their JSON columns already turned into objects by
        /// SelectDevices.
        /// </summary>
        public IEnumerable<DeviceItem> GetDevices()
        {
            using var cn = new SqliteConnection(_connectionString);
            cn.Open();

            return SelectDevices(cn, null);
        }

        /// <summary>
        /// Removes every device row whose device column equals the given identifier; no match
        /// deletes nothing and does not throw.
        /// </summary>
        public void DeleteDevice(string iccid)
        {
            using var cn = new SqliteConnection(_connectionString);
            cn.Open();

            using var tr = cn.BeginTransaction();

            try
            {
                DeleteDevice(iccid, cn, tr);
                tr.Commit();
            }
            catch
            {
                tr.Rollback();
                throw;
            }
        }

        /// <summary>
        /// The whole batch shares one transaction, so a failure on any item rolls back every
        /// history, telemetry and monitor row written for the batch.
        /// </summary>
        public void Put(IEnumerable<DeviceHistoryItem> historyItems)
        {
            using var cn = new SqliteConnection(_connectionString);
            cn.Open();

            using var tr = cn.BeginTransaction();
            try
            {
                foreach (var item in historyItems)
                {
                    InsertHistory(item, cn, tr);
                    // Message code 1 also fans out into three telemetry rows and code 0 into one
                    // monitor row; every other code is kept in history only.
                    if (item.MessageCode == 1) InsertTelemetry(item, cn, tr);
                    else if (item.MessageCode == 0) InsertMonitor(item, cn, tr);
                }
                tr.Commit();
            }
            catch
            {
                tr.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Sets the same requestStatus on every item, matching rows by msgId, inside one
        /// transaction.
        /// </summary>
        public void Put(IEnumerable<RequestHistoryItem> historyItems, string requestStatus)
        {
            using var cn = new SqliteConnection(_connectionString);
            cn.Open();

            using var tr = cn.BeginTransaction();
            try
            {
                foreach (var item in historyItems)
                {
                    UpdateHistory(item, requestStatus, cn, tr);
                }
                tr.Commit();
            }
            catch
            {
                tr.Rollback();
                throw;
            }
        }

        /// <summary>
        /// An empty RequestId means a new request to insert; otherwise the existing row with that
        /// requestId gets its status and update time refreshed.
        /// </summary>
        public void Put(RequestHistoryItem historyItem)
        {
            using var cn = new SqliteConnection(_connectionString);
            cn.Open();

            using var tr = cn.BeginTransaction();
            try
            {
                
                if(string.IsNullOrEmpty(historyItem.RequestId))
                {
                    InsertHistory(historyItem, cn, tr);
                }
                else
                {
                    UpdateHistory(historyItem, cn, tr);
                }
                tr.Commit();
            }
            catch
            {
                tr.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Returns rows for one device and one channel; a null start or end leaves that side of the
        /// time range open.
        /// </summary>
        public IEnumerable<TelemetryItem> GetTelemetry(string device, int ch, DateTimeOffset? start, DateTimeOffset? end)
        {
            using var cn = new SqliteConnection(_connectionString);
            cn.Open();

            return SelectTelemetry(device, ch, start, end, cn, null);
        }

        public IEnumerable<MonitorItem> GetMonitor(string device, DateTimeOffset? start, DateTimeOffset? end)
        {
            using var cn = new SqliteConnection(_connectionString);
            cn.Open();

            return SelectMonitor(device, start, end, cn, null);
        }

        /// <summary>
        /// Returns at most one row, the newest history entry with message code 5 for the device.
        /// </summary>
        public IEnumerable<HistoryItem> GetBoot(string iccid)
        {
            using var cn = new SqliteConnection(_connectionString);
            cn.Open();

            return SelectBoot(iccid, cn, null);
        }

        /// <summary>
        /// Returns up to the 20 newest requests for a device, skipping rows that have no
        /// createdTime.
        /// </summary>
        public IEnumerable<RequestHistoryItem> GetRequest(string iccid)
        {
            using var cn = new SqliteConnection(_connectionString);
            cn.Open();

            return SelectRequest(iccid, cn, null);
        }

        public IEnumerable<RequestHistoryItem> GetRequest(long msgid)
        {
            using var cn = new SqliteConnection(_connectionString);
            cn.Open();

            return SelectRequest(msgid, cn, null);
        }

        /// <summary>
        /// Returns requests whose requestStatus is active, oldest first.
        /// </summary>
        public IEnumerable<RequestHistoryItem> GetActiveRequest()
        {
            using var cn = new SqliteConnection(_connectionString);
            cn.Open();

            return SelectActiveRequest(cn, null);
        }

        /// <summary>
        /// A null messageCode returns every message code; a null start or end leaves that bound
        /// open.
        /// </summary>
        public IEnumerable<HistoryItem> GetHistory(string device, DateTimeOffset? start, DateTimeOffset? end, int? messageCode)
        {
            using var cn = new SqliteConnection(_connectionString);
            cn.Open();

            return SelectHistory(device, start, end, messageCode, cn, null);
        }

        /// <summary>
        /// max over no matching rows yields NULL, so the result is null when the device has no
        /// history, or none with the given code.
        /// </summary>
        public DateTimeOffset? GetLatestTime(string deviceId, int? messageCode)
        {
            using var cn = new SqliteConnection(_connectionString);
            cn.Open();

            // The messageCode filter is appended only when a code is given; Dapper then sends only
            // the parameters the SQL names.
            var sql = "SELECT max(time) FROM history WHERE device=@deviceId";
            if (messageCode.HasValue) { sql += " AND messageCode=@messageCode"; }
            return cn.QueryFirstOrDefault<DateTimeOffset?>(sql, new { deviceId, messageCode });
        }

        /// <summary>
        /// Brings the database schema up to the newest revision. The release table records one row
        /// per applied revision, and each if block moves the schema one step forward and sets
        /// revision for the next block, so a database at revision 1 passes through the blocks for
        /// 2, 3 and 4 in a single call.
        /// </summary>
        private void Init()
        {
            // Dapper's SqlMapper is static, so these handlers apply to every query in the process
            // and must be registered before the first read or write of these types.
            SqlMapper.AddTypeHandler(new DateTimeOffsetHandler());
            SqlMapper.AddTypeHandler(new GuidHandler());
            SqlMapper.AddTypeHandler(new TimeSpanHandler());

            using var cn = new SqliteConnection(_connectionString);
            cn.Open();

            // All migration steps share one transaction, so a failure at any step rolls back every
            // step and leaves the database at its previous revision.
            using var tr = cn.BeginTransaction();
            try
            {
                cn.Execute("CREATE TABLE IF NOT EXISTS release (revision INTEGER PRIMARY KEY, note TEXT, time TEXT)", transaction: tr);

                // max over an empty table is NULL, so a null revision means a database with no
                // release rows, either brand new or created before revisions were tracked.
                var revision = cn.ExecuteScalar<long?>("SELECT max(revision) FROM release", transaction: tr);

                if (revision == null)
                {
                    // release から Revision が取得できない場合、 config テーブルが存在しているかどうかをみる
                    // これが 0 より大きい場合、旧バージョンの Database と判定し、migration を行わない

                    var count = cn.ExecuteScalar<long?>("SELECT count(name) FROM sqlite_master WHERE type='table' AND name='config'", transaction: tr);
                    // A config table with no release rows marks an untracked older layout, which
                    // is refused rather than migrated.
                    if (count > 0) throw new Exception("data フォルダを削除してから実行してください");

                    cn.Execute("INSERT INTO release (revision, note, time) VALUES (1, '初版', '2024-04-20 00:00:00.0+09:00')", transaction: tr);

                    // Revision 1 schema: the base tables and their indexes. Timestamps are TEXT
                    // columns, written through the registered DateTimeOffset handler.
                    cn.Execute(@"CREATE TABLE IF NOT EXISTS history (id INTEGER PRIMARY KEY AUTOINCREMENT, device TEXT, time TEXT, messageCode INTEGER, msgid INTEGER, payload TEXT)", transaction: tr);
                    cn.Execute(@"CREATE INDEX IF NOT EXISTS idx_history_01 ON history (device, time, messageCode, msgid)", transaction: tr);
                    cn.Execute(@"CREATE TABLE IF NOT EXISTS telemetry (id INTEGER PRIMARY KEY AUTOINCREMENT, device TEXT, ch INTEGER, time TEXT, value REAL)", transaction: tr);
                    cn.Execute(@"CREATE INDEX IF NOT EXISTS idx_telemetry_01 ON telemetry (device, ch, time)", transaction: tr);
                    cn.Execute(@"CREATE TABLE IF NOT EXISTS device (id INTEGER PRIMARY KEY AUTOINCREMENT, device TEXT, name TEXT, authentication TEXT, configuration TEXT, property TEXT, createdAt TEXT, updatedAt TEXT)", transaction: tr);
                    cn.Execute(@"CREATE INDEX IF NOT EXISTS idx_device_01 ON device (device)", transaction: tr);
                    cn.Execute(@"CREATE TABLE IF NOT EXISTS config (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, value TEXT, createdAt TEXT, updatedAt TEXT)", transaction: tr);
                    cn.Execute(@"CREATE INDEX IF NOT EXISTS idx_config_01 ON config (name)", transaction: tr);

                    revision = 1;
                }

                // Revision 2 adds the monitor table, filled from message code 0, and the request
                // table used by the RequestHistoryItem methods.
                if (revision == 1)
                {
                    cn.Execute("INSERT INTO release (revision, note, time) VALUES (2, '第2版', '2024-09-12 00:00:00.0+09:00')", transaction: tr);

                    cn.Execute(@"CREATE TABLE IF NOT EXISTS monitor (id INTEGER PRIMARY KEY AUTOINCREMENT, device TEXT, time TEXT, status INTEGER)", transaction: tr);
                    cn.Execute(@"CREATE INDEX IF NOT EXISTS idx_monitor_01 ON monitor (device, time)", transaction: tr);
                    cn.Execute(@"CREATE TABLE IF NOT EXISTS request (id INTEGER PRIMARY KEY AUTOINCREMENT, device TEXT, requestId TEXT, requestMode TEXT, status TEXT, msgId INTEGER, payload TEXT, createdTime TEXT ,updatedTime TEXT, requestStatus TEXT)", transaction: tr);
                    cn.Execute(@"CREATE INDEX IF NOT EXISTS idx_request_01 ON request (requestId)", transaction: tr);

                    revision = 2;
                }

                if (revision == 2)
                {
                    cn.Execute("INSERT INTO release (revision, note, time) VALUES (3, '第3版', '2024-11-04 00:00:00.0+09:00')", transaction: tr);

                    var deviceColumns = cn.Query<string>("SELECT name FROM PRAGMA_TABLE_INFO('device')", transaction: tr);
                    if (deviceColumns.Where(na => na == "information").Count() == 0)
                    {
                        cn.Execute("ALTER TABLE device ADD COLUMN information TEXT", transaction: tr);
                    }

                    var requestColumns = cn.Query<string>("SELECT name FROM PRAGMA_TABLE_INFO('request')", transaction: tr);
                    if (requestColumns.Where(na => na == "title").Count() == 0)
                    {
                        cn.Execute("ALTER TABLE request ADD COLUMN title TEXT", transaction: tr);
                    }

                    revision = 3;
                }

                // Revision 4 repeats the title column check; because of the check the ALTER is
                // skipped when revision 3 already added the column.
                if (revision == 3)
                {
                    cn.Execute("INSERT INTO release (revision, note, time) VALUES (4, '第4版', '2024-11-04 00:00:00.0+09:00')", transaction: tr);

                    var requestColumns = cn.Query<string>("SELECT name FROM PRAGMA_TABLE_INFO('request')", transaction: tr);
                    if (requestColumns.Where(na => na == "title").Count() == 0)
                    {
                        cn.Execute("ALTER TABLE request ADD COLUMN title TEXT", transaction: tr);
                    }

                    revision = 4;
                }

                tr.Commit();
            }
            catch
            {
                // Rollback undoes any partial migration; the rethrow surfaces the error from the
                // constructor.
                tr.Rollback();
                throw;
            }
        }

        private void InsertConfig(ConfigItem item, SqliteConnection cn, SqliteTransaction tr)
        {
            var insertSql = @"
INSERT INTO config (
 name
,value
,createdAt
) VALUES (
 @Name
,@Value
,@CreatedAt)
";
            // Setting CreatedAt before Execute means the row stores the same timestamp the
            // caller's object now holds, and Put will treat the object as saved from then on.
            item.CreatedAt = DateTimeOffset.Now;
            cn.Execute(insertSql, item, tr);
        }

        /// <summary>
        /// Matches on name rather than id, so every config row with that name gets the new value
        /// and updatedAt.
        /// </summary>
        private void UpdateConfig(ConfigItem item, SqliteConnection cn, SqliteTransaction tr)
        {
            var updateSql = @"
UPDATE config SET
 value=@Value
,updatedAt=@UpdatedAt
 WHERE name=@Name
";
            item.UpdatedAt = DateTimeOffset.Now;
            cn.Execute(updateSql, item, tr);
        }

        private ConfigItem? SelectConfig(string name, SqliteConnection cn, SqliteTransaction? tr)
        {
            var selectSql = @"
SELECT
 name
,value
,createdAt
,updatedAt
 FROM config
 WHERE name=@name
";
            // QueryFirstOrDefault yields null when no row matches; with duplicate names the first
            // row the query returns is used.
            return cn.QueryFirstOrDefault<ConfigItem?>(selectSql, new { name = name }, transaction: tr);
        }

        /// <summary>
        /// Writes the Authentication, Configuration and Information strings as the item holds them,
        /// without serializing Conf or Info first.
        /// </summary>
        private void InsertDevice(DeviceItem item, SqliteConnection cn, SqliteTransaction tr)
        {
            var insertSql = @"
INSERT INTO device (
 device
,name
,authentication
,configuration
,information
,property
,createdAt
) VALUES (
 @Device
,@Name
,@Authentication
,@Configuration
,@Information
,@Property
,@CreatedAt
)
";
            item.CreatedAt = DateTimeOffset.Now;
            cn.Execute(insertSql, item, tr);
        }
    
        /// <summary>
        /// Authentication and createdAt are left unchanged; only name, settings and updatedAt are
        /// rewritten for the matching device.
        /// </summary>
        private void UpdateDevice(DeviceItem item, SqliteConnection cn, SqliteTransaction tr)
        {
            var updateSql = @"
UPDATE device SET
 name=@Name
,configuration=@Configuration
,information=@Information
,property=@Property
,updatedAt=@UpdatedAt
 WHERE device=@Device
";
            // Conf and Info are serialized here with the shared options, so the stored JSON
            // follows the current objects rather than any earlier string in Configuration or
            // Information.
            item.Configuration =  JsonSerializer.Serialize(item.Conf, _options);
            item.Information =  JsonSerializer.Serialize(item.Info, _options);
            item.UpdatedAt = DateTimeOffset.Now;
            cn.Execute(updateSql, item, tr);
        }
    
        private IEnumerable<DeviceItem> SelectDevices(SqliteConnection cn, SqliteTransaction? tr)
        {
            var selectSql = @"
SELECT
 device
,name
,authentication
,configuration
,information
,property
,createdAt
,updatedAt
 FROM device
 ORDER BY name
";
            // Dapper buffers rows into a list by default, so the object changes made in the loop
            // below stay on the items that are returned.
            var r = cn.Query<DeviceItem>(selectSql, tr);
            foreach (var p in r) 
            {
                // The JSON columns are parsed only when non-empty; an empty Authentication leaves
                // Auth null, which the default-configuration branch below relies on.
                if (!string.IsNullOrEmpty(p.Authentication)) 
                {
                    p.Auth = JsonSerializer.Deserialize<Sdk.Auth.DeviceAuth>(p.Authentication, _options);
                }
                if (!string.IsNullOrEmpty(p.Configuration)) 
                {
                    p.Conf =  JsonSerializer.Deserialize<DeviceConfiguration>(p.Configuration, _options);
                }
                else 
                {
                    // A device with no stored configuration gets a default layout: four channels
                    // numbered 0 to 3 named CH0 to CH3, and three outputs numbered 0 to 2 named
                    // OUT1 to OUT3.
                    p.Conf = new DeviceConfiguration 
                    {
                        Chs = new(4) {
                            new ChConfiguration {
                                Number = 0,
                                Name = "CH0",
                                IsEnabled = false
                            },
                            new ChConfiguration {
                                Number = 1,
                                Name = "CH1",
                            },
                            new ChConfiguration {
                                Number = 2,
                                Name = "CH2",
                            },
                            new ChConfiguration {
                                Number = 3,
                                Name = "CH3",
                            },
                        },
                        Outs = new(3) {
                            new OutConfiguration {
                                Number = 0,
                                Name = "OUT1"
                            },
                            new OutConfiguration {
                                Number = 1,
                                Name = "OUT2"
                            },
                            new OutConfiguration {
                                Number = 2,
                                Name = "OUT3"
                            },
                        }
                    };

                    // TryParse leaves 0 when Auth is null or Schedule is not a number, so only a
                    // Schedule of exactly 1 adds schedules; for example "1" gives 32 entries
                    // numbered 0 to 31, while "2" or null gives none.
                    int.TryParse(p.Auth?.Schedule, out int schedule);
                    if (schedule == 1)
                    {
                        p.Conf.Schedules = Enumerable.Range(0, 32)
                            .Select(n => new ScheduleConfiguration { Number = n })
                            .ToList();
                    }
                }
                // Information is parsed whether or not the default configuration was built.
                if (!string.IsNullOrEmpty(p.Information)) 
                {
                    p.Info =  JsonSerializer.Deserialize<DeviceInfo>(p.Information, _options);
                }
            }
            return r;
        }

        private void DeleteDevice(string iccid, SqliteConnection cn, SqliteTransaction tr)
        {
            var sql = @"
DELETE FROM device
 WHERE device=@iccid
";
            cn.Execute(sql, new { iccid = iccid }, tr);
        }

        /// <summary>
        /// Stores the raw message with its code and msgid; telemetry and monitor rows are written
        /// separately by the caller.
        /// </summary>
        private void InsertHistory(DeviceHistoryItem item, SqliteConnection cn, SqliteTransaction tr)
        {
            var insertSql = @"
INSERT INTO history (
 device
,time
,messageCode
,msgid
,payload
) VALUES (
 @Device
,@Time
,@MessageCode
,@Msgid
,@Payload
)
";
            cn.Execute(insertSql, item, tr);
        }

        /// <summary>
        /// Maps the request's Status to requestStatus: empty gives an empty string, SCHEDULED or
        /// IN_PROGRESS gives active, any other value gives archive. Only active rows are returned
        /// by SelectActiveRequest.
        /// </summary>
        private void InsertHistory(RequestHistoryItem item, SqliteConnection cn, SqliteTransaction tr)
        {
            if(string.IsNullOrEmpty(item.Status))
            {
                item.RequestStatus = "";
            }
            else if(item.Status == "SCHEDULED" || item.Status == "IN_PROGRESS")
            {
                item.RequestStatus = "active";
            }
            else
            {
                item.RequestStatus = "archive";
            }

            // The INSERT ... SELECT with WHERE NOT EXISTS writes nothing when a row with the same
            // requestId already exists, so repeating a request does not create a duplicate and
            // does not throw.
            var insertSql = @"
  INSERT INTO request (
  device
  ,createdTime
  ,updatedTime
  ,requestId
  ,requestMode
  ,status
  ,msgId
  ,requestStatus
  ,payload
  ,title
) 
SELECT
  @Device
  ,@CreatedTime
  ,@UpdatedTime
  ,@RequestId
  ,@RequestMode
  ,@Status
  ,@MsgId
  ,@RequestStatus
  ,@Payload
  ,@Title
  WHERE NOT EXISTS (
    SELECT 1
    FROM request
    WHERE requestId = @RequestId
 )
";
            cn.Execute(insertSql, item, tr);
        }

        /// <summary>
        /// Overwrites requestStatus with the caller's value instead of deriving it from Status, and
        /// rewrites every listed column of each row with the given msgId.
        /// </summary>
        private void UpdateHistory(RequestHistoryItem item, string requestStatus, SqliteConnection cn, SqliteTransaction tr)
        {
            item.RequestStatus = requestStatus;
            var insertSql = @"
UPDATE request SET
 device=@Device
,requestId=@RequestId
,requestMode=@RequestMode
,payload=@Payload
,createdTime=@CreatedTime
,updatedTime=@UpdatedTime
,status=@Status
,requestStatus=@RequestStatus
 WHERE msgId=@MsgId
";
            cn.Execute(insertSql, item, tr);
        }

        /// <summary>
        /// Uses the same Status-to-requestStatus mapping as the insert, so a request moving from
        /// IN_PROGRESS to a final status drops out of the active list.
        /// </summary>
        private void UpdateHistory(RequestHistoryItem item, SqliteConnection cn, SqliteTransaction tr)
        {
            if(string.IsNullOrEmpty(item.Status))
            {
                item.RequestStatus = "";
            }
            else if(item.Status == "SCHEDULED" || item.Status == "IN_PROGRESS")
            {
                item.RequestStatus = "active";
            }
            else
            {
                item.RequestStatus = "archive";
            }
            var insertSql = @"
UPDATE request SET
 updatedTime=@UpdatedTime
,status=@Status
,requestStatus=@RequestStatus
 WHERE requestId=@RequestId
";
            cn.Execute(insertSql, item, tr);
        }

        /// <summary>
        /// Builds the WHERE clause from the non-null filters, while the values themselves stay
        /// bound parameters.
        /// </summary>
        private IEnumerable<HistoryItem> SelectHistory(string device, DateTimeOffset? start, DateTimeOffset? end, int? messageCode, SqliteConnection cn, SqliteTransaction tr)
        {
            var wheres = new List<string> { "device=@device" };
            if (start != null) { wheres.Add("time>=@start"); }
            // The end bound is moved one day later and compared with <=, so an end at midnight of
            // a day covers records during that day and also those exactly at the next midnight.
            if (end != null) { end = end.Value.AddDays(1); wheres.Add("time<=@end"); }
            if (messageCode != null) { wheres.Add("messageCode=@messageCode"); }

            var wheresSql = string.Join(" AND ", wheres);

            var selectSql = @"
SELECT
 device 
,time
,messageCode
,msgid
,payload
 FROM history
 WHERE " + wheresSql + @"
 ORDER BY time
";
            return cn.Query<HistoryItem>(selectSql, new { device = device, start = start, end = end, messageCode = messageCode }, transaction: tr);
        }

        /// <summary>
        /// Turns one message into three telemetry rows, channels 1, 2 and 3, all with the message
        /// time; channel 0 is never written here.
        /// </summary>
        private void InsertTelemetry(DeviceHistoryItem item, SqliteConnection cn, SqliteTransaction tr)
        {
            var insertSql = @"
INSERT INTO telemetry (
 device
,ch
,time
,value
) VALUES (
 @Device
,@Ch
,@Time
,@Value
)
";
            cn.Execute(insertSql, new { Device = item.Device, Ch = 1, Time = item.Time, Value = item.Message.Ch1 }, tr);
            cn.Execute(insertSql, new { Device = item.Device, Ch = 2, Time = item.Time, Value = item.Message.Ch2 }, tr);
            cn.Execute(insertSql, new { Device = item.Device, Ch = 3, Time = item.Time, Value = item.Message.Ch3 }, tr);
        }

        /// <summary>
        /// The channel filter sits after the optional time filters and always applies.
        /// </summary>
        private IEnumerable<TelemetryItem> SelectTelemetry(string device, int ch, DateTimeOffset? start, DateTimeOffset? end, SqliteConnection cn, SqliteTransaction tr)
        {
            var wheres = new List<string> { "device=@device" };
            if (start != null) { wheres.Add("time>=@start"); }
            // The same one-day extension of the end bound as in SelectHistory.
            if (end != null) { end = end.Value.AddDays(1); wheres.Add("time<=@end"); }
            var wheresSql = string.Join(" AND ", wheres);

            var selectSql = @"
SELECT
 device
,ch
,time
,value
 FROM telemetry
 WHERE " + wheresSql + @"
 AND ch=@ch
 ORDER BY time
";
            return cn.Query<TelemetryItem>(selectSql, new { device = device, ch = ch, start = start, end = end }, transaction: tr);
        }

        /// <summary>
        /// Monitor rows for one device in time order, with the same optional time bounds as history
        /// and telemetry.
        /// </summary>
        private IEnumerable<MonitorItem> SelectMonitor(string device, DateTimeOffset? start, DateTimeOffset? end, SqliteConnection cn, SqliteTransaction tr)
        {
            var wheres = new List<string> { "device=@device" };
            if (start != null) { wheres.Add("time>=@start"); }
            if (end != null) { end = end.Value.AddDays(1); wheres.Add("time<=@end"); }
            var wheresSql = string.Join(" AND ", wheres);

            var selectSql = @"
SELECT
 device
,time
,status
 FROM monitor
 WHERE " + wheresSql + @"
 ORDER BY time
";
            return cn.Query<MonitorItem>(selectSql, new { device = device, start = start, end = end }, transaction: tr);
        }

        /// <summary>
        /// Message code 5 is fixed in the SQL; ORDER BY time DESC with LIMIT 1 keeps only the
        /// newest match.
        /// </summary>
        private IEnumerable<HistoryItem> SelectBoot(string device, SqliteConnection cn, SqliteTransaction tr)
        {
            var wheres = new List<string> { "device=@device" };
            wheres.Add("messageCode=5");
            var wheresSql = string.Join(" AND ", wheres);

            var selectSql = @"
SELECT
 device
,time
,payload
 FROM history
 WHERE " + wheresSql + @"
 ORDER BY time DESC
 LIMIT 1
";
            return cn.Query<HistoryItem>(selectSql, new { device = device }, transaction: tr);
        }

        /// <summary>
        /// Copies the device, time and the message's Status into one monitor row.
        /// </summary>
        private void InsertMonitor(DeviceHistoryItem item, SqliteConnection cn, SqliteTransaction tr)
        {
            var insertSql = @"
INSERT INTO monitor (
 device
,time
,status
) VALUES (
 @Device
,@Time
,@Status
)
";
            cn.Execute(insertSql, new { item.Device, item.Time, item.Message.Status }, tr);
        }

        /// <summary>
        /// Rows with no createdTime are left out, and the newest 20 by createdTime are returned.
        /// </summary>
        private IEnumerable<RequestHistoryItem> SelectRequest(string iccid, SqliteConnection cn, SqliteTransaction tr)
        {
            var selectSql = @"
SELECT
 device
,createdTime
,updatedTime
,requestId
,requestMode
,status
,msgId
,requestStatus
,payload
,title
 FROM request
 WHERE device=@iccid
 AND createdTime IS NOT NULL
 ORDER BY createdTime DESC
 LIMIT 20
";
            return cn.Query<RequestHistoryItem>(selectSql, new { iccid = iccid }, transaction: tr);
        }

        /// <summary>
        /// Matches on msgId, so more than one row can come back, up to 20 and newest first.
        /// </summary>
        private IEnumerable<RequestHistoryItem> SelectRequest(long msgid, SqliteConnection cn, SqliteTransaction tr)
        {
            var selectSql = @"
SELECT
 device
,createdTime
,updatedTime
,requestId
,requestMode
,status
,msgId
,requestStatus
,payload
,title
 FROM request
 WHERE msgId=@msgid
 ORDER BY createdTime DESC
 LIMIT 20
";
            return cn.Query<RequestHistoryItem>(selectSql, new { msgid = msgid }, transaction: tr);
        }

        /// <summary>
        /// The condition is a fixed literal and the SELECT omits title, so that property is left
        /// unset on the returned items.
        /// </summary>
        private IEnumerable<RequestHistoryItem> SelectActiveRequest(SqliteConnection cn, SqliteTransaction tr)
        {
            var wheresSql = "requestStatus='active'";

            var selectSql = @"
SELECT
 device
,createdTime
,updatedTime
,requestId
,requestMode
,status
,msgId
,requestStatus
,payload
 FROM request
 WHERE " + wheresSql + @"
 ORDER BY createdTime
";
            return cn.Query<RequestHistoryItem>(selectSql, tr);
        }

    }
}
