/*
 * Keeps one lazily created logger whose constructor creates or empties the log file once, after
 * which each Log call appends a line to that path.
 */
using System;


namespace StatisticSenderUtil
{
    public class CustomLogger
    {
        private string _logFilepath;
        private static CustomLogger _instance;
        private CustomLogger()
        {
            _logFilepath = CreateLogFile();
        }

        public static CustomLogger Instance
        {
            get
            {

                if (_instance == null)
                {
                    _instance = new CustomLogger();
                }
                return _instance;
            }
        }

        public string LogFilepath
        {
            get
            {
                return _logFilepath;
            }
        }

        public static string CreateLogFile()
        {
            // Uses a subfolder under the common application data folder only if it already exists;
            // the folder is never created here.
            string filepath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Alnotor\\Logs");
            if (!System.IO.Directory.Exists(filepath))
            {
                filepath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
            filepath = System.IO.Path.Combine(filepath, "StatisticSendingUtil.log");
            // File.Create empties an existing file, so every run starts a fresh log; closing at
            // once frees the handle for Log.
            var fs = System.IO.File.Create(filepath);
            fs.Close();
            return filepath;
        }

        public void Log(string text)
        {
            // Reopens and closes the file on every call.
            using (System.IO.StreamWriter sw = System.IO.File.AppendText(_logFilepath))
            {
                sw.WriteLine($"{text}");
            }
        }
    }
}
