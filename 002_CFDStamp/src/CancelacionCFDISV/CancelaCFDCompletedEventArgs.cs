/*
 * Event arguments for a finished asynchronous CancelaCFD call, carrying only the base's error,
 * cancellation flag and state.
 */
namespace CFDStamp.CancelacionCFDISV {
    using System;
    using System.ComponentModel;

    public class CancelaCFDCompletedEventArgs : AsyncCompletedEventArgs {
        public CancelaCFDCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
}
