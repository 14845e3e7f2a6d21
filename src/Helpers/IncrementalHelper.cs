/*
 * Records per-message migration outcomes in three RocksDB stores, success.db, skipped.db and
 * failed.db. They sit in one folder with an info.txt whose lines hold the PST path, user email and
 * log path. One constructor reopens an existing folder, optionally read-only. The other starts a
 * new run in a fresh GUID-named folder under local application data and also opens, read-only, the
 * success stores of earlier runs whose info.txt names the same PST and email. Dispose closes every
 * store, and any later call throws ObjectDisposedException.
 */
using System.Text;
using RocksDbSharp;

namespace PrineRio.Helpers;

public class IncrementalHelper : IDisposable
{
    private RocksDb _dbMigratedMessages;
    private RocksDb _dbSkippedMessages;
    private RocksDb _dbFailedMessages;
    private readonly List<RocksDb> _earlierMigratedMessages = new List<RocksDb>();

    private bool _disposed;

    public string? PstFilePath { get; set; }
    public string? LogFilePath { get; set; }
    public string? UserEmail { get; set; }

    public IncrementalHelper(string dbFolderPath) : this(dbFolderPath, readOnly: false)
    {
    }
    
    /// <summary>
    /// Opens an existing run folder without creating stores, so a folder missing any of the three
    /// databases makes the open throw. info.txt is optional, and missing lines leave the matching
    /// properties null. Earlier-run stores are not loaded here, so HasMigrated only sees this
    /// folder.
    /// </summary>
    public IncrementalHelper(string dbFolderPath, bool readOnly)
    {
        var dbOptions = new DbOptions()
            .SetCreateIfMissing(false)
            .SetCompression(Compression.Snappy) 
            .SetWriteBufferSize(64 * 1024 * 1024); 

        string pstInfoPath = Path.Combine(dbFolderPath, "info.txt");
        if (File.Exists(pstInfoPath))
        {
            string[] lines = File.ReadAllLines(pstInfoPath);
            PstFilePath = lines.Length > 0 ? lines[0] : null;
            UserEmail = lines.Length > 1 ? lines[1] : null;
            LogFilePath = lines.Length > 2 ? lines[2] : null;
        }

        string successDbPath = Path.Combine(dbFolderPath, "success.db");
        string skippedDbPath = Path.Combine(dbFolderPath, "skipped.db");
        string failedDbPath = Path.Combine(dbFolderPath, "failed.db");
        
        if (readOnly)
        {
            _dbMigratedMessages = RocksDb.OpenReadOnly(dbOptions, successDbPath, false);
            _dbSkippedMessages = RocksDb.OpenReadOnly(dbOptions, skippedDbPath, false);
            _dbFailedMessages = RocksDb.OpenReadOnly(dbOptions, failedDbPath, false);
        }
        else
        {
            _dbMigratedMessages = RocksDb.Open(dbOptions, successDbPath);
            _dbSkippedMessages = RocksDb.Open(dbOptions, skippedDbPath);
            _dbFailedMessages = RocksDb.Open(dbOptions, failedDbPath);
        }
    }

    public IncrementalHelper(string pstFilePath, string userEmail, string logFilePath)
    {
        var dbOptions = new DbOptions()
            .SetCreateIfMissing(true)
            .SetCompression(Compression.Snappy) 
            .SetWriteBufferSize(64 * 1024 * 1024); 

        PstFilePath = pstFilePath;
        UserEmail = userEmail;
        LogFilePath = logFilePath;

        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "NordeLix PST To IMAP Migration Tool");

        // Earlier migrations of this PST to this account: what they migrated counts as migrated (incremental runs skip it).
        if (Directory.Exists(root))
        {
            foreach (string earlierFolder in Directory.GetDirectories(root))
            {
                string infoPath = Path.Combine(earlierFolder, "info.txt");
                // Only the first two lines are compared, exactly and case-sensitively, so a
                // different log path still links runs. A store that fails to open is ignored. The
                // scan runs before this run's folder exists, so it never picks up the current
                // stores.
                if (File.Exists(infoPath) && File.ReadLines(infoPath).Take(2).SequenceEqual(new[] { pstFilePath, userEmail }))
                {
                    try
                    {
                        _earlierMigratedMessages.Add(RocksDb.OpenReadOnly(new DbOptions(), Path.Combine(earlierFolder, "success.db"), false));
                    }
                    catch { }
                }
            }
        }

        string folder = Path.Combine(root, Guid.NewGuid().ToString("N"));

        Directory.CreateDirectory(folder);
        
        File.WriteAllLines(Path.Combine(folder, "info.txt"), new[]
        {
            pstFilePath, userEmail, logFilePath,
        });
        
        string successDbPath = Path.Combine(folder, "success.db");
        string skippedDbPath = Path.Combine(folder, "skipped.db");
        string failedDbPath = Path.Combine(folder, "failed.db");

