// Placeholder until the owning area's stand-in lands.
namespace RobotStudio.Services.RobApi
{
    public class RobControllerConnection
    {
    }

    public enum RobRestartMode
    {
        Warm,
        Cold,
    }
}

namespace RobotStudio.Services.Rapid
{
    public class RapidTaskContext
    {
    }
}
