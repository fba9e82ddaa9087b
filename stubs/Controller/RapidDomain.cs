// Stand-in for the robot controller connection API (a device): the user grant names of the
// RAPID domain.
namespace DRAVEVIO.Robotics.RobotStudio.Services.RobApi
{
    public static class RapidDomain
    {
        public const string kUasRapidDebug = "UAS_RAPID_DEBUG";
    }
}
