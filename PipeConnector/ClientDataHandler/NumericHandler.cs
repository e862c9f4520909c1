/*
 * Turns lines of one numeric kind into NewDataEvent calls. The constructor registers the handler
 * with MainHandler so that Send has a target, and Subscribe asks the host for names. Receive runs
 * on the PipeClient reader thread and parses each "name=v1,v2" word. The two subclasses differ
 * only in their kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PipeConnector.ClientDataHandler
{
    /// <summary>
    /// Asks the host for numeric signals of its kind and raises NewDataEvent for each block that
    /// arrives: "KIND Name=1.5,2 Other=30,31.5".
    /// </summary>
    public abstract class NumericHandler : SpecificHandler
    {
        public event EventHandler<NumericEventArgs> NewDataEvent;

        protected NumericHandler(MainHandler main, string kind) : base(kind)
        {
            main.AssignSpecificHandler(this);
        }

        public void Subscribe(string[] names)
        {
            Send("SUBSCRIBE", string.Join(",", names));
        }

        internal override void Receive(string[] words)
        {
            NumericEventArgs e = new();
            foreach (string word in words.Skip(1))
            {
                string[] pair = word.Split('=');
                // Invariant parsing reads "1.5" as 1.5 under any thread culture.
                e.Data[pair[0]] = pair[1].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                // Left at the count of the last name, so "A=1.5,2 B=30" ends with 1.
                e.NewValues = e.Data[pair[0]].Length;
            }
            NewDataEvent?.Invoke(this, e);
        }
    }

    public class FilteredHandler : NumericHandler
    {
        public FilteredHandler(MainHandler main) : base(main, "FILTERED")
        {
        }
    }

    public class BreathByBreathHandler : NumericHandler
    {
        public BreathByBreathHandler(MainHandler main) : base(main, "BREATHBYBREATH")
        {
        }
    }
}
