/*
 * Kinds and states that pipe sides and the server report as they change.
 */
namespace QuaraTix
{
    public enum SideKind { Adapter, Program }

    public enum SideState { Stopped, Listening, Connected, Error }

    public enum ServerState { Stopped, Running }
}
