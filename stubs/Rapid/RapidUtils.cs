// Stand-in for the host's RAPID language service: language helpers, value helpers and its resource strings.
using System.Linq;
using System.Text;
using DRAVEVIO.Robotics.Math;

namespace RobotStudio.Services.Rapid.Language
{
    public static class RapidLanguageUtils
    {
        public const string RavBackup = "UAS_BACKUP";
        public const string RapidCfgEditOption = "UAS_RAPID_CFG_EDIT";
        public const string RapidLoadProgramOption = "UAS_RAPID_LOAD_PROGRAM";

        public static Encoding IsoLatin1Encoding { get; } = Encoding.GetEncoding(28591);

        public static bool IsValidRapidCharacter(char c)
        {
            return c < 128 && (char.IsLetterOrDigit(c) || c == '_');
        }

        /// <summary>A RAPID name: a letter, then letters, digits or underscores, at most 32 characters.</summary>
        public static bool IsValidRapidName(string name)
        {
            return !string.IsNullOrEmpty(name) && name.Length <= 32 && name[0] < 128 && char.IsLetter(name[0])
                && name.All(IsValidRapidCharacter);
        }

        /// <summary>The stand-in knows no reserved words.</summary>
        public static bool IsReservedWord(string word)
        {
            return false;
        }
    }
}

namespace RobotStudio.Services.Rapid.Language.Resources
{
    public static class Resource
    {
        public static string NEW_TITLE => "New {0}";
    }
}

namespace RobotStudio.Services.Rapid
{
    /// <summary>
    /// Converts RAPID data values to arrays and frames. The stand-in reads no values: arrays are
    /// empty, frames are the identity, and a robtarget value is written back unchanged.
    /// </summary>
    public static class RapidExpressionHelper
    {
        public static object[] ToolDataDeclToArray(string value)
        {
            return new object[0];
        }

        public static object[] WorkObjectDeclToArray(string value)
        {
            return new object[0];
        }

        public static Matrix4 ToolDataDeclToMatrix(string value)
        {
            return new Matrix4();
        }

        public static Matrix4 WorkObjectDeclToUserFrameMatrix(string value)
        {
            return new Matrix4();
        }

        public static Matrix4 WorkObjectDeclToObjectFrameMatrix(string value)
        {
            return new Matrix4();
        }

        public static Matrix4 RobTargetDeclToMatrix(string value)
        {
            return new Matrix4();
        }

        public static string RobTargetDeclFromMatrix(Matrix4 matrix, string value)
        {
            return value;
        }
    }
}
