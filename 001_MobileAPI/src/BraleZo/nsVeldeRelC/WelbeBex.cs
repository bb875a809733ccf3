using System;
using System.Reflection;
using System.IO;

namespace ixviLor
{
    public static class WelbeBex
    {

        static readonly String PATH = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + System.IO.Path.DirectorySeparatorChar;
        private static string PATH_NAME = System.IO.Path.Combine(PATH, NAME);

        public static string Path
        {

            get 
            {
                if (mPath != null)
                {
                    return mPath;
                }
                return PATH; 
            }
            set 
            {
                if (!value.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    value += System.IO.Path.DirectorySeparatorChar;
                }
                mPath = value; 
            }
        }

        private static string mPath_Name
        {
            get
            {
                return Path + NAME;
            }
        }

        private const String NAME = "EvnoMex";
        private const long MAX_FILE_SIZE = 1024000; // one megabyte

        private static FileStream mFileStream;

        private static StreamWriter mWriter;

        private static Boolean mbClosed = true;

        static readonly object mLock = new object();

        /// <summary>
        /// The time limit on how long to keep the log file before deleting it
        /// </summary>
        static TimeSpan KEEP_IT_TIME = new TimeSpan(24, 0, 0);
        

        private static String msMyLog{
            get
            {
                return mPath_Name + ".log";
            }
        }

        static string mPath = null;

        /// <summary>
        /// make sure we have a log file created and it is opened
        /// </summary>
        private static void Open(bool log)
        {

            if (!log)
                return;

            if(!Directory.Exists(Path))
                Directory.CreateDirectory(Path);

            if (mbClosed)
            {
                mFileStream = new FileStream(msMyLog, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                mWriter = new StreamWriter(mFileStream);
                mbClosed = false;
                //if file size > 1 megabyte
                if (mFileStream.Length > MAX_FILE_SIZE)
                {
                    mWriter.Close();
                    mWriter = null;
                    mFileStream.Close();
                    String date = DateTime.Now.ToString().Replace("/", "_");

                    // loop through all the files in the folder, if the file is
                    // older than "KEEP_IT_TIME", remove it
                    try {
                        string[] files = Directory.GetFiles(Path, @NAME + "*.log" );
                        for(int index=0; index<files.Length; index++) {

                            // if the difference between the time this file
                            // was last accessed is greater than our Grace Period
                            // for keeping log files, delete it.
                            DateTime lastModified = File.GetLastAccessTime(files[index]);
                            DateTime now = DateTime.Now;
                            TimeSpan dt = now.Subtract(lastModified);
                            if (dt > KEEP_IT_TIME) {
                                File.Delete(files[index]);
                            }
                        }
                    } catch {
                        // Don't worry, next go around, we'll try again...
                    }

                    File.Move(msMyLog, mPath_Name + "_" + date.Replace(":", "-") + ".log");

                    mFileStream = new FileStream(msMyLog, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    mWriter = new StreamWriter(mFileStream);
                    mbClosed = false;
                }
            }

        }

        /// <summary>
        /// write a line to the file
        /// </summary>
        public static void WriteLine(bool log, String data)
        {
            DateTime theTime = DateTime.Now;

            // create tenth of a second time stamp
            String millisec = null;
            int tick = (Environment.TickCount & Int32.MaxValue);
            string t = tick.ToString();
            if (t.Length > 3)
            {
                millisec = t.Substring(t.Length - 4);
            }
            else
            {
                millisec = t;
            }

            if (!log)
                return;

            lock (mLock)
            {

                try
                {
                    Open(true);
                    mWriter.WriteLine("\r\n" + theTime.ToString() 
                        + "." + millisec + " Thread: "
                        + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString()
                        + " - " 
                        + data);

                    mWriter.Flush();

                }
                catch (Exception)
                {
                }

                Close(true);
            }

        }

        /// <summary>
        /// write a line to the file
        /// </summary>
        internal static void Write(bool log, String data)
        {

            if (!log)
                return;
            
            try
            {
                Open(true);
                mWriter.Write(data);
            }
            catch (Exception)
            {
            }

            Close(true);

        }

        /// <summary>
        /// close the file
        /// </summary>
        private static void Close(bool log)
        {
            if (!log)
                return;

            try
            {
                if (!mbClosed)
                {
                    mWriter.Close();
                    mFileStream.Close();
                    mbClosed = true;
                }
            }
            catch (Exception)
            {
            }
        }

    }
}
