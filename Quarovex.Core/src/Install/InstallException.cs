/*
 * Signals install and verification failures with a readable message.
 */
namespace Quarovex.Core.Install;

public sealed class InstallException : Exception
{
    public InstallException(string message) : base(message)
    {
    }
}
