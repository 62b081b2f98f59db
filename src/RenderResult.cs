/*
 * Two result holders: RenderResult carries PNG bytes or an error, and CommandResult carries
 * success, an error and the captured output lines.
 */
namespace ValheimMCP
{
    internal sealed class RenderResult
    {
        public byte[] Png;
        public string Error;
    }

    internal sealed class CommandResult
    {
        public bool Ok;
        public string Error;
        public System.Collections.Generic.List<string> Output = new System.Collections.Generic.List<string>();
    }
}
