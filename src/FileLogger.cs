/*
 * Logs to a per-user file and echoes each line to the console; all three levels go through one
 * writer guarded by a write lock.
 */
using System;
using System.IO;
using System.Threading;

namespace ProcessCommunication
{
    public class FileLogger : ILogger
    {
        string _path;
        
        private ReaderWriterLockSlim lock_ = new ReaderWriterLockSlim();
        private bool _isWritingFile = false;

        public FileLogger(string fileName)
        {
            // Built from the per-user application-data path with "Roaming" removed, plus a fixed
            // relative folder; that folder must already exist, since AppendAllText creates the
            // file but not missing directories.
            _path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Replace("Roaming", "") + "LocalLow/ValvoLio/Outcore/" + fileName + ".log";

            if (File.Exists(_path)) File.Delete(_path);
        }

        public void Log(string message)
        {
            WriteToFile(message);
        }

        public void LogError(string message)
        {
            WriteToFile("error: " + message);
        }

        public void LogWarning(string message)
        {
            WriteToFile("warning: " + message);
        }

        void WriteToFile(string message)
        {
            // Lets several threads log without their appends interleaving.
            lock_.EnterWriteLock();
            try
            {
                File.AppendAllText(_path, message + Environment.NewLine);
                Console.WriteLine(message);
            }
            finally
            {
                lock_.ExitWriteLock();
            }
        }
    }

}
