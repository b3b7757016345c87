using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace EventLogs
{
    /// <summary>
    /// Method used to watch eventlogs and print new entries from any given source
    /// The call should take a semi colon separated list string of log=source,source
    /// ex: program.exe -type=error,warning System=sourcea,sourceb;Application=sourcec
    /// NOTE: if you want to minimize memory usage, keep the elements down, the program will currently take every log entry and search for
    /// a match which can use a little more memory if -eg there are a lot of server components in your application log
    /// </summary>
    class Program
    {
        static List<EventLog> eventLog = new List<EventLog>();
        static Dictionary<string, List<string>> sourceElements = new Dictionary<string, List<string>>();
        static Dictionary<EventLog, List<string>> eventLogs = new Dictionary<EventLog, List<string>>();
        static List<EventLogEntryType> eventTypes = new List<EventLogEntryType>();

        //locking object because the keys could take longer to elaborate than a new eventlog entry arrives, causing issues
        static object syncRoot = new object();
        static void Main(string[] args)
        {
            try
            {
                if (args.Length == 0)
                {
                    Console.WriteLine("ERROR: Invalid number of arguments: " + string.Join(" ",args));
                }
                else
                {
                    string paramString = string.Join(" ", args);
                    Int32 startIndex = 0;
                    if (paramString.Contains("-type="))
                    {
                        startIndex = 1; //start the elements search at 1, since there's a type parameter
                        // Adding 6 skips the text "-type=" itself. For "-type=error,warning
                        // System=a", index is 6, endIndex is 19 and substr is "error,warning".
                        Int32 index = paramString.IndexOf("-type=") + 6;
                        // The type list ends at the first space, which separates it from the log
                        // list in the joined arguments.
                        Int32 endIndex = paramString.IndexOf(" ", index);
                        string substr = paramString.Substring(index, endIndex - index);
                        string[] types = substr.Split(',');
                        foreach (string type in types)
                        {
                            if (type.Trim().Length == 0)
                                continue;

                            var t = type.Trim();
                            Console.WriteLine("Type: " + t);

                            // Any other name stops startup before any log is opened.
                            if (!t.Equals("error", StringComparison.InvariantCultureIgnoreCase)
                                && !t.Equals("warning", StringComparison.InvariantCultureIgnoreCase)
                                && !t.Equals("information", StringComparison.InvariantCultureIgnoreCase))
                            {
                                throw new Exception("Invalid type: " + t + ". Possible values are Error, Warning, Information");
                            }

                            // The check above guarantees that exactly one case matches.
                            switch (t.ToLower())
                            {
                                case "error":
                                    eventTypes.Add(EventLogEntryType.Error);
                                    break;
                                case "information":
                                    eventTypes.Add(EventLogEntryType.Information);
                                    break;
                                case "warning":
                                    eventTypes.Add(EventLogEntryType.Warning);
                                    break;

                            }
                        }
                    }
                    Console.WriteLine("StartIndex: " + startIndex);
                    //split the event logs to watch
                    string[] eventSources = args[startIndex].Split(';');

                    foreach (string eventSource in eventSources)
                    {
                        string[] logSource = eventSource.Split('=');
                        string logName = logSource[0].Trim();
                        // Sources are lowercased here because the handler compares them against
                        // e.Entry.Source.ToLower(). This makes matching case-insensitive. Source
                        // names are not trimmed, so spaces around commas stay part of the name.
                        string[] elements = logSource[1].ToLower().Split(',');

                        // A repeated log name makes Add throw, which ends setup through the outer
                        // catch.
                        sourceElements.Add(logName, new List<string>(elements));
                        if (!EventLog.Exists(logName))
                        {
                            throw new Exception("ERROR: Source " + logName + " does not exist in the EventLog");
                        }

                        EventLog log = new EventLog(logName);
                        log.EntryWritten += new EntryWrittenEventHandler(EventLog_EntryWritten);
                        log.EnableRaisingEvents = true;
                        eventLogs.Add(log, new List<string>(elements));

                    }
                    // Blocks the main thread so the process stays alive while entries arrive. Any
                    // input ends watching and disposes the logs.
                    Console.Read();
                    foreach (EventLog log in eventLogs.Keys)
                        log.Dispose();
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR: " + ex.ToString());
            }
        }

        static void EventLog_EntryWritten(object sender, EntryWrittenEventArgs e)
        {
            // Serializes the handler so the BEGIN..END lines of concurrent entries never
            // interleave.
            lock (syncRoot)
            {
                //If the entry type is one of the requested types (or none were requested) and the entry source is one of the elements, write it out
                if (eventTypes.Contains(e.Entry.EntryType) || eventTypes.Count == 0)
                {
                    EventLog eLog = (EventLog)sender;
                    if (eventLogs.ContainsKey(eLog))
                        if (eventLogs[eLog].Contains(e.Entry.Source.ToLower()))
                        {
                            //split this into more lines and parse it accordingly with your own string key
                            Console.WriteLine("--BEGIN EVT LOG--");
                            Console.WriteLine("SOURCE=" + e.Entry.Source);
                            Console.WriteLine("DATE=" + e.Entry.TimeWritten);
                            Console.WriteLine("TYPE=" + e.Entry.EntryType);
                            Console.WriteLine("MESSAGE=" + e.Entry.Message);
                            Console.WriteLine("--END EVT LOG--");

                        }
                }
            }
        }
    }
}
