using System;
using System.Collections.Generic;

namespace PipeConnector.ClientDataHandler
{
    public class NumericEventArgs : EventArgs
    {
        /// <summary>
        /// The samples of each name in this block.
        /// </summary>
        public int NewValues { get; internal set; }

        public Dictionary<string, double[]> Data { get; } = new();
    }
}