        _dbMigratedMessages = RocksDb.Open(dbOptions, successDbPath);
        _dbSkippedMessages = RocksDb.Open(dbOptions, skippedDbPath);
        _dbFailedMessages = RocksDb.Open(dbOptions, failedDbPath);
    }

    /// <summary>
    /// True when this run or any linked earlier run stored the entry id as succeeded. Skipped and
    /// failed records do not count.
    /// </summary>
    public bool HasMigrated(string entryIdString) 
    {
        ThrowIfDisposed();
        return _dbMigratedMessages.Get(entryIdString) != null || _earlierMigratedMessages.Any(db => db.Get(entryIdString) != null);
    }

    /// <summary>
    /// "S" writes to the success store, and "F" writes or overwrites the failed entry with its
    /// folder path. Any other flag records a skip only the first time, so the earliest folder path
    /// for a skipped id is kept. successFlag must be non-null, since Equals is called on it.
    /// </summary>
    public void MarkAsProcessed(string entryIdString, string successFlag, string folderPath = null)
    {
        ThrowIfDisposed();
        
        if (successFlag.Equals("S"))
        {
            _dbMigratedMessages.Put(entryIdString, successFlag ?? "");
        }
        else if (successFlag.Equals("F"))
        {
            _dbFailedMessages.Put(entryIdString, folderPath ?? "");
        }
        else
        {
            if (_dbSkippedMessages.Get(entryIdString) == null)
            {
                _dbSkippedMessages.Put(entryIdString, folderPath ?? "");
            }
        }
    }

    /// <summary>
    /// The body runs lazily, so the disposed check and iterator creation happen only when
    /// enumeration starts. The finally block releases the iterator when enumeration ends or the
    /// caller stops early.
    /// </summary>
    public IEnumerable<(string entryId, string folderPath)> EnumerateFailedEntries()
    {
        ThrowIfDisposed();
        
        var iterator = _dbFailedMessages.NewIterator();
        try
        {
            iterator.SeekToFirst();
            while (iterator.Valid())
            {
                string entryId = Encoding.UTF8.GetString(iterator.Key());
                string folderPath = Encoding.UTF8.GetString(iterator.Value());
                
                yield return (entryId, folderPath);
                
                iterator.Next();
            }
        }
        finally
        {
            iterator?.Dispose();
        }
    }

    /// <summary>
    /// Each of the three counts scans its whole store, so the cost grows with the number of
    /// entries. Earlier-run stores are not included.
    /// </summary>
    public int GetSuccessEntryCount()
    {
        ThrowIfDisposed();
        
        int count = 0;
        using var iterator = _dbMigratedMessages.NewIterator();
        iterator.SeekToFirst();
        
        while (iterator.Valid())
        {
            count++;
            iterator.Next();
        }
        
        return count;
    }

    public int GetFailedEntryCount()
    {
        ThrowIfDisposed();
        
        int count = 0;
        using var iterator = _dbFailedMessages.NewIterator();
        iterator.SeekToFirst();
        
        while (iterator.Valid())
        {
            count++;
            iterator.Next();
        }
        
        return count;
    }
    
    public int GetSkippedCount()
    {
        ThrowIfDisposed();
        
        int count = 0;
        using var iterator = _dbSkippedMessages.NewIterator();
        iterator.SeekToFirst();
        
        while (iterator.Valid())
        {
            count++;
            iterator.Next();
        }
        
        return count;
    }
    
    /// <summary>
    /// Drops an id from the failed store once it later succeeds. Empty ids are ignored, and store
    /// errors do not reach the caller.
    /// </summary>
    public void ClearFailedMessagesAfterSuccess(string entryId)
    {
        ThrowIfDisposed();
        
        if (string.IsNullOrEmpty(entryId))
            return;
            
        try
        {
            _dbFailedMessages.Remove(entryId);
        }
        catch
        {
            // Suppress exceptions
        }
    }
    
    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(IncrementalHelper));
    }
        
    /// <summary>
    /// Each close sits in its own try so that one failure does not keep the other stores open, and
    /// earlier-run stores are closed too. Repeat calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
                
        try
        {
            _dbMigratedMessages?.Dispose();
        }
        catch { }
            
        try
        {
            _dbFailedMessages?.Dispose();
        }
        catch { }
                
        try
        {
            _dbSkippedMessages?.Dispose();
        }
        catch { }

        foreach (var db in _earlierMigratedMessages)
        {
            try
            {
                db.Dispose();
            }
            catch { }
        }

        _dbMigratedMessages = null!;
        _dbFailedMessages = null!;
        _dbSkippedMessages = null!;

        PstFilePath = null!;
        UserEmail = null!;
        LogFilePath = null!;

        _disposed = true;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs Dispose if the object is collected without an explicit call. SuppressFinalize in
    /// Dispose stops this after such a call.
    /// </summary>
    ~IncrementalHelper()
    {
        Dispose();
    }
}
