/*
 * Buffers messages, markers and regions in memory so that a later Upload can replay them into
 * another stream. Each record stores FileName as it stood at registration, so one buffer can
 * collect messages for several files if FileName is changed between calls. Upload does not empty
 * the buffer; Clear has to be called for that.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using Zalnovel;
using Zalnovel.Meta;
using Zalnovel.Model;

#endregion

namespace Zalnovel.Model
{
    public class MemoryLoggingStream : IMetaTextLoggingStream
    {
        public void RegisterMessage(Severity s, MetaTextSelectionMode mode, MetaTextLine node, string message,
            params IQuickFixAction[] quickFix)
        {
            FMetaTextRecords.Add(new LoggingStreamMetaTextRecord(FileName, s, mode, node, message,quickFix));
        }

        public void RegisterMessage(Severity s, int line, int start, int stop, string message,
            params IQuickFixAction[] quickFix)
        {
            FRecords.Add(new LoggingStreamRecord(FileName, s, line, start, stop, message, quickFix));
        }

        public void RegisterMessage(Severity s, string message, params IQuickFixAction[] quickFix)
        {
            FGlobalRecords.Add(new LoggingStreamGlobalRecord(FileName, s,  message, quickFix));
        }

        public void RegisterMarker(int line, string message)
        {
            FMarkers.Add(new MarkerRecord(FileName,line, message));
        }

        public void RegisterRegion(int line, string message)
        {
            FRegions.Add(new MarkerRecord(FileName,line, message));
        }


        /// <summary>
        /// Read at each registration and stored in the new record; changing it later leaves records
        /// already stored untouched.
        /// </summary>
        public string FileName { get; set; }
        public DateTime LastChangeTime { get; set; }
        public bool ValidationRequired { get; set; }
        private readonly List<LoggingStreamMetaTextRecord> FMetaTextRecords = new List<LoggingStreamMetaTextRecord>();
        private readonly List<LoggingStreamRecord> FRecords = new List<LoggingStreamRecord>();
        private readonly List<MarkerRecord> FMarkers = new List<MarkerRecord>();
        private readonly List<MarkerRecord> FRegions = new List<MarkerRecord>();
        private readonly List<LoggingStreamGlobalRecord> FGlobalRecords = new List<LoggingStreamGlobalRecord>();

        /// <summary>
        /// Replays the records in five passes: line-attached messages, positioned messages,
        /// markers, regions, then file-wide messages. Records of different kinds therefore come out
        /// grouped, not in the order they were registered. The target's FileName is set before each
        /// record and is left holding the last record's name. Passing this same instance would add
        /// to a list while it is being enumerated and throw.
        /// </summary>
        public void Upload(IMetaTextLoggingStream stream)
        {
            foreach (var grecord in FMetaTextRecords)
            {
                stream.FileName = grecord.FileName;
                stream.RegisterMessage(grecord.Severity, grecord.Mode, grecord.Node, grecord.Message, grecord.QuickFix);
            }
            
            foreach (var record in FRecords)
            {
                stream.FileName = record.FileName;
                stream.RegisterMessage(record.Severity, record.Line, record.Start, record.Stop, record.Message,record.QuickFix);
            }

            foreach (var record in FMarkers)
            {
                stream.FileName = record.FileName;
                stream.RegisterMarker(record.Line, record.Message);
            }

            foreach (var record in FRegions)
            {
                stream.FileName = record.FileName;
                stream.RegisterRegion(record.Line, record.Message);
            }

            foreach (var record in FGlobalRecords)
            {
                stream.FileName = record.FileName;
                stream.RegisterMessage(record.Severity, record.Message,record.QuickFix);
            }


        }

        public void Clear()
        {
            FMetaTextRecords.Clear();
            FRecords.Clear();
            FMarkers.Clear();
            FRegions.Clear();
            FGlobalRecords.Clear();
        }
    }
}
