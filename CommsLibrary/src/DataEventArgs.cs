using System;

namespace CommsLibrary
{
    /// <summary>
    /// A delegate declaration for the DataSendEvent handler.  This delegate is used
    /// when a particular data channel is being used to send many data points.
    /// </summary>
    /// <param name="sender"> Object that notified this event.  Usually a DAQ card object.</param>
    /// <param name="args">Number of bytes sent.</param>
    delegate void DataSendEventHandler(object sender, DataSendEventArgs args);

    /// <summary>
    /// A delegate declaration for the DataReceivedEvent handler.  This delegate is used
    /// when a particular data channel is being used to send many data points.
    /// </summary>
    /// <param name="sender">Object that notified this event.  Usually a DAQ card object.</param>
    /// <param name="args">Number of bytes received.</param>
    delegate void DataRecievedEventHandler(object sender, DataRecievedEventArgs args);
}
