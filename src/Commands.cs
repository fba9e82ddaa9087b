namespace RobotStudio.UI.Rapid
{
}
