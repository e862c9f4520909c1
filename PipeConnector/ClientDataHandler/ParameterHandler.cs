using System;
using System.Collections.Generic;
using System.Linq;

namespace PipeConnector.ClientDataHandler
{
    /// <summary>
    /// Asks the host for variables of its modules and keeps their values as sent:
    /// "PARAMETER (lung_model) one_compartment=false".
    /// </summary>
    public class ParameterHandler : SpecificHandler
    {
        public Dictionary<string, ModuleData> Modules { get; } = new();

        public ParameterHandler(MainHandler main) : base("PARAMETER")
        {
            main.AssignSpecificHandler(this);
        }

        /// <summary>
        /// Creates Modules[module].Variables[name] for each name at once, then asks the host for
        /// them. flag is passed on to the host as the last word.
        /// </summary>
        public void Subscribe(string module, string[] names, bool flag)
        {
            if (!Modules.TryGetValue(module, out ModuleData moduleData))
                Modules[module] = moduleData = new ModuleData();
            foreach (string name in names)
                moduleData.Variables.TryAdd(name, new VariableData());
            Send("SUBSCRIBE", $"{module} {string.Join(",", names)} {(flag ? "true" : "false")}");
        }

        internal override void Receive(string[] words)
        {
            if (!Modules.TryGetValue(words[1], out ModuleData moduleData))
                return;
            foreach (string word in words.Skip(2))
            {
                string[] pair = word.Split('=', 2);
                if (moduleData.Variables.TryGetValue(pair[0], out VariableData variable))
                    variable.Set(pair[1]);
            }
        }
    }

    public class ModuleData
    {
        public Dictionary<string, VariableData> Variables { get; } = new();
    }

    public class VariableData
    {
        public event EventHandler ValueChanged;

        /// <summary>
        /// The value as the host sent it.
        /// </summary>
        public string Value { get; private set; }

        internal void Set(string value)
        {
            Value = value;
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
