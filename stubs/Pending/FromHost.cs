// Placeholder until the owning area's stand-in lands.
namespace RobotStudio.Services.Rapid
{
    public class RapidTaskContext
    {
    }
}
