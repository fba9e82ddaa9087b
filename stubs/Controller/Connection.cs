// Stand-in for the robot controller connection API (a device): the connection and its parts.
namespace RobotStudio.Services.RobApi
{
    public class RobControllerConnection { }
    public class RobApiException : System.Exception { }
    public class RobConnectionRetained { }
    public static class RobApiLogger { }
    public class RobBuildErrorMsg { }
    public class RobData { }
    public class RobFileInfo { }
    public class RobObjectInfo { }
    public class RobPCP { }
    public class RobPos { }
    public class RobPosExt { }
    public class RobRapidChangeData { }
    public class RobSymbol { }
    public interface IRobSymbolWithDataType { }
    public class RobSymbolDeclarationExtent { }
    public class RobSymbolSearchProperties { }
    public class RobTaskPanelItem { }
    public class ControllerCredentials { }
}
namespace RobotStudio.Services.RobApi.Retained
{
    public class RobRetainedRapid { }
    public class RobRetainedRapidTask { }
    public class RobRetainedEventLogMessage { }
    public class RobRetainedEnvironmentVars { }
}
namespace RobotStudio.Services.RobApi.Desktop { }
namespace RobotStudio.Services.Systems
{
    public static class SystemHelper { }
}
