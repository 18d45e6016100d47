// Only in the partial build (until every MainForm file compiles, see README "Not in the build
// yet"): the MainForm members that Program calls, so that Program and everything that uses it
// builds. -p:AllSources=true leaves this file out, and it goes away with that switch.
namespace memo_terminal;

sealed partial class MainForm : Form
{
    internal static int CxRemoteReady() => 1;
    internal static void EnsureClaudeVoiceKey() { }
}
