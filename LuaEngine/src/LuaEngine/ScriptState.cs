namespace LuaEngine
{
    /// <summary>
    /// A Lua script held by the engine: the source defining the global function FunctionName, and when it runs
    /// </summary>
    public class ScriptState
    {
        /// <summary>
        /// -1 until an Id is assigned, the same default DataReceiverId uses for every channel.
        /// </summary>
        public int Id { get; set; } = -1;
        public string FunctionName { get; set; }
        public string Script { get; set; }
        public bool Enabled { get; set; }

        /// <summary>
        /// The channel whose data runs the script, -1 for every channel
        /// </summary>
        public int DataReceiverId { get; set; } = -1;
        public AvailableCallbacks Callback { get; set; }
    }
}
