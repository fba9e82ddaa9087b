/*
 * Holds one search hit: the connection, kind of source, location and line where the text was
 * found, plus the matched text.
 */
using RobotStudio.Services.RobApi;

namespace RobotStudio.UI.Rapid
{
	class VmSearchResultItem
	{
        public enum SourceType
        {
            LocalFile,
            ControllerFile,
            ControllerMemory
        }

		public VmSearchResultItem()
		{
		}

        public RobControllerConnection Connection { get; set; }
        public SourceType Source { get; set; }
        public string Location { get; set; }
        public int Line { get; set; }
        public string Text { get; set; }
	}
}
