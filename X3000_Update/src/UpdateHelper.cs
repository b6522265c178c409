using System;

namespace X3000_Update
{
    /// <summary>
    /// UpdateSuccessful is the zero member, so a default or uninitialized result reads as success rather
    /// than as an error.
    /// </summary>
    public enum X3000UpdateResult
    {
        UpdateSuccessful,
        ErrorLevel1,
        ErrorLevel2,
        NoUpdateNeeded,
        FatalError
    }

    public enum UpdateStatusLine
    {
        Line1,
        Line2,
        Line3
    }

    public class UpdateMessageChangedEventArgs : EventArgs
    {
        public UpdateStatusLine StatusLine { get; set; }
        public string NewMessage { get; set; }
    }

    public class ProgressBarChangedEventArgs : EventArgs
    {
        public bool IsIndeterminate { get; set; }
        /// <summary>
        /// The bar may ignore NewValue while IsIndeterminate is true.
        /// </summary>
        public int NewValue { get; set; }
    }
}
