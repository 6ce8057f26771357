/*
 * Logs messages to the Windows event log and, when asked, also to a text file beside the program,
 * while holding back repeats. Write keys each request by its text, entry type and file flag in a
 * shared synchronized cache. The first five requests for a key are written at once and later ones
 * are only counted. A one-shot timer, started when a new key is added and re-armed each minute
 * while the cache holds entries, writes a summary for each key older than ten minutes, then drops
 * or restarts it. At process exit the same pass runs once more, flushing every key and keeping
 * none.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Globalization;
using System.Threading;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace Melretro.Windows.HyperVVhd.Explorer
{
    internal sealed class Logger
    {
        #region Constants
        const String EventLogName = "Application";
        /// <summary>
        /// How many requests for one key are written straight away; the first summary subtracts
        /// this count from its total.
        /// </summary>
        const Int32 InitialMessageThreshold = 5;
        /// <summary>
        /// Timer delay in milliseconds; the timer fires once and is re-armed only after each pass
        /// ends.
        /// </summary>
        const Int32 LazyLoggerInterval = 60000;                                  // 60,000 ms = 1 Minute
        /// <summary>
        /// Age in minutes, counted from an entry's first request, after which a pass writes a
        /// summary for it.
        /// </summary>
        const Int32 GroupingPeriod = 10;                                         // 10 Minutes
        const String MessageRepeatSubject = "{1} (occurred {0:#,##0} times)";
        /// <summary>
        /// Summary text: {0} is the count not yet written, {1} the minutes since the first request,
        /// {2} the original message.
        /// </summary>
        const String RepeatMessage = "The following message occurred {0:#,##0} times in the past {1} minutes.\n\n{2}";
        #endregion

        #region Member Variables/Private Types
        /// <summary>
        /// Counters for one key, read and changed only while holding a lock on the entry itself.
        /// </summary>
        class Entry
        {
            /// <summary>
            /// Start of the entry's current period; set when the entry is made and reset after each
            /// summary.
            /// </summary>
            public DateTime TimeFirstMessageRequested = DateTime.Now;
            public Int32 NumberOfTimesRequested;
            public EventLogEntryType LogEventType;
            public Boolean WriteToFile;
            public DateTime TimeLastMessageRequested;
            /// <summary>
            /// True once a summary has been written; from then on every request is only counted,
            /// and the next summary subtracts nothing.
            /// </summary>
            public Boolean FirstTimeMessagesSent = false;
            /// <summary>
            /// Message text held gzip-compressed in the system's default encoding; the Message
            /// property packs and unpacks it.
            /// </summary>
            private Byte[] _Message;

            public Entry( String message, EventLogEntryType logEventType, Boolean writeToFile )
            {
                Message = message;
                LogEventType = logEventType;
                WriteToFile = writeToFile;
            }

            /// <summary>
            /// Each read inflates the stored bytes into a new string, and each write replaces them.
            /// </summary>
            public System.String Message
            {
                get
                {
                    const Int32 BufferSize = 4096;
                    Byte[] buffer = new Byte[BufferSize];
                    Int32 numberOfBytesRead;

                    using( MemoryStream outStream = new MemoryStream() )
                    {
                        using( MemoryStream inStream = new MemoryStream( _Message ) )
                        {
                            using( GZipStream zipStream = new GZipStream( inStream, CompressionMode.Decompress ) )
                            {
                                while( ( numberOfBytesRead = zipStream.Read( buffer, 0, buffer.Length ) ) != 0 )
                                {
                                    outStream.Write( buffer, 0, numberOfBytesRead );
                                }

                                outStream.Position = 0;

                                return Encoding.Default.GetString( outStream.ToArray() );
                            }
                        }
                    }
                }
                set
                {
                    Byte[] outArray = Encoding.Default.GetBytes( value );

                    using( MemoryStream outStream = new MemoryStream() )
                    {
                        // leaveOpen is true so outStream stays usable after the gzip stream
                        // closes; Close must run first because it writes the final compressed
                        // block, and only then is outStream's length complete.
                        using( GZipStream zipStream = new GZipStream( outStream, CompressionMode.Compress, true ) )
                        {
                            zipStream.Write( outArray, 0, outArray.Length );
                            zipStream.Close();

                            _Message = new Byte[outStream.Length];

                            outStream.Position = 0;

                            outStream.Read( _Message, 0, _Message.Length );
                        }
                    }
                }
            }
        }

        static String _ApplicationName;
        static Hashtable _LoggingCache;
        static System.Threading.Timer _LoggerTimer;
        static volatile Boolean _Unloading;
        #endregion

        #region Constructor/Destructor
        Logger() { }

        static Logger()
        {
            // Used both as the event log source and as the log file's name.
            _ApplicationName = Assembly.GetEntryAssembly().GetName().Name;
            _LoggingCache = Hashtable.Synchronized( new Hashtable() );
            _Unloading = false;
            // A final pass at exit writes out repeats that were counted but not yet written.
            AppDomain.CurrentDomain.ProcessExit += new EventHandler( DomainCloseHandler );
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Exceptions are logged as errors and always also written to the file; a null exception
        /// throws instead.
        /// </summary>
        public static void Write( Exception exception )
        {
            if( null == exception )
            {
                throw new ArgumentNullException( "exception" );
            }
            else
            {
                Write( exception.ToString(), EventLogEntryType.Error, true );
            }
        }

        /// <summary>
        /// Plain messages go only to the event log, as information.
        /// </summary>
        public static void Write( String message )
        {
            Write( message, EventLogEntryType.Information, false );
        }

        public static void Write( String message, EventLogEntryType logEntryType )
        {
            Write( message, logEntryType, false );
        }

        public static void Write( String message, EventLogEntryType logEntryType, Boolean writeToFile )
        {
            try
            {
                // The key hashes text, type and file flag together, so the same text with another
                // type or flag is counted separately.
                Int32 key = ( message + logEntryType.ToString() + writeToFile.ToString() ).GetHashCode();

                // Double-checked lookup: the synchronized table allows a read without locking, and
                // the second read under SyncRoot stops two threads from both creating an entry for
                // one key.
                Entry entry = _LoggingCache[key] as Entry;

                if( null == entry )
                {
                    lock( _LoggingCache.SyncRoot )
                    {
                        entry = _LoggingCache[key] as Entry;

                        if( null == entry )
                        {
                            entry = new Entry( message, logEntryType, writeToFile );
                            _LoggingCache[key] = entry;
                        }
                    }

                    // The timer starts only when a new key is added; each pass re-arms it while
                    // entries remain.
                    if( null == _LoggerTimer )
                    {
                        _LoggerTimer = new System.Threading.Timer( new TimerCallback( LazyLoggerCallback ), null, LazyLoggerInterval, Timeout.Infinite );
                    }
                }

                lock( entry )
                {
                    entry.TimeLastMessageRequested = DateTime.Now;

                    // Pre-increment lets requests 1 to 5 through and returns from the 6th on; with
                    // 12 requests in a period, 5 are written now and 7 are left for the summary.
                    if( ( ++entry.NumberOfTimesRequested > InitialMessageThreshold ) || ( entry.FirstTimeMessagesSent ) )
                    {
                        return;
                    }
                }

                // Called outside the entry lock, so slow event log or file writes do not block
                // other threads using this key.
                WriteToDestination( message, logEntryType, writeToFile );
            }
            catch( Exception exception )
            {
                // Failures here go to the file only. When that write fails too, the failure is
                // dropped, so that logging never throws into its caller.
                try
                {
                    WriteToFile( exception.Message, EventLogEntryType.Error );
                }
                catch
                {
                }
            }
        }
        #endregion

        #region Private Methods
        // One thread at a time, so that two writers neither collide on the file nor both create it.
        [MethodImpl( MethodImplOptions.Synchronized )]
        private static void WriteToFile( String message, EventLogEntryType logEntryType )
        {
            // Each line holds the short date and time, the entry type, then the message.
            const String DataFormat = "{0}: {1} - {2}";

            String fileName = AppDomain.CurrentDomain.BaseDirectory + _ApplicationName + ".log";
            String currentTime;

            currentTime = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();

            if( !File.Exists( fileName ) )
            {
                using( StreamWriter streamWriter = File.CreateText( fileName ) )
                {
                    streamWriter.WriteLine( DataFormat, currentTime, logEntryType.ToString(), message );
                }
            }
            else
            {
                using( StreamWriter streamWriter = File.AppendText( fileName ) )
                {
                    streamWriter.WriteLine( DataFormat, currentTime, logEntryType.ToString(), message );
                }
            }
        }

        /// <summary>
        /// Runs on the timer thread, and once more at exit with _Unloading set. It fills a fresh
        /// table with the entries to keep and swaps it in for the cache at the end.
        /// </summary>
        private static void LazyLoggerCallback( Object state )
        {
            try
            {
                Hashtable validEntries;
                Entry entry;
                Int32 unwrittenMessages;
                String message;

                lock( _LoggingCache.SyncRoot )
                {
                    validEntries = Hashtable.Synchronized( new Hashtable() );
                    entry = null;

                    // The keys are copied, as writing a summary adds its own entry to the cache.
                    foreach( Int32 key in new ArrayList( _LoggingCache.Keys ) )
                    {
                        entry = _LoggingCache[key] as Entry;

                        lock( entry )
                        {
                            // Entries younger than the grouping period are kept unchanged, unless
                            // the process is exiting, in which case every entry is flushed.
                            if( ( ( entry.TimeFirstMessageRequested.AddMinutes( GroupingPeriod ) > DateTime.Now ) ) && ( !_Unloading ) )
                            {
                                validEntries[key] = entry;
                            }
                            else
                            {
                                // Requests not yet written: in the first period the five already
                                // written are subtracted, e.g. 12 − 5 = 7, and after a summary
                                // every request counts. At zero or below nothing is written and
                                // the entry is dropped, so a message seen only three times leaves
                                // the cache.
                                unwrittenMessages = entry.NumberOfTimesRequested - ( ( !entry.FirstTimeMessagesSent ) ? InitialMessageThreshold : 0 );

                                if( unwrittenMessages > 0 )
                                {
                                    // Minutes is the minutes part of the elapsed TimeSpan, not the
                                    // total, so it stays between 0 and 59.
                                    message = String.Format( CultureInfo.CurrentCulture, RepeatMessage, unwrittenMessages, DateTime.Now.Subtract( entry.TimeFirstMessageRequested ).Minutes, entry.Message );

                                    // The summary goes through Write under its own new key, so as
                                    // that key's first request it is written at once; its entry
                                    // lands in the table being replaced and is not kept.
                                    Write( message, entry.LogEventType, entry.WriteToFile );

                                    // The entry begins a new period at zero, and from now on every
                                    // request waits for the next summary.
                                    entry.NumberOfTimesRequested = 0;
                                    entry.TimeFirstMessageRequested = entry.TimeLastMessageRequested = DateTime.Now;
                                    entry.FirstTimeMessagesSent = true;

                                    if( !_Unloading )
                                    {
                                        validEntries[key] = entry;
                                    }
                                }
                            }
                        }
                    }

                    // Any entry not copied into validEntries is dropped here.
                    _LoggingCache = validEntries;
                }
            }
            catch
            {
            }
            finally
            {
                // Re-arm for another minute while entries remain; otherwise stop the timer so that
                // the next new key in Write starts a fresh one.
                if( ( _LoggingCache.Count > 0 ) && ( !_Unloading ) )
                {
                    _LoggerTimer.Change( LazyLoggerInterval, Timeout.Infinite );
                }
                else
                {
                    _LoggerTimer.Dispose();
                    _LoggerTimer = null;
                }
            }
        }

        /// <summary>
        /// A failure to reach the event log is noted in the file and does not stop the file write
        /// that follows.
        /// </summary>
        private static void WriteToDestination( String message, EventLogEntryType logEntryType, Boolean writeToFile )
        {
            try
            {
                try
                {
                    EventLog.WriteEntry( _ApplicationName, message, logEntryType );
                }
                catch( Exception e )
                {
                    WriteToFile( e.Message, EventLogEntryType.Error );
                }

                if( writeToFile )
                {
                    WriteToFile( message, logEntryType );
                }
            }
            catch( Exception err )
            {
                WriteToFile( err.Message, EventLogEntryType.Error );
            }
        }

        /// <summary>
        /// _Unloading is set before the pass so every entry is summarized and none is kept.
        /// </summary>
        private static void DomainCloseHandler( Object sender, EventArgs e )
        {
            try
            {
                _Unloading = true;
                LazyLoggerCallback( null );
            }
            catch
            {
            }
        }
        #endregion
    }
}
