/*
 * Declares a callback that passes a sender and a text message.
 */
namespace MelviRix.Test.Script
{
    public delegate void RunScriptMessageEventHandler(object sender, string message);
}
