/*
 * Defines observable log records: an entry with time stamp, index, message and error flag, and a
 * collapsible entry holding nested entries.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElviLor.Enc.Net
{
    public partial class CollapsibleLogEntry : LogEntry
    {
        public List<LogEntry> Contents { set; get; } = new List<LogEntry>();
    }

    public partial class LogEntry : ObservableObject
    {
        [ObservableProperty]
        private DateTimeOffset _timeStamp;

        public string TimeStampString
        {
            // Built on each read, using a 24-hour clock with milliseconds; changes to TimeStamp
            // raise no notification for it.
            get => $"{TimeStamp:yyyy-MM-dd HH:mm:ss.fff}";
        }

        [ObservableProperty]
        private int _index;

        [ObservableProperty]
        private string _message;

        [ObservableProperty]
        private bool _isError;

    }
}
