// Stand-in for Microsoft's XE.Core assembly: an Extended Events event and its named values, the
// members the agent reads. Built to its own folder, where the agent's resolver finds it.
using System.Collections.Generic;

namespace Microsoft.SqlServer.XEvent
{
    public class XEventRecord
    {
        public string Name { get; set; }

        public List<XEventValue> Actions { get; set; }

        public List<XEventValue> Fields { get; set; }
    }

    public class XEventValue
    {
        public string Name { get; set; }

        public object Value { get; set; }
    }
}
