/*
 * Stores a household budget in a local SQLite file: profiles, a catalog of groups, subgroups and
 * positions, and per-month ledger rows holding plan and actual amounts in cents. InitializeAsync
 * must run first, because it sets DatabasePath, takes an exclusive lock file, checks the file's
 * shape and version, backs up older files and migrates them. Every public operation except the
 * static import goes through RunAsync, so operations run one at a time and each opens and closes
 * its own unpooled connection. Backups, restores and imports copy whole databases with SQLite's
 * online backup and check the copy's integrity and foreign keys. An injected limit caps how many
 * profiles can be added or written to.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using BelbeZa.Haushaltsplan.Models;
using System.Threading;
using System.Threading.Tasks;
namespace BelbeZa.Haushaltsplan.Data
{
 public sealed class DatabaseService : IDisposable
 {
  public const int SchemaVersion = 2;
  /// <summary>
  /// _instanceLock is held with FileShare.None from InitializeAsync until Dispose, so a second
  /// service opening the same database fails. _profileLimit is called again on every read of
  /// ProfileLimit, so a changed limit applies to the next call.
  /// </summary>
  FileStream _instanceLock; readonly Func<int> _profileLimit;
  /// <summary>
  /// Column ordinals are fixed: 0 Id, 1 SubGroupId, 2 Label, 3 FieldKey, 4 and 5 subgroup name and
  /// code, 6 Kind, 7 a combined sort key. ReadPosition depends on these, and GetReportAsync appends
  /// its columns from ordinal 8. The sort key packs the three orders, so group 2, subgroup 3,
  /// position 5 gives 20305. This only stays unambiguous while subgroup and position orders are
  /// below 100.
  /// </summary>
  const string PositionSelect = "SELECT p.Id,p.SubGroupId,p.Label,p.FieldKey,s.Name,s.Code,g.Kind,g.SortOrder*10000+s.SortOrder*100+p.SortOrder FROM Positions p JOIN SubGroups s ON s.Id=p.SubGroupId JOIN Groups g ON g.Id=s.GroupId";
  /// <summary>
  /// Initial and maximum count of 1, so only one operation holds the gate at a time.
  /// </summary>
  readonly SemaphoreSlim _gate=new SemaphoreSlim(1,1);
  public DatabaseService(Func<int> profileLimit=null){_profileLimit=profileLimit ?? (() => 1);}
  /// <summary>
  /// Clamped so that a delegate returning 0 or a negative number still permits one profile.
  /// </summary>
  int ProfileLimit => Math.Max(1,_profileLimit());
  /// <summary>
  /// Only the lowest-Id profiles up to the limit are writable. With limit 1 and profiles 1 and 3,
  /// profile 3 counts two Ids at or below it and is refused, while profile 1 counts one and passes.
  /// A missing Id above the limit is reported as a license error before the existence check runs.
  /// </summary>
  void EnsureProfileWritable(SQLiteConnection c,SQLiteTransaction tx,int profileId)
  {
   using(var p=new SQLiteCommand("SELECT COUNT(*) FROM Profiles WHERE Id<=@id",c,tx))
   {p.Parameters.AddWithValue("@id",profileId);if(Convert.ToInt32(p.ExecuteScalar())>ProfileLimit)throw new Licensing.LicenseRequiredException();}
   using(var p=new SQLiteCommand("SELECT COUNT(*) FROM Profiles WHERE Id=@id",c,tx))
   {p.Parameters.AddWithValue("@id",profileId);if(Convert.ToInt32(p.ExecuteScalar())!=1)throw new InvalidOperationException("Das Profil existiert nicht.");}
  }
  public string DatabasePath{get;private set;}
  public string MigrationBackup{get;private set;}
  /// <summary>
  /// Pooling is off, so disposing a connection really closes the file, which matters before files
  /// are moved or overwritten. FailIfMissing is set only for read-only opens, so a writable open
  /// creates the file. Foreign keys are switched on per connection.
  /// </summary>
  SQLiteConnection Open(string path=null,bool readOnly=false)
  {
   var conn=new SQLiteConnection(new SQLiteConnectionStringBuilder
   {
    DataSource=path ?? DatabasePath,Version=3,Pooling=false,ReadOnly=readOnly,FailIfMissing=readOnly,DefaultTimeout=15
   }.ConnectionString);
   conn.Open();
   using(var c=new SQLiteCommand("PRAGMA foreign_keys=ON; PRAGMA busy_timeout=15000;",conn))c.ExecuteNonQuery();
   return conn;
  }
  public async Task InitializeAsync(string path)
  {
   DatabasePath=Path.GetFullPath(path);
   // Rejects network paths before anything is created or locked.
   if(new Uri(DatabasePath).IsUnc)throw new InvalidOperationException("Bitte eine lokale Datenbank wählen. SQLite im WAL-Modus wird hier nicht auf Netzwerkfreigaben unterstützt.");
   Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath));
   // The lock sits beside the database as a separate file, and the database file itself is never
   // opened exclusively.
   try{_instanceLock=new FileStream(DatabasePath+".app.lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
   catch(IOException ex){throw new IOException("Diese Datenbank ist bereits geöffnet oder der Datenordner ist nicht zugänglich.",ex);}
   await RunAsync(() => {
    if(File.Exists(DatabasePath))
    {
     using(var probe=Open())
     {
      // A file without any tables (zero bytes, or left by a first start that failed before the
      // migration committed) is set up like a new one; any other file must have the known shape.
      if(Convert.ToInt32(Scalar(probe,"SELECT COUNT(*) FROM sqlite_master WHERE type='table'"))>0)ValidateShape(probe);
      // Checked before any write, so a file from a newer schema is left untouched.
      int versionBefore=Convert.ToInt32(Scalar(probe,"PRAGMA user_version"));
      if(versionBefore>SchemaVersion)throw new InvalidOperationException("Die Datenbank stammt aus einer neueren Programmversion.");
      // A backup is taken only when a real older database is about to be migrated. A table-less
      // file has no Profiles table and gets none.
      if(versionBefore<SchemaVersion && TableExists(probe,"Profiles"))
       MigrationBackup=BackupCore(Path.Combine(Path.GetDirectoryName(DatabasePath),"Sicherungen"),"vor_Migration");
     }
    }
    using(var conn=Open())
    {
     // WAL mode is stored in the database file, so later connections keep it.
     Execute(conn,null,"PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;");
     Migrate(conn);
     Validate(conn);
    }
    return true;
   });
  }
  /// <summary>
  /// The action runs on the thread pool while the semaphore is held. The finally block releases the
  /// gate even when the action throws, and the exception reaches the caller through the task. Code
  /// already inside an action must not call RunAsync again, since the gate has count 1 and would
  /// never be released.
  /// </summary>
  async Task<T> RunAsync<T>(Func<T> action)
  {
   await _gate.WaitAsync().ConfigureAwait(false);
   try{return await Task.Run(action).ConfigureAwait(false);}finally{_gate.Release();}
  }
  static bool TableExists(SQLiteConnection c,string name,SQLiteTransaction tx=null){using(var q=new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@n",c,tx)){q.Parameters.AddWithValue("@n",name);return Convert.ToInt32(q.ExecuteScalar())!=0;}}
  static object Scalar(SQLiteConnection c,string sql){using(var q=new SQLiteCommand(sql,c))return q.ExecuteScalar();}
  static void Execute(SQLiteConnection c,SQLiteTransaction tx,string sql){using(var q=new SQLiteCommand(sql,c,tx))q.ExecuteNonQuery();}
  /// <summary>
  /// Runs on every start and after every restore. The CREATE ... IF NOT EXISTS statements, the
  /// upserts and the guarded inserts make repeated runs harmless. The version bump and every change
  /// commit together or not at all.
  /// </summary>
  static void Migrate(SQLiteConnection c)
  {
   int version=Convert.ToInt32(Scalar(c,"PRAGMA user_version"));
   if(version>SchemaVersion)throw new InvalidOperationException("Nicht unterstützte Datenbankversion.");
   using(var tx=c.BeginTransaction())
   {
    Execute(c,tx,@"
CREATE TABLE IF NOT EXISTS Profiles(Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL UNIQUE, Created TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS Groups(Id INTEGER PRIMARY KEY AUTOINCREMENT,Code TEXT NOT NULL UNIQUE,Name TEXT NOT NULL,Kind INTEGER NOT NULL,SortOrder INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS SubGroups(Id INTEGER PRIMARY KEY AUTOINCREMENT,GroupId INTEGER NOT NULL REFERENCES Groups(Id),Code TEXT NOT NULL UNIQUE,Name TEXT NOT NULL,SortOrder INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS Positions(Id INTEGER PRIMARY KEY AUTOINCREMENT,SubGroupId INTEGER NOT NULL REFERENCES SubGroups(Id),FieldKey TEXT NOT NULL UNIQUE,Label TEXT NOT NULL,Unit TEXT NOT NULL,SortOrder INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS Ledger(
 ProfileId INTEGER NOT NULL REFERENCES Profiles(Id), PositionId INTEGER NOT NULL REFERENCES Positions(Id), Period TEXT NOT NULL,
 PlanCents INTEGER, ActualCents INTEGER, IntervalMonths INTEGER NOT NULL DEFAULT 1 CHECK(IntervalMonths IN(1,3,6,12)),
 Note TEXT NOT NULL DEFAULT '', LastChange TEXT NOT NULL,
 PRIMARY KEY(ProfileId,PositionId,Period),
 CHECK(PlanCents IS NULL OR typeof(PlanCents)='integer'), CHECK(ActualCents IS NULL OR typeof(ActualCents)='integer'));
CREATE INDEX IF NOT EXISTS IX_Ledger_ProfilePeriod ON Ledger(ProfileId,Period);
CREATE TABLE IF NOT EXISTS AppMeta(Key TEXT PRIMARY KEY,Value TEXT NOT NULL);");
    // Converts the older Entries table into Ledger. Each Value is read as a double and turned into
    // cents as a plan amount with a monthly interval. All rows are read before inserting so the
    // reader is closed first. INSERT OR IGNORE keeps any Ledger row that already has the same key.
    if(version<2 && TableExists(c,"Entries",tx))
    {
     var rows=new List<Tuple<int,int,string,long>>();
     using(var q=new SQLiteCommand("SELECT ProfileId,PositionId,Period,Value FROM Entries",c,tx))
     using(var r=q.ExecuteReader())while(r.Read())rows.Add(Tuple.Create(r.GetInt32(0),r.GetInt32(1),r.GetString(2),Money.Cents(Convert.ToDecimal(r.GetDouble(3)))));
     foreach(var row in rows)
     using(var q=new SQLiteCommand("INSERT OR IGNORE INTO Ledger(ProfileId,PositionId,Period,PlanCents,IntervalMonths,LastChange)\n VALUES(@p,@i,@m,@v,1,@t)",c,tx))
     {q.Parameters.AddWithValue("@p",row.Item1);q.Parameters.AddWithValue("@i",row.Item2);q.Parameters.AddWithValue("@m",row.Item3);q.Parameters.AddWithValue("@v",row.Item4);q.Parameters.AddWithValue("@t",DateTime.UtcNow.ToString("O"));q.ExecuteNonQuery();}
    }
    // Reseeded on each migration, so name, kind and order changes in the catalog reach existing
    // databases. Rows are matched by their codes and field keys.
    SeedCatalog(c,tx);
    // Creates the default profile only when the table is empty.
    using(var q=new SQLiteCommand("INSERT INTO Profiles(Name,Created) SELECT 'Standard',@t WHERE NOT EXISTS(SELECT 1 FROM Profiles)",c,tx)){q.Parameters.AddWithValue("@t",DateTime.UtcNow.ToString("O"));q.ExecuteNonQuery();}
    // SchemaVersion is a compile-time integer, so interpolating it into the SQL is fixed text.
    Execute(c,tx,$"PRAGMA user_version={SchemaVersion}; INSERT OR REPLACE INTO AppMeta(Key,Value) VALUES('CatalogVersion','{SchemaVersion}');");
    tx.Commit();
   }
  }
  /// <summary>
  /// Each group is upserted and its Id looked up again, because the update path of an upsert yields
  /// no new row id. Subgroups and positions then use that parent Id. Position SortOrder is
  /// renumbered 1, 2, 3… per subgroup in catalog order, and a missing unit becomes EUR.
  /// </summary>
  static void SeedCatalog(SQLiteConnection c,SQLiteTransaction tx)
  {
   foreach(var g in Catalog.Build())
   {
    Upsert(c,tx,"Groups","Code",g.Code,new Dictionary<string,object>{["Name"]=g.Name,["Kind"]=(int)g.Kind,["SortOrder"]=g.SortOrder});
    long gid=FindId(c,tx,"Groups","Code",g.Code);
    foreach(var s in g.SubGroups)
    {
     Upsert(c,tx,"SubGroups","Code",s.Code,new Dictionary<string,object>{["GroupId"]=gid,["Name"]=s.Name,["SortOrder"]=s.SortOrder});
     long sid=FindId(c,tx,"SubGroups","Code",s.Code);
     int order=0;
     foreach(var p in s.Positions)
      Upsert(c,tx,"Positions","FieldKey",p.FieldKey,new Dictionary<string,object>{["SubGroupId"]=sid,["Label"]=p.Label,["Unit"]=p.Unit ?? "EUR",["SortOrder"]=++order});
    }
   }
  }
  /// <summary>
  /// Table and column names are concatenated into the SQL, and only the value is a parameter. If no
  /// row matches, ExecuteScalar returns null and Convert.ToInt64 turns that into 0.
  /// </summary>
  static long FindId(SQLiteConnection c,SQLiteTransaction tx,string table,string key,string value)
  {
   using(var q=new SQLiteCommand("SELECT Id FROM "+table+" WHERE "+key+"=@key",c,tx)){q.Parameters.AddWithValue("@key",value);return Convert.ToInt64(q.ExecuteScalar());}
  }
  static void Upsert(SQLiteConnection c,SQLiteTransaction tx,string table,string key,string value,Dictionary<string,object> fields)
  {
   var names=fields.Keys.ToList();
   using(var q=new SQLiteCommand("INSERT INTO "+table+"("+key+","+string.Join(",",names)+") VALUES(@key,"+string.Join(",",names.Select(n=>"@"+n))+") ON CONFLICT("+key+") DO UPDATE SET "+string.Join(",",names.Select(n=>n+"=excluded."+n)),c,tx))
   {
    q.Parameters.AddWithValue("@key",value);foreach(var f in fields)q.Parameters.AddWithValue("@"+f.Key,f.Value);q.ExecuteNonQuery();
   }
  }
  public Task<List<Profile>> GetProfilesAsync()
  {
   return RunAsync(() => {
    var list=new List<Profile>();using(var conn=Open())using(var q=new SQLiteCommand("SELECT Id,Name FROM Profiles ORDER BY Name COLLATE NOCASE",conn))using(var r=q.ExecuteReader())while(r.Read())list.Add(new Profile{Id=r.GetInt32(0),Name=r.GetString(1)});return list;
   });
  }
  /// <summary>
  /// The name is trimmed and must be 1 to 100 characters. With limit 2, a second profile is allowed
  /// at count 1 and a third is refused at count 2. The explicit NOCASE duplicate check is needed
  /// because the UNIQUE constraint on Name uses the default case-sensitive comparison. The new Id
  /// comes from last_insert_rowid in the same command before the commit.
  /// </summary>
  public Task<int> AddProfileAsync(string name)
  {
   return RunAsync(() => {
    name=(name ?? "").Trim();
    if(name.Length==0 || name.Length>100)throw new InvalidOperationException("Der Profilname muss 1 bis 100 Zeichen enthalten.");
    using(var conn=Open())using(var tx=conn.BeginTransaction())
    {
     using(var count=new SQLiteCommand("SELECT COUNT(*) FROM Profiles",conn,tx))
      if(Convert.ToInt32(count.ExecuteScalar())>=ProfileLimit)throw new Licensing.LicenseRequiredException();
     using(var q=new SQLiteCommand("SELECT COUNT(*) FROM Profiles WHERE Name=@n COLLATE NOCASE",conn,tx))
     {q.Parameters.AddWithValue("@n",name);if(Convert.ToInt32(q.ExecuteScalar())>0)throw new InvalidOperationException("Dieses Profil existiert bereits.");}
     using(var q=new SQLiteCommand("INSERT INTO Profiles(Name,Created) VALUES(@n,@t);SELECT last_insert_rowid();",conn,tx))
     {
      q.Parameters.AddWithValue("@n",name);q.Parameters.AddWithValue("@t",DateTime.UtcNow.ToString("O"));
      int id=Convert.ToInt32(q.ExecuteScalar());tx.Commit();return id;
     }
    }
   });
  }
  public Task<List<Category>> GetCategoriesAsync()
  {
   return RunAsync(() => {
    // SortOrder here is group order times 100 plus subgroup order.
    var list=new List<Category>();using(var conn=Open())using(var q=new SQLiteCommand("SELECT s.Id,s.Code,s.Name,g.Kind,g.SortOrder*100+s.SortOrder FROM SubGroups s JOIN Groups g ON g.Id=s.GroupId ORDER BY g.SortOrder,s.SortOrder",conn))using(var r=q.ExecuteReader())while(r.Read())list.Add(new Category{Id=r.GetInt32(0),Code=r.GetString(1),Name=r.GetString(2),Kind=(GroupKind)r.GetInt32(3),SortOrder=r.GetInt32(4)});return list;
   });
  }
  public Task<List<Position>> GetPositionsAsync()
  {
   return RunAsync(() => {
    var list=new List<Position>();using(var conn=Open())using(var q=new SQLiteCommand(PositionSelect+" ORDER BY g.SortOrder,s.SortOrder,p.SortOrder",conn))using(var r=q.ExecuteReader())while(r.Read())list.Add(ReadPosition(r));return list;
   });
  }
  static Position ReadPosition(SQLiteDataReader r)
  {return new Position{Id=r.GetInt32(0),CategoryId=r.GetInt32(1),Label=r.GetString(2),FieldKey=r.GetString(3),CategoryName=r.GetString(4),CategoryCode=r.GetString(5),Kind=(GroupKind)r.GetInt32(6),SortOrder=r.GetInt32(7)};}
  /// <summary>
  /// Keys are position Ids. Positions without a row for that month are simply absent, and the
  /// Ledger primary key rules out duplicate keys for Add.
  /// </summary>
  public Task<Dictionary<int,Entry>> GetMonthAsync(int profileId,DateTime month)
  {
   return RunAsync(() => {
    var map=new Dictionary<int,Entry>();using(var conn=Open())using(var q=new SQLiteCommand("SELECT PositionId,PlanCents,ActualCents,IntervalMonths,Note FROM Ledger WHERE ProfileId=@p AND Period=@m",conn))
    {
     q.Parameters.AddWithValue("@p",profileId);q.Parameters.AddWithValue("@m",MonthKey(month));using(var r=q.ExecuteReader())while(r.Read())map.Add(r.GetInt32(0),ReadEntry(r,0));
    }
    return map;
   });
  }
  /// <summary>
  /// Reads five columns starting at offset, mapping NULL cents to null so that "not entered"
  /// differs from zero.
  /// </summary>
  static Entry ReadEntry(SQLiteDataReader r,int offset)
  {
   return new Entry
   {
    PositionId=r.GetInt32(offset),
    PlanCents=r.IsDBNull(offset+1)?(long?)null:r.GetInt64(offset+1),
    ActualCents=r.IsDBNull(offset+2)?(long?)null:r.GetInt64(offset+2),
    IntervalMonths=r.GetInt32(offset+3),Note=r.GetString(offset+4)
   };
  }
  /// <summary>
  /// All entries share one transaction. An invalid interval or a refused profile throws before
  /// Commit, and disposing the transaction discards the whole batch. An entry with no plan, no
  /// actual and a blank or whitespace-only note deletes its row instead of storing an empty one.
  /// </summary>
  public Task<bool> SaveAsync(int profileId,DateTime month,List<Entry> entries)
  {
   return RunAsync(() => {
    using(var conn=Open())using(var tx=conn.BeginTransaction())
    {
     EnsureProfileWritable(conn,tx,profileId);
     foreach(var e in entries)
     {
      if(e.IntervalMonths!=1 && e.IntervalMonths!=3 && e.IntervalMonths!=6 && e.IntervalMonths!=12)throw new InvalidOperationException("Ungültiger Zahlungsrhythmus.");
      string sql=(e.PlanCents.HasValue || e.ActualCents.HasValue || !string.IsNullOrWhiteSpace(e.Note))
       ?"INSERT INTO Ledger(ProfileId,PositionId,Period,PlanCents,ActualCents,IntervalMonths,Note,LastChange) VALUES(@p,@i,@m,@plan,@actual,@interval,@note,@time)\n ON CONFLICT(ProfileId,PositionId,Period) DO UPDATE SET PlanCents=excluded.PlanCents,ActualCents=excluded.ActualCents,IntervalMonths=excluded.IntervalMonths,Note=excluded.Note,LastChange=excluded.LastChange"
       :"DELETE FROM Ledger WHERE ProfileId=@p AND PositionId=@i AND Period=@m";
      using(var q=new SQLiteCommand(sql,conn,tx))
      {
       q.Parameters.AddWithValue("@p",profileId);q.Parameters.AddWithValue("@i",e.PositionId);q.Parameters.AddWithValue("@m",MonthKey(month));
       q.Parameters.AddWithValue("@plan",e.PlanCents ?? (object)DBNull.Value);q.Parameters.AddWithValue("@actual",e.ActualCents ?? (object)DBNull.Value);
       q.Parameters.AddWithValue("@interval",e.IntervalMonths);q.Parameters.AddWithValue("@note",e.Note ?? "");q.Parameters.AddWithValue("@time",DateTime.UtcNow.ToString("O"));
       q.ExecuteNonQuery();
      }
     }
     tx.Commit();
    }
    return true;
   });
  }
  /// <summary>
  /// Replace inserts the ledger columns before the FROM, giving them ordinals 8 to 13, with
  /// PositionId at 9 where ReadEntry starts. Ledger is then cross-joined and filtered in WHERE.
  /// Periods are compared as text, and the zero-padded yyyy-MM-01 keys sort chronologically.
  /// MonthKey maps any day of a month to its first, so the month of to is included.
  /// </summary>
  public Task<List<ReportRecord>> GetReportAsync(int profileId,DateTime from,DateTime to)
  {
   return RunAsync(() => {
    var list=new List<ReportRecord>();using(var conn=Open())using(var q=new SQLiteCommand(PositionSelect.Replace(" FROM Positions",",l.Period,l.PositionId,l.PlanCents,l.ActualCents,l.IntervalMonths,l.Note FROM Positions")+", Ledger l WHERE l.PositionId=p.Id AND l.ProfileId=@profile AND l.Period>=@from AND l.Period<=@to ORDER BY g.SortOrder,s.SortOrder,p.SortOrder,l.Period",conn))
    {
     q.Parameters.AddWithValue("@profile",profileId);q.Parameters.AddWithValue("@from",MonthKey(from));q.Parameters.AddWithValue("@to",MonthKey(to));
     using(var r=q.ExecuteReader())while(r.Read())list.Add(new ReportRecord{Position=ReadPosition(r),Month=DateTime.ParseExact(r.GetString(8),"yyyy-MM-dd",CultureInfo.InvariantCulture),Entry=ReadEntry(r,9)});
    }
    return list;
   });
  }
  public Task<string> BackupAsync(string directory,string purpose="manuell",int retention=0)
  {
   return RunAsync(() => { string path=BackupCore(directory,purpose);
    // Pruning touches only files named with purpose "auto", keeps the retention newest by write
    // time and deletes the rest. A retention of 0 keeps everything, and other purposes are never
    // pruned.
    if(retention>0)foreach(var file in Directory.GetFiles(directory,"Haushaltsplan_auto_*.db").OrderByDescending(File.GetLastWriteTimeUtc).Skip(retention))File.Delete(file);
    return path;});
  }
  /// <summary>
  /// Runs under the gate through its callers and does not take it itself. The copy goes to a
  /// .partial file, is reopened read-only and checked, and only then gets its final name. The
  /// finally block removes the partial file when any step fails. The millisecond timestamp plus six
  /// GUID characters keeps names distinct even within one millisecond.
  /// </summary>
  string BackupCore(string directory,string purpose)
  {
   Directory.CreateDirectory(directory);
   string path=Path.Combine(directory,"Haushaltsplan_"+purpose+"_"+DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")+"_"+Guid.NewGuid().ToString("N").Substring(0,6)+".db");
   string temp=path+".partial";
   try
   {
    // A page count of -1 copies the whole database in a single step.
    using(var source=Open())using(var target=Open(temp))source.BackupDatabase(target,"main","main",-1,null,0);
    using(var check=Open(temp,true))Validate(check);
    File.Move(temp,path);
    return path;
   }
   finally{if(File.Exists(temp))File.Delete(temp);}
  }
  /// <summary>
  /// Static and outside the gate and the instance lock. The throwaway service exists only to reach
  /// Open. The source must exist and is opened read-only, and an existing target is refused. The
  /// copy keeps the source's schema version unchanged.
  /// </summary>
  public static void ImportDatabase(string sourcePath,string targetPath)
  {
   if(File.Exists(targetPath))throw new IOException("Die Zieldatenbank existiert bereits.");
   Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
   var service=new DatabaseService{DatabasePath=sourcePath};string tempPath=targetPath+".import-"+Guid.NewGuid().ToString("N");
   try
   {
    using(var source=service.Open(sourcePath,true))
    {
     ValidateShape(source);Validate(source);
     using(var target=service.Open(tempPath))source.BackupDatabase(target,"main","main",-1,null,0);
    }
    File.Move(tempPath,targetPath);
   }
   finally{if(File.Exists(tempPath))File.Delete(tempPath);}
  }
  /// <summary>
  /// Refuses a source that resolves to the live file, compared case-insensitively. A safety backup
  /// is taken before overwriting. The copied data is then migrated, so older backups come up to
  /// SchemaVersion. On any failure the safety backup is copied back and the exception rethrown. The
  /// safety backup's path is returned.
  /// </summary>
  public Task<string> RestoreAsync(string sourcePath,string backupDirectory)
  {
   return RunAsync(() => {
    if(string.Equals(Path.GetFullPath(sourcePath),DatabasePath,StringComparison.OrdinalIgnoreCase))throw new IOException("Quelle und aktuelle Datenbank sind identisch.");
    using(var source=Open(sourcePath,true))
    {
     ValidateShape(source);Validate(source);
     int sourceVersion=Convert.ToInt32(Scalar(source,"PRAGMA user_version"));
     if(sourceVersion>SchemaVersion)throw new InvalidOperationException("Die Sicherung stammt aus einer neueren Programmversion.");
     if(!TableExists(source,"Profiles") || !(TableExists(source,"Ledger") || TableExists(source,"Entries")))throw new InvalidOperationException("Keine Haushaltsplan-Datenbank.");
     string backup=BackupCore(backupDirectory,"vor_Wiederherstellung");
     try{using(var target=Open()){source.BackupDatabase(target,"main","main",-1,null,0);Migrate(target);Validate(target);}}
     catch{using(var fallback=Open(backup,true))using(var target=Open())fallback.BackupDatabase(target,"main","main",-1,null,0);throw;}
     return backup;
    }
   });
  }
  static void ValidateShape(SQLiteConnection c)
  {
   // The legacy Entries table is accepted in place of Ledger so that older files can still be
   // migrated.
   if(!TableExists(c,"Profiles") || !TableExists(c,"Groups") || !TableExists(c,"SubGroups") || !TableExists(c,"Positions") || !(TableExists(c,"Ledger") || TableExists(c,"Entries")))
    throw new InvalidDataException("Die gewählte Datei ist keine unterstützte Haushaltsplan-Datenbank.");
  }
  static void Validate(SQLiteConnection c)
  {
   // integrity_check returns the single value "ok" when the file is sound.
   if(!string.Equals(Convert.ToString(Scalar(c,"PRAGMA integrity_check")),"ok",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Die Datenbank-Integritätsprüfung ist fehlgeschlagen.");
   // foreign_key_check returns one row per violation, so any row at all fails.
   using(var q=new SQLiteCommand("PRAGMA foreign_key_check",c))using(var r=q.ExecuteReader())if(r.Read())throw new InvalidDataException("Die Datenbank enthält ungültige Datenverknüpfungen.");
  }
  /// <summary>
  /// Invariant culture keeps the key format independent of the user's culture.
  /// </summary>
  public static string MonthKey(DateTime month){return month.ToString("yyyy-MM",CultureInfo.InvariantCulture)+"-01";}
  /// <summary>
  /// Only the lock stream is held between calls, and setting it to null makes a second Dispose
  /// harmless.
  /// </summary>
  public void Dispose(){_instanceLock?.Dispose();_instanceLock=null;}
 }
}
