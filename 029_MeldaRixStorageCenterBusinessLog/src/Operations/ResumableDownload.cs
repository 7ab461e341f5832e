/*
 * Holds the pieces of a file download and the per-key locking used around it. StreamDownloader
 * collects cached file chunks and reports their summed size. It opens a shared read stream on the
 * first chunk's path, which CloseFileStream or Dispose later releases. KeyLevelSafeCache keeps one
 * plain lock object per key in a static dictionary. LockedExecutionRegion hands out Locker objects
 * that hold a per-key SemaphoreSlim from its own KeyLevelSafeCacheForLocking. Work on different
 * keys can then run in parallel, while work on the same key runs one at a time until the returned
 * IDisposable is disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.BusinessLogic.Models.Download;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter.Model;
using MeldaRix.StorageCenter.BusinessLogic.Exceptions;

namespace MeldaRix.StorageCenter.BusinessLogic.Operations
{
  public class StreamDownloader : IDisposable
  {
    /// <summary>
    /// The size is the sum over all chunks, computed anew on each read.
    /// </summary>
    public long FileSize { get { return _list.Sum(f => f.FileSize); } }
    /// <summary>
    /// FileExists, IsEncrypted and FirstFilePath look only at the first chunk; with no chunks
    /// added, First() throws InvalidOperationException.
    /// </summary>
    public bool FileExists => File.Exists(FirstFilePath);
    public bool IsEncrypted { get { return _list.First().IsEncrypted; } }

    private List<CachedFileDownload> _list;
    public List<CachedFileDownload> CachedFiles
    {
      get { return _list; }
    }

    /// <summary>
    /// Even if the file is in cache, i.e. caching is on, this will be false until the file is pulled down from S3
    /// </summary>
    public bool IsFilePrepped { get; set; }

    public string FirstFilePath { get { return _list.First().FilePath; } }

    private System.IO.FileStream _fileStream;

    public StreamDownloader()
    {
      _list = new List<CachedFileDownload>();
    }
    public void Add(string filePath, long size)
    {
      _list.Add(new CachedFileDownload(filePath,size));
    }

    public void Add(CachedFile cachedFile)
    {
      _list.Add(new CachedFileDownload(cachedFile));
    }

    public void AddRange(IEnumerable<CachedFile> cachedFiles)
    {
      foreach (var chunk in cachedFiles)
      {
        _list.Add(new CachedFileDownload(chunk));
      }
    }

    /// <summary>
    /// open streams for the file
    /// </summary>
    public void OpenFileStream()
    {
      // FileShare.Read lets other readers open the same file while this stream is open, but keeps
      // writers out until it is closed.
      _fileStream = new System.IO.FileStream(FirstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    /// <summary>
    /// get the read only stream
    /// </summary>
    /// <returns></returns>
    public System.IO.FileStream GetFileStream()
    {
      return _fileStream;
    }

    /// <summary>
    /// close the file, i.e. the file is not longer read only and can be deleted.
    /// </summary>
    public void CloseFileStream()
    {
      if(_fileStream!=null)
        _fileStream.Close();
    }

    public void Dispose()
    {
      if (_fileStream != null)
      {
        _fileStream.Dispose();
      }
    }
  }

  public static class KeyLevelSafeCache
  {
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> S3CacheLock =
      new System.Collections.Concurrent.ConcurrentDictionary<string, object>();

    public static object ObtainLockerFor(string key)
    {
      // The update delegate returns the existing value, so a key keeps the first object stored for
      // it and concurrent callers get the same lock. The new object is discarded when the key
      // already exists.
      var lockObject = S3CacheLock.AddOrUpdate(key, new object(),
        (k, value) =>
        {
          return value;
        });
      return lockObject;
    }

    public static int GetSize()
    {
      return S3CacheLock.Count;
    }

    public static bool ContainsKey(string key)
    {
      return S3CacheLock.ContainsKey(key);
    }

    public static void RemoveLockerFor(string key)
    {
      object data;
      S3CacheLock.TryRemove(key, out data);
    }

    public static void Clear()
    {
      S3CacheLock.Clear();
    }
  }

  public class KeyLevelSafeCacheForLocking
  {
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Threading.SemaphoreSlim>
      S3CacheLock =
        new System.Collections.Concurrent.ConcurrentDictionary<string, System.Threading.SemaphoreSlim>();

    public System.Threading.SemaphoreSlim ObtainLockerFor(string key)
    {
      // An initial count of 1 makes each semaphore act as a mutual-exclusion lock for its key.
      return S3CacheLock.GetOrAdd(key, new System.Threading.SemaphoreSlim(1));
    }
    public System.Threading.SemaphoreSlim RemoveLockerFor(string key)
    {
      SemaphoreSlim paramEvent;
      S3CacheLock.TryGetValue(key, out paramEvent);

      // Wait(0) takes the semaphore only if it is free at that moment. If another caller holds it,
      // or no entry exists, nothing is removed and null is returned.
      if (paramEvent == null || !paramEvent.Wait(0))
      {  
          return null;
      }
      // Removes the entry only while it is still the semaphore taken here, not a newer one that
      // another caller may hold.
      var removed = S3CacheLock.TryRemove(new KeyValuePair<string, SemaphoreSlim>(key, paramEvent));
      // The semaphore is released after removal. A Locker blocked on it then wakes, finds that the
      // dictionary no longer returns it, and moves to a fresh one.
      paramEvent.Release();
      return removed ? paramEvent : null;

    }

    public int GetSize()
    {
      return S3CacheLock.Count;
    }

    public bool ContainsKey(string key)
    {
      return S3CacheLock.ContainsKey(key);
    }

    public void Clear()
    {
      S3CacheLock.Clear();
    }
  }

  public sealed class LockedExecutionRegion
  {
    private  KeyLevelSafeCacheForLocking _keyLevelSafeCache;
    /// <summary>
    /// The returned Locker must be disposed to release the key. removeFromCacheOnDispose also drops
    /// the key's semaphore after the release.
    /// </summary>
    public IDisposable Enter(string key, bool removeFromCacheOnDispose = false)
    {
      var locker = new Locker(key, _keyLevelSafeCache, removeFromCacheOnDispose);
      locker.Enter();
      return locker;
    }

    public async Task<IDisposable> EnterAsync(string key, bool removeFromCacheOnDispose = false)
    {
      var locker = new Locker(key, _keyLevelSafeCache, removeFromCacheOnDispose);
      await locker.EnterAsync().ConfigureAwait(false);
      return locker;
    }
    public LockedExecutionRegion()
    {
      _keyLevelSafeCache = new KeyLevelSafeCacheForLocking();
    }
  }


  internal class Locker : IDisposable
  {
    private SemaphoreSlim _locker;
    private KeyLevelSafeCacheForLocking _keyLevelSafeCache;
    private bool _removeFromCacheOnDispose;
    private string _key;
    public Locker(string key, KeyLevelSafeCacheForLocking keyLevelSafeCache, bool removeFromCacheOnDispose = false)
    {
      if (string.IsNullOrEmpty(key))
      {
        throw new ArgumentNullException(nameof(key));
      }

      _key = key;
      _removeFromCacheOnDispose = removeFromCacheOnDispose;
      _keyLevelSafeCache = keyLevelSafeCache ?? throw new ArgumentNullException(nameof(keyLevelSafeCache));
      _locker = _keyLevelSafeCache.ObtainLockerFor(_key);
    }

    public void Enter()
    {
      while (true)
      {
        _locker.Wait();
        // After acquiring, the dictionary is read again, because the entry may have been removed
        // and replaced while this caller waited. Holding a stale semaphore would let two callers
        // run for the same key.
        var current = _keyLevelSafeCache.ObtainLockerFor(_key);
        if (ReferenceEquals(current, _locker))
        {
          return;
        }
        _locker.Release();
        _locker = current;
      }
    }

    public async Task EnterAsync()
    {
      while (true)
      {
        await _locker.WaitAsync().ConfigureAwait(false);
        var current = _keyLevelSafeCache.ObtainLockerFor(_key);
        if (ReferenceEquals(current, _locker))
        {
          return;
        }
        _locker.Release();
        _locker = current;
      }
    }

    private void Leave()
    {
      if (_locker != null)
      {
        _ = _locker.Release();
      }
    }

    ~Locker()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
      Leave();
      // The release happens before removal so that RemoveLockerFor's Wait(0) can succeed. If
      // another caller has already taken the semaphore, the entry stays.
      if (_removeFromCacheOnDispose)
      {
        _keyLevelSafeCache.RemoveLockerFor(_key);
      }
      // Clearing the field makes a later Dispose or finalizer call skip the release, so each
      // Locker releases its semaphore at most once.
      _locker = null;
    }
  }
}
