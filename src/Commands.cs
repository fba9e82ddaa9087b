namespace RobotStudio.UI.Rapid
{
    /// <summary>
    /// Ids of the shell commands that the tool windows subscribe to; constants, so that they can
    /// be used as case labels.
    /// </summary>
    internal static class CommandId
    {
        public const string EditCopy = "EditCopy";
        public const string EditDelete = "EditDelete";
        public const string EditSelectAll = "EditSelectAll";
        public const string ResultsWindowOpen = "ResultsWindowOpen";
        public const string ResultsWindowClear = "ResultsWindowClear";
    }

    /// <summary>
    /// Ids of the context menus that the tool windows show.
    /// </summary>
    internal static class ContextId
    {
        public const string SearchResultItem = "SearchResultItem";
    }
}
