/*
 * Static append-only text logger shared by the library. Nothing is written until Enabled is true
 * and FilePath holds a path. Log prefixes each line with a timestamp, LogMessage writes raw text,
 * and LogWsFault brackets a service fault's code and message between separator lines. Each write
 * opens, appends and closes the file, so no handle is held between calls.
 */
using EsyaSOAPSignature.EDefterServiceReference;
using System;
using System.IO;
using System.ServiceModel;

namespace EsyaSOAPSignature.Logging
{
    public class Logger
    {
        public const string LINE = "------------------------------------------------------------------------------------------------------------";

        static string logFilePath;

        public static bool Enabled { get; set; }
        public static string FilePath
        {
            get { return logFilePath; }
            // An empty value is ignored and the previous path kept; a null value throws on Length.
            set { if (value.Length > 0) logFilePath = value; }
        }

        public static void Clear()
        {
            try
            {
                // A missing file is left alone rather than created; an existing file is truncated
                // to zero length.
                if (!File.Exists(FilePath))
                    return;

                File.WriteAllText(FilePath, String.Empty);
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }
        }
        public static void LogLine()
        {
            LogMessage(LINE);
        }
        public static void LogWsFault(FaultException<WSFault> e, string message)
        {
            LogLine();
            LogMessage(DateTime.Now.ToString("yyyy:MM:dd:HH:mm:ss") + " -> " + message);
            Log("code     : " + e.Detail.code.ToString());
            Log("message  : " + e.Detail.message.ToString());
            LogLine();
        }
        public static void LogMessage(string message)
        {
            // A failed write here is passed to Log, which swallows its own exceptions, so the
            // failure does not propagate from LogMessage.
            if (!Enabled) return;
            try
            {
                using (StreamWriter w = File.AppendText(FilePath))
                {
                    w.WriteLine(message);
                    w.Flush();
                }
                   
                
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }
        }
        public static void Log(string message)
        {
            if (!Enabled) return;
            // Empty messages are dropped. A null message throws here, before the try block.
            if (message.Length == 0) return;
            try
            {                
                using (StreamWriter w = File.AppendText(FilePath))
                {
                    w.WriteLine("{0} => {1}", DateTime.Now.ToString("yyyy:MM:dd:HH:mm:ss"), message);
                    w.Flush();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
