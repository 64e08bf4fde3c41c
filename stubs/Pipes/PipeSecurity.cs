// Stand-in for the Windows pipe access control types, which the agent compiles in their place off
// Windows, where the real ones throw PlatformNotSupportedException. A pipe here is a Unix socket
// guarded by file permissions: the rules are taken and not applied, and the pipe is made as usual.
namespace System.IO.Pipes
{
    public sealed class PipeSecurity
    {
        public void AddAccessRule(PipeAccessRule rule) { }
    }

    public sealed class PipeAccessRule(System.Security.Principal.SecurityIdentifier identity, PipeAccessRights rights, System.Security.AccessControl.AccessControlType type);

    public static class NamedPipeServerStreamAcl
    {
        public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances, PipeTransmissionMode transmissionMode,
            PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity? pipeSecurity) =>
            new(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize);
    }
}

namespace System.Security.Principal
{
    // The agent's account check names these too, on a path that runs only on Windows.
    public sealed class SecurityIdentifier
    {
        public SecurityIdentifier(WellKnownSidType type, SecurityIdentifier? domain) { }
        public SecurityIdentifier(nint binary) { }
        public bool IsWellKnown(WellKnownSidType type) => false;
    }
}
