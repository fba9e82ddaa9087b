/*
 * Holds the options for one RAPID find or replace: the sources to search, connection, document,
 * task, location, search and replacement text, match flags and optional text ranges.
 */
using ActiproSoftware.Text;
using RobotStudio.Services.RobApi;
using System;

namespace RobotStudio.UI.Rapid
{
    class RapidSearchSpec
    {
        /// <summary>
        /// Flags combine, so LocalFile | ControllerMemory gives 0x05.
        /// </summary>
        [Flags]
        public enum SearchSourceType
        {
            None = 0x00,
            LocalFile = 0x01,
            ControllerFile = 0x02,
            ControllerMemory = 0x04
        }
        public RapidSearchSpec.SearchSourceType SourceTypes { get; set; }
        public RobControllerConnection Connection;
        public ICodeDocument Document;
        public string TaskName;
        public string Location;
        public string Text;
        public string ReplaceWith;
        public bool MatchCase;
        public bool WholeWord;
        public TextRange[] SearchRanges;
    }
}
