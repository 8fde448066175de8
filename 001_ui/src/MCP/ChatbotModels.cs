/*
 * Lists the action kinds a chatbot request can name.
 */
namespace MCP
{
    public enum ChatbotActionType
    {
        HelloWorld,
        GetData,
        MoveElement,
        ClashDetection,
        ExecutePluginCommand,
    }
}
