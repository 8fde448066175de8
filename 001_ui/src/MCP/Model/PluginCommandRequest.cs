using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MCP.Model
{
    /// <summary>
    /// Request payload for executing a plugin-defined command from the chatbot.
    /// </summary>
    public class PluginCommandRequest
    {
        /// <summary>
        /// The plugin command name to execute (e.g., "deleteAllConduits").
        /// </summary>
        [JsonProperty("command")]
        public string Command { get; set; }

        /// <summary>
        /// Alias for Command, used by some chatbot prompts.
        /// </summary>
        [JsonProperty("code")]
        public string Code { get; set; }

        /// <summary>
        /// Optional arguments object for the command.
        /// </summary>
        [JsonProperty("args")]
        public JObject Args { get; set; }

        /// <summary>
        /// Returns the command name, preferring Command but falling back to Code.
        /// </summary>
        [JsonIgnore]
        public string CommandName
        {
            get
            {
                // A Command that is empty or whitespace falls back to Code. Code is returned as
                // is, so the result may still be null or blank.
                if (!string.IsNullOrWhiteSpace(Command))
                {
                    return Command;
                }

                return Code;
            }
        }
    }
}
