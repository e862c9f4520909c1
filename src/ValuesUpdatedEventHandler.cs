/*
 * Declares a handler shape of a sender and plain EventArgs.
 */
using System;

namespace Plugin_ASLMonitor
{
    public delegate void ValuesUpdatedEventHandler(object sender, EventArgs e);
}
