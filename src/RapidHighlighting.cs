/*
 * Registers a highlighting style for each Rapid classification type in the ambient style registry
 * used by SyntaxEditor. Configurable categories take their look from RapidEditorStyle.Styles by
 * position, while late binding and warnings get fixed colors here.
 */
using ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting.Implementation;
using Media = System.Windows.Media;
using RobotStudio.Services.Rapid.Language;

namespace RobotStudio.UI.Rapid
{
    /// <summary>
    /// Utility for setting up classification and style mappings required by SyntaxEditor for highlighting Rapid
    /// text.
    /// </summary>
    public static class RapidHighlighting
    {
        /// <summary>
        /// Setup classification and style mappings required by SyntaxEditor for highlighting Rapid text.  Call from
        /// your control, form, or window's constructor or load event.
        /// </summary>
        public static void Load()
        {
            // The ambient registry is a shared instance, so these registrations reach every editor
            // that uses it; the true third argument lets a later Load replace earlier
            // registrations with changed styles.
            IHighlightingStyleRegistry _registry = AmbientHighlightingStyleRegistry.Instance;

            // One default style object is built once and reused for every category whose
            // RapidEditorStyle equals Styles[0], so unchanged categories share it.
            HighlightingStyle defaultStyle = RapidEditorStyle.Styles[0].ToHighlightingStyle();
            _registry.Register(RapidClassificationTypeProvider.Default, defaultStyle, true);
            // Styles[1] to Styles[4] follow the name order in RapidEditorStyle:
            // InstalledIdentifier, OtherIdentifier, ReservedWord, Comment.
            _registry.Register(RapidClassificationTypeProvider.InstalledIdentifier, RapidEditorStyle.Styles[1].IsDefault ? defaultStyle : RapidEditorStyle.Styles[1].ToHighlightingStyle(), true);
            _registry.Register(RapidClassificationTypeProvider.OtherIdentifier, RapidEditorStyle.Styles[2].IsDefault ? defaultStyle : RapidEditorStyle.Styles[2].ToHighlightingStyle(), true);
            _registry.Register(RapidClassificationTypeProvider.ReservedWord, RapidEditorStyle.Styles[3].IsDefault ? defaultStyle : RapidEditorStyle.Styles[3].ToHighlightingStyle(), true);
            _registry.Register(RapidClassificationTypeProvider.Comment, RapidEditorStyle.Styles[4].IsDefault ? defaultStyle : RapidEditorStyle.Styles[4].ToHighlightingStyle(), true);
            // Late binding has no entry in Styles and cannot be configured: bold red text on a
            // light green background.
            _registry.Register(RapidClassificationTypeProvider.LateBinding, new HighlightingStyle(new Media.SolidColorBrush(Media.Color.FromArgb(255, 255, 0, 0)), new Media.SolidColorBrush(Media.Color.FromArgb(255, 191, 228, 191)), true, null, HighlightingStyleLineStyle.Solid), true);
            // The index continues at 5 because late binding uses no slot; Styles[5] is String, 6
            // is Number and 7 is Placeholder.
            _registry.Register(RapidClassificationTypeProvider.StringLiteral, RapidEditorStyle.Styles[5].IsDefault ? defaultStyle : RapidEditorStyle.Styles[5].ToHighlightingStyle(), true);
            _registry.Register(RapidClassificationTypeProvider.Number, RapidEditorStyle.Styles[6].IsDefault ? defaultStyle : RapidEditorStyle.Styles[6].ToHighlightingStyle(), true);
            _registry.Register(RapidClassificationTypeProvider.Placeholder, RapidEditorStyle.Styles[7].IsDefault ? defaultStyle : RapidEditorStyle.Styles[7].ToHighlightingStyle(), true);
            // Warnings get grey text and no background, registered without the overwrite argument,
            // unlike the calls above.
            _registry.Register(RapidClassificationTypeProvider.Warning, new HighlightingStyle(new Media.SolidColorBrush(Media.Color.FromArgb(255, 160, 160, 160)), null));
        }
    }
}
