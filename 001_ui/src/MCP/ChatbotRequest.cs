/*
 * One queued chatbot action: its type, argument JSON, and a completion the handler resolves with
 * the result.
 */
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace MCP
{
    public class ChatbotRequest
    {
        public ChatbotActionType Type { get; set; }

        // raw JSON that matches arguments
        public string PayloadJson { get; set; }

        [JsonIgnore]
        public TaskCompletionSource<string> Completion { get; set; }
    }
}
