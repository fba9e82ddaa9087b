// Stand-in for the robot controller connection API (a device): system helpers.
using RobotStudio.Services.RobApi;

namespace RobotStudio.Services.Systems
{
    public static class SystemHelper
    {
        // No controller here belongs to a solution.
        public static bool IsSolutionVc(RobControllerConnection conn)
        {
            return false;
        }
    }
}
