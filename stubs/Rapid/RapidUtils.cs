// Stand-in for the host's RAPID language service: language helpers, value helpers and its resource strings.
using System.Collections.Generic;
using System.Globalization;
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
    /// Converts RAPID data values such as "[[x,y,z],[q1,q2,q3,q4],...]" to arrays and frames and
    /// back. An aggregate becomes an object[]; any other element stays its text.
    /// </summary>
    public static class RapidExpressionHelper
    {
        public static object[] ToolDataDeclToArray(string value)
        {
            return Parse(value);
        }

        public static object[] WorkObjectDeclToArray(string value)
        {
            return Parse(value);
        }

        // tooldata: [robhold, tframe, tload]
        public static Matrix4 ToolDataDeclToMatrix(string value)
        {
            return Pose((object[])Parse(value)[1]);
        }

        // wobjdata: [robhold, ufprog, ufmec, uframe, oframe]
        public static Matrix4 WorkObjectDeclToUserFrameMatrix(string value)
        {
            return Pose((object[])Parse(value)[3]);
        }

        public static Matrix4 WorkObjectDeclToObjectFrameMatrix(string value)
        {
            return Pose((object[])Parse(value)[4]);
        }

        // robtarget: [trans, rot, robconf, extax]
        public static Matrix4 RobTargetDeclToMatrix(string value)
        {
            return Pose(Parse(value));
        }

        /// <summary>The robtarget value with trans and rot taken from the frame; the rest of its text is kept.</summary>
        public static string RobTargetDeclFromMatrix(Matrix4 matrix, string value)
        {
            Vector3 t = matrix.Translation;
            Quaternion q = matrix.Quaternion;
            int pos = value.IndexOf('[') + 1;
            ParseElement(value, ref pos);
            SkipSeparator(value, ref pos);
            ParseElement(value, ref pos);
            return value.Substring(0, value.IndexOf('[') + 1) + "[" + Format(t.x) + "," + Format(t.y) + "," + Format(t.z) + "],["
                + Format(q.q1) + "," + Format(q.q2) + "," + Format(q.q3) + "," + Format(q.q4) + "]" + value.Substring(pos);
        }

        private static Matrix4 Pose(object[] pose)
        {
            var trans = (object[])pose[0];
            var rot = (object[])pose[1];
            return new Matrix4(new Vector3(Number(trans[0]), Number(trans[1]), Number(trans[2])),
                new Quaternion(Number(rot[0]), Number(rot[1]), Number(rot[2]), Number(rot[3])));
        }

        private static double Number(object text)
        {
            return double.Parse((string)text, CultureInfo.InvariantCulture);
        }

        private static string Format(double number)
        {
            return number.ToString("0.######", CultureInfo.InvariantCulture);
        }

        private static object[] Parse(string value)
        {
            int pos = 0;
            return ParseElement(value, ref pos) as object[] ?? new object[0];
        }

        private static object ParseElement(string text, ref int pos)
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
            {
                pos++;
            }
            if (pos < text.Length && text[pos] == '[')
            {
                pos++;
                var elements = new List<object>();
                while (pos < text.Length && text[pos] != ']')
                {
                    elements.Add(ParseElement(text, ref pos));
                    SkipSeparator(text, ref pos);
                }
                pos++;
                return elements.ToArray();
            }
            int start = pos;
            bool inString = false;
            while (pos < text.Length && (inString || (text[pos] != ',' && text[pos] != ']')))
            {
                inString ^= text[pos] == '"';
                pos++;
            }
            return text.Substring(start, pos - start).Trim();
        }

        private static void SkipSeparator(string text, ref int pos)
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
            {
                pos++;
            }
            if (pos < text.Length && text[pos] == ',')
            {
                pos++;
            }
        }
    }
}
