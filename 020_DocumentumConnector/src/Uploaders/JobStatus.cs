/*
 * Tracks the progress of one download job, keyed by its token, and stores it as a single
 * pipe-separated text record, status.txt, in that token's temp directory, so another JobStatus
 * instance or another process can read it back. Get parses the record into a new instance and
 * turns on AutoPersist, after which every setter of a tracked field rewrites the file through
 * Save. AddRange rereads the file before appending a byte range, and Fail saves once more and
 * renames the record to status.err. A static lock serializes file access within the process, and
 * short retry loops absorb failed opens.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using MeldaRix.Api.Common;
using MeldaRix.Libraries.StorageCenter;

namespace DocumentumConnector.Uploaders
{
    public class JobStatus
    {
        /// <summary>
        /// Static, so every instance shares one lock. AddRange can call Get while already holding
        /// it because a C# lock is reentrant on the same thread.
        /// </summary>
        private static object myLock = new object();

        private string _downloadToken;
        private Phase _phase;
        private int _percentComplete;  // 0 - 100
        private long _numberComplete;
        private long _numberTotal;
        private string _statusString;
        private string _md5 = "";
        private string _lockedIP = ""; //IP that is allowed to pick up on the download. Empty = no lock.
        /// <summary>
        /// False on a new instance, so setters change only memory. Get sets it to true, so a loaded
        /// job writes itself to disk on each tracked change.
        /// </summary>
        private bool _autoPersist;
        /// <summary>
        /// Holds "low-high" pairs joined by '~', for example "0-99~100-199", so Save can write
        /// every range as one field.
        /// </summary>
        private string rangeString;
        private bool _workFromCache;
        //A byte-range has two bytes, low and high.
        //These bytes refer to index positions in the zip output stream, which is what we use when computing chunked hash values.

        public string DownloadToken
        {
            get { return _downloadToken; }
            set { _downloadToken = value; }
        }
        public Phase Phase
        {
            get { return _phase; }
            set { _phase = value; DoAutoPersist(); }
        }
        public int PercentComplete
        {
            get { return _percentComplete; }
            set { _percentComplete = value; DoAutoPersist(); }
        }
        public long NumberComplete
        {
            get { return _numberComplete; }
            set { _numberComplete = value;  DoAutoPersist(); }
        }
        public long NumberTotal
        {
            get { return _numberTotal; }
            set { _numberTotal = value;  DoAutoPersist(); }
        }
        public string StatusString
        {
            get { return _statusString; }
            set { _statusString = value;  DoAutoPersist(); }
        }
        public bool AutoPersist
        {
            get { return _autoPersist; }
            set { _autoPersist = value; }
        }
        public string MD5
        {
            get
            {
                if (_md5 == null) return "";
                return _md5;
            }
            set
            {
                _md5 = value;
                DoAutoPersist();
            }
        }
        [Obsolete("This is a deprecated property. It is not reliable to limit the download to the IP where the download started.", false)]
        public string LockedIP
        {
            get
            {
                if (_lockedIP == null) return "";
                return _lockedIP;
            }
            set
            {
                _lockedIP = value;
                DoAutoPersist();
            }
        }
        public bool WorkFromCache
        {
            get { return _workFromCache; }
            set
            {
                _workFromCache = value;
                DoAutoPersist();
            }
        }
        //This is a temporary field, that can be destroyed and re-created as it's useful.
        public string ZipHash { get; set; }
        /// <summary>
        /// ZipHash and RealTimeZipDownload are plain auto-properties, so setting them does not
        /// trigger a save. They reach the file only with the next tracked change or an explicit
        /// Save.
        /// </summary>
        public bool RealTimeZipDownload { get; set; }

        public JobStatus()
        {
        }
        public JobStatus(string downloadToken)
        {
            _downloadToken = downloadToken;
        }

        /// <summary>
        /// Parses rangeString on every read. For example, "0-99~100-199" yields (0,99) and
        /// (100,199), and an empty or null string yields null rather than an empty array. A pair
        /// that does not split into exactly two parts, such as "7" or "-5-10", is skipped, as is
        /// one that throws FormatException in long.Parse.
        /// </summary>
        public ByteRange[] Ranges
        {
            get
            {
                if (string.IsNullOrEmpty(rangeString))
                {
                    return null;
                }
                ArrayList ranges = new ArrayList();
                string[] pairs = rangeString.Split(new char[] { '~' });
                foreach (string pair in pairs)
                {
                    string[] low_high = pair.Split(new char[] { '-' });
                    if (low_high.Length == 2)
                    {
                        try
                        {
                            long low = long.Parse(low_high[0]);
                            long high = long.Parse(low_high[1]);
                            ranges.Add(new ByteRange(low, high));
                        }
                        catch (FormatException)
                        {
                            //skip the pair, since it's obviously malformed.
                        }
                    }
                }

                return (ByteRange[])ranges.ToArray(typeof(ByteRange));
            }
        }

        /// <summary>
        /// Reloads the saved record and appends to its range list rather than to this instance's
        /// copy, so ranges saved by other JobStatus objects for the same token are kept. The read,
        /// append and save all run under the shared lock, and the save happens only when
        /// AutoPersist is on.
        /// </summary>
        public void AddRange(long low, long high)
        {
            lock (myLock)
            {
                JobStatus refreshed = Get(this.DownloadToken);

                rangeString = refreshed.rangeString;
                if (rangeString != "")
                {
                    rangeString = rangeString + "~";
                }
                rangeString = rangeString + low.ToString() + "-" + high.ToString();
                DoAutoPersist();
            }
        }
        /// <summary>
        /// Returns null when no usable record exists. A missing file leaves s empty, which splits
        /// into a single field and fails the length check below.
        /// </summary>
        public static JobStatus Get(string downloadToken)
        {
            JobStatus job = new JobStatus();


            // The same path that Save writes to and Fail renames from.
            string filenameTemp = BusinessLogic.GetTempDir(downloadToken) + "status.txt";
            string s = "";
            lock (myLock)
            {
                if (File.Exists(filenameTemp))
                {
                    // Allows up to three attempts, and each failure is followed by a pause of 100
                    // to 199 ms with random jitter. FileShare.Read admits other readers but fails
                    // while a writer holds the file with FileShare.None.
                    int retries = 3;
                    bool retry = false;
                    byte[] b = null;
                    do
                    {
                        try
                        {
                            FileStream fs = new FileStream(filenameTemp, FileMode.Open, FileAccess.Read, FileShare.Read);
                            b = new byte[(int)fs.Length];
                            fs.Read(b, 0, (int)fs.Length);
                            fs.Close();
                            retry = false; //happiness, no exception...don't retry.
                        }
                        catch
                        {
                            retry = true; //sadness, exception, so we'll gotta retry.
                            retries--;
                            Thread.Sleep(100 + (int)(100 * new Random().NextDouble()));
                        }
                    } while (retry && retries > 0);
                    s = System.Text.Encoding.UTF8.GetString(b);
                }
            }
            string[] bits = s.Split(new char[] { '|' });
            if (bits.Length < 8) return null;
            // "STATUS1" is the format tag that Save writes first; a record with any other first
            // field is rejected.
            if (bits[0] != "STATUS1") return null;
            try
            {
                // Values go into the backing fields, not the properties, so loading never triggers
                // DoAutoPersist. The indices follow Save's format string, with field 0 being the
                // tag.
                job._downloadToken = bits[1];
                job._phase = (Phase)int.Parse(bits[2]);
                job._percentComplete = int.Parse(bits[3]);
                job._numberComplete = long.Parse(bits[4]);
                job._numberTotal = long.Parse(bits[5]);
                job._statusString = bits[6];
                job.rangeString = bits[7];
                job._md5 = bits[8];
                job._lockedIP = bits[9];
                job._workFromCache = (System.Convert.ToBoolean(bits[10]));
                // Indices 11 and 12 are optional, so a record without them still loads, leaving
                // ZipHash null and RealTimeZipDownload false.
                if (bits.Length >= 12) job.ZipHash = bits[11];
                if (bits.Length >= 13) job.RealTimeZipDownload = (System.Convert.ToBoolean(bits[12]));
            }
            catch (Exception)
            {
                //fail to other way.
                return null;
            }
            job._autoPersist = true;
            return job;
        }

        /// <summary>
        /// Rewrites the whole record with FileMode.Create, which replaces earlier content, and
        /// creates the temp directory first if it is missing.
        /// </summary>
        public void Save()
        {
            string filename = MeldaRix.Api.Common.BusinessLogic.GetTempDir(DownloadToken) + "status.txt";
            lock (myLock)
            {
                // The field order here must match the indices Get reads. A null ZipHash or
                // StatusString is written as an empty field. Booleans are written as "True" or
                // "False", which Convert.ToBoolean reads back.
                string s = string.Format("STATUS1|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}",
                    DownloadToken, (int)Phase, PercentComplete, NumberComplete, NumberTotal, StatusString, rangeString, MD5, LockedIP, WorkFromCache, ZipHash, RealTimeZipDownload.ToString());
                if (!System.IO.Directory.Exists(Path.GetDirectoryName(filename)))
                {
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(filename));
                }
                int retries = 3;
                bool retry = false;
                do
                {
                    try
                    {
                        FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                        byte[] b = System.Text.Encoding.UTF8.GetBytes(s);
                        fs.Write(b, 0, b.Length);
                        fs.Close();
                        retry = false; //happiness, no exception...don't retry.

                    }
                    catch
                    {
                        retry = true; //sadness, exception, so we'll gotta retry.
                        retries--;
                        Thread.Sleep(100 + (int)(100 * new Random().NextDouble()));
                    }
                } while (retry && retries > 0);
            }
        }

        /// <summary>
        /// Saves the current state first so the renamed file reflects it, then moves status.txt to
        /// status.err. Any existing status.err is deleted beforehand because File.Move throws when
        /// the destination exists. Failures are logged, not rethrown.
        /// </summary>
        public void Fail()
        {
            string filenameTemp = BusinessLogic.GetTempDir(DownloadToken) + "status.txt";
            string filenameFailure = BusinessLogic.GetTempDir(DownloadToken) + "status.err";
            Save(); //make sure our status has been saved in temp...

            lock (myLock)
            {
                try
                {
                    if (!System.IO.Directory.Exists(Path.GetDirectoryName(filenameTemp)))
                    {
                        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(filenameTemp));
                    }
                    if (File.Exists(filenameFailure))
                    {
                        File.Delete(filenameFailure);
                    }
                    File.Move(filenameTemp, filenameFailure);
                }
                catch (Exception ex)
                {
                    LogManager.WriteLog1(LogLevel.Errors, LogMessageType.DATABASE, "Exception thrown. Message: " + ex.Message + " Stacktrace: " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Called by each tracked setter, and saves only while AutoPersist is on.
        /// </summary>
        private void DoAutoPersist()
        {
            if (AutoPersist) Save();
        }
    }
    /// <summary>
    /// A plain pair of positions parsed from rangeString; the class does not check that Low is at
    /// most High.
    /// </summary>
    public class ByteRange
    {
        public long Low { get; set; }
        public long High { get; set; }
        public ByteRange()
        {
        }

        public ByteRange(long low, long high)
        {
            Low = low;
            High = high;
        }
    }
}
