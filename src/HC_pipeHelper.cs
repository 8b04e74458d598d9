/*
 * Declares enums naming an application's role, a window's display state and a pipe's connection
 * state.
 */
using Newtonsoft.Json;

namespace brarenex.pipe
{
    public enum AppCharacter
    {
        Setup,
        Program,
        Setting,
        Service,
        Helper
    }

    public enum WindowState
    {
        Hide,
        Show,
        Minimize,
        NoExist
    }

    public enum PipeState
    {
        Connected,
        Closed,
        WaitForConnection
    }
}
